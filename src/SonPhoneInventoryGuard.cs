/*
 * Gates the item UI manager: true when no SON inventory is active, false when the app intercepts
 * the action, and false after reporting and cancelling the drag on any exception.
 */
using HarmonyLib;
using Il2CppScheduleOne.UI.Items;

namespace BrateVo;

internal static class SonPhoneInventoryGuard
{
    internal static bool Allow(ItemUIManager manager)
    {
        var app = SonPhoneInventory.Active;
        if (app is null) return true;
        try { return !app.Intercept(manager); }
        catch (Exception ex)
        {
            SonPhoneAppRuntime.Report(ModText.T("Sample selection failed: ") + ex.Message);
            try { app.CancelDrag(); } catch { }
            return false;
        }
    }
}
