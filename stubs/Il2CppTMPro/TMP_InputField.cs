// Stand-in for Il2CppTMPro.TMP_InputField: a text field that keeps its text and fires its events.
namespace Il2CppTMPro
{
    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        private string _text = string.Empty;

        public TMP_InputField()
        {
        }

        public TMP_InputField(IntPtr pointer) : base(pointer)
        {
        }

        public TMP_Text textComponent { get; set; }

        public UnityEngine.UI.Graphic placeholder { get; set; }

        public int characterLimit { get; set; }

        public ContentType contentType { get; set; } = ContentType.Standard;

        public LineType lineType { get; set; } = LineType.SingleLine;

        public bool readOnly { get; set; }

        public bool richText { get; set; } = true;

        public bool isFocused { get; private set; }

        public int caretPosition { get; set; }

        public char asteriskChar { get; set; } = '*';

        public OnChangeEvent onValueChanged { get; set; } = new();

        public SubmitEvent onEndEdit { get; set; } = new();

        public SubmitEvent onSubmit { get; set; } = new();

        public SelectionEvent onSelect { get; set; } = new();

        public SelectionEvent onDeselect { get; set; } = new();

        public string text
        {
            get => _text;
            set => Set(value, true);
        }

        public void SetTextWithoutNotify(string input) => Set(input, false);

        private void Set(string value, bool notify)
        {
            value ??= string.Empty;
            if (characterLimit > 0 && value.Length > characterLimit)
            {
                value = value.Substring(0, characterLimit);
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

        public void ActivateInputField()
        {
            isFocused = true;
            onSelect.Invoke(_text);
        }

        public void DeactivateInputField() => DeactivateInputField(false);

        public void DeactivateInputField(bool clearSelection)
        {
            if (!isFocused)
            {
                return;
            }
            isFocused = false;
            onEndEdit.Invoke(_text);
            onDeselect.Invoke(_text);
        }

        public void ForceLabelUpdate()
        {
        }

        public void MoveTextEnd(bool shift) => caretPosition = _text.Length;

        public void MoveTextStart(bool shift) => caretPosition = 0;

        public class OnChangeEvent : UnityEngine.Events.UnityEvent<string>
        {
        }

        public class SubmitEvent : UnityEngine.Events.UnityEvent<string>
        {
        }

        public class SelectionEvent : UnityEngine.Events.UnityEvent<string>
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
}
