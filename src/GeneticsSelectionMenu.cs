/*
 * Each Show builds a new overlay canvas holding a title, one button per choice and a Close button,
 * and first tears down any menu already open, so there is only ever one. The two callbacks live in
 * static fields: a choice button calls the selected callback with its index, and Close calls the
 * closed callback, or hides the menu itself when none is set. Hide clears both callbacks and
 * destroys the root, so after it a stale click does nothing.
 */
using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI;
using UnityEngine;
using UnityEngine.UI;

namespace BrateVo;

// The genetics panel's list: a title, one button per choice and a Close button on a screen overlay,
// laid out by GeneticsMenuLayout. Strain names are typed in the game's own text input screen.
internal static class GeneticsSelectionMenu
{
    /// <summary>
    /// Root of the open menu; null while no menu exists.
    /// </summary>
    private static GameObject? _root;
    /// <summary>
    /// Both callbacks are read when a button is clicked, not when it is built, so clearing them in
    /// Hide disables every button at once.
    /// </summary>
    private static Action<int>? _selected;
    private static Action? _closed;

    internal static TextInputScreen? NamingScreen => Singleton<TextInputScreen>.Instance;
    /// <summary>
    /// Hide turns the root off before its deferred Destroy, so this is false from the moment the
    /// menu is hidden.
    /// </summary>
    internal static bool IsOpen => _root != null && _root.activeSelf;

    internal static void Show(string title, string[] choices, Action<int> selected, Action closed)
    {
        // Drops the earlier menu and its callbacks before the new ones are stored.
        Hide();
        _selected = selected;
        _closed = closed;
        _root = new GameObject("SON_GeneticsSelectionMenu");
        try
        {
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above canvases with lower orders.
            canvas.sortingOrder = 500;
            CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            _root.AddComponent<GraphicRaycaster>();
            float height = GeneticsMenuLayout.Height(choices.Length);
            RectTransform panel = SonPhoneUi.Panel("Panel", _root.transform, SonPhoneUi.Background);
            panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(.5f, .5f);
            panel.sizeDelta = new Vector2(GeneticsMenuLayout.Width, height);
            Place(SonPhoneUi.Label(panel, title, 26, SonPhoneUi.Ink, TextAnchor.MiddleCenter).rectTransform,
                GeneticsMenuLayout.Gap * 2, GeneticsMenuLayout.Header - GeneticsMenuLayout.Gap * 4);
            // Each row's top comes from GeneticsMenuLayout.RowTop, so the rows stack in the same
            // order as the choices array.
            for (int i = 0; i < choices.Length; i++)
            {
                // The loop variable is copied so each button's lambda keeps its own index and does
                // not share the last one.
                int index = i;
                Button choice = SonPhoneUi.Button(panel, choices[i], () => _selected?.Invoke(index), -1, true, null, GeneticsMenuLayout.Row, false);
                Place(choice.GetComponent<RectTransform>(), GeneticsMenuLayout.RowTop(i), GeneticsMenuLayout.Row);
            }
            Button close = SonPhoneUi.Button(panel, ModText.T("Close"), Close, -1, true, SonPhoneUi.Pink, GeneticsMenuLayout.Row, false);
            // Centres the Close row inside the footer band: its top is height − Footer + (Footer −
            // Row) / 2.
            Place(close.GetComponent<RectTransform>(),
                height - GeneticsMenuLayout.Footer + (GeneticsMenuLayout.Footer - GeneticsMenuLayout.Row) / 2f, GeneticsMenuLayout.Row);
        }
        catch
        {
            // A half-built menu is torn down and its callbacks are cleared before the error goes
            // on to the caller.
            Hide();
            throw;
        }
    }

    /// <summary>
    /// Anchors the rect to the panel's top edge, stretched across with a 24-unit inset on each
    /// side. For top 10 and height 40, offsetMin.y is −50 and offsetMax.y is −10.
    /// </summary>
    private static void Place(RectTransform rect, float top, float height)
    {
        rect.anchorMin = new Vector2(0, 1);
        rect.anchorMax = new Vector2(1, 1);
        rect.pivot = new Vector2(.5f, 1);
        rect.offsetMin = new Vector2(24f, -top - height);
        rect.offsetMax = new Vector2(-24f, -top);
    }

    private static void Close()
    {
        // The callback is copied to a local first, so the null check and the call both use the
        // same value.
        Action? closed = _closed;
        if (closed != null) closed();
        else Hide();
    }

    internal static void Hide()
    {
        _selected = null;
        _closed = null;
        if (_root == null) return;
        _root.SetActive(false);
        UnityEngine.Object.Destroy(_root);
        _root = null;
    }

    internal static void Clear() => Hide();
}
