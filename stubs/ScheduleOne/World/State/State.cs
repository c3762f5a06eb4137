// Stand-in for Il2CppScheduleOne.State: interaction states pushed on their default parent's stack, and the player-control properties they apply.
using System.Runtime.CompilerServices;

namespace Il2CppScheduleOne.State
{
    public class StateParent : Il2CppSystem.Object
    {
        public static readonly StateParent Default = new();

        public Il2CppSystem.Collections.Generic.List<State> Stack = new();
    }

    public class State : Il2CppSystem.Object
    {
        public StateParent _defaultParent = StateParent.Default;

        public StateProperties Properties = new();

        public Il2CppSystem.Action OnAddedToStack;

        public Il2CppSystem.Action OnRemovedFromStack;

        public bool IsOnStack => _defaultParent != null && _defaultParent.Stack.Contains(this);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PushToDefaultParent()
        {
            if (_defaultParent == null || IsOnStack)
            {
                return;
            }
            _defaultParent.Stack.Add(this);
            StatePropertiesTransitionHandler.Apply(Properties);
            OnAddedToStack?.Invoke();
        }

        public void RemoveFromDefaultParent()
        {
            if (_defaultParent == null || !_defaultParent.Stack.Remove(this))
            {
                return;
            }
            var stack = _defaultParent.Stack;
            StatePropertiesTransitionHandler.Apply(stack.Count > 0 ? stack[stack.Count - 1].Properties : new StateProperties());
            OnRemovedFromStack?.Invoke();
        }
    }

    public class StateProperties : Il2CppSystem.Object
    {
        public enum EMovementState
        {
            Free,
            Locked,
        }

        public EMovementState Movement;

        /// <summary>
        /// In this stub a transition only records the target properties, with a null target
        /// becoming a default one, and ignores the old ones. Nothing is applied to the player, so a
        /// Locked movement state leaves PlayerMovement.CanMove true. The game applies these
        /// properties to the player during a transition.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Transition(StateProperties from, StateProperties to)
        {
            StatePropertiesTransitionHandler._currentProperties = to ?? new StateProperties();
        }
    }

    public static class StatePropertiesTransitionHandler
    {
        public static StateProperties _currentProperties = new();

        public static void Apply(StateProperties properties) => StateProperties.Transition(_currentProperties, properties);
    }
}
