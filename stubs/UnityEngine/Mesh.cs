// Stand-in for UnityEngine.Mesh: stores vertices, normals, uvs, submesh indices and blend shapes; bounds computed from the vertices.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private Vector3[] _normals = Array.Empty<Vector3>();
        private Vector4[] _tangents = Array.Empty<Vector4>();
        private Vector2[] _uv = Array.Empty<Vector2>();
        private System.Collections.Generic.List<int[]> _subMeshes = new() { Array.Empty<int>() };
        private System.Collections.Generic.List<MeshTopology> _topologies = new() { MeshTopology.Triangles };
        private readonly System.Collections.Generic.List<string> _blendShapes = new();

        public Mesh()
        {
            name = string.Empty;
        }

        public Rendering.IndexFormat indexFormat { get; set; }

        public Bounds bounds { get; set; }

        public bool IsDynamic { get; private set; }

        public int vertexCount => _vertices.Length;

        public int blendShapeCount => _blendShapes.Count;

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                while (_subMeshes.Count < value)
                {
                    _subMeshes.Add(Array.Empty<int>());
                    _topologies.Add(MeshTopology.Triangles);
                }
                if (value >= 0 && _subMeshes.Count > value)
                {
                    _subMeshes.RemoveRange(value, _subMeshes.Count - value);
                    _topologies.RemoveRange(value, _topologies.Count - value);
                }
            }
        }

        public Il2CppStructArray<Vector3> vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                _vertices = value?.ToArray() ?? Array.Empty<Vector3>();
                RecalculateBounds();
            }
        }

        public Il2CppStructArray<Vector3> normals
        {
            get => (Vector3[])_normals.Clone();
            set => _normals = value?.ToArray() ?? Array.Empty<Vector3>();
        }

        public Il2CppStructArray<Vector4> tangents
        {
            get => (Vector4[])_tangents.Clone();
            set => _tangents = value?.ToArray() ?? Array.Empty<Vector4>();
        }

        public Il2CppStructArray<Vector2> uv
        {
            get => (Vector2[])_uv.Clone();
            set => _uv = value?.ToArray() ?? Array.Empty<Vector2>();
        }

        public Il2CppStructArray<int> triangles
        {
            get => _subMeshes.SelectMany(s => s).ToArray();
            set
            {
                _subMeshes = new() { value?.ToArray() ?? Array.Empty<int>() };
                _topologies = new() { MeshTopology.Triangles };
            }
        }

        public void Clear() => Clear(true);

        /// <summary>
        /// keepVertexLayout is ignored in this stub, while Unity uses it to decide whether the
        /// vertex attribute layout survives the clear.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            _vertices = Array.Empty<Vector3>();
            _normals = Array.Empty<Vector3>();
            _tangents = Array.Empty<Vector4>();
            _uv = Array.Empty<Vector2>();
            _subMeshes = new() { Array.Empty<int>() };
            _topologies = new() { MeshTopology.Triangles };
            bounds = default;
        }

        public void MarkDynamic() => IsDynamic = true;

        public void SetVertices(Il2CppStructArray<Vector3> inVertices, int start, int length, Rendering.MeshUpdateFlags flags)
        {
            // Skip and Take quietly clamp a start or length outside the array here, while Unity
            // throws for such a range.
            _vertices = inVertices.Skip(start).Take(length).ToArray();
            if ((flags & Rendering.MeshUpdateFlags.DontRecalculateBounds) == 0)
            {
                RecalculateBounds();
            }
        }

        public void SetNormals(Il2CppStructArray<Vector3> inNormals, int start, int length, Rendering.MeshUpdateFlags flags) =>
            _normals = inNormals.Skip(start).Take(length).ToArray();

        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);

        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh, bool calculateBounds, int baseVertex) =>
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        public void SetIndices(Il2CppStructArray<int> indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true, 0);

        public void SetIndices(Il2CppStructArray<int> indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex) =>
            SetIndices(indices, 0, indices?.Length ?? 0, topology, submesh, calculateBounds, baseVertex);

        public void SetIndices(Il2CppStructArray<int> indices, int indicesStart, int indicesLength, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            // A submesh index at or past subMeshCount grows the submesh list here, while Unity
            // rejects such an index with an error instead of adding submeshes. Unity also checks
            // the indices against the vertex count, which this stub never does.
            if (submesh >= subMeshCount)
            {
                subMeshCount = submesh + 1;
            }
            _subMeshes[submesh] = (indices ?? new Il2CppStructArray<int>(0)).Skip(indicesStart).Take(indicesLength).Select(i => i + baseVertex).ToArray();
            _topologies[submesh] = topology;
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        public Il2CppStructArray<int> GetIndices(int submesh) => (int[])_subMeshes[submesh].Clone();

        public MeshTopology GetTopology(int submesh) => _topologies[submesh];

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            var min = _vertices[0];
            var max = _vertices[0];
            foreach (var v in _vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            var b = new Bounds();
            b.SetMinMax(min, max);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var normals = new Vector3[_vertices.Length];
            for (var s = 0; s < _subMeshes.Count; s++)
            {
                if (_topologies[s] != MeshTopology.Triangles)
                {
                    continue;
                }
                var tris = _subMeshes[s];
                for (var i = 0; i + 2 < tris.Length; i += 3)
                {
                    var a = tris[i];
                    var b = tris[i + 1];
                    var c = tris[i + 2];
                    if (a >= normals.Length || b >= normals.Length || c >= normals.Length)
                    {
                        continue;
                    }
                    var n = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    normals[a] += n;
                    normals[b] += n;
                    normals[c] += n;
                }
            }
            _normals = normals.Select(n => n.normalized).ToArray();
        }

        public void RecalculateTangents()
        {
            // Tangents here are just the cross product of each normal with Vector3.up, with a w of
            // 1, and the UVs are ignored, whereas Unity derives tangents from the UVs and normals.
            _tangents = _normals.Select(n => new Vector4(Vector3.Cross(n, Vector3.up).normalized.x, Vector3.Cross(n, Vector3.up).normalized.y, Vector3.Cross(n, Vector3.up).normalized.z, 1f)).ToArray();
        }

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Il2CppStructArray<Vector3> deltaVertices, Il2CppStructArray<Vector3> deltaNormals, Il2CppStructArray<Vector3> deltaTangents)
        {
            // Only the shape name is kept, once; the frame weight and the delta arrays are
            // dropped, whereas Unity stores each frame's deltas.
            if (!_blendShapes.Contains(shapeName))
            {
                _blendShapes.Add(shapeName);
            }
        }

        internal override Object ShallowClone()
        {
            var copy = (Mesh)base.ShallowClone();
            copy._subMeshes = _subMeshes.Select(s => (int[])s.Clone()).ToList();
            copy._topologies = _topologies.ToList();
            typeof(Mesh).GetField(nameof(_blendShapes), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(copy, _blendShapes.ToList());
            return copy;
        }
    }

    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5,
    }
}
