// Stand-in for Il2CppScheduleOne.UI.Phone.Messages.MessageSenderInterface: the message composer offering a conversation's sendable messages, a bubble with a button for each one shown; tapping one sends it.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Messaging;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.Phone.Messages;

public class MessageSenderInterface : UnityEngine.MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<SendableMessage> Sendables = new Il2CppSystem.Collections.Generic.List<SendableMessage>();
    public Il2CppSystem.Collections.Generic.List<SendableMessage> VisibleSendables = new Il2CppSystem.Collections.Generic.List<SendableMessage>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSendables()
    {
        VisibleSendables.Clear();
        foreach (var bubble in GetComponentsInChildren<MessageBubble>(true))
        {
            Destroy(bubble.gameObject);
        }
        foreach (var message in Sendables)
        {
            if (!message.ShouldShow())
            {
                continue;
            }
            VisibleSendables.Add(message);
            var bubble = new UnityEngine.GameObject("Sendable").AddComponent<MessageBubble>();
            bubble.transform.SetParent(transform, false);
            bubble.alignment = MessageBubble.Alignment.Right;
            bubble.text = message.Text;
            bubble.gameObject.AddComponent<Button>().onClick.AddListener((System.Action)(() =>
            {
                message.Send(true);
                UpdateSendables();
            }));
        }
    }
}
