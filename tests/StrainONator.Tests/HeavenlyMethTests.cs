/*
 * Cooks liquid meth at a chemistry station in a live world, where the mod starts with fresh liquid
 * meth at quality 4, and bakes it at a lab oven. Minigames are skipped by completing the current
 * task directly, and the clock is jumped to finish each step. The test then checks the quality,
 * quantity and colours of both results and that setting the Heavenly meth's price below its floor
 * is raised to it. A second test checks HeavenlyMethRules ids without a world.
 */
using System.Linq;
using BrateVo;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Stations;
using UnityEngine;
using Xunit;
using static StrainONator.Tests.CustomStrainTests;

namespace StrainONator.Tests;

// Job 12: liquid meth cooked Heavenly (BaseLiquidMethQuality 4, as the in-process world starts the mod) bakes into Heavenly meth,
// both in their colour, and its asking price never falls under the floor.
[Collection(InWorldCollection.Name)]
public class HeavenlyMethTests
{
    [Fact]
    public void HeavenlyLiquidBakesIntoHeavenlyMethWhoseAskingPriceKeepsItsFloor()
    {
        using var game = new InWorld();
        game.Command("give pseudo 1");
        game.Command("give acid 1");
        game.Command("give phosphorus 1");
        var chemistry = PlacingTests.Place("chemistrystation", 0).Cast<ChemistryStation>();
        var panel = ChemistryStationInterface.Instance;
        chemistry.Use();
        Drag(Carried("Pseudo"), panel.IngredientSlotUIs[0]);
        Drag(Carried("Acid"), panel.IngredientSlotUIs[1]);
        Drag(Carried("Phosphorus"), panel.IngredientSlotUIs[2]);
        // The first recipe entry is picked once all three ingredients are in.
        panel.recipeEntries[0].Button.onClick.Invoke();
        panel.BeginButton.onClick.Invoke();
        // Ending the task as a success stands in for the player finishing the cooking minigame.
        TaskManager.Instance.CurrentTask.Success();
        // Jumping to 09:00 completes the cook.
        game.Command("settime 0900");
        var liquid = chemistry.OutputSlot.ItemInstance.Cast<QualityItemInstance>();
        Assert.Equal((EQuality.Heavenly, 10), (liquid.Quality, liquid.Quantity));
        // The liquid colour is compared as bytes, where the float colour would need tolerance.
        Assert.Equal(new Color32(120, 215, 255, 90), (Color32)liquid.Definition.Cast<LiquidMethDefinition>().StaticLiquidColor);

        chemistry.Use();
        // The output is carried in the first empty hotbar slot, so Carried can find it at the
        // oven.
        Drag(panel.OutputSlotUI, HUD.Instance.slotUIs.First(u => u.assignedSlot.ItemInstance == null));
        var oven = PlacingTests.Place("laboven", 4).Cast<LabOven>();
        oven.Use();
        Drag(Carried("Liquid Meth"), LabOvenCanvas.Instance.IngredientSlotUI);
        LabOvenCanvas.Instance.BeginButton.onClick.Invoke();
        TaskManager.Instance.CurrentTask.Success();
        // After the clock jump the Begin button is pressed again, and the oven's final task is
        // ended by shattering the tray.
        game.Command("settime 1600");
        LabOvenCanvas.Instance.BeginButton.onClick.Invoke();
        TaskManager.Instance.CurrentTask.Cast<FinalizeLabOven>().Shatter();
        var meth = oven.OutputSlot.ItemInstance.Cast<QualityItemInstance>();
        var product = meth.Definition.Cast<MethDefinition>();
        Assert.Equal((EQuality.Heavenly, 10), (meth.Quality, meth.Quantity));
        // The baked product's id must carry quality 4.
        Assert.Equal(4, HeavenlyMethRules.QualityForId(product.ID));
        Assert.Equal(new Color32(125, 215, 245, 255), (Color32)product.TintColor);

        var products = NetworkSingleton<ProductManager>.Instance;
        // 90 is below the floor and must read back as 120, while 210 is above it and is kept.
        products.SendPrice(product.ID, 90f);
        Assert.Equal(120f, products.GetPrice(product));
        products.SendPrice(product.ID, 210f);
        Assert.Equal(210f, products.GetPrice(product));
        Assert.DoesNotContain("[WARNING]", game.Log);
    }

    [Fact]
    public void RefinedIdsCarryTheirQualityAndStayStable()
    {
        string heavenly = HeavenlyMethRules.ProductId("meth");

        Assert.Equal(3, HeavenlyMethRules.QualityForId(HeavenlyMethRules.BaseId("meth", 3)));
        // An id without a quality marker gives -1.
        Assert.Equal(-1, HeavenlyMethRules.QualityForId("meth"));
        // The same input must give the same id on every call.
        Assert.Equal(heavenly, HeavenlyMethRules.ProductId("meth"));
        Assert.NotEqual(heavenly, HeavenlyMethRules.ProductId("meth", 3));
        // Quality 2 is below the range ProductId accepts.
        Assert.Throws<System.ArgumentOutOfRangeException>(() => HeavenlyMethRules.ProductId("meth", 2));
    }
}
