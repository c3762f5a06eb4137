/*
 * Builds and caches the two-column effects preview text for the Crank-O-Nator panel. Refresh forms
 * a snapshot from the consumed batch's recipe key, or the slot-0 input id, plus the mixer ids in
 * the saved order. It recomputes only when that snapshot changes, or when the last attempt did not
 * finish and its one-second retry time has passed. Evaluate appends the queued mixers to the
 * source strain's ingredients and runs them through EffectRecipes on the default meth. Errors
 * become an "unavailable" text, and each distinct message is logged once.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Stations;

namespace BrateVo;

internal sealed class MethMixerPreview
{
    /// <summary>
    /// Holds the mixer item ids in saved order as last seen; an entry is null when its order
    /// position points at an empty or invalid slot.
    /// </summary>
    private readonly List<string> _queue = new();
    private string _inputId;
    private string _recipeKey;
    private bool _initialized;
    /// <summary>
    /// Set once the current snapshot produced a final text, including a blank one; while false,
    /// work is retried no sooner than _retryAt.
    /// </summary>
    private bool _ready;
    private long _retryAt;
    /// <summary>
    /// Holds the last logged error message, so a failure that repeats every second is warned about
    /// only once.
    /// </summary>
    private string _failure;
    private (string Left, string Right) _text = ("", "");

    internal (string Left, string Right) Refresh(
        MixingStationInterface panel, MethMixerRuntime runtime)
        => Refresh(panel, runtime, Environment.TickCount64);

    internal (string Left, string Right) Refresh(
        MixingStationInterface panel, MethMixerRuntime runtime, long now)
    {
        var batch = runtime.Save.Batch;
        // A batch whose inputs were already consumed is previewed from its stored recipe, and the
        // slot-0 input is ignored.
        var recipeKey = batch is { InputsConsumed: true } ? batch.RecipeKey : null;
        var inputId = recipeKey == null && runtime.Slots[0].Quantity > 0
            ? runtime.Slots[0].ItemInstance?.Definition.ID
            : null;
        // Mixers count only when no consumed batch exists, so a running batch previews its recipe
        // with an empty queue.
        var mixers = recipeKey == null ? runtime.Save.Order.Count : 0;
        var changed = !_initialized || inputId != _inputId || recipeKey != _recipeKey
            || mixers != _queue.Count;
        for (var i = 0; !changed && i < mixers; i++) changed = Mixer(runtime, i) != _queue[i];
        // With nothing changed, the cached text is returned if it is final or the retry time has
        // not yet come.
        if (!changed && (_ready || now < _retryAt)) return _text;
        if (changed)
        {
            _initialized = true;
            _inputId = inputId;
            _recipeKey = recipeKey;
            _queue.Clear();
            for (var i = 0; i < mixers; i++) _queue.Add(Mixer(runtime, i));
            _ready = false;
            _failure = null;
        }

        _text = ("", "");
        // Every attempt schedules a retry 1000 ms ahead. A null source, an exception, or any other
        // path that leaves _ready false is tried again after that delay.
        _retryAt = now + 1000;
        try
        {
            // Reads as (no input and no recipe) or any empty mixer position; either case finishes
            // with blank text.
            if (inputId == null && recipeKey == null || _queue.Any(id => id == null))
            {
                _ready = true;
                return _text;
            }
            var source = recipeKey != null
                ? StrainPersistence.Data.Strains.FirstOrDefault(s => s.Key == recipeKey)
                : MethMixerItems.TryInput(inputId, out var recognized) ? recognized : null;
            if (source == null) return _text;
            var effects = Evaluate(source, _queue.Select(id => id));
            var left = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Effects.Effect>();
            var right = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Effects.Effect>();
            // The left column takes the rounded-up half: with 5 effects, (5 + 1) / 2 = 3 go left
            // and 2 go right.
            for (var i = 0; i < effects.Count; i++) (i < (effects.Count + 1) / 2 ? left : right).Add(effects[i]);
            _text = ($"{ModText.T("Preview:\n")}{(effects.Count == 0 ? ModText.T("No effects") : panel.GetPropertyListString(left))}",
                right.Count == 0 ? "" : $"\n{panel.GetPropertyListString(right)}");
            _ready = true;
            _failure = null;
        }
        catch (Exception ex)
        {
            _text = (ModText.T("Preview unavailable."), "");
            if (_failure != ex.Message) BrateVoMod.Log.Warning("Crank-O-Nator effects preview: " + ex.Message);
            _failure = ex.Message;
        }
        return _text;
    }

    private static string Mixer(MethMixerRuntime runtime, int position)
    {
        // Order stores slot indexes. Only indexes from 3 up that fall inside Slots and hold an
        // item count as mixers.
        var slot = runtime.Save.Order[position];
        return slot >= 3 && slot < runtime.Slots.Length && runtime.Slots[slot].Quantity > 0 ? runtime.Slots[slot].ItemInstance?.Definition.ID : null;
    }

    internal static Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Effects.Effect>
        Evaluate(StrainRecord source, IEnumerable<string> queue)
    {
        // These throws are caught by Refresh and shown as "Preview unavailable."
        if (source.Kind != StrainKind.Meth) throw new InvalidOperationException(ModText.T("Invalid meth input."));
        // Keeps the strain's own ingredients first, followed by the mixers in queue order, before
        // checking the length against StrainRules.MaxIngredients.
        var ingredients = source.Ingredients.Concat(queue).ToArray();
        if (ingredients.Length > StrainRules.MaxIngredients) throw new InvalidOperationException(ModText.T("Too many mixing ingredients."));
        return EffectRecipes.Evaluate(
            NetworkSingleton<ProductManager>.Instance.DefaultMeth, ingredients);
    }
}
