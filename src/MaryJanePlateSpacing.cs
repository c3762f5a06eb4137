/*
 * Shifts the right side of four meshes under the machine and plate transforms leftward by swapping
 * in edited mesh copies, and puts the originals back on Dispose. TryCreate finds the meshes and
 * checks each has exactly the expected extents. It builds all copies before assigning any. A
 * failure disposes the partial work, logs a warning and yields null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrateVo;

// Pulls the right edge of the MarryJane machine's name plate, its engraved
// overlay and the two right-hand screws inward.
internal sealed class MaryJanePlateSpacing : IDisposable
{
    /// <summary>
    /// Copy is the edited instance this class owns and destroys; Original is what Filter held
    /// before.
    /// </summary>
    private sealed record Change(MeshFilter Filter, Mesh Original, Mesh Copy);

    // Vertices right of each cutoff move left by this amount on a copied mesh,
    // so the original mesh asset remains unchanged.
    internal const float RightInset = 0.02f;

    private readonly List<Change> _changes = new();
    private bool _disposed;

    internal static MaryJanePlateSpacing? TryCreate(
        Transform machine, Transform plate)
    {
        var spacing = new MaryJanePlateSpacing();
        try { spacing.Create(machine, plate); return spacing; }
        catch (Exception error)
        {
            spacing.Dispose();
            BrateVoMod.Log.Warning($"MarryJane plate spacing unavailable: {error.Message}");
            return null;
        }
    }

    private void Create(Transform machine, Transform plate)
    {
        var frame = Find(machine, "Name plate");
        var overlay = Find(
            plate, "Engraved_MarryJane-O-Nator", "ReGeneMesh_0_0");
        var portSide = Find(machine, "Name plate screw.002");
        var ignitionSide = Find(machine, "Name plate screw.003");
        // Each mesh must be centred on the origin with these half-extents to within 1e-5, so a
        // mesh with other geometry stops the change instead of being distorted.
        Validate(frame.sharedMesh, 0.185f, 0.033f, 0.004f);
        Validate(overlay.sharedMesh, 0.166f, 0.022f, 0.002f);
        Validate(portSide.sharedMesh, 0.003f, 0.002f, 0.003f);
        Validate(ignitionSide.sharedMesh, 0.003f, 0.002f, 0.003f);
        // Frame vertices past x = 0.17 move left, taking its right edge from 0.185 to 0.165; the
        // overlay's edge goes from 0.166 to 0.146 past a 0.14 cutoff.
        Stage(frame, 0.17f); Stage(overlay, 0.14f);
        // A negative-infinity cutoff moves every vertex, so each screw shifts whole by RightInset.
        Stage(portSide, float.NegativeInfinity);
        Stage(ignitionSide, float.NegativeInfinity);
        // Assignment waits until every copy is built, so an exception above leaves all filters on
        // their original meshes.
        foreach (var change in _changes)
            change.Filter.sharedMesh = change.Copy;
    }

    private static void Validate(Mesh mesh, float halfX, float halfY, float halfZ)
    {
        var vertices = mesh.vertices;
        if (vertices.Length == 0 || vertices.Any(v =>
            !float.IsFinite(v.x) || !float.IsFinite(v.y) || !float.IsFinite(v.z)))
            throw new InvalidDataException("Non-finite or empty plate mesh.");
        if (Math.Abs(vertices.Min(v => v.x) + halfX) > 1e-5f ||
            Math.Abs(vertices.Max(v => v.x) - halfX) > 1e-5f ||
            Math.Abs(vertices.Min(v => v.y) + halfY) > 1e-5f ||
            Math.Abs(vertices.Max(v => v.y) - halfY) > 1e-5f ||
            Math.Abs(vertices.Min(v => v.z) + halfZ) > 1e-5f ||
            Math.Abs(vertices.Max(v => v.z) - halfZ) > 1e-5f)
            throw new InvalidDataException("Unexpected MarryJane plate geometry.");
    }

    private void Stage(MeshFilter filter, float cutoff)
    {
        var original = filter.sharedMesh;
        var copy = Object.Instantiate(original);
        _changes.Add(new Change(filter, original, copy));
        copy.name = $"MaryJanePlateSpacing_{original.name}";
        // Unity returns a copy of the vertex array, so the edited array must be assigned back to
        // the mesh.
        var vertices = copy.vertices;
        for (var i = 0; i < vertices.Length; i++)
        {
            if (vertices[i].x > cutoff)
                vertices[i] = new Vector3(vertices[i].x - RightInset,
                    vertices[i].y, vertices[i].z);
        }
        copy.vertices = vertices;
        // Bounds are recomputed because the moved vertices shrink the mesh's extent on the right.
        copy.RecalculateBounds();
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed) return;
        _disposed = true;
        foreach (var change in _changes)
        {
            // A filter that was destroyed or has since been given another mesh is left alone; the
            // copy is destroyed either way.
            if (change.Filter != null && change.Filter.sharedMesh == change.Copy)
                change.Filter.sharedMesh = change.Original;
            Object.Destroy(change.Copy);
        }
        _changes.Clear();
    }

    internal static MeshFilter Find(
        Transform root, string node, string? primitive = null)
    {
        // Single throws unless exactly one transform under root, inactive ones included, has this
        // name and exactly one MeshFilter under it matches primitive, or, with primitive null,
        // exactly one MeshFilter exists there.
        var filter = root.GetComponentsInChildren<Transform>(true)
            .Single(t => t.name == node).GetComponentsInChildren<MeshFilter>(true)
            .Single(f => primitive == null || f.name == primitive);
        if (filter.sharedMesh == null || filter.GetComponent<MeshRenderer>() == null)
            throw new InvalidDataException($"Missing plate mesh/renderer: {node}");
        return filter;
    }
}
