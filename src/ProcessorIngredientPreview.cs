/*
 * Animates item previews dropping into a processor's mouth while it is being edited. Queue builds
 * a small, hidden copy of an item's model for each slot. Render takes one drop at a time and lets
 * ProcessorPreviewMotion open the hatch and then move the drop, destroying the drop when its
 * motion ends. A removal either discards a pending drop or reverses the one in flight, and leaving
 * edit mode destroys every copy.
 */
using System.Collections.Generic;
using DefinitionBase = Il2CppScheduleOne.ItemFramework.ItemDefinition;
using GameObject = UnityEngine.GameObject;
using StorableItemDefinition = Il2CppScheduleOne.ItemFramework.StorableItemDefinition;
using Transform = UnityEngine.Transform;

namespace BrateVo;

// Owns ephemeral source copies. GameObject is IL2CPP-owned; every copy needs an explicit Unity Destroy.
sealed class ProcessorIngredientPreview(Transform root, Transform mouth) : System.IDisposable
{
  sealed record Drop(int Slot, GameObject Root, bool Removing);
  readonly Queue<Drop> _queue = new();
  readonly ProcessorPreviewMotion _motion = new();
  Drop? _current;
  internal float Hatch => _motion.Hatch;
  internal bool Editing => _motion.Editing;
  internal bool Loading => _current is not null || _queue.Count > 0;
  /// <summary>
  /// The hatch target is fully open while editing and closed otherwise.
  /// </summary>
  internal bool Settled => !Loading && Hatch == (Editing ? 1 : 0);

  internal void SetEditing(bool editing)
  {
    _motion.SetEditing(editing);
    if (!editing) Clear();
  }

  internal void Queue(int slot, DefinitionBase? item, bool removing = false)
  {
    if (!_motion.Editing) return;
    // Removing the slot in flight reverses that drop so it rises back out.
    if (removing && _current?.Slot == slot)
    {
      RemoveQueued(slot);
      _motion.Reverse();
      return;
    }
    // A removal that matches only a pending drop just discards it. In every other case the slot's
    // existing drop is cancelled first, even when the new item yields no model.
    if (removing && RemoveQueued(slot)) return;
    Cancel(slot);
    // The second test uses Unity's equality, which also rejects a destroyed object behind a live
    // wrapper.
    if (item?.TryCast<StorableItemDefinition>()?.StoredItem is not { } source || source == null) return;
    GameObject? drop = null;
    try
    {
      drop = new GameObject("Processor_IngredientPreview");
      drop.transform.SetParent(root, false);
      ProcessorIngredientGraphics.Create(source.transform, drop.transform, 0.075f);
      drop.SetActive(false);
      _queue.Enqueue(new(slot, drop, removing));
    }
    catch (System.Exception exception)
    {
      if (drop != null) UnityEngine.Object.Destroy(drop);
      BrateVoMod.Log.Warning($"Processor ingredient preview could not load: {exception.Message}");
    }
  }

  bool RemoveQueued(int slot)
  {
    bool found = false;
    // Runs through the queue exactly once and re-enqueues the non-matching drops, so their order
    // is kept.
    for (int i = _queue.Count; i-- > 0;)
    {
      var drop = _queue.Dequeue();
      if (drop.Slot == slot)
      {
        UnityEngine.Object.Destroy(drop.Root);
        found = true;
      }
      else _queue.Enqueue(drop);
    }
    return found;
  }

  internal void Cancel(int slot)
  {
    if (_current?.Slot == slot)
    {
      UnityEngine.Object.Destroy(_current.Root);
      _current = null;
      _motion.Cancel();
    }
    RemoveQueued(slot);
  }

  internal void Clear()
  {
    if (_current is not null) UnityEngine.Object.Destroy(_current.Root);
    _current = null;
    while (_queue.Count > 0) UnityEngine.Object.Destroy(_queue.Dequeue().Root);
    _motion.Cancel();
  }

  internal void Render(float delta, bool available = true)
  {
    if (!available) SetEditing(false);
    if (_current is null && _queue.Count > 0) { _current = _queue.Dequeue(); _motion.Begin(_current.Removing); }
    _motion.Advance(delta);
    // No drop is shown until the hatch is fully open.
    if (_current is null || _motion.Hatch < 1) return;
    // Fraction is Travel squared, so the movement starts slowly. At Travel 0.5 the height is 0.22
    // - 0.37 × 0.25 ≈ 0.13 above the mouth.
    float t = _motion.Fraction;
    _current.Root.SetActive(true);
    // The drop travels from just above the mouth to just below it.
    _current.Root.transform.position = mouth.position +
      root.up * UnityEngine.Mathf.Lerp(0.22f, -0.15f, t);
    _current.Root.transform.rotation = root.rotation *
      UnityEngine.Quaternion.Euler(0, t * 40, t * 22);
    if (!_motion.Moving)
    {
      // A finished drop is no longer shown.
      UnityEngine.Object.Destroy(_current.Root);
      _current = null;
    }
  }

  public void Dispose() => SetEditing(false);
}

sealed class ProcessorPreviewMotion
{
  internal const float HatchDuration = 0.5f;
  internal const float TravelDuration = 0.65f;
  internal bool Editing { get; private set; }
  internal float Hatch { get; private set; }
  internal float Travel { get; private set; }
  internal bool Removing { get; private set; }
  internal bool Moving { get; private set; }
  internal float Fraction => Travel * Travel;
  internal void SetEditing(bool editing)
  {
    Editing = editing;
    if (!editing) Cancel();
  }
  /// <summary>
  /// A removing drop starts at Travel 1, below the mouth, and runs back toward 0.
  /// </summary>
  internal void Begin(bool removing) { Removing = removing; Travel = removing ? 1 : 0; Moving = true; }
  internal void Reverse() { Removing = true; Moving = true; }
  internal void Cancel() { Moving = false; Travel = 0; }
  internal void Advance(float delta)
  {
    if (!float.IsFinite(delta) || delta <= 0) return;
    if (!Editing) { Hatch = System.Math.Max(0, Hatch - delta / HatchDuration); return; }
    // Part of delta opens the hatch and the rest moves the drop in the same step. With Hatch 0.9
    // and delta 0.1, 0.05 finishes opening and the remaining 0.05 raises Travel by about 0.077.
    float opening = System.Math.Min(delta, (1 - Hatch) * HatchDuration);
    Hatch = System.Math.Min(1, Hatch + opening / HatchDuration);
    delta -= opening;
    if (Hatch < 1 || !Moving) return;
    Travel = System.Math.Clamp(Travel + (Removing ? -1 : 1) * delta / TravelDuration, 0, 1);
    if (Removing ? Travel <= 0 : Travel >= 1) Moving = false;
  }
}
