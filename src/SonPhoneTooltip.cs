/*
 * Shows a full-text hover panel for labels on a phone page whose root is named "SON", covering
 * labels whose text does not fit and groups of labels that share one area. Watch attaches at most
 * one tooltip component per root, kept in a static list, and records each label on it. Tick,
 * driven by the phone update, polls only the owner of the given root. Each poll raycasts the
 * mouse, backs off over controls, scrolling or pressed buttons, picks the first qualifying label
 * and waits for a steady hover before Show builds the panel and positions it through
 * SonPhoneTooltipLayout. Forget and Clear drop labels and owners when pages go away.
 */
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine;
using UnityEngine.UI;

namespace BrateVo;

/// <summary>
/// Tracks how long one nonzero source id has been hovered; any change of source restarts the timer.
/// </summary>
internal sealed class SonPhoneHoverState
{
    internal const float Delay = 0.35f;
    private int _source;
    private float _since;

    /// <summary>
    /// True only after the same source persists for Delay seconds: first seen at 2.0, a call at 2.2
    /// gives false and one at 2.4 gives true because 0.4 &gt;= 0.35. Zero or an interruption clears
    /// the state.
    /// </summary>
    internal bool Observe(int source, float now, bool interrupted)
    {
        if (interrupted || source == 0) { Reset(); return false; }
        if (_source != source) { _source = source; _since = now; return false; }
        return now - _since >= Delay;
    }

    internal void Reset()
    {
        _source = 0;
        _since = 0;
    }
}

public sealed class SonPhoneTooltip : MonoBehaviour
{
    /// <summary>
    /// Area, when set, groups labels: they are hit-tested as one region and their texts are shown
    /// joined.
    /// </summary>
    private sealed record Source(Text Label, RectTransform? Area);

    private static bool _registered;
    private static readonly List<SonPhoneTooltip> Owners = [];
    private readonly List<Source> _sources = [];
    private readonly SonPhoneHoverState _hover = new();
    /// <summary>
    /// Raycast results and corner buffers are reused on every poll instead of being allocated each
    /// frame.
    /// </summary>
    private readonly Il2CppSystem.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult> _hits = new();
    private readonly Il2CppStructArray<Vector3> _corners = new(4);
    private RectTransform? _root;
    private RectTransform? _panel;
    private Text? _text;
    private Text? _shown;
    private UnityEngine.EventSystems.EventSystem? _events;
    private UnityEngine.EventSystems.PointerEventData? _pointer;
    private string? _shownValue;
    /// <summary>
    /// Root size at the last Show, so a phone resize forces a fresh layout.
    /// </summary>
    private Vector2 _phoneSize;
    private bool _warned;
    /// <summary>
    /// Unscaled time before which polling stays paused after a failure.
    /// </summary>
    private float _retryAt;

    public SonPhoneTooltip(IntPtr pointer) : base(pointer) { }

    /// <summary>
    /// Blank labels are ignored, as are labels not inside a ScrollRect whose parent is a
    /// RectTransform named SON; that parent becomes the owner's root.
    /// </summary>
    internal static void Watch(Text label, RectTransform? area = null)
    {
        if (string.IsNullOrWhiteSpace(label.text)) return;
        var scroll = label.GetComponentInParent<ScrollRect>();
        var root = scroll is not null ? scroll.transform.parent?.TryCast<RectTransform>() : null;
        if (root is null || root.name != "SON") return;
        // The managed type has to be registered with Il2Cpp once before AddComponent can create
        // it.
        if (!_registered) { ClassInjector.RegisterTypeInIl2Cpp<SonPhoneTooltip>(); _registered = true; }
        var owner = Owners.FirstOrDefault(candidate => candidate is not null && candidate._root == root);
        if (owner is null)
        {
            // An existing component on the root is reused when the static list holds no owner for
            // it.
            owner = root.GetComponent<SonPhoneTooltip>() ?? root.gameObject.AddComponent<SonPhoneTooltip>();
            owner._root = root;
            Owners.Add(owner);
        }
        owner._sources.Add(new Source(label, area));
    }

    /// <summary>Release all page-owned labels without waiting for Il2Cpp object collection.</summary>
    internal static void Forget(Transform parent)
    {
        // Each owner hides first, so a panel for a removed label does not linger, then drops
        // labels under parent and null labels.
        foreach (var owner in Owners)
        {
            if (owner is null) continue;
            owner.Hide();
            owner._sources.RemoveAll(source => source.Label is null || source.Label.transform.IsChildOf(parent));
        }
    }

    internal static void Clear()
    {
        // Walks a snapshot because OnDestroy also removes entries from Owners; the list is cleared
        // afterwards either way.
        foreach (var owner in Owners.ToArray())
        {
            if (owner is null) continue;
            owner.Hide();
            owner._sources.Clear();
            if (owner._panel is not null) Destroy(owner._panel.gameObject);
            Destroy(owner);
        }
        Owners.Clear();
    }

    /// <summary>Called from the ordinary phone tick; the component itself waits until the SON page is open.</summary>
    internal static void Tick(RectTransform? root)
    {
        // Walks backwards so RemoveAt does not skip the following entry.
        for (var index = Owners.Count - 1; index >= 0; index--)
        {
            var owner = Owners[index];
            if (owner is null || owner._root is null) { Owners.RemoveAt(index); continue; }
            // A null root only prunes stale owners and polls nothing.
            if (root is not null && owner._root == root) owner.Poll();
        }
    }

    private void Poll()
    {
        // After a failed refresh, polling pauses for half a second.
        if (Time.unscaledTime < _retryAt) return;
        try { Refresh(); }
        catch (Exception ex)
        {
            Hide();
            _retryAt = Time.unscaledTime + 0.5f;
            // The warning is logged only for this owner's first failure.
            if (!_warned) BrateVoMod.Log.Warning(
                "SON description hover could not update: " + ex.Message);
            _warned = true;
        }
    }

    private void Refresh()
    {
        if (_root is null || !_root.gameObject.activeInHierarchy || _sources.Count == 0)
        { Hide(); return; }
        var events = UnityEngine.EventSystems.EventSystem.current;
        // Any held mouse button or wheel movement hides the panel and resets the hover timer, so
        // dragging or scrolling never shows it.
        if (events is null || !events.isActiveAndEnabled || Input.GetMouseButton(0)
            || Input.GetMouseButton(1) || Input.GetMouseButton(2)
            || Input.mouseScrollDelta.sqrMagnitude > 0f)
        { Hide(); return; }
        // Pointer data is rebuilt only when the current EventSystem changes.
        if (_events != events || _pointer is null) { _events = events; _pointer = new(events); }
        var pointer = _pointer;
        pointer.position = Input.mousePosition;
        _hits.Clear();
        events.RaycastAll(pointer, _hits);
        // Only the topmost hit counts, and it must lie inside the root or be one of its ancestors.
        var hit = _hits.Count > 0 ? _hits[0].gameObject : null;
        if (hit is null || (!hit.transform.IsChildOf(_root) && !_root.IsChildOf(hit.transform)))
        { Hide(); return; }
        var hitModule = _hits[0].module;
        // The camera comes from the hit's raycaster and may be null, which the containment checks
        // treat as a screen-space overlay.
        var camera = hitModule is not null ? hitModule.eventCamera : null;
        if (!RectTransformUtility.RectangleContainsScreenPoint(_root, pointer.position, camera))
        { Hide(); return; }
        // Walks from the hit up to the root: any Selectable other than a Button named
        // SON_ProductDetails means the pointer is over a control, so no tooltip appears.
        for (var walk = hit.transform; walk is not null && walk.IsChildOf(_root); walk = walk.parent)
        {
            if (walk.GetComponent<Selectable>() is not null
                && !(walk.name == "SON_ProductDetails" && walk.GetComponent<Button>() is not null))
            { Hide(); return; }
        }
        Source? candidate = null;
        // Drops entries whose label has gone away before matching.
        _sources.RemoveAll(source => source.Label is null);
        foreach (var source in _sources)
        {
            var text = source.Label;
            var area = source.Area ?? text.rectTransform;
            // A source qualifies when its label is active with text, the pointer is inside its
            // area, and the hit lies inside that area or contains it.
            if (!text.isActiveAndEnabled || string.IsNullOrWhiteSpace(text.text)
                || !RectTransformUtility.RectangleContainsScreenPoint(area, pointer.position, camera)
                || (!hit.transform.IsChildOf(area) && !area.IsChildOf(hit.transform)))
                continue;
            var scroller = text.GetComponentInParent<ScrollRect>();
            // The pointer must also be inside the scroll viewport, so parts of a label scrolled
            // out of view never trigger.
            if (scroller is null || !scroller.isActiveAndEnabled
                || !RectTransformUtility.RectangleContainsScreenPoint(scroller.viewport, pointer.position, camera))
                continue;
            // A list still moving, with squared velocity above 0.01, hides the panel instead of
            // trying the next source.
            if (scroller.velocity.sqrMagnitude > 0.01f)
            { Hide(); return; }
            var clipped = text.rectTransform.rect;
            // Zero-sized rects are skipped; the fit test below allows half a unit of slack, so a
            // label needing 100.4 in a 100-wide rect counts as fitting.
            if (clipped.width <= 0f || clipped.height <= 0f) continue;
            /* Labels without a shared area only count when their text does not fit. */
            if (source.Area is null
                && text.preferredWidth <= clipped.width + .5f
                && text.preferredHeight <= clipped.height + .5f) continue;
            // The first match in watch order wins.
            candidate = source;
            break;
        }
        // Grouped labels key on their area's id, so moving between labels of one area keeps the
        // timer running; otherwise the label's id is used, and 0 means nothing is hovered.
        var key = candidate is null
            ? 0 : candidate.Area is not null
                ? candidate.Area.GetInstanceID() : candidate.Label.GetInstanceID();
        // While the delay runs, the panel is concealed but the hover timer is kept.
        if (!_hover.Observe(key, Time.unscaledTime, false))
        { Conceal(); return; }
        if (candidate is null) { Hide(); return; }
        /* Labels sharing one area are shown together, one per line. */
        var value = candidate.Area is null ? candidate.Label.text : string.Join("\n",
            _sources.Where(source => source.Area == candidate.Area
                && source.Label.isActiveAndEnabled
                && !string.IsNullOrWhiteSpace(source.Label.text))
            .Select(source => source.Label.text));
        // The panel is rebuilt only when the label, text or phone size changes, so a steady hover
        // does not repeat the layout every frame.
        if (_shown != candidate.Label || _shownValue != value
            || _phoneSize != _root.rect.size)
            Show(candidate.Label, value, candidate.Area);
    }

    private void Show(Text source, string value, RectTransform? area)
    {
        if (_root is null) return;
        if (_panel is null)
        {
            // Created once: it ignores layout and neither the image nor the group blocks raycasts,
            // so the panel never becomes the topmost hit that would hide it again.
            _panel = SonPhoneUi.Rect("SON_FullTextHover", _root);
            _panel.gameObject.SetActive(false);
            _panel.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            _panel.gameObject.AddComponent<Image>().raycastTarget = false;
            var group = _panel.gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false; group.interactable = false;
            _text = SonPhoneUi.Label(
                _panel, "", 14, SonPhoneUi.Ink, TextAnchor.UpperLeft);
            _text.resizeTextForBestFit = false;
            _text.horizontalOverflow = HorizontalWrapMode.Wrap;
            _text.verticalOverflow = VerticalWrapMode.Overflow;
            SonPhoneUi.Stretch(_text.rectTransform, 10, 10, 10, 10);
        }
        Conceal();
        // Kept transparent while text is measured and positioned, then shown at the end.
        var group2 = _panel.GetComponent<CanvasGroup>(); group2.alpha = 0;
        _panel.gameObject.SetActive(true);
        _panel.GetComponent<Image>().color = SonPhoneUi.HeaderSurface;
        _text!.color = SonPhoneUi.Ink; _text.text = value;
        _text.font = source.font; _text.fontStyle = source.fontStyle;
        var phone = _root.rect;
        (area ?? source.rectTransform).GetWorldCorners(_corners);
        var first = _root.InverseTransformPoint(_corners[0]);
        float left = first.x, bottom = first.y, top = first.y;
        for (var corner = 1; corner < 4; corner++)
        {
            var local = _root.InverseTransformPoint(_corners[corner]);
            left = Math.Min(left, local.x); bottom = Math.Min(bottom, local.y);
            top = Math.Max(top, local.y);
        }
        // A first placement with height 1 only fixes the width, which the text needs before it
        // wraps.
        var frame = SonPhoneTooltipLayout.Place(phone.width, phone.height,
            left - phone.xMin, bottom - phone.yMin, top - phone.yMin, 1);
        _panel.anchorMin = _panel.anchorMax = Vector2.zero;
        _panel.pivot = new Vector2(0, 1);
        _panel.sizeDelta = new(frame.Width, 1);
        _text.rectTransform.SetSizeWithCurrentAnchors(
            RectTransform.Axis.Horizontal, frame.Width - 2 * SonPhoneTooltipLayout.Padding);
        // The font shrinks from 14 to no smaller than 12 while the padded height exceeds the phone
        // height minus margins; Place clamps any text that is still too tall.
        _text.fontSize = 14;
        var available = phone.height - 2 * SonPhoneTooltipLayout.Margin;
        while (_text.fontSize > 12
            && _text.preferredHeight + 2 * SonPhoneTooltipLayout.Padding > available)
            _text.fontSize--;
        // A second placement uses the measured height.
        frame = SonPhoneTooltipLayout.Place(phone.width, phone.height,
            left - phone.xMin, bottom - phone.yMin, top - phone.yMin,
            _text.preferredHeight + 2 * SonPhoneTooltipLayout.Padding);
        _panel.sizeDelta = new(frame.Width, frame.Height);
        _panel.anchoredPosition = new(frame.Left, frame.Top);
        // The last sibling draws above the page's other children.
        _panel.SetAsLastSibling();
        _shown = source; _shownValue = value; _phoneSize = phone.size;
        group2.alpha = 1;
    }

    /// <summary>
    /// Conceal keeps the hover timer; Hide also resets it.
    /// </summary>
    private void Conceal()
    {
        if (_panel is not null) _panel.gameObject.SetActive(false);
        _shown = null; _shownValue = null;
    }

    private void Hide() { Conceal(); _hover.Reset(); }

    public void OnDisable() => Hide();

    public void OnDestroy()
    {
        Hide();
        _sources.Clear();
        Owners.Remove(this);
    }
}

/// <summary>
/// Places the panel in root-local units measured from the bottom-left, where Top is the panel's
/// upper edge to match its top-left pivot.
/// </summary>
internal static class SonPhoneTooltipLayout
{
    internal const float Margin = 12;
    internal const float Padding = 10;
    internal const float Gap = 8;

    internal readonly record struct Frame(float Left, float Top, float Width, float Height);

    /// <summary>
    /// On a 360x640 phone with a source at left 5, bottom 200 and top 230 and a height of 100:
    /// width is min(328, 336) = 328, left is clamped up to 12, and top is 230+8+100 = 338, which
    /// fits under 628 and is kept.
    /// </summary>
    internal static Frame Place(float phoneWidth, float phoneHeight,
        float sourceLeft, float sourceBottom, float sourceTop, float requestedHeight)
    {
        var width = Math.Min(328, Math.Max(1, phoneWidth - 2 * Margin));
        var height = Math.Clamp(requestedHeight, 1, Math.Max(1, phoneHeight - 2 * Margin));
        var left = Math.Clamp(sourceLeft, Margin, Math.Max(Margin, phoneWidth - Margin - width));
        // The panel goes above the source when it fits below the top margin; otherwise its top
        // edge sits Gap below the source's bottom.
        var top = sourceTop + Gap + height <= phoneHeight - Margin
            ? sourceTop + Gap + height : sourceBottom - Gap;
        // Clamping keeps the whole panel inside the vertical margins, even when neither side of
        // the source has room.
        top = Math.Clamp(top, Margin + height, Math.Max(Margin + height, phoneHeight - Margin));
        return new(left, top, width, height);
    }
}
