using System.Linq;
using HarmonyLib;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;

namespace BrateVo;

/// <summary>
/// Replaces the base's hard-filter check for slots of OUR stations. The output
/// slot of a registered station never accepts items; slots that belong to no
/// registered station keep the stock behaviour.
/// </summary>
[HarmonyPatch(typeof(ItemSlot), nameof(ItemSlot.DoesItemMatchHardFilters))]
internal static class ReGeneSlotFilterPatch
{
    [HarmonyPrefix]
    private static bool Prefix(ItemSlot __instance, ItemInstance item, ref bool __result)
    {
        var st = (__instance.SlotOwner)?.TryCast<MixingStation>();
        // Compare native pointers rather than wrapper references, since two managed wrappers can
        // stand for one slot.
        if (ReGeneRegistration.IsStation(st) && st.OutputSlot.Pointer == __instance.Pointer)
        {
            __result = false;
            // Returning false skips the original method, so __result is the final answer.
            return false;
        }
        // Slots outside any registered station run the stock check unchanged.
        if (!ReGeneRuntime.FindSlot(__instance, out var m, out int i)) return true;
        // Refuse while saving or faulted, then the station's rule plus the stock hard filters.
        __result = !ReGeneRuntime.Saving && !ReGeneRuntime.Faulted
            && m.AcceptsInput(i, item)
            && __instance.HardFilters.ToArray().All(f => f.DoesItemMatchFilter(item));
        return false;
    }
}
