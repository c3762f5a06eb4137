/*
 * Runs an in-world minigame at a basic packaging station that turns supplier seeds plus empty
 * custom vials into prepared seed vials. CanStart and UpdateUI gate the station panel. Begin
 * snapshots and locks the product, packaging and output slots, then builds the vial, the seed and
 * the drag plane under the task root. Grab and Release record whether the seed was dropped inside
 * the vial mouth, and Tick, run every frame, acts on that drop by verifying the snapshots and
 * swapping all three slots with a rollback. All state is static, so one session runs at a time;
 * Clear restores locks and visuals and resets every field, and ReturnToPanel reopens the station
 * on a later frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Packaging;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.UI.Stations;
using UnityEngine;

namespace BrateVo;

internal static class ReGenePackaging {
    /// <summary>
    /// The station whose slots are reserved; it is set from Begin until Clear, and Relevant accepts
    /// it whatever its slots hold.
    /// </summary>
    static PackagingStation _station;
    static ReGeneTask _task;
    static Draggable _seed;
    static Transform _target;
    static Transform _plane;
    static PackagingVialInteraction _entry;
    /// <summary>
    /// Snapshots taken in Begin; Tick compares the live slots against them before and after
    /// staging, and they are the values the rollback writes back. _originalOutput is null when the
    /// output slot was empty.
    /// </summary>
    static ItemInstance _originalSeed;
    static ItemInstance _originalVial;
    static ItemInstance _originalOutput;
    static StrainRecord _record;
    /// <summary>
    /// The three slots' own add and removal lock flags, captured before Begin locks them so Clear
    /// can put back exactly what was there.
    /// </summary>
    static readonly List<(ItemSlot Slot, bool Add, bool Remove)> Locks = [];
    /// <summary>
    /// Set once the held seed has been more than 0.025 units from its start point; a drop without
    /// it is rejected.
    /// </summary>
    static bool _moved;
    static Vector3 _origin;
    static bool _wasHeld;
    static bool _grabbed;
    static bool _clearing;
    static bool _visualsLocked;
    static bool _settingMode;
    /// <summary>
    /// Unscaled time before which a pending drop is not acted on, 0.35 seconds after Begin.
    /// </summary>
    static float _readyAt;
    static int _quantity;
    /// <summary>
    /// A drop is recorded by Release and consumed by Tick; _releaseAccepted says whether it counts
    /// as landing in the vial.
    /// </summary>
    static bool _releasePending;
    static bool _releaseAccepted;
    /// <summary>
    /// Frame on which the reopen was scheduled; Tick reopens the station only on a later frame.
    /// </summary>
    static int _returnAfter;
    static PackagingStation _returnStation;
    static string _returnMessage;

    /// <summary>
    /// True for the station of the running session, or when the product slot holds a supplier seed,
    /// the packaging slot the empty custom vial, or the output a prepared seed.
    /// </summary>
    internal static bool Relevant(PackagingStation station) {
        if (station == null) return false;
        if (station == _station) return true;
        return ReGeneItems.TrySupplierSeed(station.ProductSlot?.ItemInstance?.Definition.ID, out _)
            || station.PackagingSlot?.ItemInstance?.Definition.ID == "strainonator.emptyseedvial"
            || ReGeneItems.TryPrepared(station.OutputSlot?.ItemInstance?.Definition.ID, out _);
    }

    /// <summary>
    /// Each check throws, so the message of the first failing check becomes the reason shown on the
    /// panel; stations owned by the pseudo-packaging path are judged by that path instead.
    /// </summary>
    internal static bool CanStart(PackagingStation station, out string reason) {
        if (PseudoPackagingDispatch.Owns(station)) return PseudoPackaging.CanStart(station, out reason);
        try {
            RequireAvailable(station);
            if (!ReGeneItems.TrySupplierSeed(station.ProductSlot.ItemInstance?.Definition.ID, out _)) throw new InvalidOperationException(ModText.T("Add a supplier weed or coca seed."));
            if (station.ProductSlot.Quantity < 1 || station.PackagingSlot.Quantity < 1 || station.PackagingSlot.ItemInstance?.Definition.ID != "strainonator.emptyseedvial") throw new InvalidOperationException(ModText.T("Add an empty custom vial."));
            if (station.OutputSlot.IsLocked || station.OutputSlot.IsRemovalLocked) throw new InvalidOperationException(ModText.T("Unlock the prepared seed output."));
            foreach (var slot in new[] { station.ProductSlot, station.PackagingSlot }) {
                if (slot.IsLocked || slot.IsAddLocked || slot.IsRemovalLocked) throw new InvalidOperationException(ModText.T("Packaging inputs are locked."));
            }
            // Quantity returns 0 when the output is full or holds something the prepared seed
            // cannot stack with.
            if (Quantity(station) < 1) throw new InvalidOperationException(ModText.T("Collect the prepared seed vials to make room for this batch."));
            reason = string.Empty;
            return true;
        } catch (Exception e) {
            reason = e.Message;
            return false;
        }
    }

    /// <summary>
    /// With reserved set, the usual rule flips: instead of requiring that no task is active, it
    /// requires that this session's own task is still alive, so Tick can recheck availability
    /// mid-session.
    /// </summary>
    static void RequireAvailable(PackagingStation station, bool reserved = false) {
        SonService.RequireUnlocked();
        if (station.TryCast<PackagingStationMk2>() != null)
            throw new InvalidOperationException(ModText.T("Use the basic Packaging Station to repackage seeds into custom vials."));
        if (station.IsDestroyed || Player.Local == null || station.NPCUserObject != null
            || station.PlayerUserObject != null && station.PlayerUserObject != Player.Local.NetworkObject)
            throw new InvalidOperationException(ModText.T("This packaging station is in use or unavailable."));
        SonTransactions.RequireStationIdle();
        if (SporeChamberRuntime.Faulted)
            throw new InvalidOperationException(ModText.T("Spore inventory recovery failed. Quit without saving."));
        if (SporeChamberRuntime.Busy)
            throw new InvalidOperationException(ModText.T("Wait for the spore exchange to finish."));
        bool unavailable = reserved
            ? _task?.Alive != true
            : _task != null || TaskManager.Instance.IsTaskActive || station.visualsLocked;
        if (unavailable) throw new InvalidOperationException(ModText.T("Finish the current task first."));
    }

    internal static void UpdateUI(PackagingStationCanvas panel) {
        // _settingMode stops SetMode from being called again while a mode change is already in
        // progress.
        if (panel.CurrentMode != PackagingStation.EMode.Packaging && !_settingMode) {
            _settingMode = true;
            try { panel.SetMode(PackagingStation.EMode.Packaging); }
            finally { _settingMode = false; }
        }
        panel.BeginButton.interactable = CanStart(panel.Station, out var reason);
        panel.InstructionLabel.text = reason;
        panel.ButtonLabel.text = ModText.T("Repackage");
    }

    /// <summary>
    /// The batch is the smaller of the rules-based count and the output slot's free capacity; an
    /// empty output slot counts as stackable.
    /// </summary>
    static int Quantity(PackagingStation station) {
        if (!ReGeneItems.TrySupplierSeed(station.ProductSlot.ItemInstance?.Definition.ID, out var seed)) return 0;
        var prepared = GeneticsItems.Get(ReGeneItems.PreparedId(seed)).GetDefaultInstance(1);
        bool stackable = station.OutputSlot.Quantity == 0 || station.OutputSlot.ItemInstance.CanStackWith(prepared, false);
        return Math.Min(ReGenePackagingRules.BatchQuantity(station.ProductSlot.Quantity,
            station.PackagingSlot.Quantity, station.OutputSlot.Quantity, prepared.Definition.StackLimit,
            stackable), PackagingOutputCapacity.Available(station.OutputSlot, prepared));
    }

    internal static void Begin(PackagingStationCanvas panel) {
        if (!CanStart(panel.Station, out var reason)) { panel.InstructionLabel.text = reason; return; }
        try {
            _station = panel.Station;
            _visualsLocked = _station.visualsLocked;
            // The batch size is fixed here; Tick consumes exactly this many seeds and vials even
            // if the slots change meaning later.
            _quantity = Quantity(_station);
            ReGeneItems.TrySupplierSeed(_station.ProductSlot.ItemInstance.Definition.ID, out _record);
            _originalSeed = _station.ProductSlot.ItemInstance.GetCopy(-1);
            _originalVial = _station.PackagingSlot.ItemInstance.GetCopy(-1);
            _originalOutput = _station.OutputSlot.ItemInstance?.GetCopy(-1);
            // The task's callbacks close the panel when the task starts and route its end through
            // ReturnToPanel.
            _task = new ReGeneTask(_station, () => { if (panel.IsOpen) panel.Close(); }, () => ReturnToPanel());
            // Recording each slot's flags before setting them keeps Locks and the slots in step,
            // so Clear can restore even if a later step here throws.
            foreach (var slot in new[] { _station.ProductSlot, _station.PackagingSlot, _station.OutputSlot }) {
                // Store the seed once. Product auto-fill cannot add a second seed while the task is active,
                // and cannot replace the container while it is locked.
                Locks.Add((slot, slot.IsAddLocked, slot.IsRemovalLocked));
                slot.SetIsAddLocked(true);
                slot.SetIsRemovalLocked(true);
            }
            _station.SetVisualsLocked(true);
            var vial = ReGeneItems.Vial(_task.Root.transform).transform;
            SeedVialVisuals.SetRack(vial, true);
            vial.SetPositionAndRotation(_station.ActivePackagingAlignent.position, _station.transform.rotation);
            _entry = new PackagingVialInteraction(vial, _task.Root.transform);
            _target = _entry.Mouth;
            var seedRoot = new GameObject("ReGene_PackagingSeed");
            seedRoot.transform.SetParent(_task.Root.transform, false);
            ReGeneItems.ReplaceSeed(seedRoot.transform, _record.BaseId);
            const float size = 0.022f;
            PseudoVialItems.Normalize(seedRoot.transform.Find("ReGene_NativeSeed"), size);
            // The seed starts 0.06 units above the first product alignment point.
            _origin = _station.ActiveProductAlignments[0].position + Vector3.up * 0.06f;
            seedRoot.transform.position = _origin;
            _plane = new GameObject("ReGene_PackagingPlane").transform;
            _plane.SetParent(_task.Root.transform, false);
            // The drag plane is vertical and contains the horizontal line from the start point
            // toward the vial mouth, so the seed moves only toward or away from the vial and up or
            // down. If the mouth is almost directly above the start point, the horizontal
            // direction is too short to use and the station's forward axis becomes the plane
            // normal.
            var toward = _target.position - _origin; toward.y = 0;
            var normal = toward.sqrMagnitude > .0001f ? Vector3.Cross(toward.normalized, Vector3.up) : _station.transform.forward;
            _plane.SetPositionAndRotation(_origin, Quaternion.LookRotation(normal, Vector3.up));
            // The raised cradle is a separate non-interactive part; a thin bracket preserves its open viewing path.
            var cradle = vial.GetComponentsInChildren<Transform>(true).Single(t => t.name == "Seed rack cradle");
            CreateBracket(cradle);
            _seed = ReGeneTask.Draggable(seedRoot, _plane, Vector3.zero, new Vector3(size, size, size));
            _entry.Attach(_seed, size * .5f);
            // Stops the seed from colliding with the station's own colliders, while parts built
            // under the task root, such as the vial, still collide.
            foreach (var seedCollider in seedRoot.GetComponentsInChildren<Collider>(true))
                foreach (var collider in _station.GetComponentsInChildren<Collider>(true))
                    if (!collider.transform.IsChildOf(_task.Root.transform))
                        Physics.IgnoreCollision(seedCollider, collider, true);
            // The camera looks at the midpoint between start point and mouth, raised 0.08 units.
            var focus = (_target.position + _origin) * .5f + Vector3.up * .08f;
            var camera = _station.CameraPosition_Task;
            _task.Focus(camera.position, Quaternion.LookRotation(focus - camera.position, Vector3.up));
            _task.Task._CurrentInstruction_k__BackingField = ModText.F($"Lower the seed through the open top and release inside ({_quantity} vials)");
            _readyAt = Time.unscaledTime + .35f;
        } catch (Exception e) { BrateVoMod.Log.Error("Seed repackaging paused without consuming inputs: " + e); ReturnToPanel(e.Message); }
    }

    /// <summary>
    /// Draws four L-shaped corner marks around the cradle in the drag plane. With horizontal
    /// extents 0.01 and 0.008 at scale 1, radius is 0.013, and each corner runs from (±0.0078,
    /// ±0.013) to (±0.013, ±0.013) to (±0.013, ±0.0078). The inverse root scale keeps the lines at
    /// world size.
    /// </summary>
    static void CreateBracket(Transform cradle) {
        var bounds = PseudoVialItems.Measure(cradle);
        var center = cradle.TransformPoint(bounds.center);
        var radius = Math.Max(bounds.extents.x * Math.Abs(cradle.lossyScale.x),
            bounds.extents.z * Math.Abs(cradle.lossyScale.z)) + .003f;
        var rootScale = _task.Root.transform.lossyScale;
        _bracketMaterial = new Material(Shader.Find("Sprites/Default"));
        _bracketMaterial.color = new Color(.25f, .85f, 1);
        for (int x = -1; x <= 1; x += 2)
            for (int y = -1; y <= 1; y += 2) {
                var bracket = new GameObject("ReGene_SeedBracket");
                bracket.transform.SetParent(_task.Root.transform, false);
                bracket.transform.SetPositionAndRotation(center, _plane.rotation);
                bracket.transform.localScale = new Vector3(1 / rootScale.x, 1 / rootScale.y, 1 / rootScale.z);
                var line = bracket.AddComponent<LineRenderer>();
                line.useWorldSpace = false;
                line.sharedMaterial = _bracketMaterial;
                line.startWidth = line.endWidth = .0015f;
                line.positionCount = 3;
                line.SetPosition(0, new Vector3(x * radius * .6f, y * radius, 0));
                line.SetPosition(1, new Vector3(x * radius, y * radius, 0));
                line.SetPosition(2, new Vector3(x * radius, y * radius * .6f, 0));
            }
    }

    internal static void Tick() {
        // Deferred reopen from ReturnToPanel; it is attempted once, and skipped if saving,
        // faulted, or the station is busy or gone.
        if (_returnStation && Time.frameCount > _returnAfter) {
            var station = _returnStation; var message = _returnMessage;
            _returnStation = null; _returnMessage = null;
            if (SonService.Ready && !ReGeneRuntime.Saving && !ReGeneRuntime.Faulted && !SonTransactions.Faulted
                && !station.IsDestroyed && Player.Local != null && !TaskManager.Instance.IsTaskActive
                && station.NPCUserObject == null && (station.PlayerUserObject == null || station.PlayerUserObject == Player.Local.NetworkObject)) {
                try {
                    station.Use();
                    var panel = PackagingStationCanvas.Instance;
                    if (panel != null && panel.IsOpen && panel.Station == station && message != null) panel.InstructionLabel.text = message;
                } catch (Exception e) { BrateVoMod.Log.Warning("Could not reopen seed packaging: " + e.Message); }
            }
        }
        if (_task == null) return;
        try {
            // Losing the station or task, or a save starting, ends the session without touching
            // any slot.
            if (_station == null || _station.IsDestroyed || !_task.Alive) { Clear(); return; }
            if (ReGeneRuntime.Saving || !SonService.Ready) { Clear(); return; }
            RequireAvailable(_station, reserved: true);
            // While the game is paused, drags are neither tracked nor resolved.
            if (Time.timeScale <= 0) return;
            if (_grabbed) {
                bool held = _seed.IsHeld;
                _moved |= held && Vector3.Distance(_seed.transform.position, _origin) > .025f;
                bool released = _wasHeld && !held;
                _wasHeld = held;
                // Runs every frame so the brackets turn green whenever the seed is inside the
                // mouth.
                bool accepted = _entry.Constrain(_seed);
                if (_bracketMaterial != null) _bracketMaterial.color = accepted ? new Color(.3f, 1, .4f) : new Color(.25f, .85f, 1);
                if (released) Release(_seed); // OnDrop happens after TryPickUp updates PlayerUsing.
            }
            // A recorded drop waits until the ready time before it is resolved.
            if (Time.unscaledTime < _readyAt || !_releasePending) return;
            _releasePending = false;
            // A rejected drop puts the seed back at its start point unless the player has already
            // picked it up again.
            if (!_releaseAccepted) {
                if (!_seed.IsHeld) _entry.Return(_seed, _origin);
                _moved = _wasHeld = false;
                return;
            }
            var station = _station; var record = _record;
            // The reservation must still be intact: every reserved slot unlocked but still add and
            // removal locked, or nothing is written.
            foreach (var slot in Locks)
                if (slot.Slot.IsLocked || !slot.Slot.IsAddLocked || !slot.Slot.IsRemovalLocked)
                    throw new InvalidOperationException(ModText.T("Packaging reservation changed. Reopen the station to retry."));
            ReGeneRuntime.Verify(station.ProductSlot, _originalSeed);
            ReGeneRuntime.Verify(station.PackagingSlot, _originalVial);
            ReGeneRuntime.Verify(station.OutputSlot, _originalOutput);
            // Output is either a new prepared stack of the batch size or the original output stack
            // grown by it; for example 3 existing plus a batch of 5 gives 8.
            var output = _originalOutput == null
                ? GeneticsItems.Get(ReGeneItems.PreparedId(record)).GetDefaultInstance(_quantity)
                : _originalOutput.GetCopy(_originalOutput.Quantity + _quantity);
            // Stage output first; every replacement below is non-transferable until accepted in-world.
            PseudoPackagingRules.WriteReserved(
                station.OutputSlot.IsAddLocked, station.OutputSlot.IsRemovalLocked,
                value => station.OutputSlot.SetIsAddLocked(value), value => station.OutputSlot.SetIsRemovalLocked(value),
                () => (station.OutputSlot.IsAddLocked, station.OutputSlot.IsRemovalLocked),
                () => {
                    // Refuses the swap if the output can no longer take the batch or the combined
                    // stack would pass its stack limit.
                    if (station.OutputSlot.GetCapacityForItem(output.GetCopy(1), false) < _quantity || output.Quantity > output.Definition.StackLimit)
                        throw new InvalidOperationException(ModText.T("Prepared seed output space or filters changed; nothing was consumed."));
                });
            // The slots are checked again after staging, right before anything is replaced.
            ReGeneRuntime.Verify(station.ProductSlot, _originalSeed);
            ReGeneRuntime.Verify(station.PackagingSlot, _originalVial);
            ReGeneRuntime.Verify(station.OutputSlot, _originalOutput);
            // Null when the whole stack is used, which makes Put empty the slot instead of storing
            // a zero stack.
            var seedAfter = _originalSeed.Quantity == _quantity ? null : _originalSeed.GetCopy(_originalSeed.Quantity - _quantity);
            var vialAfter = _originalVial.Quantity == _quantity ? null : _originalVial.GetCopy(_originalVial.Quantity - _quantity);
            var slots = new[] { station.ProductSlot, station.PackagingSlot, station.OutputSlot };
            var before = new[] { _originalSeed, _originalVial, _originalOutput };
            var after = new[] { seedAfter, vialAfter, output };
            // Writes the after values and checks each slot; if that fails, the before snapshots
            // are written back and checked the same way.
            ReGeneRuntime.Exchange(() => PseudoPackagingRules.WriteAll(slots.Length,
                i => Put(slots[i], after[i]), i => ReGeneRuntime.Verify(slots[i], after[i])),
                () => PseudoPackagingRules.RestoreAll(slots.Length,
                i => Put(slots[i], before[i]), i => ReGeneRuntime.Verify(slots[i], before[i])));
            // Progression is notified only after the swap has gone through.
            SonProgressionHooks.Safe(() => SonProgression.NotifyStep("seed.repackaged", record.Kind));
            _task.Complete(); ReturnToPanel();
        } catch (Exception e) { BrateVoMod.Log.Error("Seed repackaging stopped: " + e); ReturnToPanel(e.Message); }
    }

    /// <summary>
    /// Writes one slot from a snapshot copy, or empties it for null, with its reservation flags
    /// handled by WriteReserved.
    /// </summary>
    static void Put(ItemSlot slot, ItemInstance snapshot) {
        PseudoPackagingRules.WriteReserved(slot.IsAddLocked, slot.IsRemovalLocked,
            value => slot.SetIsAddLocked(value), value => slot.SetIsRemovalLocked(value),
            () => (slot.IsAddLocked, slot.IsRemovalLocked),
            () => { if (snapshot == null) slot.ClearStoredInstance(true); else slot.SetStoredItem(snapshot.GetCopy(-1), true); });
    }

    /// <summary>
    /// Does nothing while Clear is running, so a task callback fired during Dispose cannot recurse.
    /// The station is captured before Clear nulls it.
    /// </summary>
    static void ReturnToPanel(string message = null) {
        if (_clearing) return;
        var station = _station; Clear();
        if (station == null || ReGeneRuntime.Saving || ReGeneRuntime.Faulted || SonTransactions.Faulted || !SonService.Ready) return;
        _returnStation = station; _returnMessage = message; _returnAfter = Time.frameCount;
    }

    /// <summary>
    /// Grabs are ignored once an accepted drop is waiting, so the seed cannot be taken back before
    /// the swap.
    /// </summary>
    internal static void Grab(Draggable draggable, RaycastHit hit) {
        if (_clearing || draggable != _seed || _entry == null || (_releasePending && _releaseAccepted)) return;
        _releasePending = _releaseAccepted = false;
        _entry.Grab(draggable); _grabbed = true; _moved = _wasHeld = false;
    }

    internal static void Release(Draggable draggable) {
        if (_clearing || draggable != _seed || _entry == null || !_grabbed) return;
        _moved |= Vector3.Distance(draggable.transform.position, _origin) > .025f;
        bool inMouth = _entry.Constrain(draggable);
        _releasePending = true;
        // A drop counts only when the game is not paused, the seed has moved away from its start
        // point, and it is inside the mouth.
        _releaseAccepted = Time.timeScale > 0 && _moved && inMouth;
        _grabbed = _wasHeld = false;
    }

    /// <summary>
    /// Each cleanup step has its own try, so one failure does not skip the rest; a lock that cannot
    /// be restored marks the transaction system as failed.
    /// </summary>
    internal static void Clear() {
        if (_clearing) return;
        _clearing = true;
        try {
            try { _task?.Dispose(); }
            catch (Exception e) { BrateVoMod.Log.Error("Seed packaging task cleanup: " + e); }
            foreach (var lock_ in Locks) {
                try {
                    try { lock_.Slot.SetIsAddLocked(lock_.Add); }
                    finally { lock_.Slot.SetIsRemovalLocked(lock_.Remove); }
                    // The flags are read back because setting them may not take effect.
                    if (lock_.Slot.IsAddLocked != lock_.Add || lock_.Slot.IsRemovalLocked != lock_.Remove)
                        throw new InvalidOperationException(ModText.T("Native slot flags did not restore."));
                } catch (Exception e) { SonTransactions.Fail("Seed packaging slot locks could not be restored. Quit without saving: " + e.Message); }
            }
            try { if (_station != null) _station.SetVisualsLocked(_visualsLocked); }
            catch (Exception e) { BrateVoMod.Log.Warning("Seed packaging visual unlock: " + e.Message); }
            if (_bracketMaterial != null) UnityEngine.Object.Destroy(_bracketMaterial);
        } finally {
            Locks.Clear(); _returnStation = null;
            _station = null; _task = null; _seed = null; _plane = null; _target = null; _entry = null;
            _originalOutput = _originalVial = _originalSeed = null; _record = null; _bracketMaterial = null;
            _returnMessage = null; _quantity = 0; _clearing = _visualsLocked = _wasHeld = _moved =
                _grabbed = _releasePending = _releaseAccepted = false;
        }
    }

    /// <summary>
    /// Created per session by CreateBracket and shared by all four corner marks; Clear destroys it.
    /// </summary>
    static Material _bracketMaterial;
}
