/*
 * Two cooperating pieces: one tracks which pushed interaction state belongs to a filter mixing
 * station's panel, and the other replaces segmented liquid pipe renderers with one continuous mesh
 * per pipe. For the panel, Opening marks a candidate station, the Harmony prefix on
 * PushToDefaultParent hands the next pushed state to Capture, and a removal callback clears the
 * pair again. Require guards work against a stale or foreign station, and Close pops the state,
 * closes the panel and drops the local player's reservation. For the pipes,
 * RefineryPipeSurface.Create groups nodes by name role, welds their meshes through
 * RefineryPipeGeometry and hides the originals. Each Update reads fill fractions from source
 * scales and rewrites a dynamic mesh prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.State;
using Il2CppScheduleOne.UI.Stations;
using UnityEngine;

using Vector3 = System.Numerics.Vector3;

namespace BrateVo
{
    /// <summary>Controls one presentational refinery panel frame from open request to close.</summary>
    internal static class RefineryPanelSession
    {
        /// <summary>
        /// Pending request set by Opening and consumed by the next Capture or cleared by Opened; it
        /// stays null when NativeFiltration.IsFilter rejects the station.
        /// </summary>
        private static MixingStation _opening;
        /// <summary>
        /// Set together with _state by Capture and cleared together by the removal callback, so
        /// Require sees either both or a null state.
        /// </summary>
        private static MixingStation _station;
        private static State _state;

        /// <summary>Accepts the next stack state only for an active filter refinery.</summary>
        internal static void Opening(MixingStation station) => _opening = NativeFiltration.IsFilter(station) ? station : null;

        /// <summary>Clears a request that ended before its enter state was pushed.</summary>
        internal static void Opened() => _opening = null;

        /// <summary>Retains the exact pushed state that owns the custom panel.</summary>
        internal static void Capture(State state)
        {
            // With no pending request, every unrelated state push passing through the prefix is
            // ignored here.
            if (_opening == null) return;
            _station = _opening;
            _state = state;
            _opening = null;
            // The native pointer is kept so the callback compares native identity; if a later
            // Capture replaced _state, an older state's removal leaves the newer pair untouched.
            nint pointer = state.Pointer;
            state.OnRemovedFromStack += (Il2CppSystem.Action)new System.Action(() => { if (_state != null && _state.Pointer == pointer) { _state = null; _station = null; } });
        }

        /// <summary>Verifies that the captured lifetime belongs to the mixer selected by the main frame.</summary>
        internal static void Require(MixingStation station)
        {
            // Reference comparison, which also fails after the captured state left the stack,
            // because the callback nulls both fields.
            if (_station != station || _state == null)
                throw new InvalidOperationException(ModText.T("Reopen the refinery before starting; its interaction state was not captured."));
        }

        /// <summary>Pops the pushed interaction frame and waits for Unity's panel close event.</summary>
        internal static void Close(MixingStationInterface panel)
        {
            var station = panel.Station;
            Require(station);
            // The station was read into a local before this call, so Release below still receives
            // it even if the removal callback clears the session fields.
            _state.RemoveFromDefaultParent();
            if (panel.IsOpen)
                panel.Close();
            Release(station);
        }

        /// <summary>Ends the native player-user reservation independently of panel close callbacks.</summary>
        internal static void Release(MixingStation station)
        {
            // Only a reservation held by the local player's network object is cleared; another
            // player's reservation, or no local player, leaves the station unchanged.
            if (station != null && Player.Local != null && station.PlayerUserObject == Player.Local.NetworkObject)
                station.SetPlayerUser(null);
        }
    }

    /// <summary>Captures the reason a filter refinery's custom panel is entered.</summary>
    [HarmonyPatch(typeof(State), nameof(State.PushToDefaultParent))]
    internal static class RefineryPanelStatePatch
    {
        /// <summary>
        /// Runs before every PushToDefaultParent on any State, so the state is captured before the
        /// original push executes.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(State __instance) => RefineryPanelSession.Capture(__instance);
    }

    /// <summary>
    /// Welds ordered tube segments into one list of vertex rings and samples a filled prefix of it
    /// from per-segment fill fractions.
    /// </summary>
    internal sealed class RefineryPipeGeometry
    {
        internal readonly int Sides;
        private readonly Vector3[] _vertices, _normals;
        /// <summary>
        /// Inclusive first and last ring index of each source segment in the welded ring list;
        /// neighbouring segments share one ring.
        /// </summary>
        private readonly (int First, int Last)[] _segments;
        internal readonly int[] Indices;
        internal int VertexCount => _vertices.Length;

        /// <summary>
        /// The list must be non-empty, since segment zero fixes the cross-section size every later
        /// segment must match.
        /// </summary>
        internal RefineryPipeGeometry(IReadOnlyList<Segment> segments)
        {
            Sides = segments[0].Sides;
            if (Sides < 3 || Sides > 64) throw new InvalidDataException("Unexpected refinery pipe cross section.");
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            _segments = new (int First, int Last)[segments.Count];
            for (int segment = 0; segment < segments.Count; segment++)
            {
                var source = segments[segment];
                // Each segment needs at least two full rings of Sides vertices and exactly one
                // normal per vertex.
                if (source.Sides != Sides || source.Vertices.Length < Sides * 2 || source.Vertices.Length % Sides != 0 || source.Normals.Length != source.Vertices.Length)
                    throw new InvalidDataException("Unexpected refinery pipe ring topology.");
                var order = Enumerable.Range(0, Sides).ToArray();
                // For later segments this is decremented so the segment's first ring lands on the
                // previous segment's last ring.
                int firstRing = vertices.Count / Sides;
                if (segment > 0)
                {
                    firstRing--;
                    float best = float.PositiveInfinity;
                    int bestStart = 0, bestStep = 1;
                    // Tries every rotation in both directions and keeps the one with the smallest
                    // summed squared distance; with Sides 4, start 1 and step -1, indices 0..3 map
                    // to 1, 0, 3, 2, and adding Sides*2 keeps the modulo operand non-negative.
                    foreach (int step in new[] { -1, 1 })
                        for (int start = 0; start < Sides; start++)
                        {
                            float error = 0;
                            for (int index = 0; index < Sides; index++)
                                error += Vector3.DistanceSquared(vertices[firstRing * Sides + index],
                                    source.Vertices[(start + step * index + Sides * 2) % Sides]);
                            if (error < best) (best, bestStart, bestStep) = (error, start, step);
                        }
                    // The mean squared distance per vertex must stay below this threshold, or the
                    // segments are rejected as not touching.
                    if (best / Sides > 4.0000004e-06f) throw new InvalidDataException("Refinery pipe segments do not meet.");
                    for (int index = 0; index < Sides; index++)
                    {
                        order[index] = (bestStart + bestStep * index + Sides * 2) % Sides;
                        // The shared ring's normal becomes the renormalised sum of both segments'
                        // normals, smoothing shading across the joint.
                        normals[firstRing * Sides + index] = Unit(
                            normals[firstRing * Sides + index] + source.Normals[order[index]]);
                    }
                }
                int rings = source.Vertices.Length / Sides;
                // Later segments skip ring zero, which was merged into the shared ring above.
                for (int ring = segment == 0 ? 0 : 1; ring < rings; ring++)
                    for (int index = 0; index < Sides; index++)
                    {
                        // The same rotation and direction apply to every ring of the segment, so
                        // sides stay aligned along the tube.
                        int source_index = ring * Sides + order[index];
                        vertices.Add(source.Vertices[source_index]);
                        normals.Add(Unit(source.Normals[source_index]));
                    }
                // Example: a first segment of 3 rings gives (0, 2); a second of 4 rings starts at
                // ring 2, adds 3 rings and gives (2, 5).
                _segments[segment] = (firstRing, vertices.Count / Sides - 1);
            }
            _vertices = vertices.ToArray(); _normals = normals.ToArray();
            var indices = new List<int>();
            // One quad per side between each pair of consecutive rings, with the last side
            // wrapping to side zero.
            for (int ring = 0; ring < _vertices.Length / Sides - 1; ring++)
                for (int side = 0; side < Sides; side++)
                {
                    int lower = ring * Sides + side, lowerNext = ring * Sides + (side + 1) % Sides;
                    int upper = lower + Sides, upperNext = lowerNext + Sides;
                    // Winding is chosen per quad by comparing the cross-product face normal with
                    // the stored normal at lower, so every triangle's orientation agrees with the
                    // vertex normals whichever way the rings run.
                    if (Vector3.Dot(Vector3.Cross(_vertices[upper] - _vertices[lower],
                            _vertices[lowerNext] - _vertices[lower]), _normals[lower]) < 0)
                        indices.AddRange(new[] { lower, lowerNext, upper, lowerNext, upperNext, upper });
                    else
                        indices.AddRange(new[] { lower, upper, lowerNext, lowerNext, upper, upperNext });
                    
                }
            Indices = indices.ToArray();
        }

        /// <summary>
        /// Returns the number of indices to draw, and writes rings into the output spans, which
        /// must hold at least VertexCount entries. Example with ranges (0, 2) and (2, 5) and
        /// fractions 1 and 0.5: piecewise is 3.5, rings 0–3 are copied, ring 4 is interpolated
        /// halfway, and 4*Sides*6 is returned.
        /// </summary>
        internal int Sample(ReadOnlySpan<float> fractions, ReadOnlySpan<bool> visible,
            Span<Vector3> vertices, Span<Vector3> normals)
        {
            float piecewise = 0;
            for (int segment = 0; segment < _segments.Length; segment++)
            {
                // A hidden segment or a non-finite fraction counts as empty, which stops the walk
                // at that segment's first ring.
                float fraction = visible[segment] && float.IsFinite(fractions[segment])
                    ? Math.Clamp(fractions[segment], 0, 1) : 0;
                var range = _segments[segment];
                piecewise = range.First + fraction * (range.Last - range.First);
                // Segments fill strictly in order, so the first partly filled segment ends the
                // walk.
                if (fraction < 1) break;
            }
            // A zero position means nothing is filled and no indices are drawn.
            if (piecewise <= 0) return 0;
            // Clamping keeps a completely full pipe from indexing a ring past the last one.
            int first = Math.Min((int)piecewise, _vertices.Length / Sides - 1);
            float local = piecewise - first;
            int ring = first + 1;
            _vertices.AsSpan(0, ring * Sides).CopyTo(vertices);
            _normals.AsSpan(0, ring * Sides).CopyTo(normals);
            // The interpolated ring is written only into the output slot of the next ring; the
            // stored arrays keep their full-length geometry.
            if (local > 0 && (first + 1) * Sides < _vertices.Length)
            {
                for (int index = 0; index < Sides; index++)
                {
                    int lower = first * Sides + index, upper = lower + Sides;
                    vertices[upper] = Vector3.Lerp(_vertices[lower], _vertices[upper], local);
                    normals[upper] = Unit(Vector3.Lerp(_normals[lower], _normals[upper], local));
                }
                ring++;
            }
            // Each drawn ring gap has Sides quads of six indices, matching the ring-by-ring prefix
            // of Indices.
            return Math.Max(0, ring - 1) * Sides * 6;
        }

        /// <summary>
        /// A near-zero vector yields UnitY instead of the NaN that normalising zero would produce.
        /// </summary>
        private static Vector3 Unit(Vector3 vector) => vector.LengthSquared() > 1e-12f ? Vector3.Normalize(vector) : Vector3.UnitY;
        internal sealed record Segment(Vector3[] Vertices, Vector3[] Normals, int Sides);
    }

    /// <summary>
    /// Builds one continuous liquid mesh per named pipe role, hides the segment renderers it
    /// replaces, and rewrites the mesh when source fill or visibility changes.
    /// </summary>
    internal sealed class RefineryPipeSurface : IDisposable
    {
        /// <summary>
        /// A node belongs to a role when its name contains the fragment; the integer after its last
        /// underscore orders the segments.
        /// </summary>
        private static readonly string[] Roles =
        {
            "_Liquid_Core_Spiral_Condenser_Segment_", "_Liquid_Core_Coil_To_Flask_Segment_",
            "_Liquid_Core_Distillation_Arm_Segment_", "_Magenta_Liquid_Core_To_Center_Segment_",
            "_PourReagent_Feed_Segment_"
        };
        private readonly Transform[] _sources;
        private readonly GameObject[] _sourceObjects;
        private readonly GameObject _root;
        private readonly Mesh _mesh;
        private readonly RefineryPipeGeometry _geometry;
        private readonly float[] _fractions;
        private readonly bool[] _visible;
        private readonly Vector3[] _sampleVertices, _sampleNormals;
        private readonly Il2CppStructArray<UnityEngine.Vector3> _vertices, _normals;
        private readonly Il2CppStructArray<int> _indices;

        /// <summary>
        /// A non-numeric suffix makes int.Parse throw, and any failure destroys the surfaces built
        /// so far before rethrowing; roles without matching nodes produce no surface.
        /// </summary>
        internal static RefineryPipeSurface[] Create(Transform parent, IEnumerable<Transform> nodes)
        {
            var result = new System.Collections.Generic.List<RefineryPipeSurface>();
            try
            {
                foreach (string role in Roles)
                {
                    var sources = nodes.Where(node => node.name.Contains(role, StringComparison.Ordinal))
                        .OrderBy(node => int.Parse(node.name[(node.name.LastIndexOf('_') + 1)..],
                            System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    if (sources.Length > 0)
                        result.Add(new RefineryPipeSurface(parent, sources, role));
                }
                return result.ToArray();
            }
            catch
            {
                foreach (var surface in result) surface.Dispose();
                throw;
            }
        }

        /// <summary>
        /// A negative value forces the first Update to rebuild regardless of cached fractions.
        /// </summary>
        private int _lastCount = -1;
        private RefineryPipeSurface(Transform parent, Transform[] sources, string role)
        {
            _sources = sources;
            _sourceObjects = sources.Select(source => source.gameObject).ToArray();
            var segments = new System.Collections.Generic.List<RefineryPipeGeometry.Segment>();
            foreach (var source in sources)
            {
                var filter = source.GetComponentInChildren<MeshFilter>(true);
                var mesh = filter.sharedMesh;
                // The source's own scale is replaced by one, so geometry is built at full length,
                // while Update reads that scale's x as the fill fraction.
                var matrix = parent.worldToLocalMatrix * source.parent.localToWorldMatrix *
                    Matrix4x4.TRS(source.localPosition, source.localRotation, UnityEngine.Vector3.one) *
                    Matrix4x4.TRS(filter.transform.localPosition, filter.transform.localRotation, filter.transform.localScale);
                segments.Add(new RefineryPipeGeometry.Segment(
                    mesh.vertices.ToArray().Select(v => N(matrix.MultiplyPoint3x4(v))).ToArray(),
                    mesh.normals.ToArray().Select(v => N(matrix.MultiplyVector(v).normalized)).ToArray(),
                    mesh.vertexCount - mesh.triangles.Length / 6));
            }
            _geometry = new RefineryPipeGeometry(segments);
            _fractions = new float[sources.Length]; _visible = new bool[sources.Length];
            _sampleVertices = new Vector3[_geometry.VertexCount];
            _sampleNormals = new Vector3[_geometry.VertexCount];
            _vertices = new Il2CppStructArray<UnityEngine.Vector3>(_geometry.VertexCount);
            _normals = new Il2CppStructArray<UnityEngine.Vector3>(_geometry.VertexCount);
            _indices = new Il2CppStructArray<int>(_geometry.Indices);
            // For example, "Pipe_PourReagent_Feed_Segment_0" gives the root name
            // "Pipe_PourReagent_Feed_Continuous".
            _root = new GameObject(sources[0].name[..sources[0].name.IndexOf(role, StringComparison.Ordinal)] +
                role.Replace("Segment_", "Continuous"));
            try
            {
            _root.transform.SetParent(parent, false);
            // 32-bit indices allow more than 65535 welded vertices, and the dynamic hint suits a
            // mesh rewritten on fill changes.
            _mesh = new Mesh { name = "Refinery_ContinuousLiquid", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            _mesh.MarkDynamic();
            var meshObject = new GameObject("Mesh_ContinuousLiquid");
            meshObject.transform.SetParent(_root.transform, false);
            meshObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            meshObject.AddComponent<MeshRenderer>().sharedMaterial = sources[0].GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
            foreach (var source in sources)
            {
                var renderer = source.GetComponentInChildren<MeshRenderer>(true);
                // The original renderers are switched off, while their transforms and active flags
                // keep driving the fill.
                renderer.enabled = false;
                renderer.forceRenderingOff = true;
            }
            }
            catch { Dispose(); throw; }
        }

        internal void Update()
        {
            // Change detection compares each source's current scale and visibility with the values
            // cached from the previous call.
            bool changed = _lastCount < 0;
            for (int i = 0; i < _sources.Length; i++)
            {
                float fraction = _sources[i].localScale.x;
                bool visible = _sourceObjects[i].activeInHierarchy;
                changed |= fraction != _fractions[i] || visible != _visible[i];
                _fractions[i] = fraction; _visible[i] = visible;
            }
            if (!changed) return;
            int count = _geometry.Sample(_fractions, _visible, _sampleVertices, _sampleNormals);
            // The root is hidden whenever nothing is filled, so an empty mesh is never shown.
            _root.SetActive(count > 0);
            if (count == 0) { _lastCount = 0; return; }
            // Inverts the index count from Sample: with Sides 8 and count 192, 4 ring gaps mean 5
            // rings and 40 vertices.
            int vertexCount = (count / (_geometry.Sides * 6) + 1) * _geometry.Sides;
            var vertices = _vertices.AsSpan(); var normals = _normals.AsSpan();
            for (int i = 0; i < vertexCount; i++) { vertices[i] = V(_sampleVertices[i]); normals[i] = V(_sampleNormals[i]); }
            // Clearing when the count changes drops old indices first, so they never refer past a
            // shorter vertex range.
            if (count != _lastCount) _mesh.Clear();
            // Bounds are skipped here because SetIndices below recalculates them once all data is
            // set.
            _mesh.SetVertices(_vertices, 0, vertexCount, UnityEngine.Rendering.MeshUpdateFlags.DontRecalculateBounds);
            _mesh.SetNormals(_normals, 0, vertexCount, UnityEngine.Rendering.MeshUpdateFlags.DontRecalculateBounds);
            _mesh.SetIndices(_indices, 0, count, MeshTopology.Triangles, 0, true, 0);
            _lastCount = count;
        }

        public void Dispose()
        {
            // Destroys only the objects this surface created; Unity defers the destruction to the
            // end of the frame.
            if (_root != null) UnityEngine.Object.Destroy(_root);
            if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
        }
        /// <summary>
        /// Converts between Unity vectors and the System.Numerics vectors the geometry code uses.
        /// </summary>
        private static Vector3 N(UnityEngine.Vector3 vector) => new(vector.x, vector.y, vector.z);
        private static UnityEngine.Vector3 V(Vector3 vector) => new(vector.X, vector.Y, vector.Z);
    }
}
