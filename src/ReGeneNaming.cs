/*
 * Runs the naming step for a new strain at a mixing station. Begin commits at once when a saved
 * strain with the same key, or a known product with the same effects, already exists. Otherwise it
 * hides the station panel, opens the new-mix screen and subscribes a callback that only records
 * the cleaned name. Tick, called repeatedly, waits for that screen to close, tears everything down
 * through Clear, then commits the recipe under the confirmed name and starts a session. All state
 * lives in the two static fields, so only one naming can be in flight.
 */
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Stations;

namespace BrateVo;

internal static class ReGeneNaming
{
    /// <summary>
    /// Non-null while the naming screen is in flight; Begin returns early while it is set.
    /// </summary>
    static Pending? _pending;
    /// <summary>
    /// Stays null if the screen closes without a confirmed name, which Tick treats as a cancel.
    /// </summary>
    static string? _confirmed;
    internal static bool Active => _pending != null;

    internal static void Begin(MixingStationInterface panel, ReGeneRuntime runtime)
    {
        if (_pending != null)
            return;

        var recipe = runtime.Plan();
        var fingerprint = runtime.Fingerprint();

        // Reuse a saved strain with the same identity first.
        var saved = StrainPersistence.Data.Strains
            .FirstOrDefault(s => s.Key == recipe.Key);
        // The product is built with the ingredients emptied, then the recipe's ingredients are
        // applied through EffectRecipes to get the effect set.
        var starterProduct = NativeGeneticsMixing.Product(recipe with { Ingredients = Array.Empty<string>() });
        var effects = EffectRecipes.Evaluate(starterProduct, recipe.Ingredients);

        var existing = NetworkSingleton<ProductManager>.Instance.GetKnownProduct(starterProduct.DrugType, effects);
        if (saved != null || existing != null)
        {
            // A saved strain wins over the known product; otherwise the recipe is committed under
            // the known product's cleaned name.
            runtime.Commit(saved ?? recipe with { Name = StrainRules.CleanName(existing!.Name) }, fingerprint);
            ReGeneSession.Start(runtime, panel);
            return;
        }

        var screen = Singleton<NewMixScreen>.Instance;
        if (screen == null || screen.IsOpen)
            throw new InvalidOperationException(ModText.T("Finish naming the current mix first."));

        Il2CppSystem.Action<string> callback = (Il2CppSystem.Action<string>)new Action<string>((string name) =>
        {
            // Checking _pending ignores a name that arrives after Clear has run.
            if (_pending != null)
                _confirmed = StrainRules.CleanName(name);
        });
        _pending = new Pending(panel, runtime, recipe, fingerprint, screen,
            panel._container.gameObject.activeSelf, callback);
        try
        {
            runtime.FreezeNaming(true);
            screen.onMixNamed += callback;
            panel._container.gameObject.SetActive(false);
            screen.Open(effects, starterProduct.DrugType,
                ProductManager.CalculateProductValue(starterProduct.BasePrice, effects));
            SonProgressionHooks.Safe(() =>
                SonProgression.NotifyStep("machine.inputs", recipe.Kind));
        }
        catch
        {
            // Undoes partial setup, such as a subscribed callback whose screen failed to open,
            // before rethrowing.
            Clear();
            throw;
        }
    }

    internal static void Tick()
    {
        var pending = _pending;
        if (pending == null)
            return;
        // A closed panel or missing station abandons naming without committing.
        if (pending.Panel == null || !pending.Panel.IsOpen || pending.Runtime.Station == null)
        {
            Clear();
            return;
        }
        if (pending.Screen.IsOpen)
            return;

        var name = _confirmed;
        // Clearing before Commit releases the naming freeze and the callback even when Commit
        // throws.
        Clear();
        if (name == null)
            return;
        try
        {
            pending.Runtime.Commit(pending.Recipe with { Name = name }, pending.Fingerprint);
            ReGeneSession.Start(pending.Runtime, pending.Panel);
        }
        catch (Exception ex)
        {
            // Commit errors are shown on the panel and logged, not propagated to the caller.
            pending.Panel.InstructionLabel.text = ex.Message;
            BrateVoMod.Log.Warning("MarryJane-O-Nator naming: " + ex);
        }
    }

    internal static void Clear()
    {
        var pending = _pending;
        // State is nulled first, so a repeated Clear returns immediately.
        _pending = null;
        _confirmed = null;
        if (pending == null)
            return;

        // Errors passed to the first argument are logged with the label of the cleanup step that
        // raised them.
        RefineryRules.Recover(
            (step, ex) => BrateVoMod.Log.Warning("MarryJane-O-Nator naming cleanup " + step + ": " + ex.Message),
            ("callback", () => pending.Screen.onMixNamed -= pending.Callback),
            ("screen", () =>
            {
                if (pending.Screen.IsOpen)
                    pending.Screen.Close();
            }),
            ("panel", () =>
            {
                // Visibility is restored only while the panel is still open.
                if (pending.Panel != null && pending.Panel.IsOpen)
                    pending.Panel._container.gameObject.SetActive(pending.ContainerActive);
            }),
            ("input locks", () => pending.Runtime.FreezeNaming(false)));
    }

    sealed record Pending(
        MixingStationInterface Panel, ReGeneRuntime Runtime, StrainRecord Recipe, string Fingerprint,
        NewMixScreen Screen, bool ContainerActive, Il2CppSystem.Action<string> Callback);
}
