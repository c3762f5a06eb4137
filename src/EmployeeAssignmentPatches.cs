/*
 * Harmony patches that keep employees off stations the assignment rules reserve. Assigning an NPC
 * to a reserved field becomes assigning null. Each chemist behaviour update first runs
 * EmployeeAssignment.Repair. Chemists cannot start, or pass the cook-start check, at a player-only
 * mixing station.
 */
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.StationFramework;
using UnityEngine;
using BrateVo;

namespace BrateVo
{
[HarmonyPatch(typeof(NPCField),"SetNPC")]
internal static class EmployeeAssignmentSetNpc
{
	[HarmonyPrefix]
	internal static void Prefix(NPCField __instance,ref NPC npc)
	{
		// Rewriting the ref argument to null makes the original SetNPC run as a clear. A
		// player-only field therefore never takes an NPC, and a chemist-only field refuses any NPC
		// that isn't a Chemist.
		if(npc!=null&&(EmployeeAssignment.IsPlayerOnlyAssignment(__instance)
			||(EmployeeAssignment.IsChemistOnlyAssignment(__instance)&&npc.TryCast<Chemist>()==null)))npc=null;
	}
}
[HarmonyPatch(typeof(Chemist),"UpdateBehaviour")]
internal static class EmployeeAssignmentRepair
{
	[HarmonyPrefix]
	internal static void Prefix(Chemist __instance){EmployeeAssignment.Repair(__instance);}
}
[HarmonyPatch(typeof(Chemist),"StartMixingStation")]
internal static class EmployeeAssignmentStartMixing
{
	/// <summary>
	/// Returning false skips the original, so the chemist never begins work at a player-only
	/// station.
	/// </summary>
	[HarmonyPrefix]internal static bool Prefix(MixingStation station)=>!EmployeeAssignment.IsPlayerOnly(station);
}
[HarmonyPatch(typeof(StartMixingStationBehaviour),"CanCookStart")]
internal static class EmployeeAssignmentCanCook
{
	[HarmonyPrefix]
	internal static bool Prefix(StartMixingStationBehaviour __instance,ref bool __result)
	{
		// Filter stations are decided entirely by NativeFiltration and skip the original, so the
		// player-only rule below is never consulted for them.
		if(NativeFiltration.IsFilter(__instance.targetStation)){__result=NativeFiltration.CanStartEmployee(__instance.targetStation,__instance.chemist);return false;}
		if(!EmployeeAssignment.IsPlayerOnly(__instance.targetStation))return true;
		__result=false;return false;
	}
}
}
