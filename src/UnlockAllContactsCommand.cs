/*
 * Runs the console command "unlock all s&d" to unlock every loaded supplier and dealer. Before
 * touching any NPC, it checks the arguments, the developer-console setting, inventory readiness
 * and an active progression save. It then refuses to act if no contacts have loaded or if any
 * contact lacks relationship data. Suppliers unlock through SendUnlocked and dealers through
 * RelationData.Unlock, and any error is logged with the number of requests already sent.
 */
using System;
using System.Linq;
using S1API.Console;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Relation;
using UnityEngine;

namespace BrateVo
{
    public sealed class UnlockAllContactsCommand : BaseConsoleCommand
    {
        public override string CommandWord => "unlock";
        public override string CommandDescription => ModText.T("Unlock all suppliers and dealers (requires EnableDeveloperConsole).");
        public override string ExampleUsage => "unlock all s&d";
        public override void ExecuteCommand(System.Collections.Generic.List<string> args)
        {
            // Declared outside the try so the error handler can report how many unlock calls had
            // started.
            int requests = 0;
            try
            {
                // Exactly two arguments are accepted, compared case-insensitively, so "ALL S&D"
                // also matches.
                if (args.Count != 2 || !args[0].Equals("all", StringComparison.OrdinalIgnoreCase) ||
                    !args[1].Equals("s&d", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(ModText.T("Usage: unlock all s&d"));
                if (!ModConfig.Settings.EnableDeveloperConsole)
                    throw new InvalidOperationException(ModText.T("EnableDeveloperConsole is false. Enable it in UserData/Strain-o-nator.cfg and restart."));
                InventoryExchange.RequireReady();
                if (!SonProgression.Active)
                    throw new InvalidOperationException(ModText.T("Load a single-player save before unlocking contacts."));

                // Entries are deduplicated by native pointer, so an NPC listed twice is unlocked
                // and counted once; Supplier stays null for dealers, which selects the unlock path
                // below.
                var contacts = NPCManager.NPCRegistry.ToArray()
                    .Where(n => n != null && (n.TryCast<Supplier>() != null || n.TryCast<Dealer>() != null))
                    .DistinctBy(n => n.Pointer)
                    .Select(n => (n.RelationData, Supplier: n.TryCast<Supplier>()))
                    .ToArray();
                if (contacts.Length == 0)
                    throw new InvalidOperationException(ModText.T("No suppliers or dealers have loaded. Try again after the scene finishes loading."));
                // Every contact is checked before the loop, so a missing record aborts before any
                // unlock is sent.
                if (contacts.Any(t => t.RelationData == null))
                    throw new InvalidOperationException(ModText.T("A contact's relationship data has not loaded yet. No unlocks were requested."));

                int already = contacts.Count(t => t.RelationData.Unlocked);
                foreach (var contact in contacts)
                {
                    if (contact.RelationData.Unlocked) continue;
                    // Counted before the call, so a call that throws is still included in the
                    // error's count. Example: 10 contacts with 3 already unlocked give 7 requests
                    // and 3 already.
                    requests++;
                    if (contact.Supplier != null) contact.Supplier.SendUnlocked();
                    else contact.RelationData.Unlock(NPCRelationData.EUnlockType.DirectApproach, true);
                }
                Il2CppScheduleOne.Console.Log((Il2CppSystem.String)ModText.F($"Supplier/dealer unlock complete: {requests} native unlock requests, {already} already unlocked. Friendship, recruitment and assignments were not changed by this command."));
            }
            catch (Exception ex)
            {
                Il2CppScheduleOne.Console.LogCommandError(ex.Message +
                    (requests == 0 ? "" : ModText.T(" Some native unlocks may already have completed (") + requests +
                    ModText.T(" requested).")));
            }
        }
    }
}
