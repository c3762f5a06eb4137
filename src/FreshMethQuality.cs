/*
 * Recognises recipes that make the meth precursor and builds their output at the configured base
 * liquid meth quality.
 */
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.StationFramework;
using UnityEngine;

namespace BrateVo
{
internal static class FreshMethQuality
{
	/// <summary>
	/// Matches a quality item that is not a ProductDefinition but whose station item has a
	/// CookableModule cooking into a MethDefinition.
	/// </summary>
	internal static bool IsMethRecipe(StationRecipe recipe)=>recipe?.Product?.Item?.TryCast<QualityItemDefinition>() is{ } i
		&&i.TryCast<ProductDefinition>()==null&&i.StationItem!=null
		&&i.StationItem.HasModule<CookableModule>()&&i.StationItem.GetModule<CookableModule>().Product?.TryCast<MethDefinition>()!=null;
	internal static QualityItemInstance Create(StationRecipe recipe)
	{
		var q=recipe.Product.Item.GetDefaultInstance(recipe.Product.Quantity).Cast<QualityItemInstance>();
		return GeneticsStations.WithQuality(q,(EQuality)ModConfig.Settings.BaseLiquidMethQuality,q.Quantity);
	}
}
}
