/*
 * Enforces two station rules for employees: player-only stations can't go to any employee, and
 * chemist-only stations go only to chemists. EmployeeAssignmentPolicy decides by item definition
 * ID, and EmployeeAssignment applies that to configuration fields matched by native pointer.
 * Harmony prefixes enforce it at each entry point: the picker's validity check, each
 * configuration's IsStationValid, AddItem, SetList, the assignment-changed handlers and the NPC
 * requirement check. Repair prunes such stations from a chemist that was loaded with them.
 */
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI.Management;
using HarmonyLib;

namespace BrateVo;
using Il2CppSystem.Collections.Generic;

static class EmployeeAssignment
{
    /// <summary>
    /// A null item is never player-only.
    /// </summary>
    internal static bool IsPlayerOnly(BuildableItem item)
    {
        return item != null && EmployeeAssignmentPolicy.IsPlayerOnly(item.ItemInstance?.Definition?.ID);
    }

    internal static bool IsChemistOnly(BuildableItem item)
    {
        return item != null && EmployeeAssignmentPolicy.IsChemistOnly(item.ItemInstance?.Definition?.ID);
    }

    /// <summary>
    /// Player-only items are blocked for every field; chemist-only items are blocked unless the
    /// field belongs to a ChemistConfiguration.
    /// </summary>
    internal static bool Blocked(BuildableItem item, ObjectListField field)
    {
        return IsPlayerOnly(item) || (IsChemistOnly(item) && field.ParentConfig?.TryCast<ChemistConfiguration>() == null);
    }

    /// <summary>
    /// True only for a chemist's or packager's Stations list or a botanist's Assigns list. The ??
    /// chain takes the first configuration cast that yields a list, and its pointer must equal the
    /// field's.
    /// </summary>
    internal static bool IsEmployeeStationList(ObjectListField field)
    {
        var parent = field.ParentConfig;
        var list = parent?.TryCast<ChemistConfiguration>()?.Stations ??
            parent?.TryCast<PackagerConfiguration>()?.Stations ?? parent?.TryCast<BotanistConfiguration>()?.Assigns;
        return list != null && list.Pointer == field.Pointer;
    }

    /// <summary>
    /// True for a mixing station's AssignedChemist field when that station is player-only.
    /// </summary>
    internal static bool IsPlayerOnlyAssignment(NPCField field)
    {
        var parent = field.ParentConfig?.TryCast<MixingStationConfiguration>();
        return parent?.AssignedChemist != null && parent.AssignedChemist.Pointer == field.Pointer && IsPlayerOnly(parent.station);
    }

    /// <summary>
    /// Same as above, but for a chemist-only station.
    /// </summary>
    internal static bool IsChemistOnlyAssignment(NPCField field)
    {
        var parent = field.ParentConfig?.TryCast<MixingStationConfiguration>();
        return parent?.AssignedChemist != null && parent.AssignedChemist.Pointer == field.Pointer && IsChemistOnly(parent.station);
    }

    /// <summary>
    /// Returns the same list instance when nothing is dropped, so callers can detect a change by
    /// reference. The copy is made only at the first dropped item, after the earlier items are
    /// copied into it. E.g. [a, P, b] with P player-only gives a new list [a, b]. With
    /// allowChemistStation false, chemist-only items are dropped too.
    /// </summary>
    internal static List<BuildableItem> WithoutPlayerOnly(List<BuildableItem> source, bool allowChemistStation = true)
    {
        List<BuildableItem> filtered = null;
        for (var index = 0; index < source.Count; index++)
        {
            var item = source[index];
            if (IsPlayerOnly(item) || (!allowChemistStation && IsChemistOnly(item)))
            {
                if (filtered == null)
                {
                    filtered = new List<BuildableItem>();
                    for (var copied = 0; copied < index; copied++) filtered.Add(source[copied]);
                }
                continue;
            }
            if (filtered != null)
                filtered.Add(item);
        }
        return filtered ?? source;
    }

    // A chemist saved with a player-only station drops it before working.
    internal static void Repair(Chemist chemist)
    {
        var stations = chemist?.configuration?.Stations;
        if (stations?.SelectedObjects == null)
            return;
        // The same list coming back means nothing was dropped, so nothing needs repair.
        var kept = WithoutPlayerOnly(stations.SelectedObjects, true);
        if (kept == stations.SelectedObjects)
            return;
        // Each mixing station in the old list goes to Detach, which clears the station's chemist
        // slot only when the station is player-only and held by this chemist.
        for (var index = 0; index < stations.SelectedObjects.Count; index++)
        {
            var station = stations.SelectedObjects[index]?.TryCast<MixingStation>();
            if (station != null)
                Detach(station, chemist);
        }
        // Replaces the old list; the SetList prefix filters it again and leaves it unchanged.
        stations.SetList(kept, true);
    }

    static void Detach(MixingStation station, Chemist employee)
    {
        if (!IsPlayerOnly(station))
            return;
        var assignedChemist = station.stationConfiguration?.AssignedChemist;
        if (assignedChemist?.SelectedNPC != null && assignedChemist.SelectedNPC.Pointer == employee.Pointer)
            assignedChemist.SetNPC(null, true);
    }
}

[HarmonyPatch(typeof(ObjectListFieldUI), nameof(ObjectListFieldUI.ObjectValid))]
static class EmployeeAssignmentSelection
{
    [HarmonyPrefix]
    internal static bool Prefix(ObjectListFieldUI __instance, BuildableItem obj, ref string reason, ref bool __result)
    {
        if (__instance.Fields == null)
            return true;
        for (var index = 0; index < __instance.Fields.Count; index++)
        {
            var field = __instance.Fields[index];
            if (field == null || !EmployeeAssignment.IsEmployeeStationList(field))
                continue;
            if (!EmployeeAssignment.Blocked(obj, field))
                continue;
            reason = EmployeeAssignment.IsChemistOnly(obj) ? BrateVo.ModText.T("Only a chemist can work this station.") :
                BrateVo.ModText.T("This station requires a player.");
            __result = false;
            return false;
        }
        return true;
    }
}

[HarmonyPatch(typeof(ChemistConfiguration), nameof(ChemistConfiguration.IsStationValid))]
static class EmployeeAssignmentChemistEligibility
{
    [HarmonyPrefix]
    internal static bool Prefix(BuildableItem obj, ref string reason, ref bool __result)
    {
        if (!EmployeeAssignment.IsPlayerOnly(obj)) return true;
        reason = BrateVo.ModText.T("This station requires a player.");
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(PackagerConfiguration), nameof(PackagerConfiguration.IsStationValid))]
static class EmployeeAssignmentPackagerEligibility
{
    [HarmonyPrefix]
    internal static bool Prefix(BuildableItem obj, ref string reason, ref bool __result)
    {
        // Chemist-only stations are rejected here, and every other station goes to the chemist
        // prefix, which rejects player-only ones.
        if (!EmployeeAssignment.IsChemistOnly(obj)) return EmployeeAssignmentChemistEligibility.Prefix(obj, ref reason, ref __result);
        reason = BrateVo.ModText.T("Only a chemist can work this station.");
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(BotanistConfiguration), nameof(BotanistConfiguration.IsStationValid))]
static class EmployeeAssignmentBotanistEligibility
{
    [HarmonyPrefix]
    internal static bool Prefix(BuildableItem obj, ref string reason, ref bool __result)
        => EmployeeAssignmentPackagerEligibility.Prefix(obj, ref reason, ref __result);
}

[HarmonyPatch(typeof(ObjectListField), nameof(ObjectListField.AddItem))]
static class EmployeeAssignmentAddItem
{
    [HarmonyPrefix]
    internal static bool Prefix(ObjectListField __instance, BuildableItem item)
        => !EmployeeAssignment.IsEmployeeStationList(__instance) || !EmployeeAssignment.Blocked(item, __instance);
}

[HarmonyPatch(typeof(ObjectListField), nameof(ObjectListField.SetList))]
static class EmployeeAssignmentSetList
{
    [HarmonyPrefix]
    internal static void Prefix(ObjectListField __instance, ref List<BuildableItem> list)
    {
        // Swaps in the filtered list before the game stores it; only chemist configurations keep
        // chemist-only stations.
        if (list != null && EmployeeAssignment.IsEmployeeStationList(__instance))
            list = EmployeeAssignment.WithoutPlayerOnly(
                list, __instance.ParentConfig?.TryCast<ChemistConfiguration>() != null);
    }
}

[HarmonyPatch(typeof(ChemistConfiguration), nameof(ChemistConfiguration.AssignedStationsChanged))]
static class EmployeeAssignmentChemistChanged
{
    [HarmonyPrefix]
    internal static void Prefix(ref List<BuildableItem> objects)
    {
        // Chemists keep chemist-only stations; the packager and botanist handlers drop them as
        // well.
        if (objects != null) objects = EmployeeAssignment.WithoutPlayerOnly(objects, true);
    }
}

[HarmonyPatch(typeof(PackagerConfiguration), nameof(PackagerConfiguration.AssignedStationsChanged))]
static class EmployeeAssignmentPackagerChanged
{
    [HarmonyPrefix]
    internal static void Prefix(ref List<BuildableItem> objects)
    {
        if (objects != null) objects = EmployeeAssignment.WithoutPlayerOnly(objects, false);
    }
}

[HarmonyPatch(typeof(BotanistConfiguration), nameof(BotanistConfiguration.AssignsChanged))]
static class EmployeeAssignmentBotanistChanged
{
    [HarmonyPrefix]
    internal static void Prefix(ref List<BuildableItem> objects)
        => EmployeeAssignmentPackagerChanged.Prefix(ref objects);
}

[HarmonyPatch(typeof(NPCField), nameof(NPCField.DoesNPCMatchRequirement))]
static class EmployeeAssignmentNpcEligibility
{
    [HarmonyPrefix]
    internal static bool Prefix(NPCField __instance, Il2CppScheduleOne.NPCs.NPC npc, ref bool __result)
    {
        // Reports no match and skips the game's check when the field is a player-only station's
        // chemist slot, or a chemist-only station's slot with an NPC that isn't a Chemist;
        // otherwise the game decides.
        if (!(
            EmployeeAssignment.IsPlayerOnlyAssignment(__instance) ||
            (EmployeeAssignment.IsChemistOnlyAssignment(__instance) && npc?.TryCast<Chemist>() == null)))
            return true;
        __result = false;
        return false;
    }
}
