/*
 * Keeps the game's mushroom spawn stations in step with the mod's registered spore strains.
 * Refresh rebuilds a station's syringe ID filter and its list of valid syringe definitions from
 * the persisted strain data. Two Harmony prefixes call it when the station interface opens and
 * whenever the station checks its required items. The second prefix also refuses to report ready
 * for a mod syringe that may not grow. SporePrototypeRules supplies the ID scheme and whitelist,
 * and StationAnimationCurve samples one glTF node's animated pose and morph weights over time.
 */
namespace BrateVo;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Storage;
using SharpGLTF.Animations;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;
using UnityEngine;
using UnityEngine.UI;
using MelonLoader;
using HarmonyLib;

internal static class SporeProcessing
{
    internal static void Refresh(Il2CppScheduleOne.StationFramework.MushroomSpawnStation station)
    {
        // Ghost stations, and any state before strain data is loaded or after loading failed, are
        // left as the game built them.
        if (station == null || station.isGhost || !StrainPersistence.Ready || StrainPersistence.Failed) return;
        // Null entries are dropped so the ID lookups below cannot dereference them.
        var definitions = (station._validSporeSyringeDefinitions?.ToArray() ?? []).Where(d => d != null).ToArray();
        var original = definitions.Select(d => d.ID).ToArray();
        var active = SporePrototypeRules.GrowthWhitelist(original, StrainPersistence.Data.Strains, StrainPersistence.Data.Registered);
        var filter = station.SyringeSlot?.HardFilters;
        if (filter != null) foreach (var candidate in filter)
        {
            var ids = candidate.TryCast<ItemFilter_ID>();
            if (ids == null || !ids.IsWhitelist) continue;
            // Computed from the filter's full ID list before the removal below, so every mod ID is
            // first stripped and only allowed ones are added back; IDs already present are not
            // added twice.
            var required = SporePrototypeRules.GrowthWhitelist(ids.IDs.ToArray(), StrainPersistence.Data.Strains, StrainPersistence.Data.Registered);
            foreach (var stale in ids.IDs.ToArray().Where(id => id.StartsWith("strainonator.", StringComparison.Ordinal))) ids.IDs.Remove(stale);
            foreach (var id in required.Where(id => !ids.IDs.Contains(id))) ids.IDs.Add(id);
        }
        // The filter is always brought up to date, but the definitions list is replaced only when
        // its IDs or their order differ.
        if (original.SequenceEqual(active)) return;
        // Duplicate IDs keep their first definition, so existing objects are reused.
        var definitionsById = definitions.GroupBy(d => d.ID, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Known definitions are reused; IDs new to the list are looked up through GeneticsItems
        // and cast to the native syringe definition.
        station._validSporeSyringeDefinitions = new(active.Select(id => definitionsById.TryGetValue(id, out var known)
            ? known : GeneticsItems.Get(id).Cast<Il2CppScheduleOne.ItemFramework.SporeSyringeDefinition>()).ToArray());
        BrateVoMod.Log.Msg($"Spawn station {station.GUID}: refreshed syringe compatibility ({active.Length} definitions).");
    }

    /// <summary>
    /// Any ID that is not a mod ID, including null, always grows; a mod ID grows only once strain
    /// data is loaded without failure and a registered strain allows it.
    /// </summary>
    internal static bool CanGrow(string? id) => id == null || !id.StartsWith("strainonator.", StringComparison.Ordinal)
        || (StrainPersistence.Ready && !StrainPersistence.Failed && SporePrototypeRules.AllowsGrowth(id, StrainPersistence.Data.Strains, StrainPersistence.Data.Registered));

    internal static void RefreshAll()
    {
        // Each returned station goes through Refresh's own guards, so ghosts and unloaded data are
        // skipped there.
        foreach (var station in StationRegistry.Items<Il2CppScheduleOne.StationFramework.MushroomSpawnStation>(true)) Refresh(station);
    }
}

[HarmonyPatch(typeof(Il2CppScheduleOne.UI.Stations.MushroomSpawnStationInterface), "Open")]
internal static class CustomSporeStationOpenPatch
{
    /// <summary>
    /// Runs before the interface opens, so the station shows the current compatible syringes.
    /// </summary>
    [HarmonyPrefix]
    static void Prefix(Il2CppScheduleOne.StationFramework.MushroomSpawnStation station) => SporeProcessing.Refresh(station);
}

[HarmonyPatch(typeof(Il2CppScheduleOne.StationFramework.MushroomSpawnStation), "DoesStationContainRequiredItems")]
internal static class CustomSporeStationReadyPatch
{
    [HarmonyPrefix]
    static bool Prefix(Il2CppScheduleOne.StationFramework.MushroomSpawnStation __instance, ref bool __result)
    {
        // Refreshing here keeps the filter current even when no interface was opened.
        SporeProcessing.Refresh(__instance);
        // Returning true lets the game's own check decide; otherwise the result is forced to false
        // and the original is skipped, so a disallowed mod syringe never counts as ready.
        if (SporeProcessing.CanGrow(__instance.SyringeSlot?.ItemInstance?.Definition.ID)) return true;
        __result = false;
        return false;
    }
}

/// <summary>Syringes grow a deterministic descendant; the prototype remains the permanent recipe identity.</summary>
public static class SporePrototypeRules
{
    /// <summary>
    /// For a strain keyed k the grown syringe is k.syringe; any non-spore strain throws.
    /// </summary>
    public static string GrowableId(StrainRecord strain) => strain.Kind == StrainKind.Spores
        ? strain.Key + ".syringe" : throw new ArgumentException(ModText.T("Expected a spore strain."), nameof(strain));
    /// <summary>
    /// Non-spore strains accept any ID; spore strains accept only their input ID.
    /// </summary>
    public static bool IsSubmission(string id, StrainRecord strain) => strain.Kind != StrainKind.Spores || id == strain.InputId;
    /// <summary>
    /// Only registered spore strains match, so an unregistered strain's syringe is refused while
    /// null and non-mod IDs pass.
    /// </summary>
    public static bool AllowsGrowth(string id, IEnumerable<StrainRecord> strains, ISet<string> registered) => id == null
        || !id.StartsWith("strainonator.", StringComparison.Ordinal)
        || strains.Any(s => s.Kind == StrainKind.Spores && registered.Contains(s.Key) && id == GrowableId(s));

    /// <summary>Keeps prototypes and only registered derivatives compatible.</summary>
    public static string[] GrowthWhitelist(IEnumerable<string> existing, IEnumerable<StrainRecord> strains, ISet<string> registered)
        => NativeItemCompatibility.SporeSyringes(existing, strains.Where(s => s.Kind == StrainKind.Spores && registered.Contains(s.Key))
            .Select(s => (GrowableId(s), s.BaseId)));

    /// <summary>
    /// Prototypes are described under their input ID, grown syringes under their derived ID.
    /// </summary>
    public static string Description(StrainRecord strain, bool prototype, bool registered)
        => SonProductDescriptions.ForStrain(strain, prototype ? strain.InputId : GrowableId(strain), registered, "");
}

internal sealed class StationAnimationCurve
{
    /// <summary>
    /// A null channel falls back to the rest pose in GetLocalTransform.
    /// </summary>
    internal readonly ICurveSampler<System.Numerics.Vector3>? Translation, Scale;
    internal readonly ICurveSampler<System.Numerics.Quaternion>? Rotation;
    private readonly ICurveSampler<SharpGLTF.Transforms.SparseWeight8>? _morph;
    private readonly ICurveSampler<float[]>? _wideMorph;
    private readonly SharpGLTF.Transforms.AffineTransform _rest;
    /// <summary>
    /// One weight per morph target, sized by the largest target count among the mesh's primitives,
    /// or empty when the node has no mesh.
    /// </summary>
    internal readonly float[] Weights;

    internal StationAnimationCurve(NodeCurveSamplers curve)
    {
        _rest = curve.TargetNode.LocalTransform.GetDecomposed();
        Translation = curve.Translation?.CreateCurveSampler(true);
        Rotation = curve.Rotation?.CreateCurveSampler(true);
        Scale = curve.Scale?.CreateCurveSampler(true);
        int count = curve.TargetNode.Mesh?.Primitives.Max(p => p.MorphTargetsCount) ?? 0;
        Weights = new float[count];
        if (!curve.HasMorphingCurves) return;
        // SparseWeight8 holds at most eight weights, so larger morph sets use a plain float array
        // sampler.
        if (count <= 8) _morph = curve.GetMorphingSampler<SharpGLTF.Transforms.SparseWeight8>().CreateCurveSampler(true);
        else _wideMorph = curve.GetMorphingSampler<float[]>().CreateCurveSampler(true);
    }

    // The node's local pose at this time: animated channels sampled, the rest pose for the others.
    internal SharpGLTF.Transforms.AffineTransform GetLocalTransform(float time) => new(
        Scale?.GetPoint(time) ?? _rest.Scale,
        Rotation?.GetPoint(time) ?? _rest.Rotation,
        Translation?.GetPoint(time) ?? _rest.Translation);

    internal void SampleWeights(float time)
    {
        if (_morph != null) { var sparse = _morph.GetPoint(time); for (int i = 0; i < Weights.Length; i++) Weights[i] = sparse[i]; return; }
        // A sampled array shorter than Weights leaves the remainder at zero; with no morph curves
        // the weights are not changed.
        if (_wideMorph != null) { var values = _wideMorph.GetPoint(time); for (int i = 0; i < Weights.Length; i++) Weights[i] = i < values.Length ? values[i] : 0; }
    }
}
