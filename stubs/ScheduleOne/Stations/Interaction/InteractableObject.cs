// Stand-in for Il2CppScheduleOne.Interaction.InteractableObject: an object the player looks at and interacts with, with a prompt and events.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppScheduleOne.Interaction;

public class InteractableObject : MonoBehaviour
{
    public enum EInteractionType
    {
        Key_Press,
        LeftMouse_Click
    }

    public enum EInteractableState
    {
        Default,
        Invalid,
        Disabled,
        Label
    }

    public string message = "<Message>";
    public EInteractionType _interactionType;
    public EInteractableState _interactionState;
    public float MaxInteractionRange = 5f;
    public bool LimitInteractionAngle;
    public bool RequiresUniqueClick;
    public int Priority;
    public Transform displayLocationPoint;
    public Collider displayLocationCollider;
    public UnityEvent onInteractStart = new UnityEvent();
    public bool IsShowingMessage;
    public bool IsInteracting;

    public void SetMessage(string msg) => message = msg;

    public void SetInteractionType(EInteractionType type) => _interactionType = type;

    public void SetInteractableState(EInteractableState state) => _interactionState = state;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage()
    {
        IsShowingMessage = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartInteract()
    {
        if (_interactionState != EInteractableState.Default)
        {
            return;
        }
        IsInteracting = true;
        onInteractStart?.Invoke();
    }
}
