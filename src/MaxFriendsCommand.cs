/*
 * The "max" console command raises every dealer's or every supplier's friendship to the game's
 * maximum and does the same for their connected customers, unlocking any that are still locked. It
 * checks the argument, the developer-console setting, inventory readiness, the save and that every
 * relation record has loaded before it makes a single change. It also counts each native change it
 * requests, so that a failure partway through can report how many may already have applied.
 */
using System;
using System.Linq;
using S1API.Console;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Relation;

namespace BrateVo
{
    public sealed class MaxFriendsCommand : BaseConsoleCommand
    {
        public override string CommandWord => "max";
        public override string CommandDescription => ModText.T("Max dealer/supplier friendship and unlock/max their customer connections (requires EnableDeveloperConsole).");
        public override string ExampleUsage => "max dealerfriends";
        public override void ExecuteCommand(System.Collections.Generic.List<string> args)
        {
            // Declared outside the try so the catch can see how many changes were requested before
            // the error.
            int requests = 0;
            try
            {
                // The command takes exactly one argument, matched case-insensitively:
                // dealerfriends or supplierfriends.
                bool suppliers = args.Count == 1 && args[0].Equals("supplierfriends", StringComparison.OrdinalIgnoreCase);
                if (args.Count != 1 || !suppliers && !args[0].Equals("dealerfriends", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(ModText.T("Usage: max dealerfriends | max supplierfriends"));
                if (!ModConfig.Settings.EnableDeveloperConsole)
                    throw new InvalidOperationException(ModText.T("EnableDeveloperConsole is false. Enable it in UserData/Strain-o-nator.cfg and restart."));
                InventoryExchange.RequireReady();
                if (!SonProgression.Active)
                    throw new InvalidOperationException(ModText.T("Load a single-player save before changing friendship."));
                // This is the upper end of the relationship range, and it is also the value
                // written by SetRelationship below. A value that is not finite or not positive
                // stops the command.
                float max = NPCRelationData.MAX_REL_DELTA;
                if (!float.IsFinite(max) || max <= 0f)
                    throw new InvalidOperationException(ModText.T("The game's relationship range is not ready."));

                string one = ModText.T(suppliers ? "supplier" : "dealer"), many = ModText.T(suppliers ? "suppliers" : "dealers");
                // The registry is filtered down to the chosen kind and deduplicated on the native
                // pointer, so an NPC listed twice is counted and changed only once.
                var contacts = NPCManager.NPCRegistry.ToArray()
                    .Where(n => n != null && (suppliers ? n.TryCast<Supplier>() != null : n.TryCast<Dealer>() != null))
                    .DistinctBy(n => n.Pointer)
                    .ToArray();
                if (contacts.Length == 0)
                    throw new InvalidOperationException(ModText.F($"No {one}s have loaded. Try again after the scene finishes loading."));
                if (contacts.Any(n => n.RelationData == null))
                    throw new InvalidOperationException(ModText.F($"A {one}'s relationship data has not loaded yet. No friendships were changed."));
                if (contacts.Any(n => n.RelationData.Connections == null))
                    throw new InvalidOperationException(ModText.F($"A {one}'s customer connections have not loaded yet. No changes were requested."));
                // The connections of all contacts are gathered into one list; the null checks on
                // it finish before any change is made.
                var customers = contacts.SelectMany(n => n.RelationData.Connections.ToArray()).ToArray();
                if (customers.Any(c => c == null))
                    throw new InvalidOperationException(ModText.F($"A {one}'s customer connection has not loaded yet. No changes were requested."));
                // Customers that are themselves contacts are dropped, along with duplicates, so a
                // dealer linked to another dealer is handled only as a contact.
                customers = customers.Where(c => contacts.All(n => n.Pointer != c.Pointer)).DistinctBy(c => c.Pointer).ToArray();
                if (customers.Any(c => c.RelationData == null))
                    throw new InvalidOperationException(ModText.F($"A {one}'s customer relationship data has not loaded yet. No changes were requested."));

                int unlockRequests = 0, updated = 0, unlocked = 0, customersUpdated = 0;
                foreach (var contact in contacts)
                {
                    // Only suppliers get an unlock request here; a locked dealer is left as it is.
                    if (suppliers && !contact.RelationData.Unlocked) { requests++; unlockRequests++; contact.TryCast<Supplier>().SendUnlocked(); }
                    // Only relationships below the maximum are set, so a second run reports 0
                    // updated and requests nothing for them.
                    if (contact.RelationData.RelationDelta < max) { requests++; updated++; contact.RelationData.SetRelationship(max); }
                }
                foreach (var customer in customers)
                {
                    // Locked customers are unlocked as a recommendation before their friendship is
                    // raised in the next step.
                    if (!customer.RelationData.Unlocked) { requests++; unlocked++; customer.RelationData.Unlock(NPCRelationData.EUnlockType.Recommendation, true); }
                    if (customer.RelationData.RelationDelta < max) { requests++; customersUpdated++; customer.RelationData.SetRelationship(max); }
                }
                Il2CppScheduleOne.Console.Log((Il2CppSystem.String)(
                    ModText.F($"Friendship set to 100%: {contacts.Length} {many} ({updated} updated).") +
                    (suppliers ? ModText.F($" Supplier unlock requests: {unlockRequests}.") : "") +
                    ModText.F($" Connected customers: {customers.Length} ({unlocked} unlocked, {customersUpdated} friendships updated).") +
                    ModText.T(" Recruitment and assignments were not changed.")));
            }
            catch (Exception ex)
            {
                // The count is added only when at least one change was requested. A failure during
                // validation yields the bare message.
                Il2CppScheduleOne.Console.LogCommandError(ex.Message +
                    (requests == 0 ? "" : ModText.T(" Some native changes may already have applied (") + requests +
                    ModText.T(" requested). Run the command again after resolving the error.")));
            }
        }
    }
}
