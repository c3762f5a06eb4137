// The example world's phone: the player's phone with its home screen, the Messages app (a conversation's bubbles,
// replies and composer), the call manager, the dialogue canvas, the missions' quest icon, the phone conversations of
// Manny and the supplier, and Manny's talk.
using Il2CppScheduleOne.Calling;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Messages;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class ExampleWorld
{
    /// <summary>
    /// Wires the local player's phone, messaging, calls, dialogue and quest icons, then gives Manny
    /// a one-node talk.
    /// </summary>
    private void BuildPhone()
    {
        var phone = Child(Player.Local, "Phone").AddComponent<Phone>();
        phone.phoneModel = Child(phone, "Phone model");
        Model(phone.phoneModel.transform, "Body", "Phone case");
        Model(phone.phoneModel.transform, "Screen", "Phone screen");
        Child(phone, "HomeScreen").AddComponent<HomeScreen>();
        var messages = Child(phone, "Messages").AddComponent<MessagesApp>();
        messages.conversationContainer = Child(messages, "Conversations").AddComponent<RectTransform>();
        // The conversation prefab is hidden, with its bubbles, responses and sender as children.
        // It is made with a plain new GameObject, not Inactive, so it is not kept across scene
        // loads.
        messages.conversationContainerPrefab = new GameObject("Conversation");
        messages.conversationContainerPrefab.SetActive(false);
        messages.conversationContainerPrefab.AddComponent<RectTransform>();
        Child(messages.conversationContainerPrefab.transform, "Bubbles").AddComponent<RectTransform>();
        Child(messages.conversationContainerPrefab.transform, "Responses").AddComponent<RectTransform>();
        Child(messages.conversationContainerPrefab.transform, "Sender").AddComponent<MessageSenderInterface>();
        World.AddComponent<CallManager>();
        Child(World.transform, "DialogueCanvas").AddComponent<DialogueCanvas>();
        var icon = new GameObject("QuestIcon").AddComponent<RectTransform>();
        Child(icon, "Background").AddComponent<Image>();
        // The fill's sprite covers a whole 2 × 2 blank texture, centred.
        Child(icon, "Fill").AddComponent<Image>().sprite = Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), new Vector2(.5f, .5f));
        // Every default quest points at this same icon object.
        foreach (var quest in QuestManager.Instance.DefaultQuests) quest.IconPrefab = icon;
        // The loop walks a copy of the registry, and only Manny and the supplier get a default
        // message conversation.
        foreach (var npc in NPCManager.NPCRegistry.ToArray())
            if (npc.ID is "manny_oakfield" or "albert_hoover") npc.CreateAndAssignDefaultMessageConversation();
        var talk = ScriptableObject.CreateInstance<Conversation>();
        talk.name = "Manny";
        // The talk has a single node, labelled ENTRY.
        talk.DialogueNodeData.Add(new DialogueNodeData { Guid = "manny-entry", DialogueNodeLabel = "ENTRY", DialogueText = "What do you want?" });
        // First throws if Manny is not registered.
        NPCManager.NPCRegistry.ToArray().First(n => n.ID == "manny_oakfield").GetComponent<DialogueController>()._genericConversation = talk;
    }
}
