// Stand-in for S1API.UI.UIFactory: builds plain uGUI panels, texts and scroll lists under a parent.
using UnityEngine;
using UnityEngine.UI;

namespace S1API.UI
{
    public static class UIFactory
    {
        public static GameObject Panel(string name, Transform parent, Color bgColor, Vector2? anchorMin = null, Vector2? anchorMax = null, bool fullAnchor = false)
        {
            var go = new GameObject(name);
            RectTransform rect = go.AddComponent<RectTransform>();
            rect.SetParent(parent, false);
            if (fullAnchor)
            {
                Fill(rect);
            }
            else
            {
                rect.anchorMin = anchorMin ?? new Vector2(0.5f, 0.5f);
                rect.anchorMax = anchorMax ?? new Vector2(0.5f, 0.5f);
            }
            go.AddComponent<Image>().color = bgColor;
            return go;
        }

        public static Text Text(string name, string content, Transform parent, int fontSize = 14, TextAnchor anchor = TextAnchor.UpperLeft, FontStyle style = FontStyle.Normal)
        {
            var go = new GameObject(name);
            go.AddComponent<RectTransform>().SetParent(parent, false);
            Text text = go.AddComponent<Text>();
            text.text = content;
            text.fontSize = fontSize;
            text.alignment = anchor;
            text.fontStyle = style;
            return text;
        }

        public static RectTransform ScrollableVerticalList(string name, Transform parent, out ScrollRect scrollRect)
        {
            var scrollObject = new GameObject(name);
            RectTransform scrollTransform = scrollObject.AddComponent<RectTransform>();
            scrollTransform.SetParent(parent, false);
            Fill(scrollTransform);
            scrollRect = scrollObject.AddComponent<ScrollRect>();

            var viewportObject = new GameObject("Viewport");
            RectTransform viewport = viewportObject.AddComponent<RectTransform>();
            viewport.SetParent(scrollTransform, false);
            Fill(viewport);
            viewportObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0.01f);
            viewportObject.AddComponent<Mask>().showMaskGraphic = false;

            var contentObject = new GameObject("Content");
            RectTransform content = contentObject.AddComponent<RectTransform>();
            content.SetParent(viewport, false);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            VerticalLayoutGroup layout = contentObject.AddComponent<VerticalLayoutGroup>();
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            contentObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            scrollRect.viewport = viewport;
            scrollRect.content = content;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            return content;
        }

        private static void Fill(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}
