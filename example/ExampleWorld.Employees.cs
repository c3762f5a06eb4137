// The scene's parts that employees at work use: the chemist's station behaviours and body, the barn's employees, the clipboard's
// recipe row and the drying rack's config panel with its quality row, a laundromat owned as a business with its cleaner, and
// HireMe's property menu, which the HireMe mod (loaded, as MelonLoader loads an installed mod, with the stand-ins) puts on the UI.
using HireMe.UI;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Management;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class ExampleWorld
{
    private void BuildEmployees()
    {
        var barn = GameObject.Find("Barn").GetComponent<Property>();
        var chemist = barn.GetComponentInChildren<Chemist>();
        chemist.Avatar = Child(chemist, "Avatar").AddComponent<Il2CppScheduleOne.AvatarFramework.Avatar>();
        var behaviours = Child(chemist, "Behaviours");
        chemist.StartChemistryStationBehaviour = behaviours.AddComponent<StartChemistryStationBehaviour>();
        chemist.StartCauldronBehaviour = behaviours.AddComponent<StartCauldronBehaviour>();
        chemist.StartMixingStationBehaviour = behaviours.AddComponent<StartMixingStationBehaviour>();
        chemist.StartMixingStationBehaviour.chemist = chemist;
        foreach (var behaviour in behaviours.GetComponents<Il2CppScheduleOne.NPCs.Behaviour.Behaviour>()) behaviour.Npc = chemist;
        foreach (var employee in barn.GetComponentsInChildren<Employee>()) barn.Employees.Add(employee);

        var clipboard = Singleton<ManagementInterface>.Instance;
        Child(clipboard, "Recipe").AddComponent<StationRecipeFieldUI>();
        var rack = Child(clipboard, "DryingRackConfigPanel").AddComponent<DryingRackConfigPanel>();
        rack.gameObject.SetActive(false);
        rack.QualityUI = Child(rack, "Target quality").AddComponent<QualityFieldUI>();
        rack.QualityUI.gameObject.AddComponent<RectTransform>();
        rack.QualityUI.FieldLabel = Child(rack.QualityUI, "Title").AddComponent<TextMeshProUGUI>();
        Child(rack.QualityUI, "Description").AddComponent<TextMeshProUGUI>();
        rack.QualityUI.QualityButtons = new[] { "Trash", "Poor", "Standard", "Premium", "Heavenly" }
            .Select(quality => Child(rack.QualityUI, quality).AddComponent<Button>()).ToArray();

        var laundromat = new GameObject("Laundromat").AddComponent<Business>();
        laundromat.PropertyName = "Laundromat";
        laundromat.PropertyCode = "laundromat";
        laundromat.EmployeeCapacity = 4;
        laundromat.SetOwned();
        laundromat.Employees.Add(Child(laundromat, "Cleaner").AddComponent<Employee>());

        var menu = Child(Singleton<ItemUIManager>.Instance.Canvas, "HireEmployeeInterface").AddComponent<HireEmployeeInterface>();
        menu.scrollablePropertyContainer = Child(menu, "Properties").transform;
        var row = Child(menu, "Property row").AddComponent<PropertyContainer>();
        Child(row, "Name").AddComponent<TextMeshProUGUI>();
        Child(row, "Count").AddComponent<TextMeshProUGUI>();
        row.gameObject.SetActive(false);
        menu.propertyContainerPrefab = row.gameObject;
        menu.gameObject.SetActive(false);
    }
}
