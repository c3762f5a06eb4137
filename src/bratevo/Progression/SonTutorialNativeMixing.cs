using HarmonyLib;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using BrateVo.ReGene;
using UnityEngine;

namespace BrateVo;

internal static class SonTutorialNativeMixing
{
    internal static void Completed(MixingStation station, MixOperation operation)
    {
        SonProgressionHooks.Safe(() =>
        {
            if (operation == null || station.CurrentMixOperation != null || station.OutputSlot.Quantity <= 0) return;
            var strain = SonProgressionHooks.Strain(station.OutputSlot.ItemInstance?.Definition.ID);
            if (strain == null) return;
            SonProgression.NotifyStep("mixing.finished", strain.Kind);
            if (strain.Kind == StrainKind.Meth) SonProgression.NotifyStep("prototype.produced", strain.Kind);
        });
    }
}

[HarmonyPatch(typeof(ChemistryStation), nameof(ChemistryStation.RpcLogic___FinalizeOperation_2166136261))]
internal static partial class SonTutorialChemistryOutput
{
    private static readonly Dictionary<nint, Output> Pending = [];

    internal sealed record Output(ChemistryStation Station, nint Operation, string Id, int Before, float Expires);

    private static void Prefix(ChemistryStation __instance, out Output? __state) => __state = SonProgressionHooks.Try(() =>
    {
        var operation = __instance.CurrentCookOperation;
        var id = operation?.Recipe?.Product?.Item?.ID;
        return operation == null || !operation.IsComplete() || id == null ? null :
            new Output(__instance, operation.Pointer, id, __instance.OutputSlot.Quantity, Time.time + 15f);
    });

    private static void Postfix(ChemistryStation __instance, Output? __state) => SonProgressionHooks.Safe(() =>
    {
        if (__state == null) return;
        Pending[__instance.Pointer] = __state;
        Update();
    });

    internal static void Clear() => Pending.Clear();
}
