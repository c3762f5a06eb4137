/*
 * Harmony postfix that passes every StartLabOvenTask to MethMixerOvenView.Update after the game's
 * own Update has run.
 */
using HarmonyLib;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.StationFramework;
using UnityEngine;
namespace BrateVo;

[HarmonyPatch(typeof(StartLabOvenTask), nameof(StartLabOvenTask.Update))]
internal static class MethMixerOvenViewUpdate
{
  [HarmonyPostfix]
  private static void Postfix(StartLabOvenTask __instance)
  {
    MethMixerOvenView.Update(__instance);
  }
}
