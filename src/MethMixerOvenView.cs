/*
 * While a lab-oven pour task uses an ingredient accepted as Crank-O-Nator input, the pourable's
 * own renderers are hidden and a flask view is drawn in their place. Each update moves the pour
 * point to the flask mouth and sets the fill from the liquid level. Only one view is held in
 * static state, built on the first matching Update. Clear restores the renderer flags and the pour
 * point's local position and disposes the stream and flask. A task whose setup threw is remembered
 * by pointer and skipped until Clear runs.
 */
using System;
using System.Linq;
using HarmonyLib;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.StationFramework;
using UnityEngine;
namespace BrateVo;

internal static class MethMixerOvenView
{
  private static View? _view;
  /// <summary>
  /// Pointer of the task whose view threw; IntPtr.Zero when there is none.
  /// </summary>
  private static IntPtr _failed;

  // A Crank-O-Nator flask poured into the lab oven shows its own glass and level instead of the native vessel.
  internal static void Update(StartLabOvenTask task)
  {
    if (task == null || _failed == task.Pointer)
      return;
    try
    {
      // A different task replaces the current view.
      if (_view != null && _view.Task.Pointer != task.Pointer)
        Clear();
      if (_view == null)
      {
        var id = task.ingredient?.Definition.ID;
        var pour = task.pourable;
        if (id == null || pour == null || pour.PourPoint == null ||
            !MethMixerItemRules.TryInput(StrainPersistence.Data.Strains, id, out _))
          return;
        // Enabled flags are recorded for inactive children too, so Clear restores each one
        // exactly. The flask bounds use only the renderers that were visible.
        var hidden = pour.GetComponentsInChildren<Renderer>(true).Select(r => new HiddenRenderer(r, r.enabled)).ToArray();
        var flask = new RefineryFlaskView(pour.transform,
          RefineryFlaskView.BoundsIn(pour.transform, hidden.Where(h => h.Enabled).Select(h => h.Renderer)));
        // Stored before the renderers are hidden, so that Clear in the catch can re-enable them.
        _view = new View(task, flask, hidden, pour, pour.PourPoint.localPosition);
        foreach (var renderer in hidden)
          renderer.Renderer.enabled = false;
        flask.Tint(pour.LiquidColor);
        _view.Stream = new NativePourStream(pour);
      }
      // Set again on every update so that the pour point follows the flask mouth.
      _view.Pour.PourPoint.position = _view.Flask.Mouth;
      _view.Flask.SetFill(_view.Pour.NormalizedLiquidLevel);
      _view.Stream?.Refresh();
    }
    catch (Exception e)
    {
      Clear();
      _failed = task.Pointer;
      BrateVoMod.Log.Warning("Crank-O-Nator oven flask: " + e.Message);
    }
  }

  internal static void Stop(StartLabOvenTask task)
  {
    // Also clears a remembered failure for this task.
    if (_view?.Task.Pointer == task.Pointer || _failed == task.Pointer)
      Clear();
  }

  internal static void Clear()
  {
    var view = _view;
    _view = null;
    // Any Clear also drops the failure marker, so a failed task can be tried again.
    _failed = IntPtr.Zero;
    if (view == null)
      return;
    view.Stream?.Dispose();
    foreach (var hidden in view.Hidden)
      if (hidden.Renderer != null) hidden.Renderer.enabled = hidden.Enabled;
    if (view.Pour != null && view.Pour.PourPoint != null)
      view.Pour.PourPoint.localPosition = view.PourPointPosition;
    view.Flask.Dispose();
  }

  private sealed record View(StartLabOvenTask Task, RefineryFlaskView Flask, HiddenRenderer[] Hidden,
    PourableModule Pour, Vector3 PourPointPosition)
  {
    internal NativePourStream? Stream { get; set; }
  }

  private sealed record HiddenRenderer(Renderer Renderer, bool Enabled);
}

/// <summary>
/// The prefix tears down the flask view before the game's StopTask runs.
/// </summary>
[HarmonyPatch(typeof(StartLabOvenTask), nameof(StartLabOvenTask.StopTask))]
internal static class MethMixerOvenViewStop
{
  [HarmonyPrefix]
  private static void Prefix(StartLabOvenTask __instance)
  {
    MethMixerOvenView.Stop(__instance);
  }
}
