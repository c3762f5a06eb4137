/*
 * Plays genetics mixing end to end in a live world and checks the pure rules behind it. The first
 * test mixes a base seed twice at a Mixing Station, saves, and reloads the same save folder in a
 * second world to see the strain come back. The helpers Mix, Carried and Drag drive the station's
 * screen and the HUD slots as a player would, and other test classes reuse them. The remaining
 * tests call StrainRules and NativeMixRules directly on StrainRecord values built from the Kush
 * and Spores fixtures with `with` copies.
 */
using System.IO;
using System.Linq;
using BrateVo;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Stations;
using Xunit;

namespace StrainONator.Tests;

// Job 5: custom strains made by the Mixing Station's genetics mixing; their identity, names, validation and mixing rules.
[Collection(InWorldCollection.Name)]
public class CustomStrainTests
{
    [Fact]
    public void BasePseudoMixedTwiceMakesNamedStrainsWithProductPriceAndIconThatTheNextLoadRestores()
    {
        string save = Directory.CreateTempSubdirectory("son-save-").FullName, strain;
        using (var game = new InWorld(save))
        {
            // Every command is followed by a second of frames (see InWorld.Command), so the given
            // items are in the hotbar before the station is used.
            game.Command("son missioncomplete");
            game.Command("give Basepseudo 1");
            game.Command("give banana 1");
            game.Command("give cuke 1");
            var station = PlacingTests.Place("mixingstation", 0).Cast<MixingStation>();
            station.Use();

            var panel = MixingStationInterface.Instance;
            // The first mix starts from the carried seed and must yield a "Pseudo" item named
            // after the mix.
            Mix(game, panel, Carried("Base Pseudo"), "banana", "Blue Sky");
            Assert.Equal("Blue Sky Pseudo", station.OutputSlot.ItemInstance.Definition.Name);
            // The second mix takes the station's own output slot as its input, so the already
            // mixed strain gets a second ingredient appended.
            Mix(game, panel, panel.OutputSlotUI, "cuke", "Blue Sky Two");
            strain = station.OutputSlot.ItemInstance.Definition.ID;
            Assert.Equal("Blue Sky Two Pseudo", Il2CppScheduleOne.Registry.GetItem(strain).Name);
            // The id expected for a mixed strain is the mod prefix, 24 lowercase hex characters
            // and the suffix ".male".
            Assert.Matches("^strainonator\\.[0-9a-f]{24}\\.male$", strain);
            var product = NetworkSingleton<ProductManager>.Instance.AllProducts.ToArray().Single(p => p.Name == "Blue Sky Two");
            Assert.True(NetworkSingleton<ProductManager>.Instance.GetPrice(product) > 0f);
            Assert.NotNull(Il2CppScheduleOne.Registry.GetItem(strain).Icon);
            Assert.Equal(EDrugType.Methamphetamine, product.DrugType);

            // Saving must write the mod's own JSON file under the save's Modded folder, and the
            // new strain's name must appear in it.
            Singleton<SaveManager>.Instance.Save(save);
            Assert.Contains("Blue Sky Two", File.ReadAllText(Path.Combine(save, "Modded", "Strain-o-nator.json")));
            // The whole log is passed as the failure message, so a stray warning shows its
            // context.
            Assert.True(!game.Log.Contains("[WARNING]"), game.Log);
        }
        // Passing the save makes this world load it rather than make a new one, and InWorld then
        // keeps the folder.
        using (var next = new InWorld(save))
        {
            Assert.Equal("Blue Sky Two Pseudo", Il2CppScheduleOne.Registry.GetItem(strain).Name);
            Assert.Contains(NetworkSingleton<ProductManager>.Instance.AllProducts.ToArray(), p => p.Name == "Blue Sky Two");
        }
        Directory.Delete(save, true);
    }

    // Drags an input and an ingredient into the open station (its screen follows), begins, names the new mix and lets its game minutes pass.
    internal static void Mix(InWorld game, MixingStationInterface panel, ItemSlotUI input, string ingredient, string name)
    {
        // Once the product is in, the station's instruction label must ask for an ingredient,
        // which proves the screen followed the drag.
        Drag(input, panel.ProductSlotUI);
        Assert.Equal("Add a mixing ingredient.", panel.InstructionLabel.text);
        // The ingredient is found in the hotbar by its display name, looked up from the registry
        // id given.
        Drag(Carried(Il2CppScheduleOne.Registry.GetItem(ingredient).Name), panel.IngredientSlotUI);
        Assert.True(panel.BeginButton.interactable);
        panel.BeginButton.onClick.Invoke();
        NewMixScreen.Instance.nameInputField.text = name;
        NewMixScreen.Instance.confirmButton.onClick.Invoke();
        // 1200 frames, twenty seconds at the 60 frames per second that InWorld.Command counts as
        // one second.
        game.World.RunFrames(60 * 20);
    }

    /// <summary>
    /// Null-conditional access skips empty slots; First throws when no hotbar slot carries an item
    /// of that name, which fails the test.
    /// </summary>
    internal static ItemSlotUI Carried(string name) => HUD.Instance.slotUIs.First(u => u.assignedSlot?.ItemInstance?.Definition.Name == name);

    internal static void Drag(ItemSlotUI from, ItemSlotUI to)
    {
        // A click on the source slot and then on the target moves the item, the same two clicks a
        // player makes.
        ItemUIManager.Instance.SlotClicked(from);
        ItemUIManager.Instance.SlotClicked(to);
    }

    /// <summary>
    /// Fixture records; tests derive variants with `with`, so these stay unchanged between tests.
    /// </summary>
    private static readonly StrainRecord Kush = new() { Kind = StrainKind.Weed, BaseId = "ogkushseed", Name = "OG Kush" };
    private static readonly StrainRecord Spores = new() { Kind = StrainKind.Spores, BaseId = "sporesyringe", Name = "Shroom" };

    [Fact]
    public void KeyDependsOnKindBaseAndIngredientOrder()
    {
        // Weed on "ogkushseed" with banana then cuke is the reference key for the three
        // comparisons below.
        string key = StrainRules.Key(StrainKind.Weed, "ogkushseed", new[] { "banana", "cuke" });

        // Only Name differs from the reference inputs, so the key must not depend on the name.
        Assert.Equal(key, (Kush with { Ingredients = new[] { "banana", "cuke" }, Name = "Other" }).Key);
        Assert.NotEqual(key, StrainRules.Key(StrainKind.Weed, "ogkushseed", new[] { "cuke", "banana" }));
        Assert.NotEqual(key, StrainRules.Key(StrainKind.Coca, "ogkushseed", new[] { "banana", "cuke" }));
    }

    [Fact]
    public void NamesLoseMarkupAndControlCharactersAndAreCappedAt40()
    {
        // The angle brackets, the BEL control character and the outer spaces are expected to go,
        // and the letters of the tags are kept.
        Assert.Equal("bBlue Dream/b", StrainRules.CleanName(" <b>Blue\u0007 Dream</b> "));
        // 55 characters are cut to 40.
        Assert.Equal(40, StrainRules.CleanName(new string('x', 55)).Length);
        // Nothing is left after cleaning, so the fallback name is expected.
        Assert.Equal("Custom Strain", StrainRules.CleanName(" <> \n"));
    }

    [Fact]
    public void InvalidDefinitionsAreRefused()
    {
        StrainRules.Validate(Kush);
        // Each case below changes one field of a valid record: markup in the name, a spore colour
        // on a weed strain, and 17 ingredients, one over the cap of 16.
        Assert.Throws<InvalidDataException>(() => StrainRules.Validate(Kush with { Name = "<i>Kush" }));
        Assert.Throws<InvalidDataException>(() => StrainRules.Validate(Kush with { SporeColorRgb = 0xFF0000 }));
        Assert.Throws<InvalidDataException>(() => StrainRules.Validate(Kush with { Ingredients = Enumerable.Repeat("banana", 17).ToArray() }));
    }

    [Fact]
    public void AppendingStopsAtSixteenIngredientsAndForgetsSporeBaseNaming()
    {
        // Appending to a named spore base must add the ingredient and clear both the naming flag
        // and the spore colour.
        StrainRecord named = StrainRules.Append(Spores with { SporeBaseNamed = true, SporeColorRgb = 0x00FF00 }, "banana", "Banana Shroom");
        Assert.Equal(new[] { "banana" }, named.Ingredients);
        Assert.False(named.SporeBaseNamed);
        Assert.Null(named.SporeColorRgb);

        // Sixteen ingredients is the cap, so a seventeenth Append must throw rather than drop or
        // truncate.
        StrainRecord full = Kush with { Ingredients = Enumerable.Repeat("cuke", 16).ToArray() };
        Assert.Throws<InvalidOperationException>(() => StrainRules.Append(full, "banana"));
    }

    [Fact]
    public void TwoFullStockSyringesOfOneBaseBreedTwoSyringesOfTheSameStrain()
    {
        // Breeding the base syringe with itself must keep the strain's key and only rename it.
        StrainRecord bred = NativeMixRules.Next(Spores, "sporesyringe", chamber: true, customInput: false,
            fullSyringe: true, mixingIngredient: false, name: "My Shroom", secondFullSyringe: true);

        Assert.Equal(Spores.Key, bred.Key);
        Assert.Equal("My Shroom", bred.Name);
        // With breeding, stocks of 5 and 5 and a cap of 10 make a batch of 1, which outputs 2;
        // without breeding, 5 and 7 under 10 give 5.
        Assert.Equal(1, NativeMixRules.BatchQuantity(5, 5, 10, breeding: true));
        Assert.Equal(2, NativeMixRules.OutputQuantity(1, breeding: true));
        Assert.Equal(5, NativeMixRules.BatchQuantity(5, 7, 10, breeding: false));
    }

    [Fact]
    public void MixingAppendsOneIngredientOnlyToAnAcceptedInput()
    {
        // Positional arguments are chamber, customInput, fullSyringe and mixingIngredient, all
        // true here, so "banana" is appended after "cuke".
        StrainRecord customSpore = NativeMixRules.Next(Spores with { Ingredients = new[] { "cuke" } }, "banana", true, true, true, true, "Two");
        Assert.Equal(new[] { "cuke", "banana" }, customSpore.Ingredients);

        // Each call below turns one condition off: weed in the chamber, spores outside it, a weed
        // input with no custom input or full syringe, and breeding a spore strain that already has
        // ingredients.
        Assert.Throws<InvalidOperationException>(() => NativeMixRules.Next(Kush, "banana", true, true, true, true, "x"));
        Assert.Throws<InvalidOperationException>(() => NativeMixRules.Next(Spores, "banana", false, true, true, true, "x"));
        Assert.Throws<InvalidOperationException>(() => NativeMixRules.Next(Kush, "banana", false, false, false, true, "x"));
        Assert.Throws<InvalidOperationException>(() => NativeMixRules.Next(Spores with { Ingredients = new[] { "cuke" } }, "banana", true, true, true, true, "x", secondFullSyringe: true));
    }

    [Fact]
    public void OnlyNewStrainsAndUnnamedSporeBasesAskForAName()
    {
        // An unchanged weed strain needs no name, an unnamed spore base does, and ConfirmName sets
        // the flag that stops the prompt.
        Assert.False(NativeMixRules.NeedsNaming(Kush, Kush));
        Assert.True(NativeMixRules.NeedsNaming(Spores, Spores));
        Assert.True(NativeMixRules.ConfirmName(Spores, "Named").SporeBaseNamed);
        Assert.False(NativeMixRules.NeedsNaming(Spores, Spores with { SporeBaseNamed = true }));
    }

    [Fact]
    public void SavedStrainsMustBeUniqueAndOnlyMixedStrainsRegistered()
    {
        StrainRecord mixed = Kush with { Ingredients = new[] { "banana" } };
        // Valid: two strains with distinct keys, and only the one with ingredients is registered.
        var save = new StrainSave { Strains = { Kush, mixed }, Registered = { mixed.Key } };
        StrainRules.Validate(save);

        // Registering the base strain, which has no ingredients, must make the save invalid.
        save.Registered.Add(Kush.Key);
        Assert.Throws<InvalidDataException>(() => StrainRules.Validate(save));
        // Two records that differ only by name share a key, which counts as a duplicate.
        Assert.Throws<InvalidDataException>(() => StrainRules.Validate(new StrainSave { Strains = { mixed, mixed with { Name = "Copy" } } }));
        // A registered key with no matching strain is refused.
        Assert.Throws<InvalidDataException>(() => StrainRules.Validate(new StrainSave { Registered = { mixed.Key } }));
    }
}
