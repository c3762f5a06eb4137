using System.IO;
using System.Linq;
using BrateVo;
using Xunit;

namespace StrainONator.Tests;

// Job 5: custom strain identity, names, validation and the native mixing rules that make them.
public class CustomStrainTests
{
    private static readonly StrainRecord Kush = new() { Kind = StrainKind.Weed, BaseId = "ogkushseed", Name = "OG Kush" };
    private static readonly StrainRecord Spores = new() { Kind = StrainKind.Spores, BaseId = "sporesyringe", Name = "Shroom" };

    [Fact]
    public void KeyDependsOnKindBaseAndIngredientOrder()
    {
        string key = StrainRules.Key(StrainKind.Weed, "ogkushseed", new[] { "banana", "cuke" });

        Assert.Matches("^strainonator\\.[0-9a-f]{24}$", key);
        Assert.Equal(key, (Kush with { Ingredients = new[] { "banana", "cuke" }, Name = "Other" }).Key);
        Assert.NotEqual(key, StrainRules.Key(StrainKind.Weed, "ogkushseed", new[] { "cuke", "banana" }));
        Assert.NotEqual(key, StrainRules.Key(StrainKind.Coca, "ogkushseed", new[] { "banana", "cuke" }));
    }

    [Fact]
    public void NamesLoseMarkupAndControlCharactersAndAreCappedAt40()
    {
        Assert.Equal("bBlue Dream/b", StrainRules.CleanName(" <b>Blue\u0007 Dream</b> "));
        Assert.Equal(40, StrainRules.CleanName(new string('x', 55)).Length);
        Assert.Equal("Custom Strain", StrainRules.CleanName(" <> \n"));
    }

    [Fact]
    public void InvalidDefinitionsAreRefused()
    {
        StrainRules.Validate(Kush);
        Assert.Throws<InvalidDataException>(() => StrainRules.Validate(Kush with { Name = "<i>Kush" }));
        Assert.Throws<InvalidDataException>(() => StrainRules.Validate(Kush with { SporeColorRgb = 0xFF0000 }));
        Assert.Throws<InvalidDataException>(() => StrainRules.Validate(Kush with { Ingredients = Enumerable.Repeat("banana", 17).ToArray() }));
    }

    [Fact]
    public void AppendingStopsAtSixteenIngredientsAndForgetsSporeBaseNaming()
    {
        StrainRecord named = StrainRules.Append(Spores with { SporeBaseNamed = true, SporeColorRgb = 0x00FF00 }, "banana", "Banana Shroom");
        Assert.Equal(new[] { "banana" }, named.Ingredients);
        Assert.False(named.SporeBaseNamed);
        Assert.Null(named.SporeColorRgb);

        StrainRecord full = Kush with { Ingredients = Enumerable.Repeat("cuke", 16).ToArray() };
        Assert.Throws<InvalidOperationException>(() => StrainRules.Append(full, "banana"));
    }

    [Fact]
    public void TwoFullStockSyringesOfOneBaseBreedTwoSyringesOfTheSameStrain()
    {
        StrainRecord bred = NativeMixRules.Next(Spores, "sporesyringe", chamber: true, customInput: false,
            fullSyringe: true, mixingIngredient: false, name: "My Shroom", secondFullSyringe: true);

        Assert.Equal(Spores.Key, bred.Key);
        Assert.Equal("My Shroom", bred.Name);
        Assert.Equal(1, NativeMixRules.BatchQuantity(5, 5, 10, breeding: true));
        Assert.Equal(2, NativeMixRules.OutputQuantity(1, breeding: true));
        Assert.Equal(5, NativeMixRules.BatchQuantity(5, 7, 10, breeding: false));
    }

    [Fact]
    public void MixingAppendsOneIngredientOnlyToAnAcceptedInput()
    {
        StrainRecord mixed = NativeMixRules.Next(Kush, "banana", false, true, false, true, "Banana Kush");
        Assert.Equal(new[] { "banana" }, mixed.Ingredients);
        StrainRecord customSpore = NativeMixRules.Next(Spores with { Ingredients = new[] { "cuke" } }, "banana", true, true, true, true, "Two");
        Assert.Equal(new[] { "cuke", "banana" }, customSpore.Ingredients);

        Assert.Throws<InvalidOperationException>(() => NativeMixRules.Next(Kush, "banana", true, true, true, true, "x"));
        Assert.Throws<InvalidOperationException>(() => NativeMixRules.Next(Spores, "banana", false, true, true, true, "x"));
        Assert.Throws<InvalidOperationException>(() => NativeMixRules.Next(Kush, "banana", false, false, false, true, "x"));
        Assert.Throws<InvalidOperationException>(() => NativeMixRules.Next(Spores with { Ingredients = new[] { "cuke" } }, "banana", true, true, true, true, "x", secondFullSyringe: true));
    }

    [Fact]
    public void OnlyNewStrainsAndUnnamedSporeBasesAskForAName()
    {
        Assert.True(NativeMixRules.NeedsNaming(Kush, null));
        Assert.False(NativeMixRules.NeedsNaming(Kush, Kush));
        Assert.True(NativeMixRules.NeedsNaming(Spores, Spores));
        Assert.True(NativeMixRules.ConfirmName(Spores, "Named").SporeBaseNamed);
        Assert.False(NativeMixRules.NeedsNaming(Spores, Spores with { SporeBaseNamed = true }));
    }

    [Fact]
    public void SavedStrainsMustBeUniqueAndOnlyMixedStrainsRegistered()
    {
        StrainRecord mixed = Kush with { Ingredients = new[] { "banana" } };
        var save = new StrainSave { Strains = { Kush, mixed }, Registered = { mixed.Key } };
        StrainRules.Validate(save);

        save.Registered.Add(Kush.Key);
        Assert.Throws<InvalidDataException>(() => StrainRules.Validate(save));
        Assert.Throws<InvalidDataException>(() => StrainRules.Validate(new StrainSave { Strains = { mixed, mixed with { Name = "Copy" } } }));
        Assert.Throws<InvalidDataException>(() => StrainRules.Validate(new StrainSave { Registered = { mixed.Key } }));
    }
}
