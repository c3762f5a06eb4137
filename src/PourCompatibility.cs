/*
 * Hooks native task stopping, mixing-station use, pouring, fillable receivers and quality fields
 * so that filter stations route their behaviour into RefineryPour, RefineryPanelSession and the
 * native-filtration rules. Pour prefixes can return false to skip the native method. Paired prefix
 * and finalizer calls bracket each native call, including calls that throw.
 * RefineryQualityConfiguration keeps the station's QualityField bound to the saved target quality.
 * The Chemist postfixes then change which filter stations employees pick for work and for
 * delivery.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.UI;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace BrateVo
{
    [HarmonyPatch(typeof(Task), nameof(Task.StopTask))]
    internal static class RefineryNativeTaskStopPatch
    {
        /// <summary>
        /// The finalizer returns nothing, so the native exception still propagates after
        /// NativeStopFailed has seen it.
        /// </summary>
        [HarmonyPrefix] private static void Prefix(Task __instance) { RefineryPour.BeforeNativeStop(__instance); }
        [HarmonyFinalizer] private static void Finalizer(Task __instance, Exception __exception) { if (__exception != null) RefineryPour.NativeStopFailed(__instance, __exception); }
    }

    [HarmonyPatch(typeof(MixingStation), nameof(MixingStation.Use))]
    internal static class RefineryPanelControlsPatch
    {
        /// <summary>
        /// Opening runs before BeforePanel. The finalizer runs Opened whether Use succeeds or
        /// throws, which closes the session bracket.
        /// </summary>
        [HarmonyPrefix] private static void Prefix(MixingStation __instance) { RefineryPanelSession.Opening(__instance); RefineryPour.BeforePanel(__instance); }
        [HarmonyFinalizer] private static void Finalizer() { RefineryPanelSession.Opened(); }
    }

    [HarmonyPatch(typeof(PourableModule), nameof(PourableModule.Start))]
    internal static class RefinerySourceLiquidPatch { [HarmonyPostfix] private static void Postfix(PourableModule __instance) { RefineryPour.SyncLiquid(__instance); } }

    [HarmonyPatch(typeof(DraggableConstraint), nameof(DraggableConstraint.Start))]
    internal static class RefineryVesselJointPatch { [HarmonyPostfix] private static void Postfix(DraggableConstraint __instance) { RefineryPour.ConfigureJoint(__instance); } }

    [HarmonyPatch(typeof(Draggable), nameof(Draggable.StartClick))]
    internal static class RefineryVesselGrabPatch { [HarmonyPrefix] private static void Prefix(Draggable __instance, RaycastHit hit) { RefineryPour.BeginGrab(__instance, hit); } }

    [HarmonyPatch(typeof(Fillable), nameof(Fillable.Awake))]
    internal static class RefineryReceiverAwakePatch
    {
        /// <summary>
        /// Returning false skips the native Awake, but only for the object with exactly this name.
        /// </summary>
        [HarmonyPrefix] private static bool Prefix(Fillable __instance) { return __instance.gameObject.name != "Strain-o-nator_FunnelReceiver"; }
    }

    /// <summary>
    /// When PreparePour returns false, the native UpdatePouring is skipped for that frame.
    /// </summary>
    [HarmonyPatch(typeof(PourableModule), nameof(PourableModule.UpdatePouring))]
    internal static class RefineryPourRoutingPatch { [HarmonyPrefix] private static bool Prefix(PourableModule __instance) { return RefineryPour.PreparePour(__instance); } }

    [HarmonyPatch(typeof(PourableModule), nameof(PourableModule.PourAmount))]
    internal static class RefineryPourTransferPatch
    {
        /// <summary>
        /// BeginTransfer may rewrite amount before the native PourAmount sees it. The finalizer
        /// calls EndTransfer even on exceptions, so the two calls always pair.
        /// </summary>
        [HarmonyPrefix] private static bool Prefix(PourableModule __instance, ref float amount) { return RefineryPour.BeginTransfer(__instance, ref amount); }
        [HarmonyFinalizer] private static void Finalizer() { RefineryPour.EndTransfer(); }
    }

    [HarmonyPatch(typeof(Fillable), nameof(Fillable.AddLiquid))]
    internal static class RefineryReceiverFillPatch
    {
        /// <summary>
        /// A false result stops the native AddLiquid from adding this liquid.
        /// </summary>
        [HarmonyPrefix] private static bool Prefix(Fillable __instance, string label, float volume, Color color) { return RefineryPour.Receive(__instance, label, volume, color); }
    }

    internal static class RefineryPourViewRules
    {
        internal const float FieldOfView = 50f;
        internal const float Pitch = 30f;
        internal const float Transition = .40f;
        internal const float FrameFill = .88f;
        internal const float MinimumDistance = .55f;
        internal const float LiquidOpacity = 1;

        /// <summary>
        /// With recipeKey "x", this accepts "x.methflask", or an id whose QualityForId is 3 or 4
        /// and that equals BaseId("x.methflask", quality).
        /// </summary>
        internal static bool IsFlaskId(string id, string recipeKey)
        {
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(recipeKey)) return false;
            string baseId = recipeKey + ".methflask";
            int quality = HeavenlyMethRules.QualityForId(id);
            return id == baseId || (quality is >= 3 and <= 4 && id == HeavenlyMethRules.BaseId(baseId, quality));
        }

        /// <summary>
        /// Non-finite input gives 0 and other values are clamped to 0..1, so 1.5 gives 1.
        /// </summary>
        internal static float FlaskFill(float fraction) { return float.IsFinite(fraction) ? Math.Clamp(fraction, 0, 1) : 0; }

        /// <summary>
        /// The result is the fraction of the start-to-end drop above the surface. For example,
        /// start 1, end 0, surface .25 gives .75. A surface below end gives a value above 1.
        /// </summary>
        internal static float DropRangeRatio(float start, float end, float surface)
        {
            if (!float.IsFinite(start) || !float.IsFinite(end) || !float.IsFinite(surface) || start <= end || surface >= start)
                throw new InvalidDataException("Invalid conical receiver drop range.");
            return (start - surface) / (start - end);
        }

        /// <summary>
        /// Each point is in camera-facing space. An empty sequence returns MinimumDistance.
        /// </summary>
        internal static float FitDistance(IEnumerable<(float X, float Y, float Z)> points, float aspect)
        {
            if (!float.IsFinite(aspect) || aspect <= 0) throw new InvalidDataException("Invalid pour camera aspect ratio.");
            // The half-height slope is tan(25°) × .88 ≈ .410. With aspect 16/9, horizontal ≈ .730.
            float vertical = Mathf.Tan(FieldOfView * Mathf.Deg2Rad * .5f) * FrameFill;
            float horizontal = vertical * aspect, distance = MinimumDistance;
            foreach (var point in points)
            {
                if (!float.IsFinite(point.X) || !float.IsFinite(point.Y) || !float.IsFinite(point.Z)) throw new InvalidDataException("Invalid pour camera bounds.");
                // A larger Z lowers the distance a point needs. The point (0, .41, 0) needs about
                // 1.0, which is above the .55 floor.
                distance = Math.Max(distance, Math.Max(Math.Abs(point.X) / horizontal - point.Z, Math.Abs(point.Y) / vertical - point.Z));
                // This keeps the camera at least .15 in front of every point along Z.
                distance = Math.Max(distance, .15f - point.Z);
            }
            return distance;
        }
    }

    /// <summary>
    /// Binds the station configuration's QualityField to runtime.Save.TargetQuality. Binding is
    /// retried lazily through TryGetTarget. Generation changes on each bind and unbind so callers
    /// can spot a replaced field.
    /// </summary>
    internal sealed class RefineryQualityConfiguration : IDisposable
    {
        private readonly RefineryRuntime _runtime;
        private EntityConfiguration _configuration;
        private QualityField _target;
        private bool _owned, _disposed;
        private string _failure;
        private readonly UnityEngine.Events.UnityAction<EQuality> _changed;
        internal int Generation { get; private set; }
        internal QualityField Target => TryGetTarget(out var target) ? target : throw new InvalidOperationException(ModText.T("Station is not ready."));

        internal RefineryQualityConfiguration(RefineryRuntime runtime)
        {
            _runtime = runtime;
            // The delegate is stored once so the same instance can be removed in Unbind. Each
            // change writes to the save, signals the configuration and refreshes the beaker panel.
            _changed = (UnityEngine.Events.UnityAction<EQuality>)new Action<EQuality>((EQuality value) => { runtime.Save.TargetQuality = (int)value; _configuration?.InvokeChanged(); RefineryBeakerPanel.ContentsChanged(runtime); });
            TryGetTarget(out _);
        }

        internal bool TryGetTarget(out QualityField target)
        {
            target = null;
            if (_disposed) return false;
            EntityConfiguration configuration = null; QualityField field = null; bool created = false;
            try
            {
                configuration = _runtime.Station.stationConfiguration;
                if (configuration == null || configuration.Fields == null) { Unbind(); return false; }
                // Wrappers are compared by Pointer, so an unchanged configuration reuses the bound
                // field without rebinding.
                if (_configuration?.Pointer == configuration.Pointer && _target != null) { target = _target; return true; }
                Unbind();
                // The first QualityField already in Fields is reused. Only a field created here is
                // marked as owned.
                field = configuration.Fields.ToArray().Select(f => f?.TryCast<QualityField>()).FirstOrDefault(f => f != null);
                if (field == null) { field = new QualityField(configuration); created = true; }
                // A non-network set seeded from the save still passes RefineryQualityValueGuard.
                // For filter stations, values outside 0..4 are refused there.
                field.SetValue((EQuality)_runtime.Save.TargetQuality, false);
                field.onValueChanged.AddListener(_changed);
                _configuration = configuration; _target = field; _owned = created; target = field;
                Generation++; _failure = null;
                return true;
            }
            catch (Exception ex)
            {
                // This rolls back a partial bind by removing the listener, and also the field if
                // it was created in this attempt.
                if (field != null) { field.onValueChanged?.RemoveListener(_changed); if (created) configuration?.Fields.Remove(field); }
                // The warning is logged only when the message differs from the last failure, so a
                // repeating failure is not logged again.
                if (_failure != ex.Message) BrateVoMod.Log.Warning("Refinery quality control is waiting: " + ex.Message);
                _failure = ex.Message;
                return false;
            }
        }

        private void Unbind()
        {
            // A field is removed from the configuration only if this instance created it. Fields
            // it found are left in place.
            if (_target != null) { _target.onValueChanged.RemoveListener(_changed); if (_owned) _configuration?.Fields.Remove(_target); Generation++; }
            _target = null; _configuration = null; _owned = false;
        }

        /// <summary>
        /// Once disposed, TryGetTarget returns false permanently.
        /// </summary>
        public void Dispose() { _disposed = true; Unbind(); }
    }

    [HarmonyPatch(typeof(QualityField), nameof(QualityField.SetValue))]
    internal static class RefineryQualityValueGuard
    {
        /// <summary>
        /// Only filter stations are guarded. A false result skips SetValue, so out-of-range values
        /// never apply. Networked changes also need persistence ready and not failed, no station
        /// block reason and no ReGene save in progress.
        /// </summary>
        [HarmonyPrefix] internal static bool Prefix(QualityField __instance, EQuality value, bool network)
        {
            var station = __instance.ParentConfig?.TryCast<MixingStationConfiguration>()?.station;
            if (!NativeFiltration.IsFilter(station)) return true;
            int quality = (int)value;
            return quality >= 0 && quality <= 4 && (!network || (StrainPersistence.Ready && !StrainPersistence.Failed && SonTransactions.StationBlockReason == null && !ReGeneRuntime.Saving));
        }
    }

    [HarmonyPatch(typeof(MixingStationConfiguration), nameof(MixingStationConfiguration.Reset))]
    internal static class RefineryQualityReset
    {
        [HarmonyPostfix] internal static void Postfix(EntityConfiguration __instance)
        {
            var station = __instance.TryCast<MixingStationConfiguration>()?.station;
            // The Pointer check makes sure the reset configuration is the station's current one
            // before its field is forced to Standard. That networked set still goes through the
            // guard.
            if (NativeFiltration.IsFilter(station) && StrainPersistence.Ready && station.stationConfiguration?.Pointer == __instance.Pointer && RefineryRuntime.Get(station).Quality.TryGetTarget(out var field))
                field.SetValue(EQuality.Standard, true);
        }
    }

    [HarmonyPatch(typeof(Chemist), nameof(Chemist.GetMixingStationsReadyToStart))]
    internal static class RefineryQualityWorkSelection
    {
        [HarmonyPostfix] internal static void Postfix(Chemist __instance, Il2CppSystem.Collections.Generic.List<MixingStation> __result)
        {
            // Until persistence is ready and has not failed, the native selection is left
            // unchanged.
            if (!StrainPersistence.Ready || StrainPersistence.Failed) return;
            // The list is walked backwards so RemoveAt does not shift entries that are still to be
            // checked.
            for (int i = __result.Count - 1; i >= 0; i--) if (NativeFiltration.IsFilter(__result[i])) __result.RemoveAt(i);
            var stations = __instance.configuration?.MixStations; if (stations == null) return;
            // Filter stations come back only through CanStartEmployee. The Contains check prevents
            // duplicate entries.
            foreach (var station in stations) if (NativeFiltration.CanStartEmployee(station, __instance) && !__result.Contains(station)) __result.Add(station);
        }
    }

    [HarmonyPatch(typeof(Chemist), nameof(Chemist.GetMixStationsReadyToMove))]
    internal static class RefineryQualityDeliverySelection
    {
        [HarmonyPostfix] internal static void Postfix(Il2CppSystem.Collections.Generic.List<MixingStation> __result)
        {
            // Filter stations stay in the list only while CanMoveEmployeeOutput allows it. Other
            // stations are kept as they are.
            for (int i = __result.Count - 1; i >= 0; i--) if (NativeFiltration.IsFilter(__result[i]) && !NativeFiltration.CanMoveEmployeeOutput(__result[i])) __result.RemoveAt(i);
        }
    }
}
