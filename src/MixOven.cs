using System;
using HarmonyLib;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.StationFramework;
using UnityEngine;
namespace BrateVo;

internal static class MethMixerOvenView
{
  private static View? _view;
  private static IntPtr _failed;

  internal static void Stop(StartLabOvenTask task)
  {
    if (_view?.Task.Pointer == task.Pointer || _failed == task.Pointer)
      Clear();
  }

  internal static void Clear()
  {
    var view = _view;
    _view = null;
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

[HarmonyPatch(typeof(StartLabOvenTask), nameof(StartLabOvenTask.StopTask))]
internal static class MethMixerOvenViewStop
{
  [HarmonyPrefix]
  private static void Prefix(StartLabOvenTask __instance)
  {
    MethMixerOvenView.Stop(__instance);
  }
}
