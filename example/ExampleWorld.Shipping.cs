// The scene's parts that shipping and employees use: the storage menu on the UI (its slot grid and close button; the
// HUD's slots are the station-use part's), the barn's ground with the van's box standing on it, the cartel's note paper
// and the document viewer with the RV's note page, a chemist and a botanist working at the barn, the management
// clipboard's rows and the option lists employees are offered.
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Management;
using Il2CppScheduleOne.Vehicles;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class ExampleWorld
{
    private void BuildShipping()
    {
        var canvas = Singleton<ItemUIManager>.Instance.Canvas;
        var menu = Child(canvas, "StorageMenu").AddComponent<StorageMenu>();
        menu.Container = Child(menu, "Container").AddComponent<RectTransform>();
        menu.TitleLabel = Child(menu.Container, "Title").AddComponent<TextMeshProUGUI>();
        menu.SubtitleLabel = Child(menu.Container, "Subtitle").AddComponent<TextMeshProUGUI>();
        menu.SlotContainer = Child(menu.Container, "Slots").AddComponent<RectTransform>();
        menu.SlotGridLayout = menu.SlotContainer.gameObject.AddComponent<GridLayoutGroup>();
        menu.SlotGridLayout.cellSize = new Vector2(80f, 80f);
        menu.SlotGridLayout.constraint = GridLayoutGroup.Constraint.FixedRowCount;
        menu.SlotGridLayout.constraintCount = 4;
        menu.SlotsUIs = Enumerable.Range(0, 20).Select(_ => SlotUI(menu.SlotContainer, "Slot")).ToArray();
        menu.CloseButtonContainer = Child(menu.Container, "CloseButtonContainer").AddComponent<RectTransform>();
        var close = Child(menu.CloseButtonContainer, "Close").AddComponent<Button>();
        Child(close, "Label").AddComponent<TextMeshProUGUI>().text = "Close";
        close.onClick.AddListener((Action)menu.Close);
        menu.gameObject.SetActive(false);
        var barn = GameObject.Find("Barn").transform;
        var chemist = Child(barn, "Chemist").AddComponent<Chemist>();
        chemist.ID = "chemist_barn";
        chemist.FirstName = "Walt";
        chemist.configuration = new ChemistConfiguration();
        var botanist = Child(barn, "Botanist").AddComponent<Botanist>();
        botanist.ID = "botanist_barn";
        botanist.FirstName = "Rosa";
        botanist.configuration = new BotanistConfiguration();
        NetworkSingleton<VehicleManager>.Instance.VehiclePrefabs[0].boundingBox.center = new Vector3(0f, 1.3f, 0f);
        var ground = Child(barn, "Ground").AddComponent<BoxCollider>();
        ground.center = new Vector3(0f, -0.1f, 0f);
        ground.size = new Vector3(60f, 0.2f, 60f);
        var note = Model(Child(World.transform, "CartelNote").transform, "Note", "Cartel blank note mat");
        note.GetComponent<MeshRenderer>().sharedMaterial.mainTexture = new Texture2D(64, 64);
        var viewer = Child(canvas, "DocumentViewer").AddComponent<DocumentViewer>();
        var page = Child(viewer, "Cartel Intro Note").AddComponent<DocumentViewerPage>();
        page.Name = page.name;
        page.gameObject.AddComponent<RectTransform>();
        page.gameObject.SetActive(false);
        viewer.Documents = new[] { page };
        World.AddComponent<ManagementUtilities>();
        var clipboard = Child(canvas, "Clipboard").AddComponent<ManagementInterface>();
        Child(clipboard, "Stations").AddComponent<ObjectListFieldUI>();
        Child(clipboard, "Seed").AddComponent<ItemFieldUI>();
    }
}
