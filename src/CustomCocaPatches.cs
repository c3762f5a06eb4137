/*
 * Harmony patches that let cauldrons cook custom coca strains. When CocaProcessing.InputStrain
 * reports a strain, the input and removal methods are replaced; otherwise the game's code runs.
 * Finishing a cook for a recorded batch marks CocaProcessing busy, passes on the earlier output
 * quantity and then restores the busy flag.
 */
using HarmonyLib;
using Il2CppFishNet;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using System.Linq;
using S1Cauldron = Il2CppScheduleOne.ObjectScripts.Cauldron;

namespace BrateVo;

[HarmonyPatch(typeof(Cauldron), nameof(Cauldron.GetMainInputs))]
internal static class CustomCocaInputsPatch
{
    private static bool Prefix(S1Cauldron __instance, ref ItemInstance primaryItem, ref int primaryItemQuantity, ref ItemInstance? secondaryItem, ref int secondaryItemQuantity)
    {
        var strain = CocaProcessing.InputStrain(__instance);
        if (strain == null) return true;
        // The first slot with this strain's leaf becomes primary, and the summed quantity is
        // capped at the required leaf count.
        var occupied = __instance.IngredientSlots.ToArray().Where(s => s.ItemInstance?.Definition.ID == strain.Key + ".leaf").ToArray();
        primaryItem = occupied[0].ItemInstance;
        primaryItemQuantity = Math.Min(S1Cauldron.COCA_LEAF_REQUIRED, occupied.Sum(s => s.Quantity));
        secondaryItem = null;
        secondaryItemQuantity = 0;
        return false;
    }
}

[HarmonyPatch(typeof(Cauldron), nameof(Cauldron.RemoveIngredients))]
internal static class CustomCocaConsumePatch
{
    private static bool Prefix(S1Cauldron __instance, ref EQuality __result)
    {
        var strain = CocaProcessing.InputStrain(__instance);
        if (strain == null) return true;
        // Removal and resulting quality come from CocaProcessing instead.
        __result = CocaProcessing.Consume(__instance, strain);
        return false;
    }
}

[HarmonyPatch]
internal static class CustomCocaFinishPatch
{
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(S1Cauldron), "RpcLogic___FinishCookOperation_2166136261");
        yield return AccessTools.Method(typeof(S1Cauldron), "RpcReader___Observers_FinishCookOperation_2166136261");
    }
    private static void Prefix(S1Cauldron __instance, out FinishState? __state)
    {
        __state = null;
        // Acts only on the server for batches in ready, non-failed persistence; otherwise __state
        // stays null and Postfix and Finalizer do nothing.
        if (!InstanceFinder.IsServer || !StrainPersistence.Ready || StrainPersistence.Failed ||
            !StrainPersistence.Data.CauldronBatches.ContainsKey(__instance.GUID.ToString())) return;
        // The quantity is captured before the original adds output.
        __state = new FinishState(__instance.OutputSlot.Quantity, CocaProcessing.Busy);
        CocaProcessing.SetBusy(true); CocaProcessing.Configure(__instance);
    }
    private static void Postfix(S1Cauldron __instance, FinishState? __state)
    {
        if (__state != null) CocaProcessing.Finished(__instance, __state.Quantity);
    }
    /// <summary>
    /// Harmony runs finalizers even when the original throws, so the prior busy flag is restored.
    /// </summary>
    private static void Finalizer(FinishState? __state)
    {
        if (__state != null) CocaProcessing.SetBusy(__state.WasBusy);
    }
    internal sealed record FinishState(int Quantity, bool WasBusy);
}

[HarmonyPatch(typeof(Cauldron), nameof(Cauldron.HasOutputSpace))]
internal static class CustomCocaOutputSpacePatch
{
    /// <summary>
    /// Applies strain configuration before the output-space check.
    /// </summary>
    private static void Prefix(S1Cauldron __instance) => CocaProcessing.Configure(__instance);
}
