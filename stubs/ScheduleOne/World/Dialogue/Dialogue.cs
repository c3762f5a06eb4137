// Stand-in for Il2CppScheduleOne.Dialogue: an NPC's dialogue handler and controller, the dialogue canvas, and conversation (node graph) assets.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppScheduleOne.Dialogue
{
    public class Conversation : UnityEngine.ScriptableObject
    {
        public bool allowExit = true;

        public Il2CppSystem.Collections.Generic.List<NodeLinkData> NodeLinks = new();

        public Il2CppSystem.Collections.Generic.List<BranchNodeData> BranchNodeData = new();

        public Il2CppSystem.Collections.Generic.List<DialogueNodeData> DialogueNodeData = new();

        public void SetAllowExit(bool allowed) => allowExit = allowed;

        public DialogueNodeData GetDialogueNodeByLabel(string label)
        {
            foreach (var node in DialogueNodeData)
            {
                if (node != null && node.DialogueNodeLabel == label)
                {
                    return node;
                }
            }
            return null;
        }

        public DialogueNodeData GetDialogueNodeByGUID(string guid)
        {
            foreach (var node in DialogueNodeData)
            {
                if (node != null && node.Guid == guid)
                {
                    return node;
                }
            }
            return null;
        }
    }

    public class NodeLinkData : Il2CppSystem.Object
    {
        public string BaseChoiceOrOptionGUID;
        public string TargetNodeGuid;
    }

    public class BranchNodeData : Il2CppSystem.Object
    {
    }

    public class DialogueNodeData : Il2CppSystem.Object
    {
        public string Guid;
        public string DialogueNodeLabel;
        public string DialogueText;
        public Il2CppReferenceArray<DialogueChoiceData> choices = new(0);
    }

    public class DialogueChoiceData : Il2CppSystem.Object
    {
        public string Guid;
        public string ChoiceText;
        public string ChoiceLabel;
        public bool ShowWorldspaceDialogue = true;
    }

    public class WorldspaceDialogueRenderer : UnityEngine.MonoBehaviour
    {
        public string ShownText { get; protected set; } = string.Empty;

        public void ShowText(string text, float duration = 0f) => ShownText = text ?? string.Empty;

        public void HideText() => ShownText = string.Empty;
    }

    public class DialogueHandler : UnityEngine.MonoBehaviour
    {
        public static Conversation ActiveDialogue { get; protected set; }

        public Il2CppScheduleOne.NPCs.NPC NPC;

        public WorldspaceDialogueRenderer WorldspaceRend;

        public DialogueNodeData CurrentNode { get; protected set; }

        public bool IsDialogueInProgress { get; protected set; }

        public void StartDialogue(Conversation container, bool enableDialogueBehaviour = true, string entryNodeLabel = "ENTRY")
        {
            if (container == null)
            {
                return;
            }
            ActiveDialogue = container;
            IsDialogueInProgress = true;
            CurrentNode = container.GetDialogueNodeByLabel(entryNodeLabel);
            DialogueCanvas.Instance?.StartDialogue(this, CurrentNode?.DialogueText ?? string.Empty);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChoiceSelected(int choiceIndex)
        {
            var choices = CurrentNode?.choices;
            if (ActiveDialogue == null || choices == null || choiceIndex < 0 || choiceIndex >= choices.Length)
            {
                return;
            }
            var choice = choices[choiceIndex];
            NodeLinkData link = null;
            foreach (var candidate in ActiveDialogue.NodeLinks)
            {
                if (candidate != null && candidate.BaseChoiceOrOptionGUID == choice.Guid)
                {
                    link = candidate;
                }
            }
            var next = link != null ? ActiveDialogue.GetDialogueNodeByGUID(link.TargetNodeGuid) : null;
            if (next == null)
            {
                EndDialogue();
                return;
            }
            CurrentNode = next;
            DialogueCanvas.Instance?.StartDialogue(this, next.DialogueText);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EndDialogue()
        {
            if (!IsDialogueInProgress)
            {
                return;
            }
            IsDialogueInProgress = false;
            CurrentNode = null;
            ActiveDialogue = null;
            DialogueCanvas.Instance?.EndDialogue();
        }

        public void ShowWorldspaceDialogue(string text, float duration)
        {
            if (WorldspaceRend == null)
            {
                WorldspaceRend = new WorldspaceDialogueRenderer();
            }
            WorldspaceRend.ShowText(text, duration);
        }

        public void HideWorldspaceDialogue() => WorldspaceRend?.HideText();
    }

    public class DialogueController : UnityEngine.MonoBehaviour
    {
        public class DialogueChoice : Il2CppSystem.Object
        {
            public delegate bool ShouldShowCheck(bool enabled);

            public bool Enabled = true;

            public string ChoiceText = string.Empty;

            public bool ShowWorldspaceDialogue = true;

            public UnityEngine.Events.UnityEvent onChoosen = new();

            public int Priority;

            public ShouldShowCheck shouldShowCheck;
        }

        public Conversation _genericConversation;

        public Il2CppSystem.Collections.Generic.List<DialogueChoice> Choices = new();

        public void AddDialogueChoice(DialogueChoice choice, int priority = 0)
        {
            if (choice == null)
            {
                return;
            }
            choice.Priority = priority;
            var index = 0;
            while (index < Choices.Count && Choices[index].Priority >= priority)
            {
                index++;
            }
            Choices.Insert(index, choice);
        }
    }

    public class DialogueCanvas : Il2CppScheduleOne.DevUtilities.Singleton<DialogueCanvas>
    {
        public DialogueHandler CurrentHandler { get; protected set; }

        public string CurrentText { get; protected set; } = string.Empty;

        public bool IsOpen { get; protected set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartDialogue(DialogueHandler handler, string text)
        {
            CurrentHandler = handler;
            CurrentText = text ?? string.Empty;
            IsOpen = true;
        }

        public void EndDialogue()
        {
            CurrentHandler = null;
            CurrentText = string.Empty;
            IsOpen = false;
        }
    }
}
