/*
 * Builds the phone app's Unity UI from static helpers that create rects, panels, rows, columns,
 * labels, buttons, inputs, item slots and pointer triggers under a given parent, copying the
 * parent's layer. Every colour property picks between a login palette and a member palette on each
 * read, based on SonService.Unlocked. So widgets built before unlocking keep the old colours until
 * StyleButton or StyleHeader runs on them again. The app icon, the artwork textures and a font
 * borrowed from the home screen are cached in static fields on first use. They stay cached until
 * ClearAssets destroys or drops them. Most click and input callbacks are wrapped by
 * SonPhoneAppRuntime.Bind before they are attached.
 */
using System;
using System.IO;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Phone;
using S1API.UI;
using S1API.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrateVo;

internal static class SonPhoneUi
{
    /// <summary>
    /// Lazily filled caches. Textures and the sprite are marked DontDestroyOnLoad, so only
    /// ClearAssets releases them and resets these fields to null.
    /// </summary>
    private static Texture2D? _iconTexture;
    private static Texture2D? _loginTexture;
    private static Sprite? _icon;
    private static Font? _font;
    /// <summary>
    /// Login palette: light greys with a pale blue accent, used while SonService.Unlocked is false.
    /// </summary>
    private static readonly Color LoginBackgroundColor = new(0.90f, 0.90f, 0.90f, 1f);
    private static readonly Color LoginHeader = new(0.82f, 0.82f, 0.82f, 1f);
    private static readonly Color LoginSurface = new(0.84f, 0.84f, 0.84f, 1f);
    private static readonly Color LoginAccent = new(0.66f, 0.82f, 0.9f, 1f);
    private static readonly Color LoginError = new(0.65f, 0.19f, 0.17f, 1f);
    private static readonly Color LoginGreen = new(0.17f, 0.36f, 0.22f, 1f);
    private static readonly Color LoginMuted = new(0.38f, 0.38f, 0.38f, 1f);
    private static readonly Color LoginInk = new(0.14f, 0.14f, 0.14f, 1f);
    private static readonly Color LoginBorder = new(0.59f, 0.59f, 0.59f, 1f);
    /// <summary>
    /// Member palette: near-black greens with light ink, used once SonService.Unlocked is true.
    /// </summary>
    private static readonly Color MemberBackground = new(0.015f, 0.020f, 0.017f, 1f);
    private static readonly Color MemberHeader = new(0.035f, 0.055f, 0.040f, 1f);
    private static readonly Color MemberSurface = new(0.075f, 0.095f, 0.080f, 1f);
    private static readonly Color MemberAccent = new(0.12f, 0.38f, 0.17f, 1f);
    private static readonly Color MemberError = new(0.95f, 0.43f, 0.40f, 1f);
    private static readonly Color MemberGreen = new(0.40f, 0.85f, 0.46f, 1f);
    private static readonly Color MemberMuted = new(0.62f, 0.70f, 0.65f, 1f);
    private static readonly Color MemberInk = new(0.90f, 0.94f, 0.91f, 1f);
    private static readonly Color MemberBorder = new(0.35f, 0.48f, 0.39f, 1f);

    /// <summary>
    /// Each property below re-reads the unlock flag on every access, so callers always get the
    /// palette that is current at build time.
    /// </summary>
    internal static bool RegisteredTheme => SonService.Unlocked;
    internal static Color Background => RegisteredTheme ? MemberBackground : LoginBackgroundColor;
    internal static Color HeaderSurface => RegisteredTheme ? MemberHeader : LoginHeader;
    internal static Color Surface => RegisteredTheme ? MemberSurface : LoginSurface;
    internal static Color Cyan => RegisteredTheme ? MemberAccent : LoginAccent;
    internal static Color Pink => RegisteredTheme ? MemberError : LoginError;
    internal static Color Green => RegisteredTheme ? MemberGreen : LoginGreen;
    internal static Color Muted => RegisteredTheme ? MemberMuted : LoginMuted;
    internal static Color Ink => RegisteredTheme ? MemberInk : LoginInk;
    internal static Color Border => RegisteredTheme ? MemberBorder : LoginBorder;
    /// <summary>
    /// Selection follows the theme's accent: member Green when registered, the login light blue
    /// (Cyan) otherwise.
    /// </summary>
    internal static Color Selection => RegisteredTheme ? Green : Cyan;

    internal static Sprite Icon
    {
        get
        {
            // If the sprite was destroyed or cleared but the texture is still cached, the texture
            // is reused and only a new sprite is made. The sprite covers the whole texture with a
            // centred pivot.
            if (_icon != null) return _icon;
            _iconTexture ??= LoadTexture(SonPhoneLayout.IconResource, "SON_AppIcon");
            _icon = Sprite.Create(_iconTexture, new Rect(0, 0, _iconTexture.width, _iconTexture.height), new Vector2(.5f, .5f));
            UnityEngine.Object.DontDestroyOnLoad(_icon);
            return _icon;
        }
    }

    /// <summary>
    /// Loaded and cached on first read. ClearAssets destroys it, and the next read loads it again.
    /// </summary>
    internal static Texture2D LoginBackground => _loginTexture ??= LoadTexture(SonPhoneLayout.BackgroundResource, "SON_LoginBackground");
    /// <summary>
    /// Formats a cent amount through the shipping rules, so prices look the same on every screen.
    /// </summary>
    internal static string Money(long cents) => SonShippingRules.Money(cents);

    /// <summary>
    /// Reads an embedded manifest resource and decodes it into a texture. Throws
    /// InvalidOperationException when the resource is absent or cannot be decoded as an image.
    /// </summary>
    private static Texture2D LoadTexture(string resource, string name)
    {
        using Stream stream = typeof(SonPhoneUi).Assembly.GetManifestResourceStream(resource) ?? throw new InvalidOperationException($"SON artwork is missing: {resource}");
        using MemoryStream copy = new();
        // ImageConversion.LoadImage takes a byte array, so the resource stream is first copied
        // into memory.
        stream.CopyTo(copy);
        // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the decoded
        // image. No mipmaps are created.
        Texture2D texture = new(2, 2, TextureFormat.RGBA32, false);
        try
        {
            // LoadImage returns false instead of throwing on bad data, so the failure is turned
            // into an exception here.
            if (!ImageConversion.LoadImage(texture, copy.ToArray()))
            {
                throw new InvalidOperationException($"SON artwork could not be decoded: {resource}");
            }

            texture.name = name;
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            UnityEngine.Object.DontDestroyOnLoad(texture);
            return texture;
        }
        catch
        {
            // Any failure destroys the half-built native texture before rethrowing, so nothing is
            // left behind.
            UnityEngine.Object.Destroy(texture);
            throw;
        }
    }

    /// <summary>
    /// Creates a bare UI object under a parent. worldPositionStays is false, so anchors and offsets
    /// are taken as local values. The layer is copied so the object renders alongside its parent.
    /// </summary>
    internal static RectTransform Rect(string name, Transform parent)
    {
        GameObject go = new(name);
        RectTransform rect = go.AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        go.layer = parent.gameObject.layer;
        return rect;
    }

    /// <summary>
    /// Fills the parent and then insets each edge. right and top are negated because offsetMax is
    /// measured from the top-right corner, so Stretch(5, 5, 5, 5) leaves a 5-unit margin on all
    /// four sides.
    /// </summary>
    internal static void Stretch(this RectTransform rect, float left = 0, float bottom = 0, float right = 0, float top = 0)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(left, bottom);
        rect.offsetMax = new Vector2(-right, -top);
    }

    /// <summary>
    /// Creates the panel through S1API's UIFactory and then copies the parent's layer, as Rect
    /// does.
    /// </summary>
    internal static RectTransform Panel(string name, Transform parent, Color color)
    {
        GameObject go = UIFactory.Panel(name, parent, color, null, null, true);
        go.layer = parent.gameObject.layer;
        return go.GetComponent<RectTransform>();
    }

    /// <summary>
    /// Fixes the height: min and preferred are equal and flexibleHeight is 0. A width of -1 leaves
    /// preferred width unset with minWidth 0, and flex sets the share of spare horizontal space. An
    /// existing LayoutElement is reused.
    /// </summary>
    internal static LayoutElement Size(this Component component, float height, float width = -1, float flex = 1)
    {
        LayoutElement element = component.GetComponent<LayoutElement>() ?? component.gameObject.AddComponent<LayoutElement>();
        element.minHeight = height;
        element.preferredHeight = height;
        element.flexibleHeight = 0;
        element.minWidth = width < 0 ? 0 : width;
        element.preferredWidth = width;
        element.flexibleWidth = flex;
        return element;
    }

    /// <summary>
    /// Horizontal row of a fixed height. Children are sized from their own LayoutElements without
    /// force-expanding, so a fixed-width button (flex 0) beside a Label (flex 1) leaves the label
    /// all the remaining width.
    /// </summary>
    internal static RectTransform Row(Transform parent, float height, float spacing = 8)
    {
        RectTransform row = Rect("Row", parent);
        Size(row, height);
        HorizontalLayoutGroup group = row.gameObject.AddComponent<HorizontalLayoutGroup>();
        group.spacing = spacing;
        group.childAlignment = TextAnchor.MiddleLeft;
        group.childControlWidth = true;
        group.childControlHeight = true;
        group.childForceExpandWidth = false;
        group.childForceExpandHeight = false;
        return row;
    }

    /// <summary>
    /// Vertical stack. Children are stretched to full width, while their heights come from their
    /// LayoutElements. The column itself gets no size here.
    /// </summary>
    internal static RectTransform Column(Transform parent, float spacing = 6)
    {
        RectTransform column = Rect("Column", parent);
        VerticalLayoutGroup group = column.gameObject.AddComponent<VerticalLayoutGroup>();
        group.spacing = spacing;
        group.childAlignment = TextAnchor.UpperLeft;
        group.childControlWidth = true;
        group.childControlHeight = true;
        group.childForceExpandWidth = true;
        group.childForceExpandHeight = false;
        return column;
    }

    /// <summary>
    /// The font is taken from the first Text under the game's HomeScreen, including inactive ones.
    /// If none is found yet, _font stays null and the lookup is retried on the next call. Labels
    /// created before that keep the default font.
    /// </summary>
    internal static Text Label(Transform parent, string value, int size = 18, Color? color = null, TextAnchor alignment = TextAnchor.MiddleLeft)
    {
        Text text = UIFactory.Text("Label", value, parent, size, alignment);
        text.gameObject.layer = parent.gameObject.layer;
        if (_font == null)
        {
            HomeScreen? screen = PlayerSingleton<HomeScreen>.Instance;
            _font = screen != null ? screen.GetComponentInChildren<Text>(true)?.font : null;
        }

        if (_font != null) text.font = _font;
        // With rich text off, user-entered or item text shows literally instead of being parsed as
        // markup. raycastTarget off lets clicks fall through to the control underneath.
        text.supportRichText = false;
        text.raycastTarget = false;
        text.color = color ?? Ink;
        text.horizontalOverflow = HorizontalWrapMode.Wrap;
        text.verticalOverflow = VerticalWrapMode.Truncate;
        // Best fit only ever shrinks the text, from the requested size down to 12, so long values
        // fit inside the fixed-height slot.
        text.resizeTextForBestFit = true;
        text.resizeTextMinSize = 12;
        text.resizeTextMaxSize = size;
        return text;
    }

    /// <summary>
    /// Single fixed-height label registered with SonPhoneTooltip. If the parent is a Column whose
    /// own parent is a Row, that row's RectTransform is passed as the second argument; otherwise
    /// null is passed.
    /// </summary>
    internal static Text Line(Transform parent, string value, float height = 28, int size = 18, Color? color = null)
    {
        Text text = Label(parent, value, size, color);
        Size(text, height);
        RectTransform? record = parent.GetComponent<VerticalLayoutGroup>() != null
            ? parent.parent?.GetComponent<HorizontalLayoutGroup>()?.GetComponent<RectTransform>()
            : null;
        SonPhoneTooltip.Watch(text, record);
        return text;
    }

    /// <summary>
    /// Multi-line text that grows with its content. preferredHeight -1 lets the layout use the
    /// Text's own preferred height for the wrapped content, with a 28-unit minimum, and overflow
    /// keeps the last lines from being cut off.
    /// </summary>
    internal static Text Paragraph(Transform parent, string value, int size = 16, Color? color = null)
    {
        Text text = Label(parent, value, size, color, TextAnchor.UpperLeft);
        text.resizeTextForBestFit = false;
        text.horizontalOverflow = HorizontalWrapMode.Wrap;
        text.verticalOverflow = VerticalWrapMode.Overflow;
        LayoutElement element = text.GetComponent<LayoutElement>() ?? text.gameObject.AddComponent<LayoutElement>();
        element.minHeight = 28;
        element.preferredHeight = -1;
        element.flexibleHeight = 0;
        element.minWidth = 0;
        element.preferredWidth = -1;
        element.flexibleWidth = 1;
        return text;
    }

    /// <summary>
    /// Turns an existing rect into a click target named SON_ProductDetails. A fully transparent
    /// Image is added when none exists, because a Button needs a raycast-receiving graphic.
    /// Transition None means the row does not tint on hover or press.
    /// </summary>
    internal static void ProductLink(RectTransform target, Action click)
    {
        target.name = "SON_ProductDetails";
        Image? image = target.GetComponent<Image>();
        if (image == null)
        {
            image = target.gameObject.AddComponent<Image>();
            image.color = new Color(0, 0, 0, 0);
        }

        image.raycastTarget = true;
        Button button = target.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.transition = Selectable.Transition.None;
        EventHelper.AddListener(SonPhoneAppRuntime.Bind(click), button.onClick);
    }

    /// <summary>
    /// A width of -1 gives flexible width 1, so the button fills spare row space. Any fixed width
    /// gives flex 0. bindToSave false attaches the raw callback instead of the Bind-wrapped one.
    /// </summary>
    internal static Button Button(Transform parent, string title, Action click, float width = -1, bool enabled = true, Color? color = null, float height = 40, bool bindToSave = true)
    {
        RectTransform root = Panel("SON_" + title, parent, color ?? Surface);
        GameObject rootObject = root.gameObject;
        Button control = rootObject.AddComponent<Button>();
        control.targetGraphic = rootObject.GetComponent<Image>();
        Text? text = Label(root, title, 17, Ink, TextAnchor.MiddleCenter);
        // Runs after the label exists, so the child text also takes the parent's layer.
        SetLayer(rootObject.transform, parent.gameObject.layer);
        Size(rootObject.GetComponent<RectTransform>(), height, width, width < 0 ? 1 : 0);
        rootObject.GetComponent<Image>().color = color ?? Surface;
        text.supportRichText = false;
        text.raycastTarget = false;
        text.fontSize = 17;
        text.resizeTextForBestFit = true;
        text.resizeTextMinSize = 12;
        text.resizeTextMaxSize = 17;
        if (_font != null) text.font = _font;
        text.color = Ink;
        // Insets the caption 7 units from each side and 3 from top and bottom, so best-fit
        // shrinking starts before the text touches the edges.
        Stretch(text.rectTransform, 7, 3, 7, 3);
        control.interactable = enabled;
        StyleButton(control, color ?? Surface);
        EventHelper.AddListener(bindToSave ? SonPhoneAppRuntime.Bind(click) : click, control.onClick);
        return control;
    }

    /// <summary>
    /// Unity multiplies the graphic's own colour by the ColorBlock tint, and the two themes split
    /// that product differently. Registered: the graphic is white and the tints carry the colours,
    /// e.g. highlight is the background lerped 12% toward Green. Login: the graphic carries the
    /// background and the tints are grey multipliers, so a pressed login Surface shows about 0.84 ×
    /// 0.78 ≈ 0.66 grey.
    /// </summary>
    internal static void StyleButton(Button button, Color background)
    {
        ColorBlock colors = button.colors;
        button.targetGraphic.color = RegisteredTheme ? UnityEngine.Color.white : background;
        colors.normalColor = RegisteredTheme ? background : UnityEngine.Color.white;
        colors.highlightedColor = RegisteredTheme
            ? Color.Lerp(background, Green, 0.12f)
            : new Color(.94f, .94f, .94f);
        colors.pressedColor = RegisteredTheme
            ? Color.Lerp(background, Background, 0.22f)
            : new Color(.78f, .78f, .78f);
        // A button that keeps focus after a click then looks the same as a hovered one.
        colors.selectedColor = colors.highlightedColor;
        colors.disabledColor = RegisteredTheme
            ? HeaderSurface
            : new Color(.42f, .42f, .42f, .6f);
        colors.fadeDuration = .12f;
        InitializeColors(button, colors);
        Text? text = button.GetComponentInChildren<Text>();
        if (text != null) text.color = Ink;
    }

    /// <summary>
    /// The colour block is assigned first, and then the normal or disabled colour, times the
    /// multiplier, is applied instantly: duration 0, ignoring time scale, including alpha.
    /// </summary>
    private static void InitializeColors(Selectable control, ColorBlock colors)
    {
        control.colors = colors;
        // UI.Selectable reads transition target lazily. Initialize this one
        // persistent graphic explicitly so clicking one control cannot leave a
        // closed tooltip, caret, or validation state tinted until the next layout pass.
        control.targetGraphic.CrossFadeColor(
            (control.interactable ? colors.normalColor : colors.disabledColor) * colors.colorMultiplier,
            0,
            true,
            true);
    }

    /// <summary>
    /// Re-applies the current palette to an already built header, including inactive children.
    /// Every button is restyled first, and then only the named close/action icons and the Hint_
    /// panels are recoloured. Doing it the other way round would let StyleButton overwrite an icon
    /// that is also a button's graphic.
    /// </summary>
    internal static void StyleHeader(RectTransform header)
    {
        foreach (Button button in header.GetComponentsInChildren<Button>(true)) StyleButton(button, Surface);
        foreach (Image image in header.GetComponentsInChildren<Image>(true))
        {
            if (image.gameObject.name == "SON_HeaderCloseIcon") image.color = Pink;
            else if (image.gameObject.name == "SON_HeaderActionIcon") image.color = Green;
            else if (image.gameObject.name.StartsWith("Hint_", StringComparison.Ordinal)) image.color = Background;
        }

        foreach (Text text in header.GetComponentsInChildren<Text>(true)) text.color = Ink;
    }

    /// <summary>
    /// Recursive, depth first, so every descendant gets the layer, not just direct children.
    /// </summary>
    internal static void SetLayer(Transform root, int layer)
    {
        root.gameObject.layer = layer;
        for (int i = 0; i < root.childCount; i++) SetLayer(root.GetChild(i), layer);
    }

    /// <summary>
    /// Builds a 40×40 glyph button plus a hover hint. The callback is not Bind-wrapped (bindToSave
    /// false). The glyph uses a fixed size of 24 instead of best fit.
    /// </summary>
    internal static Button IconButton(Transform parent, string glyph, string name, Action click)
    {
        Button button = Button(parent, glyph, click, 40, true, null, 40, false);
        button.gameObject.name = "SON_" + name;
        Text text = button.GetComponentInChildren<Text>();
        text.resizeTextForBestFit = false;
        text.fontSize = 24;
        // The hint is a sibling in the parent, ignored by layout. Its anchor is the parent's
        // bottom-right corner and its pivot is its own top-right, so the 68×26 box hangs
        // right-aligned 4 units below the parent.
        RectTransform hint = Panel("Hint_" + name, parent, Background);
        hint.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        hint.anchorMin = new Vector2(1, 0);
        hint.anchorMax = new Vector2(1, 0);
        hint.pivot = new Vector2(1, 1);
        hint.sizeDelta = new Vector2(68, 26);
        hint.anchoredPosition = new Vector2(0, -4);
        Stretch(Label(hint, name, 12, Ink, TextAnchor.MiddleCenter).rectTransform, 3, 2, 3, 2);
        hint.GetComponent<Image>().raycastTarget = false;
        hint.gameObject.SetActive(false);
        // Events also adds the scroll fallback, so hovering this button does not stop the
        // surrounding list from scrolling.
        EventTrigger target = Events(button.gameObject);
        EventTrigger.Entry enter = new() { eventID = EventTriggerType.PointerEnter };
        // Moving the hint to last sibling draws it above later siblings. Pointer exit and a click
        // both hide it again.
        EventHelper.AddListener<BaseEventData>(_ => { hint.SetAsLastSibling(); hint.gameObject.SetActive(true); }, enter.callback);
        target.triggers.Add(enter);
        EventTrigger.Entry exit = new() { eventID = EventTriggerType.PointerExit };
        EventHelper.AddListener<BaseEventData>(_ => hint.gameObject.SetActive(false), exit.callback);
        target.triggers.Add(exit);
        EventHelper.AddListener(() => hint.gameObject.SetActive(false), button.onClick);
        return button;
    }

    /// <summary>
    /// Empty fixed-height spacer. Its flexible width of 1 lets it stretch across a row.
    /// </summary>
    internal static void Space(Transform parent, float height)
    {
        Size(Rect("Space", parent), height);
    }

    /// <summary>
    /// Square, fixed-size, non-clickable image. A null sprite falls back to the app Icon, which
    /// loads the icon on first use.
    /// </summary>
    internal static Image Picture(Transform parent, Sprite? sprite, float size)
    {
        RectTransform rect = Rect("Icon", parent);
        Size(rect, size, size, 0);
        Image image = rect.gameObject.AddComponent<Image>();
        image.sprite = sprite ?? Icon;
        image.preserveAspect = true;
        image.raycastTarget = false;
        return image;
    }


    /// <summary>
    /// Borrows the sprite and image type of the game's item slot background when ItemUIManager and
    /// its prefab exist. Otherwise it uses a plain Surface fill.
    /// </summary>
    internal static RectTransform Slot(Transform parent, Sprite? icon, int count, float size = 60)
    {
        RectTransform rect = Rect("SON_ReferenceSlot", parent);
        Size(rect, size, size, 0);
        Image image = rect.gameObject.AddComponent<Image>();
        ItemSlotUI? source = Singleton<ItemUIManager>.Instance?.ItemSlotUIPrefab;
        if (source?.Background != null)
        {
            image.sprite = source.Background.sprite;
            image.type = source.Background.type;
            // The generic game sprite is dark navy and would make member rows
            // diverge into mismatched palettes. Keep its frame and size cue,
            // but anchor the fill to the registered theme.
            image.color = RegisteredTheme ? Surface : source.Background.color;
        }
        else
        {
            image.color = Surface;
        }

        if (icon != null) Stretch(Picture(rect, icon, size - 10).rectTransform, 5, 5, 5, 5);
        // A count of 0 or below shows no number. The invariant culture keeps digits free of local
        // formatting, e.g. 1500 renders as "1500", drawn white in the lower-right corner.
        if (count > 0)
        {
            // Keep exact counts even at bulk quantities. The row's right rail
            // has enough space, and truncation turns a product into a guess.
            Stretch(Label(rect, count.ToString(System.Globalization.CultureInfo.InvariantCulture), 15, Color.white, TextAnchor.LowerRight).rectTransform, 3, 3, 5, 3);
        }

        return rect;
    }

    /// <summary>
    /// The white root Image is the tinted target graphic, and the Surface fill sits 1 unit inside
    /// it. Only a 1-unit frame shows the tint: Border normally, Muted on hover and Selection when
    /// focused.
    /// </summary>
    internal static InputField Input(Transform parent, string value, Action<string>? change, int limit = 40, bool readOnly = false, bool password = false)
    {
        RectTransform root = Panel("Input", parent, Color.white);
        Size(root, 40, -1, 1);
        Image rootImage = root.GetComponent<Image>();
        rootImage.sprite = null;
        rootImage.type = Image.Type.Simple;
        RectTransform fill = Panel("Fill", root, Surface);
        Stretch(fill, 1, 1, 1, 1);
        fill.GetComponent<Image>().sprite = rootImage.sprite;
        fill.GetComponent<Image>().type = Image.Type.Simple;
        fill.GetComponent<Image>().raycastTarget = false;
        InputField control = root.gameObject.AddComponent<InputField>();
        control.targetGraphic = rootImage;
        ColorBlock colors = control.colors;
        colors.normalColor = Border;
        colors.highlightedColor = Muted;
        colors.selectedColor = Selection;
        colors.pressedColor = Selection;
        colors.disabledColor = Border;
        colors.fadeDuration = .12f;
        // Input fields have the same explicit-initialization need as buttons.
        // Read-only fields intentionally use the same colours as editable ones.
        if (readOnly) control.interactable = false;
        InitializeColors(control, colors);
        Text text = Label(root, "", 17, Ink, TextAnchor.MiddleLeft);
        text.resizeTextForBestFit = false;
        // Overflow instead of wrap, so a single-line value scrolls sideways within the 14-unit
        // side padding.
        text.horizontalOverflow = HorizontalWrapMode.Overflow;
        Stretch(text.rectTransform, 14, 7, 14, 7);
        control.textComponent = text;
        control.characterLimit = limit;
        control.lineType = InputField.LineType.SingleLine;
        // Email/password fields need the game's native input modes, not
        // fixed one-line Unicode checks that can corrupt @ and a login secret.
        control.contentType = password
            ? InputField.ContentType.Password
            : InputField.ContentType.Standard;
        // The character shown in place of each password character.
        control.asteriskChar = '•';
        control.readOnly = readOnly;
        control.customCaretColor = true;
        control.caretColor = RegisteredTheme ? Green : Ink;
        control.caretWidth = 2;
        control.selectionColor = RegisteredTheme ? new Color(Green.r, Green.g, Green.b, .35f) : new Color(.30f, .65f, .85f, .35f);
        // The initial value is set before the change listener is attached, so filling in the field
        // does not fire the callback.
        control.text = value;
        if (change != null) EventHelper.AddListener<string>(SonPhoneAppRuntime.Bind<string>(change), control.onValueChanged);
        return control;
    }

    /// <summary>
    /// Returns the object's EventTrigger, adding one if needed. An EventTrigger handles scroll
    /// events itself, so without the fallback entry, wheel input over this object would never reach
    /// the enclosing ScrollRect.
    /// </summary>
    internal static EventTrigger Events(GameObject target)
    {
        EventTrigger? trigger = target.GetComponent<EventTrigger>() ?? target.AddComponent<EventTrigger>();
        // Checks for an existing Scroll entry so repeated calls on the same object do not forward
        // each wheel event more than once.
        if (!trigger.triggers.ToArray().Any(entry => entry.eventID == EventTriggerType.Scroll))
        {
            EventTrigger.Entry fallback = new() { eventID = EventTriggerType.Scroll };
            EventHelper.AddListener<BaseEventData>(data =>
            {
                PointerEventData? pointer = data.TryCast<PointerEventData>();
                // The search starts at the parent, so a ScrollRect on the target itself is
                // skipped, and only an active one receives the event.
                ScrollRect? scroll = trigger.transform.parent?.GetComponentInParent<ScrollRect>();
                if (pointer != null && scroll != null && scroll.isActiveAndEnabled) scroll.OnScroll(pointer);
            }, fallback.callback);
            trigger.triggers.Add(fallback);
        }

        return trigger;
    }

    /// <summary>
    /// Each call adds a new Bind-wrapped entry, so calling it twice for the same type runs both
    /// callbacks. Events that are not pointer events are ignored.
    /// </summary>
    internal static void Trigger(GameObject target, EventTriggerType type, Action<PointerEventData> callback)
    {
        EventTrigger trigger = Events(target);
        EventTrigger.Entry entry = new() { eventID = type };
        EventHelper.AddListener<BaseEventData>(SonPhoneAppRuntime.Bind<BaseEventData>(data =>
        {
            PointerEventData? pointer = data.TryCast<PointerEventData>();
            if (pointer != null) callback(pointer);
        }), entry.callback);
        trigger.triggers.Add(entry);
    }

    /// <summary>
    /// Tooltip state for the subtree is forgotten first. Children are deactivated and detached at
    /// once because Destroy only takes effect at the end of the frame. Without that, childCount and
    /// layout groups would still count dying children during rebuilds in the same frame.
    /// </summary>
    internal static void DestroyChildren(Transform parent)
    {
        SonPhoneTooltip.Forget(parent);
        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            Transform child = parent.GetChild(i);
            child.gameObject.SetActive(false);
            child.SetParent(null, false);
            UnityEngine.Object.Destroy(child.gameObject);
        }
    }

    /// <summary>
    /// Empties the tooltip and icon caches and destroys the cached sprite and textures, so the next
    /// access reloads them. The font is only dropped, not destroyed, because it belongs to the
    /// game's home screen.
    /// </summary>
    internal static void ClearAssets()
    {
        SonPhoneTooltip.Clear();
        SonPhoneIcons.Clear();
        if (_icon != null) UnityEngine.Object.Destroy(_icon);
        if (_iconTexture != null) UnityEngine.Object.Destroy(_iconTexture);
        if (_loginTexture != null) UnityEngine.Object.Destroy(_loginTexture);
        _icon = null;
        _iconTexture = null;
        _loginTexture = null;
        _font = null;
    }
}
