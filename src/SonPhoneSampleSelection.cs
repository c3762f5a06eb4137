/*
 * Routes a chosen sample reference to the queue callback when Shift quick-add is requested, or to
 * the select callback otherwise.
 */
using Il2CppScheduleOne.UI.Items;

namespace BrateVo;

internal static class SonPhoneSampleSelection
{
    /// <summary>
    /// Both shift keys are recognized so there is no side preference.
    /// </summary>
    internal static bool QuickAdd(bool leftShift, bool rightShift) => leftShift || rightShift;

    internal static void Apply(
        SonPhoneInventory.Reference reference, bool quickAdd,
        Action<SonPhoneInventory.Reference> select,
        Action<SonPhoneInventory.Reference> queue)
    {
        if (quickAdd)
        {
            // Quick-add with no queue callback throws rather than falling back to select, so the
            // caller surfaces this message to the player.
            if (queue is null) throw new InvalidOperationException(ModText.T(
                "Sample quick-add is unavailable. Select the sample without Shift."));
            queue(reference);
            return;
        }
        select(reference);
    }
}
