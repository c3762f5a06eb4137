/*
 * Runs a pill-packing minigame for pseudo vials at a packaging station and the rules and save
 * checks behind it. Harmony prefixes refuse pickup and destruction of a station while
 * PseudoPackagingOutputSlot reports its outputs occupied. PseudoPackagingRules sizes batches,
 * validates saved output and progress dictionaries, and brackets native slot writes with
 * verification. PseudoPillProgress counts twelve pills per vial from grab to release to commit,
 * while PackagingVialEntry tests each hand movement against the vial's walls, floor and rim.
 * PseudoPackagingVisuals builds the Unity objects whose pill indexes match the progress tracker.
 * Further postfixes tint held, stored and icon views of pseudo items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerTasks;
using MelonLoader;
using UnityEngine;
using S1 = Il2CppScheduleOne;

namespace BrateVo;

// A station can't be picked up or destroyed while its pseudo packaging outputs are occupied.
[HarmonyPatch(typeof(BuildableItem), "CanBePickedUp")]
internal static class PseudoPackagingPickupPatch
{
    /// <summary>
    /// Returning true lets the native check run untouched; when outputs are occupied it forces a
    /// false result with a reason and returns false so the native check is skipped.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(BuildableItem __instance, ref bool __result, ref string reason)
    {
        if (!PseudoPackagingOutputSlot.Occupied(__instance)) return true;
        __result = false;
        reason = ModText.T("Collect the packaging station outputs first.");
        return false;
    }
}

[HarmonyPatch(typeof(BuildableItem), "PickupItem")]
internal static class PseudoPackagingDirectPickupPatch
{
    /// <summary>
    /// Skips the native pickup itself, not only its check, whenever the station's outputs are
    /// occupied.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(BuildableItem __instance) => !PseudoPackagingOutputSlot.Occupied(__instance);
}

[HarmonyPatch(typeof(BuildableItem), "CanBeDestroyed")]
internal static class PseudoPackagingDestroyPatch
{
    /// <summary>
    /// Same gate as the pickup check, applied to destruction.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(BuildableItem __instance, ref bool __result, ref string reason)
    {
        if (!PseudoPackagingOutputSlot.Occupied(__instance)) return true;
        __result = false;
        reason = ModText.T("Collect the packaging station outputs first.");
        return false;
    }
}

/// <summary>
/// Saved state for an unfinished vial: AcceptedMask holds one bit per accepted pill, and Contents
/// holds the 64-character uppercase hex digest produced by PseudoPackagingRules.Contents.
/// </summary>
public sealed class PseudoPackagingResume
{
    public int AcceptedMask { get; set; }
    public string Contents { get; set; } = "";
}

internal static class PseudoPackagingRules
{
    internal const string EmptyPackageId = "strainonator.emptypseudopackage";
    /// <summary>
    /// A vial id is the strain key with a fixed suffix appended.
    /// </summary>
    internal static string VialId(StrainRecord basic) => basic.Key + ".basevial";

    /// <summary>
    /// Picks the first Meth record with no ingredients whose InputId matches id ordinally; record
    /// is null and the result false when none match.
    /// </summary>
    internal static bool TryBase(IEnumerable<StrainRecord> basics, string id,
        out StrainRecord? record)
    {
        record = basics.FirstOrDefault(b => b.Kind == StrainKind.Meth &&
            b.Ingredients.Length == 0 && string.Equals(b.InputId, id, StringComparison.Ordinal));
        return record != null;
    }

    /// <summary>
    /// One vial per base-and-vial pair, so the smaller stock decides the batch. For example, 5
    /// bases, 3 vials and capacity 4 give 3; with capacity 2 it throws rather than making a partial
    /// batch.
    /// </summary>
    internal static int BatchQuantity(int bases, int vials, int outputCapacity)
    {
        if (bases < 1 || vials < 1)
            throw new InvalidOperationException(ModText.T("Add Base Pseudo and an Empty Custom Vial."));
        int pairs = Math.Min(bases, vials);
        if (pairs > outputCapacity)
            throw new InvalidOperationException(ModText.T("Collect the vial output to make room for the whole batch."));
        return pairs;
    }

    /// <summary>
    /// Keys must be non-empty GUIDs in exactly the lowercase hyphenated form that ToString("D")
    /// produces, so braces or uppercase fail the round trip. Counts must be 1 to 20, with at most
    /// 4096 entries; a null dictionary also throws.
    /// </summary>
    internal static void ValidateOutputs(Dictionary<string, int>? outputs)
    {
        if (outputs == null || outputs.Count > 4096 || outputs.Any(p =>
            !Guid.TryParseExact(p.Key, "D", out var guid) || guid == Guid.Empty ||
                p.Key != guid.ToString("D") || p.Value is < 1 or > 20))
            throw new InvalidDataException(ModText.T("Invalid pseudo packaging container output save."));
    }

    /// <summary>
    /// Serializes the slots as a JSON array, hashes its UTF-8 bytes with SHA-256 and returns 64
    /// uppercase hex characters. Order matters, so the same items in different slots give a
    /// different digest.
    /// </summary>
    internal static string Contents(IEnumerable<string> slots) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(slots.ToArray()))));

    /// <summary>
    /// The mask must be 1 to 4095: at least one accepted pill and no bit above the twelfth.
    /// Contents must match the uppercase hex form that Contents emits.
    /// </summary>
    internal static void ValidateProgress(Dictionary<string, PseudoPackagingResume>? progress)
    {
        if (progress == null || progress.Count > 4096 || progress.Any(p =>
            !Guid.TryParseExact(p.Key, "D", out var id) || id == Guid.Empty || p.Key != id.ToString("D") ||
                p.Value == null || p.Value.AcceptedMask is < 1 or > 4095 ||
                p.Value.Contents == null || p.Value.Contents.Length != 64 ||
                p.Value.Contents.Any(c => (c < '0' || c > '9') && (c < 'A' || c > 'F'))))
            throw new InvalidDataException(ModText.T("Invalid pseudo packaging progress save."));
    }

    /// <summary>
    /// Each slot is verified right after its write. The second pass catches a later write that
    /// disturbed an earlier slot. The first exception stops the loop and leaves later slots
    /// unwritten.
    /// </summary>
    internal static void WriteAll(int count, Action<int> put, Action<int> verify)
    {
        for (int i = 0; i < count; i++)
        {
            put(i);
            verify(i);
        }
        // Verify every slot again once all of them have been written.
        for (int i = 0; i < count; i++) verify(i);
    }

    /// <summary>
    /// Unlike WriteAll, this keeps going past failures so every slot gets a restore attempt. With
    /// count 3 it puts 2, 1, 0, then verifies 0, 1, 2, and throws one AggregateException only after
    /// all attempts.
    /// </summary>
    internal static void RestoreAll(int count, Action<int> put, Action<int> verify)
    {
        var failures = new List<Exception>();
        // Restore in the reverse write direction, then verify every slot.
        for (int i = count - 1; i >= 0; i--)
        {
            try { put(i); }
            catch (Exception e) { failures.Add(e); }
        }
        for (int i = 0; i < count; i++)
        {
            try { verify(i); }
            catch (Exception e) { failures.Add(e); }
        }
        if (failures.Count > 0)
            throw new AggregateException(
                ModText.T("Pseudo unpacking rollback could not be verified. Quit without saving and restore a backup."),
                failures);
    }

    // Lift the native slot locks for the action and always restore them, verifying both states.
    internal static void WriteReserved(bool add, bool remove, Action<bool> setAdd, Action<bool> setRemove,
        Func<(bool Add, bool Remove)> read, Action action)
    {
        // The action runs only after a read confirms both locks are really off. The nested
        // try/finally makes setRemove run even if setAdd throws. The final read then requires both
        // locks to match the values passed in.
        try
        {
            setAdd(false);
            setRemove(false);
            var pair = read();
            if (pair.Add || pair.Remove)
                throw new InvalidOperationException(ModText.T("Native unpacking reservation could not be released."));
            action();
        }
        finally
        {
            try { setAdd(add); }
            finally { setRemove(remove); }
            var pair = read();
            if (pair.Add != add || pair.Remove != remove)
                throw new InvalidOperationException(ModText.T("Pseudo unpacking could not restore native slot locks."));
        }
    }
}

/// <summary>
/// A pill counts only if it was grabbed, moved more than 0.012 while held, and released with
/// enteredThroughMouth set. Once all twelve are accepted, Commit runs the item exchange, and
/// NextVial clears the pills for the following pair.
/// </summary>
internal sealed class PseudoPillProgress
{
    internal const int PillsPerVial = 12;
    private readonly bool[] _accepted = new bool[PillsPerVial];
    private readonly bool[] _grabbed = new bool[PillsPerVial];
    private readonly bool[] _held = new bool[PillsPerVial];
    private readonly bool[] _moved = new bool[PillsPerVial];
    /// <summary>
    /// Holds the outcome of Release until TakeRelease consumes it.
    /// </summary>
    private readonly PseudoPillDrop[] _released = new PseudoPillDrop[PillsPerVial];
    /// <summary>
    /// Set only while Commit's exchange runs, so a nested Commit or a Restore during it throws.
    /// </summary>
    private bool _committing;
    internal int AcceptedCount { get; private set; }
    internal int CompletedVials { get; private set; }
    internal bool PairCommitted { get; private set; }
    internal float Fill => AcceptedCount / (float)PillsPerVial;
    internal bool Accepted(int pill) => _accepted[pill];
    /// <summary>
    /// Bit i is set for accepted pill i; pills 0 and 3 give 9. It reads 0 once the pair is
    /// committed, which ValidateProgress would refuse to load.
    /// </summary>
    internal int AcceptedMask => PairCommitted
        ? 0 : Enumerable.Range(0, PillsPerVial).Aggregate(0, (mask, pill) => _accepted[pill] ? mask | (1 << pill) : mask);

    /// <summary>
    /// Allowed only on a fresh tracker. Mask 4095 restores all twelve pills, while mask 0 is
    /// accepted here and restores none.
    /// </summary>
    internal void Restore(int mask)
    {
        if (mask is < 0 or > 4095 || AcceptedCount != 0 || CompletedVials != 0 ||
                PairCommitted || _committing)
            throw new InvalidOperationException(ModText.T("Invalid unfinished pseudo vial progress."));
        InterruptGestures();
        for (int i = 0; i < PillsPerVial; i++) if ((mask & (1 << i)) != 0)
        {
            _accepted[i] = true;
            AcceptedCount++;
        }
    }

    /// <summary>
    /// Ignored for accepted pills or after commit; otherwise it starts a fresh gesture with no
    /// pending outcome and no movement recorded yet.
    /// </summary>
    internal void Grab(int pill)
    {
        if (_accepted[pill] || PairCommitted) return;
        _released[pill] = PseudoPillDrop.None;
        _grabbed[pill] = true;
        _held[pill] = _moved[pill] = false;
    }

    /// <summary>
    /// Feeds one held observation and then one released observation, so the held-to-released
    /// transition fires even if no held frame was reported. The held call can still mark the pill
    /// as moved.
    /// </summary>
    internal void Release(int pill, float distance, bool enteredThroughMouth)
    {
        if (!_grabbed[pill] || _accepted[pill] || PairCommitted) return;
        Observe(pill, true, distance, enteredThroughMouth);
        _released[pill] = Observe(pill, false, distance, enteredThroughMouth);
    }

    /// <summary>
    /// Returns the pending outcome once; later calls return None until another release.
    /// </summary>
    internal PseudoPillDrop TakeRelease(int pill)
    {
        var outcome = _released[pill];
        _released[pill] = PseudoPillDrop.None;
        return outcome;
    }

    /// <summary>
    /// _moved latches once a finite distance above 0.012 is seen while held, and a release fires
    /// only on a held-to-not-held transition. Held at distance 0.02, then released through the
    /// mouth, gives Accepted and one more AcceptedCount. Releasing without that movement gives
    /// Missed and clears the grab, so a new Grab is needed.
    /// </summary>
    internal PseudoPillDrop Observe(int pill, bool held, float distance, bool enteredThroughMouth)
    {
        if (!_grabbed[pill] || _accepted[pill] || PairCommitted) return PseudoPillDrop.None;
        _moved[pill] |= held && float.IsFinite(distance) && distance > 0.012f;
        bool release = _held[pill] && !held;
        _held[pill] = held;
        if (!release) return PseudoPillDrop.None;
        _grabbed[pill] = false;
        if (!_moved[pill] || !enteredThroughMouth) return PseudoPillDrop.Missed;
        _accepted[pill] = true;
        AcceptedCount++;
        return PseudoPillDrop.Accepted;
    }

    /// <summary>
    /// Requires exactly twelve accepted pills. If exchange throws, PairCommitted and CompletedVials
    /// stay unchanged and _committing is cleared, so the commit can be retried.
    /// </summary>
    internal void Commit(Action exchange)
    {
        if (_committing || PairCommitted || AcceptedCount != PillsPerVial)
            throw new InvalidOperationException(ModText.T("Drop all twelve pills into the vial before completing this pair."));
        _committing = true;
        try
        {
            exchange();
            PairCommitted = true;
            CompletedVials++;
        }
        finally { _committing = false; }
    }

    /// <summary>
    /// Drops in-flight grabs and pending outcomes but keeps accepted pills and the counts.
    /// </summary>
    internal void InterruptGestures()
    {
        Array.Clear(_grabbed, 0, PillsPerVial);
        Array.Clear(_held, 0, PillsPerVial);
        Array.Clear(_moved, 0, PillsPerVial);
        Array.Clear(_released, 0, PillsPerVial);
    }

    /// <summary>
    /// CompletedVials carries over; only the per-vial pill state is cleared.
    /// </summary>
    internal void NextVial()
    {
        if (!PairCommitted)
            throw new InvalidOperationException(ModText.T("The previous vial has not been committed."));
        Array.Clear(_accepted, 0, PillsPerVial);
        InterruptGestures();
        AcceptedCount = 0;
        PairCommitted = false;
    }
}

/// <summary>
/// Works in vial-local coordinates: the mouth plane is y = 0, the lumen runs down to -Depth, and
/// the opening is a vertical cylinder of Radius around the y axis. Entered turns true only when the
/// path crosses the mouth plane downward inside that radius.
/// </summary>
internal sealed class PackagingVialEntry
{
    private bool _started;
    internal (float X, float Y, float Z) Position { get; private set; }
    internal bool Entered { get; private set; }
    internal readonly float Radius, Depth;
    private readonly float _outerRadius;
    /// <summary>
    /// The outer radius adds the wall clearance as a second barrier. Any bad argument is reported
    /// under the name radius.
    /// </summary>
    internal PackagingVialEntry(float radius, float depth, float wallClearance = 0)
    {
        if (!float.IsFinite(radius) || !float.IsFinite(depth) || !float.IsFinite(wallClearance) ||
                radius <= 0 || depth <= 0 || wallClearance < 0)
            throw new ArgumentOutOfRangeException(nameof(radius));
        Radius = radius;
        Depth = depth;
        _outerRadius = radius + wallClearance;
    }
    /// <summary>
    /// A non-finite start leaves the tracker unstarted and Position unchanged, so Move keeps
    /// returning false until a valid Start.
    /// </summary>
    internal void Start(float x, float y, float z)
    {
        Entered = false;
        _started = float.IsFinite(x) && float.IsFinite(y) && float.IsFinite(z);
        if (_started) Position = (x, y, z);
    }
    private bool Inside(float x, float z) => x * x + z * z < Radius * Radius;
    /// <summary>
    /// Inside is strict, so a point exactly on Radius is outside the lumen.
    /// </summary>
    internal bool CanRelease => _started && Entered && Position.Y < 0 &&
        Position.Y >= -Depth && Inside(Position.X, Position.Z);
    /// <summary>
    /// A rejected step returns false and leaves Position and Entered untouched.
    /// </summary>
    internal bool Move(float x, float y, float z)
    {
        if (!_started || !float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z)) return false;
        var (x0, y0, z0) = Position;
        float dx = x - x0, dy = y - y0, dz = z - z0;
        // Validate the continuous swept path, not only its endpoints. At 60Hz a hand can
        // otherwise jump through a thin plastic plane or both side walls between frames.
        // Two barriers: the raised pill envelope may enter the actual opening from the
        // side, but only the true inner lumen may cross the rim before reaching the floor.
        float cylinderA = dx * dx + dz * dz;
        // Solves |(x0,z0) + t(dx,dz)|² = r² for t. A root in [0,1] whose height lies between the
        // rim and the floor means the step crosses a wall. With radius 1 and depth 2, moving from
        // (0,-1,0) to (2,-1,0) gives A = 4, B = 0, C = -1 and roots -0.5 and 0.5. At t = 0.5, y =
        // -1, so the step is blocked. Purely vertical steps have A = 0 and skip this test.
        foreach (float radius in new[] { Radius, _outerRadius })
        {
            float cylinderB = 2 * (x0 * dx + z0 * dz), cylinderC = x0 * x0 + z0 * z0 - radius * radius;
            float cylinderDiscriminant = cylinderB * cylinderB - 4 * cylinderA * cylinderC;
            if (cylinderA > 0 && cylinderDiscriminant >= 0)
            {
                float root = MathF.Sqrt(cylinderDiscriminant);
                foreach (float t in new[] { (-cylinderB - root) / (2 * cylinderA),
                    (-cylinderB + root) / (2 * cylinderA) })
                    if (t >= 0 && t <= 1 && y0 + dy * t < 0 && y0 + dy * t >= -Depth)
                        return false;
            }
        }
        // floorT is where the path reaches -Depth, and any crossing inside the lumen there is
        // blocked. t is where it crosses the mouth plane; a downward crossing that lands between
        // Radius and the outer radius hits the rim and is blocked.
        if (dy != 0)
        {
            float floorT = (-Depth - y0) / dy;
            if (floorT is >= 0 and <= 1 && Inside(x0 + dx * floorT, z0 + dz * floorT)) return false;
            float t = -y0 / dy;
            if (t is >= 0 and <= 1 && dy < 0 && y < 0)
            {
                float rimX = x0 + dx * t, rimZ = z0 + dz * t;
                if (!Inside(rimX, rimZ) && rimX * rimX + rimZ * rimZ <= _outerRadius * _outerRadius)
                    return false;
            }
            // Only a downward crossing that starts at or above the mouth plane sets Entered. Any
            // upward crossing through the opening clears it.
            if (t is >= 0 and <= 1 && Inside(x0 + dx * t, z0 + dz * t))
            {
                if (dy < 0 && y0 >= 0 && y < 0) Entered = true;
                else if (dy > 0) Entered = false;
            }
        }
        Position = (x, y, z);
        // Entered persists only while the point stays below the mouth plane and inside the lumen.
        if (y >= 0 || !Inside(x, z)) Entered = false;
        return true;
    }
}

/// <summary>
/// Builds the task vial, a ring around its mouth, and twelve draggable pill copies with their own
/// drag planes, all under task.Root. Grab, constrain and return calls go through to
/// PackagingVialInteraction. Dispose destroys only the ring material.
/// </summary>
internal sealed class PseudoPackagingVisuals : IDisposable
{
    internal readonly Draggable[] Pills = new Draggable[PseudoPillProgress.PillsPerVial];
    private readonly Vector3[] _origins = new Vector3[PseudoPillProgress.PillsPerVial];
    private readonly Transform _powder;
    private readonly Vector3 _fullScale;
    private readonly Transform[] _pillPlanes = new Transform[PseudoPillProgress.PillsPerVial];
    private readonly Material _bracket;
    private readonly PackagingVialInteraction _entry;
    internal readonly Transform Plane;
    internal PseudoPackagingVisuals(PackagingStation station, ReGeneTask task)
    {
        // First throws if the station has no enabled, non-trigger MeshCollider named Table.
        var table = station.GetComponentsInChildren<MeshCollider>(true).ToArray().First(c =>
            c.name == "Table" && c.enabled && !c.isTrigger);
        // The pill template comes from the product slot's station item, so that slot must hold an
        // item with a PseudoPill child.
        Transform pill = station.ProductSlot.ItemInstance.Definition.Cast<StorableItemDefinition>().StationItem
            .GetComponentsInChildren<Transform>(true).ToArray().First(t => t.name == "PseudoPill");
        var containerPlane = new GameObject("Pseudo_TaskVial").transform;
        containerPlane.SetParent(task.Root.transform, false);
        containerPlane.position = station.ActivePackagingAlignent.position + Vector3.up * 0.09f;
        var container = PseudoVialItems.TaskVial(containerPlane);
        _powder = container.GetComponentsInChildren<Transform>(true)
            .Single(t => t.name == "Pseudo_WhitePowder");
        // Captured before any fill changes; Reset restores this scale.
        _fullScale = _powder.localScale;
        _entry = new(container.transform, task.Root.transform);
        Vector3 rim = _entry.Mouth.position;
        Vector3 fallbackPill = station.ActiveProductAlignments[0].position;
        Vector3 pillPoint = TablePoint(table, fallbackPill);
        // Keep the pills clear of the vial when the table point lands too close to it.
        if (Vector3.Distance(pillPoint, rim) < 0.16f)
            pillPoint = rim - station.transform.right * 0.18f - Vector3.up * 0.04f;
        // The plane's forward is horizontal and perpendicular to the pill-to-rim direction. When
        // the two are within 0.01 horizontally, it falls back to the station's forward.
        Vector3 toward = rim - pillPoint; toward.y = 0;
        Vector3 facing = toward.sqrMagnitude > 0.0001f
            ? Vector3.Cross(toward.normalized, Vector3.up) : station.transform.forward;
        Plane = new GameObject("Pseudo_PillPlane").transform;
        Plane.SetParent(task.Root.transform, false);
        Plane.SetPositionAndRotation(pillPoint, Quaternion.LookRotation(facing, Vector3.up));
        // A ring around the mouth whose color shows whether a pill has entered the opening.
        _bracket = new(Shader.Find("Sprites/Default"));
        try
        {
            var ring = new GameObject("Pseudo_MouthBracket");
            ring.transform.SetParent(_entry.Mouth, false);
            var line = ring.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.sharedMaterial = _bracket;
            line.startWidth = line.endWidth = 0.0015f;
            // 33 points in steps of π/16 end back at angle 2π, closing a circle of radius 0.024
            // just above the mouth in the mouth's local space.
            line.positionCount = 33;
            for (int segment = 0; segment <= 32; segment++)
            {
                float angle = segment * MathF.PI / 16;
                line.SetPosition(segment, new(MathF.Cos(angle) * 0.024f, 0.001f,
                    MathF.Sin(angle) * 0.024f));
            }
            for (int i = 0; i < Pills.Length; i++)
            {
                var copy = new GameObject("Pseudo_Pill_" + i);
                copy.transform.SetParent(task.Root.transform, false);
                Vector3 scale = task.Root.transform.lossyScale;
                // Neutralize the parent ReGene root scale so the pill keeps its own size.
                copy.transform.localScale = new(1 / scale.x, 1 / scale.y, 1 / scale.z);
                copy.transform.rotation = Quaternion.LookRotation(station.transform.forward, Vector3.up);
                // Every pill renderer uses the shared white pill material.
                foreach (var renderer in PseudoVialItems.Graphics(pill, copy.transform).GetComponentsInChildren<MeshRenderer>(true))
                    renderer.sharedMaterial = PseudoVialVisuals.White;
                Bounds bounds = PseudoVialItems.Measure(copy.transform);
                // Lay the pills out in a three-by-four grid on the table around the pill point.
                Vector3 origin = TablePoint(table, pillPoint + station.transform.right * ((i % 3 - 1) * 0.032f) +
                    station.transform.forward * ((1.5f - i / 3) * 0.032f));
                // Subtracting bounds.min.y lifts the pill by its measured bottom offset so it
                // rests on the table hit point.
                _origins[i] = origin - Vector3.up * bounds.min.y;
                copy.transform.position = _origins[i];
                _pillPlanes[i] = new GameObject("Pseudo_PillDragPlane_" + i).transform;
                _pillPlanes[i].SetParent(task.Root.transform, false);
                AimPlane(_pillPlanes[i], copy.transform.position);
                Pills[i] = ReGeneTask.Draggable(copy, _pillPlanes[i], bounds.center, bounds.size);
                // The larger horizontal extent serves as the pill's radius for the mouth checks.
                _entry.Attach(Pills[i],
                    Math.Max(bounds.extents.x, bounds.extents.z), true);
                // Each pill collides only with the table and with task objects, not with any other
                // station collider.
                foreach (Collider shape in copy.GetComponentsInChildren<Collider>(true))
                    foreach (Collider blocker in station.GetComponentsInChildren<Collider>(true))
                        if (blocker != table && !blocker.transform.IsChildOf(task.Root.transform))
                            Physics.IgnoreCollision(shape, blocker, true);
            }
            // Pills ignore each other so a neighbouring pill can't push the one being dragged.
            for (int a = 0; a < Pills.Length; a++) for (int b = a + 1; b < Pills.Length; b++)
                foreach (Collider first in Pills[a].GetComponentsInChildren<Collider>(true))
                    foreach (Collider second in Pills[b].GetComponentsInChildren<Collider>(true))
                        Physics.IgnoreCollision(first, second, true);
            // Puts every pill at its origin and hides the powder before the camera is focused.
            Reset();
            Transform camera = station.CameraPosition_Task;
            // Aims at the midpoint of the pill point and the rim, raised by 0.035.
            task.Focus(camera.position, Quaternion.LookRotation(
                (pillPoint + rim) * 0.5f + Vector3.up * 0.035f - camera.position, Vector3.up));
        }
        catch { Dispose(); throw; }
    }
    internal float DistanceFromOrigin(int i) => Vector3.Distance(Pills[i].transform.position, _origins[i]);
    /// <summary>
    /// Casts down from 0.2 above the point for up to 0.5 and rejects hits whose normal is not
    /// nearly upward, so a side face never counts. Inside the constructor, that throw makes the
    /// catch dispose the ring material.
    /// </summary>
    private static Vector3 TablePoint(MeshCollider table, Vector3 point)
    {
        if (!table.Raycast(new(point + Vector3.up * 0.2f, Vector3.down), out RaycastHit hit, 0.5f) ||
                hit.normal.y < 0.9f)
            throw new InvalidOperationException(ModText.T("The pseudo pills could not be placed on the packaging table."));
        return hit.point;
    }
    /// <summary>
    /// The drag plane passes through the mouth and is turned by the horizontal direction from
    /// origin to mouth, with Plane's forward as the fallback.
    /// </summary>
    private void AimPlane(Transform plane, Vector3 origin)
    {
        Vector3 toward = _entry.Mouth.position - origin; toward.y = 0;
        Vector3 facing = toward.sqrMagnitude > 0.0001f
            ? Vector3.Cross(toward.normalized, Vector3.up) : Plane.forward;
        plane.SetPositionAndRotation(_entry.Mouth.position, Quaternion.LookRotation(facing, Vector3.up));
    }
    internal void Grab(int i)
    {
        // Re-aimed from the pill's current position because it may have moved since its last grab.
        AimPlane(_pillPlanes[i], Pills[i].transform.position);
        _entry.Grab(Pills[i]);
    }
    internal bool Constrain(int i)
    {
        // Gravity must not pull a held pill through the mouth while it is constrained.
        Pills[i].Rb.useGravity = false;
        return _entry.Constrain(Pills[i]);
    }
    internal void ReturnPill(int i) => _entry.Return(Pills[i], _origins[i]);
    /// <summary>
    /// The powder height follows fill; three accepted pills give a fill of 0.25 and a quarter of
    /// the full height.
    /// </summary>
    internal void Accept(int i, float fill)
    {
        Pills[i].Rb.useGravity = false;
        Pills[i].ClickableEnabled = false;
        Pills[i].Rb.isKinematic = true;
        Pills[i].gameObject.SetActive(false);
        _powder.gameObject.SetActive(true);
        // The powder rises with the fill level.
        _powder.localScale = new(_fullScale.x, _fullScale.y * fill, _fullScale.z);
    }
    /// <summary>
    /// Reactivates every pill, including accepted ones, and returns it to its origin with the
    /// powder hidden and the ring unhighlighted.
    /// </summary>
    internal void Reset()
    {
        _powder.gameObject.SetActive(false);
        _powder.localScale = _fullScale;
        for (int i = 0; i < Pills.Length; i++)
        {
            Pills[i].gameObject.SetActive(true);
            Pills[i].Rb.isKinematic = false;
            Pills[i].ClickableEnabled = true;
            ReturnPill(i);
        }
        Highlight(false);
    }
    internal void Highlight(bool entered) =>
        _bracket.color = entered ? new(.3f, 1, .4f) : new(.25f, .85f, 1);
    /// <summary>
    /// GameObjects created under task.Root are not destroyed here.
    /// </summary>
    public void Dispose()
    {
        if (_bracket != null) UnityEngine.Object.Destroy(_bracket);
    }
}

// Tints the active chemistry station task while it runs and clears station tints otherwise.
internal static class PseudoQualityVisuals
{
    /// <summary>
    /// Runs inside Safe, so nothing happens before SonService is ready.
    /// </summary>
    internal static void Update() => Safe(() =>
    {
        var active = S1.DevUtilities.Singleton<S1.PlayerTasks.TaskManager>.Instance?.CurrentTask
            ?.TryCast<S1.PlayerTasks.UseChemistryStationTask>();
        if (active?.TaskActive == true) PseudoVisuals.TintChemistry(active);
        else PseudoVisuals.ClearStations();
    });
    /// <summary>
    /// A failing tint is reported under "pseudo appearance" and swallowed, so it never escapes into
    /// the patched game method.
    /// </summary>
    internal static void Safe(Action action)
    {
        if (!SonService.Ready) return;
        try { action(); }
        catch (Exception e) { SonProgressionHooks.Report("pseudo appearance", e); }
    }
}

[HarmonyPatch(typeof(S1.Equipping.Equippable), nameof(S1.Equipping.Equippable.Equip))]
internal static class PseudoQualityHeld
{
    /// <summary>
    /// Runs after the native Equip, so the tint applies to the equipped instance.
    /// </summary>
    private static void Postfix(S1.Equipping.Equippable __instance, S1.ItemFramework.ItemInstance item) =>
        PseudoQualityVisuals.Safe(() => PseudoVisuals.TintInstance(__instance, item));
}

[HarmonyPatch(typeof(S1.Storage.StoredItem), nameof(S1.Storage.StoredItem.InitializeStoredItem))]
internal static class PseudoQualityStored
{
    /// <summary>
    /// Runs after the native stored-item setup.
    /// </summary>
    private static void Postfix(S1.Storage.StoredItem __instance, S1.Storage.StorableItemInstance item) =>
        PseudoQualityVisuals.Safe(() => PseudoVisuals.TintInstance(__instance, item));
}

// An inventory icon is independent of the held/stored material instance.
[HarmonyPatch(typeof(S1.UI.Items.ItemUI), nameof(S1.UI.Items.ItemUI.UpdateUI))]
internal static class PseudoQualityIcon
{
    /// <summary>
    /// Replaces the sprite only when IconFor returns one. CustomProductIcons.Apply runs even when
    /// IconImg is null.
    /// </summary>
    private static void Postfix(S1.UI.Items.ItemUI __instance) => PseudoQualityVisuals.Safe(() =>
    {
        if (__instance.IconImg != null)
        {
            var icon = PseudoVisuals.IconFor(__instance.itemInstance);
            if (icon != null) __instance.IconImg.sprite = icon;
        }
        CustomProductIcons.Apply(__instance);
    });
}
