using BrateVo;
using Xunit;

namespace StrainONator.Tests;

// Job 8: the MarryJane-O-Nator turns a prepared seed vial, an empty vial and Mary Jane into a prototype seed vial.
public class ReGeneTests
{
    private static readonly SonSettings Settings = new() { ReGeneProcessingSeconds = 90 };

    [Fact]
    public void APreparedSeedVialGivesOnePrototypeOfItsCropUsingOneOfEachInput()
    {
        ReGeneRecipePlan weed = ReGeneRules.Finish(ReGeneInputKind.PreparedWeedSeedVial, "ogkushseed", new[] { "banana", "cuke" }, 3, 2, 5, Settings);
        Assert.Equal(new ReGeneRecipePlan(StrainKind.Weed, "ogkushseed", weed.OrderedIngredients, 1, 1, 1, 1, 90), weed);
        Assert.Equal(new[] { "banana", "cuke" }, weed.OrderedIngredients);
        Assert.Equal(StrainKind.Coca, ReGeneRules.Finish(ReGeneInputKind.PreparedCocaSeedVial, "cocaseed", new[] { "banana" }, 1, 1, 1, Settings).Kind);
    }

    [Fact]
    public void PrototypesMissingInputsAndBadRecipesCannotStartACycle()
    {
        Assert.Throws<InvalidOperationException>(() => ReGeneRules.Finish(ReGeneInputKind.LiquidPrototype, "ogkushseed", new[] { "banana" }, 1, 1, 1, Settings));
        Assert.Throws<InvalidOperationException>(() => ReGeneRules.Finish(ReGeneInputKind.PreparedWeedSeedVial, "ogkushseed", new[] { "banana" }, 1, 0, 1, Settings));
        Assert.Throws<InvalidOperationException>(() => ReGeneRules.Finish(ReGeneInputKind.PreparedWeedSeedVial, "ogkushseed", new[] { "banana" }, 1, 1, 0, Settings));
        Assert.Throws<ArgumentException>(() => ReGeneRules.Finish(ReGeneInputKind.PreparedWeedSeedVial, "ogkushseed", new string[0], 1, 1, 1, Settings));
        Assert.Throws<ArgumentException>(() => ReGeneRules.Finish(ReGeneInputKind.PreparedWeedSeedVial, "ogkushseed", Enumerable.Repeat("banana", 17), 1, 1, 1, Settings));
        Assert.Throws<ArgumentException>(() => ReGeneRules.Finish(ReGeneInputKind.PreparedWeedSeedVial, " ", new[] { "banana" }, 1, 1, 1, Settings));
    }
}
