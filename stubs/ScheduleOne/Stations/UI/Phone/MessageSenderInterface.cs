// Stand-in for Il2CppScheduleOne.UI.Phone.Messages.MessageSenderInterface: the message composer offering a conversation's sendable messages.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Messaging;

namespace Il2CppScheduleOne.UI.Phone.Messages;

public class MessageSenderInterface : UnityEngine.MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<SendableMessage> Sendables = new Il2CppSystem.Collections.Generic.List<SendableMessage>();
    public Il2CppSystem.Collections.Generic.List<SendableMessage> VisibleSendables = new Il2CppSystem.Collections.Generic.List<SendableMessage>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSendables()
    {
        VisibleSendables.Clear();
        foreach (var message in Sendables)
        {
            VisibleSendables.Add(message);
        }
    }
}
