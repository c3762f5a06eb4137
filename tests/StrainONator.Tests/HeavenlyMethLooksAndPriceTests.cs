/*
 * Checks pure id rules for refined meth bases: each quality gets its own base id, which carries
 * its quality and differs from the product id, and a flask id is only recognised under its own
 * strain prefix.
 */
using BrateVo;
using Xunit;

namespace StrainONator.Tests;

// Job 12, beyond HeavenlyMethTests: refined base ids.
public class HeavenlyMethLooksAndPriceTests
{
    [Fact]
    public void RefinedBasesAreOwnItemsPerQualityAndFlasksStillMatchTheirRecipe()
    {
        // The default quality of BaseId gives 4, as QualityForId confirms below.
        string premium = HeavenlyMethRules.BaseId("liquidmeth", 3), heavenly = HeavenlyMethRules.BaseId("liquidmeth");

        Assert.Equal(3, HeavenlyMethRules.QualityForId(premium));
        Assert.Equal(4, HeavenlyMethRules.QualityForId(heavenly));
        Assert.NotEqual(HeavenlyMethRules.ProductId("liquidmeth"), heavenly);
        // The same flask with another strain prefix must not match.
        Assert.True(RefineryPourViewRules.IsFlaskId(HeavenlyMethRules.BaseId("strainonator.abc.methflask", 4), "strainonator.abc"));
        Assert.False(RefineryPourViewRules.IsFlaskId(HeavenlyMethRules.BaseId("strainonator.xyz.methflask", 4), "strainonator.abc"));
    }
}
