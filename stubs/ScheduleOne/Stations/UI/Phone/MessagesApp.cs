// Stand-in for Il2CppScheduleOne.UI.Phone.Messages.MessagesApp: the phone messages app: its conversation list and the open conversation.
using Il2CppScheduleOne.Messaging;
using UnityEngine;

namespace Il2CppScheduleOne.UI.Phone.Messages;

public class MessagesApp : Il2CppScheduleOne.DevUtilities.PlayerSingleton<MessagesApp>
{
    public RectTransform conversationContainer;
    public GameObject conversationContainerPrefab;
    public MSGConversation currentConversation;
}
