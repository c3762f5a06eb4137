/*
 * Hooks console command submission ahead of default-priority patches, so "help son" input, valid
 * or not, goes to SonConsoleItems.Help.
 */
using HarmonyLib;

namespace BrateVo;

[HarmonyPatch(typeof(Il2CppScheduleOne.Console), nameof(Il2CppScheduleOne.Console.SubmitCommand),
	new System.Type[] { typeof(Il2CppSystem.Collections.Generic.List<string>) })]
internal static class SonOnatorHelpPatch
{
	[HarmonyPrefix]
	[HarmonyPriority(800)]
	private static bool Prefix(Il2CppSystem.Collections.Generic.List<string> __0)
	{
		if (__0 == null) return true;
		var mode = SonConsoleRules.HelpMode(__0.ToArray());
		if (mode == 0) return true;
		SonConsoleItems.Help(mode);
		// False skips the game's own command handling.
		return false;
	}
}
