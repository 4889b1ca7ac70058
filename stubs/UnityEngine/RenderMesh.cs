// Stand-in for the game engine (UnityEngine): meshes with their data kept for real.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0 }

    public struct BoneWeight : IEquatable<BoneWeight>
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
        public bool Equals(BoneWeight o)
        {
            return boneIndex0 == o.boneIndex0 && boneIndex1 == o.boneIndex1 && boneIndex2 == o.boneIndex2 && boneIndex3 == o.boneIndex3
                && weight0 == o.weight0 && weight1 == o.weight1 && weight2 == o.weight2 && weight3 == o.weight3;
        }
        public override bool Equals(object obj) { return obj is BoneWeight b && Equals(b); }
        public override int GetHashCode() { return boneIndex0 ^ (boneIndex1 << 8) ^ weight0.GetHashCode(); }
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    /// <summary>
    /// Vertex data, sub-meshes of triangle indices and bounds. Every array is replaced, never
    /// changed in place, so a shallow copy of a mesh never shares changes with its original.
    /// </summary>
    public sealed class Mesh : Object
    {
        private Vector3[] v = new Vector3[0];
        private Vector3[] n;
        private Vector4[] tan;
        private Vector4[][] uvs = new Vector4[8][];   // replaced as a whole on change (copy on write)
        private Color[] col;
        private BoneWeight[] bw;
        private Matrix4x4[] bp = new Matrix4x4[0];
        private int[][] subs = { new int[0] };
        private MeshTopology[] topo = { MeshTopology.Triangles };
        private Bounds b;
        /// <summary>
        /// Nothing here ever sets this to false, so CheckReadable never throws, whereas Unity
        /// meshes imported without read/write access are unreadable and their data getters fail.
        /// </summary>
        private bool readable = true;

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable { get { return readable; } }
        public int vertexCount { get { return v.Length; } }
        public int subMeshCount
        {
            get { return subs.Length; }
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount");
                var ns = new int[value][]; var nt = new MeshTopology[value];
                for (int i = 0; i < value; i++) { ns[i] = i < subs.Length ? subs[i] : new int[0]; nt[i] = i < topo.Length ? topo[i] : MeshTopology.Triangles; }
                subs = ns; topo = nt;
            }
        }
        public Bounds bounds { get { return b; } set { b = value; } }

        public Mesh() { name = ""; }

        private void CheckReadable() { if (!readable) throw new InvalidOperationException("Not allowed to access the data of mesh '" + name + "': it is not readable."); }

        private static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }
        private T[] Fit<T>(T[] a) { return a != null && a.Length == v.Length ? a : null; }

        // Attributes whose length no longer fits the vertex count are dropped.
        private void VerticesChanged()
        {
            n = Fit(n); tan = Fit(tan); col = Fit(col); bw = Fit(bw);
            var u = new Vector4[8][];
            for (int i = 0; i < u.Length; i++) u[i] = Fit(uvs[i]);
            uvs = u;
        }

        public Vector3[] vertices
        {
            get { CheckReadable(); return Copy(v); }
            set { v = Copy(value); VerticesChanged(); }
        }
        public Vector3[] normals
        {
            get { CheckReadable(); return Copy(n); }
            set { n = Attr(value); }
        }
        public Color[] colors
        {
            get { CheckReadable(); return Copy(col); }
            set { col = Attr(value); }
        }
        public Color32[] colors32
        {
            get
            {
                CheckReadable();
                if (col == null) return new Color32[0];
                var r = new Color32[col.Length];
                for (int i = 0; i < r.Length; i++) r[i] = col[i];
                return r;
            }
            set
            {
                if (value == null || value.Length == 0) { col = null; return; }
                if (value.Length != v.Length) { col = Attr(value) == null ? null : col; return; }
                // Refills the array in place when the size is unchanged (meshes recoloured every frame).
                Color[] c = col != null && col.Length == value.Length ? col : new Color[value.Length];
                for (int i = 0; i < c.Length; i++) c[i] = value[i];
                col = c;
            }
        }
        public BoneWeight[] boneWeights
        {
            get { CheckReadable(); return Copy(bw); }
            set { bw = Attr(value); }
        }
        public Matrix4x4[] bindposes
        {
            get { return Copy(bp); }
            set { bp = Copy(value); }
        }

        private T[] Attr<T>(T[] a)
        {
            if (a == null || a.Length == 0) return null;
            if (a.Length != v.Length)
            {
                Debug.LogError("Mesh.attribute is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return null;
            }
            return (T[])a.Clone();
        }

        private Vector2[] UV2(int ch)
        {
            CheckReadable();
            var a = uvs[ch];
            if (a == null) return new Vector2[0];
            var r = new Vector2[a.Length];
            for (int i = 0; i < a.Length; i++) r[i] = new Vector2(a[i].x, a[i].y);
            return r;
        }
        private void SetUV2(int ch, IList<Vector2> a)
        {
            if (a == null || a.Count == 0) { SetCh(ch, null); return; }
            var r = new Vector4[a.Count];
            for (int i = 0; i < r.Length; i++) r[i] = new Vector4(a[i].x, a[i].y, 0f, 0f);
            SetCh(ch, Attr(r));
        }
        private void SetCh(int ch, Vector4[] a)
        {
            var u = (Vector4[][])uvs.Clone(); u[ch] = a; uvs = u;
        }

        public Vector2[] uv { get { return UV2(0); } set { SetUV2(0, value); } }

        public int[] triangles
        {
            get
            {
                CheckReadable();
                var all = new List<int>();
                for (int s = 0; s < subs.Length; s++) if (topo[s] == MeshTopology.Triangles) all.AddRange(subs[s]);
                return all.ToArray();
            }
            set
            {
                if (!Indices(value, 0, MeshTopology.Triangles, out int[] t)) return;
                subs = new[] { t }; topo = new[] { MeshTopology.Triangles };
                RecalculateBounds();
            }
        }

        private bool Indices(IList<int> a, int baseVertex, MeshTopology tp, out int[] r)
        {
            r = new int[a == null ? 0 : a.Count];
            for (int i = 0; i < r.Length; i++)
            {
                int x = a[i] + baseVertex;
                if (x < 0 || x >= v.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return false;
                }
                r[i] = x;
            }
            if (tp == MeshTopology.Triangles && r.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return false;
            }
            return true;
        }

        private void SetSub(IList<int> a, int submesh, bool calculateBounds, int baseVertex, MeshTopology tp)
        {
            if (submesh < 0 || submesh >= subs.Length)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            if (!Indices(a, baseVertex, tp, out int[] t)) return;
            var ns = (int[][])subs.Clone(); ns[submesh] = t; subs = ns;
            var nt = (MeshTopology[])topo.Clone(); nt[submesh] = tp; topo = nt;
            if (calculateBounds) RecalculateBounds();
        }

        public void SetTriangles(int[] triangles, int submesh) { SetSub(triangles, submesh, true, 0, MeshTopology.Triangles); }
        public void SetTriangles(List<int> triangles, int submesh) { SetSub(triangles, submesh, true, 0, MeshTopology.Triangles); }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds, int baseVertex = 0) { SetSub(triangles, submesh, calculateBounds, baseVertex, MeshTopology.Triangles); }

        public int[] GetTriangles(int submesh)
        {
            CheckReadable();
            if (submesh < 0 || submesh >= subs.Length) throw new IndexOutOfRangeException("GetTriangles: submesh index out of range.");
            return topo[submesh] == MeshTopology.Triangles ? (int[])subs[submesh].Clone() : new int[0];
        }

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices == null ? null : inVertices.ToArray(); }
        public void SetNormals(List<Vector3> inNormals) { normals = inNormals == null ? null : inNormals.ToArray(); }
        public void SetColors(List<Color> inColors) { colors = inColors == null ? null : inColors.ToArray(); }
        public void SetColors(List<Color32> inColors) { colors32 = inColors == null ? null : inColors.ToArray(); }
        public void SetUVs(int channel, List<Vector2> uvs) { SetUV2(channel, uvs); }

        public void Clear() { Clear(true); }
        /// <summary>
        /// keepVertexLayout is ignored: all attributes, sub-meshes and bounds are reset either way,
        /// whereas Unity keeps the vertex attribute layout when it is true.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            v = new Vector3[0]; n = null; tan = null; col = null; bw = null;
            uvs = new Vector4[8][];
            subs = new[] { new int[0] }; topo = new[] { MeshTopology.Triangles };
            b = new Bounds(Vector3.zero, Vector3.zero);
        }

        /// <summary>
        /// Empty in this stub; in Unity it only hints that the mesh will be updated often, so
        /// leaving it out changes no data.
        /// </summary>
        public void MarkDynamic() { }
        public void RecalculateTangents() { tan = Tangents(); }

        public void RecalculateBounds()
        {
            if (v.Length == 0) { b = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 lo = v[0], hi = v[0];
            for (int i = 1; i < v.Length; i++) { lo = Vector3.Min(lo, v[i]); hi = Vector3.Max(hi, v[i]); }
            b = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        /// <summary>Area-weighted face normals summed per vertex (front faces wind clockwise).</summary>
        public void RecalculateNormals()
        {
            var r = new Vector3[v.Length];
            for (int s = 0; s < subs.Length; s++)
            {
                if (topo[s] != MeshTopology.Triangles) continue;
                int[] t = subs[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = v[t[i]], bb = v[t[i + 1]], c = v[t[i + 2]];
                    Vector3 f = Vector3.Cross(bb - a, c - a);
                    r[t[i]] += f; r[t[i + 1]] += f; r[t[i + 2]] += f;
                }
            }
            for (int i = 0; i < r.Length; i++) r[i] = r[i].normalized;
            n = r.Length == 0 ? null : r;
        }

        private Vector4[] Tangents()
        {
            var uv0 = uvs[0];
            if (uv0 == null || v.Length == 0) return null;
            var nn = n ?? new Vector3[v.Length];
            var t1 = new Vector3[v.Length]; var t2 = new Vector3[v.Length];
            for (int s = 0; s < subs.Length; s++)
            {
                if (topo[s] != MeshTopology.Triangles) continue;
                int[] t = subs[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int i1 = t[i], i2 = t[i + 1], i3 = t[i + 2];
                    Vector3 e1 = v[i2] - v[i1], e2 = v[i3] - v[i1];
                    float s1 = uv0[i2].x - uv0[i1].x, s2 = uv0[i3].x - uv0[i1].x, u1 = uv0[i2].y - uv0[i1].y, u2 = uv0[i3].y - uv0[i1].y;
                    float d = s1 * u2 - s2 * u1; float rr = Math.Abs(d) < 1e-12f ? 0f : 1f / d;
                    Vector3 sd = (e1 * u2 - e2 * u1) * rr, td = (e2 * s1 - e1 * s2) * rr;
                    t1[i1] += sd; t1[i2] += sd; t1[i3] += sd; t2[i1] += td; t2[i2] += td; t2[i3] += td;
                }
            }
            var r = new Vector4[v.Length];
            for (int i = 0; i < r.Length; i++)
            {
                Vector3 tg = (t1[i] - nn[i] * Vector3.Dot(nn[i], t1[i])).normalized;
                float w = Vector3.Dot(Vector3.Cross(nn[i], t1[i]), t2[i]) < 0f ? -1f : 1f;
                r[i] = new Vector4(tg.x, tg.y, tg.z, w);
            }
            return r;
        }
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices) { CombineMeshes(combine, mergeSubMeshes, useMatrices, false); }
        /// <summary>
        /// hasLightmapData is ignored, and only positions, normals, the first UV channel and
        /// colours are combined, whereas Unity also carries tangents and the other UV channels and
        /// applies lightmap scale and offset when hasLightmapData is true.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
        {
            var vs = new List<Vector3>(); var ns = new List<Vector3>(); var us = new List<Vector4>(); var cs = new List<Color>();
            bool anyN = false, anyU = false, anyC = false;
            var parts = new List<int[]>();
            var merged = new List<int>();
            foreach (var ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                m.CheckReadable();
                int baseV = vs.Count;
                Matrix4x4 mt = useMatrices ? ci.transform : Matrix4x4.identity;
                Matrix4x4 nm = mt.inverse.transpose;
                for (int i = 0; i < m.v.Length; i++)
                {
                    vs.Add(mt.MultiplyPoint3x4(m.v[i]));
                    ns.Add(m.n != null ? nm.MultiplyVector(m.n[i]).normalized : Vector3.zero);
                    us.Add(m.uvs[0] != null ? m.uvs[0][i] : Vector4.zero);
                    cs.Add(m.col != null ? m.col[i] : Color.white);
                }
                anyN |= m.n != null; anyU |= m.uvs[0] != null; anyC |= m.col != null;
                int sub = Math.Max(0, Math.Min(ci.subMeshIndex, m.subs.Length - 1));
                int[] src = m.subs[sub];
                var t = new int[src.Length];
                for (int i = 0; i < t.Length; i++) t[i] = src[i] + baseV;
                if (mergeSubMeshes) merged.AddRange(t); else parts.Add(t);
            }
            Clear();
            v = vs.ToArray();
            if (anyN) n = ns.ToArray();
            if (anyU) SetCh(0, us.ToArray());
            if (anyC) col = cs.ToArray();
            if (v.Length > 65535) indexFormat = IndexFormat.UInt32;
            if (mergeSubMeshes) { subs = new[] { merged.ToArray() }; topo = new[] { MeshTopology.Triangles }; }
            else
            {
                subs = parts.Count > 0 ? parts.ToArray() : new[] { new int[0] };
                topo = new MeshTopology[subs.Length];
            }
            RecalculateBounds();
        }
    }
}
