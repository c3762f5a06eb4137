/*
 * Provides a non-physical NPC named "Console" that delivers texts through the phone Messages app.
 * Send queues message factories. Update, throttled by a retry gate, first posts the welcome text
 * once per save and then drains the queue. Ensure builds the contact, conversation and UI once the
 * app is ready and caches the conversation, which Owns matches against. Visibility is refreshed
 * before and after each pass, and Clear resets all static state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using S1API.Console;
using S1API.Entities;
using S1API.Entities.Schedule;
using S1API.UI;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.UI.Phone.Messages;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Il2CppScheduleOne.Messaging;
using NPC = S1API.Entities.NPC;

namespace BrateVo;

public sealed class SonConsoleContact : NPC {
    public const string ContactId = "strainonator.console";
    public static string NPCId => ContactId;
    public override bool IsPhysical => false;
    /// <summary>
    /// Holds factories rather than strings, so each text is built only when it is delivered.
    /// </summary>
    private static readonly Queue<Func<string>> Pending = new();
    /// <summary>
    /// Update enters through TryEnter and reports Succeeded or Failed, so failing passes are not
    /// retried on every call.
    /// </summary>
    private static readonly RuntimeRetryGate UpdateGate = new(0.25f);
    private static readonly SonMessageVisibility Visibility = new(ContactId);
    private static SonConsoleContact _contact;
    private static MSGConversation _conversation;

    protected override void ConfigurePrefab(NPCPrefabBuilder builder)
    {
        builder.WithIdentity(ContactId, "Console", "");
    }

    /// <summary>
    /// Creation and loading both register this instance and refresh its visibility.
    /// </summary>
    protected override void OnCreated() { base.OnCreated(); _contact = this; Visibility.Refresh(this, true); }
    protected override void OnLoaded() { base.OnLoaded(); _contact = this; Visibility.Refresh(this, true); }

    internal static void Send(params Func<string>[] messages) {
        if (!SonProgression.Active)
            throw new InvalidOperationException(ModText.T("Load a game to receive Console texts."));
        // When earlier messages are still pending, the whole new batch is dropped instead of
        // appended.
        if (Pending.Count != 0) return;
        foreach (Func<string> message in messages) Pending.Enqueue(message);
        Update();
    }

    private static bool Ensure() {
        MessagesApp app = PlayerSingleton<MessagesApp>.Instance;
        if (app == null || app.conversationContainer == null || app.conversationContainerPrefab == null) return false;
        // Prefers the cached instance, then a registered one, and otherwise constructs a new
        // contact.
        _contact ??= Get<SonConsoleContact>() as SonConsoleContact ?? new SonConsoleContact();
        Il2CppScheduleOne.NPCs.NPC npc = _contact.gameObject.GetComponent<Il2CppScheduleOne.NPCs.NPC>();
        if (npc == null) return false;
        if (npc.MSGConversation is null) npc.CreateAndAssignDefaultMessageConversation();
        MSGConversation conversation = npc.MSGConversation;
        if (conversation is null) return false;
        conversation.EnsureUIExists();
        Visibility.Refresh(_contact, true);
        // Returns false until the conversation UI has its containers and response rects; the
        // caller returns and tries again on a later pass.
        if (!conversation.uiCreated || conversation.container == null || conversation.responseContainer == null
            || conversation.responseRects is null) return false;
        if (!_contact.Relationship.IsUnlocked) _contact.Relationship.Unlock(NPCRelationship.UnlockType.DirectApproach, false);
        conversation.SetIsKnown(true);
        _conversation = conversation;
        return true;
    }

    internal static void Update() {
        Visibility.Refresh(_contact, false);
        // A pass is skipped while saving, when the welcome is sent and nothing is queued, or when
        // the gate refuses entry.
        if (!SonProgression.Active || SonTransactions.Saving
            || (Pending.Count == 0 && SonService.Save.WelcomeMessageSent)
            || !UpdateGate.TryEnter(Time.unscaledTime)) return;
        try {
            if (!SonService.Save.WelcomeMessageSent) {
                if (!Ensure()) return;
                string welcome = SonConsoleRules.PhoneText(ModText.T("Welcome to Strain-O-Nator! Reach Bagman I, unlock the warehouse, and make a mix of at least 3 ingredients on any drug to unlock SON. This can be bypassed by typing bypasssonrequirements in the console or enabling BypassSONRequirements in the config file (false by default). Click the command in this message to run it immediately."));
                // A welcome already in the history, compared as plain text, is reused so it is not
                // sent twice.
                Message message = _conversation._messageHistory?.ToArray().FirstOrDefault(saved => saved is not null
                    && ModText.Is(SonConsoleRules.PlainPhoneText(saved.text), "Welcome to Strain-O-Nator! Reach Bagman I, unlock the warehouse, and make a mix of at least 3 ingredients on any drug to unlock SON. This can be bypassed by typing bypasssonrequirements in the console or enabling BypassSONRequirements in the config file (false by default). Click the command in this message to run it immediately."));
                if (message is null) {
                    // Each message gets a random ID across the int range.
                    message = new Message(welcome, Message.ESenderType.Other, true, UnityEngine.Random.Range(int.MinValue, int.MaxValue));
                    _conversation.SendMessage(message, true, false);
                }
                Visibility.MessageCommitted(_conversation, message);
                SonService.Save.WelcomeMessageSent = true; SonService.NotifyChanged();
            }
            while (Pending.Count > 0) {
                // The head factory is called again on every pass until its message is sent, so a
                // failed Ensure rebuilds the text next time.
                string text = Pending.Peek()();
                if (string.IsNullOrWhiteSpace(text))
                    throw new InvalidOperationException(ModText.T("Console help text is not ready."));
                if (!Ensure()) return;
                Message message = new(SonConsoleRules.PhoneText(text), Message.ESenderType.Other, true, UnityEngine.Random.Range(int.MinValue, int.MaxValue));
                _conversation.SendMessage(message, true, false);
                Visibility.MessageCommitted(_conversation, message);
                // Dequeued only after the message is sent and committed, so a failure leaves it at
                // the head.
                Pending.Dequeue();
            }
            UpdateGate.Succeeded();
        } catch (Exception exception) {
            // Logs only when Failed returns true.
            if (UpdateGate.Failed(Time.unscaledTime, exception.Message))
                BrateVoMod.Log.Warning("Console phone contact will retry in 5 seconds: " + exception.Message);
        } finally {
            Visibility.Refresh(_contact, true);
        }
    }

    internal static bool Owns(MSGConversation conversation) {
        if (conversation is null) return false;
        // Before Ensure has cached a conversation, falls back to the contact NPC's own
        // conversation.
        MSGConversation own = _conversation ?? _contact?.gameObject?.GetComponent<Il2CppScheduleOne.NPCs.NPC>()?.MSGConversation;
        // Native pointers are compared, so two managed wrappers for the same game conversation
        // match.
        return own is not null && own.Pointer == conversation.Pointer;
    }

    /// <summary>
    /// Resets the queue, visibility, cached contact and conversation, and the retry gate.
    /// </summary>
    internal static void Clear() { Pending.Clear(); Visibility.Clear(); _conversation = null; _contact = null; UpdateGate.Reset(); }
}
