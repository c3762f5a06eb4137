/*
 * Shows a leftover delivery box's boxed cargo inside the game's shared storage menu. It builds a
 * hidden storage entity of temporary item slots, one per stack of remaining cargo, and temporarily
 * reshapes the menu's grid, footer and scrolling around it. OpenInventory snapshots the menu
 * layout into static fields, RefreshSlots rebuilds the slots from the save, and Cleanup restores
 * the snapshot and destroys every added object. Update closes the view when the menu, box,
 * distance or shipping state stops being valid, and rebuilds the slots after Collect or Report
 * sets the refresh flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Il2CppTMPro;
namespace BrateVo
{
    internal static class SonLeftoverBoxMenu
    {
        /// <summary>
        /// Id of the open box. Guid.Empty means closed, and IsOpen, Close and Cleanup all test
        /// that.
        /// </summary>
        private static Guid _box;
        private static GameObject _ownerObject;
        private static StorageEntity _owner;
        private static StorageMenu _menu;
        private static Button _noteButton;
        /// <summary>
        /// Close callback handed to the menu's Open; Cleanup clears it.
        /// </summary>
        private static Il2CppSystem.Action _closed;
        /// <summary>
        /// _refresh asks the next Update to rebuild the slots. _closing stops Close from
        /// re-entering while it is already running.
        /// </summary>
        private static bool _refresh, _closing;
        /// <summary>
        /// These layout values are captured on open and written back by Cleanup.
        /// </summary>
        private static int _rows;
        private static GridLayoutGroup.Constraint _constraint;
        private static GridLayoutGroup.Axis _axis;
        private static TextAnchor _alignment;
        private static RectPose _gridPose;
        private static ScrollRect _scroll;
        private static ContentSizeFitter _fitter;
        private static bool _fitEnabled;
        /// <summary>
        /// Native pointer of the slot UI last focused by a gamepad, so the scroll offset is only
        /// recomputed when the hovered slot changes.
        /// </summary>
        private static IntPtr _focused;
        private static Vector2 _closePosition;
        /// <summary>
        /// The menu's own slot UIs, put back on the menu by Cleanup.
        /// </summary>
        private static ItemSlotUI[] _originalUis = Array.Empty<ItemSlotUI>();
        /// <summary>
        /// Slot UIs cloned when the cargo needs more slots than the menu has; they are destroyed in
        /// Cleanup.
        /// </summary>
        private static readonly List<ItemSlotUI> ExtraUis = new();
        /// <summary>
        /// Maps each temporary ItemSlot's native pointer to the order line and stack quantity it
        /// shows. Owns and For look slots up by that same pointer.
        /// </summary>
        private static readonly Dictionary<IntPtr, CargoSlot> Cargo = new();
        internal static bool IsOpen => _box != Guid.Empty;
        internal static bool Owns(ItemSlot slot) => slot != null && Cargo.ContainsKey(slot.Pointer);
        internal static CargoSlot For(ItemSlot slot) => slot == null ? null : Cargo.GetValueOrDefault(slot.Pointer);
        /// <summary>
        /// The inventory view is not opened directly; it is passed as a callback to
        /// SonLeftoverBoxNote.OpenBox.
        /// </summary>
        internal static void Open(Guid id) => SonLeftoverBoxNote.OpenBox(id, () => OpenInventory(id));
        private static void OpenInventory(Guid id)
        {
            // Opening is refused while another view or a genetics screen is open, or when the box
            // no longer exists.
            if (IsOpen || GeneticsPanel.IsOpen || GeneticsSelectionMenu.IsOpen || !SonLeftoverBoxes.Exists(id)) return;
            try
            {
                SonTransactions.RequireReady();
                var camera = PlayerSingleton<PlayerCamera>.Instance;
                var movement = PlayerSingleton<PlayerMovement>.Instance;
                var menu = Singleton<StorageMenu>.Instance;
                var ui = Singleton<ItemUIManager>.Instance;
                // The view only opens when the player can look and move and the storage menu is
                // not already showing something.
                if (camera == null || movement == null || !camera.CanLook || !movement.CanMove ||
                    menu == null || menu.IsOpen || ui == null) return;
                SonLeftoverBoxTransfers.CancelVisual(ui);
                // The menu state is snapshotted before anything changes, so Cleanup can restore
                // it.
                _box = id; _menu = menu;
                _originalUis = menu.SlotsUIs.ToArray(); _rows = menu.SlotGridLayout.constraintCount;
                _closePosition = menu.CloseButtonContainer.anchoredPosition;
                _constraint = menu.SlotGridLayout.constraint; _axis = menu.SlotGridLayout.startAxis;
                _alignment = menu.SlotGridLayout.childAlignment; _gridPose = RectPose.Capture(menu.SlotContainer);
                _fitter = menu.SlotContainer.GetComponent<ContentSizeFitter>();
                _fitEnabled = _fitter != null && _fitter.enabled;
                // The object stays inactive; its StorageEntity only serves as the IItemSlotOwner
                // that the menu displays.
                _ownerObject = new GameObject("SON_LeftoverCargoView");
                _ownerObject.SetActive(false);
                _owner = _ownerObject.AddComponent<StorageEntity>();
                _owner.ItemSlots = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
                _owner.SlotsAreFilterable = false; _owner.AccessSettings = StorageEntity.EAccessSettings.Closed;
                RefreshSlots();
                // RefreshSlots closes the view, clearing _box, when the box has no collectable
                // cargo, so the menu is never opened empty.
                if (!IsOpen) return;
                _closed = (Il2CppSystem.Action)(Action)Cleanup;
                menu.OpenedStorageEntity = null;
                menu.Open(ModText.T("Delivery leftovers"), "", _owner.Cast<IItemSlotOwner>(), _closed);
                // Layout is forced first so that setting the scroll position to 1 (the top)
                // applies to the final content size.
                Canvas.ForceUpdateCanvases();
                if (_scroll != null) _scroll.verticalNormalizedPosition = 1f;
                PositionFooter(); AddNoteButton();
            }
            catch (Exception ex) { Close(); BrateVoMod.Log.Warning("Could not open leftover cargo: " + ex.Message); }
        }
        /// <summary>
        /// Single throws if the box is missing or duplicated, so callers check that it exists
        /// before calling.
        /// </summary>
        private static SonLeftoverBoxSave Current() => SonService.Save.LeftoverBoxes.Single(b => b.Id == _box);
        internal static void Update()
        {
            if (!IsOpen) return;
            var camera = PlayerSingleton<PlayerCamera>.Instance;
            // The view closes if the menu was closed elsewhere, the box is gone, shipping faulted,
            // or the camera is more than 4 units from the box.
            if (camera == null || _menu == null || !_menu.IsOpen || !SonLeftoverBoxes.Exists(_box) ||
                SonShipping.Faulted || Vector3.Distance(SonLeftoverBoxes.Position(_box), camera.transform.position) > 4f)
            { Close(); return; }
            try
            {
                KeepControllerFocusVisible();
                // The rebuild is postponed while a transaction is busy; the flag stays set until
                // it can run.
                if (!_refresh || SonTransactions.Busy) return;
                _refresh = false; RefreshSlots();
            }
            catch (Exception ex) { Report(ex); Close(); }
        }
        private static void RefreshSlots()
        {
            // Prune can remove this box from the save, which the next line checks for.
            SonLeftoverBoxRules.Prune(SonService.Save);
            if (!SonService.Save.LeftoverBoxes.Any(b => b.Id == _box)) { Close(); return; }
            var menu = _menu;
            var owner = _owner;
            SonLeftoverBoxTransfers.Cancel();
            // Old visuals are cleared and the temporary slots emptied inside WriteSlots before
            // they are dropped.
            foreach (var visual in menu.SlotsUIs) visual.ClearSlot();
            SonTransactions.WriteSlots(() => { foreach (var stored in Cargo.Values) SonTransactions.Put(stored.Slot, null); });
            Cargo.Clear(); owner.ItemSlots.Clear();
            // Only orders listed on this box and still in Boxed status contribute slots.
            var ids = Current().Orders.ToHashSet();
            foreach (var order in SonService.Save.Deliveries.Where(d => ids.Contains(d.Id) && d.Status == SonDeliveryStatus.Boxed))
                for (var line = 0; line < order.Cargo.Length; line++)
                {
                    var cargo = order.Cargo[line];
                    if (cargo.Remaining < 1) continue;
                    var item = Registry.GetItem<ItemDefinition>(cargo.ItemId) ??
                        throw new InvalidOperationException(ModText.T("This item is not currently registered."));
                    if (item.StackLimit < 1)
                        throw new InvalidDataException("Shipping item has no valid stack size.");
                    var remaining = cargo.Remaining;
                    // Remaining cargo is split into full stacks. For example, 45 units with a
                    // StackLimit of 20 become slots of 20, 20 and 5, each bound to the same order
                    // line.
                    while (remaining > 0)
                    {
                        var quantity = Math.Min(remaining, item.StackLimit);
                        var slot = new ItemSlot(false);
                        Cargo.Add(slot.Pointer, new CargoSlot(slot, order.Id, line, quantity, order.Revision));
                        owner.ItemSlots.Add(slot);
                        // The player can take items out of these slots but cannot add to them.
                        slot.SetIsAddLocked(true); slot.SetIsRemovalLocked(false);
                        SonTransactions.WriteSlots(() => SonTransactions.Put(slot, item.GetDefaultInstance(quantity)));
                        remaining -= quantity;
                    }
                }
            if (Cargo.Count == 0) { Close(); return; }
            var ui = Singleton<ItemUIManager>.Instance;
            var ui_slots = menu.SlotsUIs.ToArray().ToList();
            // The UI list only grows here. Clones beyond the cargo count are hidden by the loop
            // below, not destroyed.
            while (ui_slots.Count < Cargo.Count)
            {
                var ui_slot = UnityEngine.Object.Instantiate(ui.ItemSlotUIPrefab, menu.SlotContainer, false);
                ui_slot.name = "SON_LeftoverSlot_" + ui_slots.Count;
                ExtraUis.Add(ui_slot); ui_slots.Add(ui_slot);
            }
            menu.SlotsUIs = ui_slots.ToArray();
            owner.SlotCount = Cargo.Count;
            owner.DisplayRowCount = new SonLeftoverBoxLayout(Cargo.Count).ViewRows;
            ConfigureGrid(Cargo.Count);
            for (var index = 0; index < ui_slots.Count; index++)
            {
                var ui_slot = ui_slots[index];
                var visible = index < owner.ItemSlots.Count;
                ui_slot.gameObject.SetActive(visible);
                if (visible) { ui_slot.AssignSlot(owner.ItemSlots[index]); ui_slot.SetLockVisible(false); }
            }
            PositionFooter();
            // Quick-move targets are only set when the menu is already open. On first open this
            // runs before menu.Open.
            if (menu.IsOpen) { menu.State.SetQuickMoveSecondarySlots(owner.ItemSlots); ui.EnableQuickMove(owner.ItemSlots); }
            PositionNoteButton();
        }
        /// <summary>
        /// Without scrolling, this restores the captured grid settings and uses ViewRows as the
        /// constraint count. With scrolling, it wraps the slot container in a ScrollRect once and
        /// sets a fixed column grid sized from the layout.
        /// </summary>
        private static void ConfigureGrid(int count)
        {
            var menu = _menu;
            var grid = menu.SlotGridLayout;
            var layout = new SonLeftoverBoxLayout(count);
            if (!layout.Scroll)
            {
                RemoveScroll(); grid.constraint = _constraint; grid.startAxis = _axis; grid.childAlignment = _alignment;
                grid.constraintCount = layout.ViewRows; return;
            }
            // The scroll fraction is kept across rebuilds. A new scroll view starts at the top
            // (1).
            var normalized = _scroll == null ? 1f : _scroll.verticalNormalizedPosition;
            if (_scroll == null) {
                var root = new GameObject("SON_CargoScroll");
                // The scroll root takes the container's captured pose, including parent and
                // sibling index, so it sits where the grid was.
                var rect = root.AddComponent<RectTransform>(); _gridPose.Restore(rect);
                var viewport_object = new GameObject("Viewport");
                var viewport = viewport_object.AddComponent<RectTransform>();
                viewport.SetParent(rect, false); viewport.anchorMin = Vector2.zero; viewport.anchorMax = Vector2.one;
                viewport.offsetMin = viewport.offsetMax = Vector2.zero;
                // RectMask2D clips the overflowing rows, and the invisible image gives the
                // viewport a raycast target for scroll input.
                viewport_object.AddComponent<RectMask2D>();
                var mask_image = viewport_object.AddComponent<Image>();
                mask_image.color = Color.clear; mask_image.raycastTarget = true;
                _scroll = root.AddComponent<ScrollRect>();
                _scroll.viewport = viewport; _scroll.content = menu.SlotContainer;
                _scroll.horizontal = false; _scroll.vertical = true; _scroll.inertia = false;
                _scroll.movementType = ScrollRect.MovementType.Clamped;
                _scroll.scrollSensitivity = 40f;
                menu.SlotContainer.SetParent(viewport, false);
                // The fitter is switched off so it does not override the explicit content height
                // set below.
                if (_fitter != null) _fitter.enabled = false;
            }
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = SonLeftoverBoxLayout.Columns;
            grid.startAxis = GridLayoutGroup.Axis.Horizontal;
            grid.childAlignment = TextAnchor.UpperCenter;
            // For example, with 4 columns of 80-wide cells, spacing 10 and horizontal padding 20,
            // the width is 320 + 30 + 20 = 370.
            var width = grid.cellSize.x * SonLeftoverBoxLayout.Columns +
                grid.spacing.x * (SonLeftoverBoxLayout.Columns - 1) + grid.padding.horizontal;
            var height = grid.cellSize.y * layout.Rows + grid.spacing.y * (layout.Rows - 1) + grid.padding.vertical;
            // The content height uses all Rows but the viewport only ViewRows. The difference is
            // the scroll range.
            var viewport_height = grid.cellSize.y * layout.ViewRows + grid.spacing.y * (layout.ViewRows - 1) + grid.padding.vertical;
            _scroll.GetComponent<RectTransform>().sizeDelta = new Vector2(width, viewport_height);
            var content = menu.SlotContainer;
            // The content is anchored to the top and stretched horizontally, with a top pivot, so
            // rows extend downward from the viewport's top edge.
            content.anchorMin = new Vector2(0, 1); content.anchorMax = new Vector2(1, 1); content.pivot = new Vector2(.5f, 1);
            content.sizeDelta = new Vector2(0, height); content.localScale = Vector3.one;
            content.localRotation = Quaternion.identity;
            Canvas.ForceUpdateCanvases(); _scroll.verticalNormalizedPosition = normalized;
        }
        /// <summary>
        /// The container is restored to its captured parent before the scroll root is destroyed.
        /// Otherwise it would be destroyed along with its parent.
        /// </summary>
        private static void RemoveScroll()
        {
            if (_scroll == null) return;
            _gridPose.Restore(_menu.SlotContainer);
            if (_fitter != null) _fitter.enabled = _fitEnabled;
            var root = _scroll.gameObject; _scroll = null;
            // Deactivating hides the root at once, because Destroy only takes effect at the end of
            // the frame.
            root.SetActive(false); UnityEngine.Object.Destroy(root);
            _focused = IntPtr.Zero;
        }
        private static void PositionFooter()
        {
            if (_menu == null || _owner == null) return;
            // The footer goes below the displayed rows. For example, a cell height of 80 with 3
            // rows gives y = -290. Spacing is not included.
            _menu.CloseButtonContainer.anchoredPosition = new Vector2(
                0, -_menu.SlotGridLayout.cellSize.y * _owner.DisplayRowCount - 50f);
            PositionNoteButton();
        }
        private static void KeepControllerFocusVisible()
        {
            // This only acts with a gamepad and a scroll view; it moves the content so the hovered
            // cargo slot stays inside the viewport.
            if (_scroll == null || _owner == null || !GameInput.GetCurrentInputDeviceIsGamepad()) return;
            var manager = Singleton<ItemUIManager>.Instance;
            var hovered = manager?.HoveredSlot;
            if (hovered == null || !Owns(hovered.assignedSlot) || _focused == hovered.Pointer) return;
            _focused = hovered.Pointer;
            var index = _owner.ItemSlots.IndexOf(hovered.assignedSlot);
            // Row pitch is the cell height plus the vertical spacing, which OffsetFor uses to
            // compute the new y.
            var row = _menu.SlotGridLayout.cellSize.y + _menu.SlotGridLayout.spacing.y;
            var position = _menu.SlotContainer.anchoredPosition;
            position.y = SonLeftoverBoxLayout.OffsetFor(index, _owner.ItemSlots.Count, position.y, row, _scroll.viewport.rect.height);
            _menu.SlotContainer.anchoredPosition = position;
        }
        private static void AddNoteButton()
        {
            var menu = _menu;
            // The button is cloned from the first Button under the close container, including
            // inactive ones; if there is none, no note button is added.
            var template = menu.CloseButtonContainer.GetComponentInChildren<Button>(true);
            if (template == null) return;
            _noteButton = UnityEngine.Object.Instantiate(template, menu.Container, false);
            _noteButton.name = "SON_ReadDeliveryNote";
            // A fresh event drops the listeners copied from the close button.
            _noteButton.onClick = new Button.ButtonClickedEvent();
            _noteButton.onClick.AddListener((UnityAction)(Action)(() => {
                // The id is read before Close clears _box, so the box can be reopened after its
                // note is read.
                var id = _box; Close();
                if (id != Guid.Empty && SonLeftoverBoxes.Exists(id))
                    SonLeftoverBoxNote.Read(id, () => OpenInventory(id));
            }));
            foreach (var trigger in _noteButton.GetComponentsInChildren<UITrigger>(true)) trigger.enabled = false;
            var label = _noteButton.GetComponentInChildren<TMP_Text>(true);
            if (label != null) { label.text = ModText.T("Read delivery note");
                label.enableWordWrapping = false; label.enableAutoSizing = true;
                label.fontSizeMin = 14f; label.fontSizeMax = 20f; }
            PositionNoteButton();
            _noteButton.gameObject.SetActive(true);
        }
        private static void PositionNoteButton()
        {
            if (_noteButton == null || _menu == null) return;
            var rect = _noteButton.GetComponent<RectTransform>();
            var middle = new Vector2(.5f, .5f); rect.anchorMin = middle; rect.anchorMax = middle;
            // The note button sits 55 units below the close container, at a fixed size of 230 by
            // 40.
            rect.anchoredPosition = _menu.CloseButtonContainer.anchoredPosition + new Vector2(0f, -55f);
            rect.sizeDelta = new Vector2(230f, 40f);
        }
        /// <summary>
        /// Checks that the binding still matches the save and the slot, plans the amount, builds
        /// slot edits for the player's slots and the box slot, and runs them as one journaled
        /// transaction. Any mismatch throws InvalidOperationException with a translated message
        /// before anything changes.
        /// </summary>
        internal static void Collect(CargoSlot binding, int requested, ItemSlot[] destinations)
        {
            SonTransactions.RequireReady();
            // A pending rebuild, or a binding that is no longer the current record for its slot,
            // means the slot is stale.
            if (_refresh || !IsOpen || _menu?.IsOpen != true || For(binding.Slot) != binding ||
                !SonLeftoverBoxes.Exists(_box)) throw new InvalidOperationException(ModText.T("This delivery is no longer in this box."));
            var box = Current(); SonShipping.RequireProperty(box.PropertyId);
            var order = SonService.Save.Deliveries.Single(d => d.Id == binding.OrderId);
            // The revision check rejects bindings created before the order last changed.
            if (!box.Orders.Contains(order.Id) || order.Status != SonDeliveryStatus.Boxed || order.Revision != binding.Revision)
                throw new InvalidOperationException(ModText.T("Cargo has already been collected."));
            var cargo = order.Cargo[binding.Line];
            var item = Registry.GetItem<ItemDefinition>(cargo.ItemId) ??
                throw new InvalidOperationException(ModText.T("This item is not currently registered."));
            var slot = binding.Slot;
            // The slot must still hold exactly the stack that RefreshSlots placed in it.
            if (slot.IsLocked || slot.IsRemovalLocked || slot.Quantity != binding.Quantity ||
                !SonTransactions.Same(slot.ItemInstance, item.GetDefaultInstance(binding.Quantity)))
                throw new InvalidOperationException(ModText.T("The shipping manifest no longer matches this slot."));
            var instance = slot.ItemInstance ?? throw new InvalidOperationException(ModText.T("The shipping manifest no longer matches this slot."));
            var player_slots = SonVanTransfers.PlayerSlots;
            var carriedPointers = player_slots.Select(s => s.Pointer).ToHashSet();
            // Only carried player slots that are unlocked, accept additions and pass both filters
            // are kept, with duplicates removed by pointer.
            destinations = destinations.Where(s => carriedPointers.Contains(s.Pointer) && !s.IsLocked &&
                !s.IsAddLocked && s.DoesItemMatchHardFilters(instance) &&
                s.DoesItemMatchPlayerFilters(instance)).DistinctBy(s => s.Pointer).ToArray();
            var capacities = destinations.Select(s => Math.Max(0, s.GetCapacityForItem(instance, true))).ToArray();
            // The request is clamped to the stack size. PlanCollection then decides
            // transfer.Quantity from total capacity, available cash and the game minute.
            var requestedAmount = Math.Min(requested, binding.Quantity);
            var transfer = SonDeliveryRules.PlanCollection(order, Guid.NewGuid(), binding.Line, requestedAmount, capacities.Sum(), SonTransactions.CashAvailableCents, SonService.GameMinute);
            var edits = new List<SonTransactions.Edit>(); var left = transfer.Quantity;
            // Destinations are filled greedily in order. For example, a transfer of 25 with
            // capacities [10, 0, 20] adds 10, skips the second slot, then adds 15.
            for (var index = 0; index < destinations.Length && left > 0; index++)
            {
                var destination = destinations[index];
                var add = Math.Min(left, capacities[index]);
                if (add <= 0) continue;
                var old = destination.ItemInstance?.GetCopy();
                // Checked arithmetic throws on overflow instead of wrapping.
                var copy = old == null ? item.GetDefaultInstance(add) : old.GetCopy(checked(old.Quantity + add));
                edits.Add(new SonTransactions.Edit(destination, "player",
                    Array.FindIndex(player_slots, s => s.Pointer == destination.Pointer), old, copy));
                left -= add;
            }
            // A remainder throws before any edit has run.
            if (left != 0) throw new InvalidOperationException(ModText.T("Not enough inventory space."));
            var left_copy = instance.GetCopy();
            // The box slot becomes null when the whole stack moves. Otherwise it keeps the rest: a
            // stack of 20 with 15 moved leaves 5.
            edits.Add(new SonTransactions.Edit(slot, "box:" + _box.ToString("N"), _owner.ItemSlots.IndexOf(slot), left_copy,
                binding.Quantity == transfer.Quantity ? null : left_copy.GetCopy(binding.Quantity - transfer.Quantity)));
            var next = SonDeliveryRules.ConfirmCollection(order, transfer);
            // The two actions replace the order with its confirmed next state, or put the original
            // order back.
            SonTransactions.Execute(SonTransactions.Receipt(transfer.Id, order.Id, SonJournalKind.Collection,
                0, 0, transfer.Line, transfer.Quantity, cargo.ItemId, order.Revision), edits,
                () => SonShipping.Replace(next), () => SonShipping.Replace(order));
            // _refresh makes the next Update rebuild the slots from the updated save.
            SonProgressionHooks.Safe(() => SonProgression.NotifyPurchase(cargo.ItemId)); _refresh = true;
        }
        /// <summary>
        /// Shows the error in the menu subtitle and requests a rebuild. The error is logged only
        /// when ReportError returns true.
        /// </summary>
        internal static void Report(Exception ex)
        {
            _refresh = true;
            if (_menu != null) _menu.SubtitleLabel.text = ModText.T(ex.Message);
            if (SonShippingContact.ReportError(ex.Message)) BrateVoMod.Log.Warning("Shipping interaction: " + ex.Message);
        }
        /// <summary>
        /// Cleanup runs in finally, so state is reset even if cancelling or closing the menu
        /// throws.
        /// </summary>
        internal static void Close()
        {
            if (!IsOpen || _closing) return;
            _closing = true;
            try { SonLeftoverBoxTransfers.Cancel(); if (_menu != null && _menu.IsOpen) _menu.Close(); }
            finally { Cleanup(); _closing = false; }
        }
        /// <summary>
        /// Can be reached both from the menu's close callback and from Close's finally; the second
        /// call returns because _box is already empty.
        /// </summary>
        private static void Cleanup()
        {
            if (!IsOpen) return;
            SonLeftoverBoxTransfers.Cancel();
            if (_noteButton != null) { _noteButton.gameObject.SetActive(false); UnityEngine.Object.Destroy(_noteButton.gameObject); }
            _noteButton = null;
            if (_menu != null)
            {
                foreach (var visual in _menu.SlotsUIs) visual.ClearSlot();
                // RemoveScroll restores the pose when a scroll view exists. The extra Restore
                // covers the case without one.
                RemoveScroll(); _gridPose?.Restore(_menu.SlotContainer); _menu.SlotsUIs = _originalUis;
                _menu.SlotGridLayout.constraintCount = _rows; _menu.SlotGridLayout.constraint = _constraint;
                _menu.SlotGridLayout.startAxis = _axis; _menu.SlotGridLayout.childAlignment = _alignment;
                _menu.CloseButtonContainer.anchoredPosition = _closePosition;
                if (_fitter != null) _fitter.enabled = _fitEnabled;
            }
            foreach (var extra in ExtraUis)
                if (extra != null) { extra.gameObject.SetActive(false); UnityEngine.Object.Destroy(extra.gameObject); }
            // The temporary slots are emptied inside WriteSlots before the dictionary is cleared.
            ExtraUis.Clear(); SonTransactions.WriteSlots(() => { foreach (var stored in Cargo.Values) SonTransactions.Put(stored.Slot, null); });
            Cargo.Clear(); if (_owner != null) _owner.ItemSlots.Clear();
            if (_ownerObject != null) UnityEngine.Object.Destroy(_ownerObject);
            _owner = null; _ownerObject = null; _menu = null; _closed = null;
            _originalUis = Array.Empty<ItemSlotUI>(); _box = Guid.Empty;
            _refresh = false; _gridPose = null; _fitter = null; _focused = IntPtr.Zero;
        }
        /// <summary>
        /// Binds a temporary slot to its order id, cargo line index, stack quantity and the order
        /// revision at build time. As a record it compares by value.
        /// </summary>
        internal sealed record CargoSlot(ItemSlot Slot, Guid OrderId, int Line, int Quantity, long Revision);
        /// <summary>
        /// Snapshot of a RectTransform's parent, sibling index and layout values, used to undo
        /// reparenting and resizing.
        /// </summary>
        private sealed record RectPose(
            Transform Parent, int Sibling, Vector2 Minimum, Vector2 Maximum,
            Vector2 Pivot, Vector2 Position, Vector2 Size, Vector3 Scale, Quaternion Rotation)
        {
            internal static RectPose Capture(RectTransform rect) => new(
                rect.parent, rect.GetSiblingIndex(), rect.anchorMin, rect.anchorMax,
                rect.pivot, rect.anchoredPosition, rect.sizeDelta, rect.localScale, rect.localRotation);
            internal void Restore(RectTransform rect)
            {
                // Reparenting with worldPositionStays false means the local values assigned next
                // apply as-is.
                rect.SetParent(Parent, false); rect.SetSiblingIndex(Sibling);
                rect.anchorMin = Minimum; rect.anchorMax = Maximum;
                rect.pivot = Pivot; rect.anchoredPosition = Position;
                rect.sizeDelta = Size; rect.localScale = Scale; rect.localRotation = Rotation;
            }
        }
    }
}
