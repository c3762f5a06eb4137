// The scene parts that using a station needs: the player's network object, camera and movement, the task manager, the
// hotbar's slot UIs, the slot UI manager with its slot prefab, the cursor, the mixing and packaging stations' screens,
// and the naming screen with its name field and confirm button.
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Stations;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class ExampleWorld
{
    private void StationUse(GameObject player)
    {
        player.AddComponent<NetworkObject>();
        player.AddComponent<PlayerCamera>().Camera = Child(player.transform, "Camera").AddComponent<Camera>();
        player.AddComponent<PlayerMovement>();
        var ui = Child(World.transform, "UI");
        ui.AddComponent<TaskManager>();
        ui.AddComponent<CursorManager>();
        var items = ui.AddComponent<ItemUIManager>();
        items.Canvas = ui.AddComponent<Canvas>();
        items.ItemSlotUIPrefab = SlotUI(ui.transform, "ItemSlotUI");
        items.ItemSlotUIPrefab.gameObject.SetActive(false);
        var hud = Child(ui.transform, "HUD").AddComponent<HUD>();
        hud.slotUIs = Enumerable.Range(1, PlayerInventory.INVENTORY_SLOT_COUNT).Select(i => SlotUI(hud.transform, "Hotbar slot " + i)).ToArray();
        var mixing = Child(ui.transform, "MixingStationInterface").AddComponent<MixingStationInterface>();
        mixing._container = Child(mixing, "Container").AddComponent<RectTransform>();
        mixing.MainSlotContainer = Child(mixing._container, "Slots").AddComponent<RectTransform>();
        Child(mixing.MainSlotContainer, "Plus").AddComponent<RectTransform>();
        Child(mixing.MainSlotContainer, "Arrow").AddComponent<RectTransform>();
        mixing.ProductSlotUI = SlotUI(mixing.MainSlotContainer, "ProductSlot");
        mixing.IngredientSlotUI = SlotUI(mixing.MainSlotContainer, "IngredientSlot");
        mixing.PreviewSlotUI = SlotUI(mixing.MainSlotContainer, "PreviewSlot");
        mixing.OutputSlotUI = SlotUI(mixing._container, "OutputSlot");
        mixing.PreviewIcon = Child(mixing.PreviewSlotUI, "Icon").AddComponent<Image>();
        mixing.UnknownOutputIcon = Child(mixing.PreviewSlotUI, "Unknown").AddComponent<RectTransform>();
        mixing.PreviewLabel = Child(mixing._container, "Preview").AddComponent<TextMeshProUGUI>();
        mixing.PreviewPropertiesLabel = Child(mixing._container, "Preview properties").AddComponent<TextMeshProUGUI>();
        mixing.ProductPropertiesLabel = Child(mixing._container, "Product properties").AddComponent<TextMeshProUGUI>();
        mixing.InstructionLabel = Child(mixing._container, "Instruction").AddComponent<TextMeshProUGUI>();
        mixing.BeginButton = Child(mixing._container, "Begin").AddComponent<Button>();
        mixing.BeginButton.onClick.AddListener((System.Action)mixing.BeginButtonPressed);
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

    // A slot's UI as the game's prefab has it: a rect, its label and the item shown in it.
    private static ItemSlotUI SlotUI(Transform parent, string name)
    {
        var slot = Child(parent, name).AddComponent<ItemSlotUI>();
        slot.Rect = slot.gameObject.AddComponent<RectTransform>();
        Child(slot, "Label").AddComponent<TextMeshProUGUI>();
        slot.ItemUI = Child(slot, "ItemUI").AddComponent<ItemUI>();
        return slot;
    }
}
