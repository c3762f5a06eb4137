using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Management;
using Il2CppScheduleOne.UI.Stations;
using Xunit;
using Object = UnityEngine.Object;

namespace StrainONator.Tests;

// Job 17: the chemist and the botanist at the barn, assigned to stations on the management clipboard, and the options
// a registered custom strain adds for them.
[Collection(InWorldCollection.Name)]
public class EmployeeTests
{
    private static Il2CppSystem.Collections.Generic.List<T> List<T>(params T[] items)
    {
        var list = new Il2CppSystem.Collections.Generic.List<T>();
        foreach (var item in items) list.Add(item);
        return list;
    }

    [Fact]
    public void PlayerOnlyStationsAreRefusedAnOldAssignmentIsDroppedOnTheChemistsTickAndARegisteredStrainIsOffered()
    {
        using var game = new InWorld();
        BuildableItem crank = PlacingTests.Place("strainonator.methmixer", 0), refinery = PlacingTests.Place("strainonator.filter", 4),
            mixer = PlacingTests.Place("mixingstation", 8);
        game.World.RunFrames(60);
        var chemist = Object.FindObjectOfType<Chemist>().configuration.Stations;
        var botanist = Object.FindObjectOfType<Botanist>().configuration.Assigns;
        var row = Singleton<ManagementInterface>.Instance.GetComponentInChildren<ObjectListFieldUI>(true);

        row.Bind(List(chemist));
        Assert.False(row.ObjectValid(crank, out string reason));
        Assert.Equal("This station requires a player.", reason);
        row.ObjectsSelected(List(crank, refinery, mixer));
        Assert.Equal(new[] { refinery, mixer }, chemist.SelectedObjects.ToArray());
        row.Bind(List(botanist));
        Assert.False(row.ObjectValid(refinery, out reason));
        Assert.Equal("Only a chemist can work this station.", reason);

        chemist.SelectedObjects.Add(crank); // as a save from before the rule holds it
        game.World.RunFrames(120);
        Assert.Equal(new[] { refinery, mixer }, chemist.SelectedObjects.ToArray());

        // A custom spore strain blended at the Spore-O-Nator and registered is offered to the botanist's beds.
        game.Command("son missioncomplete");
        game.Command("give sporesyringe 2");
        game.Command("give banana 2");
        var chamber = PlacingTests.Place("strainonator.sporechamber", 12).Cast<MixingStation>();
        game.World.RunFrames(10);
        chamber.IntObj.StartInteract();
        var panel = MixingStationInterface.Instance;
        StationUse.Drag("Spore Syringe", panel.ProductSlotUI, 1);
        StationUse.Drag("Banana", StationUse.Find<ItemSlotUI>(panel, "SporeChamberIngredientSlot"));
        StationUse.Drag("Spore Syringe", panel.IngredientSlotUI);
        game.World.RunFrames(120);
        panel.BeginButton.onClick.Invoke();
        StationUse.Name("Blue Shroom");
        game.World.RunFrames(60 * 21);
        ItemUIManager.Instance.SlotClicked(panel.OutputSlotUI);
        ItemUIManager.Instance.SlotClicked(HUD.Instance.slotUIs.First(u => u.assignedSlot.ItemInstance == null));
        Assert.DoesNotContain(ManagementUtilities.Instance.MushroomSpawns.ToArray(), spawn => spawn.Name.StartsWith("Glow"));
        SupplierRegistrationTests.Register(game, SonApp.Open(game), "Blue Shroom", "Glow Cap");
        game.World.RunFrames(60);
        Assert.Contains(ManagementUtilities.Instance.MushroomSpawns.ToArray(), spawn => spawn.Name == "Glow Cap Spawn");
    }
}
