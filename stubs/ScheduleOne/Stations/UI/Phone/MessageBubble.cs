// Stand-in for Il2CppScheduleOne.UI.Phone.Messages.MessageBubble: one message bubble in a conversation: its text, side and content label.
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.Phone.Messages;

public class MessageBubble : UnityEngine.MonoBehaviour
{
    public enum Alignment
    {
        Center,
        Left,
        Right
    }

    public Alignment alignment = Alignment.Left;
    public string text = string.Empty;
    public Text content;
}
