// Stand-in for Il2CppTMPro (TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_FontAsset, TMP_Settings, TMP_InputField and the text enums): text components that store their text and the properties set on them; a TextMeshPro brings its MeshRenderer.
using UnityEngine;

namespace Il2CppTMPro
{
    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        private string _text = string.Empty;

        public TMP_Text()
        {
        }

        public TMP_Text(IntPtr pointer) : base(pointer)
        {
        }

        public virtual string text
        {
            get => _text;
            set => _text = value ?? string.Empty;
        }

        public TMP_FontAsset font { get; set; }

        public float fontSize { get; set; } = 36f;

        public float fontSizeMin { get; set; } = 18f;

        public float fontSizeMax { get; set; } = 72f;

        public bool enableAutoSizing { get; set; }

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public bool enableWordWrapping { get; set; } = true;

        public TextOverflowModes overflowMode { get; set; }

        public bool richText { get; set; } = true;

        public Vector4 margin { get; set; }

        /// <summary>
        /// With richText on, every span in angle brackets is stripped here, whereas TextMeshPro
        /// removes only the tags it recognises and keeps other bracketed text.
        /// </summary>
        public string GetParsedText() => richText ? System.Text.RegularExpressions.Regex.Replace(_text, "<[^>]+>", string.Empty) : _text;

        /// <summary>
        /// Empty here, whereas TextMeshPro regenerates the text mesh and its text info.
        /// </summary>
        public void ForceMeshUpdate()
        {
        }
    }

    public class TMP_TextInfo : Il2CppSystem.Object
    {
        public TMP_TextInfo(TMP_Text text)
        {
            textComponent = text;
            var parsed = text?.GetParsedText() ?? string.Empty;
            characterCount = parsed.Length;
            // Lines are counted only by newline characters here, whereas TextMeshPro also counts
            // lines made by word wrapping.
            lineCount = parsed.Length == 0 ? 0 : parsed.Split('\n').Length;
            wordCount = parsed.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        public TMP_Text textComponent { get; }

        public int characterCount { get; }

        public int lineCount { get; }

        public int wordCount { get; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        public TextMeshProUGUI()
        {
        }

        public TextMeshProUGUI(IntPtr pointer) : base(pointer)
        {
        }
    }

    public class TextMeshPro : TMP_Text
    {
        public TextMeshPro()
        {
        }

        public TextMeshPro(IntPtr pointer) : base(pointer)
        {
        }

        internal override bool NeedsRectTransform => true;

        internal override void OnAttached()
        {
            base.OnAttached();
            if (gameObject.GetComponent<MeshRenderer>() == null)
            {
                gameObject.AddComponent<MeshRenderer>();
            }
        }
    }

    public class TMP_FontAsset : UnityEngine.ScriptableObject
    {
        public TMP_FontAsset()
        {
        }

        public TMP_FontAsset(IntPtr pointer) : base(pointer)
        {
        }
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        TopJustified = 264,
        TopFlush = 272,
        TopGeoAligned = 288,
        Left = 513,
        Center = 514,
        Right = 516,
        Justified = 520,
        Flush = 528,
        CenterGeoAligned = 544,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028,
        BottomJustified = 1032,
        BottomFlush = 1040,
        BottomGeoAligned = 1056,
        BaselineLeft = 2049,
        Baseline = 2050,
        BaselineRight = 2052,
        MidlineLeft = 4097,
        Midline = 4098,
        MidlineRight = 4100,
        CaplineLeft = 8193,
        Capline = 8194,
        CaplineRight = 8196,
        Converted = 65535,
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
        Masking,
        Truncate,
        ScrollRect,
        Page,
        Linked,
    }
}
