/*
 * Holds the save format and rules for a processor that turns a base Meth strain into a mixed
 * recipe by applying an ordered queue of mixers. A Harmony prefix lets MethMixerRuntime.Filter
 * override which items a slot accepts. Remainders checks slot quantities against the queue and
 * takes one unit from each slot used, and Finish applies the mixers to the source strain in queue
 * order. A batch runs a preparation phase through Prepare while its inputs are unconsumed, then a
 * timed phase through Advance, and AnimationTime maps both phases onto one timeline. Validate
 * migrates older saves in place, then rejects any save whose slots, queue or batch disagree with
 * the known strains.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ItemFramework;

namespace BrateVo;
[HarmonyLib.HarmonyPatch(typeof(ItemSlot), nameof(ItemSlot.DoesItemMatchHardFilters))]
internal static class MethMixerFilterPatch {
    /// <summary>
    /// When Filter returns false the original method runs unchanged; otherwise the original is
    /// skipped and its result becomes accepted.
    /// </summary>
    [HarmonyLib.HarmonyPrefix] private static bool Prefix(ItemSlot __instance, ItemInstance item, ref bool __result) {
        if (!MethMixerRuntime.Filter(__instance, item, out bool accepted)) return true;
        __result = accepted;
        return false;
    }
}
/// <summary>
/// Validate requires MixerIds to equal the tail of the output recipe's ingredients, MixerId to be
/// their last entry, and PreparationFingerprint to be either empty or 64 characters long.
/// </summary>
public sealed class MethMixerBatch {
    public string RecipeKey { get; set; } = "";
    public string InputId { get; set; } = "";
    public string MixerId { get; set; } = "";
    public string[] MixerIds { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Defaults to true, so a batch that never sets it skips preparation: Prepare does nothing and
    /// Advance can run at once.
    /// </summary>
    public bool InputsConsumed { get; set; } = true;
    public string PreparationFingerprint { get; set; } = "";
    public double PreparationElapsed { get; set; }
    public double Elapsed { get; set; }
    public double Duration { get; set; } = 24;
    public bool OutputCommitted { get; set; }
}
public sealed class MethMixerSave {
    public int InventoryVersion { get; set; }
    /// <summary>
    /// Starts with SlotCount empty entries, so a new save already has the layout that Validate
    /// checks for.
    /// </summary>
    public ReGeneSlotSave[] Slots { get; set; } = Enumerable.Range(0, MethMixerRules.SlotCount).Select(_ => new ReGeneSlotSave()).ToArray();
    public System.Collections.Generic.List<int> Order { get; set; } = new();
    public MethMixerBatch? Batch { get; set; }
}
public static class MethMixerRules {
    public const int OutputQuality = 2;
    /// <summary>
    /// Slots 0 and 1 are consumed first by Remainders, and slots 3 to 18, sixteen in all, form the
    /// mixer queue.
    /// </summary>
    public const int SlotCount = 19;
    public const double PreparationDuration = 10;
    /// <summary>
    /// For the processor, Range(3, SlotCount - 3) yields indices 3 through 18.
    /// </summary>
    public static int[] VisibleSlots(bool processor) => processor ? Enumerable.Range(3, SlotCount - 3).ToArray() : new[] { 0, 1, 19 };
    public static int[] Remainders(IReadOnlyList<int> quantities, IReadOnlyList<int> order) {
        // The last test makes the order exactly the set of stocked queue slots: a stocked slot
        // left out of the order, or an ordered slot with no stock, both throw.
        if (quantities.Count != SlotCount || quantities.Any(q => q < 0) || order.Count is < 1 or > 16 ||
            order.Distinct().Count() != order.Count || order.Any(i => i < 3 || i >= SlotCount) ||
            Enumerable.Range(3, SlotCount - 3).Any(i => (quantities[i] > 0) != order.Contains(i))) throw new InvalidOperationException("The ordered mixer queue does not match its inputs.");
        // Works on a copy, so the caller's quantities are left as they were.
        var remaining = quantities.ToArray();
        // Takes one unit from slot 0, then slot 1, then each queued slot in order. Example: slot 0
        // = 2, slot 1 = 1, slot 5 = 3 with order [5] returns 1, 0 and 2 for those slots.
        foreach (var item in new[] { 0, 1 }.Concat(order)) {
            if (remaining[item] < 1) throw new InvalidOperationException("Add base, Glucos and the mixer queue.");
            remaining[item]--;
        }
        return remaining;
    }
    public static StrainRecord Next(StrainRecord source, string mixer) =>
        source.Kind == StrainKind.Meth ? StrainRules.Append(source, mixer, null) : throw new InvalidOperationException("Add a Base Pseudo powder vial.");
    /// <summary>
    /// The source must be an unmixed Meth strain, and each of the 1 to 16 mixers is passed to Next
    /// in turn, so the result follows queue order.
    /// </summary>
    public static StrainRecord Finish(StrainRecord source, IEnumerable<string> mixers) {
        if (source.Kind != StrainKind.Meth || source.Ingredients.Length != 0) throw new InvalidOperationException("Start with a Base Pseudo powder vial and add all mixers to the ordered processor queue.");
        var queue = mixers.ToArray();
        if (queue.Length is < 1 or > 16) throw new InvalidOperationException("Add one to sixteen mixers to the ordered processor queue.");
        foreach (var mixer in queue) source = Next(source, mixer);
        return source;
    }
    /// <summary>
    /// Only moves a consumed, unpaused, uncommitted batch forward, ignoring non-finite or
    /// non-positive deltas. Example: Elapsed 23, Duration 24, delta 5 gives 24.
    /// </summary>
    public static void Advance(MethMixerBatch batch, double delta, bool paused) {
        if (batch.InputsConsumed && !paused && !batch.OutputCommitted && double.IsFinite(delta) && delta > 0) batch.Elapsed = Math.Min(batch.Duration, batch.Elapsed + delta);
    }
    /// <summary>
    /// Only moves a batch whose inputs are not yet consumed, clamped at 10. Example: 8 + 5 gives
    /// 10.
    /// </summary>
    public static void Prepare(MethMixerBatch batch, double delta, bool paused) {
        if (!batch.InputsConsumed && !paused && double.IsFinite(delta) && delta > 0) batch.PreparationElapsed = Math.Min(PreparationDuration, batch.PreparationElapsed + delta);
    }
    /// <summary>
    /// Without a fingerprint, processing spans 0 to 24; with one, preparation covers 0 to 10 and
    /// processing 10 to 24. Example: Elapsed 12 of Duration 24 gives 12 without a fingerprint, or
    /// 10 + 7 = 17 with one.
    /// </summary>
    public static double AnimationTime(MethMixerBatch batch) => batch.InputsConsumed ?
        (batch.PreparationFingerprint.Length == 0 ? batch.Elapsed / batch.Duration * 24 : PreparationDuration + batch.Elapsed / batch.Duration * 14) : batch.PreparationElapsed;
    public static void Migrate(MethMixerSave state) {
        // A version-0 save with four slots and no order is expanded: old slots 0 and 1 stay put,
        // old 3 moves to 2, and old 2 moves to 3, where, if filled, it becomes the only queued
        // mixer.
        if (state.InventoryVersion == 0 && state.Slots is { Length: 4 } old && state.Order is { Count: 0 }) {
            state.Slots = Enumerable.Range(0, SlotCount).Select(_ => new ReGeneSlotSave()).ToArray();
            state.Slots[0] = old[0]; state.Slots[1] = old[1]; state.Slots[2] = old[3]; state.Slots[3] = old[2];
            if (old[2]?.Json != null) state.Order.Add(3);
        }
        // Runs after the expansion, so a just-migrated save is also marked version 1.
        if (state.InventoryVersion == 0 && state.Slots?.Length == SlotCount) state.InventoryVersion = 1;
        // A batch saved with only MixerId gets a one-element MixerIds.
        if (state.Batch is { MixerIds.Length: 0 } batch && !string.IsNullOrWhiteSpace(batch.MixerId)) batch.MixerIds = new[] { batch.MixerId };
    }
    /// <summary>
    /// Migrates the state in place before checking, so the caller's object can change even when the
    /// method later throws.
    /// </summary>
    public static void Validate(MethMixerSave? state, IEnumerable<StrainRecord> strains) {
        if (state is null) throw new InvalidDataException("Invalid Crank-O-Nator inventory.");
        Migrate(state);
        // Each slot must exist, with Json and Type either both set or both null; a set Json may be
        // at most 65536 characters, a set Type at most 256, and neither may be blank.
        if (state.InventoryVersion != 1 || state.Slots == null || state.Slots.Length != SlotCount ||
            state.Slots.Any(s => s == null || (s.Json == null) != (s.Type == null) ||
                                 s.Json?.Length > 65536 || s.Type?.Length > 256 ||
                                 s.Json != null && (string.IsNullOrWhiteSpace(s.Json) || string.IsNullOrWhiteSpace(s.Type))))
            throw new InvalidDataException("Invalid Crank-O-Nator inventory.");
        // Unlike Remainders, an empty order passes here; otherwise the order must hold up to 16
        // distinct filled queue slots and cover every filled queue slot.
        if (state.Order == null || state.Order.Count > 16 || state.Order.Distinct().Count() != state.Order.Count ||
            state.Order.Any(i => i < 3 || i >= SlotCount || state.Slots[i].Json == null) ||
            Enumerable.Range(3, SlotCount - 3).Any(i => state.Slots[i].Json != null && !state.Order.Contains(i))) throw new InvalidDataException("Crank-O-Nator mixer order does not match its slots.");
        var batch = state.Batch;
        if (batch == null) return;
        // Exactly one Meth strain with this key and at least one ingredient is expected; no match
        // gives null, which fails the next check.
        var output = strains.SingleOrDefault(s => s.Key == batch.RecipeKey && s.Kind == StrainKind.Meth && s.Ingredients.Length > 0);
        // A batch that is not yet consumed must still be preparing: no elapsed time, not
        // committed, a 64-character fingerprint, a queue as long as MixerIds and slots 0 and 1
        // filled. A consumed batch that had a preparation phase must show it finished at exactly
        // 10.
        if (output == null || !double.IsFinite(batch.Elapsed) || !double.IsFinite(batch.Duration) || batch.Duration is < 1 or > 86400 ||
            batch.Elapsed is < 0 || batch.Elapsed > batch.Duration || batch.OutputCommitted && batch.Elapsed < batch.Duration ||
            batch.MixerIds == null || batch.MixerIds.Length is < 1 || batch.MixerIds.Length > output.Ingredients.Length ||
            !output.Ingredients.TakeLast(batch.MixerIds.Length).SequenceEqual(batch.MixerIds) || batch.MixerId != batch.MixerIds[^1] ||
            !double.IsFinite(batch.PreparationElapsed) || batch.PreparationElapsed is < 0 or > PreparationDuration ||
            batch.PreparationFingerprint == null || batch.PreparationFingerprint.Length is not 0 and not 64 ||
            (!batch.InputsConsumed && (batch.Elapsed != 0 || batch.OutputCommitted || batch.PreparationFingerprint.Length != 64 ||
                state.Order.Count != batch.MixerIds.Length || state.Slots.Take(2).Any(s => s.Json == null)) ||
            batch.InputsConsumed && batch.PreparationFingerprint.Length != 0 && batch.PreparationElapsed != PreparationDuration))
            throw new InvalidDataException("Invalid Crank-O-Nator batch.");
        // The input recipe is the output with the batch's mixers removed. Example: ingredients [a,
        // b, c] with MixerIds [b, c] leaves [a].
        var input = output with { Ingredients = output.Ingredients[..^batch.MixerIds.Length] };
        if (input.Ingredients.Length == 0 ? batch.InputId != input.Key + ".basevial" :
            batch.InputId != input.Key + ".methprototype" && batch.InputId != input.Key + ".methflask" && batch.InputId != input.InputId)
            throw new InvalidDataException("Crank-O-Nator batch does not match its input recipe.");
    }
}
