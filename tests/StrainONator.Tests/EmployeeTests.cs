/*
 * Drives employees through the management clipboard in a live world and checks what they do at
 * stations. The clipboard's list row is bound to a chemist's or botanist's configuration field,
 * and its validation and selection are exercised as the player picks stations. Other tests assign
 * a chemist, fill a station through its screen, run frames or jump the clock, and read the output
 * slot. Strains and seeds are made and registered through helpers of other test classes, and the
 * last test reads the HireMe property menu's rows.
 */
using HireMe.UI;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Management;
using Il2CppScheduleOne.UI.Stations;
using Il2CppTMPro;
using Xunit;
using Object = UnityEngine.Object;

namespace StrainONator.Tests;

// Job 17: the chemist and the botanist at the barn, assigned to stations on the management clipboard, the options a
// registered custom seed adds for the botanist, the chemist at work at the stations, and HireMe's property menu.
[Collection(InWorldCollection.Name)]
public class EmployeeTests
{
    /// <summary>
    /// The clipboard rows take Il2Cpp lists, so managed arrays are copied into one.
    /// </summary>
    private static Il2CppSystem.Collections.Generic.List<T> List<T>(params T[] items)
    {
        var list = new Il2CppSystem.Collections.Generic.List<T>();
        foreach (var item in items) list.Add(item);
        return list;
    }

    // The chemist's stations, picked on the clipboard's row.
    private static void Assign(params BuildableItem[] stations)
    {
        // Passing true also finds the row while the clipboard is closed and inactive.
        var row = Singleton<ManagementInterface>.Instance.GetComponentInChildren<ObjectListFieldUI>(true);
        // The chemist's Stations field must be bound before the selection is applied to it.
        row.Bind(List(Object.FindObjectOfType<Chemist>().configuration.Stations));
        row.ObjectsSelected(List(stations));
    }

    [Fact]
    public void PlayerOnlyStationsAreRefusedAnOldAssignmentIsDroppedOnTheChemistsTickAndARegisteredStrainIsOffered()
    {
        using var game = new InWorld();
        // Positions 0, 4 and 8 keep the three stations from overlapping.
        BuildableItem crank = PlacingTests.Place("strainonator.methmixer", 0), refinery = PlacingTests.Place("strainonator.filter", 4),
            mixer = PlacingTests.Place("mixingstation", 8);
        game.World.RunFrames(60);
        var chemist = Object.FindObjectOfType<Chemist>().configuration.Stations;
        var botanist = Object.FindObjectOfType<Botanist>().configuration.Assigns;
        var row = Singleton<ManagementInterface>.Instance.GetComponentInChildren<ObjectListFieldUI>(true);

        row.Bind(List(chemist));
        // The crank is refused with a reason, and selecting all three then keeps only the two a
        // chemist may work.
        Assert.False(row.ObjectValid(crank, out string reason));
        Assert.Equal("This station requires a player.", reason);
        row.ObjectsSelected(List(crank, refinery, mixer));
        Assert.Equal(new[] { refinery, mixer }, chemist.SelectedObjects.ToArray());
        // Rebinding the same row to the botanist's field changes the rule: the refinery is
        // chemist-only.
        row.Bind(List(botanist));
        Assert.False(row.ObjectValid(refinery, out reason));
        Assert.Equal("Only a chemist can work this station.", reason);

        // Added straight to the list, bypassing the row's check; two seconds of the chemist's
        // ticks must remove it again.
        chemist.SelectedObjects.Add(crank); // as a save from before the rule holds it
        game.World.RunFrames(120);
        Assert.Equal(new[] { refinery, mixer }, chemist.SelectedObjects.ToArray());

        // A weed prototype made at the MarryJane-O-Nator and registered gives a custom seed that the botanist is offered.
        game.Command("son missioncomplete");
        var (regene, panel) = ReGeneTests.Load(game, 12);
        ReGeneTests.Finish(game, regene, panel, "Banana Kush");
        regene.IntObj.StartInteract();
        // Slot 19 of the station's panel is moved into the first empty hotbar slot, so the
        // prototype is carried when registering.
        ItemUIManager.Instance.SlotClicked(StationUse.Find<ItemSlotUI>(panel, "ReGeneSlot_19"));
        ItemUIManager.Instance.SlotClicked(HUD.Instance.slotUIs.First(u => u.assignedSlot.ItemInstance == null));
        panel.Close();
        // Before registration no seed offered to the botanist carries the new name.
        Assert.DoesNotContain(ManagementUtilities.Instance.Seeds.ToArray(), seed => seed.Name.StartsWith("Glow"));
        SupplierRegistrationTests.Register(game, SonApp.Open(game), "Banana Kush", "Glow Kush");
        game.World.RunFrames(60);
        // After registering as "Glow Kush" the seed list gains the name with " Seed" appended.
        Assert.Contains(ManagementUtilities.Instance.Seeds.ToArray(), seed => seed.Name == "Glow Kush Seed");
    }

    [Fact]
    public void AChemistRefinesAtTheHeisenbergONatorUpToTheTargetQualitySetOnItsPanel()
    {
        using var game = new InWorld();
        using var unlocked = StationUse.Unlocked(game);
        // Two cellurators are loaded into the refinery before the chemist is assigned.
        var (refinery, panel) = RefineryTests.Load(game, cellurators: 2);
        Assign(refinery);
        StationUse.Drag("Empty Beaker", StationUse.Find<ItemSlotUI>(panel, "RefineryBeakerSlot"));
        // The quality buttons are indexed by the EQuality value, so this picks the Heavenly
        // button.
        StationUse.Find<QualityFieldUI>(panel, "RefineryTargetQuality").QualityButtons[(int)EQuality.Heavenly].onClick.Invoke();
        panel.Close();
        // A minute of frames lets the chemist run the refinery's passes to the target.
        game.World.RunFrames(60 * 60);

        Assert.Equal(EQuality.Heavenly, refinery.OutputSlot.ItemInstance.Cast<QualityItemInstance>().Quality);
        // The mixer slot must be used up once the output reaches Heavenly.
        Assert.Equal(0, refinery.MixerSlot.Quantity);
        Assert.DoesNotContain("[WARNING]", game.Log);
    }

    [Fact]
    public void AChemistAtTheCauldronCooksTwentyLeavesOfACustomCocaStrainIntoItsBase()
    {
        using var game = new InWorld();
        game.Command("give Male Coca Seed 1");
        game.Command("give banana 1");
        PlacingTests.Place("mixingstation", 0).Cast<MixingStation>().Use();
        // Mixing the male coca seed with banana as "Snow" gives the strain whose leaves are given
        // next.
        CustomStrainTests.Mix(game, MixingStationInterface.Instance, CustomStrainTests.Carried("Male Coca Seed"), "banana", "Snow");
        MixingStationInterface.Instance.Close();
        // 20 leaves, dragged into two ingredient slots below, as the cauldron takes them.
        game.Command("give Snow Coca Leaf 20");
        game.Command("give gasoline 1");
        var cauldron = PlacingTests.Place("cauldron", 4).Cast<Cauldron>();
        Assign(cauldron);
        cauldron.Use();
        StationUse.Drag("Snow Coca Leaf", CauldronCanvas.Instance.IngredientSlotUIs[0]);
        StationUse.Drag("Snow Coca Leaf", CauldronCanvas.Instance.IngredientSlotUIs[1]);
        StationUse.Drag("Gasoline", CauldronCanvas.Instance.LiquidSlotUI);
        CauldronCanvas.Instance.Close();
        // Seventeen seconds of frames let the chemist walk over and start cooking.
        game.World.RunFrames(60 * 17);
        Assert.True(cauldron.isCooking);

        // Jumping the clock finishes the cook without running its frames.
        game.Command("settime 1400");
        // Name and quantity are compared as one tuple, so a wrong item and a wrong count show
        // together; the expected output is 10 of the strain's base.
        Assert.Equal(("Snow Base", 10), (cauldron.OutputSlot.ItemInstance?.Definition.Name, cauldron.OutputSlot.Quantity));
        Assert.DoesNotContain("[WARNING]", game.Log);
    }

    [Fact]
    public void AChemistDropsTheCustomPseudoRecipeOfAnUnregisteredStrainAndCooksItUnderItsNewNameOnceRegistered()
    {
        using var game = new InWorld();
        game.Command("son missioncomplete");
        // With a cuke: a strain that no earlier world of the test run made, so the mod builds its recipe in this one.
        SupplierRegistrationTests.Prototype(game, "Blue Crank", "cuke");
        MixingStationInterface.Instance.Close();
        var station = PlacingTests.Place("chemistrystation", 4).Cast<ChemistryStation>();
        Assign(station);
        // Single fails if the new strain has no recipe or has more than one.
        var recipe = ChemistryStationInterface.Instance.Recipes.ToArray().Single(r => r.RecipeTitle == "Blue Crank");
        var row = Singleton<ManagementInterface>.Instance.GetComponentInChildren<StationRecipeFieldUI>(true);
        row.Bind(List(station.stationConfiguration.Recipe));
        row.RecipeSelected(recipe);
        // Two seconds of ticks must clear the selected recipe while the strain is unregistered.
        game.World.RunFrames(120);
        Assert.Null(station.stationConfiguration.Recipe.SelectedRecipe);

        // Registering renames the strain, and the recipe is then looked up under the new title.
        SupplierRegistrationTests.Register(game, SonApp.Open(game), "Blue Crank", "Blue Frost");
        game.Command("set sondeliveriesinstant true");
        // With instant deliveries on, BuyFromVan can take the item straight from the van into the
        // hotbar.
        SonApp.Open(game).BuyFromVan("Blue Frost Pseudo");
        game.Command("give acid 1");
        game.Command("give phosphorus 1");
        station.Use();
        var screen = ChemistryStationInterface.Instance;
        StationUse.Drag("Blue Frost Pseudo", screen.IngredientSlotUIs[0]);
        StationUse.Drag("Acid", screen.IngredientSlotUIs[1]);
        StationUse.Drag("Phosphorus", screen.IngredientSlotUIs[2]);
        screen.Close();
        row.RecipeSelected(ChemistryStationInterface.Instance.Recipes.ToArray().Single(r => r.RecipeTitle == "Blue Frost"));
        // Seventy seconds of frames cover the chemist's walk and the cook.
        game.World.RunFrames(60 * 70);
        Assert.Equal(("Blue Frost Liquid", 10), (station.OutputSlot.ItemInstance?.Definition.Name, station.OutputSlot.Quantity));
    }

    [Fact]
    public void OpeningHireMesPropertyMenuBringsTheOwnedLaundromatInWithItsEmployee()
    {
        using var game = new InWorld();
        var menu = Object.FindObjectOfType<HireEmployeeInterface>(true);
        menu.SetIsOpen(true);
        // Each property row's labels are joined with spaces, giving text such as a name followed
        // by a count.
        var rows = Enumerable.Range(0, menu.scrollablePropertyContainer.childCount).Select(menu.scrollablePropertyContainer.GetChild)
            .Select(row => string.Join(" ", row.GetComponentsInChildren<TextMeshProUGUI>().Select(label => label.text)));
        // The laundromat must appear beside the barn once the menu is opened.
        Assert.Equal(new[] { "Barn 2/10", "Laundromat 1/4" }, rows);
    }
}
