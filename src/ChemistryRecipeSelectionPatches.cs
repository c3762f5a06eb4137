/*
 * Keeps each chemistry station's recipe selection in step just before the game reads it: the
 * chemist's work-selection patch syncs every station in that chemist's configuration, and the
 * cook-start patch syncs the behaviour's target station before the start check runs; a chemist
 * with no configuration or station list is skipped.
 */
using HarmonyLib;
using Il2CppScheduleOne.Employees;

namespace BrateVo
{
    [HarmonyPatch(typeof(Chemist), nameof(Chemist.GetChemistryStationsReadyToStart))]
    static class ChemistryRecipeWorkSelectionPatch
    {
        [HarmonyPrefix]
        static void Prefix(Chemist __instance)
        {
            var stations = __instance.configuration?.ChemStations;
            if (stations is null) return;
            foreach (var station in stations) ChemistryRecipeSelection.Sync(station);
        }
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.NPCs.Behaviour.StartChemistryStationBehaviour),
        nameof(Il2CppScheduleOne.NPCs.Behaviour.StartChemistryStationBehaviour.CanCookStart))]
    static class ChemistryRecipeCookSelectionPatch
    {
        [HarmonyPrefix]
        static void Prefix(Il2CppScheduleOne.NPCs.Behaviour.StartChemistryStationBehaviour __instance)
        {
            ChemistryRecipeSelection.Sync(__instance.targetStation);
        }
    }
}
