/*
 * Lays out leftover delivery box slots in a five-column grid, and shows a delivery note in the
 * game's document viewer before a box's inventory opens. OpenBox calls the inventory callback
 * directly once the save marks the note read; otherwise Read fills an injected note page, opens
 * it, marks the note read and stores the box id and callback. Each Update call waits for the
 * viewer to close and for player control to return, then runs the stored callback once. Forget and
 * Clear drop the pending note, and Clear also removes the injected page; all of this state is
 * static and shared.
 */
using Il2CppFishNet.Managing;
using Il2CppFishNet.Managing.Scened;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Containers;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Taxation;
using Il2CppScheduleOne.UI;
using Il2CppSystem.Collections.Generic;
using Il2CppTMPro;
using MelonLoader;
using System;
using System.Linq;
using SystemNumerics = global::System.Numerics;
using System.Reflection;
using Tomlet;
using Tomlet.Attributes;
using Tomlet.Exceptions;
using Tomlet.Models;
using TValue = Il2CppScheduleOne.ItemFramework.ItemInstance;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BrateVo
{
    internal readonly record struct SonLeftoverBoxLayout(int Slots)
    {
        internal const int Columns = 5;
        /// <summary>
        /// Ceiling division with a floor of one row: 0 slots gives 1 row, and 11 slots give (11 +
        /// 4) / 5 = 3 rows.
        /// </summary>
        internal int Rows => Math.Max(1, (Slots + Columns - 1) / Columns);
        internal int ViewRows => Math.Min(4, Rows);
        /// <summary>
        /// At most four rows are visible, so scrolling is needed only beyond that; for example, 23
        /// slots give 5 rows, 4 visible rows and Scroll true.
        /// </summary>
        internal bool Scroll => Rows > ViewRows;
        /// <summary>
        /// Returns the scroll offset that brings the whole row of slot index into a viewport of the
        /// given height, starting from the current offset; bad input returns 0.
        /// </summary>
        internal static float OffsetFor(int index, int count, float offset, float stride, float height)
        {
            if (index < 0 || index >= count || stride <= 0f || height <= 0f) return 0f;
            float top = index / Columns * stride;
            // A row above the view aligns to its top, and a row below aligns to its bottom. With
            // stride 100, height 300 and offset 0, index 15 has top 300; since 400 > 300, the
            // offset becomes 100.
            if (top < offset) offset = top; else if (top + stride > offset + height) offset = top + stride - height;
            // Clamps to the content height minus the viewport; 16 slots give 4 rows, so the offset
            // is at most 400 - 300 = 100.
            return Math.Clamp(offset, 0f, Math.Max(0f, new SonLeftoverBoxLayout(count).Rows * stride - height));
        }
    }

    internal static class SonLeftoverBoxNote
    {
        /// <summary>
        /// The same name registers the page and is passed to Open, so both must match.
        /// </summary>
        private const string PageName = "SON Delivery Note";
        private static DocumentViewerPage? _page; private static DocumentViewer? _viewer; private static TextMeshProUGUI? _text; private static Sprite? _paper;
        /// <summary>
        /// _reading is the box whose note is showing, with Guid.Empty meaning none; _afterRead runs
        /// after that note closes.
        /// </summary>
        private static Guid _reading; private static Action? _afterRead;
        /// <summary>
        /// Unscaled time when Update first saw the viewer closed; -1 means not yet seen.
        /// </summary>
        private static float _closedAt = -1f;
        internal static bool IsOpen => _reading != Guid.Empty;

        internal static void OpenBox(Guid id, Action openInventory)
        {
            if (IsOpen || !SonLeftoverBoxes.Exists(id)) return;
            if (SonService.Save.LeftoverBoxes.Any(box => box.Id == id && box.NoteRead)) openInventory();
            else Read(id, openInventory);
        }

        internal static void Read(Guid id, Action? afterRead = null)
        {
            // No note opens while either genetics UI is up, another note is pending, or the box no
            // longer exists.
            if (IsOpen || GeneticsPanel.IsOpen || GeneticsSelectionMenu.IsOpen || !SonLeftoverBoxes.Exists(id)) return;
            try
            {
                SonTransactions.RequireReady();
                var camera = PlayerSingleton<PlayerCamera>.Instance; var movement = PlayerSingleton<PlayerMovement>.Instance;
                // Requires that the player can look and move, so the note does not open over UI
                // that already holds control.
                if (camera == null || movement == null || !camera.CanLook || !movement.CanMove) return;
                Ensure(); if (_viewer!.IsOpen) return;
                _text!.text = SonLeftoverBoxRules.NoteFor(SonService.Save, id);
                _viewer.Open(PageName);
                // A page that failed to activate throws here; the catch closes the viewer and
                // logs, leaving the note unread.
                if (!_viewer.IsOpen || _page?.gameObject.activeInHierarchy != true) throw new InvalidOperationException(ModText.T("The delivery note could not be opened."));
                Canvas.ForceUpdateCanvases(); _text.ForceMeshUpdate();
                // The note is marked read only after the page is confirmed visible, so a failed
                // open lets the next OpenBox try again.
                SonLeftoverBoxRules.MarkNoteRead(SonService.Save, id);
                _reading = id; _afterRead = afterRead; _closedAt = -1f;
            }
            catch (Exception x) { if (_viewer?.IsOpen == true) _viewer.Close(); BrateVoMod.Log.Warning("Delivery note: " + x.Message); }
        }

        /// <summary>
        /// Builds the note page once per viewer instance by copying the placement of the game's
        /// "Cartel Intro Note" page. It reuses the page while the native viewer pointer is
        /// unchanged, and tears down the old page via Clear otherwise.
        /// </summary>
        private static void Ensure()
        {
            var viewer = Singleton<DocumentViewer>.Instance ?? throw new InvalidOperationException(ModText.T("The native document reader is not ready."));
            if (_page != null && _text != null && _viewer?.Pointer == viewer.Pointer) return;
            Clear();
            _viewer = viewer;
            var source = viewer.Documents?.ToArray().FirstOrDefault(p => p != null && (p.Name == "Cartel Intro Note" || p.gameObject.name == "Cartel Intro Note")) ?? throw new InvalidOperationException(ModText.T("The native RV note page is not loaded."));
            var sample = source.GetComponent<RectTransform>(); var texture = SonDeliveryNotePaper.Texture;
            // The holder stays inactive while components are added, and it is destroyed if any
            // step throws.
            var holder = new GameObject("SON_Delivery_Note"); holder.SetActive(false);
            try
            {
                var rect = holder.AddComponent<RectTransform>();
                rect.SetParent(source.transform.parent, false); rect.anchorMin = sample.anchorMin; rect.anchorMax = sample.anchorMax; rect.pivot = sample.pivot; rect.anchoredPosition = sample.anchoredPosition; rect.sizeDelta = sample.sizeDelta; rect.localRotation = sample.localRotation; rect.localScale = sample.localScale; holder.layer = source.gameObject.layer;
                _paper = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
                var background = holder.AddComponent<Image>(); background.sprite = _paper; background.color = Color.white; background.preserveAspect = true; background.raycastTarget = false;
                _page = holder.AddComponent<DocumentViewerPage>(); _page.Name = PageName; _page.OnPageViewed = new UnityEvent();
                var message = new GameObject("Message") { layer = holder.layer };
                // Insets the text within the paper to 9.5–90.5% of its width and 22–88% of its
                // height.
                var messageRect = message.AddComponent<RectTransform>(); messageRect.SetParent(rect, false); messageRect.anchorMin = new Vector2(.095f, .22f); messageRect.anchorMax = new Vector2(.905f, .88f); messageRect.offsetMin = messageRect.offsetMax = Vector2.zero;
                // Uses the source page's font, or the TMP default. Text auto-sizes from 18 to 25,
                // with rich text off and overflow truncated.
                _text = message.AddComponent<TextMeshProUGUI>(); _text.font = source.GetComponentInChildren<TMP_Text>(true)?.font ?? TMP_Settings.defaultFontAsset; _text.color = new Color(.09f, .075f, .055f); _text.fontSize = 25f; _text.fontSizeMin = 18f; _text.fontSizeMax = 25f; _text.enableAutoSizing = true; _text.richText = false; _text.raycastTarget = false; _text.enableWordWrapping = true; _text.overflowMode = TextOverflowModes.Truncate; _text.margin = Vector4.zero; _text.alignment = TextAlignmentOptions.TopLeft;
                // Appends the page to the viewer's document list so Open(PageName) can find it.
                viewer.Documents = viewer.Documents!.ToArray().Append(_page).ToArray();
            }
            catch { UnityEngine.Object.Destroy(holder); Clear(); throw; }
        }

        internal static void Update()
        {
            if (!IsOpen) return;
            // If the box was removed or the viewer is lost, the pending note is dropped without
            // running the callback.
            if (!SonLeftoverBoxes.Exists(_reading) || _viewer == null) { Forget(_reading); return; }
            if (_viewer.IsOpen) return;
            if (_closedAt < 0f) _closedAt = Time.unscaledTime;
            var camera = PlayerSingleton<PlayerCamera>.Instance; var movement = PlayerSingleton<PlayerMovement>.Instance;
            // While paused or while player control is blocked, Update waits; after more than 5
            // seconds the pending note is dropped and its callback never runs.
            if (Time.timeScale <= 0f || camera?.CanLook != true || movement?.CanMove != true) { if (Time.unscaledTime - _closedAt > 5f) { _reading = Guid.Empty; _afterRead = null; } return; }
            // The callback is also deferred while a transaction is busy or saving.
            if (SonTransactions.Busy || SonTransactions.Saving) return;
            // State is cleared before the call, so a callback that throws or opens another note is
            // not rerun.
            var action = _afterRead; _reading = Guid.Empty; _afterRead = null;
            try { action?.Invoke(); } catch (Exception x) { BrateVoMod.Log.Warning("Could not open delivery box: " + x.Message); }
        }

        internal static void Forget(Guid id)
        {
            if (_reading != id) return;
            _afterRead = null; _reading = Guid.Empty;
            if (_viewer?.IsOpen == true) _viewer.Close();
        }

        internal static void Clear()
        {
            // Closes the viewer only when a note is pending, leaving other open documents alone.
            _afterRead = null; if (IsOpen && _viewer?.IsOpen == true) _viewer.Close(); _reading = Guid.Empty; _closedAt = -1f;
            // Removes the page from the viewer's list before destroying it, so the viewer holds no
            // destroyed page.
            if (_viewer != null && _page != null && _viewer.Documents != null) _viewer.Documents = _viewer.Documents.ToArray().Where(p => p != _page).ToArray();
            if (_page != null) UnityEngine.Object.Destroy(_page.gameObject);
            if (_paper != null) Sprite.Destroy(_paper);
            _page = null; _paper = null; _viewer = null; _text = null;
        }
    }
}
