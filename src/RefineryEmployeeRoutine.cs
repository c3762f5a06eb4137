/*
 * Replaces the chemist's ingredient-insertion wait at a filter station with a refinery pass. The
 * MoveNext prefix records the routine state and skips the original while a preparation for that
 * behaviour exists. The postfix registers a preparation when a step moves the state from 1 to 2 on
 * a filter target, then on later calls accumulates frame time until INSERT_INGREDIENT_BASE_TIME,
 * runs Refine if the chemist may start, and ends the routine. The cleanup patch on StopCook and
 * Deactivate drops the preparation, which also happens when the postfix itself calls StopCook.
 */
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using UnityEngine;
using StartMixingRoutine = Il2CppScheduleOne.NPCs.Behaviour.StartMixingStationBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObStQuItInObInObUnique;

namespace BrateVo;

[HarmonyPatch(typeof(StartMixingRoutine), nameof(StartMixingRoutine.MoveNext))]
static class RefineryEmployeeRoutine
{
    /// <summary>
    /// Keyed in Preparations by the behaviour's native pointer; Elapsed accumulates Time.deltaTime
    /// across MoveNext calls.
    /// </summary>
    sealed class Preparation(StartMixingRoutine routine, MixingStation station)
    {
        internal readonly StartMixingRoutine Routine = routine;
        internal readonly MixingStation Station = station;
        internal double Elapsed;
        internal int Frame = Time.frameCount;
    }

    /// <summary>
    /// Behaviours whose last pass threw, so the warning is logged once until a pass succeeds.
    /// </summary>
    static readonly HashSet<nint> Failures = [];
    static readonly Dictionary<nint, Preparation> Preparations = [];

    internal static void Clear()
    {
        Failures.Clear();
        Preparations.Clear();
    }

    internal static void Forget(StartMixingStationBehaviour behaviour) => Preparations.Remove(((Il2CppObjectBase)behaviour).Pointer);

    [HarmonyPrefix]
    internal static bool CaptureState(StartMixingRoutine __instance, out int __state)
    {
        __state = __instance.__1__state;
        // Returning false skips the original step while a preparation is pending for this
        // behaviour.
        return __instance.__4__this == null || !Preparations.ContainsKey(((Il2CppObjectBase)__instance.__4__this).Pointer);
    }

    [HarmonyPostfix]
    internal static void Postfix(StartMixingRoutine __instance, ref bool __result, int __state)
    {
        StartMixingStationBehaviour behaviour = __instance.__4__this;
        if (behaviour != null && Preparations.TryGetValue(((Il2CppObjectBase)behaviour).Pointer, out var preparation))
        {
            // Keeps the routine running (true) until the accumulated time reaches the insertion
            // time.
            if (__result = (preparation.Elapsed += Time.deltaTime) < StartMixingStationBehaviour.INSERT_INGREDIENT_BASE_TIME) return;
            try { if (NativeFiltration.CanStartEmployee(preparation.Station, behaviour.chemist)) NativeFiltration.Refine(preparation.Station); Failures.Remove(((Il2CppObjectBase)behaviour).Pointer); }
            catch (Exception error) { if (Failures.Add(((Il2CppObjectBase)behaviour).Pointer)) BrateVoMod.Log.Warning("Chemist refinery preparation paused: " + error.Message); }
            finally { __instance.__1__state = -1; __instance.__2__current = null; behaviour.StopCook(); }
            return;
        }
        // Only the step that moves the state from 1 to 2 and continues, with a filter target,
        // starts a preparation.
        if (!__result || __state != 1 || __instance.__1__state != 2 || behaviour == null || !NativeFiltration.IsFilter(behaviour.targetStation)) return;
        Preparations[((Il2CppObjectBase)behaviour).Pointer] = new(__instance, behaviour.targetStation);
        __instance.__2__current = null;
    }
}

static partial class NativeFiltration
{
    // A chemist's pass: the employee input reserved as a batch that processes without the player's pours.
    internal static void Refine(MixingStation station) { var source = EmployeeInput(station); Reserve(RefineryRuntime.Get(station), Plan(station, source), automated: true, source); }
}

[HarmonyPatch]
static class RefineryEmployeeRoutineCleanup
{
    [HarmonyTargetMethods]
    static IEnumerable<System.Reflection.MethodBase> Targets()
    {
        // Both exits forget the preparation so a stopped or deactivated chemist is not resumed by
        // MoveNext.
        yield return AccessTools.Method(typeof(StartMixingStationBehaviour), nameof(StartMixingStationBehaviour.StopCook));
        yield return AccessTools.Method(typeof(StartMixingStationBehaviour), nameof(StartMixingStationBehaviour.Deactivate));
    }

    [HarmonyPrefix]
    internal static void Prefix(StartMixingStationBehaviour __instance) => RefineryEmployeeRoutine.Forget(__instance);
}
