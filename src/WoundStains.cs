/*
 * Add puts a WoundStains component on the unit the first time it is called and reuses it after
 * that. Stain then poses every nearby readable skinned mesh on the CPU and raises a per-vertex
 * alpha array held in one Layer per source renderer. Stain only marks the component dirty.
 * LateUpdate does the rebuild later: at most every 0.2 s, and not while the first source renderer
 * is off screen. Rebuild copies only the triangles with noticeable alpha into a new skinned mesh
 * that shares the source's bones and bindposes, so the overlay animates with the body. Shade tints
 * the overlays separately from the light near the unit.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CinematicOverhaul
{
    /// <summary>
    /// Bodies soak up their own blood: whatever lands on a unit darkens the skin of the
    /// limb it hit. Every stained skinned renderer gets one overlay mesh that uses the
    /// same bones as the body, its vertex alpha raised per new spot, and is rebuilt
    /// a few times per second.
    /// </summary>
    public class WoundStains : MonoBehaviour
    {
        /// <summary>
        /// One entry per source renderer, looked up by a linear search in Stain. The alpha arrays
        /// persist, so spots accumulate.
        /// </summary>
        private readonly List<Layer> layers = new List<Layer>();

        /// <summary>
        /// Set by Add from UnitRoot. Stain falls back to transform.root when it is null, and Shade
        /// skips while it is null.
        /// </summary>
        private Transform root;
        /// <summary>
        /// Set when any vertex alpha rose. LateUpdate clears it only when it actually rebuilds.
        /// </summary>
        private bool dirty;
        private float nextBuild;
        /// <summary>
        /// Counts every Stain call, even ones that touch no mesh. Calls one to 41 pass, and later
        /// ones are dropped.
        /// </summary>
        private int stainCount;
        private float nextShade;
        /// <summary>
        /// Created lazily and reused for every overlay.
        /// </summary>
        private MaterialPropertyBlock shadeMpb;

        /// <summary>A spot on a unit's skin, in world space. Vertices within the splash
        /// radius get proportionally more alpha.</summary>
        public static void Add(OverhaulUnit u, Vector3 world, float radius, float strength)
        {
            // When stains are disabled or the soak material is missing, nothing happens and no
            // component is added.
            if (u == null || u.data == null || !Cfg.WoundStains.Value || GoreFX.SoakMaterial == null) return;
            WoundStains s = u.GetComponent<WoundStains>();
            // The component is created on the first stain and reused afterwards. root is assigned
            // only here.
            if (s == null)
            {
                s = u.gameObject.AddComponent<WoundStains>();
                s.root = u.UnitRoot;
            }
            s.Stain(world, radius, strength);
        }

        /// <summary>
        /// alpha has one entry per source vertex. Rebuild creates overlay and mesh on demand.
        /// </summary>
        private class Layer
        {
            public SkinnedMeshRenderer src;
            public float[] alpha;
            public SkinnedMeshRenderer overlay;
            public Mesh mesh;
        }

        private void Stain(Vector3 world, float radius, float strength)
        {
            if (stainCount > 40) return; // per unit, bounds the rebuild work
            stainCount++;
            if (root == null) root = transform.root;
            // Only active children are searched, and the search is repeated on every call.
            SkinnedMeshRenderer[] all = root.GetComponentsInChildren<SkinnedMeshRenderer>(false);
            // Flooring the radius at 2 cm keeps d / r and the trail terms away from division by
            // zero.
            float r = Mathf.Max(0.02f, radius);
            for (int a = 0; a < all.Length; a++)
            {
                SkinnedMeshRenderer smr = all[a];
                // Skips the overlays that Rebuild itself creates, whose objects are named
                // "CO_Stain".
                if (!smr.enabled || smr.sharedMesh == null || smr.name.StartsWith("CO_")) continue;
                Mesh mesh = smr.sharedMesh;
                if (!mesh.isReadable) continue; // mesh data cannot be read on the CPU
                Transform[] bones = smr.bones;
                BoneWeight[] weights = mesh.boneWeights;
                Matrix4x4[] binds = mesh.bindposes;
                int n = mesh.vertexCount;
                // weights[i] and binds[i] are indexed below, so a mesh without one weight per
                // vertex and one bindpose per bone is skipped.
                if (bones == null || bones.Length == 0 || weights.Length != n || binds.Length < bones.Length) continue;
                Bounds b = smr.bounds;
                // Expand grows the size by the amount. For example, radius 0.1 grows each axis by
                // 0.4, moving each face 0.2 outward.
                b.Expand(r * 4f);
                if (!b.Contains(world)) continue;
                Layer layer = null;
                for (int i = 0; i < layers.Count; i++) if (layers[i].src == smr) { layer = layers[i]; break; }
                // The new alpha array starts at zero and is sized to the current vertex count.
                if (layer == null)
                {
                    layer = new Layer { src = smr, alpha = new float[n] };
                    layers.Add(layer);
                }
                // Vertex positions of the animated pose, the same way the mesh is drawn.
                // Blood also runs down in a narrow trail below the spot.
                Matrix4x4[] m = new Matrix4x4[bones.Length];
                // Each bone's skinning matrix is its current world transform times its bindpose. A
                // missing bone gets a zero matrix.
                for (int i = 0; i < bones.Length; i++)
                    m[i] = bones[i] != null ? bones[i].localToWorldMatrix * binds[i] : Matrix4x4.zero;
                Vector3[] verts = mesh.vertices;
                bool any = false;
                float down = r * 2.4f;
                for (int i = 0; i < n; i++)
                {
                    Vector3 p = Skin(m, weights[i], verts[i]) - world;
                    float add = 0f;
                    float d = p.magnitude;
                    // Smoothstep falloff, from full strength at the centre to zero at the edge.
                    // For example, d = r/2 gives s = 0.5 and 0.25 * 2 = 0.5, so add = 0.5 *
                    // strength.
                    if (d < r)
                    {
                        float s = 1f - d / r;
                        add = strength * s * s * (3f - 2f * s);
                    }
                    // dy is positive when the vertex lies below the spot in world height.
                    float dy = -p.y;
                    if (dy > 0f && dy < down)
                    {
                        float rr = Mathf.Sqrt(p.x * p.x + p.z * p.z);
                        // The trail is a cylinder 0.45 r wide reaching 2.4 r down. For r = 0.1, a
                        // vertex on the axis 0.12 m below gets 0.5 * strength * 0.75 = 0.375 *
                        // strength.
                        if (rr < r * 0.45f)
                        {
                            float s = 1f - dy / down;
                            float trail = (1f - rr / (r * 0.45f)) * s * strength * 0.75f;
                            // The spot and the trail combine by maximum, not by sum.
                            add = Mathf.Max(add, trail);
                        }
                    }
                    if (add > 0.01f)
                    {
                        // Only the strongest spot per vertex is kept; a per-vertex noise
                        // breaks the outline into patches.
                        float var = 0.65f + 0.35f * Hash(i);
                        // The factor lies between 0.65 and 1 and depends only on the vertex index,
                        // so repeated stains on a vertex reuse it.
                        add *= var;
                        // Alpha only ever rises and is capped at 1. A weaker later spot leaves a
                        // vertex unchanged.
                        if (add > layer.alpha[i])
                        {
                            layer.alpha[i] = Mathf.Min(1f, add);
                            any = true;
                        }
                    }
                }
                // dirty stays set across several stains until LateUpdate rebuilds.
                if (any) dirty = true;
            }
        }

        /// <summary>
        /// Deterministic integer hash of the vertex index, scaled by the largest uint into the
        /// range 0 to 1.
        /// </summary>
        private static float Hash(int i)
        {
            uint h = (uint)(i * 747796405 + 2891336453u);
            h = ((h >> (int)(h >> 28) + 4) ^ h) * 277803737u;
            return ((h >> 22) ^ h) / 4294967295f;
        }

        /// <summary>
        /// Linear blend skinning with up to four weights. A weight whose bone index lies outside
        /// the matrix array is skipped.
        /// </summary>
        private static Vector3 Skin(Matrix4x4[] m, BoneWeight w, Vector3 v)
        {
            Vector3 r = Vector3.zero;
            if (w.weight0 > 0f && w.boneIndex0 < m.Length) r += m[w.boneIndex0].MultiplyPoint3x4(v) * w.weight0;
            if (w.weight1 > 0f && w.boneIndex1 < m.Length) r += m[w.boneIndex1].MultiplyPoint3x4(v) * w.weight1;
            if (w.weight2 > 0f && w.boneIndex2 < m.Length) r += m[w.boneIndex2].MultiplyPoint3x4(v) * w.weight2;
            if (w.weight3 > 0f && w.boneIndex3 < m.Length) r += m[w.boneIndex3].MultiplyPoint3x4(v) * w.weight3;
            return r;
        }

        private void Shade()
        {
            // The overlays follow the light around the unit, updated a few times per second
            // while the unit is in view.
            float now = Time.time;
            if (now < nextShade || layers.Count == 0 || root == null) return;
            // A jitter of 0.4 to 0.5 s keeps units stained together from all reshading in the same
            // frame.
            nextShade = now + 0.4f + Random.value * 0.1f;
            // The timer has already advanced, so an unseen unit is checked again only after the
            // next interval.
            if (!ViewCull.Visible(root.position, 2.5f)) return;
            // Light is sampled 0.8 m above the unit root.
            float lum = BloodLight.Air(root.position + Vector3.up * 0.8f);
            if (shadeMpb == null) shadeMpb = new MaterialPropertyBlock();
            for (int i = 0; i < layers.Count; i++)
                if (layers[i].overlay != null) BloodLight.Apply(layers[i].overlay, lum, shadeMpb);
        }

        private void LateUpdate()
        {
            Shade();
            if (!dirty || Time.time < nextBuild) return;
            // Visibility is judged only by the first layer's source, and the check is skipped when
            // ViewCull reports no camera.
            if (layers.Count > 0 && layers[0].src != null && !layers[0].src.isVisible && ViewCull.HasCamera)
            {
                nextBuild = Time.time + 0.3f; // off screen: keep it dirty, rebuild when seen
                return;
            }
            dirty = false;
            // Every layer is rebuilt, changed or not, at most five times per second.
            nextBuild = Time.time + 0.2f;
            for (int i = 0; i < layers.Count; i++) Rebuild(layers[i]);
        }

        private void Rebuild(Layer layer)
        {
            SkinnedMeshRenderer smr = layer.src;
            if (smr == null) return;
            Mesh src = smr.sharedMesh;
            Vector3[] verts = src.vertices;
            Vector3[] norms = src.normals;
            Vector2[] uvs = src.uv;
            BoneWeight[] weights = src.boneWeights;
            int n = verts.Length;
            // Normals and UVs are optional. Without normals, the outward offset below is zero.
            bool hasN = norms != null && norms.Length == n;
            bool hasU = uvs != null && uvs.Length == n;
            // Copy only the stained triangles, with their vertices compacted.
            int[] map = new int[n];
            // map holds the compacted index of each source vertex, or -1 while it has not been
            // copied.
            for (int i = 0; i < n; i++) map[i] = -1;
            List<Vector3> pv = new List<Vector3>();
            List<Vector3> pn = new List<Vector3>();
            List<Vector2> pu = new List<Vector2>();
            List<Color> pc = new List<Color>();
            List<BoneWeight> pw = new List<BoneWeight>();
            List<int> ti = new List<int>();
            // One tone for all stains of a rebuild.
            Color tone = (BloodPalette.Mix(0.3f) * 0.86f);
            tone.a = 1f;
            float[] wa = layer.alpha;
            for (int a = 0; a < src.subMeshCount; a++)
            {
                int[] t = src.GetTriangles(a);
                for (int k = 0; k + 2 < t.Length; k += 3)
                {
                    int i0 = t[k], i1 = t[k + 1], i2 = t[k + 2];
                    // A triangle is kept when any corner has alpha of at least 0.03. Its weaker
                    // corners are copied with their low alpha, so stain edges fade out.
                    if (Mathf.Max(wa[i0], Mathf.Max(wa[i1], wa[i2])) < 0.03f) continue;
                    for (int c = 0; c < 3; c++)
                    {
                        int idx = t[k + c];
                        if (map[idx] < 0)
                        {
                            map[idx] = pv.Count;
                            Vector3 nrm = hasN ? norms[idx] : Vector3.zero;
                            // Pushing each vertex 4 mm out along its normal keeps the overlay just
                            // above the body surface.
                            pv.Add(verts[idx] + nrm * 0.004f);
                            pn.Add(nrm);
                            // UVs are tiled three times. Without UVs, a planar x/z projection
                            // scaled by six is used.
                            pu.Add(hasU ? uvs[idx] * 3f : new Vector2(verts[idx].x, verts[idx].z) * 6f);
                            Color col = tone;
                            // Alpha is boosted by 1.15 and clamped: 0.5 becomes 0.575 and 0.9
                            // becomes 1.
                            col.a = Mathf.Clamp01(wa[idx] * 1.15f);
                            pc.Add(col);
                            // Bone weights are copied unchanged, so their indices still refer to
                            // the source's bones array, which the overlay shares.
                            pw.Add(weights[idx]);
                        }
                        ti.Add(map[idx]);
                    }
                }
            }
            // When nothing is stained, the existing overlay and mesh stay as they were.
            if (ti.Count == 0) return;
            Mesh m = new Mesh { name = "CO_Stain" };
            // 16-bit indices reach only 65535, so larger meshes switch to 32-bit.
            if (pv.Count > 65000) m.indexFormat = IndexFormat.UInt32;
            m.SetVertices(pv);
            m.SetNormals(pn);
            m.SetUVs(0, pu);
            m.SetColors(pc);
            m.boneWeights = pw.ToArray();
            m.bindposes = src.bindposes; // skinning: vertices are transformed by bindposes * bone matrices
            m.SetTriangles(ti, 0);
            m.RecalculateBounds();
            // The overlay is created once, as a sibling of the source with the same local
            // transform and layer.
            if (layer.overlay == null)
            {
                GameObject go = new GameObject("CO_Stain");
                go.transform.SetParent(smr.transform.parent, false);
                go.transform.localPosition = smr.transform.localPosition;
                go.transform.localRotation = smr.transform.localRotation;
                go.transform.localScale = smr.transform.localScale;
                go.layer = smr.gameObject.layer;
                SkinnedMeshRenderer s = go.AddComponent<SkinnedMeshRenderer>();
                s.bones = smr.bones;
                s.rootBone = smr.rootBone;
                // Copying the body's local bounds makes the overlay cull together with it.
                s.localBounds = smr.localBounds;
                s.updateWhenOffscreen = smr.updateWhenOffscreen;
                s.quality = smr.quality; // keep the body's skinning path (e.g. 1 bone)
                s.sharedMaterial = GoreFX.SoakMaterial;
                s.shadowCastingMode = ShadowCastingMode.Off;
                s.receiveShadows = false; // the mesh is offset 4 mm along normals
                layer.overlay = s;
            }
            // Each rebuild allocates a new Mesh, and Unity does not free meshes on its own, so the
            // previous one is destroyed.
            if (layer.mesh != null) Destroy(layer.mesh);
            layer.mesh = m;
            layer.overlay.sharedMesh = m;
        }

        /// <summary>
        /// Frees the stain meshes this component created.
        /// </summary>
        private void OnDestroy()
        {
            for (int i = 0; i < layers.Count; i++) if (layers[i].mesh != null) Destroy(layers[i].mesh);
        }
    }
}
