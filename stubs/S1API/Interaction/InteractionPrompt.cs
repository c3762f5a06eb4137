// Stand-in for S1API.Interaction.InteractionPrompt: an "interact" prompt on a GameObject, over the game's InteractableObject.
using Il2CppScheduleOne.Interaction;
using UnityEngine;

namespace S1API.Interaction
{
    public sealed class InteractionPrompt : IDisposable
    {
        private InteractionPrompt(GameObject target, string message, float range, int priority, InteractionPromptState state, Action started)
        {
            Target = target;
            Priority = priority;
            Interactable = target.AddComponent<InteractableObject>();
            Interactable.MaxInteractionRange = range;
            if (started != null) Interactable.onInteractStart.AddListener(new UnityEngine.Events.UnityAction(started));
            SetMessage(message);
            SetState(state);
        }

        public GameObject Target { get; }
        public InteractableObject Interactable { get; private set; }
        public int Priority { get; }
        public InteractionPromptState State { get; private set; }

        public static Builder CreateBuilder(GameObject target) => new(target);

        public void SetMessage(string message)
        {
            if (Interactable != null) Interactable.SetMessage(message ?? "");
        }

        public void SetState(InteractionPromptState state)
        {
            State = state;
            if (Interactable == null) return;
            Interactable.SetInteractableState(state switch
            {
                InteractionPromptState.Enabled => InteractableObject.EInteractableState.Default,
                InteractionPromptState.Disabled => InteractableObject.EInteractableState.Invalid,
                _ => InteractableObject.EInteractableState.Disabled
            });
        }

        public void Dispose()
        {
            if (Interactable == null) return;
            Interactable.onInteractStart.RemoveAllListeners();
            UnityEngine.Object.Destroy(Interactable);
            Interactable = null;
        }

        public sealed class Builder
        {
            private readonly GameObject _target;
            private string _message = "";
            private float _range = 5f;
            private int _priority;
            private InteractionPromptState _state = InteractionPromptState.Enabled;
            private Action _started;

            internal Builder(GameObject target) => _target = target ?? throw new ArgumentNullException(nameof(target));

            public Builder WithMessage(string message)
            {
                _message = message;
                return this;
            }

            public Builder WithRange(float range)
            {
                _range = range;
                return this;
            }

            public Builder WithPriority(int priority)
            {
                _priority = priority;
                return this;
            }

            public Builder WithState(InteractionPromptState state)
            {
                _state = state;
                return this;
            }

            public Builder OnInteractionStarted(Action started)
            {
                _started += started;
                return this;
            }

            public InteractionPrompt Build() => new(_target, _message, _range, _priority, _state, _started);
        }
    }
}
