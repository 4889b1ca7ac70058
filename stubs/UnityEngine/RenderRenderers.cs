// Stand-in for the game engine (UnityEngine): renderers, mesh filters, skinned meshes, lines and trails.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }

    /// <summary>Holds materials, a property block and the draw flags. Nothing is drawn.</summary>
    public class Renderer : Component
    {
        private Material[] mats = new Material[0];
        private bool[] instanced = new bool[0];
        private MaterialPropertyBlock block;
        private bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }
        /// <summary>With no real cameras this is: enabled on an active object.</summary>
        public bool isVisible { get { return m_Enabled && gameObject != null && gameObject.activeInHierarchy; } }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public Transform probeAnchor { get; set; }
        public uint renderingLayerMask { get; set; } = 1;

        public Material sharedMaterial
        {
            get { return mats.Length > 0 ? mats[0] : null; }
            set
            {
                if (mats.Length == 0) { mats = new Material[1]; instanced = new bool[1]; }
                else { mats = (Material[])mats.Clone(); instanced = (bool[])instanced.Clone(); }
                mats[0] = value; instanced[0] = false;
            }
        }
        public Material[] sharedMaterials
        {
            get { return (Material[])mats.Clone(); }
            set { mats = value == null ? new Material[0] : (Material[])value.Clone(); instanced = new bool[mats.Length]; }
        }

        // Reading material(s) gives this renderer its own copies, as the engine does.
        private Material Instance(int i)
        {
            if (i >= mats.Length || mats[i] == null) return null;
            if (!instanced[i])
            {
                Material src = mats[i];
                var m = new Material(src) { name = src.name.EndsWith(" (Instance)", StringComparison.Ordinal) ? src.name : src.name + " (Instance)" };
                mats = (Material[])mats.Clone(); instanced = (bool[])instanced.Clone();
                mats[i] = m; instanced[i] = true;
            }
            return mats[i];
        }
        public Material material
        {
            get { return Instance(0); }
            set { sharedMaterial = value; if (instanced.Length > 0) instanced[0] = true; }
        }
        public Material[] materials
        {
            get { var r = new Material[mats.Length]; for (int i = 0; i < r.Length; i++) r[i] = Instance(i); return r; }
            set { sharedMaterials = value; for (int i = 0; i < instanced.Length; i++) instanced[i] = true; }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block = new MaterialPropertyBlock { bag = properties.bag.Copy() };
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { SetPropertyBlock(properties); }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            dest.bag = block != null ? block.bag.Copy() : new PropertyBag();
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) { GetPropertyBlock(dest); }
        public bool HasPropertyBlock() { return block != null && !block.isEmpty; }

        public Bounds bounds { get { return WorldBoundsInternal(); } }
        public Bounds localBounds { get { return LocalBoundsInternal(); } set { SetLocalBoundsInternal(value); } }
        public Matrix4x4 localToWorldMatrix { get { return transform.localToWorldMatrix; } }
        public Matrix4x4 worldToLocalMatrix { get { return transform.worldToLocalMatrix; } }

        internal virtual Bounds LocalBoundsInternal() { return new Bounds(Vector3.zero, Vector3.zero); }
        internal virtual void SetLocalBoundsInternal(Bounds b) { }
        internal virtual Bounds WorldBoundsInternal() { return ToWorld(LocalBoundsInternal(), transform.localToWorldMatrix); }

        /// <summary>The axis-aligned box around a local box's eight corners after the matrix.</summary>
        internal static Bounds ToWorld(Bounds local, Matrix4x4 m)
        {
            Vector3 c = local.center, e = local.extents;
            Vector3 wc = m.MultiplyPoint3x4(c);
            Vector3 we = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(wc, we * 2f);
        }

        internal static Bounds Around(IList<Vector3> pts, int count, float pad)
        {
            if (count <= 0) return new Bounds(Vector3.zero, Vector3.zero);
            Vector3 lo = pts[0], hi = pts[0];
            for (int i = 1; i < count; i++) { lo = Vector3.Min(lo, pts[i]); hi = Vector3.Max(hi, pts[i]); }
            Vector3 p = new Vector3(pad, pad, pad);
            lo -= p; hi += p;
            return new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public class MeshFilter : Component
    {
        private Mesh shared;
        private bool owned;

        public Mesh sharedMesh { get { return shared; } set { shared = value; owned = false; } }
        /// <summary>Reading mesh gives this filter its own copy of the shared mesh, as the engine does.</summary>
        public Mesh mesh
        {
            get
            {
                if (shared != null && !owned)
                {
                    string n = shared.name;
                    shared = Instantiate(shared);
                    shared.name = n.EndsWith(" Instance", StringComparison.Ordinal) ? n : n + " Instance";
                    owned = true;
                }
                return shared;
            }
            set { shared = value; owned = true; }
        }
    }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }

        internal override Bounds LocalBoundsInternal()
        {
            MeshFilter mf = GetComponent<MeshFilter>();
            return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }
    }

    /// <summary>A mesh deformed by bones: BakeMesh and bounds skin the vertices for real (linear blend).</summary>
    public class SkinnedMeshRenderer : Renderer
    {
        private Mesh mesh;
        private Bounds local;
        private bool localSet;
        private Bounds cache;
        private int cacheFrame = -1;
        private Vector4 cacheKey;
        private Mesh cacheMesh;

        public Mesh sharedMesh { get { return mesh; } set { mesh = value; } }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; } = SkinQuality.Auto;
        public bool updateWhenOffscreen { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        public bool forceMatrixRecalculationPerRender { get; set; }

        internal override Bounds LocalBoundsInternal()
        {
            if (localSet) return local;
            return mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }
        internal override void SetLocalBoundsInternal(Bounds b) { local = b; localSet = true; }

        internal override Bounds WorldBoundsInternal()
        {
            // Skinned world positions give the posed bounds; without bones the local box is used
            // around the root bone (or this transform).
            if (mesh != null && mesh.isReadable && CanSkin())
            {
                // Skinning is redone at most once per frame unless a bone moved or turned.
                Vector4 key = Vector4.zero;
                Transform[] bs = bones;
                for (int i = 0; i < bs.Length; i++)
                {
                    if (bs[i] == null) continue;
                    Vector3 p = bs[i].position; Quaternion q = bs[i].rotation;
                    key += new Vector4(p.x + q.x * (i + 1), p.y + q.y * (i + 2), p.z + q.z * (i + 3), q.w * (i + 1));
                }
                if (cacheFrame == Time.frameCount && cacheKey == key && ReferenceEquals(cacheMesh, mesh)) return cache;
                Vector3[] w = Skin(out _, Matrix4x4.identity);
                if (w.Length > 0)
                {
                    cache = Around(w, w.Length, 0f);
                    cacheFrame = Time.frameCount; cacheKey = key; cacheMesh = mesh;
                    return cache;
                }
            }
            Transform t = rootBone != null ? rootBone : transform;
            return ToWorld(LocalBoundsInternal(), t.localToWorldMatrix);
        }

        private bool CanSkin()
        {
            Transform[] bs = bones;
            return bs != null && bs.Length > 0 && mesh.bindposes.Length > 0 && mesh.boneWeights.Length == mesh.vertexCount;
        }

        // Vertices (and normals) skinned into world space, then through toSpace.
        private Vector3[] Skin(out Vector3[] normals, Matrix4x4 toSpace)
        {
            Vector3[] v = mesh.vertices, n = mesh.normals;
            BoneWeight[] bw = mesh.boneWeights;
            Matrix4x4[] bp = mesh.bindposes;
            Transform[] bs = bones;
            var mats = new Matrix4x4[bp.Length];
            for (int i = 0; i < bp.Length; i++)
            {
                Transform b = i < bs.Length ? bs[i] : null;
                mats[i] = toSpace * (b != null ? b.localToWorldMatrix * bp[i] : transform.localToWorldMatrix);
            }
            var rv = new Vector3[v.Length];
            normals = n.Length == v.Length ? new Vector3[v.Length] : null;
            for (int i = 0; i < v.Length; i++)
            {
                BoneWeight w = bw[i];
                Vector3 p = Vector3.zero, q = Vector3.zero;
                float sum = 0f;
                Acc(mats, w.boneIndex0, w.weight0, v[i], normals != null ? n[i] : Vector3.zero, ref p, ref q, ref sum);
                Acc(mats, w.boneIndex1, w.weight1, v[i], normals != null ? n[i] : Vector3.zero, ref p, ref q, ref sum);
                Acc(mats, w.boneIndex2, w.weight2, v[i], normals != null ? n[i] : Vector3.zero, ref p, ref q, ref sum);
                Acc(mats, w.boneIndex3, w.weight3, v[i], normals != null ? n[i] : Vector3.zero, ref p, ref q, ref sum);
                if (sum <= 0f) { Matrix4x4 m = toSpace * transform.localToWorldMatrix; p = m.MultiplyPoint3x4(v[i]); q = m.MultiplyVector(normals != null ? n[i] : Vector3.zero); sum = 1f; }
                rv[i] = p / sum;
                if (normals != null) normals[i] = q.normalized;
            }
            return rv;
        }

        private static void Acc(Matrix4x4[] mats, int bone, float w, Vector3 v, Vector3 n, ref Vector3 p, ref Vector3 q, ref float sum)
        {
            if (w <= 0f || bone < 0 || bone >= mats.Length) return;
            p += mats[bone].MultiplyPoint3x4(v) * w;
            q += mats[bone].MultiplyVector(n) * w;
            sum += w;
        }

        public void BakeMesh(Mesh mesh) { BakeMesh(mesh, false); }
        /// <summary>Writes the posed mesh in this renderer's space (its scale removed unless useScale).</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (this.mesh == null) { mesh.Clear(); return; }
            Matrix4x4 toLocal = useScale ? transform.worldToLocalMatrix
                : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            Vector3[] v, n;
            if (CanSkin()) v = Skin(out n, toLocal);
            else
            {
                Matrix4x4 m = toLocal * transform.localToWorldMatrix;
                v = this.mesh.vertices; n = this.mesh.normals;
                for (int i = 0; i < v.Length; i++) v[i] = m.MultiplyPoint3x4(v[i]);
                for (int i = 0; i < n.Length; i++) n[i] = m.MultiplyVector(n[i]).normalized;
                if (n.Length == 0) n = null;
            }
            mesh.Clear();
            mesh.vertices = v;
            if (n != null) mesh.normals = n;
            Vector2[] uv = this.mesh.uv; if (uv.Length == v.Length) mesh.uv = uv;
            Color[] c = this.mesh.colors; if (c.Length == v.Length) mesh.colors = c;
            mesh.subMeshCount = this.mesh.subMeshCount;
            for (int s = 0; s < this.mesh.subMeshCount; s++) mesh.SetTriangles(this.mesh.GetTriangles(s), s, false);
            mesh.RecalculateBounds();
        }
    }

    /// <summary>A polyline with widths and colours; positions are kept, nothing is drawn.</summary>
    public class LineRenderer : Renderer
    {
        private Vector3[] pts = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public float widthMultiplier { get; set; } = 1f;
        public Gradient colorGradient { get; set; } = new Gradient();
        public bool generateLightingData { get; set; }

        public float startWidth
        {
            get { return widthCurve.Evaluate(0f) * widthMultiplier; }
            set { SetWidths(value, endWidth); }
        }
        public float endWidth
        {
            get { return widthCurve.Evaluate(1f) * widthMultiplier; }
            set { SetWidths(startWidth, value); }
        }
        private void SetWidths(float a, float b)
        {
            widthMultiplier = 1f;
            widthCurve = new AnimationCurve(new Keyframe(0f, a, 0f, b - a), new Keyframe(1f, b, b - a, 0f));
        }
        public Color startColor
        {
            get { return colorGradient.Evaluate(0f); }
            set { SetColors(value, endColor); }
        }
        public Color endColor
        {
            get { return colorGradient.Evaluate(1f); }
            set { SetColors(startColor, value); }
        }
        private void SetColors(Color a, Color b)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) },
                new[] { new GradientAlphaKey(a.a, 0f), new GradientAlphaKey(b.a, 1f) });
            colorGradient = g;
        }

        public int positionCount
        {
            get { return pts.Length; }
            set { var p = new Vector3[Math.Max(0, value)]; Array.Copy(pts, p, Math.Min(pts.Length, p.Length)); pts = p; }
        }
        internal override void ResetEngineStateInternal() { pts = (Vector3[])pts.Clone(); }
        public void SetPosition(int index, Vector3 position) { pts[index] = position; }
        public Vector3 GetPosition(int index) { return pts[index]; }
        /// <summary>Copies as many points as both positionCount and the array allow.</summary>
        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) return;
            Array.Copy(positions, pts, Math.Min(positions.Length, pts.Length));
        }
        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, pts.Length);
            Array.Copy(pts, positions, n);
            return n;
        }

        internal override Bounds WorldBoundsInternal()
        {
            if (pts.Length == 0) return new Bounds(transform.position, Vector3.zero);
            Vector3[] w = pts;
            if (!useWorldSpace)
            {
                w = new Vector3[pts.Length];
                for (int i = 0; i < w.Length; i++) w[i] = transform.TransformPoint(pts[i]);
            }
            float pad = Math.Max(startWidth, endWidth) * 0.5f;
            return Around(w, w.Length, pad);
        }
    }

    /// <summary>A trail's settings. There is no frame-by-frame sampling here, so it holds no points.</summary>
    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public bool autodestruct { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public float widthMultiplier { get; set; } = 1f;
        public Gradient colorGradient { get; set; } = new Gradient();
        public int positionCount { get { return 0; } }

        public float startWidth
        {
            get { return widthCurve.Evaluate(0f) * widthMultiplier; }
            set { float e = endWidth; widthMultiplier = 1f; widthCurve = new AnimationCurve(new Keyframe(0f, value), new Keyframe(1f, e)); }
        }
        public float endWidth
        {
            get { return widthCurve.Evaluate(1f) * widthMultiplier; }
            set { float s = startWidth; widthMultiplier = 1f; widthCurve = new AnimationCurve(new Keyframe(0f, s), new Keyframe(1f, value)); }
        }
        public Color startColor
        {
            get { return colorGradient.Evaluate(0f); }
            set { Color e = endColor; colorGradient = Two(value, e); }
        }
        public Color endColor
        {
            get { return colorGradient.Evaluate(1f); }
            set { Color s = startColor; colorGradient = Two(s, value); }
        }
        private static Gradient Two(Color a, Color b)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) },
                new[] { new GradientAlphaKey(a.a, 0f), new GradientAlphaKey(b.a, 1f) });
            return g;
        }
        public void Clear() { }

        internal override Bounds WorldBoundsInternal() { return new Bounds(transform.position, Vector3.zero); }
    }
}
