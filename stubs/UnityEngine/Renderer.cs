// Stand-in for UnityEngine.Renderer and its kinds (MeshRenderer, SkinnedMeshRenderer, MeshFilter, LineRenderer): they hold meshes and materials and draw nothing.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();
        private readonly System.Collections.Generic.Dictionary<int, MaterialPropertyBlock> _blocks = new();
        private bool _instanced;

        public Renderer()
        {
        }

        public Renderer(IntPtr pointer) : base(pointer)
        {
        }

        public bool enabled { get; set; } = true;

        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public Rendering.LightProbeUsage lightProbeUsage { get; set; } = Rendering.LightProbeUsage.BlendProbes;

        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; } = Rendering.ReflectionProbeUsage.BlendProbes;

        public int sortingOrder { get; set; }

        public int sortingLayerID { get; set; }

        public bool forceRenderingOff { get; set; }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0)
                {
                    _materials = new[] { value };
                }
                else
                {
                    _materials = (Material[])_materials.Clone();
                    _materials[0] = value;
                }
            }
        }

        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value?.ToArray() ?? Array.Empty<Material>();
        }

        public Material material
        {
            get
            {
                InstanceMaterials();
                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value;
                _instanced = true;
            }
        }

        private void InstanceMaterials()
        {
            if (_instanced)
            {
                return;
            }
            _instanced = true;
            _materials = _materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
        }

        public virtual Bounds localBounds { get; set; }

        public Bounds bounds
        {
            get
            {
                var local = LocalMeshBounds();
                if (transform == null)
                {
                    return local;
                }
                var m = transform.localToWorldMatrix;
                var result = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (var i = 0; i < 8; i++)
                {
                    var corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    result.Encapsulate(m.MultiplyPoint3x4(corner));
                }
                return result;
            }
            // Setting bounds stores the value as local bounds, so the getter transforms it again
            // by the world matrix, unlike Unity, where assigned bounds are returned as given in
            // world space.
            set => localBounds = value;
        }

        internal virtual Bounds LocalMeshBounds() => localBounds;

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            var copy = new MaterialPropertyBlock();
            if (properties != null)
            {
                copy.CopyFrom(properties);
            }
            _blocks[materialIndex] = copy;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.Clear();
            if (_blocks.TryGetValue(materialIndex, out var block))
            {
                properties.CopyFrom(block);
            }
        }

        public bool HasPropertyBlock() => _blocks.Count > 0;

        internal override Object ShallowClone()
        {
            var copy = (Renderer)base.ShallowClone();
            copy._materials = (Material[])_materials.Clone();
            copy._instanced = false;
            typeof(Renderer).GetField(nameof(_blocks), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(copy, new System.Collections.Generic.Dictionary<int, MaterialPropertyBlock>(_blocks));
            return copy;
        }
    }

    public class MeshRenderer : Renderer
    {
        public MeshRenderer()
        {
        }

        public MeshRenderer(IntPtr pointer) : base(pointer)
        {
        }

        internal override Bounds LocalMeshBounds()
        {
            var filter = gameObject?.GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : localBounds;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private float[] _weights = Array.Empty<float>();
        private bool _hasLocalBounds;
        private Bounds _localBounds;

        public SkinnedMeshRenderer()
        {
        }

        public SkinnedMeshRenderer(IntPtr pointer) : base(pointer)
        {
        }

        public Mesh sharedMesh { get; set; }

        public Transform rootBone { get; set; }

        public Il2CppReferenceArray<Transform> bones { get; set; } = new Il2CppReferenceArray<Transform>(0);

        public bool updateWhenOffscreen { get; set; }

        public SkinQuality quality { get; set; }

        public override Bounds localBounds
        {
            get => _hasLocalBounds ? _localBounds : sharedMesh != null ? sharedMesh.bounds : default;
            set
            {
                _localBounds = value;
                _hasLocalBounds = true;
            }
        }

        internal override Bounds LocalMeshBounds() => localBounds;

        public float GetBlendShapeWeight(int index) => index >= 0 && index < _weights.Length ? _weights[index] : 0f;

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0)
            {
                return;
            }
            if (index >= _weights.Length)
            {
                Array.Resize(ref _weights, index + 1);
            }
            _weights[index] = value;
        }

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        /// <summary>
        /// Copies the shared mesh's vertices, normals, uvs and submesh indices unchanged, ignoring
        /// bones, blend shape weights and useScale, unlike Unity, which bakes the current skinned
        /// pose.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null || sharedMesh == null)
            {
                return;
            }
            mesh.Clear();
            mesh.vertices = sharedMesh.vertices;
            mesh.normals = sharedMesh.normals;
            mesh.uv = sharedMesh.uv;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (var i = 0; i < sharedMesh.subMeshCount; i++)
            {
                mesh.SetIndices(sharedMesh.GetIndices(i), sharedMesh.GetTopology(i), i);
            }
        }

        internal override Object ShallowClone()
        {
            var copy = (SkinnedMeshRenderer)base.ShallowClone();
            copy._weights = (float[])_weights.Clone();
            return copy;
        }
    }

    public enum SkinQuality
    {
        Auto = 0,
        Bone1 = 1,
        Bones2 = 2,
        Bones4 = 4,
    }

    public class MeshFilter : Component
    {
        public MeshFilter()
        {
        }

        public MeshFilter(IntPtr pointer) : base(pointer)
        {
        }

        public Mesh sharedMesh { get; set; }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = Array.Empty<Vector3>();

        public LineRenderer()
        {
        }

        public LineRenderer(IntPtr pointer) : base(pointer)
        {
        }

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        public bool useWorldSpace { get; set; } = true;

        public bool loop { get; set; }

        public float startWidth { get; set; } = 1f;

        public float endWidth { get; set; } = 1f;

        public int numCapVertices { get; set; }

        public int numCornerVertices { get; set; }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;

        internal override Object ShallowClone()
        {
            var copy = (LineRenderer)base.ShallowClone();
            copy._positions = (Vector3[])_positions.Clone();
            return copy;
        }
    }
}
