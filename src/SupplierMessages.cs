/*
 * Adds a supplier chat option for registering a prototype from that supplier's drop box, and runs
 * the multi-step reply dialog that follows. Harmony patches on conversation assignment, load, open
 * and compose-screen refresh call Attach, which keeps one Binding per conversation, keyed by its
 * native pointer. Game callbacks never act directly: sends and button presses push work onto
 * Pending, and Update runs that work one item per call. A per-binding Generation counter retires
 * older reply buttons so that only the newest set can act. Replies carry a label prefix, which
 * lets ClearOwnReplies strip them while keeping the game's own responses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;

namespace BrateVo
{
    internal static class SupplierMessages
    {
        /// <summary>
        /// Every response label created here starts with this prefix, and OwnReply recognises
        /// replies by it.
        /// </summary>
        const string LabelPrefix = "strainonator.submit.";
        const string LegacyRequestText = "I want to submit a base for $500.";
        /// <summary>
        /// Keyed by conversation.Pointer, so there is one binding per native conversation, and a
        /// later Attach overwrites the earlier entry.
        /// </summary>
        static readonly Dictionary<nint, Binding> Bindings = new();
        /// <summary>
        /// Work deferred out of game callbacks; Update runs at most one item per call, in enqueue
        /// order.
        /// </summary>
        static readonly Queue<Action> Pending = new();

        /// <summary>
        /// Generation increases whenever a reply set is shown, a reply is chosen, a Notify arrives
        /// or Clear runs; button closures compare against it.
        /// </summary>
        sealed class Binding
        {
            internal Supplier Supplier;
            internal MSGConversation Conversation;
            internal SendableMessage Message;
            internal int Generation;
            internal StrainKind Kind;
        }

        internal static void Attach(Supplier supplier)
        {
            var conversation = supplier.MSGConversation;
            if (conversation?._sendables == null) return;

            // After migration, removes the legacy request, every per-supplier registration request
            // and the binding, then returns, so no registration option is offered.
            if (StrainPersistence.Ready && StrainPersistence.Data.Son.MigrationComplete)
            {
                foreach (var stale in conversation._sendables.ToArray().Where(m =>
                    m.Text == LegacyRequestText ||
                    m.Text.StartsWith(supplier.FirstName + ", can you register my ", StringComparison.Ordinal)))
                    conversation._sendables.Remove(stale);
                ClearOwnReplies(conversation);
                Bindings.Remove(conversation.Pointer);
                return;
            }

            // Suppliers for which Family returns null get nothing attached.
            var kind = SupplierDropBox.Family(supplier);
            if (kind == null) return;
            // Attach is called repeatedly by the load, open and compose patches; while the bound
            // message is still in the list, it does nothing.
            if (Bindings.TryGetValue(conversation.Pointer, out var existing) && conversation._sendables.Contains(existing.Message))
                return;

            foreach (var stale in conversation._sendables.ToArray().Where(m => m.Text == LegacyRequestText))
                conversation._sendables.Remove(stale);

            var request = ModText.F($"{supplier.FirstName}, can you register my {SupplierDropRules.Product(kind.Value)}?");
            // Reuses a sendable that already has the same text, so repeated attaches do not stack
            // duplicate options.
            var sendable = conversation._sendables.ToArray().FirstOrDefault(m => m.Text == request) ??
                conversation.CreateSendableMessage(request);
            var binding = new Binding { Supplier = supplier, Conversation = conversation, Message = sendable, Kind = kind.Value };
            sendable.ShouldShowCheck = (SendableMessage.BoolCheck)((Func<SendableMessage, bool>)(_ =>
                supplier != null && supplier.RelationData.Unlocked && StrainPersistence.Ready &&
                !StrainPersistence.Failed));
            // Begin is queued rather than run inside the game's send callback; Update runs it
            // later.
            sendable.onSent = (Il2CppSystem.Action)(() => Pending.Enqueue(() => Begin(binding)));
            Bindings[conversation.Pointer] = binding;
            // Removes prefixed replies left from earlier dialog steps in this conversation.
            ClearOwnReplies(conversation);
            BrateVoMod.Log.Msg(
                $"Attached {kind} drop-box registration to {supplier.ID}; unlocked={supplier.RelationData.Unlocked}, active={supplier.gameObject.activeInHierarchy}.");
        }

        /// <summary>
        /// Resolves the conversation's sender to an NPC and attaches only if it casts to Supplier;
        /// exceptions become warnings so the calling patches do not throw.
        /// </summary>
        internal static void EnsureForConversation(MSGConversation conversation)
        {
            try
            {
                if (conversation._sender?.TryGetNPC(out var npc) != true) return;
                var supplier = npc?.TryCast<Supplier>();
                if (supplier != null) Attach(supplier);
            }
            catch (Exception e) { BrateVoMod.Log.Warning("Supplier conversation refresh: " + e.Message); }
        }

        internal static void Update()
        {
            // Three queued actions take three Update calls; a failing action is logged and does
            // not block the rest.
            if (Pending.Count == 0) return;
            var action = Pending.Dequeue();
            try { action(); }
            catch (Exception e) { BrateVoMod.Log.Warning("Supplier strain message failed: " + e); }
        }

        static void Begin(Binding binding)
        {
            // Silently ignored if the supplier is gone or persistence is not ready or has failed.
            if (binding.Supplier == null || !StrainPersistence.Ready || StrainPersistence.Failed) return;
            // Any response that is not one of ours means a game dialog is in progress, so the
            // player is told to finish it instead of having it overwritten.
            if (binding.Conversation.currentResponses?.ToArray().Any(r => !OwnReply(r)) == true)
            {
                Say(binding, ModText.T("Finish our current conversation first, then submit your base."));
                return;
            }
            try
            {
                // Exceptions from RequireReady, Pending or Select reach the player as chat text
                // through the catch.
                InventoryExchange.RequireReady();
                if (SupplierDropBox.Pending(binding.Supplier)) ShowPending(binding);
                else Select(binding, 0);
            }
            catch (Exception e) { Say(binding, e.Message); }
        }

        /// <summary>
        /// Keeps non-empty, unlocked slots whose item resolves to a prototype the supplier can
        /// register; records sharing a Key collapse to the first, so two slots holding one strain
        /// give one option.
        /// </summary>
        static StrainRecord[] Candidates(Binding binding)
        {
            return SupplierDropBox.Slots(binding.Supplier)
                .Where(slot => slot.Quantity > 0 && slot.ItemInstance != null && !slot.IsLocked && !slot.IsRemovalLocked)
                .Select(slot => SupplierDropBox.TryPrototype(slot.ItemInstance.Definition.ID, out var r) ? r : null)
                .Where(record => record != null && GeneticsActions.CanRegister(binding.Supplier, record))
                .GroupBy(record => record.Key).Select(group => group.First()).ToArray();
        }

        static void Select(Binding binding, int page)
        {
            var candidates = Candidates(binding);
            if (candidates.Length == 0)
            {
                Say(binding, ModText.F($"I only register {SupplierDropRules.Product(binding.Kind)} prototypes from my drop box. Put the mixed prototype in my box first, close it, then message me to reserve the $500 fee before depositing cash. Carrying it is not a submission; I never charge your wallet."));
                ClearOwnReplies(binding.Conversation);
                return;
            }
            // Four options per page; with 9 candidates the last page is 8/4 = 2, so a requested
            // page 5 becomes 2.
            page = Math.Clamp(page, 0, (candidates.Length - 1) / 4);
            Say(binding, ModText.F($"Which {SupplierDropRules.Product(binding.Kind)} in my drop box should I stock? After confirming, put $500 cash in that same box and close it."));
            // Up to four strain buttons, plus Previous, More and Cancel, for at most seven
            // replies.
            var options = candidates.Skip(page * 4).Take(4)
                .Select(record => (record.Name, new Action(() => Confirm(binding, record.MixOutputId)))).ToList();
            if (page > 0) options.Add((ModText.T("Previous"), () => Select(binding, page - 1)));
            // On page 1 of 9 candidates, 2*4 = 8 < 9, so More is offered.
            if ((page + 1) * 4 < candidates.Length) options.Add((ModText.T("More"), () => Select(binding, page + 1)));
            options.Add((ModText.T("Cancel"), () => Say(binding, ModText.T("No problem. Nothing submitted."))));
            Replies(binding, options);
        }

        /// <summary>
        /// Checks again because the choice runs later from the queue and the drop box may have
        /// changed since the list was built.
        /// </summary>
        static void Confirm(Binding binding, string inputId)
        {
            if (!SupplierDropBox.TryPrototype(inputId, out var record) ||
                !GeneticsActions.CanRegister(binding.Supplier, record) ||
                !SupplierDropBox.HasPrototype(binding.Supplier, record.Key))
            { Say(binding, ModText.T("That prototype is no longer eligible.")); return; }
            // Spores records get an extra sentence about the separate syringe.
            Say(binding, ModText.F($"Register {record.Name} from my drop box? I'll collect one prototype and $500 deposited there, never from your inventory or wallet. Once registered, orders cost ${SupplierDropRules.Price(record):0} each.") +
                (record.Kind == StrainKind.Spores
                    ? ModText.F($" I'll synthesize a separate {record.Name} Spore Syringe that grows {record.Name}. The prototype stays a mixing-only item.")
                    : ""));
            // Passes the id rather than the record, so Submit resolves the prototype again.
            Replies(binding, new List<(string Text, Action Action)> {
                (ModText.T("Arrange drop-off ($500)"), new Action(() => Submit(binding, inputId))),
                (ModText.T("Cancel"), () => Say(binding, ModText.T("No problem. Nothing submitted."))),
            });
        }

        static void Submit(Binding binding, string inputId)
        {
            try
            {
                // A failed lookup or a throw from Request is shown to the player through the
                // catch.
                if (!SupplierDropBox.TryPrototype(inputId, out var record))
                    throw new InvalidOperationException(ModText.T("That prototype is unavailable."));
                SupplierDropBox.Request(binding.Supplier, record);
                ShowPending(binding);
            }
            catch (Exception e) { Say(binding, e.Message); }
        }

        static void ShowPending(Binding binding)
        {
            // Without a stored submission for this supplier, falls back to the first selection
            // page.
            if (!StrainPersistence.Data.SupplierSubmissions.TryGetValue(binding.Supplier.ID, out var key))
            { Select(binding, 0); return; }
            // Single throws unless exactly one strain has this key; both callers catch and show
            // the message.
            var record = StrainPersistence.Data.Strains.Single(s => s.Key == key);
            Say(binding, SupplierDropBox.Instructions(binding.Supplier, record));
            Replies(binding, new List<(string Text, Action Action)> {
                (ModText.T("Check my drop-off"), new Action(() =>
                {
                    try { Say(binding, SupplierDropBox.Check(binding.Supplier)); }
                    catch (Exception e) { Say(binding, e.Message); }
                })),
                (ModText.T("Cancel registration"), new Action(() =>
                {
                    try
                    {
                        SupplierDropBox.Cancel(binding.Supplier);
                        Say(binding, ModText.T("Cancelled. I haven't taken a registration fee. Any cash left in the box can now go toward your normal debt."));
                    }
                    catch (Exception e) { Say(binding, e.Message); }
                })),
            });
        }

        /// <summary>
        /// For bound conversations, bumping Generation retires any shown buttons before the text is
        /// posted; unbound suppliers still receive the message directly.
        /// </summary>
        internal static void Notify(Supplier supplier, string text)
        {
            if (supplier.MSGConversation == null) return;
            if (Bindings.TryGetValue(supplier.MSGConversation.Pointer, out var binding))
            {
                binding.Generation++;
                ClearOwnReplies(binding.Conversation);
                Say(binding, text);
            }
            else supplier.MSGConversation.SendMessage(new Message(text, Message.ESenderType.Other, true,
                UnityEngine.Random.Range(int.MinValue, int.MaxValue)), false, false);
        }

        static void Replies(Binding binding, List<(string Text, Action Action)> options)
        {
            // Each button captures this generation and acts only while it is still current.
            var generation = ++binding.Generation;
            var responses = new Il2CppSystem.Collections.Generic.List<Response>();
            for (var i = 0; i < options.Count; i++)
            {
                var option = options[i];
                // For example, generation 7 with index 2 gives "strainonator.submit.7.2".
                responses.Add(new Response(option.Text, LabelPrefix + generation + "." + i, (Il2CppSystem.Action)(() =>
                {
                    // Ignores presses from older sets; the immediate increment makes a second
                    // press in the same set a no-op.
                    if (binding.Generation != generation) return;
                    binding.Generation++;
                    var chosenGeneration = binding.Generation;
                    // Re-checked when dequeued, so a Notify, a newer set or Clear between press
                    // and Update cancels the action.
                    Pending.Enqueue(() =>
                    {
                        if (binding.Generation != chosenGeneration || binding.Supplier == null
                            || !StrainPersistence.Ready || StrainPersistence.Failed) return;
                        // Buttons are cleared before the action runs, because the action may show
                        // a new set.
                        ClearOwnReplies(binding.Conversation);
                        option.Action();
                    });
                }), false));
            }
            binding.Conversation.ShowResponses(responses, 0f, false);
        }

        /// <summary>
        /// Each message gets a random id from Random.Range, whose exclusive upper bound means
        /// int.MaxValue is never drawn.
        /// </summary>
        static void Say(Binding binding, string text) =>
            binding.Conversation.SendMessage(new Message(text, Message.ESenderType.Other, true, UnityEngine.Random.Range(int.MinValue, int.MaxValue)), false, false);

        static bool OwnReply(Response response) => response.label?.StartsWith(LabelPrefix, StringComparison.Ordinal) == true;
        /// <summary>
        /// Does nothing when none of the current responses are ours; otherwise clears all of them
        /// and shows the others again in their original order.
        /// </summary>
        internal static void ClearOwnReplies(MSGConversation conversation)
        {
            if (conversation.currentResponses == null || !conversation.currentResponses.ToArray().Any(OwnReply)) return;
            var preserved = conversation.currentResponses.ToArray().Where(r => !OwnReply(r)).ToArray();
            conversation.ClearResponses(false);
            if (preserved.Length == 0) return;
            var list = new Il2CppSystem.Collections.Generic.List<Response>();
            foreach (var response in preserved) list.Add(response);
            conversation.ShowResponses(list, 0f, false);
        }

        /// <summary>
        /// Drops queued work, retires every binding's buttons and removes its sendable;
        /// per-conversation errors are swallowed so the loop reaches every binding.
        /// </summary>
        internal static void Clear()
        {
            Pending.Clear();
            foreach (var binding in Bindings.Values)
            {
                binding.Generation++;
                try { ClearOwnReplies(binding.Conversation); binding.Conversation._sendables.Remove(binding.Message); }
                catch { }
            }
            Bindings.Clear();
        }
    }

    /// <summary>
    /// Attaches when the game assigns a supplier's conversation; failures are only logged because
    /// the load, open and compose patches attach again later.
    /// </summary>
    [HarmonyPatch(typeof(Supplier), nameof(Supplier.OnMessageConversationAssigned))]
    internal static class SupplierStrainMessagePatch
    {
        [HarmonyPostfix]
        static void Postfix(Supplier __instance)
        {
            try { SupplierMessages.Attach(__instance); }
            catch (Exception e) { BrateVoMod.Log.Warning("Supplier message attachment will retry: " + e.Message); }
        }
    }

    // Closing and reopening a conversation does not always replay OnMessageConversationAssigned.
    // It also removes stale request/confirmation replies left by older or interrupted dialog code.
    [HarmonyPatch(typeof(MSGConversation), nameof(MSGConversation.Load))]
    internal static class SupplierStrainReplyRestorePatch
    {
        [HarmonyPostfix]
        static void Postfix(MSGConversation __instance)
        {
            // Runs unconditionally, because Attach clears replies only when it creates a new
            // binding.
            SupplierMessages.ClearOwnReplies(__instance);
            SupplierMessages.EnsureForConversation(__instance);
        }
    }

    // Legacy ordinary-contact saves may never call the supplier lifecycle hook before the player messages.
    [HarmonyPatch(typeof(MSGConversation), nameof(MSGConversation.SetOpen))]
    internal static class SupplierStrainConversationOpenPatch
    {
        /// <summary>
        /// Being a prefix, it attaches before the game's SetOpen logic runs; closing does nothing.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(MSGConversation __instance, bool open)
        { if (open) SupplierMessages.EnsureForConversation(__instance); }
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.UI.Phone.Messages.MessageSenderInterface), nameof(Il2CppScheduleOne.UI.Phone.Messages.MessageSenderInterface.UpdateSendables))]
    internal static class SupplierStrainComposePatch
    {
        [HarmonyPrefix]
        static void Prefix(Il2CppScheduleOne.UI.Phone.Messages.MessageSenderInterface __instance)
        {
            // Scans every registered NPC for conversations that use this sender interface and
            // attaches to each one found.
            if (!StrainPersistence.Ready || StrainPersistence.Failed) return;
            var npcs = NPCManager.NPCRegistry;
            if (npcs == null) return;
            foreach (var npc in npcs.ToArray())
                if (npc != null && npc.MSGConversation?.senderInterface == __instance)
                    SupplierMessages.EnsureForConversation(npc.MSGConversation);
        }
    }
}
