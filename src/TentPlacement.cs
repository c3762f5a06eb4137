/*
 * Harmony postfix on grid ghost creation that, for both breeding tent IDs, adds the native grow
 * tent's direction arrow to the placement ghost and hides any right-preview arrow. Priority.Last
 * makes it run after other postfixes on the same method.
 */
using Il2CppInterop.Runtime.InteropTypes;
using HarmonyLib;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace BrateVo
{
    [HarmonyPatch(typeof(Il2CppScheduleOne.Building.BuildStart_Grid), nameof(Il2CppScheduleOne.Building.BuildStart_Grid.CreateGhostModel))]
    internal static class TentPlacement
    {
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Postfix(Il2CppScheduleOne.ItemFramework.BuildableItemDefinition itemDefinition,
            Il2CppScheduleOne.EntityFramework.GridItem __result)
        {
            string? id = itemDefinition?.ID;
            // Since && binds tighter than ||, this returns for any other item ID or when no ghost
            // was created.
            if (id != "bratevo.breedingtent" && id != "bratevo.breedingtent.right"
                || __result == null)
            {
                return;
            }
            Transform ghost = __result.transform;
            // Only the base tent's arrow is shifted right, by a quarter of the single width; the
            // right variant uses the native position.
            float offset = itemDefinition!.ID == "bratevo.breedingtent"
                ? TentRegistration.SingleWidth * 0.25f : 0f;
            var tent = GeneticsItems.Get("growtent").Cast<BuildableItemDefinition>();
            // Throws if the grow tent's built model has no child named Arrow.
            Transform native = tent.BuiltItem.transform.Find("Arrow")
                ?? throw new InvalidOperationException(ModText.T("The native grow tent direction arrow is unavailable."));
            GeneticsStations.ConfigurePlacementArrow(
                ghost, native.localPosition + Vector3.right * offset, false, true);
            Transform? arrow = ghost.Find("BrateVo_RightPreview/Arrow");
            if (arrow != null)
            {
                arrow.gameObject.SetActive(false);
            }
        }
    }
}
