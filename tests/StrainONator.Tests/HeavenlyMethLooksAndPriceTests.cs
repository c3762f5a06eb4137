using BrateVo;
using Xunit;

namespace StrainONator.Tests;

// Job 12, beyond HeavenlyMethTests: refined base ids and the asking-price floor.
[Collection("ModConfig")]
public class HeavenlyMethLooksAndPriceTests
{
    [Fact]
    public void RefinedBasesAreOwnItemsPerQualityAndFlasksStillMatchTheirRecipe()
    {
        string premium = HeavenlyMethRules.BaseId("liquidmeth", 3), heavenly = HeavenlyMethRules.BaseId("liquidmeth");

        Assert.Equal(3, HeavenlyMethRules.QualityForId(premium));
        Assert.Equal(4, HeavenlyMethRules.QualityForId(heavenly));
        Assert.NotEqual(HeavenlyMethRules.ProductId("liquidmeth"), heavenly);
        Assert.True(RefineryPourViewRules.IsFlaskId(HeavenlyMethRules.BaseId("strainonator.abc.methflask", 4), "strainonator.abc"));
        Assert.False(RefineryPourViewRules.IsFlaskId(HeavenlyMethRules.BaseId("strainonator.xyz.methflask", 4), "strainonator.abc"));
    }

    [Fact]
    public void AskingPriceNeverFallsBelowTheConfiguredFloor()
    {
        try
        {
            ModConfig.Settings = new ModSettings { HeavenlyMethMinimumAskingPrice = 150f };
            Assert.Equal(150f, HeavenlyMethPricing.Floor(90f));
            Assert.Equal(210f, HeavenlyMethPricing.Floor(210f));
            Assert.Equal(150f, HeavenlyMethPricing.Floor(float.NaN));
        }
        finally
        {
            ModConfig.Settings = new ModSettings();
        }
    }
}
