// Stand-in for Il2CppScheduleOne.Messaging messages: a sent message, a message the player can send (with its show check; sent in its conversation, then its callback) and a reply option.
namespace Il2CppScheduleOne.Messaging
{
    public class Message : Il2CppSystem.Object
    {
        public enum ESenderType
        {
            Player,
            Other,
        }

        public int messageId;

        public string text;

        public ESenderType sender;

        public bool endOfGroup;

        public Message()
        {
        }

        public Message(string text, ESenderType type, bool endOfGroup = false, int messageId = -1)
        {
            this.text = text;
            sender = type;
            this.endOfGroup = endOfGroup;
            this.messageId = messageId;
        }
    }

    public class SendableMessage : Il2CppSystem.Object
    {
        public class BoolCheck : Il2CppSystem.Object
        {
            private readonly Func<SendableMessage, bool> _check;

            public BoolCheck(Func<SendableMessage, bool> check)
            {
                _check = check;
            }

            public bool Invoke(SendableMessage message) => _check == null || _check(message);

            public static implicit operator BoolCheck(Func<SendableMessage, bool> check) => check == null ? null : new BoolCheck(check);
        }

        public string Text;

        public BoolCheck ShouldShowCheck;

        public Il2CppSystem.Action onSent;

        public MSGConversation msg;

        public SendableMessage(string text, MSGConversation msg)
        {
            Text = text;
            this.msg = msg;
        }

        public bool ShouldShow() => ShouldShowCheck == null || ShouldShowCheck.Invoke(this);

        // The player sends it: said in the conversation, then its callback runs.
        public void Send(bool network)
        {
            msg?.SendMessage(new Message(Text, Message.ESenderType.Player, true), true, network);
            onSent?.Invoke();
        }
    }

    public class Response : Il2CppSystem.Object
    {
        public string text;

        public string label;

        public Il2CppSystem.Action callback;

        public bool disableDefaultResponseBehaviour;

        public Response()
        {
        }

        public Response(string text, string label, Il2CppSystem.Action callback = null, bool disableDefaultResponseBehaviour = false)
        {
            this.text = text;
            this.label = label;
            this.callback = callback;
            this.disableDefaultResponseBehaviour = disableDefaultResponseBehaviour;
        }
    }
}
