using BrateVo;
using Xunit;

namespace StrainONator.Tests;

// Job 10: a tent pairs two pots by placing a copy of the pot footprint beside the original.
public class GrowTentTests
{
    [Fact]
    public void ThePairedPotSitsOneFootprintWidthToTheRight()
    {
        var pot = new[] { (0, 0), (1, 0), (0, 1), (1, 1) };
        int width = TentFootprint.GetWidth(pot);

        Assert.Equal(2, width);
        Assert.Equal((3, 1), TentFootprint.RightCoordinate((1, 1), width));
        Assert.Equal(1, TentFootprint.GetWidth(new[] { (0, 0), (0, 1) }));
    }

    [Fact]
    public void FootprintsWithoutOriginWithNegativeOrRepeatedTilesAreRefused()
    {
        Assert.Throws<ArgumentException>(() => TentFootprint.GetWidth(new (int, int)[0]));
        Assert.Throws<ArgumentException>(() => TentFootprint.GetWidth(new[] { (1, 0), (1, 1) }));
        Assert.Throws<ArgumentException>(() => TentFootprint.GetWidth(new[] { (0, 0), (-1, 0) }));
        Assert.Throws<ArgumentException>(() => TentFootprint.GetWidth(new[] { (0, 0), (1, 0), (1, 0) }));
    }
}
