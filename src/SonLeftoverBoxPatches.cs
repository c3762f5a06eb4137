/*
 * Hooks the game's item UI and item slots so that slots claimed by the SON leftover box are locked
 * against change except while SonTransactions.WritingSlots is set. Drag endings and each UI frame
 * are first routed through SonLeftoverBoxTransfers. A Harmony prefix that returns false skips the
 * game's own method. Also adds a loading-screen hint once, and a logger that forwards to supplied
 * delegates and shows diagnostics only when its verbose check passes.
 */
using System;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using MelonLoader;
using UnityEngine;

namespace BrateVo;

/// <summary>
/// Item drags and cash drags both end in the same handler. First priority puts it ahead of
/// lower-priority prefixes, so its false result can stop the game's method before they run.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(ItemUIManager), nameof(ItemUIManager.EndDrag))]
internal static class SonLeftoverBoxEndDragPatch {
	[HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
	private static bool Prefix(ItemUIManager __instance) {
		return SonLeftoverBoxTransfers.EndDrag(__instance);
	}
}

[HarmonyLib.HarmonyPatch(typeof(ItemUIManager), nameof(ItemUIManager.EndCashDrag))]
internal static class SonLeftoverBoxEndCashDragPatch {
	[HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
	private static bool Prefix(ItemUIManager __instance) {
		return SonLeftoverBoxTransfers.EndDrag(__instance);
	}
}

[HarmonyLib.HarmonyPatch]
internal static class SonLeftoverBoxDragPatch {
	/// <summary>
	/// One prefix covers both Update and LateUpdate, so DragFrame decides on every frame whether
	/// the game's own update runs.
	/// </summary>
	private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() {
		yield return HarmonyLib.AccessTools.Method(typeof(ItemUIManager), nameof(ItemUIManager.Update));
		yield return HarmonyLib.AccessTools.Method(typeof(ItemUIManager), nameof(ItemUIManager.LateUpdate));
	}

	[HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
	private static bool Prefix(ItemUIManager __instance) {
		return SonLeftoverBoxTransfers.DragFrame(__instance);
	}
}

/// <summary>Shows the lock for owned slots.</summary>
[HarmonyLib.HarmonyPatch(typeof(Il2CppScheduleOne.UI.ItemSlotUI), nameof(Il2CppScheduleOne.UI.ItemSlotUI.UpdateUI))]
internal static class SonLeftoverBoxSlotDisplayPatch {
	[HarmonyLib.HarmonyPostfix]
	private static void Postfix(Il2CppScheduleOne.UI.ItemSlotUI __instance) {
		var slot = __instance.assignedSlot;
		// Only owned slots are changed. The lock shows if either lock flag is set, replacing
		// whatever UpdateUI chose.
		if (slot != null && SonLeftoverBoxMenu.Owns(slot))
			__instance.SetLockVisible(slot.IsLocked || slot.IsRemovalLocked);
	}
}

/// <summary>Rejects every item for owned slots unless SON is writing them.</summary>
[HarmonyLib.HarmonyPatch(typeof(ItemSlot), nameof(ItemSlot.DoesItemMatchHardFilters))]
internal static class SonLeftoverBoxFilterPatch {
	[HarmonyLib.HarmonyPrefix]
	private static bool Prefix(ItemSlot __instance, ref bool __result) {
		// For slots that are not owned, or while SON is writing, the game's own filter decides.
		if (!SonLeftoverBoxMenu.Owns(__instance) || SonTransactions.WritingSlots)
			return true;
		// Setting the result to false and skipping the original makes every item fail the hard
		// filter for owned slots.
		__result = false;
		return false;
	}
}

/// <summary>Blocks slot edits on owned slots unless SON is writing them.</summary>
[HarmonyLib.HarmonyPatch]
internal static class SonLeftoverBoxSlotGuardPatch {
	private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() {
		// Methods are looked up by name on ItemSlot, one patch target per name.
		return new[] { "SetStoredItem", "InsertItem", "AddItem", "ClearStoredInstance", "SetQuantity", "ChangeQuantity", "ClearItemInstanceRequested" }
			.Select(name => HarmonyLib.AccessTools.Method(typeof(ItemSlot), name));
	}

	[HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
	private static bool Prefix(ItemSlot __instance) {
		// Returning false drops the edit, so an owned slot keeps its contents. The write flag lets
		// SON's own edits through.
		return SonTransactions.WritingSlots || !SonLeftoverBoxMenu.Owns(__instance);
	}
}

internal static class SonLoadingHint {
	internal const string Text = "Type help son for SON commands.";
	private static bool _warned;

	/// <summary>
	/// The hint goes into both the database strings and the screen's loadingMessages array. A
	/// missing LoadingScreen means nothing is done.
	/// </summary>
	internal static void Ensure() {
		try {
			LoadingScreen screen = Singleton<LoadingScreen>.Instance;
			if (screen == null)
				return;
			if (screen.LoadingMessagesDatabase != null)
				screen.LoadingMessagesDatabase.Strings = Append(screen.LoadingMessagesDatabase.Strings);
			screen.loadingMessages = Append(screen.loadingMessages);
		} catch (Exception exception) {
			// Only the first failure is logged, so a repeated failure does not warn on every call.
			if (_warned)
				return;
			_warned = true;
			BrateVoMod.Log.Warning("SON loading hint could not be added: " + exception.Message);
		}
	}

	private static Il2CppStringArray Append(Il2CppStringArray messages) {
		// A null array is returned as is. If the hint is already present, the array is also
		// unchanged, so calling Ensure again never adds it twice.
		if (messages == null || messages.Any(message => ModText.Is(message, Text)))
			return messages;
		// Builds a new array with the translated hint at the end instead of editing the old one.
		return new Il2CppStringArray(messages.Append(ModText.T(Text)).ToArray());
	}
}

internal sealed class SonLog {
	private readonly Action<string> _message;
	private readonly Action<string> _warning;
	private readonly Action<string> _error;
	private readonly Func<bool> _verbose;

	internal SonLog(Action<string> message, Action<string> warning, Action<string> error, Func<bool> verbose) {
		_message = message;
		_warning = warning;
		_error = error;
		_verbose = verbose;
	}
	/// <summary>
	/// Msg prints only when verbose. Info, Warning and Error always forward.
	/// </summary>
	internal void Msg(string message) { if (_verbose()) _message(message); }
	internal void Info(string message) => _message(message);
	internal void Warning(string message) => _warning(message);
	internal void Error(string message) => _error(message);
	/// <summary>
	/// Taking a Func means the string is only built when verbose is on, so formatting costs nothing
	/// otherwise.
	/// </summary>
	private void Diagnostic(Func<string> message) { if (_verbose()) _message(message()); }

	internal void Timing(FrameTiming.Report report) {
		// Invariant formatting keeps the decimal separator fixed whatever the system culture is.
		Diagnostic(() => System.FormattableString.Invariant($"SON update timing: {report.SlowUpdates} updates >={FrameTiming.SlowWorkMilliseconds:F0} ms, {report.LongFrameIntervals} foreground frame intervals >={FrameTiming.SlowFrameMilliseconds:F0} ms; SON update peak {report.PeakWorkMilliseconds:F1} ms, interval peak {report.PeakFrameMilliseconds:F1} ms; slowest measured section {report.PeakSection} {report.PeakSectionMilliseconds:F1} ms; managed GC collection events near slow samples {report.ManagedCollections}. Frame interval includes native game/other mods/rendering; it does not identify their cause."));
	}

	internal void Maintenance(MaintenanceScheduler.Report report) {
		// A failure warning appears even when verbose is off. The run statistics show only in
		// verbose mode.
		if (report.LastFailure != null)
			Warning("Background setup could not finish. SON will retry. " + report.LastFailure.Message);
		Diagnostic(() => System.FormattableString.Invariant($"Maintenance '{report.Name}': {report.LastMilliseconds:F1} ms last, {report.PeakMilliseconds:F1} ms peak over {report.Runs} runs; {report.SlowRuns} slow (>={MaintenanceScheduler.SlowJobMilliseconds:F0} ms), {report.Failures} failed.") + (report.LastFailure == null ? "" : " Last failure: " + report.LastFailure));
	}
}
