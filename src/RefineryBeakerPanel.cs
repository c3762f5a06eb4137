/*
 * Adds an empty-beaker input slot to the mixing station screen when the station is a filter,
 * shifting the stock slots, plus sign and arrow sideways to make room. Refresh builds the extra
 * slot UI once per panel and receiver pair, then on every call re-applies positions, syncs the
 * receiver and shows the quality UI. Slot and icon events only set a pending flag, and Flush later
 * turns that flag, or a change in station slot locks, into one round of instruction, button and
 * preview updates. Hide undoes the setup and restores the layout, and a prefix on the panel's
 * Close also runs it.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Stations;
using Il2CppTMPro;
using MelonLoader;
using HarmonyLib;
using UnityEngine;

namespace BrateVo;

internal static class RefineryBeakerPanel
    {
        /// <summary>
        /// The panel the extra UI is attached to; while null, ContentsChanged, IconChanged and
        /// Flush do nothing.
        /// </summary>
        private static MixingStationInterface? _panel;
        private static ItemSlotUI? _ui;
        private static RectTransform? _plus;
        private static RefineryBeakerSlot? _receiver;
        /// <summary>
        /// Message of the last exception Refresh logged, so a failure repeating on every refresh is
        /// logged once; success clears it so a later recurrence logs again.
        /// </summary>
        private static string? _failure;
        /// <summary>
        /// Set by slot and icon events and consumed by Flush, so several changes before a Flush
        /// cause one round of panel updates.
        /// </summary>
        private static bool _refreshPending;
        private static string? _previewItemId;
        private static Il2CppSystem.Action? _slotChanged;
        /// <summary>
        /// Last seen lock state of the product, mixer and output slots; null makes the first Flush
        /// count as a change.
        /// </summary>
        private static (bool add, bool main, bool remove)? _locks;
        private static readonly List<ItemSlot> WatchedSlots = new();
        /// <summary>
        /// Stock anchored position of each moved rect, recorded only on its first move, so Hide
        /// restores the original layout even after many refreshes.
        /// </summary>
        private static readonly Dictionary<RectTransform, Vector2> Positions = new();

        internal static void Refresh(MixingStationInterface panel)
        {
            try
            {
                RefreshCore(panel);
                _failure = null;
            }
            catch (Exception exception)
            {
                // Hide tears down whatever part of the setup had already run, so a half-built slot
                // is not left on screen.
                Hide();
                if (_failure != exception.Message)
                    BrateVoMod.Log.Error("Refinery receiver panel: " + exception);
                _failure = exception.Message;
            }
        }

        private static void RefreshCore(MixingStationInterface panel)
        {
            if (!NativeFiltration.IsFilter(panel.Station))
            {
                Hide();
                return;
            }
            var receiver = RefineryRuntime.Get(panel.Station).BeakerSlot;
            // Rebuild only when the panel or the station's receiver differs, or after Hide has
            // cleared the UI; otherwise only the layout and state below are re-applied.
            if (_panel != panel || _receiver != receiver || _ui == null)
            {
                Hide();
                _panel = panel;
                _receiver = receiver;
                _refreshPending = true;
                // One delegate is shared by all three station slots so Hide can unsubscribe it; it
                // captures this receiver, and ContentsChanged ignores it once another receiver is
                // attached.
                _slotChanged = new Action(() => ContentsChanged(receiver.Runtime));
                foreach (var slot in new[] { panel.Station.ProductSlot, panel.Station.MixerSlot, panel.Station.OutputSlot })
                {
                    WatchedSlots.Add(slot);
                    slot.onItemDataChanged += _slotChanged;
                    slot.onItemInstanceChanged += _slotChanged;
                }
                _ui = UnityEngine.Object.Instantiate(ItemUIManager.Instance.ItemSlotUIPrefab, panel.MainSlotContainer, false);
                _ui.name = "RefineryBeakerSlot";
                _ui.Rect = _ui.GetComponent<RectTransform>();
                var source = panel.ProductSlotUI.GetComponent<RectTransform>();
                _ui.Rect.anchorMin = source.anchorMin;
                _ui.Rect.anchorMax = source.anchorMax;
                _ui.Rect.pivot = source.pivot;
                _ui.Rect.sizeDelta = source.sizeDelta;
                _ui.Rect.localScale = source.localScale;
                // Resulting layout by x: product -180, plus -120, ingredient -60, cloned plus 0,
                // beaker 60, arrow 155, preview 250, all on the stock rows' y.
                _ui.Rect.anchoredPosition = new Vector2(60, source.anchoredPosition.y);
                var label = UnityEngine.Object.Instantiate(panel.ProductSlotUI.transform.Find("Label"), _ui.transform, false)
                    .GetComponent<TMP_Text>();
                label.text = ModText.T("Empty Beakers");
                label.fontSize = StationTextRules.BodySize;
                label.enableAutoSizing = false;
                label.enableWordWrapping = true;
                label.alignment = TextAlignmentOptions.Center;
                label.rectTransform.sizeDelta = new Vector2(StationTextRules.SlotWidth, 44);
                _ui.AssignSlot(receiver.Slot);
                _ui.gameObject.SetActive(true);
                var sourcePlus = panel.MainSlotContainer.transform.Find("Plus")!.Cast<RectTransform>();
                _plus = UnityEngine.Object.Instantiate(sourcePlus, panel.MainSlotContainer, false);
                _plus.name = "RefineryBeakerPlus";
                _plus.anchoredPosition = new Vector2(0, sourcePlus.anchoredPosition.y);
                var manager = ItemUIManager.Instance;
                var ordinary = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
                if (manager.SecondarySlots != null)
                    foreach (var slot in manager.SecondarySlots)
                        ordinary.Add(slot);
                // The receiver slot is appended to a copy of the secondary slots, without
                // duplicating it, so quick move can send items into it; Hide removes it again.
                if (!ordinary.Contains(receiver.Slot))
                    ordinary.Add(receiver.Slot);
                manager.EnableQuickMove(manager.PrimarySlots, ordinary);
            }

            Move(panel.ProductSlotUI.Rect, -180);
            Move(panel.IngredientSlotUI.Rect, -60);
            Move(panel.PreviewSlotUI.Rect, 250);
            Move(panel.MainSlotContainer.transform.Find("Plus")!.Cast<RectTransform>(), -120);
            Move(panel.MainSlotContainer.transform.Find("Arrow")!.Cast<RectTransform>(), 155);
            receiver.Sync();
            _ui.SetLockVisible(receiver.Slot.IsAddLocked || receiver.Slot.IsRemovalLocked);
            RefineryQualityUI.Show(panel);
        }

        private static void Move(RectTransform rect, float x)
        {
            Positions.TryAdd(rect, rect.anchoredPosition);
            rect.anchoredPosition = new Vector2(x, rect.anchoredPosition.y);
        }

        internal static void ContentsChanged(RefineryRuntime runtime)
        {
            if (_panel == null || _receiver?.Runtime != runtime)
                return;
            _refreshPending = true;
        }

        internal static void TrackPreview(MixingStationInterface panel, string itemId)
        {
            // Kept only for the attached panel, so IconChanged can tell whether an icon update
            // concerns the item currently previewed.
            if (_panel == panel) _previewItemId = itemId;
        }

        internal static void IconChanged(string itemId)
        {
            if (_panel != null && _panel.IsOpen && _previewItemId == itemId)
                _refreshPending = true;
        }

        internal static void Flush(RefineryRuntime runtime)
        {
            // Does nothing unless the open panel is attached to this runtime's receiver and shows
            // the same station.
            if (_panel == null || _receiver?.Runtime != runtime || !_panel.IsOpen ||
                _panel.Station != runtime.Station)
                return;
            var station = runtime.Station;
            // A change in whether the station's own slots are locked needs the instruction and
            // begin button redrawn even when no content event fired.
            var locks = (
                station.ProductSlot.IsLocked || station.ProductSlot.IsRemovalLocked,
                station.MixerSlot.IsLocked || station.MixerSlot.IsRemovalLocked,
                station.OutputSlot.IsLocked || station.OutputSlot.IsAddLocked);
            if (_locks != locks)
            {
                _locks = locks;
                _refreshPending = true;
            }
            if (!_refreshPending) return;
            // Cleared before the updates, so a change raised during them sets it again for the
            // next Flush.
            _refreshPending = false;
            try
            {
                if (_ui != null)
                    _ui.SetLockVisible(_receiver.Slot.IsAddLocked || _receiver.Slot.IsRemovalLocked);
                _panel.UpdateInstruction();
                _panel.UpdateBeginButton();
                _panel.UpdatePreview();
                SonProgressionHooks.Safe(() =>
                    SonTutorialRefineryInputs.ObserveActive(_panel));
            }
            catch
            {
                // On failure the flag is restored so the next Flush retries, and the exception
                // still reaches the caller.
                _refreshPending = true;
                throw;
            }
        }

        internal static void Detach(RefineryBeakerSlot receiver)
        {
            if (_receiver == receiver) Hide();
        }

        internal static void Hide()
        {
            void Report(string step, Exception exception)

                => BrateVoMod.Log.Warning("Receiver UI cleanup " + step + ": " + exception.Message);
            RefineryQualityUI.Hide();
            // Each cleanup step is passed to RefineryRules.Recover with a name, which Report puts
            // into the logged warning.
            foreach (var slot in WatchedSlots)
                RefineryRules.Recover(Report,
                    ("slot data subscription", () => slot.onItemDataChanged -= _slotChanged),
                    ("slot instance subscription", () => slot.onItemInstanceChanged -= _slotChanged));
            WatchedSlots.Clear();
            _slotChanged = null;
            _locks = null;
            RefineryRules.Recover(Report, ("drag", () =>
            {
                if (_ui != null && ItemUIManager.Instance != null &&
                    ItemUIManager.Instance.draggedSlot == _ui)
                    ItemUIManager.Instance.EndDrag();
            }), ("quick move", () =>
            {
                if (_receiver != null)
                    ItemUIManager.Instance?.SecondarySlots?.Remove(_receiver.Slot);
            }),
                ("slot", () =>
                {
                    if (_ui != null)
                        _ui.ClearSlot();
                }),
                ("visual", () =>
                {
                    if (_ui != null)
                    {
                        // Destroy takes effect at the end of the frame, so the object is
                        // deactivated first to vanish at once.
                        _ui.gameObject.SetActive(false);
                        UnityEngine.Object.Destroy(_ui.gameObject);
                    }
                }),
                ("plus", () =>
                {
                    if (_plus != null)
                    {
                        _plus.gameObject.SetActive(false);
                        UnityEngine.Object.Destroy(_plus.gameObject);
                    }
                }));
            // pair.Key is checked because a moved rect may already have been destroyed with its
            // panel.
            foreach (var pair in Positions)
                RefineryRules.Recover(Report, ("position", () =>
                {
                    if (pair.Key != null)
                        pair.Key.anchoredPosition = pair.Value;
                }));
            Positions.Clear();
            _panel = null;
            _receiver = null;
            _ui = null;
            _plus = null;
            _refreshPending = false;
            _previewItemId = null;
        }
    }

/// <summary>
/// Hides the beaker slot before the mixing station screen runs its own Close.
/// </summary>
[HarmonyPatch(typeof(MixingStationInterface), nameof(MixingStationInterface.Close))]
    internal static class RefineryBeakerPanelClosePatch
    {
        [HarmonyPrefix]
        private static void Prefix() => RefineryBeakerPanel.Hide();
    }
