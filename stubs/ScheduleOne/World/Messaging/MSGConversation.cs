// Stand-in for Il2CppScheduleOne.Messaging.MSGConversation: an NPC's phone conversation keeping its message history, sendable messages and replies (the player's choice runs its callback), its UI made in the Messages app, shown while it is open, with its composer offering the sendable messages.
using System.Runtime.CompilerServices;

namespace Il2CppScheduleOne.Messaging
{
    public class MSGConversation : Il2CppSystem.Object
    {
        public string contactName = string.Empty;

        public ConversationSender _sender;

        public Il2CppSystem.Collections.Generic.List<Message> _messageHistory = new();

        public Il2CppSystem.Collections.Generic.List<SendableMessage> _sendables = new();

        public Il2CppSystem.Collections.Generic.List<Response> currentResponses = new();

        public Il2CppScheduleOne.UI.Phone.Messages.MessageSenderInterface senderInterface;

        public bool uiCreated;

        public bool IsOpen { get; protected set; }

        public bool isKnown { get; protected set; }

        public bool EntryVisible { get; protected set; } = true;

        public UnityEngine.RectTransform entry;

        public UnityEngine.RectTransform container;

        public UnityEngine.RectTransform bubbleContainer;

        public UnityEngine.RectTransform responseContainer;

        public Il2CppSystem.Collections.Generic.List<UnityEngine.RectTransform> responseRects;

        public Action<Message> onMessageRendered;

        public MSGConversation()
        {
        }

        public MSGConversation(Il2CppScheduleOne.NPCs.NPC npc, string contactName)
        {
            this.contactName = contactName;
            _sender = new ConversationSender(npc);
        }

        public void SendMessage(Message message, bool notify = true, bool network = true)
        {
            if (message == null)
            {
                return;
            }
            _messageHistory.Add(message);
            onMessageRendered?.Invoke(message);
        }

        public SendableMessage CreateSendableMessage(string text)
        {
            var sendable = new SendableMessage(text, this);
            _sendables.Add(sendable);
            return sendable;
        }

        public void ShowResponses(Il2CppSystem.Collections.Generic.List<Response> responses, float showResponseDelay = 0f, bool network = true)
        {
            currentResponses = new Il2CppSystem.Collections.Generic.List<Response>();
            foreach (var response in responses)
            {
                currentResponses.Add(response);
            }
        }

        // The player taps a reply: it is said (unless the reply says otherwise), the replies go, its callback runs.
        public void ResponseChosen(Response r, bool network)
        {
            if (!r.disableDefaultResponseBehaviour)
            {
                SendMessage(new Message(r.text, Message.ESenderType.Player, true, UnityEngine.Random.Range(int.MinValue, int.MaxValue)), false, network);
                ClearResponses(network);
            }
            r.callback?.Invoke();
        }

        public void ClearResponses(bool network = false) => currentResponses = new Il2CppSystem.Collections.Generic.List<Response>();

        public void SetIsKnown(bool known) => isKnown = known;

        public void SetEntryVisibility(bool visible) => EntryVisible = visible;

        public void EnsureUIExists()
        {
            if (!uiCreated)
            {
                CreateUI();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateUI()
        {
            var app = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.UI.Phone.Messages.MessagesApp>.Instance;
            if (app == null || app.conversationContainer == null || app.conversationContainerPrefab == null)
            {
                return;
            }
            container = UnityEngine.Object.Instantiate(app.conversationContainerPrefab, app.conversationContainer, false).GetComponent<UnityEngine.RectTransform>();
            container.name = contactName;
            bubbleContainer = container.Find("Bubbles") as UnityEngine.RectTransform;
            responseContainer = container.Find("Responses") as UnityEngine.RectTransform;
            responseRects ??= new Il2CppSystem.Collections.Generic.List<UnityEngine.RectTransform>();
            senderInterface = container.GetComponentInChildren<Il2CppScheduleOne.UI.Phone.Messages.MessageSenderInterface>(true);
            if (senderInterface != null)
            {
                senderInterface.Sendables = _sendables;
            }
            uiCreated = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetOpen(bool open)
        {
            IsOpen = open;
            if (open)
            {
                EnsureUIExists();
            }
            container?.gameObject.SetActive(open);
            if (open)
            {
                senderInterface?.UpdateSendables();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load(Il2CppScheduleOne.Persistence.Datas.MSGConversationData data)
        {
            if (data == null)
            {
                return;
            }
            isKnown = data.Read || isKnown;
            _messageHistory.Clear();
            foreach (var saved in data.MessageHistory)
            {
                _messageHistory.Add(new Message(saved.Text, (Message.ESenderType)saved.Sender, saved.EndOfChain, saved.MessageId));
            }
        }
    }

    public class ConversationSender : Il2CppSystem.Object
    {
        public string _npcId;

        private readonly Il2CppScheduleOne.NPCs.NPC _npc;

        public ConversationSender(Il2CppScheduleOne.NPCs.NPC npc)
        {
            _npc = npc;
            _npcId = npc?.ID;
        }

        public bool TryGetNPC(out Il2CppScheduleOne.NPCs.NPC npc)
        {
            npc = _npc;
            return npc != null;
        }
    }
}
