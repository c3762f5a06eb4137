// The scene parts that using a station needs: the player's network object, camera and movement, the task manager, the
// hotbar's slot UIs, the slot UI manager with its slot prefab, the cursor, the mixing station's screen (its Begin button
// labelled) and the packaging station's, the naming screen with its name field and confirm button, liquid meth's and acid's
// pour vessels, the trash manager, and the packaging station's task points and table, pseudo's pill, and the chemistry
// station's beaker.
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.Trash;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Stations;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class ExampleWorld
{
    /// <summary>
    /// PourVessels runs first. The chemistry station, packaging station and pseudo must already be
    /// in the registry, because their results are used without a check.
    /// </summary>
    private void StationUse(GameObject player)
    {
        PourVessels();
        var beaker = Inactive("Beaker").AddComponent<Beaker>();
        beaker.Draggable = beaker.gameObject.AddComponent<Draggable>();
        beaker.Draggable.Rb = beaker.gameObject.AddComponent<Rigidbody>();
        Il2CppScheduleOne.Registry.GetItem<BuildableItemDefinition>("chemistrystation").BuiltItem.Cast<ChemistryStation>().BeakerPrefab = beaker.gameObject;
        var packer = Il2CppScheduleOne.Registry.GetItem<BuildableItemDefinition>("packagingstation").BuiltItem.Cast<PackagingStation>();
        // The packaging goes 0.3 to the right and 1 up, the product 0.3 to the left and 1 up, and
        // the task camera sits 1.6 up and 0.6 back.
        packer.ActivePackagingAlignent = Child(packer, "Packaging alignment").transform;
        packer.ActivePackagingAlignent.localPosition = new Vector3(0.3f, 1f, 0f);
        packer.ActiveProductAlignments = new[] { Child(packer, "Product alignment").transform };
        packer.ActiveProductAlignments[0].localPosition = new Vector3(-0.3f, 1f, 0f);
        packer.CameraPosition_Task = Child(packer, "Task camera").transform;
        packer.CameraPosition_Task.localPosition = new Vector3(0f, 1.6f, -0.6f);
        // The table's mesh has only two vertices, so its bounds run x −0.5 to 0.5, y 0.9 to 0.95
        // and z −0.3 to 0.3.
        Child(packer, "Table").AddComponent<MeshCollider>().sharedMesh = new Mesh { vertices = new[] { new Vector3(-0.5f, 0.9f, -0.3f), new Vector3(0.5f, 0.95f, 0.3f) } };
        var pseudo = Il2CppScheduleOne.Registry.GetItem<StorableItemDefinition>("pseudo");
        // Pseudo's station item is an inactive prefab holding a pill model.
        pseudo.StationItem = Inactive("Pseudo").AddComponent<StationItem>();
        Model(pseudo.StationItem.transform, "PseudoPill", "Pill");
        player.AddComponent<NetworkObject>();
        // The player camera uses a Camera on a child object of the player.
        player.AddComponent<PlayerCamera>().Camera = Child(player.transform, "Camera").AddComponent<Camera>();
        player.AddComponent<PlayerMovement>();
        var ui = Child(World.transform, "UI");
        ui.AddComponent<TaskManager>();
        ui.AddComponent<CursorManager>();
        var items = ui.AddComponent<ItemUIManager>();
        items.Canvas = ui.AddComponent<Canvas>();
        // The slot prefab is hidden so that it only serves as a template.
        items.ItemSlotUIPrefab = SlotUI(ui.transform, "ItemSlotUI");
        items.ItemSlotUIPrefab.gameObject.SetActive(false);
        var hud = Child(ui.transform, "HUD").AddComponent<HUD>();
        // There is one hotbar slot per inventory slot, named "Hotbar slot 1" up to
        // INVENTORY_SLOT_COUNT.
        hud.slotUIs = Enumerable.Range(1, PlayerInventory.INVENTORY_SLOT_COUNT).Select(i => SlotUI(hud.transform, "Hotbar slot " + i)).ToArray();
        var mixing = Child(ui.transform, "MixingStationInterface").AddComponent<MixingStationInterface>();
        mixing._container = Child(mixing, "Container").AddComponent<RectTransform>();
        mixing.MainSlotContainer = Child(mixing._container, "Slots").AddComponent<RectTransform>();
        // Plus and Arrow are bare rects placed between the slots.
        Child(mixing.MainSlotContainer, "Plus").AddComponent<RectTransform>();
        Child(mixing.MainSlotContainer, "Arrow").AddComponent<RectTransform>();
        mixing.ProductSlotUI = SlotUI(mixing.MainSlotContainer, "ProductSlot");
        mixing.IngredientSlotUI = SlotUI(mixing.MainSlotContainer, "IngredientSlot");
        mixing.PreviewSlotUI = SlotUI(mixing.MainSlotContainer, "PreviewSlot");
        mixing.OutputSlotUI = SlotUI(mixing._container, "OutputSlot");
        // The preview icon and the unknown-output marker both sit inside the preview slot.
        mixing.PreviewIcon = Child(mixing.PreviewSlotUI, "Icon").AddComponent<Image>();
        mixing.UnknownOutputIcon = Child(mixing.PreviewSlotUI, "Unknown").AddComponent<RectTransform>();
        mixing.PreviewLabel = Child(mixing._container, "Preview").AddComponent<TextMeshProUGUI>();
        mixing.PreviewPropertiesLabel = Child(mixing._container, "Preview properties").AddComponent<TextMeshProUGUI>();
        mixing.ProductPropertiesLabel = Child(mixing._container, "Product properties").AddComponent<TextMeshProUGUI>();
        mixing.InstructionLabel = Child(mixing._container, "Instruction").AddComponent<TextMeshProUGUI>();
        mixing.BeginButton = Child(mixing._container, "Begin").AddComponent<Button>();
        Child(mixing.BeginButton, "Label").AddComponent<TextMeshProUGUI>().text = "Begin";
        mixing.BeginButton.onClick.AddListener((System.Action)mixing.BeginButtonPressed);
        // Both station screens are hidden until a station opens them.
        mixing.gameObject.SetActive(false);
        var packaging = Child(ui.transform, "PackagingStationCanvas").AddComponent<PackagingStationCanvas>();
        packaging.PackagingSlotUI = SlotUI(packaging.transform, "PackagingSlot");
        packaging.ProductSlotUI = SlotUI(packaging.transform, "ProductSlot");
        packaging.OutputSlotUI = SlotUI(packaging.transform, "OutputSlot");
        packaging.BeginButton = Child(packaging, "Begin").AddComponent<Button>();
        packaging.ButtonLabel = Child(packaging.BeginButton, "Label").AddComponent<TextMeshProUGUI>();
        packaging.InstructionLabel = Child(packaging, "Instruction").AddComponent<TextMeshProUGUI>();
        packaging.BeginButton.onClick.AddListener((System.Action)packaging.BeginButtonPressed);
        packaging.gameObject.SetActive(false);
        var screen = Child(ui.transform, "NewMixScreen").AddComponent<NewMixScreen>();
        screen.nameInputField = Child(screen, "Name").AddComponent<TMP_InputField>();
        screen.confirmButton = Child(screen, "Confirm").AddComponent<Button>();
        screen.confirmButton.onClick.AddListener((System.Action)screen.ConfirmButtonClicked);
    }

    // Liquid meth and acid as they stand in a station's task (a body, a draggable rigidbody, a pour point, the liquid
    // inside; the acid's empty bottle is trash), the seeds' empty vial, and the trash manager with the glass bottle and those.
    private void PourVessels()
    {
        // The acid bottle's trash id is "acid", the same as the acid item's id.
        var glass = Trash("glassbottle", "Glass bottle");
        var bottle = Trash("acid", "Acid bottle");
        var seedTrash = Trash("seedvial", "Seed vial");
        // The five seeds share one vial trash prefab; the spore syringe is not in the list.
        foreach (var seed in new[] { "ogkushseed", "sourdieselseed", "greencrackseed", "granddaddypurpleseed", "cocaseed" })
        {
            Il2CppScheduleOne.Registry.GetItem<Il2CppScheduleOne.Growing.SeedDefinition>(seed).FunctionSeedPrefab.TrashPrefab = seedTrash;
        }
        // The trash manager holds the prefabs in this order: glass bottle, acid bottle, seed vial.
        World.AddComponent<TrashManager>().TrashPrefabs = new[] { glass, bottle, seedTrash };
        var acid = Il2CppScheduleOne.Registry.GetItem<StorableItemDefinition>("acid");
        // The acid's station item is hidden before its pour parts are added, so their Awake waits
        // until it is shown.
        acid.StationItem.gameObject.SetActive(false);
        PourVessel(acid.StationItem);
        acid.StationItem.TrashPrefab = bottle;
        var liquidMeth = Il2CppScheduleOne.Registry.GetItem<StorableItemDefinition>("liquidmeth");
        PourVessel(liquidMeth.StationItem);
        // Liquid meth's stored item also gets a glass beaker model.
        Model(liquidMeth.StoredItem.transform, "Beaker", "Glass");
    }

    // A piece of trash as the game's prefabs have it: a body that falls, a mesh and its rigidbody.
    private static TrashItem Trash(string id, string name)
    {
        // The trash prefab is inactive and kept across loads, with a glass mesh and a Rigidbody so
        // that it falls.
        var trash = Inactive(name).AddComponent<TrashItem>();
        trash.Id = id;
        Model(trash.transform, "Mesh", "Glass");
        trash.gameObject.AddComponent<Rigidbody>();
        return trash;
    }

    private static void PourVessel(StationItem item)
    {
        // An existing pourable module is reused, and a new one is only added to the object and to
        // Modules when none is found.
        var pour = item.GetModule<PourableModule>();
        if (pour == null)
        {
            item.Modules.Add(pour = item.gameObject.AddComponent<PourableModule>());
        }
        Model(item.transform, "Body", "Glass");
        pour.PourPoint = Child(item, "Pour point").transform;
        // The pour point sits 0.2 up, at the top of the box collider, which spans y 0 to 0.2
        // (centre 0.1, size 0.2).
        pour.PourPoint.localPosition = new Vector3(0f, 0.2f, 0f);
        var box = item.gameObject.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.1f, 0f);
        box.size = new Vector3(0.1f, 0.2f, 0.1f);
        pour.Draggable = item.gameObject.AddComponent<Draggable>();
        pour.Draggable.Rb = item.gameObject.AddComponent<Rigidbody>();
        pour.LiquidContainer = Child(item, "Liquid").AddComponent<LiquidContainer>();
        // The liquid volume draws through the mesh renderer of the liquid model made here.
        pour.LiquidContainer.LiquidVolume = pour.LiquidContainer.gameObject.AddComponent<Il2CppLiquidVolumeFX.LiquidVolume>();
        pour.LiquidContainer.LiquidVolume.mr = Model(pour.LiquidContainer.transform, "Liquid mesh", "Liquid").GetComponent<MeshRenderer>();
    }

    // A slot's UI as the game's prefab has it: a rect, its label and the item shown in it.
    private static ItemSlotUI SlotUI(Transform parent, string name)
    {
        // Each slot gets a RectTransform, an empty label, and an ItemUI child for the item shown
        // in it.
        var slot = Child(parent, name).AddComponent<ItemSlotUI>();
        slot.Rect = slot.gameObject.AddComponent<RectTransform>();
        Child(slot, "Label").AddComponent<TextMeshProUGUI>();
        slot.ItemUI = Child(slot, "ItemUI").AddComponent<ItemUI>();
        return slot;
    }
}
