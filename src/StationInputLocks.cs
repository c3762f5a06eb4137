/*
 * Tracks which add and remove locks on item slots this object has imposed, keyed by each slot's
 * native pointer, and remembers each slot's lock state from before so it can be put back. Set
 * takes or releases locks per slot, and Clear restores every remembered state and forgets all
 * slots.
 */
using System.Collections.Generic;
using Il2CppScheduleOne.ItemFramework;

namespace BrateVo;

internal sealed class StationInputLocks
{
    private sealed class Owned
    {
        internal readonly ItemSlot Slot;
        /// <summary>
        /// Null means this object does not own that lock; a value is the slot's lock state from
        /// before this object first locked it.
        /// </summary>
        internal bool? Add, Remove;
        internal Owned(ItemSlot slot) => Slot = slot;
    }

    private readonly Dictionary<nint, Owned> _owned = [];

    /// <summary>
    /// True only when the recorded prior add state is false, that is, when the add lock was
    /// switched on here.
    /// </summary>
    internal bool OwnsAdd(ItemSlot slot) => _owned.TryGetValue(slot.Pointer, out var owned) && owned.Add == false;

    internal void Set(ItemSlot slot, bool add, bool remove)
    {
        if (!_owned.TryGetValue(slot.Pointer, out var owned))
        {
            if (!add && !remove) return;
            _owned.Add(slot.Pointer, owned = new(slot));
        }
        if (add)
        {
            // The ??= keeps the first recorded prior state, so a repeated Set with add true does
            // not record the lock this object set itself.
            owned.Add ??= slot.IsAddLocked;
            if (!slot.IsAddLocked) slot.SetIsAddLocked(true);
        }
        else if (owned.Add is { } previousAdd) { slot.SetIsAddLocked(previousAdd); owned.Add = null; }
        if (remove)
        {
            owned.Remove ??= slot.IsRemovalLocked;
            if (!slot.IsRemovalLocked) slot.SetIsRemovalLocked(true);
        }
        else if (owned.Remove is { } previousRemove) { slot.SetIsRemovalLocked(previousRemove); owned.Remove = null; }
        // A slot is forgotten once neither lock is owned, so a later Set records a fresh prior
        // state.
        if (owned.Add is null && owned.Remove is null) _owned.Remove(slot.Pointer);
    }

    internal void Clear()
    {
        foreach (var owned in _owned.Values)
        {
            // Each restore is caught on its own, so a slot that throws does not stop the others
            // from being restored.
            try { if (owned.Add is { } add) owned.Slot.SetIsAddLocked(add); } catch { }
            try { if (owned.Remove is { } remove) owned.Slot.SetIsRemovalLocked(remove); } catch { }
        }
        _owned.Clear();
    }
}
