using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CinematicOverhaul
{
    // The gore geometry around a cut: rims fitted to the real cross-section of the limb
    // and the body, flesh caps built on them, splintered bones (GameBones), dangling flesh
    // strips (Dangle), blood soaked into the skin around the cut, open fractures, and
    // loose meat chunks and bone shards.
    internal static class GoreFX
    {
        // Angular bins of a rim: one skin radius per bin.
        const int Bins = 16;

        // A wound's cross-section: centre c, outward axis a with the in-plane basis u, v, the
        // skin radius per angle, their mean, and the height of the cap along a (from c).
        public class Rim
        {
            public Vector3 c, a, u, v;
            public float meanR, Top;
            public readonly float[] radii = new float[Bins];

            // The middle of the cap.
            public Vector3 Face { get { return c + a * Top; } }

            public Vector3 Dir(float ang) { return u * Mathf.Cos(ang) + v * Mathf.Sin(ang); }

            // Skin radius at an angle, interpolated between the bins.
            public float Radius(float ang)
            {
                float f = Mathf.Repeat(ang / (Mathf.PI * 2f), 1f) * Bins;
                int i = Mathf.FloorToInt(f) % Bins;
                return Mathf.Lerp(radii[i], radii[(i + 1) % Bins], f - Mathf.Floor(f));
            }

            // The point at an angle, a fraction of the skin radius out and h along the axis.
            public Vector3 SkinPoint(float ang, float frac, float h)
            {
                return c + Dir(ang) * (Radius(ang) * frac) + a * h;
            }
        }

        static Rim Basis(Vector3 c, Vector3 axis)
        {
            Vector3 a = axis.sqrMagnitude > 1e-8f ? axis.normalized : Vector3.up;
            Vector3 u = Vector3.Cross(a, Mathf.Abs(a.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            return new Rim { c = c, a = a, u = u, v = Vector3.Cross(a, u) };
        }

        // Fits a rim to surface points around a cut at c. The cap height is the 90th percentile
        // of the points' heights near the axis, so it sits on the mesh's cut end; the centre
        // moves to the middle of the slab of points below it, and each bin takes the widest
        // point of the slab (the skin), ignoring anything past maxR. A limb (gib) is measured
        // over a deeper slab than the body, whose shoulder or hip widens quickly.
        public static Rim FitRim(List<Vector3> pts, Vector3 c, Vector3 axis, float r, float maxR, bool gib)
        {
            Rim rim = Basis(c, axis);
            r = Mathf.Max(r, 1e-3f);
            maxR = Mathf.Max(maxR, r);
            for (int i = 0; i < Bins; i++) rim.radii[i] = r;
            rim.meanR = r;
            if (pts == null || pts.Count < 8) return rim;

            Vector3 a = rim.a;
            var hs = new List<float>();
            for (int i = 0; i < pts.Count; i++)
            {
                Vector3 d = pts[i] - c;
                float h = Vector3.Dot(d, a);
                if (h > -maxR * 2f && h < maxR && (d - a * h).sqrMagnitude <= maxR * maxR) hs.Add(h);
            }
            if (hs.Count < 8) return rim;
            hs.Sort();
            float top = Mathf.Clamp(hs[Mathf.Min(hs.Count - 1, (int)(hs.Count * 0.9f))], -r, r * 0.5f);
            rim.Top = top;
            float depth = gib ? r * 1.5f : r * 0.8f;

            Vector3 sum = Vector3.zero;
            int n = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                Vector3 d = pts[i] - c;
                float h = Vector3.Dot(d, a);
                if (h < top - depth || h > top + r * 0.1f) continue;
                Vector3 radial = d - a * h;
                if (radial.sqrMagnitude > maxR * maxR) continue;
                sum += radial;
                n++;
            }
            if (n < 6) return rim;
            Vector3 shift = Vector3.ClampMagnitude(sum / n, r * 0.5f);
            rim.c = c + shift;

            var best = new float[Bins];
            for (int b = 0; b < Bins; b++) best[b] = -1f;
            for (int i = 0; i < pts.Count; i++)
            {
                Vector3 d = pts[i] - rim.c;
                float h = Vector3.Dot(d, a);
                if (h < top - depth || h > top + r * 0.1f) continue;
                Vector3 radial = d - a * h;
                float rr = radial.magnitude;
                if (rr > maxR || rr < 1e-5f) continue;
                float ang = Mathf.Atan2(Vector3.Dot(radial, rim.v), Vector3.Dot(radial, rim.u));
                int bin = Mathf.FloorToInt(Mathf.Repeat(ang / (Mathf.PI * 2f), 1f) * Bins) % Bins;
                if (rr > best[bin]) best[bin] = rr;
            }
            // Empty bins borrow from the nearest filled bins on either side.
            float total = 0f;
            for (int b = 0; b < Bins; b++)
            {
                float val = best[b];
                if (val < 0f)
                {
                    float acc = 0f;
                    int got = 0;
                    for (int k = 1; k < Bins / 2 && got == 0; k++)
                    {
                        float lo = best[(b - k + Bins) % Bins], hi = best[(b + k) % Bins];
                        if (lo >= 0f) { acc += lo; got++; }
                        if (hi >= 0f) { acc += hi; got++; }
                    }
                    val = got > 0 ? acc / got : r;
                }
                rim.radii[b] = Mathf.Max(val, r * 0.35f);
                total += rim.radii[b];
            }
            rim.meanR = total / Bins;
            return rim;
        }

        static bool InSet(Transform b, HashSet<Transform> set, Transform root)
        {
            if (set == null) return false;
            for (Transform t = b; t != null && t != root; t = t.parent)
                if (set.Contains(t)) return true;
            return false;
        }

        // Our own added objects (caps, stains, wound layers) are all named "CO_...".
        static bool Ours(Transform t, Transform root)
        {
            for (; t != null && t != root; t = t.parent)
                if (t.name.StartsWith("CO_")) return true;
            return false;
        }

        // World-space vertices of the gib's copied meshes, at most about 3000 per mesh.
        public static List<Vector3> GibPoints(Transform gib)
        {
            var pts = new List<Vector3>();
            foreach (MeshFilter mf in gib.GetComponentsInChildren<MeshFilter>())
            {
                if (mf.transform != gib && Ours(mf.transform, gib)) continue;
                Mesh m = mf.sharedMesh;
                if (m == null || !m.isReadable) continue;
                Vector3[] vs = m.vertices;
                Matrix4x4 w = mf.transform.localToWorldMatrix;
                int step = Mathf.Max(1, vs.Length / 3000);
                for (int i = 0; i < vs.Length; i += step) pts.Add(w.MultiplyPoint3x4(vs[i]));
            }
            return pts;
        }

        // World-space skin points of the body within range of the cut, in the current pose.
        // Vertices driven mainly by the severed set (collapsed by now) and the unit's weapons
        // are left out.
        public static List<Vector3> BodyPoints(Transform root, HashSet<Transform> set, Vector3 point, float range)
        {
            var pts = new List<Vector3>();
            float r2 = range * range;
            foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (!smr.enabled || Ours(smr.transform, root)) continue;
                Vector3[] world;
                bool[] gone;
                if (!SkinNow(smr, root, set, out world, out gone)) continue;
                for (int i = 0; i < world.Length; i++)
                    if (!gone[i] && (world[i] - point).sqrMagnitude <= r2) pts.Add(world[i]);
            }
            foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(false))
            {
                if (!mr.enabled || Ours(mr.transform, root) || InSet(mr.transform, set, root)) continue;
                if (mr.GetComponentInParent<Weapon>() != null) continue;
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                Vector3[] vs = mf.sharedMesh.vertices;
                Matrix4x4 w = mf.transform.localToWorldMatrix;
                for (int i = 0; i < vs.Length; i++)
                {
                    Vector3 p = w.MultiplyPoint3x4(vs[i]);
                    if ((p - point).sqrMagnitude <= r2) pts.Add(p);
                }
            }
            return pts;
        }

        // Skins every vertex of a renderer's mesh to world space with the bones' current
        // matrices; gone marks vertices whose strongest bone belongs to the set.
        static bool SkinNow(SkinnedMeshRenderer smr, Transform root, HashSet<Transform> set, out Vector3[] world, out bool[] gone)
        {
            world = null;
            gone = null;
            Mesh m = smr.sharedMesh;
            if (m == null || !m.isReadable) return false;
            Vector3[] vs = m.vertices;
            world = new Vector3[vs.Length];
            gone = new bool[vs.Length];
            Transform[] bones = smr.bones;
            Matrix4x4[] bind = m.bindposes;
            BoneWeight[] bw = m.boneWeights;
            if (bones == null || bones.Length == 0 || bind == null || bw == null || bw.Length != vs.Length)
            {
                // Not skinned: the renderer's own transform places it.
                Matrix4x4 l2w = smr.transform.localToWorldMatrix;
                bool all = InSet(smr.transform, set, root);
                for (int i = 0; i < vs.Length; i++) { world[i] = l2w.MultiplyPoint3x4(vs[i]); gone[i] = all; }
                return true;
            }
            var mats = new Matrix4x4[bones.Length];
            var boneGone = new bool[bones.Length];
            for (int b = 0; b < bones.Length; b++)
            {
                bool ok = bones[b] != null && b < bind.Length;
                mats[b] = ok ? bones[b].localToWorldMatrix * bind[b] : Matrix4x4.zero;
                boneGone[b] = !ok || InSet(bones[b], set, root);
            }
            for (int i = 0; i < vs.Length; i++)
            {
                BoneWeight w = bw[i];
                Vector3 p = Vector3.zero;
                p += One(mats, w.boneIndex0, w.weight0, vs[i]);
                p += One(mats, w.boneIndex1, w.weight1, vs[i]);
                p += One(mats, w.boneIndex2, w.weight2, vs[i]);
                p += One(mats, w.boneIndex3, w.weight3, vs[i]);
                world[i] = p;
                int main = w.boneIndex0;
                gone[i] = main < 0 || main >= boneGone.Length || boneGone[main];
            }
            return true;
        }

        static Vector3 One(Matrix4x4[] m, int i, float w, Vector3 v)
        {
            if (w <= 0f || i < 0 || i >= m.Length) return Vector3.zero;
            return m[i].MultiplyPoint3x4(v) * w;
        }

        // ---- soaking ---------------------------------------------------------------------

        static Material soakMat;
        static bool soakFailed;
        static int soakSerial;

        // A vertex-coloured, alpha-blended material for the blood soaked into skin and
        // clothes; null when no such shader exists.
        public static Material SoakMaterial
        {
            get
            {
                if (soakMat == null && !soakFailed)
                {
                    string[] names = { "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "Particles/Alpha Blended", "UI/Default" };
                    Shader sh = null;
                    for (int i = 0; i < names.Length && sh == null; i++)
                    {
                        Shader s = Shader.Find(names[i]);
                        if (s != null && s.isSupported) sh = s;
                    }
                    if (sh == null)
                    {
                        soakFailed = true;
                        Plugin.Log.LogWarning("Gore: no blended shader found; wounds won't soak.");
                        return null;
                    }
                    soakMat = new Material(sh) { name = "CO_Soak", renderQueue = 3000 };
                    if (soakMat.HasProperty("_TintColor")) soakMat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                    else if (soakMat.HasProperty("_Color")) soakMat.color = Color.white;
                }
                return soakMat;
            }
        }

        // The overlay for one mesh: every triangle touching the soaked area, lifted along the
        // normals, its vertex alpha falling from the cut outward with a patchy spread.
        static Mesh SoakMesh(Mesh src, Vector3[] world, bool[] gone, Vector3 point, float radius, float lift, bool skinned)
        {
            Vector3[] vs = src.vertices;
            if (world == null || world.Length != vs.Length || radius <= 0f) return null;
            int seed = ++soakSerial * 7919;
            var alpha = new float[vs.Length];
            bool any = false;
            for (int i = 0; i < vs.Length; i++)
            {
                if (gone != null && gone[i]) continue;
                float d = (world[i] - point).magnitude;
                if (d >= radius) continue;
                float patch = ((uint)((i + seed) * 2654435761u) >> 16) / 65535f;
                alpha[i] = Mathf.Clamp01((1f - d / radius) * 1.6f) * Mathf.Lerp(0.55f, 1f, patch);
                any = true;
            }
            if (!any) return null;

            Vector3[] ns = src.normals;
            Vector2[] uv = src.uv;
            BoneWeight[] bw = skinned ? src.boneWeights : null;
            bool hasN = ns != null && ns.Length == vs.Length, hasUV = uv != null && uv.Length == vs.Length;
            var map = new int[vs.Length];
            for (int i = 0; i < map.Length; i++) map[i] = -1;
            var pv = new List<Vector3>();
            var pn = new List<Vector3>();
            var pu = new List<Vector2>();
            var pc = new List<Color>();
            var pw = new List<BoneWeight>();
            var ti = new List<int>();
            Color tone = BloodPalette.Mix(0.35f) * 0.86f;
            for (int s = 0; s < src.subMeshCount; s++)
            {
                int[] tris = src.GetTriangles(s);
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    if (alpha[tris[t]] + alpha[tris[t + 1]] + alpha[tris[t + 2]] <= 0f) continue;
                    for (int k = 0; k < 3; k++)
                    {
                        int idx = tris[t + k];
                        if (map[idx] < 0)
                        {
                            map[idx] = pv.Count;
                            pv.Add(hasN ? vs[idx] + ns[idx] * lift : vs[idx]);
                            pn.Add(hasN ? ns[idx] : Vector3.up);
                            pu.Add(hasUV ? uv[idx] : Vector2.zero);
                            Color col = tone;
                            col.a = alpha[idx];
                            pc.Add(col);
                            if (bw != null) pw.Add(bw[idx]);
                        }
                        ti.Add(map[idx]);
                    }
                }
            }
            if (ti.Count == 0) return null;
            var m = new Mesh { name = "CO_Soak" };
            if (pv.Count > 65000) m.indexFormat = IndexFormat.UInt32;
            m.SetVertices(pv);
            m.SetNormals(pn);
            m.SetUVs(0, pu);
            m.SetColors(pc);
            if (bw != null)
            {
                m.boneWeights = pw.ToArray();
                m.bindposes = src.bindposes;
            }
            m.SetTriangles(ti, 0);
            m.RecalculateBounds();
            return m;
        }

        // Soaks the plain meshes under t (a gib's copied parts) around a point given in t's
        // local space.
        public static void SoakStatic(Transform t, Vector3 localPoint, float radius)
        {
            Material mat = SoakMaterial;
            if (mat == null || t == null) return;
            Vector3 point = t.TransformPoint(localPoint);
            foreach (MeshFilter mf in t.GetComponentsInChildren<MeshFilter>())
            {
                if (Ours(mf.transform, t)) continue;
                Mesh src = mf.sharedMesh;
                if (src == null || !src.isReadable) continue;
                Vector3[] vs = src.vertices;
                var world = new Vector3[vs.Length];
                Matrix4x4 l2w = mf.transform.localToWorldMatrix;
                for (int i = 0; i < vs.Length; i++) world[i] = l2w.MultiplyPoint3x4(vs[i]);
                float sc = Mathf.Max(1e-4f, Mathf.Abs(mf.transform.lossyScale.x));
                // 4 mm off the surface, in the mesh's own units.
                Mesh m = SoakMesh(src, world, null, point, radius, 0.004f / sc, false);
                if (m == null) continue;
                var go = new GameObject("CO_Soak");
                go.transform.SetParent(mf.transform, false);
                go.layer = mf.gameObject.layer;
                go.AddComponent<MeshFilter>().sharedMesh = m;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }
        }

        // Soaks the unit's skinned meshes around a world point with overlays that share the
        // body's bones, so the stain moves with the skin. The severed set is left out.
        public static void SoakSkinned(Transform root, HashSet<Transform> set, Vector3 point, float radius)
        {
            Material mat = SoakMaterial;
            if (mat == null || root == null) return;
            foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (!smr.enabled || Ours(smr.transform, root)) continue;
                Vector3[] world;
                bool[] gone;
                if (!SkinNow(smr, root, set, out world, out gone)) continue;
                Mesh src = smr.sharedMesh;
                bool skinned = src.boneWeights != null && src.boneWeights.Length == world.Length && smr.bones != null && smr.bones.Length > 0;
                Mesh m = SoakMesh(src, world, gone, point, radius, 0.004f, skinned);
                if (m == null) continue;
                var go = new GameObject("CO_Soak");
                go.transform.SetParent(smr.transform.parent, false);
                go.transform.localPosition = smr.transform.localPosition;
                go.transform.localRotation = smr.transform.localRotation;
                go.transform.localScale = smr.transform.localScale;
                go.layer = smr.gameObject.layer;
                var s = go.AddComponent<SkinnedMeshRenderer>();
                if (skinned)
                {
                    s.bones = smr.bones;
                    s.rootBone = smr.rootBone;
                }
                s.localBounds = smr.localBounds;
                s.updateWhenOffscreen = smr.updateWhenOffscreen;
                s.quality = smr.quality;
                s.sharedMaterial = mat;
                s.shadowCastingMode = ShadowCastingMode.Off;
                s.receiveShadows = false;
                s.sharedMesh = m;
            }
        }

        // ---- caps, bones and strips -------------------------------------------------------

        static Material boneMat;

        // Bone: the flesh material's shader with an ivory, grained texture and a red marrow end.
        static Material BoneMat
        {
            get
            {
                if (boneMat == null)
                {
                    Material flesh = Gore.Flesh;
                    if (flesh == null) return null;
                    boneMat = new Material(flesh) { name = "GoreBone", mainTexture = Tex.Bone(5) };
                    if (boneMat.HasProperty("_Color")) boneMat.color = Color.white;
                    if (boneMat.HasProperty("_Glossiness")) boneMat.SetFloat("_Glossiness", 0.3f);
                }
                return boneMat;
            }
        }

        static float Rnd(System.Random r, float lo, float hi) { return lo + (float)r.NextDouble() * (hi - lo); }

        // Adds a triangle facing the side the hint points to.
        static void Tri(List<int> t, List<Vector3> v, int a, int b, int c, Vector3 hint)
        {
            if (Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), hint) < 0f) { int x = b; b = c; c = x; }
            t.Add(a); t.Add(b); t.Add(c);
        }

        // Parents an object at a world pose with a world size, correcting for the parent's
        // (roughly uniform) scale.
        static void Place(Transform t, Transform parent, Vector3 pos, Quaternion rot, Vector3 worldScale)
        {
            t.SetParent(parent, false);
            t.position = pos;
            t.rotation = rot;
            Vector3 ps = parent.lossyScale;
            float s = Mathf.Max(1e-4f, (Mathf.Abs(ps.x) + Mathf.Abs(ps.y) + Mathf.Abs(ps.z)) / 3f);
            t.localScale = worldScale / s;
            t.gameObject.layer = parent.gameObject.layer;
        }

        static MeshRenderer Show(GameObject go, Mesh mesh, Material mat)
        {
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            return mr;
        }

        // The flesh cap over a rim: a centre and three rings following the fitted skin radii,
        // domed when closed, sunk into a hollow when open, then a lip rolling over the skin
        // edge and a torn skirt below it. Built in the parent's local space.
        static void BuildCap(Transform parent, Rim rim, bool closed, System.Random rng)
        {
            Material mat = Gore.Flesh;
            if (mat == null) return;
            float R = rim.meanR;
            float dome = closed ? R * 0.16f : -R * 0.3f;
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            float[] fr = { 0.34f, 0.67f, 0.97f, 1.05f, 1.02f };
            v.Add(rim.c + rim.a * (rim.Top + dome));
            for (int k = 0; k < fr.Length; k++)
                for (int b = 0; b < Bins; b++)
                {
                    float ang = b * Mathf.PI * 2f / Bins;
                    float f = fr[k];
                    float h = k < 3 ? rim.Top + dome * (1f - f * f) + Rnd(rng, -0.04f, 0.04f) * R
                            : k == 3 ? rim.Top - R * 0.08f
                            : rim.Top - R * Rnd(rng, 0.2f, 0.5f);
                    v.Add(rim.SkinPoint(ang, f, h));
                }
            // World-sized planar UVs: the flesh texture tiles about every 25 cm.
            for (int i = 0; i < v.Count; i++)
            {
                Vector3 d = v[i] - rim.c;
                uv.Add(new Vector2(Vector3.Dot(d, rim.u) * 4f + 0.5f, Vector3.Dot(d, rim.v) * 4f + 0.5f + (i > 3 * Bins ? Vector3.Dot(d, rim.a) * 4f : 0f)));
            }
            for (int b = 0; b < Bins; b++)
            {
                int nb = (b + 1) % Bins;
                Tri(t, v, 0, 1 + b, 1 + nb, rim.a);
                for (int k = 0; k + 1 < fr.Length; k++)
                {
                    int i0 = 1 + k * Bins + b, i1 = 1 + k * Bins + nb, j0 = i0 + Bins, j1 = i1 + Bins;
                    float ang = (b + 0.5f) * Mathf.PI * 2f / Bins;
                    Vector3 hint = k < 2 ? rim.a : k == 2 ? (rim.a + rim.Dir(ang) * 0.5f) : rim.Dir(ang);
                    Tri(t, v, i0, j0, j1, hint);
                    Tri(t, v, i0, j1, i1, hint);
                }
            }
            for (int i = 0; i < v.Count; i++) v[i] = parent.InverseTransformPoint(v[i]);
            var mesh = MakeMesh("CO_StumpCap", v, uv, t);
            var go = new GameObject("CO_StumpCap");
            go.transform.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            Show(go, mesh, mat);
        }

        // A broken bone (the game's own when readable, else sculpted) from basePos along dir;
        // its mesh runs z 0..1 over the length with x, y in shaft radii.
        static void AddBone(Transform parent, Vector3 basePos, Vector3 dir, float len, float rad, System.Random rng)
        {
            Material mat = BoneMat;
            if (mat == null) return;
            Mesh mesh = GameBones.Get(rng);
            if (mesh == null) return;
            var go = new GameObject("CO_Bone");
            Show(go, mesh, mat);
            Vector3 side = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.9f ? Vector3.up : Vector3.right);
            Quaternion rot = Quaternion.LookRotation(dir, side) * Quaternion.AngleAxis(Rnd(rng, 0f, 360f), Vector3.forward);
            Place(go.transform, parent, basePos, rot, new Vector3(rad, rad, len));
        }

        // A mesh from built vertices, uvs and one triangle list, with normals and bounds.
        static Mesh MakeMesh(string name, List<Vector3> v, List<Vector2> uv, List<int> t)
        {
            var m = new Mesh { name = name };
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        // A tapered flesh flap along +z, with separate front and back faces.
        static Mesh StripMesh(float len, float w, System.Random rng)
        {
            const int segs = 5;
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            float curl = Rnd(rng, -0.3f, 0.3f) * w;
            for (int side = 0; side < 2; side++)
            {
                float th = side == 0 ? 0f : -w * 0.06f;
                for (int i = 0; i <= segs; i++)
                {
                    float f = i / (float)segs;
                    float half = w * 0.5f * Mathf.Lerp(1f, 0.3f, f) * Rnd(rng, 0.85f, 1.1f);
                    float x = Mathf.Sin(f * 3f) * curl;
                    float y = th - f * f * len * 0.12f;
                    v.Add(new Vector3(x - half, y, f * len));
                    v.Add(new Vector3(x + half, y, f * len));
                    uv.Add(new Vector2(0.3f, f * 0.8f));
                    uv.Add(new Vector2(0.7f, f * 0.8f));
                }
            }
            int back = (segs + 1) * 2;
            for (int i = 0; i < segs; i++)
            {
                int a = i * 2;
                Tri(t, v, a, a + 2, a + 3, Vector3.up);
                Tri(t, v, a, a + 3, a + 1, Vector3.up);
                Tri(t, v, back + a, back + a + 2, back + a + 3, Vector3.down);
                Tri(t, v, back + a, back + a + 3, back + a + 1, Vector3.down);
            }
            return MakeMesh("CO_FleshStrip", v, uv, t);
        }

        // Flaps of flesh hanging off the rim, swinging with the body (Dangle).
        static void AddStrips(Transform parent, Rim rim, int count, float brut, System.Random rng)
        {
            Material mat = Gore.Flesh;
            if (mat == null) return;
            for (int i = 0; i < count; i++)
            {
                float ang = Rnd(rng, 0f, Mathf.PI * 2f);
                Vector3 p = rim.SkinPoint(ang, 0.92f, rim.Top - rim.meanR * 0.05f);
                Vector3 outDir = (rim.Dir(ang) * 0.6f + rim.a * 0.8f).normalized;
                float len = rim.meanR * Mathf.Lerp(0.6f, 1.6f, brut / 3f) * Rnd(rng, 0.7f, 1.2f);
                var go = new GameObject("CO_FleshStrip");
                Show(go, StripMesh(len, rim.meanR * Rnd(rng, 0.25f, 0.4f), rng), mat);
                Place(go.transform, parent, p, Quaternion.LookRotation(outDir, rim.Dir(ang)), Vector3.one * Cfg57.Bits);
                go.AddComponent<Dangle>();
            }
        }

        // A stump on a fitted rim: the flesh cap, a splintered bone when BoneStumps is on and
        // the cap closes a limb, and flesh strips when DanglingFlesh is on. Without a rim it
        // falls back to a round stump of radius r.
        public static void BuildStumpFitted(Transform parent, Rim rim, Vector3 point, Vector3 dir, float r, bool closes, int seed)
        {
            if (parent == null) return;
            if (rim == null) { BuildStump(parent, point, dir, r, closes, seed); return; }
            var rng = new System.Random(seed);
            float brut = Mathf.Clamp(Cfg.Brutality.Value, 0f, 3f);
            BuildCap(parent, rim, closes, rng);
            if (closes && Cfg.BoneStumps.Value)
            {
                float len = rim.meanR * Mathf.Lerp(1.3f, 2.4f, brut / 3f) * Rnd(rng, 0.85f, 1.15f) * Cfg57.Bone;
                Vector3 off = (rim.u * Rnd(rng, -1f, 1f) + rim.v * Rnd(rng, -1f, 1f)) * rim.meanR * 0.12f;
                Vector3 bdir = (rim.a + rim.u * Rnd(rng, -0.15f, 0.15f) + rim.v * Rnd(rng, -0.15f, 0.15f)).normalized;
                AddBone(parent, rim.c + off + rim.a * (rim.Top - len * 0.55f), bdir, len, rim.meanR * 0.24f * Cfg57.Bone, rng);
            }
            if (Cfg.DanglingFlesh.Value)
            {
                int n = Mathf.Clamp(Mathf.RoundToInt(Rnd(rng, 0.3f, 1.3f) * Mathf.Lerp(0.8f, 2.5f, brut / 3f)), 0, 3);
                AddStrips(parent, rim, n, brut, rng);
            }
        }

        // A round stump of radius r at point facing dir, its rim a little irregular.
        public static void BuildStump(Transform parent, Vector3 point, Vector3 dir, float r, bool closes, int seed)
        {
            if (parent == null) return;
            Rim rim = Basis(point, dir);
            var rng = new System.Random(seed ^ 0x5bd1);
            float total = 0f;
            for (int b = 0; b < Bins; b++) { rim.radii[b] = r * Rnd(rng, 0.9f, 1.08f); total += rim.radii[b]; }
            rim.meanR = total / Bins;
            BuildStumpFitted(parent, rim, point, dir, r, closes, seed);
        }

        // A compound fracture: the broken bone's end pushed out through the skin at point
        // along side (leaning along the limb), ringed by a small mound of torn flesh.
        public static void BuildOpenFracture(Transform parent, Vector3 point, Vector3 side, Vector3 along, float scale, int seed)
        {
            if (parent == null) return;
            var rng = new System.Random(seed);
            scale = Mathf.Max(0.1f, scale);
            Vector3 outDir = side.sqrMagnitude > 1e-8f ? side.normalized : Vector3.up;
            Vector3 axis = along.sqrMagnitude > 1e-8f ? along.normalized : Vector3.forward;
            Vector3 dir = (outDir * 0.75f + axis * (rng.Next(2) == 0 ? -0.45f : 0.45f)).normalized;
            float len = 0.16f * scale * Rnd(rng, 0.8f, 1.2f) * Cfg57.Bone;
            AddBone(parent, point - dir * len * 0.55f, dir, len, 0.018f * scale * Cfg57.Bone, rng);
            Rim rim = Basis(point + outDir * 0.003f * scale, outDir);
            float total = 0f;
            for (int b = 0; b < Bins; b++) { rim.radii[b] = 0.035f * scale * Rnd(rng, 0.75f, 1.2f) * Cfg57.Bits; total += rim.radii[b]; }
            rim.meanR = total / Bins;
            BuildCap(parent, rim, true, rng);
            if (Cfg.DanglingFlesh.Value && rng.NextDouble() < 0.5)
                AddStrips(parent, rim, 1, Mathf.Clamp(Cfg.Brutality.Value, 0f, 3f), rng);
        }

        // ---- chunks ---------------------------------------------------------------------------

        static readonly List<Gib> chunks = new List<Gib>();
        static Mesh[] meat, shards;

        // A lumpy ball of radius about 0.5, or a long splinter when shard.
        static Mesh Lump(int seed, bool shard)
        {
            var rng = new System.Random(seed);
            const int rings = 5, segs = 8;
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            Vector3 stretch = shard ? new Vector3(0.35f, 0.3f, 1.2f) : Vector3.one;
            v.Add(Vector3.Scale(new Vector3(0f, 0.5f * Rnd(rng, 0.7f, 1.1f), 0f), stretch));
            uv.Add(new Vector2(0.5f, 1f));
            for (int i = 1; i < rings; i++)
            {
                float lat = Mathf.PI * i / rings;
                for (int j = 0; j < segs; j++)
                {
                    float lon = Mathf.PI * 2f * j / segs;
                    Vector3 d = new Vector3(Mathf.Sin(lat) * Mathf.Cos(lon), Mathf.Cos(lat), Mathf.Sin(lat) * Mathf.Sin(lon));
                    v.Add(Vector3.Scale(d * 0.5f * Rnd(rng, 0.7f, 1.15f), stretch));
                    uv.Add(new Vector2(j / (float)segs, 1f - i / (float)rings));
                }
            }
            int bottom = v.Count;
            v.Add(Vector3.Scale(new Vector3(0f, -0.5f * Rnd(rng, 0.7f, 1.1f), 0f), stretch));
            uv.Add(new Vector2(0.5f, 0f));
            for (int j = 0; j < segs; j++)
            {
                int nj = (j + 1) % segs;
                Tri(t, v, 0, 1 + j, 1 + nj, (v[1 + j] + v[1 + nj]) * 0.5f);
                for (int i = 0; i < rings - 2; i++)
                {
                    int a = 1 + i * segs + j, b = 1 + i * segs + nj, c = a + segs, d = b + segs;
                    Vector3 hint = v[a] + v[b] + v[c] + v[d];
                    Tri(t, v, a, c, d, hint);
                    Tri(t, v, a, d, b, hint);
                }
                int la = 1 + (rings - 2) * segs + j, lb = 1 + (rings - 2) * segs + nj;
                Tri(t, v, bottom, la, lb, (v[la] + v[lb]) * 0.5f);
            }
            return MakeMesh(shard ? "CO_Shard" : "CO_Chunk", v, uv, t);
        }

        // Flings n meat chunks (and, with BoneStumps on, some bone shards) from p around dir.
        // Each is a small Gib that bleeds briefly and splats where it lands; past MaxChunks the
        // oldest are removed.
        public static void Chunks(Vector3 p, Vector3 dir, int n, float size, float speed)
        {
            if (!Cfg.GoreChunks.Value || n <= 0) return;
            Material flesh = Gore.Flesh;
            if (flesh == null) return;
            if (meat == null)
            {
                meat = new Mesh[4];
                for (int i = 0; i < meat.Length; i++) meat[i] = Lump(301 + i * 17, false);
                shards = new Mesh[2];
                for (int i = 0; i < shards.Length; i++) shards[i] = Lump(907 + i * 23, true);
            }
            Vector3 d0 = dir.sqrMagnitude > 1e-8f ? dir.normalized : Vector3.up;
            n = Mathf.Min(n, 24);
            int cap = Mathf.Max(0, Cfg.MaxChunks.Value);
            for (int i = 0; i < n; i++)
            {
                bool shard = Cfg.BoneStumps.Value && UnityEngine.Random.value < 0.3f && BoneMat != null;
                Mesh mesh = shard ? shards[UnityEngine.Random.Range(0, shards.Length)] : meat[UnityEngine.Random.Range(0, meat.Length)];
                var go = new GameObject(shard ? "CO_BoneShard" : "CO_Chunk");
                go.layer = 9;
                go.transform.SetPositionAndRotation(p + UnityEngine.Random.insideUnitSphere * size * 0.5f, UnityEngine.Random.rotation);
                float s = size * UnityEngine.Random.Range(0.5f, 1.1f) * (shard ? Cfg57.Bone : Cfg57.Bits);
                go.transform.localScale = Vector3.one * s;
                var mr = Show(go, mesh, shard ? BoneMat : flesh);
                mr.shadowCastingMode = ShadowCastingMode.On;
                var box = go.AddComponent<BoxCollider>();
                box.center = mesh.bounds.center;
                box.size = mesh.bounds.size * 0.85f;
                var rb = go.AddComponent<Rigidbody>();
                rb.mass = Mathf.Clamp(s * s * s * 900f, 0.05f, 2f);
                rb.drag = 0.1f;
                rb.angularDrag = 0.3f;
                rb.interpolation = RigidbodyInterpolation.Interpolate;
                rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                Vector3 fly = (d0 + UnityEngine.Random.insideUnitSphere * 0.7f).normalized;
                rb.velocity = fly * speed * UnityEngine.Random.Range(0.5f, 1.1f) + Vector3.up * speed * 0.2f;
                rb.angularVelocity = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(5f, 18f);
                Gib g = go.AddComponent<Gib>();
                g.rb = rb;
                g.chunk = true;
                g.cutOut = UnityEngine.Random.onUnitSphere;
                g.width = Mathf.Clamp(s * 0.8f, 0.03f, 0.15f);
                g.bleedScale = 0.35f;
                g.bleedUntil = shard ? 0f : Time.time + UnityEngine.Random.Range(0.3f, 1.2f);
                chunks.Add(g);
                while (chunks.Count > cap)
                {
                    Gib oldest = chunks[0];
                    chunks.RemoveAt(0);
                    if (oldest != null) UnityEngine.Object.Destroy(oldest.gameObject);
                }
            }
        }

        public static void ClearChunks()
        {
            Gib[] all = chunks.ToArray();
            chunks.Clear();
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null) UnityEngine.Object.Destroy(all[i].gameObject);
        }

        internal static void Unregister(Gib g) { chunks.Remove(g); }
    }
}
