// Stand-in for UnityEngine.EventSystems (EventSystem, UIBehaviour, BaseRaycaster, event data, RaycastResult, handler interfaces, EventTrigger, ExecuteEvents): selection and event dispatch to handlers; UI raycasts find nothing.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public UIBehaviour()
        {
        }

        public UIBehaviour(IntPtr pointer) : base(pointer)
        {
        }

        public virtual bool IsActive() => isActiveAndEnabled;

        public bool IsDestroyed() => !this;
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        public BaseRaycaster()
        {
        }

        public BaseRaycaster(IntPtr pointer) : base(pointer)
        {
        }

        public virtual Camera eventCamera => null;

        public virtual void Raycast(PointerEventData eventData, Il2CppSystem.Collections.Generic.List<RaycastResult> resultAppendList)
        {
        }
    }

    public class EventSystem : UIBehaviour
    {
        private static EventSystem _current;
        private GameObject _selected;

        public EventSystem()
        {
        }

        public EventSystem(IntPtr pointer) : base(pointer)
        {
        }

        public static EventSystem current
        {
            get => _current ? _current : null;
            set => _current = value;
        }

        public GameObject currentSelectedGameObject => _selected ? _selected : null;

        public bool alreadySelecting { get; private set; }

        public bool isFocused => Application.isFocused;

        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();

        private void Awake()
        {
            if (_current == null)
            {
                _current = this;
            }
        }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (alreadySelecting || selected == _selected)
            {
                return;
            }
            alreadySelecting = true;
            var previous = _selected;
            _selected = selected;
            if (previous)
            {
                ExecuteEvents.Execute<IDeselectHandler>(previous, pointer, (h, d) => h.OnDeselect(d));
            }
            if (selected)
            {
                ExecuteEvents.Execute<ISelectHandler>(selected, pointer, (h, d) => h.OnSelect(d));
            }
            alreadySelecting = false;
        }

        public void RaycastAll(PointerEventData eventData, Il2CppSystem.Collections.Generic.List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var raycaster in FindObjectsOfType<BaseRaycaster>())
            {
                if (raycaster.isActiveAndEnabled)
                {
                    raycaster.Raycast(eventData, raycastResults);
                }
            }
        }

        public bool IsPointerOverGameObject() => false;

        public bool IsPointerOverGameObject(int pointerId) => false;
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        public BaseInputModule()
        {
        }

        public BaseInputModule(IntPtr pointer) : base(pointer)
        {
        }
    }

    public abstract class AbstractEventData : Il2CppSystem.Object
    {
        public bool used { get; protected set; }

        public virtual void Use() => used = true;

        public virtual void Reset() => used = false;
    }

    public class BaseEventData : AbstractEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
            this.eventSystem = eventSystem;
        }

        public EventSystem eventSystem { get; }

        public BaseInputModule currentInputModule => eventSystem?.currentInputModule;
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public Vector2 position { get; set; }

        public Vector2 delta { get; set; }

        public Vector2 scrollDelta { get; set; }

        public int pointerId { get; set; } = -1;

        public InputButton button { get; set; }

        public bool dragging { get; set; }

        public RaycastResult pointerPressRaycast { get; set; }

        public Il2CppSystem.Collections.Generic.List<GameObject> hovered { get; set; } = new();

        public Camera pressEventCamera => pointerPressRaycast.module?.eventCamera;

        public enum InputButton
        {
            Left,
            Right,
            Middle,
        }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }

        public BaseRaycaster module { get; set; }

        public float distance { get; set; }

        public float index { get; set; }

        public int depth { get; set; }

        public int sortingOrder { get; set; }

        public Vector3 worldPosition { get; set; }

        public Vector2 screenPosition { get; set; }

        public void Clear() => this = default;
    }

    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IInitializePotentialDragHandler : IEventSystemHandler
    {
        void OnInitializePotentialDrag(PointerEventData eventData);
    }

    public interface IBeginDragHandler : IEventSystemHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler : IEventSystemHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }

    public interface IDropHandler : IEventSystemHandler
    {
        void OnDrop(PointerEventData eventData);
    }

    public interface IScrollHandler : IEventSystemHandler
    {
        void OnScroll(PointerEventData eventData);
    }

    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public interface IDeselectHandler : IEventSystemHandler
    {
        void OnDeselect(BaseEventData eventData);
    }

    public interface ISubmitHandler : IEventSystemHandler
    {
        void OnSubmit(BaseEventData eventData);
    }

    public interface ICancelHandler : IEventSystemHandler
    {
        void OnCancel(BaseEventData eventData);
    }

    public interface IUpdateSelectedHandler : IEventSystemHandler
    {
        void OnUpdateSelected(BaseEventData eventData);
    }

    public enum EventTriggerType
    {
        PointerEnter = 0,
        PointerExit = 1,
        PointerDown = 2,
        PointerUp = 3,
        PointerClick = 4,
        Drag = 5,
        Drop = 6,
        Scroll = 7,
        UpdateSelected = 8,
        Select = 9,
        Deselect = 10,
        Move = 11,
        InitializePotentialDrag = 12,
        BeginDrag = 13,
        EndDrag = 14,
        Submit = 15,
        Cancel = 16,
    }

    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler, IScrollHandler, ISelectHandler, IDeselectHandler, ISubmitHandler, ICancelHandler, IUpdateSelectedHandler, IInitializePotentialDragHandler
    {
        public EventTrigger()
        {
        }

        public EventTrigger(IntPtr pointer) : base(pointer)
        {
        }

        public Il2CppSystem.Collections.Generic.List<Entry> triggers { get; set; } = new();

        public Il2CppSystem.Collections.Generic.List<Entry> delegates
        {
            get => triggers;
            set => triggers = value;
        }

        private void Execute(EventTriggerType id, BaseEventData eventData)
        {
            foreach (var entry in triggers.ToArray())
            {
                if (entry.eventID == id)
                {
                    entry.callback?.Invoke(eventData);
                }
            }
        }

        public virtual void OnPointerEnter(PointerEventData eventData) => Execute(EventTriggerType.PointerEnter, eventData);

        public virtual void OnPointerExit(PointerEventData eventData) => Execute(EventTriggerType.PointerExit, eventData);

        public virtual void OnPointerDown(PointerEventData eventData) => Execute(EventTriggerType.PointerDown, eventData);

        public virtual void OnPointerUp(PointerEventData eventData) => Execute(EventTriggerType.PointerUp, eventData);

        public virtual void OnPointerClick(PointerEventData eventData) => Execute(EventTriggerType.PointerClick, eventData);

        public virtual void OnBeginDrag(PointerEventData eventData) => Execute(EventTriggerType.BeginDrag, eventData);

        public virtual void OnDrag(PointerEventData eventData) => Execute(EventTriggerType.Drag, eventData);

        public virtual void OnEndDrag(PointerEventData eventData) => Execute(EventTriggerType.EndDrag, eventData);

        public virtual void OnDrop(PointerEventData eventData) => Execute(EventTriggerType.Drop, eventData);

        public virtual void OnScroll(PointerEventData eventData) => Execute(EventTriggerType.Scroll, eventData);

        public virtual void OnSelect(BaseEventData eventData) => Execute(EventTriggerType.Select, eventData);

        public virtual void OnDeselect(BaseEventData eventData) => Execute(EventTriggerType.Deselect, eventData);

        public virtual void OnSubmit(BaseEventData eventData) => Execute(EventTriggerType.Submit, eventData);

        public virtual void OnCancel(BaseEventData eventData) => Execute(EventTriggerType.Cancel, eventData);

        public virtual void OnUpdateSelected(BaseEventData eventData) => Execute(EventTriggerType.UpdateSelected, eventData);

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => Execute(EventTriggerType.InitializePotentialDrag, eventData);

        public class TriggerEvent : Events.UnityEvent<BaseEventData>
        {
        }

        public class Entry : Il2CppSystem.Object
        {
            public EventTriggerType eventID { get; set; } = EventTriggerType.PointerClick;

            public TriggerEvent callback { get; set; } = new();
        }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (!target)
            {
                return false;
            }
            var handlers = target.GetComponents<T>().Where(h => h is not Behaviour b || b.isActiveAndEnabled).ToList();
            foreach (var handler in handlers)
            {
                functor(handler, eventData);
            }
            return handlers.Count > 0;
        }
    }
}
