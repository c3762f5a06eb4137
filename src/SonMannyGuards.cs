/*
 * Harmony patches that let SonMannySequence take over parts of the game while its sequence owns
 * them: combat, player movement, the phone, dialogue choices, interaction prompts and saving. Most
 * guards are prefixes that ask SonMannySequence whether the patched instance belongs to it; if it
 * does, they return false so Harmony skips the native method, and otherwise the native method runs
 * unchanged. Movement is handled in three steps: it is recorded when a dialogue starts, setter
 * writes pass through the sequence, and it is re-checked after state transitions and on each Move
 * call. Dialogue end releases controls only for a dialogue the sequence owned. Saving clears the
 * sequence first and refuses to continue while the phone handoff is still owned.
 */
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;

namespace BrateVo;

[HarmonyPatch(typeof(CombatBehaviour), "SetWeapon")]
internal static class SonMannyWeaponGuard
{
    /// <summary>
    /// While the sequence owns this combat behaviour, SetWeapon is skipped so the NPC's weapon
    /// cannot be swapped underneath it.
    /// </summary>
    private static bool Prefix(Il2CppObjectBase __instance) => !SonMannySequence.OwnsCombat(__instance);
}

/// <summary>
/// The RPC logic method is a separate method from SetWeapon, so it needs its own guard with the
/// same ownership test.
/// </summary>
[HarmonyPatch(typeof(CombatBehaviour), nameof(CombatBehaviour.RpcLogic___SetWeapon_3615296227))]
internal static class SonMannyWeaponRpcGuard
{
    private static bool Prefix(Il2CppObjectBase __instance) => !SonMannySequence.OwnsCombat(__instance);
}

[HarmonyPatch(typeof(CombatBehaviour), nameof(CombatBehaviour.StartCombat))]
internal static class SonMannyCombatStartGuard
{
    private static bool Prefix(Il2CppObjectBase __instance) => !SonMannySequence.OwnsCombat(__instance);
}

[HarmonyPatch(typeof(CombatBehaviour), nameof(CombatBehaviour.BehaviourUpdate))]
internal static class SonMannyCombatUpdateGuard
{
    private static bool Prefix(Il2CppObjectBase __instance) => !SonMannySequence.OwnsCombat(__instance);
}

[HarmonyPatch(typeof(CombatBehaviour), nameof(CombatBehaviour.Attack))]
internal static class SonMannyCombatAttackGuard
{
    private static bool Prefix(Il2CppObjectBase __instance) => !SonMannySequence.OwnsCombat(__instance);
}

[HarmonyPatch(typeof(CombatBehaviour), nameof(CombatBehaviour.RpcLogic___Attack_2166136261))]
internal static class SonMannyCombatAttackRpcGuard
{
    private static bool Prefix(Il2CppObjectBase __instance) => !SonMannySequence.OwnsCombat(__instance);
}

[HarmonyPatch(typeof(CombatBehaviour), nameof(CombatBehaviour.Shoot))]
internal static class SonMannyCombatShootGuard
{
    private static bool Prefix(Il2CppObjectBase __instance, ref bool __result)
    {
        // Shoot returns a bool, so skipping it requires setting __result; false tells callers that
        // no shot was taken.
        if (!SonMannySequence.OwnsCombat(__instance)) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(DialogueCanvas), nameof(DialogueCanvas.StartDialogue))]
internal static class SonMannyMovementCapture
{
    /// <summary>
    /// Running first means the movement snapshot is taken before any other StartDialogue prefix can
    /// change player state.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(DialogueCanvas __instance, DialogueHandler handler)
    {
        // Errors are reported and swallowed so a failed snapshot never stops the native dialogue
        // from opening.
        try
        {
            SonMannySequence.CapturePlayerMovement(__instance, handler);
        }
        catch (Exception error)
        {
            SonProgressionHooks.Report("Manny movement snapshot", error);
        }
    }
}

[HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.CanMove), MethodType.Setter)]
internal static class SonMannyMovementWriteGuard
{
    /// <summary>
    /// __0 is the value being assigned to CanMove, passed by ref so ObserveMovementWrite can change
    /// what is actually written.
    /// </summary>
    private static void Prefix(PlayerMovement __instance, ref bool __0)
    {
        SonMannySequence.ObserveMovementWrite(__instance, ref __0);
    }
}

[HarmonyPatch(typeof(Il2CppScheduleOne.State.StateProperties), nameof(Il2CppScheduleOne.State.StateProperties.Transition))]
internal static class SonMannyMovementStateGuard
{
    /// <summary>
    /// A finalizer runs after Transition whether or not it throws, so movement is re-checked after
    /// every state transition, with no specific PlayerMovement instance.
    /// </summary>
    private static void Finalizer() => SonMannySequence.GuardPlayerMovement(null);
}

[HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.Move))]
internal static class SonMannyMovementGuard
{
    private static void Prefix(PlayerMovement __instance) => SonMannySequence.GuardPlayerMovement(__instance);
}

[HarmonyPatch(typeof(Phone), nameof(Phone.SetIsOpen))]
internal static class SonMannyPhoneGuard
{
    /// <summary>
    /// Only opening is ever blocked; a call with o false, which closes the phone, always reaches
    /// the native method.
    /// </summary>
    private static bool Prefix(Phone __instance, bool o) => !o || !SonMannySequence.BlocksPhone(__instance);
}

[HarmonyPatch(typeof(DialogueHandler), nameof(DialogueHandler.ChoiceSelected))]
internal static class SonMannyChoiceIsolation
{
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(DialogueHandler __instance, int choiceIndex)
    {
        // When ConsumeChoice returns true the sequence has handled the choice and the native
        // handler is skipped; if it throws, true is returned so the native choice still goes
        // through.
        try { return !SonMannySequence.ConsumeChoice(__instance, choiceIndex); }
        catch (Exception error)
        {
            SonProgressionHooks.Report("Manny choice identity", error);
            return true;
        }
    }
}

[HarmonyPatch(typeof(InteractableObject), nameof(InteractableObject.ShowMessage))]
internal static class SonMannyPromptGuard
{
    private static bool Prefix(InteractableObject __instance) => !SonMannySequence.HidesPrompt(__instance);
}

[HarmonyPatch(typeof(InteractableObject), nameof(InteractableObject.StartInteract))]
internal static class SonMannyInteractionGuard
{
    /// <summary>
    /// This uses the same test as the prompt guard, so a prompt the sequence hides also cannot be
    /// used to start an interaction.
    /// </summary>
    private static bool Prefix(InteractableObject __instance) => !SonMannySequence.HidesPrompt(__instance);
}

[HarmonyPatch(typeof(DialogueHandler), nameof(DialogueHandler.EndDialogue))]
internal static class SonMannyDialogueRelease
{
    private static void Prefix(DialogueHandler __instance, out bool __state)
    {
        __state = false;
        // Ownership is decided before EndDialogue runs and passed to the finalizer through
        // __state; if the check throws, __state stays false and nothing is released.
        try { __state = SonMannySequence.OwnsDialogue(__instance); }
        catch (Exception error) { SonProgressionHooks.Report("dialogue ownership", error); }
    }

    private static void Finalizer(bool __state)
    {
        // Because this is a finalizer, controls are released even when the native EndDialogue
        // throws.
        if (__state) SonMannySequence.ReleaseDialogueControls();
    }
}

[HarmonyPatch(typeof(SonTransactions), nameof(SonTransactions.BeforeSave))]
internal static class SonMannyBeforeSave
{
    [HarmonyPriority(Priority.First)]
    private static void Prefix()
    {
        SonMannySequence.Clear();
        // Clear runs before this check, so the exception only fires if clearing left the phone
        // still owned; throwing here aborts BeforeSave and asks the player to retry.
        if (SonMannySequence.OwnsPhone) throw new InvalidOperationException(ModText.T("Manny's phone handoff is still restoring native state. Retry the save after cleanup."));
    }
}
