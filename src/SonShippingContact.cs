/*
 * Drives a phone-only messaging contact through which the player retries or cancels active
 * deliveries and pickups using reply buttons. Update runs behind a RuntimeRetryGate: it calls
 * Ensure to build the conversation and its single "manage" sendable, then runs at most one
 * deferred action, sends at most one queued notice, and refreshes the reply buttons. Sendable and
 * reply callbacks do no work directly; they enqueue into Pending, so the work runs on a later
 * Update after the UI checks pass. All state is static and is shared across instances, and Clear
 * resets it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Customization;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.UI.Phone.Messages;
using S1API.Entities;
using S1API.Entities.Appearance;
using UnityEngine;

namespace BrateVo;

public sealed class SonShippingContact : NPC
{
    public const string ContactId = "strainonator.sons.shipping";
    /// <summary>
    /// Deferred work, drained one item per Update tick; filled by the manage sendable and the
    /// reply-button callbacks.
    /// </summary>
    private static readonly Queue<Action> Pending = new();
    /// <summary>
    /// Sent runs only after the message is posted; Current is checked when the notice reaches the
    /// head, and returning false drops the notice unsent.
    /// </summary>
    private static readonly Queue<(string Text, Action Sent, Func<bool> Current)> Notices = new();
    /// <summary>
    /// Error text mapped to the time it was last shown, handed to SonShippingNoticeRules.MarkError
    /// so that repeated errors can be suppressed.
    /// </summary>
    private static readonly Dictionary<string, double> RecentErrors = new(StringComparer.Ordinal);
    private static readonly RuntimeRetryGate UpdateGate = new(0.25f);
    private static readonly SonMessageVisibility Visibility = new(ContactId);
    private static SonShippingContact _contact;
    private static MSGConversation _conversation;
    private static SendableMessage _manage;
    /// <summary>
    /// Each reply set captures this value when it is built; a click acts only while it still
    /// matches, so buttons from older sets do nothing.
    /// </summary>
    private static int _generation;
    /// <summary>
    /// _replyKey is the entry labels plus the page of the replies on screen, and null forces a
    /// rebuild; _page holds the current page between refreshes.
    /// </summary>
    private static string _replyKey; private static int _page;
    public static string NPCId => ContactId; public override bool IsPhysical => false;
    protected override void ConfigurePrefab(NPCPrefabBuilder builder)
    { builder.WithIdentity(ContactId,"Son's","Shipping"); SonShippingAppearance.Configure(builder); }
    protected override void OnCreated() { base.OnCreated(); _contact=this; Visibility.Refresh(this,true); }
    protected override void OnLoaded() { base.OnLoaded(); _contact=this; Visibility.Refresh(this,true); }
    /// <summary>
    /// Responses restored from a save lose their trigger and the key is cleared, so the next
    /// RefreshReplies builds live buttons in their place.
    /// </summary>
    protected override void OnResponseLoaded(S1API.Messaging.Response response)
    { response.OnTriggered=null; _replyKey=null; }
    /// <summary>
    /// Returns early at each stage until the phone, messages app, NPC conversation and its UI all
    /// exist, so calling it every tick is cheap once setup is done.
    /// </summary>
    internal static void Ensure()
    {
        if(!SonService.Ready || !SonService.PhoneInstalled) return;
        var app=PlayerSingleton<MessagesApp>.Instance;
        if(app==null || app.conversationContainer==null || app.conversationContainerPrefab==null) return;
        _contact??=Get<SonShippingContact>() as SonShippingContact; var npc=_contact?.gameObject.GetComponent<Il2CppScheduleOne.NPCs.NPC>();
        if(npc==null) return; if(npc.MSGConversation==null) npc.CreateAndAssignDefaultMessageConversation();
        var c=npc.MSGConversation; if(c==null) return; c.EnsureUIExists(); SonShippingBadge.Refresh(c,false);
        Visibility.Refresh(_contact,true); if(!UiReady(c)) return;
        if(!_contact.Relationship.IsUnlocked) _contact.Relationship.Unlock(S1API.Entities.NPCRelationship.UnlockType.Direct_Approach,false);
        // Already wired to this conversation with the sendable still present, so nothing is
        // rebuilt.
        if(_conversation==c && _manage!=null && c._sendables.Contains(_manage)) return;
        _conversation=c; _replyKey=null; c.ClearResponses(false);
        // Reuses a sendable matched by its untranslated phrase, so a reload does not add a second
        // "manage" entry.
        var mgmt=ModText.T("Manage my deliveries and pickups"); _manage=c._sendables.ToArray().FirstOrDefault(s=>ModText.Is(s.Text,"Manage my deliveries and pickups")) ?? c.CreateSendableMessage(mgmt);
        _manage.Text=mgmt;
        _manage.ShouldShowCheck=(SendableMessage.BoolCheck)new Func<SendableMessage,bool>(_=>SonService.Ready && SonService.PhoneInstalled);
        // Defers the refresh with describe set, which also queues the schedule summary as a
        // notice.
        _manage.onSent=(Il2CppSystem.Action)new Action(()=>Pending.Enqueue(()=>RefreshReplies(true)));
        RefreshReplies(false);
    }
    internal static void Say(string text, Action sent=null, Func<bool> current=null) => Notices.Enqueue((text,sent,current));
    /// <summary>
    /// Returns false without queueing when MarkError rejects the text as a recent repeat.
    /// </summary>
    internal static bool ReportError(string text)
    {
        if(!SonShippingNoticeRules.MarkError(RecentErrors, text, Time.unscaledTime))
            return false;
        Say(text); return true;
    }
    private static bool UiReady(MSGConversation conversation)
    { return conversation!=null && conversation.uiCreated && conversation.container!=null
        && conversation.responseContainer!=null && conversation.responseRects!=null; }
    internal static void ReconcilePresentation() => Visibility.Refresh(_contact,false);

    internal static void Update()
    {
        // Runs on every call, even when the gate or readiness checks stop the rest.
        ReconcilePresentation();
        if(!SonService.Ready || !SonService.PhoneInstalled || !UpdateGate.TryEnter(Time.unscaledTime))
            return;
        try
        {
            Ensure(); if(!UiReady(_conversation)) return;
            // Only one deferred action per tick, so a burst of clicks is spread over several
            // updates.
            if(Pending.Count>0) Pending.Dequeue()();
            if(Notices.Count>0)
            {
                var (text,sent,current)=Notices.Peek();
                // A notice whose condition no longer holds is discarded rather than sent.
                if(current!=null && !current()) Notices.Dequeue();
                else
                {
                    if(string.IsNullOrWhiteSpace(text))
                    {
                        // Dequeued before throwing so that a blank notice cannot block the queue
                        // on every retry.
                        Notices.Dequeue();
                        throw new InvalidOperationException(ModText.T("Shipping notice text is not ready."));
                    }
                    var message=new Message(text,Message.ESenderType.Other,true,UnityEngine.Random.Range(int.MinValue,int.MaxValue));
                    _conversation.SendMessage(message,SonService.Settings.ShippingNotificationPopups,false);
                    Visibility.MessageCommitted(_conversation,message);
                    // Removed only after SendMessage returns; if sending throws, the notice stays
                    // at the head and is retried.
                    Notices.Dequeue(); sent?.Invoke();
                }
            }
            // Succeeded is reached only when nothing above threw; any exception goes to Failed
            // instead.
            RefreshReplies(describe:false); UpdateGate.Succeeded();
        }
        catch(Exception exception)
        {
            if(UpdateGate.Failed(Time.unscaledTime,exception.Message))
                BrateVoMod.Log.Warning("Son's Shipping contact will retry in 5 seconds: "+exception.Message);
        }
        finally { Visibility.Refresh(_contact,true); }
    }
    /// <summary>
    /// Builds up to two entries per active delivery that can be declined (retry only when Missed,
    /// then cancel) and per active pickup, each with a stable label built from its id.
    /// </summary>
    internal static void RefreshReplies(bool describe=false,int? requestedPage=null)
    {
        if(!UiReady(_conversation) || !SonService.Ready) return;
        var entries=new List<(string, string, Action)>();
        foreach(var d in SonService.Save.Deliveries.Where(d=>SonShipping.Active(d)&&SonShippingStateRules.CanDecline(d)))
        {
            var id=d.Id;
            if(d.Status==SonDeliveryStatus.Missed)
                entries.Add(($"retry.{id:N}",ModText.F($"Retry delivery {SonShipping.Short(id)}"),()=>SonShipping.RetryDelivery(id)));
            entries.Add(($"decline.{id:N}",ModText.F($"Cancel delivery {SonShipping.Short(id)}"),()=>SonShipping.DeclineDelivery(id)));
        }
        foreach(var p in SonService.Save.Pickups.Where(SonShipping.Active))
        {
            var id=p.Id;
            if(p.Status==SonPickupStatus.Missed)
                entries.Add(($"pickup.{id:N}",ModText.F($"Retry pickup {SonShipping.Short(id)}"),()=>SonShipping.RetryPickup(id)));
            entries.Add(($"cancel.{id:N}",ModText.F($"Cancel pickup {SonShipping.Short(id)}"),()=>SonShipping.CancelPickup(id)));
        }
        // Ceiling division: 9 entries give (9+3)/4 = 3 pages and 0 entries give 1; a requested
        // page of 5 is clamped to 2 and stored in _page.
        const int visible=4; int pages=Math.Max(1,(entries.Count+visible-1)/visible); int page=_page=Math.Clamp(requestedPage ?? _page,0,pages-1);
        var key=string.Join("|",entries.Select(e=>e.Item1))+":"+page;
        // Same entries on the same page means the buttons are current; describe still forces a
        // rebuild and a summary.
        if(_replyKey==key && !describe) return;
        if(describe)
        {
            var plan=entries.Count==0
                ? ModText.T("There are no scheduled or missed deliveries, or pickups to manage.")
                : ModText.T("Choose a delivery or pickup below.");
            // Summary lists at most three scheduled deliveries and pickups together, earliest
            // ArrivalMinute first.
            var schedule=SonService.Save.Deliveries.Where(d=>SonShipping.Active(d)&&d.Status==SonDeliveryStatus.Scheduled)
                    .Select(d=>(Order:d.Visit.ArrivalMinute,Text:ModText.F($"Order {SonShipping.Short(d.Id)} to {SonShipping.PropertyName(d.PropertyId)}. ")
                        + SonShipping.ArrivalText(d.Visit,d.ArrivalDelaySecondsRemaining)))
                .Concat(SonService.Save.Pickups.Where(p=>SonShipping.Active(p)&&p.Status==SonPickupStatus.Scheduled)
                    .Select(p=>(Order:p.Visit.ArrivalMinute,Text:ModText.F($"Pickup {SonShipping.Short(p.Id)} at {SonShipping.PropertyName(p.PropertyId)}. ")
                        + SonShipping.ArrivalText(p.Visit,p.ArrivalDelaySecondsRemaining))))
                .OrderBy(a=>a.Order).Take(3).Select(a=>a.Text).ToArray();
            // Sent through the notice queue, so the summary appears on a later Update, ahead of
            // any notices queued after it.
            Say((schedule.Length==0?"":string.Join("\n\n",schedule)+"\n\n")+plan);
        }
        // Bumping the generation makes every callback from the previous reply set inert.
        var responses=new Il2CppSystem.Collections.Generic.List<Response>(); int generation=_generation=_generation+1;
        void Add(string label,string text,Action action)=>
            responses.Add(new Response(text,"sons.shipping."+label,(Il2CppSystem.Action)new Action(()=>
            {
                if(_generation!=generation) return;
                // The chosen button's action is queued; an exception from it becomes a chat notice
                // through ReportError, and the rebuild that follows runs because the key was
                // cleared.
                _generation++; // Select one action and invalidate sibling callbacks.
                Pending.Enqueue(()=>{ _replyKey=null; try{action();}catch(Exception exception){ReportError(exception.Message);} RefreshReplies(); });
            }),false));
        foreach(var (label,text,action) in entries.Skip(page*visible).Take(visible))
            Add(label,text,action);
        // Wraps around: on the last of 3 pages it goes to (2+1)%3 = 0; it takes the same deferred
        // path as the other buttons.
        if(pages>1) Add("page",ModText.T("More shipping requests"),()=>RefreshReplies(requestedPage:(page+1)%pages));
        _conversation.ClearResponses(false);
        if(responses.Count>0) _conversation.ShowResponses(responses,0,false);
        _replyKey=key;
    }
    /// <summary>
    /// The generation bump disables outstanding reply callbacks; each UI cleanup step has its own
    /// try so one failure does not skip the others, and the references are nulled last so Ensure
    /// starts again from scratch.
    /// </summary>
    internal static void Clear()
    {
        Visibility.Clear();
        SonShippingBadge.Clear();
        _generation++; Pending.Clear(); Notices.Clear(); RecentErrors.Clear(); _replyKey=null; _page=0; UpdateGate.Reset();
        try { if(UiReady(_conversation)) _conversation.ClearResponses(false); }
        catch (Exception exception) { BrateVoMod.Log.Warning("Shipping contact cleanup: "+exception.Message); }
        try { if(_manage!=null) { _manage.onSent=null; _conversation?._sendables.Remove(_manage); } }
        catch (Exception exception) { BrateVoMod.Log.Warning("Shipping contact sendable cleanup: "+exception.Message); }
        _contact=null;_conversation=null;_manage=null;
    }
}
