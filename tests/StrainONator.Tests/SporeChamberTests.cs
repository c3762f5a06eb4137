using System.IO;
using BrateVo;
using Xunit;

namespace StrainONator.Tests;

// Job 7: the Spore-O-Nator takes a matching syringe per side and two mixers and yields two prototypes.
public class SporeChamberTests
{
    private static readonly StrainRecord Spores = new() { Kind = StrainKind.Spores, BaseId = "sporesyringe", Name = "Shroom" };

    [Fact]
    public void OnlySporeSyringesMixAndTheIngredientIsAppended()
    {
        StrainRecord next = SporeChamberRules.Next(Spores, "banana");
        Assert.Equal(new[] { "banana" }, next.Ingredients);
        Assert.NotEqual(Spores.Key, next.Key);
        Assert.Throws<InvalidOperationException>(() => SporeChamberRules.Next(Spores with { Kind = StrainKind.Weed, BaseId = "ogkushseed" }, "banana"));
    }

    [Fact]
    public void TheBlendTimerPausesWhileSavingAndStopsAtItsDuration()
    {
        Assert.Equal(5, SporeChamberRules.Tick(5, 1, paused: true));
        Assert.Equal(20, SporeChamberRules.Tick(19.5f, 1, paused: false));
        Assert.Equal(5, SporeChamberRules.Tick(5, float.NaN, paused: false));
    }

    [Fact]
    public void SavedChambersMustReferToAKnownSporeStrainAndHoldOneThingAtATime()
    {
        StrainRecord mixed = SporeChamberRules.Next(Spores, "banana");
        var strains = new[] { Spores, mixed };
        var batch = new SporeChamberBatch { RecipeKey = mixed.Key, Elapsed = 3 };
        SporeChamberRules.Validate(new SporeChamberSave { Batch = batch }, strains);

        Assert.Throws<InvalidDataException>(() => SporeChamberRules.Validate(new SporeChamberSave { Batch = batch, HasOutput = true }, strains));
        Assert.Throws<InvalidDataException>(() => SporeChamberRules.Validate(new SporeChamberSave { Batch = new SporeChamberBatch { RecipeKey = "strainonator.unknown" } }, strains));
        Assert.Throws<InvalidDataException>(() => SporeChamberRules.Validate(new SporeChamberSave { Batch = new SporeChamberBatch { RecipeKey = mixed.Key, Elapsed = 21 } }, strains));
        Assert.Throws<InvalidDataException>(() => SporeChamberRules.Validate(new SporeChamberSave
        {
            IngredientType = "ItemData", IngredientJson = "{\"DataType\":\"OtherData\",\"ID\":\"banana\",\"Quantity\":2}",
        }, strains));
    }
}
