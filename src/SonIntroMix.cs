/*
 * Decides when Manny Oakfield texts the player an invitation, and measures how many mixing steps
 * separate a product from a known starting product. The flags read the save and game state. Invite
 * checks them, makes sure the NPC has a message conversation, sends the text once, and only saves
 * the invitation after the text shows up in the history. Depth flattens the product manager's
 * recipes into input and product pairs for SonIntroMixRules.Depth.
 */
using System.Linq;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.StationFramework;
using S1API.Entities;
using S1API.Entities.NPCs;
using S1API.Leveling;
using Rank = S1API.Leveling.Rank;
using UnityEngine;

namespace BrateVo;

static class SonIntroMix
{
    /// <summary>
    /// True when any purchased item ID is one of the two mixing station IDs.
    /// </summary>
    internal static bool Purchased =>
        SonService.Save.PurchasedItems.Any(SonIntroMixRules.Mixer);

    internal static bool Mixed =>
        SonService.Save.Tutorials.ContainsKey(SonIntroMixRules.MixCompleted);

    internal static bool Warehouse =>
        NetworkSingleton<DarkMarket>.Instance?.Unlocked == true;

    internal static bool Ranked => LevelManager.Exists &&
                                   LevelManager.CurrentRank >= new FullRank(Rank.Bagman, 1);

    internal static void Invite() => Invite(false);

    internal static void Invite(bool developer)
    {
        if (!SonProgression.Active || SonTransactions.Saving || Time.timeScale <= 0)
            return;
        SonUnlockProgress unlock = SonService.Save.Unlock;
        if (unlock.Invited || unlock.PhoneInstalled || unlock.Registered || !Warehouse)
            return;
        // A developer request is stored as a tutorial entry. It then still bypasses the readiness
        // check on later calls, until the invitation is saved.
        if (developer && SonService.Save.Tutorials.TryAdd("son.intro.developer", 1))
            SonService.NotifyChanged();
        if (!SonService.Save.Tutorials.ContainsKey("son.intro.developer") &&
            !SonIntroMixRules.Ready(Ranked, Mixed, Warehouse))
            return;
        NPC manny = NPC.Get<MannyOakfield>();
        if (manny == null)
            return;
        Il2CppScheduleOne.NPCs.NPC native = manny.gameObject.GetComponent<Il2CppScheduleOne.NPCs.NPC>();
        if (native == null)
            return;
        if (native.MSGConversation == null)
            native.CreateAndAssignDefaultMessageConversation();
        if (native.MSGConversation == null)
            return;
        const string message = "Heard you’ve been making a name for yourself.\n\n" +
                               "There’s a private network some of the better growers, cooks, and suppliers around here use. They’ve got access to equipment and ingredients most people around here don’t even know exist.\n\n" +
                               "Come by the warehouse when you get a chance. Bring your phone.";
        // The text is sent only if no history entry matches it, so a repeated call does not text
        // twice.
        if (!native.MSGConversation._messageHistory?.ToArray().Any(m => ModText.Is(m?.text, message)) ?? true)
            manny.SendTextMessage(ModText.T(message));
        // Checks the history again after sending. If the text is not there, nothing is saved and a
        // later call tries again.
        if (!native.MSGConversation._messageHistory?.ToArray().Any(m => ModText.Is(m?.text, message)) ?? true)
            return;
        // Writes back a copy of the unlock record with the invitation and the game minute it
        // qualified, then drops the developer entry.
        SonService.Save.Unlock = unlock with { QualifiedAtMinute = SonService.GameMinute, Invited = true };
        SonService.Save.Tutorials.Remove("son.intro.developer");
        SonService.NotifyChanged();
    }

    internal static int Depth(string id)
    {
        ProductManager manager = NetworkSingleton<ProductManager>.Instance;
        // Returns -1 when the manager or its lists are missing, the same value as an unreachable
        // product.
        if (manager?.mixRecipes == null || manager.DefaultKnownProducts == null)
            return -1;
        // Each recipe with at least two ingredients gives one pair per ingredient that is a
        // product. For example, product A plus an additive yielding B gives only (A, B).
        var recipes = manager.mixRecipes.ToArray()
            .Where(r => r?.Product?.Item != null && r.Ingredients?.Count >= 2)
            .SelectMany(r => r.Ingredients.ToArray()
                .Where(i => i?.Item?.TryCast<ProductDefinition>() != null)
                .Select(i => (i.Item.ID, r.Product.Item.ID)));
        return SonIntroMixRules.Depth(id, recipes, manager.DefaultKnownProducts.ToArray()
            .Where(p => p != null).Select(p => p.ID));
    }
}
