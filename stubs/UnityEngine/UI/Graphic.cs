// Stand-in for UnityEngine.UI's graphics (Graphic, MaskableGraphic, Image, RawImage, Text, Mask, RectMask2D, Outline, Shadow): they store what is shown; nothing is drawn.
namespace UnityEngine.UI
{
    public abstract class Graphic : EventSystems.UIBehaviour
    {
        private Color _color = Color.white;

        public Graphic()
        {
        }

        public Graphic(IntPtr pointer) : base(pointer)
        {
        }

        public virtual Color color
        {
            get => _color;
            set => _color = value;
        }

        public bool raycastTarget { get; set; } = true;

        /// <summary>
        /// Null in this stub; Unity's Graphic falls back to a white default texture.
        /// </summary>
        public virtual Texture mainTexture => null;

        public RectTransform rectTransform => transform as RectTransform;

        internal override bool NeedsRectTransform => true;

        /// <summary>
        /// Sets color at once, ignoring duration and ignoreTimeScale; Unity instead tweens the
        /// CanvasRenderer's colour over the duration and leaves this color property as it was.
        /// </summary>
        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            color = useAlpha ? targetColor : new Color(targetColor.r, targetColor.g, targetColor.b, color.a);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public MaskableGraphic()
        {
        }

        public MaskableGraphic(IntPtr pointer) : base(pointer)
        {
        }
    }

    public class Image : MaskableGraphic, ILayoutElement
    {
        public Image()
        {
        }

        public Image(IntPtr pointer) : base(pointer)
        {
        }

        public Sprite sprite { get; set; }

        public Sprite overrideSprite { get; set; }

        public Type type { get; set; } = Type.Simple;

        public bool preserveAspect { get; set; }

        public override Texture mainTexture => (overrideSprite ?? sprite)?.texture;

        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled,
        }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }

        public Rect uvRect { get; set; } = new(0f, 0f, 1f, 1f);

        public override Texture mainTexture => texture;
    }

    public class Text : MaskableGraphic, ILayoutElement
    {
        private string _text = string.Empty;

        public Text()
        {
        }

        public Text(IntPtr pointer) : base(pointer)
        {
        }

        public virtual string text
        {
            get => _text;
            set => _text = value ?? string.Empty;
        }

        public Font font { get; set; }

        public int fontSize { get; set; } = 14;

        public FontStyle fontStyle { get; set; }

        public TextAnchor alignment { get; set; }

        public bool alignByGeometry { get; set; }

        public bool supportRichText { get; set; } = true;

        public bool resizeTextForBestFit { get; set; }

        public int resizeTextMinSize { get; set; } = 10;

        public int resizeTextMaxSize { get; set; } = 40;

        public HorizontalWrapMode horizontalOverflow { get; set; }

        public VerticalWrapMode verticalOverflow { get; set; }

        public float lineSpacing { get; set; } = 1f;

        /// <summary>
        /// Estimated rather than measured with the font: longest line × fontSize × 0.5, after
        /// stripping tags when rich text is on, so "ab\n&lt;b&gt;cde&lt;/b&gt;" at size 14 gives 3
        /// × 14 × 0.5 = 21; the height below gives 2 × 14 × 1 × 1.15 = 32.2.
        /// </summary>
        public float preferredWidth => PlainText().Split('\n').Select(l => l.Length).DefaultIfEmpty(0).Max() * fontSize * 0.5f;

        public float preferredHeight => PlainText().Split('\n').Length * fontSize * lineSpacing * 1.15f;

        public float pixelsPerUnit => 1f;

        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new()
        {
            font = font,
            color = color,
            fontSize = fontSize,
            lineSpacing = lineSpacing,
            richText = supportRichText,
            scaleFactor = 1f,
            fontStyle = fontStyle,
            textAnchor = alignment,
            alignByGeometry = alignByGeometry,
            resizeTextForBestFit = resizeTextForBestFit,
            resizeTextMinSize = resizeTextMinSize,
            resizeTextMaxSize = resizeTextMaxSize,
            verticalOverflow = verticalOverflow,
            horizontalOverflow = horizontalOverflow,
            generationExtents = extents,
            pivot = rectTransform != null ? rectTransform.pivot : new Vector2(0.5f, 0.5f),
        };

        private string PlainText() => supportRichText ? System.Text.RegularExpressions.Regex.Replace(_text, "<[^>]+>", string.Empty) : _text;
    }

    public interface ILayoutElement
    {
    }

    public class Mask : EventSystems.UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;

        internal override bool NeedsRectTransform => true;
    }

    public class RectMask2D : EventSystems.UIBehaviour
    {
        internal override bool NeedsRectTransform => true;
    }

    public class Shadow : EventSystems.UIBehaviour
    {
        public Color effectColor { get; set; } = new(0f, 0f, 0f, 0.5f);

        public Vector2 effectDistance { get; set; } = new(1f, -1f);
    }

    public class Outline : Shadow
    {
    }
}
