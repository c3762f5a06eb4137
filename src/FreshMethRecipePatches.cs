/*
 * Patches recipes matched by FreshMethQuality to yield the configured base quality once
 * StrainPersistence is ready. Product instances are rebuilt at that quality, the computed quality
 * is overridden, and the chemistry station's output space check uses the rebuilt item. Other
 * recipes, and all recipes before readiness, keep the game's behaviour.
 */
using Il2Cpp;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Shipping;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Vehicles;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrateVo
{
[HarmonyLib.HarmonyPatch]
internal static class FreshMethRecipeOutputPatch
{
	[HarmonyLib.HarmonyTargetMethods]
	private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> Targets()=>typeof(StationRecipe).GetMethods().Where(m=>m.Name==nameof(StationRecipe.GetProductInstance));
	[HarmonyLib.HarmonyPostfix]
	private static void Postfix(StationRecipe __instance,ref StorableItemInstance __result)
	{
		if(!StrainPersistence.Ready||!FreshMethQuality.IsMethRecipe(__instance)||__result==null)return;
		// Results that aren't quality items are left as the game made them.
		var q=__result.TryCast<QualityItemInstance>();if(q==null)return;
		__result=GeneticsStations.WithQuality(q,(EQuality)ModConfig.Settings.BaseLiquidMethQuality,q.Quantity);
	}
}
[HarmonyLib.HarmonyPatch(typeof(StationRecipe),"CalculateQuality")]
internal static class FreshMethRecipeQualityPatch
{
	[HarmonyLib.HarmonyPostfix]
	private static void Postfix(StationRecipe __instance,ref EQuality __result)
	{if(StrainPersistence.Ready&&FreshMethQuality.IsMethRecipe(__instance))__result=(EQuality)ModConfig.Settings.BaseLiquidMethQuality;}
}
[HarmonyLib.HarmonyPatch(typeof(ChemistryStation),"DoesOutputHaveSpace")]
internal static class FreshMethRecipeCapacityPatch
{
	[HarmonyLib.HarmonyPrefix]
	private static bool Prefix(ChemistryStation __instance,StationRecipe recipe,ref bool __result)
	{
		if(!StrainPersistence.Ready||!FreshMethQuality.IsMethRecipe(recipe))return true;
		// Space is judged against the configured-quality item the recipe will actually produce. An
		// empty slot counts as stackable, and returning false replaces the game's own check.
		var output=FreshMethQuality.Create(recipe);var slot=__instance.OutputSlot;
		__result=NativeMixRules.OutputFits(slot.IsLocked,slot.IsAddLocked,slot.Quantity,output.Quantity,
			output.Definition.StackLimit,slot.ItemInstance==null||slot.ItemInstance.CanStackWith(output,false));
		return false;
	}
}
}
