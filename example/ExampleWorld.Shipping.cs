// The scene's parts that shipping and employees use: the storage menu on the UI (the HUD's slots are the station-use
// part's), a chemist and a botanist working at the barn, the management clipboard's rows and the option lists employees are offered.
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Management;
using UnityEngine;

public sealed partial class ExampleWorld
{
    private void BuildShipping()
    {
        var canvas = Singleton<ItemUIManager>.Instance.Canvas;
        var menu = Child(canvas, "StorageMenu").AddComponent<StorageMenu>();
        menu.SlotsUIs = Enumerable.Range(0, 20).Select(_ => SlotUI(menu.transform, "Slot")).ToArray();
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
        World.AddComponent<ManagementUtilities>();
        var clipboard = Child(canvas, "Clipboard").AddComponent<ManagementInterface>();
        Child(clipboard, "Stations").AddComponent<ObjectListFieldUI>();
        Child(clipboard, "Seed").AddComponent<ItemFieldUI>();
    }
}
