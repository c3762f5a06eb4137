/*
 * Holds the mod's English text table and tracks the phone message rows for its two SON senders.
 * The English array is literal text: entries with leading or trailing spaces or a trailing newline
 * are fragments joined with other text, so that whitespace matters, and entries with {0}-style
 * placeholders are composite format strings. SonMessageVisibility makes a sender's conversation
 * row visible once a message has actually been recorded in that conversation's history. On later
 * refreshes it shows or hides the row depending on whether the history is empty. It remembers the
 * last conversation and row it touched, throttles refreshes that are not forced through a retry
 * gate, and forgets everything when the contact or its UI is missing.
 */
using Il2CppScheduleOne.Messaging;

namespace BrateVo;

static class SonMessageTemplates
{
   /// <summary>
   /// The placeholders follow .NET composite formatting, so " Shipping hours {0:00}:00-{1:00}:00"
   /// pads each hour to two digits: 9 and 17 produce " Shipping hours 09:00-17:00".
   /// </summary>
   internal static readonly string[] English =
   {
      "Custom-strain base materials are still loading.",
      " - Adds ",
      " to your inventory.",
      "That obsolete item is retained only for old saves and is no longer granted. Use help son for current items.",
      "Load a single-player save before granting mod items.",
      "Mod item not loaded. Use help son for this save's available item names.",
      "EnableDeveloperConsole is false. Enable it in UserData/Strain-o-nator.cfg and restart.",
      "Usage: help son",
      "help son - Shows SON commands and sends help texts.",
      "bypasssonrequirements - Enables SON access immediately and saves the setting; optional true/false. Works with developer commands disabled.",
      "start son - Completes missions up to Warehouse unlock.",
      "son missioncomplete - Completes all SON missions.",
      "set sondeliveriesinstant true - Makes SON deliveries and pickups instant for this save.",
      "set sondeliveriesinstant false - Restores normal SON delivery times for this save.",
      "give onators barn - Instantly delivers free supplies; replace barn with your property.",
      "give Basepseudo - Adds one Base Pseudo pill pack; add a quantity for more.",
      "max dealerfriends - Maxes dealer friendships; unlocks and maxes their prerequisite customers.",
      "max supplierfriends - Unlocks suppliers and their customer contacts; maxes their friendships.",
      "unlock all s&d - Unlocks all suppliers and dealers.",
      "More than one mod item has that name. Use a unique item name.",
      "Usage: give <mod item> <positive whole-number quantity>.",
      "Shipping property metadata is unavailable.",
      "Shipping area metadata is unavailable.",
      "Complete Manny's introduction and register in SON first.",
      "SON registration complete.",
      "Order received. Son's Shipping will text when it arrives.",
      "Pickup requested. Keep each prototype for the shipping van.",
      "Strain save is not ready.",
      "Unknown prototype strain.",
      "Shipping order history is full.",
      "The cart changed. Refresh the SON receipt before buying.",
      "This item is not available in the native registry.",
      "The van can hold at most ",
      " of ",
      " per item order.",
      "Order {0} booked for {1}. ",
      "Complimentary delivery. No payment due.",
      "Paid {0} from your bank.",
      "Cash is charged only for the items you collect.",
      "Free supplies are booked, but the van could not park. Clear the property's loading dock and try again.",
      "Order {0}: free Onator supplies are at {1} now. No payment due.",
      "Book each strain once, with at least one sample selected.",
      "Shipping pickup history is full.",
      "This strain is no longer eligible for registration.",
      "A pickup for that strain is already booked.",
      "Carry two matching prototype syringes in one stack when booking their pickup.",
      "Carry the selected prototype when booking its pickup.",
      "Pickup {0} booked for {1}. ",
      "Registration fees: {0}. Deposit two matching prototypes per spore strain, or one prototype per other strain, in the van's sample slot.",
      "Choose a currently owned property.",
      "Choose an owned property with a vehicle slot for SON shipping.",
      "Order {0}: your prepaid leftovers are in a cardboard box beside the delivery area at {1}.",
      "Order {0} left with uncollected cargo. Reply to retry at the next shipping window or decline ",
      "and refund its uncollected value.",
      "without a charge.",
      "The dock for {0} was unavailable. Your cargo is rebooked without another charge.\n",
      "Order {0} still has cargo. We leave {1} at {2}.",
      "Pickup {0} has uncollected samples. Reply to retry at the next shipping window or cancel and refund the unfulfilled fees.",
      "Pickup {0} moved to the next shipping window because the dock was unavailable. No additional fee.\n",
      "We still need samples for pickup {0}. Departure is {1}.",
      "Son's Shipping is at {0}. Your van is ready at the loading dock.",
      "Order {0} rebooked for {1}. Previous payments remain credited.\n",
      "Only scheduled or missed cargo can be cancelled.",
      "Order {0} cancelled. Uncollected prepaid value refunded to your bank: {1}.",
      "This pickup has not missed its window.",
      "Pickup {0} rebooked for {1}. No additional fee.\n",
      "Pickup {0} cancelled. Unfulfilled registration fees refunded: {1}.",
      "Instant delivery is enabled. The van will park as soon as a safe vehicle slot is available.",
      "Shipping notice text is not ready.",
      "Retry delivery {0}",
      "Cancel delivery {0}",
      "Retry pickup {0}",
      "Cancel pickup {0}",
      "Order {0} to {1}. ",
      "Pickup {0} at {1}. ",
      "There are no scheduled or missed deliveries, or pickups to manage.",
      "Choose a delivery or pickup below.",
      "More shipping requests",
      "This shipping window has ended. A new booking is needed.",
      "Van ETA: ",
      "about ",
      " after ",
      "Van ETA: about ",
      " of open shipping time remaining.",
      "Van ETA: dispatching now.",
      " (in-game dispatch time).",
      " Shipping hours {0:00}:00-{1:00}:00; waits pause outside this window.",
      " Driving or a blocked dock can add time.",
      " A blocked dock can add time.",
      "today",
      "tomorrow",
      "in {0} days",
      "{0} real second{1}",
      "{0} real minute{1}",
      " {0} second{1}",
      "Clicking a title will execute the command and copy it to your clipboard.",
      "Heard you’ve been making a name for yourself.\n\nThere’s a private network some of the better growers, cooks, and suppliers around here use. They’ve got access to equipment and ingredients most people around here don’t even know exist.\n\nCome by the warehouse when you get a chance. Bring your phone.",
      "Welcome to Strain-O-Nator! Reach Bagman I, unlock the warehouse, and make a mix of at least 3 ingredients on any drug to unlock SON. This can be bypassed by typing bypasssonrequirements in the console or enabling BypassSONRequirements in the config file (false by default). Click the command in this message to run it immediately.",
      "Manage my deliveries and pickups",
      "{0} - Adds {1} to your inventory.",
   };
}

// Track one optional detail row; only this mod's direct SON texts are shown or reset.
internal sealed class SonMessageVisibility(string senderId)
{
   /// <summary>
   /// Refresh passes Time.unscaledTime to this gate: non-forced work is skipped when TryEnter
   /// refuses, and a warning is logged only when Failed returns true.
   /// </summary>
   private readonly RuntimeRetryGate _gate = new(.25f);
   /// <summary>
   /// The last conversation and row this instance made visible or hidden, and whether that row was
   /// left hidden; Forget resets all three together.
   /// </summary>
   private MSGConversation? _conversation;
   private UnityEngine.RectTransform? _entry;
   private bool _hidden;

   /// <summary>
   /// An instance owns nothing unless its sender id is one of the two SON ids, and even then the
   /// conversation's sender NPC id must match that id exactly, using an ordinal comparison.
   /// </summary>
   private bool Owns(MSGConversation conversation) => (senderId == "strainonator.console" || senderId == "strainonator.sons.shipping") &&
      string.Equals(conversation._sender?._npcId, senderId, StringComparison.Ordinal);

   internal void MessageCommitted(MSGConversation conversation, Il2CppScheduleOne.Messaging.Message message)
   {
      // The message must be found in history by native pointer identity, not by equal text, so an
      // earlier message with the same wording does not count; a null history also counts as not
      // recorded.
      if (!Owns(conversation) || string.IsNullOrWhiteSpace(message.text) ||
         conversation._messageHistory?.ToArray().Any(saved => saved is not null && saved.Pointer == message.Pointer) != true)
         throw new InvalidOperationException(ModText.T("The phone message was not recorded; retrying delivery."));
      // If the conversation UI has not been built yet there is no row to show, so nothing is
      // recorded.
      if (!conversation.uiCreated || conversation.entry == null) return;
      conversation.SetEntryVisibility(true);
      // Both the conversation's own entry visibility and the row's active state are set; SetActive
      // is only called when the state actually changes.
      if (!conversation.entry.gameObject.activeSelf) conversation.entry.gameObject.SetActive(true);
      _conversation = conversation; _entry = conversation.entry; _hidden = false;
   }

   // The contact's row shows once it holds a SON text and stays hidden while the conversation is empty.
   internal void Refresh(S1API.Entities.NPC? contact, bool force)
   {
      if (contact == null) { Forget(); return; }
      // A forced refresh skips the gate check but still reports success or failure to the gate
      // afterwards.
      if (!force && !_gate.TryEnter(UnityEngine.Time.unscaledTime)) return;
      try
      {
         var conversation = contact.gameObject?.GetComponent<Il2CppScheduleOne.NPCs.NPC>()?.MSGConversation;
         if (conversation is null || !Owns(conversation) || !conversation.uiCreated || conversation.entry == null)
         {
            // A missing, foreign or UI-less conversation is a normal outcome, so the gate is
            // marked successful rather than failed.
            Forget(); _gate.Succeeded(); return;
         }
         // A null history makes this comparison false, so the row is treated as empty and hidden.
         var shown = conversation._messageHistory?.Count > 0;
         conversation.SetEntryVisibility(shown);
         if (conversation.entry.gameObject.activeSelf != shown) conversation.entry.gameObject.SetActive(shown);
         _conversation = conversation; _entry = conversation.entry; _hidden = !shown;
         _gate.Succeeded();
      }
      catch (Exception exception)
      {
         if (_gate.Failed(UnityEngine.Time.unscaledTime, exception.Message))
            BrateVoMod.Log.Warning("SON message row: " + exception.Message);
      }
   }

   private void Forget() { _conversation = null; _entry = null; _hidden = false; }

   internal void Clear()
   {
      Forget();
      // Unlike Forget, Clear also resets the retry gate.
      _gate.Reset();
   }
}
