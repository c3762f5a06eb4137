/*
 * Runs the naming step for a Crank-O-Nator meth mixture. Begin commits the planned recipe at once
 * when a saved strain has the same key or the game already knows a product with those effects.
 * Otherwise it hides the mixing panel, hooks the game's new-mix screen and opens it, and the
 * hooked callback only stores a cleaned name. Tick, once that screen has closed, commits the
 * recipe under the stored name with the fingerprint taken in Begin. Clear undoes the hook, the
 * screen, the panel visibility and the naming freeze.
 */
using System;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Stations;
using Il2CppTMPro;
using UnityEngine;
namespace BrateVo;

internal static class MethMixerNaming
{
  /// <summary>
  /// Non-null only while a naming screen opened by Begin is outstanding; Active reports exactly
  /// this.
  /// </summary>
  private static Pending? _pending;
  /// <summary>
  /// Filled by the screen callback; stays null when the screen closes without a confirmed name, and
  /// then Tick commits nothing.
  /// </summary>
  private static string? _confirmed;

  internal static bool Active => _pending != null;

  internal static void Begin(MixingStationInterface panel, MethMixerRuntime runtime)
  {
    // Only one naming can run at a time, so a second Begin is ignored.
    if (_pending != null)
      return;
    var recipe = runtime.Plan();
    // Taken now so that the later commit in Tick uses the fingerprint from when naming began.
    var fp = runtime.Fingerprint(false);
    var existing = StrainPersistence.Data.Strains.FirstOrDefault(s => s.Key == recipe.Key);
    var meth = NetworkSingleton<ProductManager>.Instance.DefaultMeth;
    var effects = EffectRecipes.Evaluate(meth, recipe.Ingredients);
    var known = NetworkSingleton<ProductManager>.Instance.GetKnownProduct(meth.DrugType, effects);
    // A saved strain with the same key wins. Otherwise the known product's cleaned name is reused,
    // and no screen opens.
    if (existing != null || known != null)
    {
      runtime.Commit(existing ?? recipe with { Name = StrainRules.CleanName(known!.Name) }, fp);
      return;
    }
    var screen = NewMixScreen.Instance;
    if (screen == null || screen.IsOpen)
      throw new InvalidOperationException(ModText.T("Finish naming the current mixture first."));
    // Names that arrive after Clear has reset _pending are dropped.
    Il2CppSystem.Action<string> callback = new Action<string>(name =>
    {
      if (_pending != null)
        _confirmed = StrainRules.CleanName(name);
    });
    // Stored before any hook or hide step so that Clear in the catch can undo a partial setup;
    // also keeps the container's active state so it can be restored.
    _pending = new Pending(panel, runtime, recipe, fp, screen, panel._container.gameObject.activeSelf, callback);
    try
    {
      runtime.FreezeNaming(true);
      screen.onMixNamed += callback;
      panel._container.gameObject.SetActive(false);
      screen.Open(effects, meth.DrugType, ProductManager.CalculateProductValue(meth.BasePrice, effects));
      if (!screen.IsOpen)
        throw new InvalidOperationException(ModText.T("The mixture naming screen did not open."));
      // The progression step is reported only after the screen is confirmed open.
      SonProgressionHooks.Safe(() =>
        SonProgression.NotifyStep("meth.queue.finished", StrainKind.Meth));
    }
    catch
    {
      Clear();
      throw;
    }
  }

  internal static void Tick()
  {
    var pending = _pending;
    if (pending == null)
      return;
    // Saving, a closed panel or a missing station ends naming without a commit.
    if (ReGeneRuntime.Saving || pending.Panel == null || !pending.Panel.IsOpen || pending.Runtime.Station == null)
    {
      Clear();
      return;
    }
    if (pending.Screen.IsOpen)
      return;
    // Read before Clear, because Clear nulls _confirmed.
    var confirmed = _confirmed;
    Clear();
    if (confirmed == null)
      return;
    try
    {
      pending.Runtime.Commit(pending.Recipe with { Name = confirmed }, pending.Fingerprint);
    }
    catch (Exception ex)
    {
      // A failed commit is shown on the panel and logged rather than thrown out of Tick.
      pending.Panel.InstructionLabel.text = ex.Message;
      BrateVoMod.Log.Warning("Crank-O-Nator naming: " + ex.Message);
    }
  }

  internal static void Clear()
  {
    var pending = _pending;
    _pending = null;
    _confirmed = null;
    if (pending == null)
      return;
    // Each labelled cleanup step goes through RefineryRules.Recover with a logger for failures.
    RefineryRules.Recover((step, ex) => BrateVoMod.Log.Warning("Crank-O-Nator naming cleanup " + step + ": " + ex.Message),
      ("callback", () => pending.Screen.onMixNamed -= pending.Callback),
      ("screen", () =>
      {
        if (pending.Screen.IsOpen)
          pending.Screen.Close();
      }),
      ("panel", () =>
      {
        // The container's earlier visibility is restored only while the panel is still open.
        if (pending.Panel != null && pending.Panel.IsOpen)
          pending.Panel._container.gameObject.SetActive(pending.ContainerActive);
      }),
      ("locks", () => pending.Runtime.FreezeNaming(false)));
  }

  private sealed record Pending(MixingStationInterface Panel, MethMixerRuntime Runtime,
    StrainRecord Recipe, string Fingerprint, NewMixScreen Screen, bool ContainerActive, Il2CppSystem.Action<string> Callback);
}
