/*
 * Severs a limb from a unit and turns it into a loose physics gib. Sever finds the cut point at
 * the joint and copies the meshes weighted to the severed set into a new object. It sizes that
 * object's collider, mass and launch from the copied meshes and the set's rigidbodies, then has
 * GoreFX fit rims and build wound visuals on both the gib and the body. Last, it releases held
 * weapons and hides the severed rigs. Static state is shared across calls: a per-frame sever count
 * that Sever raises and Budget reads, a list of live gibs capped by config and cleared by
 * ClearGibs, and a lazily made flesh material, sphere mesh and property block.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CinematicOverhaul
{
    // Dismemberment. A limb is cut off at a joint and rebuilt as a loose physics body
    // from the unit's own meshes, baked at the current pose. On the unit, every
    // rigidbody of the severed set goes kinematic and is scaled to nothing.
    internal static class Gore
    {
        /// <summary>
        /// Caches for the Flesh getter; once fleshFailed is set it is never cleared here, so the
        /// shader search and its warning run at most once.
        /// </summary>
        private static Material flesh;
        private static bool fleshFailed;
        /// <summary>
        /// Mesh borrowed from a built-in primitive sphere and used by Cap for flesh caps.
        /// </summary>
        private static Mesh sphere;

        /// <summary>
        /// The frame that budgetUsed counts for; starting at -1 makes the first Budget call on any
        /// frame reset the count.
        /// </summary>
        private static int budgetFrame = -1;
        private static int budgetUsed;
        /// <summary>
        /// Makes only the first unreadable mesh log a warning; later ones are skipped silently.
        /// </summary>
        private static bool warnedUnreadable;

        // One MaterialPropertyBlock, reused to copy each source renderer's properties
        // onto its gib part.
        private static MaterialPropertyBlock mpb;

        // The most recent gib.
        internal static GameObject LastGib;

        // The rims fitted by the most recent Sever: the limb's and the body's.
        internal static GoreFX.Rim LastGibRim;
        internal static GoreFX.Rim LastBodyRim;

        // An opaque flesh material on the first supported shader of the list; null when
        // none is found.
        public static Material Flesh
        {
            get
            {
                // The list is in order of preference: the first shader that is both found and
                // supported on this device wins.
                if (flesh == null && !fleshFailed)
                {
                    string[] candidates = { "Standard", "Legacy Shaders/Diffuse", "Diffuse", "Mobile/Diffuse", "Legacy Shaders/VertexLit", "Unlit/Texture", "Sprites/Default" };
                    Shader sh = null;
                    for (int i = 0; i < candidates.Length; i++)
                    {
                        Shader found = Shader.Find(candidates[i]);
                        if (found != null && found.isSupported) { sh = found; break; }
                    }
                    if (sh == null)
                    {
                        fleshFailed = true;
                        Plugin.Log.LogWarning("Gore: no opaque shader found; stumps will have no caps.");
                        return null;
                    }

                    flesh = new Material(sh)
                    {
                        name = "GoreFlesh",
                        mainTexture = Tex.Flesh(31),
                    };
                    // Fallback shaders such as the unlit ones may lack these properties, so each
                    // is set only when the shader exposes it.
                    if (flesh.HasProperty("_Color")) flesh.color = Color.white;
                    if (flesh.HasProperty("_Glossiness")) flesh.SetFloat("_Glossiness", 0.6f);
                    Plugin.Log.LogInfo("Gore: flesh shader '" + sh.name + "'.");
                }
                return flesh;
            }
        }

        private static Mesh Sphere
        {
            get
            {
                if (sphere == null)
                {
                    // A temporary primitive is made only to take its shared mesh; DestroyImmediate
                    // removes the object at once, so it never renders or collides, while the
                    // built-in mesh stays valid.
                    GameObject tmp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    sphere = tmp.GetComponent<MeshFilter>().sharedMesh;
                    UnityEngine.Object.DestroyImmediate(tmp);
                }
                return sphere;
            }
        }

        // At most six severs per frame.
        public static bool Budget()
        {
            // The count resets on the first call of a new frame; for example, after six Sever
            // calls in frame 100, Budget returns false until frame 101.
            if (Time.frameCount != budgetFrame) { budgetFrame = Time.frameCount; budgetUsed = 0; }
            return budgetUsed < 6;
        }

        private static readonly List<Gib> gibs = new List<Gib>();

        public static void ClearGibs()
        {
            // Besides destroying every registered gib, this also clears GoreFX chunks; null
            // entries are skipped because gibs already destroyed compare equal to null.
            GoreFX.ClearChunks();
            // A new battle may have loaded the game's bone models; search for them again.
            GameBones.Reset();
            for (int i = 0; i < gibs.Count; i++)
                if (gibs[i] != null) UnityEngine.Object.Destroy(gibs[i].gameObject);
            gibs.Clear();
        }

        internal static void Register(Gib g)
        {
            // The list keeps insertion order, so index 0 is always the oldest. The cap never drops
            // below four: with MaxGibs at 2 the cap is 4, and a fifth gib destroys the first.
            gibs.Add(g);
            int cap = Mathf.Max(4, Cfg.MaxGibs.Value);
            while (gibs.Count > cap)
            {
                Gib oldest = gibs[0];
                gibs.RemoveAt(0);
                if (oldest != null) UnityEngine.Object.Destroy(oldest.gameObject);
            }
        }

        /// <summary>
        /// Removes without destroying; it does nothing if the gib was already evicted by Register
        /// or ClearGibs.
        /// </summary>
        internal static void Unregister(Gib g) { gibs.Remove(g); }

        private static bool InSet(Transform b, HashSet<Transform> set, Transform root)
        {
            // True when b or any ancestor below root is in the set. A bone nested under a severed
            // bone therefore counts as severed, while root itself is never tested.
            for (Transform t = b; t != null && t != root; t = t.parent)
                if (set.Contains(t)) return true;
            return false;
        }

        // Where the root connects to the parent in world space: the joint anchor
        // when a joint links the two, else the root's position.
        private static Vector3 JointPoint(Rigidbody root, Rigidbody parent)
        {
            // The gib's own joints are checked first, then the parent's joints that point back at
            // it. Each anchor is in its own body's local space, so it is converted with that
            // body's transform.
            Joint[] mine = root.GetComponents<Joint>();
            for (int i = 0; i < mine.Length; i++)
                if (mine[i] != null && mine[i].connectedBody == parent)
                    return root.transform.TransformPoint(mine[i].anchor);
            Joint[] parents = parent.GetComponents<Joint>();
            for (int i = 0; i < parents.Length; i++)
                if (parents[i] != null && parents[i].connectedBody == root)
                    return parent.transform.TransformPoint(parents[i].anchor);
            return root.position;
        }

        // dir points outward from the cut point (parent toward root). Returns the
        // stump, or null when nothing of the limb could be copied.
        public static Stump Sever(OverhaulUnit u, Rigidbody root, Rigidbody parent, HashSet<Rigidbody> set,
                                  Vector3 dir, float launch, float power)
        {
            // The budget is spent before anything can fail, so a sever that returns null still
            // counts toward the six.
            budgetUsed++;
            Transform unitRoot = u.UnitRoot;
            // Position and motion are read before DropHeld and Hide change the unit's rigs, so the
            // gib starts from the limb's current motion.
            Vector3 point = JointPoint(root, parent);
            Vector3 inherit = root.velocity;
            Vector3 spin = root.angularVelocity;

            var setTransforms = new HashSet<Transform>();
            // Transform form of the set, for InSet lookups while matching bones and renderers.
            foreach (Rigidbody r in set) if (r != null) setTransforms.Add(r.transform);

            GameObject gib = new GameObject("CO_Gib");
            // The gib's pose must be set first: BuildVisuals bakes vertices into this frame
            // through its worldToLocalMatrix.
            gib.transform.SetPositionAndRotation(point, root.rotation);

            int parts;
            try { parts = BuildVisuals(unitRoot, setTransforms, gib.transform); }
            catch (Exception ex) { Plugin.Log.LogWarning("Gore: couldn't copy limb mesh: " + ex.Message); parts = 0; }
            // With nothing copied, the empty gib is removed and null returned before DropHeld and
            // Hide run, so the unit keeps its limb.
            if (parts == 0) { UnityEngine.Object.Destroy(gib); return null; }

            // The radius is 45% of the smallest bounds axis, clamped by unit scale. For bounds
            // 0.2×0.5×0.15 at scale 1: 0.15 × 0.45 = 0.0675, which lies inside [0.035, 0.22].
            Bounds local = LocalBounds(gib.transform);
            float limbRadius = Mathf.Clamp(Mathf.Min(Mathf.Min(local.size.x, local.size.y), local.size.z) * 0.45f,
                                           0.035f * u.Scale, 0.22f * u.Scale);
            BoxCollider box = gib.AddComponent<BoxCollider>();
            box.center = local.center;
            // The box is 88% of the mesh bounds, but at least 0.06 on each axis so thin parts
            // still get a collider.
            box.size = Vector3.Max(local.size * 0.88f, Vector3.one * 0.06f);

            float mass = 0f;
            // The gib weighs as much as the severed rigidbodies together, clamped to 0.3–60.
            foreach (Rigidbody r in set) if (r != null) mass += r.mass;
            Rigidbody rb = gib.AddComponent<Rigidbody>();
            rb.mass = Mathf.Clamp(mass, 0.3f, 60f);
            rb.drag = 0.05f;
            rb.angularDrag = 0.35f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            // Inherited velocity plus a push along dir and 30% of launch upward. With launch 10,
            // dir (1,0,0) and no inherited motion this gives (10,3,0).
            rb.velocity = inherit + dir * launch + Vector3.up * (launch * 0.3f);
            // Adds spin about a random axis with magnitude launch × 1.4, clamped to 3–22; launch
            // 10 gives 14.
            rb.angularVelocity = spin + UnityEngine.Random.onUnitSphere * Mathf.Clamp(launch * 1.4f, 3f, 22f);

            // The cut axis runs from the copied meshes' centre to the cut point, in gib space.
            // When the centre lies within 0.01 of the point, -dir is used instead.
            Vector3 cutAxisWorld = point - gib.transform.TransformPoint(local.center);
            Vector3 cutAxis = gib.transform.InverseTransformDirection(cutAxisWorld.sqrMagnitude > 1e-4f ? cutAxisWorld.normalized : -dir);

            // Outward direction of the stump on the body side.
            Vector3 fromCenter = point - parent.worldCenterOfMass;
            // Points from the parent's centre of mass through the cut, falling back to dir when
            // the two almost coincide.
            Vector3 stumpOut = fromCenter.sqrMagnitude > 1e-4f ? fromCenter.normalized : dir;

            float brutality = Mathf.Clamp(Cfg.Brutality.Value, 0f, 3f);
            // Example: limbRadius 0.0675 with brutality 1 gives 0.0675 × 3.4 ≈ 0.23, inside [0.08,
            // 0.6] at scale 1.
            float bodyRadius = Mathf.Clamp(limbRadius * (2.6f + brutality * 0.8f), 0.08f * u.Scale, 0.6f * u.Scale);
            // The gib side uses this seed and the body side uses seed + 1, so the two wounds
            // differ but both come from one random draw.
            int bloodSeed = UnityEngine.Random.Range(0, 100000);
            bool hidesSeveredChildren = set.Count > 0;
            // Mostly the gib's cut axis (70%) with 30% of the reversed stump direction; the sum is
            // not normalized here.
            Vector3 limbOut = -stumpOut * 0.3f + gib.transform.TransformDirection(cutAxis) * 0.7f;

            GoreFX.Rim gibRim = null;
            try
            {
                gibRim = GoreFX.FitRim(GoreFX.GibPoints(gib.transform), point, limbOut,
                    limbRadius, limbRadius * 2.6f, true);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Gore: limb rim: " + ex.Message); }
            // Both rims are set on every call: LastBodyRim is cleared now so that a failed body
            // rim later reads as null rather than the previous sever's.
            LastGibRim = gibRim;
            LastBodyRim = null;

            try
            {
                // With soaking on, the gib's copied meshes are soaked around their origin (the cut
                // point), and the unit's skinned meshes around the cut point.
                if (Cfg.SoakedWounds.Value)
                {
                    GoreFX.SoakStatic(gib.transform, Vector3.zero, bodyRadius);
                    GoreFX.SoakSkinned(unitRoot, setTransforms, point, bodyRadius);
                }

                GoreFX.BuildStumpFitted(gib.transform, gibRim, point, limbOut, limbRadius,
                                        hidesSeveredChildren, bloodSeed);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Gore: wound visuals: " + ex.Message); }

            // Runs after the wound visuals are built, so the layer also reaches every child GoreFX
            // added under the gib.
            SetLayer(gib.transform, 9);

            LastGib = gib;

            Gib g = gib.AddComponent<Gib>();
            g.rb = rb;
            g.cutOut = cutAxis;
            // Example: limbRadius 0.0675 gives width 0.108, inside [0.08, 0.3].
            g.width = Mathf.Clamp(limbRadius * 1.6f, 0.08f, 0.3f);

            g.bleedUntil = Time.time + UnityEngine.Random.Range(2.5f, 5f);
            // Registering may destroy the oldest gibs, never this one, because the cap is at least
            // four and this gib is the newest.
            Register(g);

            // Held weapons are released first, then the severed rigs are hidden.
            DropHeld(u, set);
            Hide(u, set);

            GoreFX.Rim bodyRim = null;
            try
            {
                // The body rim reuses the gib rim's mean radius and reversed axis, blended 70/30
                // with stumpOut, and gathers body points within 3.3 × that radius of the cut.
                float tr = gibRim != null ? gibRim.meanR : limbRadius;
                Vector3 a1 = gibRim != null ? (-gibRim.a * 0.7f + stumpOut * 0.3f).normalized : stumpOut;
                bodyRim = GoreFX.FitRim(GoreFX.BodyPoints(unitRoot, setTransforms, point, tr * 3.3f),
                    point, a1, tr, tr * 1.45f, false);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Gore: stump rim: " + ex.Message); }
            LastBodyRim = bodyRim;

            try
            {
                GoreFX.BuildStumpFitted(parent.transform, bodyRim, point, stumpOut, limbRadius,
                                        hidesSeveredChildren, bloodSeed + 1);
                // Count = brutality × a roll (4–9 when launch ≥ 6, else 1–3) × power clamped to
                // 0.8–2. Brutality 1, launch 8, roll 6 and power 1 give 6 chunks; brutality 0
                // gives none.
                int chunks = Mathf.RoundToInt(brutality
                    * (launch >= 6f ? UnityEngine.Random.Range(4f, 9f) : UnityEngine.Random.Range(1f, 3f))
                    * Mathf.Clamp(power, 0.8f, 2f));
                // Chunk speed is launch × 0.7 + 2, clamped to 3–14; launch 8 gives 7.6.
                GoreFX.Chunks(point, (dir + stumpOut).normalized, chunks,
                              Mathf.Clamp(limbRadius * 1.1f, 0.04f, 0.2f), Mathf.Clamp(launch * 0.7f + 2f, 3f, 14f));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Gore: stump visuals: " + ex.Message); }

            // Without a fitted body rim, the stump face and outward direction fall back to the cut
            // point and stumpOut.
            Vector3 face = bodyRim != null ? bodyRim.Face : point;
            Vector3 faceOut = bodyRim != null ? bodyRim.a : stumpOut;

            Stump s = new Stump();
            s.parent = parent;
            // Kept in the parent's local space, so the stump stays on the wound as the parent
            // moves.
            s.local = parent.transform.InverseTransformPoint(face);
            s.start = Time.time;
            // Thicker limbs bleed harder: limbRadius 0.0675 gives 0.7 + 0.2025 = 0.9025, within
            // [0.7, 1.3].
            s.intensity = Mathf.Clamp(0.7f + limbRadius * 3f, 0.7f, 1.3f);
            s.hidden = new List<Rigidbody>(set).ToArray();
            s.localOut = parent.transform.InverseTransformDirection(faceOut);

            if (Cfg.BloodEnabled.Value && BloodFX.Instance != null)
                BloodFX.Instance.GoreBurst(point, (dir + stumpOut).normalized, power * Mathf.Lerp(0.8f, 1.5f, brutality / 3f));

            return s;
        }

        private static void SetLayer(Transform t, int layer)
        {
            // Sets the layer on t, then recurses into each child, so the whole hierarchy takes it.
            t.gameObject.layer = layer;
            for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
        }

        // Copies the part of each skinned mesh that is weighted to the set onto the
        // gib, baked at the current pose through the bone matrices, and moves the
        // unskinned meshes of the set (weapons excepted) onto it. Returns how many
        // renderers went onto the gib; zero means nothing was copied.
        private static int BuildVisuals(Transform unitRoot, HashSet<Transform> set, Transform gib)
        {
            // The one property block is overwritten by GetPropertyBlock before each use, so
            // nothing carries over between renderers.
            if (mpb == null) mpb = new MaterialPropertyBlock();
            int parts = 0;
            // Taken once, after the gib is placed; every baked vertex lands in gib-local space.
            Matrix4x4 toGib = gib.worldToLocalMatrix;

            // Passing false skips renderers on inactive objects.
            var skinned = unitRoot.GetComponentsInChildren<SkinnedMeshRenderer>(false);
            for (int rIdx = 0; rIdx < skinned.Length; rIdx++)
            {
                SkinnedMeshRenderer smr = skinned[rIdx];
                if (!smr.enabled || smr.sharedMesh == null) continue;
                Transform[] bones = smr.bones;
                if (bones == null || bones.Length == 0) continue;

                // Marks each bone index of this renderer as severed or not; renderers with no
                // severed bone are skipped.
                var inSet = new bool[bones.Length];
                bool any = false;
                for (int b = 0; b < bones.Length; b++)
                {
                    inSet[b] = bones[b] != null && InSet(bones[b], set, unitRoot);
                    any |= inSet[b];
                }
                if (!any) continue;

                Mesh src = smr.sharedMesh;
                if (!src.isReadable)
                {
                    if (!warnedUnreadable)
                    {
                        warnedUnreadable = true;
                        Plugin.Log.LogWarning("Gore: mesh '" + src.name + "' isn't readable, so that part can't be copied onto severed limbs.");
                    }
                    continue;
                }

                int verts = src.vertexCount;
                BoneWeight[] weights = src.boneWeights;
                Matrix4x4[] bind = src.bindposes;
                // Skips meshes whose weights or bind poses don't cover every vertex and bone,
                // since the loops below index both arrays directly.
                if (weights.Length != verts || bind.Length < bones.Length) continue;

                // A vertex belongs to the part when at least half its weight is on
                // bones inside the set.
                var keep = new bool[verts];
                int kept = 0;
                for (int v = 0; v < verts; v++)
                {
                    BoneWeight w = weights[v];
                    // Example: 0.6 on a severed bone and 0.4 elsewhere gives 0.6, so the vertex is
                    // kept; an even 0.5/0.5 split is kept too.
                    float want = W(inSet, w.boneIndex0, w.weight0)
                               + W(inSet, w.boneIndex1, w.weight1)
                               + W(inSet, w.boneIndex2, w.weight2)
                               + W(inSet, w.boneIndex3, w.weight3);
                    if (want >= 0.5f) { keep[v] = true; kept++; }
                }
                if (kept == 0) continue;

                // Each matrix takes a vertex from mesh bind space to bone space, then to world and
                // finally to gib space. A missing bone gets a zero matrix, so its weight adds
                // nothing.
                var skin = new Matrix4x4[bones.Length];
                for (int b = 0; b < bones.Length; b++)
                    skin[b] = bones[b] != null ? toGib * bones[b].localToWorldMatrix * bind[b] : Matrix4x4.zero;

                Vector3[] srcVerts = src.vertices;
                Vector3[] srcNormals = src.normals;
                Vector2[] srcUV = src.uv;
                Color32[] srcColor = src.colors32;
                bool hasNormals = srcNormals != null && srcNormals.Length == verts;
                bool hasUV = srcUV != null && srcUV.Length == verts;
                bool hasColor = srcColor != null && srcColor.Length == verts;

                // -1 means not yet copied. Each source vertex is copied once, even when several
                // triangles or submeshes share it.
                var remap = new int[verts];
                for (int v = 0; v < verts; v++) remap[v] = -1;
                var newVerts = new List<Vector3>(kept + 16);
                var newNormals = new List<Vector3>(kept + 16);
                var newUV = new List<Vector2>(kept + 16);
                var newColor = new List<Color32>(kept + 16);
                var parts2 = new List<int[]>();
                var mats = new List<Material>();

                var srcMats = smr.sharedMaterials;
                int subs = src.subMeshCount;
                for (int s = 0; s < subs; s++)
                {
                    int[] tris = src.GetTriangles(s);
                    var kept2 = new List<int>();
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                    {
                        int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                        int inside = (keep[a] ? 1 : 0) + (keep[b] ? 1 : 0) + (keep[c] ? 1 : 0);
                        if (inside < 2) continue;   // drop triangles with fewer than two kept vertices

                        // All three corners are copied, including an unkept one, so the cut edge
                        // extends one vertex past the weight boundary.
                        for (int k = 0; k < 3; k++)
                        {
                            int old = tris[i + k];
                            if (remap[old] < 0)
                            {
                                remap[old] = newVerts.Count;
                                var bw = weights[old];
                                newVerts.Add(Skin(skin, bw, srcVerts[old], point: true));
                                // Normals are blended as directions, without translation, and
                                // renormalized because mixing weights shortens them.
                                newNormals.Add(hasNormals ? Skin(skin, bw, srcNormals[old], point: false).normalized : Vector3.up);
                                newUV.Add(hasUV ? srcUV[old] : Vector2.zero);
                                newColor.Add(hasColor ? srcColor[old] : new Color32(255, 255, 255, 255));
                            }
                            kept2.Add(remap[old]);
                        }
                    }
                    if (kept2.Count == 0) continue;
                    parts2.Add(kept2.ToArray());
                    // Materials follow submesh index and reuse the last material when there are
                    // more submeshes than materials; the entry is null when there are none.
                    mats.Add(srcMats.Length > 0 ? srcMats[Mathf.Min(s, srcMats.Length - 1)] : null);
                }
                if (parts2.Count == 0) continue;

                var mesh = new Mesh { name = "CO_Limb_" + src.name };
                // 16-bit indices cannot address more than 65535 vertices, so larger copies switch
                // to 32-bit.
                if (newVerts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(newVerts);
                mesh.SetNormals(newNormals);
                // UVs and colours are set only when the source had them; the default-filled lists
                // are dropped otherwise.
                if (hasUV) mesh.SetUVs(0, newUV);
                if (hasColor) mesh.SetColors(newColor);
                mesh.subMeshCount = parts2.Count;
                for (int s = 0; s < parts2.Count; s++) mesh.SetTriangles(parts2[s], s);
                mesh.RecalculateBounds();

                var part = new GameObject("part");
                part.transform.SetParent(gib, false);
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = part.AddComponent<MeshRenderer>();
                mr.sharedMaterials = mats.ToArray();
                mr.shadowCastingMode = smr.shadowCastingMode;
                mr.receiveShadows = smr.receiveShadows;
                // Copies per-renderer overrides, such as a tint set on the source renderer, onto
                // the gib part.
                smr.GetPropertyBlock(mpb);
                mr.SetPropertyBlock(mpb);
                parts++;
            }

            // Unskinned meshes in the set.
            var statics = unitRoot.GetComponentsInChildren<MeshRenderer>(false);
            for (int rIdx = 0; rIdx < statics.Length; rIdx++)
            {
                MeshRenderer mr = statics[rIdx];
                // Only enabled renderers under a severed transform are moved.
                if (!mr.enabled || !InSet(mr.transform, set, unitRoot)) continue;

                // Weapons are dropped separately.
                if (mr.GetComponentInParent<Weapon>() != null) continue;

                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;

                var part = new GameObject("prop");
                part.transform.SetPositionAndRotation(mr.transform.position, mr.transform.rotation);
                // Placed in world space first, then parented with world pose kept. Because the
                // gib's own scale is one, the source's lossyScale gives the part the same size.
                part.transform.SetParent(gib, true);
                part.transform.localScale = mr.transform.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                var nm = part.AddComponent<MeshRenderer>();
                nm.sharedMaterials = mr.sharedMaterials;
                nm.shadowCastingMode = mr.shadowCastingMode;
                mr.GetPropertyBlock(mpb);
                nm.SetPropertyBlock(mpb);
                // The source renderer is switched off because its mesh now shows on the gib.
                mr.enabled = false;
                parts++;
            }

            return parts;
        }

        private static float W(bool[] inSet, int index, float weight)
        {
            // Counts the weight only when it is positive, its index is valid and that bone is
            // severed.
            if (weight <= 0f || index < 0 || index >= inSet.Length || !inSet[index]) return 0f;
            return weight;
        }

        // Linear blend skinning through the snapshotted bone matrices.
        private static Vector3 Skin(Matrix4x4[] m, BoneWeight w, Vector3 v, bool point)
        {
            // Each of the four influences transforms the vector by its bone matrix and is scaled
            // by its weight. For example, 0.75 on bone 2 and 0.25 on bone 5 gives 0.75·M2·v +
            // 0.25·M5·v.
            Vector3 r = Vector3.zero;
            r += SkinOne(m, w.boneIndex0, w.weight0, v, point);
            r += SkinOne(m, w.boneIndex1, w.weight1, v, point);
            r += SkinOne(m, w.boneIndex2, w.weight2, v, point);
            r += SkinOne(m, w.boneIndex3, w.weight3, v, point);
            return r;
        }

        private static Vector3 SkinOne(Matrix4x4[] m, int i, float w, Vector3 v, bool point)
        {
            // MultiplyPoint3x4 applies translation for positions, while MultiplyVector ignores it
            // for normals. Zero weights and out-of-range indices contribute nothing.
            if (w <= 0f || i < 0 || i >= m.Length) return Vector3.zero;
            return ((point ? m[i].MultiplyPoint3x4(v) : m[i].MultiplyVector(v)) * w);
        }

        private static Bounds LocalBounds(Transform gib)
        {
            // If the gib has no mesh filters, the 0.1 cube at the origin is returned; otherwise
            // the first corner replaces it and the rest are encapsulated.
            bool first 
                = false;
            Bounds b 
                = default;
            b = new Bounds(Vector3.zero, Vector3.one * 0.1f);

            foreach (var mf in gib.GetComponentsInChildren<MeshFilter>())
            {
                if (mf.sharedMesh == null) continue;
                Bounds mb = mf.sharedMesh.bounds;
                Matrix4x4 toGib = gib.worldToLocalMatrix * mf.transform.localToWorldMatrix;

                for (int i = 0; i < 8; i++)
                {
                    // The three low bits of i pick the corner's sign on each axis; i = 5 (binary
                    // 101) gives +x, -y, +z. The eight corners are mapped into gib space, so the
                    // result is axis-aligned there.
                    Vector3 v = mb.center + Vector3.Scale(mb.extents, new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1));
                    Vector3 p = toGib.MultiplyPoint3x4(v);
                    if (!first) { b = new Bounds(p, Vector3.zero); first = true; }
                    else b.Encapsulate(p);
                }
            }
            return b;
        }

        // A flesh sphere at a world point under the parent, its size corrected for the
        // parent's scale.
        private static void Cap(Transform parent, Vector3 world, float radius)
        {
            // Does nothing when no flesh material could be made.
            Material m = Flesh;
            if (m == null) return;
            GameObject s = new GameObject("CO_Stump");
            s.AddComponent<MeshFilter>().sharedMesh = Sphere;
            var mr = s.AddComponent<MeshRenderer>();
            mr.sharedMaterial = m;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            s.transform.SetParent(parent, false);
            s.transform.position = world;
            s.transform.rotation = UnityEngine.Random.rotation;
            Vector3 ps = parent.lossyScale;
            float d = radius * 2f;
            // Each axis is divided by the parent's world scale, so the world diameter is 2 ×
            // radius, with y flattened to 80%. With radius 0.1 and parent scale 2, local x is 0.1.
            // Abs and the 1e-4 floor keep the divisor positive.
            s.transform.localScale = new Vector3(d / Mathf.Max(1e-4f, Mathf.Abs(ps.x)), d * 0.8f / Mathf.Max(1e-4f, Mathf.Abs(ps.y)), d / Mathf.Max(1e-4f, Mathf.Abs(ps.z)));
            // Takes the parent's layer so the cap is treated like the body part it sits on.
            s.layer = parent.gameObject.layer;
        }

        // HoldingHandler's private joint for the left hand.
        private static readonly FieldInfo LeftHandJoint = HarmonyLib.AccessTools.Field(typeof(HoldingHandler), "leftHandJoint");

        // A severed hand lets go of what it holds. A left hand that only grips the
        // right-hand weapon loses its grip joint.
        private static void DropHeld(OverhaulUnit u, HashSet<Rigidbody> set)
        {
            // Without unit data or a holding handler, there is nothing to release.
            HoldingHandler hh = u.data != null ? u.data.GetComponent<HoldingHandler>() : null;
            if (hh == null) return;

            // A hand counts as severed when its rigidbody is in the set.
            bool right = u.handR != null && set.Contains(u.handR);
            bool left = u.handL != null && set.Contains(u.handL);
            try
            {
                if (right && hh.rightObject != null)
                    hh.LetGoOfWeapon(hh.rightObject.gameObject);

                // The right hand is handled first; the rest applies only when the left hand is
                // severed too.
                if (!left) return;

                // A left hand holding its own object drops it. If it was instead gripping the
                // right-hand object, its activity is reset and the reflected grip joint destroyed,
                // when the field lookup succeeded.
                if (hh.leftObject != null) hh.LetGoOfWeapon(hh.leftObject.gameObject);
                else if (hh.rightObject != null && hh.leftHandActivity == HoldingHandler.HandActivity.GrabedOther)
                {
                    hh.leftHandActivity = HoldingHandler.HandActivity.NotGrabed;
                    var j = LeftHandJoint != null ? LeftHandJoint.GetValue(hh) as Joint : null;
                    if (j != null) UnityEngine.Object.Destroy(j);
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Gore: weapon drop: " + ex.Message); }
        }

        // A ConfigurableJoint is freed on all axes, undriven and disconnected; any
        // other joint is destroyed.
        private static void Disarm(Joint j)
        {
            var c = j as ConfigurableJoint;
            if (c != null)
            {
                c.xMotion = c.yMotion = c.zMotion = ConfigurableJointMotion.Free;
                c.angularXMotion = c.angularYMotion = c.angularZMotion = ConfigurableJointMotion.Free;
                // A default JointDrive has zero spring, damper and force limit, so no drive pulls
                // anymore.
                c.xDrive = c.yDrive = c.zDrive = c.angularXDrive = c.angularYZDrive = c.slerpDrive = new JointDrive();
                c.connectedBody = null;
                return;
            }
            UnityEngine.Object.Destroy(j);
        }

        private static void Hide(OverhaulUnit u, HashSet<Rigidbody> set)
        {
            Transform unitRoot = u.UnitRoot;
            // Uses the holder's rig list when it has one, else every rigidbody under the unit
            // root.
            Rigidbody[] unitRigs = u.holder != null && u.holder.AllRigs != null
                ? u.holder.AllRigs : unitRoot.GetComponentsInChildren<Rigidbody>();
            var unitSet = new HashSet<Rigidbody>(unitRigs);

            foreach (Rigidbody r in set)
            {
                if (r == null) continue;

                // Rigidbodies parented under a severed rig that are not among the unit's
                // rigs go back under the unit root.
                foreach (Rigidbody child in r.GetComponentsInChildren<Rigidbody>())
                {
                    // Rigidbodies outside the unit's list are moved to the unit root, so the 0.001
                    // scale below does not shrink them with the severed rig.
                    if (child == r || unitSet.Contains(child)) continue;
                    child.transform.SetParent(unitRoot, true);
                }

                // Joints to bodies outside the set are disconnected; joints between severed rigs
                // stay.
                foreach (Joint j in r.GetComponents<Joint>())
                    if (j != null && j.connectedBody != null && !set.Contains(j.connectedBody))
                        j.connectedBody = null;

                r.isKinematic = true;
                // Severed colliders are switched off, so the hidden rigs stop touching anything.
                foreach (Collider c in r.GetComponents<Collider>()) c.enabled = false;
            }

            // Joints on the remaining rigs that hold onto the severed set are freed.
            foreach (Rigidbody r in unitRigs)
            {
                if (r == null || set.Contains(r)) continue;
                foreach (Joint j in r.GetComponents<Joint>())
                    if (j != null && j.connectedBody != null && set.Contains(j.connectedBody)) Disarm(j);
            }

            foreach (Rigidbody r in set)
            {
                if (r == null) continue;
                // The severed rigs are stopped and taken out of physics, then shrunk to 0.001 of
                // their local scale; a severed rig nested under another severed rig shrinks by
                // both factors.
                r.velocity = Vector3.zero;
                r.angularVelocity = Vector3.zero;
                r.isKinematic = true;
                r.detectCollisions = false;
                r.transform.localScale = r.transform.localScale * 0.001f;
            }
        }
    }
}
