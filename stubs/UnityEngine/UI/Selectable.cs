// Stand-in for UnityEngine.UI's controls (Selectable, Button, Toggle, ToggleGroup, InputField, Dropdown, ScrollRect, ColorBlock, Navigation): they keep their state and fire their events when used.
namespace UnityEngine.UI
{
    public class Selectable : EventSystems.UIBehaviour, EventSystems.IPointerEnterHandler, EventSystems.IPointerExitHandler, EventSystems.IPointerDownHandler, EventSystems.IPointerUpHandler, EventSystems.ISelectHandler, EventSystems.IDeselectHandler
    {
        public Selectable()
        {
        }

        public Selectable(IntPtr pointer) : base(pointer)
        {
        }

        public bool interactable { get; set; } = true;

        public Transition transition { get; set; } = Transition.ColorTint;

        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        public Navigation navigation { get; set; } = Navigation.defaultNavigation;

        public Graphic targetGraphic { get; set; }

        internal override bool NeedsRectTransform => true;

        /// <summary>
        /// Empty here; Unity's Selectable records the selection and applies its transition to
        /// targetGraphic.
        /// </summary>
        public virtual void OnSelect(EventSystems.BaseEventData eventData)
        {
        }

        public virtual void OnDeselect(EventSystems.BaseEventData eventData)
        {
        }

        public enum Transition
        {
            None,
            ColorTint,
            SpriteSwap,
            Animation,
        }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }

        public Color highlightedColor { get; set; }

        public Color pressedColor { get; set; }

        public Color selectedColor { get; set; }

        public Color disabledColor { get; set; }

        public float colorMultiplier { get; set; }

        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new()
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };
    }

    public struct Navigation
    {
        public Mode mode { get; set; }

        public Selectable selectOnUp { get; set; }

        public Selectable selectOnDown { get; set; }

        public static Navigation defaultNavigation => new() { mode = Mode.Automatic };

        [Flags]
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4,
        }
    }

    public class Button : Selectable, EventSystems.IPointerClickHandler, EventSystems.ISubmitHandler
    {
        public Button()
        {
        }

        public Button(IntPtr pointer) : base(pointer)
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new();

        public class ButtonClickedEvent : Events.UnityEvent
        {
        }
    }

    public class Toggle : Selectable, EventSystems.IPointerClickHandler, EventSystems.ISubmitHandler
    {
        private bool _isOn;
        private ToggleGroup _group;

        public Toggle()
        {
        }

        public Toggle(IntPtr pointer) : base(pointer)
        {
        }

        public ToggleEvent onValueChanged { get; set; } = new();

        public Graphic graphic { get; set; }

        public bool isOn
        {
            get => _isOn;
            set => Set(value, true);
        }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        private void Set(bool value, bool notify)
        {
            if (_isOn == value)
            {
                return;
            }
            // Nothing shown sets _group or adds to ToggleGroup's list, so these group checks never
            // act; in Unity, assigning Toggle.group registers the toggle.
            if (!value && _group != null && !_group.allowSwitchOff && _group.ActiveToggles().All(t => t == this))
            {
                return;
            }
            _isOn = value;
            if (value)
            {
                _group?.NotifyToggleOn(this, notify);
            }
            // Enables or disables the graphic; Unity keeps it enabled and fades its alpha to 1 or
            // 0.
            if (graphic != null)
            {
                graphic.enabled = value;
            }
            if (notify)
            {
                onValueChanged.Invoke(value);
            }
        }

        public class ToggleEvent : Events.UnityEvent<bool>
        {
        }
    }

    public class ToggleGroup : EventSystems.UIBehaviour
    {
        private readonly System.Collections.Generic.List<Toggle> _toggles = new();

        public bool allowSwitchOff { get; set; }

        internal void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            foreach (var other in _toggles.Where(t => t != toggle && t.isOn).ToList())
            {
                if (sendCallback)
                {
                    other.isOn = false;
                }
                else
                {
                    other.SetIsOnWithoutNotify(false);
                }
            }
        }

        public System.Collections.Generic.IEnumerable<Toggle> ActiveToggles() => _toggles.Where(t => t.isOn);
    }

    public class InputField : Selectable, EventSystems.IPointerClickHandler, EventSystems.ISubmitHandler
    {
        private string _text = string.Empty;

        public InputField()
        {
        }

        public InputField(IntPtr pointer) : base(pointer)
        {
        }

        public Text textComponent { get; set; }

        public int characterLimit { get; set; }

        public ContentType contentType { get; set; } = ContentType.Standard;

        public LineType lineType { get; set; } = LineType.SingleLine;

        public char asteriskChar { get; set; } = '*';

        public bool readOnly { get; set; }

        public Color selectionColor { get; set; } = new(0.65882355f, 0.80784315f, 1f, 0.7529412f);

        public bool customCaretColor { get; set; }

        public Color caretColor { get; set; } = new(0.19607843f, 0.19607843f, 0.19607843f, 1f);

        public int caretWidth { get; set; } = 1;

        public bool isFocused { get; private set; }

        public OnChangeEvent onValueChanged { get; set; } = new();

        public SubmitEvent onEndEdit { get; set; } = new();

        public string text
        {
            get => _text;
            set => Set(value, true);
        }

        public void SetTextWithoutNotify(string input) => Set(input, false);

        private void Set(string value, bool notify)
        {
            value ??= string.Empty;
            // Truncation happens before filtering, so with limit 4 and IntegerNumber, "1a2b3"
            // becomes "1a2b" and then "12"; only IntegerNumber is filtered and lineType is
            // ignored, whereas Unity validates every content type and strips newlines on
            // single-line fields.
            if (characterLimit > 0 && value.Length > characterLimit)
            {
                value = value.Substring(0, characterLimit);
            }
            if (contentType == ContentType.IntegerNumber)
            {
                value = new string(value.Where((ch, i) => char.IsDigit(ch) || (i == 0 && ch == '-')).ToArray());
            }
            if (_text == value)
            {
                return;
            }
            _text = value;
            if (textComponent != null)
            {
                textComponent.text = contentType == ContentType.Password ? new string(asteriskChar, value.Length) : value;
            }
            if (notify)
            {
                onValueChanged.Invoke(value);
            }
        }

        /// <summary>
        /// Focus is set at once; Unity defers activation to the next update.
        /// </summary>
        public void ActivateInputField()
        {
            isFocused = true;
            EventSystems.EventSystem.current?.SetSelectedGameObject(gameObject);
        }

        public void DeactivateInputField()
        {
            if (!isFocused)
            {
                return;
            }
            isFocused = false;
            onEndEdit.Invoke(_text);
        }

        public void ForceLabelUpdate()
        {
        }

        public class OnChangeEvent : Events.UnityEvent<string>
        {
        }

        public class SubmitEvent : Events.UnityEvent<string>
        {
        }

        public enum ContentType
        {
            Standard,
            Autocorrected,
            IntegerNumber,
            DecimalNumber,
            Alphanumeric,
            Name,
            EmailAddress,
            Password,
            Pin,
            Custom,
        }

        public enum LineType
        {
            SingleLine,
            MultiLineSubmit,
            MultiLineNewline,
        }
    }

    public class Dropdown : Selectable
    {
        public class OptionData : Il2CppSystem.Object
        {
            public OptionData()
            {
            }

            public OptionData(string text)
            {
                this.text = text;
            }

            public string text { get; set; }
        }
    }

    public class ScrollRect : EventSystems.UIBehaviour, EventSystems.IScrollHandler, EventSystems.IBeginDragHandler, EventSystems.IDragHandler, EventSystems.IEndDragHandler
    {
        private Vector2 _normalizedPosition = new(0f, 1f);

        public ScrollRect()
        {
        }

        public ScrollRect(IntPtr pointer) : base(pointer)
        {
        }

        public RectTransform content { get; set; }

        public RectTransform viewport { get; set; }

        public bool horizontal { get; set; } = true;

        public bool vertical { get; set; } = true;

        public MovementType movementType { get; set; } = MovementType.Elastic;

        public bool inertia { get; set; } = true;

        public float scrollSensitivity { get; set; } = 1f;

        public Vector2 velocity { get; set; }

        public ScrollRectEvent onValueChanged { get; set; } = new();

        internal override bool NeedsRectTransform => true;

        public Vector2 normalizedPosition
        {
            get => _normalizedPosition;
            set
            {
                // Only the stored value is clamped to 0–1; content is never moved, and Unity does
                // not derive its value from content bounds here.
                var clamped = new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y));
                if (_normalizedPosition == clamped)
                {
                    return;
                }
                _normalizedPosition = clamped;
                onValueChanged.Invoke(clamped);
            }
        }

        public float verticalNormalizedPosition
        {
            get => _normalizedPosition.y;
            set => normalizedPosition = new Vector2(_normalizedPosition.x, value);
        }

        public virtual void OnScroll(EventSystems.PointerEventData data)
        {
            if (vertical && data != null)
            {
                // Moves the normalized position by scrollDelta.y × scrollSensitivity × 0.01, so a
                // delta of 3 at sensitivity 1 adds 0.03; Unity moves the content in pixels
                // instead.
                verticalNormalizedPosition += data.scrollDelta.y * scrollSensitivity * 0.01f;
            }
        }

        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped,
        }

        public class ScrollRectEvent : Events.UnityEvent<Vector2>
        {
        }
    }
}
