/*
 * Lets packaging stations work with the mod's items and adds vial and pairing helpers. Defer marks
 * the open panel as pending and disables Begin when a drag involves a relevant station or a custom
 * item. Separately, an input-filter postfix records a station that refused a custom item while SON
 * blocks stations. A LateUpdate postfix then calls AfterDrag, which waits for the drag to end,
 * refreshes the panel and shows the block reason. PackagingVialInteraction builds an invisible
 * open vial of colliders and keeps dragged items inside it. PairIdentity and PairPolicy derive a
 * companion GUID and decide spawning and emptiness.
 */
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Stations;
using HarmonyLib;
using UnityEngine;

namespace BrateVo;

internal static partial class PackagingInventoryCompatibility
{
    /// <summary>
    /// Written by Defer and ObserveInputFilter and only read and cleared by AfterDrag.
    /// </summary>
    static PackagingStationCanvas? _pending;
    static PackagingStation? _blockedStation;
    internal static bool Defer(PackagingStationCanvas? panel)
    {
        var manager = ItemUIManager.Instance;
        // Returns false and leaves state alone unless the panel is open, something is being
        // dragged, and the station or the dragged item belongs to the mod.
        if (panel == null || !panel.IsOpen || manager?.draggedSlot == null ||
            (!PseudoPackaging.Relevant(panel.Station) && !ReGenePackaging.Relevant(panel.Station) &&
             !CustomItem(manager.draggedSlot.assignedSlot?.ItemInstance))) return false;
        _pending = panel; panel.BeginButton.interactable = false; return true;
    }

    // A packaging station's output slot takes the mod's packaged and unpacked items, which its native filters do not know.
    internal static bool OutputFilter(ItemSlot slot, ItemInstance item, out bool accepts)
    {
        accepts = false;
        var station = slot?.SlotOwner?.TryCast<PackagingStation>();
        // Slots are matched by native pointer; returning false with accepts false leaves
        // non-output slots and non-custom items to the native filters.
        if (station == null || station.OutputSlot?.Pointer != slot.Pointer || !CustomItem(item)) return false;
        accepts = true; return true;
    }

    // Remembers a custom input the open station refused while SON blocks stations, to explain it after the drag.
    internal static void ObserveInputFilter(ItemSlot slot, ItemInstance item, bool accepted)
    {
        // Only refusals of custom items while a block reason exists are recorded.
        if (accepted || SonTransactions.StationBlockReason == null || !CustomItem(item)) return;
        var station = slot?.SlotOwner?.TryCast<PackagingStation>();
        if (station == null || (station.ProductSlot?.Pointer != slot.Pointer && station.PackagingSlot?.Pointer != slot.Pointer)) return;
        var panel = PackagingStationCanvas.Instance;
        if (panel != null && panel.IsOpen && panel.Station == station) _blockedStation = station;
    }

    static bool CustomItem(ItemInstance? item)
    {
        var definition = item?.Definition;
        return definition is not null && (definition.ID == "strainonator.emptyseedvial" ||
            definition.ID == "strainonator.emptypseudopackage" ||
            PseudoVialItems.TryBase(definition.ID, out _) || PseudoVialItems.TryVial(definition.ID, out _) ||
            ReGeneItems.TrySupplierSeed(definition.ID, out _) || ReGeneItems.TryPrepared(definition.ID, out _));
    }

    internal static void AfterDrag(ItemUIManager manager)
    {
        var panel = PackagingStationCanvas.Instance;
        // Closing the panel drops any pending or blocked state.
        if (panel == null || !panel.IsOpen) { _pending = null; _blockedStation = null; return; }
        // While a drag or cash drag is still in progress, the pending state is kept for a later
        // LateUpdate.
        if (_pending == null || manager.draggedSlot != null || manager.IsDraggingCash) return;
        // State is taken and cleared before use, so a throwing UpdateUI cannot repeat the same
        // refresh every frame.
        var pending = _pending; _pending = null; var blocked = _blockedStation; _blockedStation = null;
        if (pending != panel || !panel.IsOpen) return;
        panel.UpdateUI();
        // Applied after UpdateUI so the block message and disabled button are the last values
        // written in this pass.
        if (blocked != null && blocked == panel.Station)
        {
            var reason = SonTransactions.StationBlockReason;
            if (reason != null)
            {
                panel.BeginButton.interactable = false;
                panel.InstructionLabel.text = reason;
            }
        }
    }
}

[HarmonyPatch(typeof(ItemSlot), nameof(ItemSlot.DoesItemMatchHardFilters))]
internal static class PackagingInputFeedbackPatch
{
    /// <summary>
    /// Runs last, so it sees the final filter result; exceptions are logged as warnings instead of
    /// escaping into the game call.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void Postfix(ItemSlot __instance, ItemInstance item, bool __result)
    {
        try { PackagingInventoryCompatibility.ObserveInputFilter(__instance, item, __result); }
        catch (Exception exception) { BrateVoMod.Log.Warning("Packaging input feedback: " + exception.Message); }
    }
}

[HarmonyPatch(typeof(ItemUIManager), nameof(ItemUIManager.LateUpdate))]
internal static class PackagingDragReleasePatch
{
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void Postfix(ItemUIManager __instance)
    {
        try { PackagingInventoryCompatibility.AfterDrag(__instance); }
        catch (Exception exception) { BrateVoMod.Log.Warning("Packaging inventory refresh: " + exception.Message); }
    }
}

internal static class PackagingOutputCapacity
{
    /// <summary>
    /// A locked or removal-locked output reports 0, and a negative capacity is clamped to 0.
    /// </summary>
    internal static int Available(ItemSlot output, ItemInstance item) =>
        output.IsLocked || output.IsRemovalLocked
            ? 0
            : Math.Max(0, output.GetCapacityForItem(item, false));
}

internal sealed class PackagingVialInteraction
{
    internal readonly Transform Mouth;
    readonly float _radius, _depth;
    readonly Dictionary<int, PackagingVialEntry> _entries = [];
    internal PackagingVialInteraction(Transform vial, Transform taskRoot)
    {
        var parts = vial.GetComponentsInChildren<Transform>(true).ToArray();
        // First throws if no child name has both "vial" and "glass".
        var glass = parts.First(t => t.name.Contains("vial", StringComparison.OrdinalIgnoreCase) &&
            t.name.Contains("glass", StringComparison.OrdinalIgnoreCase));
        var bounds = PseudoVialItems.Measure(glass);
        var top = glass.TransformPoint(new Vector3(bounds.center.x, bounds.max.y, bounds.center.z));
        var bottom = glass.TransformPoint(new Vector3(bounds.center.x, bounds.min.y, bounds.center.z));
        // Radius is 0.39 of the narrower world-scaled width, so a 0.02 width at scale 1 gives
        // 0.0078; depth is the top-to-bottom distance less 0.006.
        _radius = Math.Min(bounds.size.x * Math.Abs(glass.lossyScale.x), bounds.size.z * Math.Abs(glass.lossyScale.z)) * .39f;
        _depth = Vector3.Distance(top, bottom) - .006f;
        foreach (var part in parts)
            if (part.name.Contains("vial", StringComparison.OrdinalIgnoreCase) &&
                (part.name.Contains("cap", StringComparison.OrdinalIgnoreCase) || part.name.Contains("septum", StringComparison.OrdinalIgnoreCase)))
                part.gameObject.SetActive(false);

        Mouth = new GameObject("Packaging_OpenMouth").transform;
        Mouth.SetParent(taskRoot, false);
        Mouth.position = top;
        Mouth.rotation = Quaternion.LookRotation(vial.forward, Vector3.up);
        var scale = taskRoot.lossyScale;
        // Cancels the parent's world scale, so local units under Mouth match world units; a parent
        // scale of 2 gives 0.5.
        Mouth.localScale = new Vector3(1 / scale.x, 1 / scale.y, 1 / scale.z);
        for (var index = 0; index < 16; index++)
        {
            var angle = index * 360f / 16f;
            var rotation = Quaternion.Euler(0, angle, 0);
            var wall = new GameObject("Packaging_VialWall"); wall.transform.SetParent(Mouth, false);
            wall.transform.localRotation = rotation;
            // Each wall sits halfway down and 0.003 past the radius, so its 0.006-thick inner face
            // lies on the radius.
            wall.transform.localPosition = rotation * new Vector3(0, -_depth * .5f, _radius + .003f);
            // 2·r·tan(π/16) is the side of a 16-gon around the circle; the extra 0.006 makes
            // neighbouring walls overlap.
            wall.AddComponent<BoxCollider>().size = new Vector3(2 * _radius * MathF.Tan(MathF.PI / 16) + .006f, _depth, .006f);
        }
        var sealSurface = new GameObject("Packaging_VialBottom"); sealSurface.transform.SetParent(Mouth, false);
        // The bottom plate's top face lies at the full depth, matching the walls' thickness.
        sealSurface.transform.localPosition = Vector3.down * (_depth + .003f);
        sealSurface.AddComponent<BoxCollider>().size = new Vector3(_radius * 2, .006f, _radius * 2);
    }

    internal void Attach(Il2CppScheduleOne.PlayerTasks.Draggable draggable, float clearance,
        bool allowMultiDrag = false)
    {
        // Throws if the same draggable is attached twice; the entry gets radius and depth reduced
        // by the clearance.
        _entries.Add(draggable.GetInstanceID(), new PackagingVialEntry(_radius - clearance, _depth - clearance, 2f * clearance + .006f));
        draggable.DisableGravityWhenDragged = false; draggable.CanBeMultiDragged = allowMultiDrag;
        draggable.Rb.useGravity = false; draggable.Rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        // Continuous dynamic detection limits fast drags passing through the thin 0.006 walls, and
        // frozen rotation keeps the item upright.
        draggable.Rb.constraints = RigidbodyConstraints.FreezeRotation;
    }
    internal void Return(Il2CppScheduleOne.PlayerTasks.Draggable draggable, Vector3 origin)
    {
        draggable.Rb.useGravity = false;
        // Velocities are cleared and both body and transform are moved before Grab restarts the
        // entry from the origin.
        draggable.Rb.velocity = draggable.Rb.angularVelocity = Vector3.zero;
        draggable.Rb.position = origin;
        draggable.transform.position = origin;
        Grab(draggable);
    }
    internal void Grab(Il2CppScheduleOne.PlayerTasks.Draggable draggable)
    {
        var local = Mouth.InverseTransformPoint(draggable.transform.position);
        _entries[draggable.GetInstanceID()].Start(local.x, local.y, local.z);
    }
    internal bool Constrain(Il2CppScheduleOne.PlayerTasks.Draggable draggable)
    {
        var entry = _entries[draggable.GetInstanceID()];
        var local = Mouth.InverseTransformPoint(draggable.transform.position);
        // When Move rejects the new local position, the body snaps back to the entry's position
        // with zero velocity; an unattached draggable throws on lookup.
        if (!entry.Move(local.x, local.y, local.z))
        {
            var (x, y, z) = entry.Position;
            draggable.Rb.position = Mouth.TransformPoint(new Vector3(x, y, z));
            draggable.Rb.velocity = Vector3.zero;
        }
        return entry.CanRelease;
    }
}

internal static class PairIdentity
{
    public static string RightGuid(string leftGuid)
    {
        // Parsing normalizes the input's format before hashing, so equal GUIDs in any format give
        // the same result; invalid text throws.
        var left = Guid.Parse(leftGuid).ToString("D");
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            "BrateVo/right/" + left));
        // The right GUID is the first 16 bytes of the SHA-256 of a fixed prefix plus the left
        // GUID.
        return new Guid(hash.AsSpan(0, 16)).ToString("D");
    }
}

internal static class PairPolicy
{
    /// <summary>
    /// Spawns only on the host, for a new placement with no companion, and only if no attempt was
    /// made yet.
    /// </summary>
    public static bool ShouldSpawn(bool host, bool newPlacement, bool companionExists, bool attempted) =>
        host && newPlacement && !companionExists && !attempted;

    /// <summary>
    /// NaN or infinite values count as not empty; soil and moisture must both lie in [0, 0.001]
    /// with no plant and no additives.
    /// </summary>
    public static bool IsEmpty(bool hasPlant, float soil, float moisture, int additives) =>
        !hasPlant && float.IsFinite(soil) && float.IsFinite(moisture) &&
        soil >= 0 && soil <= .001f && moisture >= 0 && moisture <= .001f && additives == 0;
}
