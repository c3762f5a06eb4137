using BrateVo;
using Xunit;

namespace StrainONator.Tests;

public class HeavenlyMethTests
{
    [Fact]
    public void RefinedIdsCarryTheirQualityAndStayStable()
    {
        string heavenly = HeavenlyMethRules.ProductId("meth");
        string premium = HeavenlyMethRules.BaseId("meth", 3);

        Assert.Equal(4, HeavenlyMethRules.QualityForId(heavenly));
        Assert.Equal(3, HeavenlyMethRules.QualityForId(premium));
        Assert.Equal(-1, HeavenlyMethRules.QualityForId("meth"));
        Assert.Equal(heavenly, HeavenlyMethRules.ProductId("meth"));
        Assert.NotEqual(heavenly, HeavenlyMethRules.ProductId("meth", 3));
        Assert.Throws<System.ArgumentOutOfRangeException>(() => HeavenlyMethRules.ProductId("meth", 2));
    }
}
