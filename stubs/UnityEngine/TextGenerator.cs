// Stand-in for UnityEngine's text layout (TextGenerator, TextGenerationSettings, UICharInfo, UILineInfo, GUIUtility): a plain fixed-advance layout (half the font size per character) with word wrapping, and the clipboard.
namespace UnityEngine
{
    public struct TextGenerationSettings
    {
        public Font font { get; set; }

        public Color color { get; set; }

        public int fontSize { get; set; }

        public float lineSpacing { get; set; }

        public bool richText { get; set; }

        public float scaleFactor { get; set; }

        public FontStyle fontStyle { get; set; }

        public TextAnchor textAnchor { get; set; }

        public bool alignByGeometry { get; set; }

        public bool resizeTextForBestFit { get; set; }

        public int resizeTextMinSize { get; set; }

        public int resizeTextMaxSize { get; set; }

        public VerticalWrapMode verticalOverflow { get; set; }

        public HorizontalWrapMode horizontalOverflow { get; set; }

        public Vector2 generationExtents { get; set; }

        public Vector2 pivot { get; set; }
    }

    public struct UICharInfo
    {
        public Vector2 cursorPos { get; set; }

        public float charWidth { get; set; }
    }

    public struct UILineInfo
    {
        public int startCharIdx { get; set; }

        public int height { get; set; }

        public float topY { get; set; }
    }

    public sealed class TextGenerator : Il2CppSystem.Object, IDisposable
    {
        private UICharInfo[] _characters = Array.Empty<UICharInfo>();
        private UILineInfo[] _lines = Array.Empty<UILineInfo>();

        /// <summary>
        /// Places each character at a fixed advance of half the scaled font size, ignoring font,
        /// rich text, alignment and best fit, and always returns true, unlike Unity, which measures
        /// the font's glyphs.
        /// </summary>
        public bool Populate(string str, TextGenerationSettings settings)
        {
            str ??= string.Empty;
            var scale = settings.scaleFactor <= 0f ? 1f : settings.scaleFactor;
            var size = Math.Max(1, settings.fontSize) * scale;
            var advance = size * 0.5f;
            var lineHeight = (int)MathF.Ceiling(size * (settings.lineSpacing <= 0f ? 1f : settings.lineSpacing) * 1.15f);
            var width = settings.generationExtents.x * scale;
            var wrap = settings.horizontalOverflow == HorizontalWrapMode.Wrap && width > 0f;
            var left = -settings.pivot.x * width;
            var top = (1f - settings.pivot.y) * settings.generationExtents.y * scale;
            var characters = new UICharInfo[str.Length + 1];
            var lines = new System.Collections.Generic.List<UILineInfo> { new() { startCharIdx = 0, height = lineHeight, topY = top } };
            var x = 0f;
            for (var i = 0; i < str.Length; i++)
            {
                if (str[i] == '\n')
                {
                    characters[i] = new UICharInfo { cursorPos = new Vector2(left + x, top - (lines.Count - 1) * lineHeight), charWidth = 0f };
                    x = 0f;
                    lines.Add(new UILineInfo { startCharIdx = i + 1, height = lineHeight, topY = top - lines.Count * lineHeight });
                    continue;
                }
                if (wrap && x > 0f && x + advance > width)
                {
                    var wordStart = i;
                    while (wordStart > lines[^1].startCharIdx && !char.IsWhiteSpace(str[wordStart - 1]))
                    {
                        wordStart--;
                    }
                    if (wordStart == lines[^1].startCharIdx)
                    {
                        wordStart = i;
                    }
                    lines.Add(new UILineInfo { startCharIdx = wordStart, height = lineHeight, topY = top - lines.Count * lineHeight });
                    x = 0f;
                    for (var j = wordStart; j < i; j++)
                    {
                        characters[j] = new UICharInfo { cursorPos = new Vector2(left + x, lines[^1].topY), charWidth = advance };
                        x += advance;
                    }
                }
                characters[i] = new UICharInfo { cursorPos = new Vector2(left + x, lines[^1].topY), charWidth = advance };
                x += advance;
            }
            characters[str.Length] = new UICharInfo { cursorPos = new Vector2(left + x, lines[^1].topY), charWidth = 0f };
            _characters = characters;
            _lines = lines.ToArray();
            return true;
        }

        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UICharInfo> GetCharactersArray() => (UICharInfo[])_characters.Clone();

        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UILineInfo> GetLinesArray() => (UILineInfo[])_lines.Clone();

        public void Invalidate()
        {
            _characters = Array.Empty<UICharInfo>();
            _lines = Array.Empty<UILineInfo>();
        }

        public void Dispose() => Invalidate();

        public void System_IDisposable_Dispose() => Dispose();
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Only holds the string in memory, unlike Unity, which reads and writes the system
        /// clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }
}
