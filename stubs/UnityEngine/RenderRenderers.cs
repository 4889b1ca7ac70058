// Stand-in for the game engine (UnityEngine): renderers, mesh filters, skinned meshes, lines and trails.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum SkinQuality { Auto = 0 }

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
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        /// <summary>
        /// Only shared materials are kept. Unity's material and materials, which hand out
        /// per-renderer copies of the shared materials, are not offered by this stub.
        /// </summary>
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

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block = new MaterialPropertyBlock { bag = properties.bag.Copy() };
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            dest.bag = block != null ? block.bag.Copy() : new PropertyBag();
        }

        public Bounds bounds { get { return WorldBoundsInternal(); } }
        public Bounds localBounds { get { return LocalBoundsInternal(); } set { SetLocalBoundsInternal(value); } }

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

    /// <summary>
    /// Only sharedMesh is offered. Unity's MeshFilter also has mesh, which on first read gives the
    /// filter its own copy of the shared mesh.
    /// </summary>
    public class MeshFilter : Component
    {
        private Mesh shared;

        public Mesh sharedMesh { get { return shared; } set { shared = value; } }
    }

    public class MeshRenderer : Renderer
    {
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
        /// <summary>
        /// updateWhenOffscreen and quality are only stored. The bounds below skin every vertex
        /// whenever the mesh is readable and rigged. Unity skins for bounds only with
        /// updateWhenOffscreen on, and otherwise places localBounds at the root bone.
        /// </summary>
        public bool updateWhenOffscreen { get; set; }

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
    }

    /// <summary>A polyline with widths and colours; positions are kept, nothing is drawn.</summary>
    public class LineRenderer : Renderer
    {
        private Vector3[] pts = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public float widthMultiplier { get; set; } = 1f;
        public Gradient colorGradient { get; set; } = new Gradient();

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
        /// <summary>Copies as many points as both positionCount and the array allow.</summary>
        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) return;
            Array.Copy(positions, pts, Math.Min(positions.Length, pts.Length));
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
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public float widthMultiplier { get; set; } = 1f;
        public Gradient colorGradient { get; set; } = new Gradient();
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

        /// <summary>
        /// Unity's bounds would enclose the trail's points. No points are kept here, so the box is
        /// always empty and sits at this object's position.
        /// </summary>
        internal override Bounds WorldBoundsInternal() { return new Bounds(transform.position, Vector3.zero); }
    }
}
