/*
 * Checks the legacy two-bay tent in a live world and the footprint rules in isolation. The first
 * test places a left bay under a fixed legacy GUID, inspects the build ghost's preview and arrow,
 * then places the right bay under the GUID the mod derives from it. A third tent with soil shows
 * that a bay in use cannot be packed and that the right bay refuses packing by itself, while
 * packing the left one removes the pair. The second test feeds malformed tile lists to
 * TentFootprint.GetWidth.
 */
using BrateVo;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using Xunit;

namespace StrainONator.Tests;

// Job 10: the Twin Breeding Tent (legacy, no longer sold) is placed with its arrow, keeps both bays and packs only when empty.
[Collection(InWorldCollection.Name)]
public class GrowTentTests
{
    // A legacy save's pair: the left bay and its right bay, whose GUID the mod derives from the left one.
    private const string Left = "5a1d0c3e-7b2f-4e8a-9c41-2d6f0b8e7a13", Right = "43792e11-6e3e-0951-5f4a-b020f786f578";

    [Fact]
    public void TheTwinTentShowsItsArrowTracksBothBaysAndPacksOnlyWhenEmpty()
    {
        using var game = new InWorld();
        game.Command("give bratevo.breedingtent 2");
        // Place is called with the legacy GUID so the mod pairs it with Right.
        var left = PlacingTests.Place("bratevo.breedingtent", 0, Left);
        // The ghost is read from the build handler still active after placing, which must carry
        // the right-bay preview.
        var ghost = BuildManager.Instance.currentBuildHandler.GetComponent<BuildUpdate_Grid>().GhostModel.transform;
        Assert.NotNull(ghost.Find("BrateVo_RightPreview"));
        var arrow = ghost.Find("Arrow");
        Assert.True(arrow.gameObject.activeSelf);
        // The arrow must sit at x 0.25 in the ghost's local space.
        Assert.Equal(0.25f, arrow.localPosition.x);
        var right = PlacingTests.Place("bratevo.breedingtent.right", 1, Right);
        // The left bay's footprint must cover two tiles, (0, 0) and (1, 0).
        Assert.Equal(new[] { (0, 0), (1, 0) }, left.Cast<Pot>().CoordinateFootprintTilePairs.ToArray().Select(p => (p.coord.x, p.coord.y)));
        var planted = PlacingTests.Place("bratevo.breedingtent", 4).Cast<Pot>();
        // Soil alone makes a bay count as not empty.
        planted.AddSoil(5f);
        Assert.False(planted.CanBePickedUp(out string reason));
        Assert.Equal("Empty both growing bays before packing the tent.", reason);
        Assert.False(right.CanBePickedUp(out reason));
        Assert.Equal("Pack the legacy tent from its left bay.", reason);

        // Packing the left bay must destroy both bays and leave the unpaired tent at 4 alone.
        left.PickupItem();
        Assert.True(left.IsDestroyed && right.IsDestroyed);
        Assert.False(planted.IsDestroyed);
        Assert.Contains("Paired tent packed as one inventory item.", game.Log);
    }

    [Fact]
    public void FootprintsWithoutOriginWithNegativeOrRepeatedTilesAreRefused()
    {
        // Refused in turn: no tiles, no (0, 0) origin, a negative coordinate, and a repeated tile.
        Assert.Throws<ArgumentException>(() => TentFootprint.GetWidth(new (int, int)[0]));
        Assert.Throws<ArgumentException>(() => TentFootprint.GetWidth(new[] { (1, 0), (1, 1) }));
        Assert.Throws<ArgumentException>(() => TentFootprint.GetWidth(new[] { (0, 0), (-1, 0) }));
        Assert.Throws<ArgumentException>(() => TentFootprint.GetWidth(new[] { (0, 0), (1, 0), (1, 0) }));
    }
}
