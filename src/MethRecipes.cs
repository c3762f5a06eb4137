/*
 * Turns each meth strain of the current save into a chemistry station recipe that cooks a cloned
 * liquid. Ensure clones a loaded liquid meth recipe that uses the strain's base item, then builds
 * or reuses a recipe under MethRecipeRules.Id. BindNative points that native recipe at the new
 * liquid and caches it in NativeRecipes. The refresh methods read this cache against
 * StrainPersistence to set discovery, unlock state and station listing, while Allowed and
 * PreservesMix gate cooking.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.UI.Stations;
using S1API.Stations;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrateVo;

internal static partial class MethRecipes
{
    /// <summary>
    /// Bound native recipes keyed by MethRecipeRules.Id of a strain key; filled only by BindNative.
    /// </summary>
    internal static readonly Dictionary<string, StationRecipe> NativeRecipes=new();
    /// <summary>
    /// Native addresses of recipes seen by RefreshAvailability, so recipes are told apart by native
    /// object rather than by managed wrapper.
    /// </summary>
    private static readonly HashSet<nint> OwnedRecipePointers=new();

    /// <summary>
    /// Availability receives whether this save has a strain for the id and whether that strain is
    /// registered. Its first item becomes IsDiscovered and its second Unlocked, so a recipe with no
    /// strain in this save is not left visible.
    /// </summary>
    internal static void RefreshAvailability()
    {
        foreach(var pair in NativeRecipes)
        {
            var recipe=pair.Value;
            if(recipe==null)continue;
            OwnedRecipePointers.Add(recipe.Pointer);
            var strain=ActiveStrain(pair.Key,recipe);
            var visibility=MethRecipeRules.Availability(strain!=null,strain!=null&&StrainPersistence.Data.Registered.Contains(strain.Key));
            recipe.IsDiscovered=visibility.Item1;
            recipe.Unlocked=visibility.Item2;
        }
        var station=Singleton<ChemistryStationInterface>.Instance;
        if(station!=null)RefreshManagementOptions(station);
    }

    // The strain of this save that a registered native recipe stands for.
    internal static StrainRecord? ActiveStrain(string id,StationRecipe recipe)
    {
        if(recipe==null)return null;
        // Only the id decides the match; the recipe is only null-checked. Strains with no
        // ingredients never match.
        return StrainPersistence.Data.Strains.FirstOrDefault(s=>s.Kind==StrainKind.Meth&&s.Ingredients.Length>0&&MethRecipeRules.Id(s.Key)==id);
    }

    // The station's recipe list offers this save's custom recipes and no other save's.
    internal static void RefreshManagementOptions(ChemistryStationInterface station)
    {
        if(station.Recipes==null)return;
        foreach(var pair in NativeRecipes)
        {
            var recipe=pair.Value;
            if(recipe==null)continue;
            // Compares native pointers over a snapshot, so another wrapper of the same recipe
            // still counts as listed.
            var listed=station.Recipes.ToArray().Any(r=>r!=null&&r.Pointer==recipe.Pointer);
            var active=ActiveStrain(pair.Key,recipe)!=null;
            if(active&&!listed)station.Recipes.Add(recipe);
            else if(!active&&listed)station.Recipes.Remove(recipe);
        }
    }

    internal static bool Allowed(string id)
    {
        // True only when both services are ready, persistence has not failed, no station block
        // reason is set, and a registered meth strain with ingredients maps to this id.
        return SonService.Ready&&StrainPersistence.Ready&&!StrainPersistence.Failed&&SonTransactions.StationBlockReason==null&&StrainPersistence.Data.Strains.Any(s=>s.Kind==StrainKind.Meth&&s.Ingredients.Length>0&&id==MethRecipeRules.Id(s.Key)&&StrainPersistence.Data.Registered.Contains(s.Key));
    }

    internal static bool PreservesMix(ChemistryStation station,StationRecipe recipe)
    {
        var inputs=station.GetIngredients().ToArray().Where(i=>i.Quantity>0).Select(i=>i.Definition.ID).ToHashSet();
        var matches=StrainPersistence.Data.Strains.Where(s=>s.Kind==StrainKind.Meth&&s.Ingredients.Length>0&&inputs.Contains(s.InputId)).ToArray();
        // A mix with no strain input passes, and a single strain input passes only for that
        // strain's recipe. For example, two different strain inputs give two matches and return
        // false.
        return matches.Length==0||(matches.Length==1&&recipe.RecipeID==MethRecipeRules.Id(matches[0].Key));
    }

    internal static int PseudoQuantity(string inputId)
    {
        // For each bound recipe, sums the quantities of the groups that list this input and keeps
        // the positive sums. It returns the largest, or 1 when no recipe uses the input; recipes
        // needing 2 and 0 give 2.
        return NativeRecipes.Values
            .Where(r=>r!=null)
            .Select(r=>r.Ingredients.ToArray().Where(i=>i.Items.ToArray().Any(item=>item.ID==inputId)).Sum(i=>i.Quantity))
            .Where(quantity=>quantity>0)
            .DefaultIfEmpty(1)
            .Max();
    }

    internal static void Ensure(StrainRecord strain,ProductDefinition output)
    {
        // The template is a loaded recipe that produces liquidmeth and has a group containing the
        // strain's base item; if there is none, Ensure throws.
        var template=Resources.FindObjectsOfTypeAll<StationRecipe>()
            .FirstOrDefault(r=>r.Product?.Item?.ID=="liquidmeth"&&r.Ingredients.ToArray().Any(i=>i.Items.ToArray().Any(item=>item.ID==strain.BaseId)))
            ?? throw new System.InvalidOperationException(ModText.T("Native pseudo recipe is not loaded."));
        var liquid=Object.Instantiate(template.Product.Item.Cast<StorableItemDefinition>());
        liquid.ID=strain.Key+".liquid";liquid.name=liquid.ID;liquid.Name=strain.Name+" Liquid";
        liquid.Description=SonProductDescriptions.ForStrain(strain,liquid.ID,StrainPersistence.Data.Registered.Contains(strain.Key),liquid.Description);
        // The station item is cloned so that setting the oven product changes this liquid only.
        liquid.StationItem=Object.Instantiate(liquid.StationItem,GeneticsItems.Root,false);
        (liquid.StationItem.GetModule<CookableModule>()??throw new System.InvalidOperationException(ModText.T("Native liquid has no oven module."))).Product=output;
        liquid.StationItem.gameObject.SetActive(true);
        GeneticsItems.Register(liquid);
        // Records the template liquid as the donor for this liquid's ingredient filters.
        NativeIngredientFilters.Donors[liquid.ID]=template.Product.Item.ID;
        var recipeId=MethRecipeRules.Id(strain.Key);
        // An id that is already registered is only rebound, so no duplicate recipe is built.
        if(S1API.Stations.ChemistryStationRecipes.GetAll().Any(r=>r.RecipeID==recipeId)){BindNative(recipeId,strain,liquid);return;}
        // Copies the template's cook settings and starts hidden and locked until
        // RefreshAvailability runs.
        var builder=new ChemistryStationRecipeBuilder().WithRecipeId(recipeId).WithTitle(strain.Name).WithProduct(liquid.ID,template.Product.Quantity)
            .WithCookTimeMinutes(template.CookTime_Mins)
            .WithTemperature(template.CookTemperature,template.CookTemperatureTolerance)
            .WithFinalLiquidColor(template.FinalLiquidColor)
            .WithCalculationMethod(template.QualityCalculationMethod)
            .WithInitialAvailability(false,false);
        foreach(var group in template.Ingredients)
        {
            // The group holding the base item becomes the strain's input at the same quantity;
            // other groups keep their options.
            if(group.Items.ToArray().Any(i=>i.ID==strain.BaseId))builder.WithIngredient(strain.InputId,group.Quantity);
            else builder.WithIngredientOptions(group.Items.ToArray().Select(i=>i.ID),group.Quantity);
        }
        builder.Build();
        BindNative(recipeId,strain,liquid);
    }

    private static void BindNative(string id,StrainRecord strain,StorableItemDefinition liquid)
    {
        // Uses the cached recipe first, otherwise searches loaded recipes by id, and throws if
        // neither exists.
        if(!NativeRecipes.TryGetValue(id,out var recipe)||recipe==null)recipe=Resources.FindObjectsOfTypeAll<StationRecipe>().FirstOrDefault(r=>r.RecipeID==id)
            ?? throw new System.InvalidOperationException(ModText.T("Registered chemistry recipe has no native definition: ")+id);
        recipe.Product.Item=liquid;recipe.RecipeTitle=strain.Name;
        foreach(var group in recipe.Ingredients)
            for(var i=0;i<group.Items.Count;i++)
                if(group.Items[i].ID==strain.InputId)group.Items[i]=GeneticsItems.Get(strain.InputId);
        NativeRecipes[id]=recipe;
    }
}

[HarmonyPatch(typeof(ChemistryCookOperation),nameof(ChemistryCookOperation.Recipe),MethodType.Getter)]
internal static class LegacyMethRecipeIdPatch
{
    [HarmonyPrefix]
    private static void Prefix(ChemistryCookOperation __instance)
    {
        // Matches ids equal to a meth strain key plus ".recipe"; all other ids pass unchanged.
        var strain=StrainPersistence.Data.Strains.FirstOrDefault(s=>s.Kind==StrainKind.Meth&&__instance.RecipeID==s.Key+".recipe");
        if(strain==null)return;
        __instance.RecipeID=MethRecipeRules.Id(strain.Key);
        // Clears the stored recipe so that it is resolved again from the rewritten id.
        __instance.recipe=null;
    }
}
