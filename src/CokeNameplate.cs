/*
 * Restyles one nameplate face so that it can be undone later. TryCreate runs Create, which finds a
 * specific child mesh and splits its triangles into three submeshes by x position and a sine
 * pattern. Create then swaps in a copied mesh with tinted materials and adds child objects
 * carrying a marker-drawn word and scrub marks. Each created Unity object goes into _owned, and
 * the original mesh and material are kept so Dispose can restore them and destroy the additions.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrateVo;

internal sealed class CokeNameplate : IDisposable
{
    /// <summary>
    /// Local x boundary in mesh units: a triangle whose three vertices all lie below it counts as
    /// part of the first word.
    /// </summary>
    internal const float FirstWordEnd = 0.0098f;
    /// <summary>
    /// Dispose destroys every entry, so any new Unity object should pass through Own.
    /// </summary>
    private readonly List<Object> _owned = [];
    private MeshFilter? _filter;
    private MeshRenderer? _renderer;
    private Mesh? _originalMesh;
    private Material? _originalMaterial;
    private bool _disposed;

    /// <summary>
    /// Returns null instead of throwing. A missing or duplicated child, or absent renderer data,
    /// throws inside Create; the partial work is then reverted by Dispose and a warning is logged.
    /// </summary>
    internal static CokeNameplate? TryCreate(Transform plate)
    {
        var created = new CokeNameplate();
        try { created.Create(plate); return created; }
        catch (Exception exception)
        {
            created.Dispose();
            BrateVoMod.Log.Warning("Coke nameplate treatment unavailable: " + exception.Message);
            return null;
        }
    }

    private T Own<T>(T value) where T : Object { _owned.Add(value); return value; }
    /// <summary>
    /// Clones the source so the shared original material stays untouched, and sets metallic and a
    /// low smoothness only where the shader exposes those properties.
    /// </summary>
    private Material Finish(Material source, string name, Color color, float metallic)
    {
        var material = Own(new Material(source) { name = name });
        ReGeneAsset.Tint(material, color);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.08f);
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.08f);
        return material;
    }

    private void Create(Transform plate)
    {
        // Single throws on zero or several matches, which TryCreate turns into the logged
        // fallback.
        var holder = plate.GetComponentsInChildren<Transform>(true).Single(t => t.name == "Engraved_MarryJane-O-Nator");
        _filter = holder.GetComponentsInChildren<MeshFilter>(true).Single(f => f.name == "ReGeneMesh_0_1");
        _renderer = _filter.GetComponent<MeshRenderer>();
        if (_renderer == null || _filter.sharedMesh == null || _renderer.sharedMaterial == null)
            throw new InvalidDataException("Missing Coke nameplate face mesh/renderer/material.");
        _originalMesh = _filter.sharedMesh;
        _originalMaterial = _renderer.sharedMaterial;

        var faded = Finish(_originalMaterial, "CokeNameplate_FadedOriginal", new Color(.34f, .35f, .35f), .45f);
        var scrubbed = Finish(_originalMaterial, "CokeNameplate_ScrubbedOriginal", new Color(.46f, .47f, .47f), .45f);
        var ink = Finish(_originalMaterial, "CokeNameplate_BlackMarker", new Color(.009f, .008f, .007f), 0f);
        var abrasion = Finish(_originalMaterial, "CokeNameplate_Abrasion", new Color(.54f, .54f, .53f), .45f);
        var residue = Finish(_originalMaterial, "CokeNameplate_ScrubResidue", new Color(.40f, .41f, .41f), .45f);

        var vertices = _originalMesh.vertices;
        var triangles = _originalMesh.triangles;
        // Index 0 keeps the original material, 1 gets the faded copy and 2 the scrubbed copy,
        // matching the array assigned below.
        var buckets = new List<int>[] { [], [], [] };
        for (var i = 0; i < triangles.Length; i += 3)
        {
            var a = vertices[triangles[i]];
            var b = vertices[triangles[i + 1]];
            var c = vertices[triangles[i + 2]];
            var first = Math.Max(a.x, Math.Max(b.x, c.x)) < FirstWordEnd;
            var center = (a + b + c) / 3f;
            // Two summed sines of the triangle centre form a fine interference pattern, and
            // first-word triangles where it exceeds 0.1 go to bucket 2. A centre at the origin
            // gives 0, so it goes to bucket 1.
            var hand = Math.Sin(center.y * 5700 + center.x * 1300) + .45 * Math.Sin(center.x * 8900 - center.y * 2100) > .1;
            var bucket = buckets[first ? (hand ? 2 : 1) : 0];
            bucket.Add(triangles[i]); bucket.Add(triangles[i + 1]); bucket.Add(triangles[i + 2]);
        }
        // Edits a copy, so the original mesh is left intact for restoring.
        var mesh = Own(Object.Instantiate(_originalMesh));
        mesh.name = "CokeNameplate_InstanceEngraving";
        mesh.subMeshCount = buckets.Length;
        for (var i = 0; i < buckets.Length; i++) mesh.SetTriangles(buckets[i].ToArray(), i);
        _filter.sharedMesh = mesh;
        _renderer.sharedMaterials = new[] { _originalMaterial, faded, scrubbed };

        var marks = new List<Vector3>();
        // Control points are in thousandths of a mesh unit (P scales by 0.001), and each call
        // draws one pen stroke of the given width.
        Stroke(marks, 3.8f, [P(-95, 16), P(-102, 19), P(-112, 16), P(-118, 9), P(-117, 3), P(-112, 1), P(-102, 4), P(-98, 7)]);
        Stroke(marks, 3.5f, [P(-84, 12), P(-90, 10), P(-93, 5), P(-90, 2), P(-84, 3), P(-80, 8), P(-81, 12), P(-84, 12), P(-88, 10)]);
        Stroke(marks, 3.6f, [P(-73, 1), P(-70, 10), P(-67, 18), P(-68, 19), P(-71, 12), P(-73, 2)]);
        Stroke(marks, 3.4f, [P(-59, 13), P(-69, 8), P(-65, 6), P(-60, 1), P(-57, 2)]);
        Stroke(marks, 3.3f, [P(-52, 7), P(-43, 10), P(-42, 13), P(-47, 14), P(-53, 10), P(-55, 5), P(-51, 2), P(-44, 3), P(-39, 6)]);
        AddDrawing(_renderer.transform, "CokeNameplate_Handwritten_Coke", marks, ink);

        var abrasions = new List<Vector3>();
        var streaks = new List<Vector3>();
        var rng = new System.Random(3279);
        for (var i = 0; i < 1100; i++)
        {
            var x = -128f + (float)rng.NextDouble() * 134f;
            var y = -15f + (float)rng.NextDouble() * 34f;
            // Keeps points inside a ragged ellipse centred at (-61, 2) with half-axes 70 and 18.
            // The centre scores 0 and is always kept, while x = 9, y = 2 scores 1 and survives
            // only when the random threshold (0.84 to 1.08) exceeds 1.
            if (MathF.Pow((x + 61f) / 70f, 2) + MathF.Pow((y - 2f) / 18f, 2) >
                .84f + .24f * (float)rng.NextDouble()) continue;
            var length = .25f + 4.2f * (float)rng.NextDouble();
            var width = (.08f + .42f * (float)rng.NextDouble()) * length;
            var opacity = .035f + .21f * (float)rng.NextDouble();
            var start = new Vector3(x * .001f, y * .001f, -.00208f);
            var end = new Vector3(Math.Min(x + length, 8f) * .001f, (y + width) * .001f, -.00208f);
            // Perpendicular thickness scaled by opacity: length 2, width 0.5 and opacity 0.1 give
            // u = (-0.0000125, 0.00005, 0).
            var u = new Vector3(-width, length, 0) * (opacity * .0005f / length);
            // Every fourth candidate goes to the residue layer; each kept mark adds two triangles.
            var bucket = i % 4 == 0 ? streaks : abrasions;
            bucket.Add(start - u); bucket.Add(start + u * .6f); bucket.Add(end + u);
            bucket.Add(start - u); bucket.Add(end + u); bucket.Add(end - u * .2f);
        }
        AddDrawing(_renderer.transform, "CokeNameplate_ScrubMarks", abrasions, abrasion);
        AddDrawing(_renderer.transform, "CokeNameplate_ScrubResidue", streaks, residue);
    }

    /// <summary>
    /// The fixed depth differs from the scrub marks' -0.00208, so the ink and scrub layers do not
    /// share a plane.
    /// </summary>
    private static Vector3 P(float x, float y) => new(x * .001f, y * .001f, -.00216f);
    private void AddDrawing(Transform parent, string name, List<Vector3> vertices, Material material)
    {
        // Triangles are the vertex indices in order, so callers add vertices in whole triangles.
        var mesh = Own(new Mesh { name = name, vertices = vertices.ToArray(), triangles = Enumerable.Range(0, vertices.Count).ToArray() });
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        var object3D = Own(new GameObject(name));
        object3D.layer = parent.gameObject.layer;
        object3D.transform.SetParent(parent, false);
        object3D.AddComponent<MeshFilter>().sharedMesh = mesh;
        object3D.AddComponent<MeshRenderer>().sharedMaterial = material;
    }
    /// <summary>
    /// Samples a Catmull-Rom spline at eight steps per span, repeating the end points as outer
    /// neighbours, and joins samples with Segment. Two sines vary the width by up to about 22%.
    /// </summary>
    private static void Stroke(List<Vector3> vertices, float widthMm, Vector3[] controls)
    {
        var last = controls[0];
        for (var i = 0; i < controls.Length - 1; i++)
        {
            var p0 = controls[Math.Max(0, i - 1)]; var p1 = controls[i];
            var p2 = controls[i + 1]; var p3 = controls[Math.Min(controls.Length - 1, i + 2)];
            for (var step = 1; step <= 8; step++)
            {
                var amount = step / 8f;
                var point = .5f * ((2 * p1) + (p2 - p0) * amount + (2 * p0 - 5 * p1 + 4 * p2 - p3) * (amount * amount) + (-p0 + 3 * p1 - 3 * p2 + p3) * (amount * amount * amount));
                var radius = widthMm * .001f * (1 + .18f * MathF.Sin(i * 2.7f + amount * 2) + .045f * MathF.Sin(step * 4.1f + i));
                Segment(vertices, last, point, radius); last = point;
            }
        }
    }
    private static void Segment(List<Vector3> vertices, Vector3 from, Vector3 to, float width)
    {
        var d = to - from;
        var length = MathF.Sqrt(d.x * d.x + d.y * d.y);
        // Pieces with zero length, such as those from repeated points, add nothing, which also
        // avoids a division by zero.
        if (length < .000001f) return;
        var side = new Vector3(-d.y, d.x, 0) * (width * .5f / length);
        vertices.Add(from - side); vertices.Add(from + side); vertices.Add(to + side);
        vertices.Add(from - side); vertices.Add(to + side); vertices.Add(to - side);
        foreach (var center in new[] { from, to })   // round line caps
        {
            // Nine points span 0 to 2π, so corners[8] equals corners[0] and the eight-triangle fan
            // closes.
            var corners = Enumerable.Range(0, 9).Select(i => center + new Vector3(MathF.Cos(i * MathF.PI / 4), MathF.Sin(i * MathF.PI / 4), 0) * (width * .5f)).ToArray();
            for (var i = 0; i < 8; i++) { vertices.Add(center); vertices.Add(corners[i + 1]); vertices.Add(corners[i]); }
        }
    }
    public void Dispose()
    {
        // Runs at most once. It restores the original mesh and material, then destroys GameObjects
        // before the meshes and materials they use.
        if (_disposed) return; _disposed = true;
        if (_filter != null && _originalMesh != null) _filter.sharedMesh = _originalMesh;
        if (_renderer != null && _originalMaterial != null) _renderer.sharedMaterials = new[] { _originalMaterial };
        foreach (var o in _owned.OfType<GameObject>()) Object.Destroy(o);
        foreach (var o in _owned.Where(o => o is not GameObject)) Object.Destroy(o);
        _owned.Clear();
    }
}
