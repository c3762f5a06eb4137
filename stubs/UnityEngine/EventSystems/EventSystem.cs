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

        /// <summary>
        /// Adds no results in this stub, so every UI raycast finds nothing; in Unity this method is
        /// abstract and each raycaster type supplies its own hit test.
        /// </summary>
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

        private void Awake()
        {
            // This stub sets the current system only in Awake and never clears it on disable,
            // unlike Unity, which keeps a list of enabled event systems and drops one from it in
            // OnDisable.
            if (_current == null)
            {
                _current = this;
            }
        }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // A nested selection call returns silently here, whereas Unity logs an error before
            // returning.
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
            // This stub scans all loaded raycasters and leaves the results unsorted, unlike Unity,
            // which sorts them before returning.
            foreach (var raycaster in FindObjectsOfType<BaseRaycaster>())
            {
                if (raycaster.isActiveAndEnabled)
                {
                    raycaster.Raycast(eventData, raycastResults);
                }
            }
        }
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
    }

    public class BaseEventData : AbstractEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
            this.eventSystem = eventSystem;
        }

        public EventSystem eventSystem { get; }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public Vector2 position { get; set; }

        public Vector2 scrollDelta { get; set; }

        public InputButton button { get; set; }

        public bool dragging { get; set; }

        public RaycastResult pointerPressRaycast { get; set; }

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

        public float index { get; set; }

        public int depth { get; set; }

        public Vector3 worldPosition { get; set; }

        public Vector2 screenPosition { get; set; }
    }

    public interface IEventSystemHandler
    {
    }

    /// <summary>
    /// Declares no methods in this stub, unlike Unity's pointer and drag handler interfaces, each
    /// of which requires its callback method; only the select and deselect handlers below declare
    /// one.
    /// </summary>
    public interface IPointerEnterHandler : IEventSystemHandler
    {
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
    }

    public interface IPointerUpHandler : IEventSystemHandler
    {
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
    }

    public interface IInitializePotentialDragHandler : IEventSystemHandler
    {
    }

    public interface IBeginDragHandler : IEventSystemHandler
    {
    }

    public interface IDragHandler : IEventSystemHandler
    {
    }

    public interface IEndDragHandler : IEventSystemHandler
    {
    }

    public interface IDropHandler : IEventSystemHandler
    {
    }

    public interface IScrollHandler : IEventSystemHandler
    {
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
    }

    public interface ICancelHandler : IEventSystemHandler
    {
    }

    public interface IUpdateSelectedHandler : IEventSystemHandler
    {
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

        public virtual void OnSelect(BaseEventData eventData) => Execute(EventTriggerType.Select, eventData);

        public virtual void OnDeselect(BaseEventData eventData) => Execute(EventTriggerType.Deselect, eventData);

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
            // An exception thrown by a handler propagates out of this loop here, whereas Unity
            // catches and logs it, then goes on to the next handler.
            var handlers = target.GetComponents<T>().Where(h => h is not Behaviour b || b.isActiveAndEnabled).ToList();
            foreach (var handler in handlers)
            {
                functor(handler, eventData);
            }
            return handlers.Count > 0;
        }
    }
}
