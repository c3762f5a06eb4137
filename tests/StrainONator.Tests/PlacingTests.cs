/*
 * Places Strain-O-Nator stations through the game's BuildManager and checks that the mod has set
 * each one up. Place is shared with the other test classes. It starts building with the item, then
 * creates it on the barn's first grid at cell (x, 0) with rotation 0. The fact checks the
 * inventory and the build handler between placements. It then runs frames before reading
 * nameplates, texts, lights and slot owners by child object name.
 */
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppTMPro;
using UnityEngine;
using Xunit;

namespace StrainONator.Tests;

// Jobs 6 to 10 and 19: stations placed through the game's building, as the player's build action places them.
[Collection(InWorldCollection.Name)]
public class PlacingTests
{
    // The player's build: equip the item (its ghost shows), then place it on the barn's grid (one leaves the inventory).
    internal static GridItem Place(string id, int x, string guid = "")
    {
        var item = Registry.GetItem(id).GetDefaultInstance();
        // Starting the build gives BuildManager a current build handler; the fact below expects it
        // to stay set while filters remain and to be cleared once none are left.
        BuildManager.Instance.StartBuilding(item);
        return BuildManager.Instance.CreateGridItem(item, PropertyManager.Instance.GetProperty("barn").Grids[0], new Vector2(x, 0), 0, guid);
    }

    /// <summary>
    /// The true argument includes inactive children, so hidden parts still count.
    /// GetComponentsInChildren also returns the station's own Transform.
    /// </summary>
    private static bool Has(Component station, string name) => station.GetComponentsInChildren<Transform>(true).Any(t => t.name == name);

    /// <summary>
    /// Single throws when no label or more than one label has the name, so a duplicated label fails
    /// the test rather than being read by chance.
    /// </summary>
    private static string Text(Component station, string name) => station.GetComponentsInChildren<TextMeshPro>(true).Single(t => t.name == name).text;

    [Fact]
    public void EachSonStationPlacedIsSetUpByTheModWithSlotsOfItsOwn()
    {
        using var game = new InWorld();
        game.Command("give strainonator.filter 2");
        var refinery = Place("strainonator.filter", 0).Cast<MixingStation>();
        // Two filters were given and one was placed, so one is left: placing takes exactly one
        // unit from the inventory.
        Assert.Equal(1u, PlayerInventory.Instance.GetAmountOfItem("strainonator.filter"));
        Assert.NotNull(BuildManager.Instance.currentBuildHandler);
        var chamber = Place("strainonator.sporechamber", 4).Cast<MixingStation>();
        var regene = Place("strainonator.regeneonator", 8).Cast<MixingStation>();
        var crank = Place("strainonator.methmixer", 12).Cast<MixingStation>();
        var second = Place("strainonator.filter", 16).Cast<MixingStation>();
        // The second filter uses up the last one, and with none left the build handler is expected
        // to be gone.
        Assert.Equal(0u, PlayerInventory.Instance.GetAmountOfItem("strainonator.filter"));
        Assert.Null(BuildManager.Instance.currentBuildHandler);
        // Frames run before any part is read, so the checks see the stations after the world has
        // updated them.
        game.World.RunFrames(60);

        Assert.True(Has(refinery, "StationNameplate_Heisenberg-O-Nator"));
        Assert.Equal("00:20", Text(refinery, "Refinery_Countdown")); // the processing seconds set in the cfg
        Assert.True(Has(chamber, "StationNameplate_Spore-O-Nator"));
        Assert.True(Has(regene, "StationNameplate_MarryJane-O-Nator"));
        Assert.Equal(3, regene.GetComponentsInChildren<Light>(true).Count(l => l.name == "Occupied_Bay_Light"));
        Assert.True(Has(crank, "StationNameplate_Crank-O-Nator"));
        Assert.Equal("SON LOCKED", Text(crank, "MethMixer_Status"));
        Assert.Equal(3, crank.GetComponentsInChildren<Light>(true).Count(l => l.name == "Occupied_Bay_Light"));
        // Every station, including the second filter, must own its product slot, output slot and
        // configuration. A slot shared between two stations of one kind would fail this check.
        foreach (var station in new[] { refinery, chamber, regene, crank, second })
        {
            Assert.Same(station, station.ProductSlot.SlotOwner);
            Assert.Same(station, station.OutputSlot.SlotOwner);
            Assert.Same(station, station.stationConfiguration.station);
        }
        Assert.DoesNotContain("Exception", game.Log);
        Assert.DoesNotContain("[WARNING]", game.Log);
    }
}
