// Stand-in for the Unity engine: renderers, mesh filters and meshes hold what is set; bounds are computed as Unity does.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// The renderer types store what is set and draw nothing, and several calls do less than
    /// Unity's, as noted at each; bounds, material instancing and mesh instancing follow Unity.
    /// </summary>
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3, Static = 4 }
    public enum LineAlignment { View = 0, Local = 1, TransformZ = 1 }

    public class Renderer : Component
    {
        Material[] _shared = new Material[0];
        // Property blocks by material index; -1 is the block for the whole renderer.
        Dictionary<int, Dictionary<int, object>> _blocks = new Dictionary<int, Dictionary<int, object>>();

        public bool enabled { get; set; } = true;
        /// <summary>
        /// Unity sets isVisible from camera culling, so it is true only while some camera sees the
        /// renderer; here it is true whenever the renderer is enabled and its object is active,
        /// wherever the cameras point.
        /// </summary>
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        public Material sharedMaterial { get => _shared.Length > 0 ? _shared[0] : null; set => _shared = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])_shared.Clone(); set => _shared = value != null ? (Material[])value.Clone() : new Material[0]; }
        /// Like Unity, the first read gives this renderer its own copies of the shared materials.
        public Material material
        {
            get { MakeOwn(); return sharedMaterial; }
            set => sharedMaterial = value;
        }
        public Material[] materials { get { MakeOwn(); return sharedMaterials; } set => sharedMaterials = value; }
        bool _own;
        void MakeOwn()
        {
            if (_own) return;
            _own = true;
            _shared = (Material[])_shared.Clone();
            for (int i = 0; i < _shared.Length; i++)
                if (_shared[i] != null) _shared[i] = new Material(_shared[i]) { name = _shared[i].name + " (Instance)" };
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { _blocks.Remove(materialIndex); return; }
            _blocks[materialIndex] = new Dictionary<int, object>(properties.m_Props);
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) return;
            if (_blocks.TryGetValue(materialIndex, out var b)) properties.m_Props.CopyFrom(b); else properties.Clear();
        }

        /// World-space box around what this renderer draws (mesh or sprite bounds through the transform).
        public Bounds bounds => Bounds3.ToWorld(localBounds, transform.localToWorldMatrix);
        public virtual Bounds localBounds
        {
            get
            {
                var f = GetComponent<MeshFilter>();
                return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
            }
        }
    }

    internal static class Bounds3
    {
        public static Bounds ToWorld(Bounds local, Matrix4x4 m)
        {
            Vector3 c = local.center, e = local.extents;
            var b = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
        public static Bounds Of(IList<Vector3> points)
        {
            if (points == null || points.Count == 0) return new Bounds(Vector3.zero, Vector3.zero);
            Vector3 min = points[0], max = points[0];
            foreach (var p in points) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            var b = new Bounds(); b.SetMinMax(min, max); return b;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        Dictionary<int, float> _weights = new Dictionary<int, float>();
        public void SetBlendShapeWeight(int index, float value) => _weights[index] = value;
        public override Bounds localBounds => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        /// The stand-in does not skin: the baked mesh is the rest pose.
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        public void BakeMesh(Mesh mesh, bool useScale) { if (mesh != null && sharedMesh != null) mesh.CopyFrom(sharedMesh); }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public Vector2 size { get; set; } = Vector2.one;
        public override Bounds localBounds => sprite != null ? sprite.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// Like Unity, the first read gives this filter its own copy of the shared mesh.
        public Mesh mesh
        {
            get
            {
                if (sharedMesh == null) sharedMesh = new Mesh();
                else if (!_own) { var m = new Mesh(); m.CopyFrom(sharedMesh); m.name = sharedMesh.name + " Instance"; sharedMesh = m; }
                _own = true;
                return sharedMesh;
            }
            set { sharedMesh = value; _own = true; }
        }
        bool _own;
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[0];
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public void SetPositions(Vector3[] positions) { if (positions != null) { positionCount = positions.Length; Array.Copy(positions, _positions, positions.Length); } }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public float minVertexDistance { get; set; } = 0.1f;
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        /// <summary>
        /// Unity's Clear removes every point the trail has laid down; this stub records no trail
        /// points, so there is nothing to remove and the call does nothing.
        /// </summary>
        public void Clear() { }
    }

    public enum TextAlignment { Left = 0, Center = 1, Right = 2 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
    }

    public sealed class LODGroup : Component
    {
        LOD[] _lods = new LOD[0];
        /// <summary>
        /// No member here fills _lods, so GetLODs always returns an empty array, whereas Unity
        /// returns the levels set on the group.
        /// </summary>
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
    }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        int[][] _subMeshes = { new int[0] };

        public Mesh() { }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable => true;
        /// Meshes made in code have no blend shapes.
        public int blendShapeCount => 0;
        public string GetBlendShapeName(int shapeIndex) => throw new ArgumentOutOfRangeException(nameof(shapeIndex));
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;
        public int subMeshCount
        {
            get => _subMeshes.Length;
            set { int old = _subMeshes.Length; Array.Resize(ref _subMeshes, Math.Max(1, value)); for (int i = old; i < _subMeshes.Length; i++) _subMeshes[i] = new int[0]; }
        }
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set { _vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; RecalculateBounds(); } }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector2[] uv2 { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles
        {
            get { var l = new List<int>(); foreach (var s in _subMeshes) l.AddRange(s); return l.ToArray(); }
            set { _subMeshes = new[] { value != null ? (int[])value.Clone() : new int[0] }; }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray() ?? new Vector3[0];
        public void SetNormals(Vector3[] inNormals) => normals = inNormals ?? new Vector3[0];
        /// <summary>
        /// Unity accepts UV channels 0 to 7; here only channels 0 and 1 are stored, any higher
        /// channel is silently dropped, and GetUVs gives an empty list for it.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs?.ToArray() ?? new Vector2[0]; else if (channel == 1) uv2 = uvs?.ToArray() ?? new Vector2[0]; }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = uvs ?? new Vector2[0]; else if (channel == 1) uv2 = uvs ?? new Vector2[0]; }
        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); uvs.AddRange(channel == 0 ? uv : channel == 1 ? uv2 : new Vector2[0]); }
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        /// <summary>
        /// calculateBounds is ignored and bounds never change here, whereas Unity recomputes the
        /// bounding box after setting the triangles when it is true; in this stub only assigning
        /// vertices refreshes bounds.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            // A submesh index past the end grows subMeshCount to fit, whereas Unity refuses the
            // call with an out-of-bounds error and leaves the mesh unchanged.
            if (submesh >= _subMeshes.Length) subMeshCount = submesh + 1;
            _subMeshes[submesh] = triangles != null ? (int[])triangles.Clone() : new int[0];
        }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh, true);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles?.ToArray(), submesh, calculateBounds);

        public void RecalculateBounds() => bounds = Bounds3.Of(_vertices);
        /// Smooth normals: each vertex gets the normalised sum of its triangles' face normals.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var s in _subMeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var f = Vector3.Cross(_vertices[s[i + 1]] - _vertices[s[i]], _vertices[s[i + 2]] - _vertices[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
        public void MarkDynamic() { }
        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            _vertices = new Vector3[0]; _subMeshes = new[] { new int[0] };
            normals = new Vector3[0]; tangents = new Vector4[0]; uv = new Vector2[0]; uv2 = new Vector2[0]; colors = new Color[0];
            bounds = default;
        }

        internal void CopyFrom(Mesh other)
        {
            _vertices = (Vector3[])other._vertices.Clone();
            _subMeshes = Array.ConvertAll(other._subMeshes, s => (int[])s.Clone());
            normals = (Vector3[])other.normals.Clone(); tangents = (Vector4[])other.tangents.Clone();
            uv = (Vector2[])other.uv.Clone(); uv2 = (Vector2[])other.uv2.Clone(); colors = (Color[])other.colors.Clone();
            indexFormat = other.indexFormat; bounds = other.bounds;
        }
    }
}
