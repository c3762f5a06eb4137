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
// a registered custom seed adds for the botanist.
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

        // A weed prototype made at the MarryJane-O-Nator and registered gives a custom seed that the botanist is offered.
        game.Command("son missioncomplete");
        var (regene, panel) = ReGeneTests.Load(game, 12);
        ReGeneTests.Finish(game, regene, panel, "Banana Kush");
        regene.IntObj.StartInteract();
        ItemUIManager.Instance.SlotClicked(StationUse.Find<ItemSlotUI>(panel, "ReGeneSlot_19"));
        ItemUIManager.Instance.SlotClicked(HUD.Instance.slotUIs.First(u => u.assignedSlot.ItemInstance == null));
        panel.Close();
        Assert.DoesNotContain(ManagementUtilities.Instance.Seeds.ToArray(), seed => seed.Name.StartsWith("Glow"));
        SupplierRegistrationTests.Register(game, SonApp.Open(game), "Banana Kush", "Glow Kush");
        game.World.RunFrames(60);
        Assert.Contains(ManagementUtilities.Instance.Seeds.ToArray(), seed => seed.Name == "Glow Kush Seed");
    }
}
