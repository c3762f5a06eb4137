/*
 * Keeps the game's chemistry station panel in step with registered Meth strains. Refresh runs
 * after the panel opens or its slots change, creating or reusing an entry for each native recipe
 * whose strain is registered and active, relabelling it, and hiding entries for recipes that are
 * not shown. When exactly one registered strain matches the station's ingredients, that entry is
 * selected. ExplainLock runs after every UpdateUI and disables Begin with an instruction when the
 * selected recipe is not yet allowed, and a BeginTask prefix refuses the same case.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.UI.Stations;
namespace BrateVo;
internal static class MethRecipePanel {
    /// <summary>
    /// Blocks nested Refresh calls while one is running; it is cleared in finally, so an exception
    /// cannot leave it set.
    /// </summary>
    private static bool _refreshing;
    /// <summary>
    /// Keeps one failure from being logged on every refresh: a message is logged only when it
    /// differs from the last one.
    /// </summary>
    private static string _lastFailure;
    internal static void RefreshOpen() {
        var panel=ChemistryStationInterface.Instance;
        if(panel!=null && panel.IsOpen) Refresh(panel);
    }
    internal static void Refresh(ChemistryStationInterface panel) {
        // Skips the refresh while a cook is running, leaving the entries as they are.
        if(_refreshing||!StrainPersistence.Ready||StrainPersistence.Failed||panel.ChemistryStation==null||panel.recipeEntries==null||panel.Recipes==null||panel.ChemistryStation.CurrentCookOperation!=null)return;
        _refreshing=true;
        try{
            MethRecipes.RefreshAvailability();
            MethRecipes.RefreshManagementOptions(panel);
            // Keys are recipe IDs built by MethRecipeRules.Id; two strains with the same key make
            // ToDictionary throw, which the catch below logs.
            var strains=StrainPersistence.Data.Strains.Where(s=>s.Kind==StrainKind.Meth && s.Ingredients.Length>0 && StrainPersistence.Data.Registered.Contains(s.Key)).ToDictionary(s=>MethRecipeRules.Id(s.Key),StringComparer.Ordinal);
            var inputs=panel.ChemistryStation.GetIngredients();
            var inputIds=inputs.ToArray().Select(i=>i.Definition.ID).ToHashSet();
            // Pairs of recipe ID and strain whose input item is currently in the station.
            var active=strains.Where(s=>inputIds.Contains(s.Value.InputId)).ToArray();
            foreach(var pair in MethRecipes.NativeRecipes){
                var recipe=pair.Value;
                if(recipe==null)continue;
                // Matches entries by native object pointer rather than by managed wrapper.
                var entry=panel.recipeEntries.ToArray().FirstOrDefault(e=>e!=null&&e.Recipe?.Pointer==recipe.Pointer);
                bool show=strains.TryGetValue(pair.Key,out var strain) && MethRecipes.ActiveStrain(pair.Key,recipe)!=null && panel.Recipes.ToArray().Any(r=>r!=null && r.Pointer==recipe.Pointer);
                if(show){
                    if(entry==null){
                        // Another object already carries this recipe ID, so no duplicate is made;
                        // that entry is neither relabelled nor toggled here.
                        if(panel.recipeEntries.ToArray().Any(e=>e!=null&&e.Recipe?.RecipeID==pair.Key))continue;
                        entry=UnityEngine.Object.Instantiate(panel.RecipeEntryPrefab,panel.RecipeContainer); entry.AssignRecipe(recipe);
                        panel.recipeEntries.Add(entry);
                        // The local copy is captured so the listener selects this entry, and the
                        // lambda is cast to UnityAction for the native event.
                        var captured=entry;entry.Button.onClick.AddListener((UnityEngine.Events.UnityAction)(System.Action)(()=>panel.SetSelectedRecipe(captured)));
                    }
                    entry.TitleLabel.text=strain.Name+" Liquid";entry.TitleLabel.enableAutoSizing=false;entry.TitleLabel.fontSize=16;entry.TitleLabel.overflowMode=Il2CppTMPro.TextOverflowModes.Ellipsis;
                    entry.RefreshValidity(inputs);
                }
                // Entries that should not be shown are hidden rather than destroyed, so a later
                // refresh can show them again.
                if(entry!=null)entry.gameObject.SetActive(show);
            }
        panel.SortRecipes(inputs);
            // One valid Meth recipe is a meaningful shortcut: if another entry is selected, select that entry.
            if(active.Length==1){
                // active[0].Key is already the recipe ID, the same key NativeRecipes uses.
                var recipe=MethRecipes.NativeRecipes.GetValueOrDefault(active[0].Key);
                var entry=recipe==null?null:panel.recipeEntries.ToArray().FirstOrDefault(e=>e!=null&&e.Recipe?.RecipeID==recipe.RecipeID);
                if(entry!=null && entry.gameObject.activeSelf && panel.selectedRecipe!=entry)panel.SetSelectedRecipe(entry);
            }
            // A successful pass clears _lastFailure, so a later repeat of an earlier error is
            // logged again.
            panel.UpdateUI();ExplainLock(panel);_lastFailure=null;
        }catch(Exception e){if(_lastFailure!=e.Message)BrateVoMod.Log.Warning("Custom chemistry recipe panel: "+e);_lastFailure=e.Message;}
        finally{_refreshing=false;}
    }
    internal static void ExplainLock(ChemistryStationInterface panel){
        // Includes inactive children; only labels whose text exactly matches one of the three
        // headings get fixed sizes.
        foreach(var text in panel.GetComponentsInChildren<Il2CppTMPro.TMP_Text>(true)){
            if(text.text is "Chemistry Station" or "Ingredients" or "Output"){text.enableAutoSizing=false;text.fontSize=text.text=="Chemistry Station"?StationTextRules.TitleSize:StationTextRules.BodySize;}
        }
        if(panel.InstructionLabel!=null){panel.InstructionLabel.enableAutoSizing=false;panel.InstructionLabel.fontSize=16;panel.InstructionLabel.enableWordWrapping=true;panel.InstructionLabel.overflowMode=Il2CppTMPro.TextOverflowModes.Ellipsis;}
        // Leaves recipes the mod does not manage untouched.
        var recipe=panel.selectedRecipe?.Recipe; if(recipe==null||!MethRecipes.NativeRecipes.ContainsKey(recipe.RecipeID))return;
        if(panel.ChemistryStation.CurrentCookOperation==null && !MethRecipes.Allowed(recipe.RecipeID)){
            panel.BeginButton.interactable=false;
            if(panel.InstructionLabel!=null)panel.InstructionLabel.text=ModText.T("Register this mix with SON before cooking its pseudo pills.");
        }
    }
}
[HarmonyLib.HarmonyPatch(typeof(ChemistryStationInterface), nameof(ChemistryStationInterface.Open))]
internal static class MethRecipePanelOpenPatch {
    // Refresh native recipe availability before the panel opens.
    [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)] private static void Prefix(){
        // Runs before other prefixes, so availability is current before Open's own logic; the
        // postfix runs last and sees the finished panel.
        if(StrainPersistence.Ready)MethRecipes.RefreshAvailability();
    }
    [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)] private static void Postfix(ChemistryStationInterface __instance) => MethRecipePanel.Refresh(__instance);
}
[HarmonyLib.HarmonyPatch(typeof(ChemistryStationInterface), nameof(ChemistryStationInterface.StationSlotsChanged))]
internal static class MethRecipePanelContentsPatch { [HarmonyLib.HarmonyPostfix] private static void Postfix(ChemistryStationInterface __instance) => MethRecipePanel.Refresh(__instance); }
[HarmonyLib.HarmonyPatch(typeof(ChemistryStationInterface), nameof(ChemistryStationInterface.UpdateUI))]
internal static class MethRecipePanelLockPatch { [HarmonyLib.HarmonyPostfix] private static void Postfix(ChemistryStationInterface __instance) => MethRecipePanel.ExplainLock(__instance); }
[HarmonyLib.HarmonyPatch(typeof(ChemistryStationInterface), nameof(ChemistryStationInterface.BeginTask))]
internal static class MethRecipePanelBeginGuardPatch {
    /// <summary>
    /// Lets BeginTask run unless a mod recipe is selected, no cook is running and the recipe is not
    /// allowed; then it shows the lock text and skips the original.
    /// </summary>
    [HarmonyLib.HarmonyPrefix] private static bool Prefix(ChemistryStationInterface __instance){
        var recipe=__instance.selectedRecipe?.Recipe;
        if(recipe==null||!MethRecipes.NativeRecipes.ContainsKey(recipe.RecipeID)||__instance.ChemistryStation.CurrentCookOperation!=null||MethRecipes.Allowed(recipe.RecipeID))return true;
        MethRecipePanel.ExplainLock(__instance);
        return false;
    }
}
// Pure policy for native-recipe visibility.
public static class MethRecipeRules {
    /// <summary>
    /// Example: key "abc" gives "strainonator:abc.recipe".
    /// </summary>
    public static string Id(string strainKey)=>"strainonator:"+strainKey+".recipe";
    /// <summary>
    /// Enabled follows the save's recipe, and cooking also needs it submitted: (true, false) gives
    /// (true, false), and (false, true) gives (false, false).
    /// </summary>
    public static (bool Enabled,bool CookAllowed) Availability(bool activeSaveRecipe,bool submitted)=>(activeSaveRecipe,activeSaveRecipe && submitted);
}
