/*
 * Builds a strobing skeleton overlay for one unit and drives it from a per-frame call. Tick adds
 * the component on first demand and calls Run, which builds the bone meshes once from the unit's
 * rig colliders and then flips them on and off at short random intervals. Show toggles the bone
 * objects and adds or removes a black colour entry on the unit. Segment turns each rig's colliders
 * into a line segment and radius, and Tube, Sphere and Ring append vertices and triangle indices
 * to shared lists that become one mesh per rig. A static list of running instances lets ForceOff
 * and ClearAll stop them from outside.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    // Shock X-Ray: a bright skeleton that strobes on and off over a shocked unit. The unit's body is
    // tinted black while the skeleton is shown. Each bone is a mesh built from the colliders of one
    // of the unit's body rigs, parented to that rig so it follows the pose.
    public class ShockXRay : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance and created lazily by BoneMat; matFailed stops Shader.Find from
        /// being retried after it once returns null.
        /// </summary>
        private static Material boneMat;
        private static bool matFailed;
        private OverhaulUnit owner;
        /// <summary>
        /// built is set as soon as Build starts, so Build runs at most once per component whether
        /// or not it produced bones; buildFailed records that nothing usable came out.
        /// </summary>
        private bool built;
        private bool buildFailed;
        private bool shown;
        private bool active;
        /// <summary>
        /// Time.time at which the next on/off flip is due; zero forces a flip on the next Run.
        /// </summary>
        private float nextFlip;
        private UnitColorInstance black;
        private UnitColorHandler colors;

        // Unlit alpha-blended, drawn on top of everything so the bones show through the body
        private static Material BoneMat
        {
            get
            {
                if (boneMat == null && !matFailed)
                {
                    var sh = Shader.Find("Hidden/Internal-Colored");
                    if (sh == null) { matFailed = true; return null; }
                    boneMat = new Material(sh)
                    {
                        name = "CO_XRayBones",
                        hideFlags = HideFlags.HideAndDontSave,
                        // draw after the opaque body it crosses
                        renderQueue = 4000,
                    };
                    // Alpha blending with ZTest Always and ZWrite 0 draws the bones over the body
                    // regardless of depth, and Cull Off shows both faces of the open, uncapped
                    // tubes.
                    boneMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    boneMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    boneMat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                    boneMat.SetInt("_ZWrite", 0);
                    boneMat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                    // A warm near-white bone colour.
                    boneMat.SetColor("_Color", new Color(1f, 0.98f, 0.88f, 1f));
                }
                return boneMat;
            }
        }

        // Runs the strobe while the unit is wanted shocked and stops it otherwise.
        public static bool Tick(OverhaulUnit u, bool want)
        {
            // Returns true only while the strobe is wanted and running; a false want stops an
            // active strobe but keeps the component, so a later want reuses the bones already
            // built.
            if (u == null) return false;
            ShockXRay x = u.GetComponent<ShockXRay>();
            if (!want)
            {
                if (x != null && x.active) x.Stop();
                return false;
            }
            // owner is set straight after adding the component, because Build and Show reach the
            // rigs and the colour handler through it.
            if (x == null) { x = u.gameObject.AddComponent<ShockXRay>(); x.owner = u; }
            x.Run();
            return true;
        }

        /// <summary>
        /// Stops every running strobe whose owner's UnitRoot is this transform; the loop walks
        /// backwards because Stop removes entries from live.
        /// </summary>
        public static void ForceOff(Transform root)
        {
            for (int i = live.Count - 1; i >= 0; i--)
            {
                var x = live[i];
                if (x != null && x.owner != null && x.owner.UnitRoot == root) x.Stop();
            }
        }

        public static void ClearAll()
        {
            for (int i = live.Count - 1; i >= 0; i--) if (live[i] != null) live[i].Stop();
        }

        /// <summary>
        /// Instances between their first Run and their Stop or destruction; entries can be
        /// destroyed Unity objects, hence the null checks in the loops.
        /// </summary>
        private static readonly List<ShockXRay> live = new List<ShockXRay>();

        private void Run()
        {
            // The first Run after a stop registers the instance and sets nextFlip to zero, so the
            // bones appear on this same frame.
            if (!active) { active = true; if (!live.Contains(this)) live.Add(this); nextFlip = 0f; }
            if (!built && !buildFailed) Build();
            float now = Time.time;
            if (now >= nextFlip)
            {
                Show(!shown);
                // Sets how long the new state lasts: bones stay visible 0.06 to 0.12 s and hidden
                // 0.05 to 0.10 s, so one on-off cycle takes about 0.11 to 0.22 s.
                nextFlip = now + (shown ? UnityEngine.Random.Range(0.06f, 0.12f) : UnityEngine.Random.Range(0.05f, 0.10f));
            }
        }

        private void Stop()
        {
            active = false;
            // Hiding runs before leaving live, so bones and the black tint are cleared whether
            // Stop comes from Tick, ForceOff or ClearAll.
            Show(false);
            live.Remove(this);
        }

        private void OnDestroy()
        {
            // Drops the destroyed component from live so the static loops no longer reach it.
            live.Remove(this);
        }

        private void Show(bool on)
        {
            // shown is updated even when there are no bones, so Run keeps alternating its on and
            // off timings.
            shown = on;
            for (int i = 0; i < bones.Count; i++)
                if (bones[i] != null && bones[i].activeSelf != on) bones[i].SetActive(on);
            // Exceptions from the colour handler are swallowed; the bones were already toggled
            // above, so visibility still follows the strobe.
            try
            {
                // The handler is found once under UnitRoot and cached; with none found, only bone
                // visibility changes.
                if (colors == null && owner != null) colors = owner.UnitRoot.GetComponentInChildren<UnitColorHandler>();
                if (colors == null) return;
                if (black == null) black = new UnitColorInstance { colorName = "CO_Shock", color = Color.black };
                // Black is applied only when bones exist, so a unit with a failed build is never
                // blackened with nothing drawn over it; every other case removes all "CO_Shock"
                // entries and refreshes the colours.
                if (on && built && bones.Count > 0)
                    colors.SetColor(black, 0.9f);
                else
                {
                    colors.colors.RemoveAll(c => c != null && c.colorName == "CO_Shock");
                    colors.UpdateColors();
                }
            }
            catch
            {
            }
        }

        private void Build()
        {
            // Set before any check so a failed build is not retried on every Run.
            built = true;
            if (owner == null || BoneMat == null) { buildFailed = true; return; }
            var rigs = owner.BodyRigs;
            if (rigs == null) { buildFailed = true; return; }
            try
            {
                if (colors == null) colors = owner.UnitRoot.GetComponentInChildren<UnitColorHandler>();
                if (colors != null)
                {
                    // warm the colour handler with a black entry, then remove it again
                    var warm = new UnitColorInstance { colorName = "CO_Init", color = Color.black };
                    // The entry is applied with 0f and stripped by name straight away, so no
                    // "CO_Init" entry remains in the list.
                    colors.SetColor(warm, 0f);
                    colors.colors.RemoveAll(c => c != null && c.colorName == "CO_Init");
                }
            }
            catch
            {
            }
            // Minimum and maximum bone sizes below are multiplied by the unit's Scale so they stay
            // proportional on large or small units.
            float char_scale = owner.Scale;
            foreach (var r in rigs)
            {
                // A rig whose colliders give no segment gets no bone.
                if (r == null || !Segment(r, out Vector3 a, out Vector3 b, out float radius)) continue;
                bool head = r == owner.head;
                bool body = r == owner.torso;
                var vs = new List<Vector3>(128);
                var ts = new List<int>(384);
                // The head becomes one sphere at the segment midpoint with radius radius*0.78, at
                // least 0.04*scale; radius 0.1 at scale 1 gives 0.078, built from 8 rings and 10
                // segments (99 vertices).
                if (head)
                {
                    // the skull is a plain shell
                    Sphere(vs, ts, (a + b) * 0.5f, Mathf.Max(radius * 0.78f, 0.04f * char_scale), 8, 10);
                }
                else
                {
                    // Bone thickness is about a third of the collider radius, clamped to 0.012 to
                    // 0.06 times scale: radius 0.1 at scale 1 gives 0.032, while radius 0.5 gives
                    // 0.16 and is clamped to 0.06. The tube narrows to 85% at b.
                    float rr = Mathf.Clamp(radius * 0.32f, 0.012f * char_scale, 0.06f * char_scale);
                    Tube(vs, ts, a, b, rr, rr * 0.85f, 8);
                    // joint knobs at both ends of the segment
                    Sphere(vs, ts, a, rr * 1.5f, 5, 6);
                    Sphere(vs, ts, b, rr * 1.4f, 5, 6);
                    if (body)
                    {
                        // rings across the torso so it reads as ribs, not a tube
                        var up = b - a;
                        float len = up.magnitude;
                        // A zero-length torso segment has no direction, so its ribs are skipped.
                        if (len > 0.001f)
                        {
                            var dir = up / len;
                            // Four rings at 30, 45, 60 and 75% of the way from a to b, shrinking
                            // by factors 1, 0.92, 0.84 and 0.76 from a base radius that is the
                            // larger of 0.85*radius and 3*rr.
                            for (int k = 0; k < 4; k++)
                                Ring(vs, ts, Vector3.Lerp(a, b, 0.3f + 0.15f * k), dir,
                                    Mathf.Max(radius * 0.85f, rr * 3f) * (1f - 0.08f * k), rr * 0.6f, 14);
                        }
                    }
                }

                if (vs.Count == 0) continue;
                var mesh = new Mesh { name = "CO_XRayBone" };
                mesh.SetVertices(vs);
                var cols = new Color[vs.Count];
                for (int i = 0;
                    i < cols.Length;
                    i++) cols[i] = Color.white;
                mesh.colors = cols;
                mesh.SetTriangles(ts, 0);
                mesh.RecalculateBounds();
                var go = new GameObject("CO_XRayBone");
                // worldPositionStays false keeps an identity local transform, so the rig-local
                // points from Segment sit on the rig and the bone follows its pose.
                go.transform.SetParent(r.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = BoneMat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                // Bones start hidden; only Show turns them on.
                go.SetActive(false);
                bones.Add(go);
            }

            if (bones.Count == 0) buildFailed = true;
        }

        private readonly List<GameObject> bones = new List<GameObject>();

        // The rig's limb as two points in its own local space, taken from where its colliders sit.
        internal static bool Segment(Rigidbody r, out Vector3 a, out Vector3 b, out float radius)
        {
            // Outputs are zeroed first so a false return leaves them at zero.
            b = a = Vector3.zero;
            radius = 0f;
            var root = r.transform;
            var pts = new List<Vector3>(8);
            float rad = 0f;
            int n = 0;
            foreach (var c in r.GetComponentsInChildren<Collider>(false))
            {
                // Only non-trigger colliders on active objects whose attachedRigidbody is this rig
                // count, so colliders belonging to child rigs are skipped.
                if (c == null || c.isTrigger || c.attachedRigidbody != r) continue;
                var t = c.transform;
                if (c is CapsuleCollider cap)
                {
                    var dir = cap.direction == 0 ? Vector3.right : (cap.direction == 1 ? Vector3.up : Vector3.forward);
                    // Capsule end points are the centres of its two end caps: height 1 and radius
                    // 0.2 give half = 0.3 along the chosen axis; a capsule no longer than its
                    // diameter clamps to zero and yields one point twice.
                    float half = Mathf.Max(0f, cap.height * 0.5f - cap.radius);
                    // Each point goes from collider space to world and then into the rig's local
                    // space, the space the bone GameObject uses.
                    pts.Add(root.InverseTransformPoint(t.TransformPoint(cap.center + dir * half)));
                    pts.Add(root.InverseTransformPoint(t.TransformPoint(cap.center - dir * half)));
                    // The radius is scaled by the collider's largest lossy scale over the rig's,
                    // putting it in rig-local units; the 1e-4 floor avoids dividing by zero.
                    rad += cap.radius * MaxScale(t) / Mathf.Max(1e-4f, MaxScale(root));
                }
                else if (c is BoxCollider box)
                {
                    // a box is modelled as a spine along its longest axis
                    var s = box.size;
                    // A box is reduced to its longest half-axis: size (0.2, 0.6, 0.3) picks y, so
                    // dir = (0, 0.3, 0), the end points lie ±0.255 from the centre, and thickness
                    // min(0.2, 0.3) = 0.2 adds 0.1 to the radius.
                    Vector3 dir = s.x >= s.y && s.x >= s.z ? new Vector3(s.x * 0.5f, 0f, 0f)
                        : (s.y >= s.z ? new Vector3(0f, s.y * 0.5f, 0f) : new Vector3(0f, 0f, s.z * 0.5f));
                    float thick = dir.x != 0f ? Mathf.Min(s.y, s.z) : (dir.y != 0f ? Mathf.Min(s.x, s.z) : Mathf.Min(s.x, s.y));
                    pts.Add(root.InverseTransformPoint(t.TransformPoint(box.center + dir * 0.85f)));
                    pts.Add(root.InverseTransformPoint(t.TransformPoint(box.center - dir * 0.85f)));
                    rad += thick * 0.5f * MaxScale(t) / Mathf.Max(1e-4f, MaxScale(root));
                }
                else if (c is SphereCollider sp)
                {
                    var ctr = root.InverseTransformPoint(t.TransformPoint(sp.center));
                    // A sphere adds its centre twice; when it is the rig's only collider, a and b
                    // coincide, Tube adds nothing and the limb is drawn only as its end knobs.
                    pts.Add(ctr); pts.Add(ctr);
                    rad += sp.radius * MaxScale(t) / Mathf.Max(1e-4f, MaxScale(root));
                }
                else continue;
                // Only capsules, boxes and spheres reach here, so other collider types do not
                // count toward n.
                n++;
            }

            if (n == 0) return false;
            // the two furthest-apart points are the limb's ends
            float best = -1f;
            // Every pair is compared, including each point with itself, so a and b are set from
            // pts whenever n > 0; ties keep the first pair found.
            for (int i = 0; i < pts.Count; i++)
            for (int j = i; j < pts.Count; j++)
            {
                float d = (pts[i] - pts[j]).sqrMagnitude;
                if (d > best) { best = d; a = pts[i]; b = pts[j]; }
            }

            // The radius is the mean over counted colliders; a zero mean returns false and the rig
            // gets no bone.
            radius = rad / n;
            return radius > 0f;
        }

        private static float MaxScale(Transform t)
        {
            // Uses absolute values so a mirrored, negative scale still gives a positive size.
            var s = t.lossyScale;
            return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
        }

        private static void Basis(Vector3 axis, out Vector3 u, out Vector3 v)
        {
            // Up is crossed with the axis unless the axis lies within about 26 degrees of vertical
            // (|y| ≥ 0.9), where right is used so the cross product does not shrink toward zero; u
            // and v end up unit length and perpendicular to the axis and to each other.
            u = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            v = Vector3.Cross(axis, u).normalized;
        }

        // tapered tube along a->b with the given number of sides
        internal static void Tube(List<Vector3> vs, List<int> ts, Vector3 a, Vector3 b, float ra, float rb, int sides)
        {
            var axis = b - a;
            // Zero-length segments add nothing.
            if (axis.sqrMagnitude < 1e-8f) return;
            Basis(axis.normalized, out var u, out var v);
            // Vertices are interleaved, 2i on the circle at a and 2i+1 on the circle at b, and
            // indices are offset by the list's earlier count so many shapes can share one mesh.
            int start = vs.Count;
            for (int i = 0; i < sides; i++)
            {
                float ang = (i / (float)sides) * Mathf.PI * 2f;
                var o = u * Mathf.Cos(ang) + v * Mathf.Sin(ang);
                vs.Add(a + o * ra);
                vs.Add(b + o * rb);
            }

            for (int i = 0; i < sides; i++)
            {
                // The modulo joins the last side back to the first; 8 sides give 16 vertices and
                // 16 triangles, with no end caps.
                int p = start + i * 2, q = start + ((i + 1) % sides) * 2;
                ts.Add(p); ts.Add(q); ts.Add(p + 1);
                ts.Add(p + 1); ts.Add(q); ts.Add(q + 1);
            }
        }

        private static void Sphere(List<Vector3> vs, List<int> ts, Vector3 c, float r, int rings, int segs)
        {
            int start = vs.Count;
            // Builds a (rings+1) by (segs+1) latitude-longitude grid with its poles on local y;
            // the last column repeats the first, so 5 rings and 6 segments give 42 vertices and 60
            // triangles.
            for (int i = 0; i <= rings; i++)
            {
                float th = (i / (float)rings) * Mathf.PI;
                float st = Mathf.Sin(th), ct = Mathf.Cos(th);
                for (int j = 0; j <= segs; j++)
                {
                    float ph = (j / (float)segs) * Mathf.PI * 2f;
                    vs.Add(c + new Vector3(st * Mathf.Cos(ph), ct, st * Mathf.Sin(ph)) * r);
                }
            }

            for (int i = 0; i < rings; i++)
            for (int j = 0; j < segs; j++)
            {
                // q is the same column one ring further down.
                int p = start + i * (segs + 1) + j, q = p + segs + 1;
                ts.Add(p); ts.Add(q); ts.Add(p + 1);
                ts.Add(p + 1); ts.Add(q); ts.Add(q + 1);
            }
        }

        // a ring of thin tube segments around the axis, lying in the plane across it
        private static void Ring(List<Vector3> vs, List<int> ts, Vector3 c, Vector3 axis, float R, float r, int segs)
        {
            Basis(axis, out var u, out var v);
            // Approximates a circle of radius R with segs straight 4-sided tubes of thickness r;
            // 14 segments add 112 vertices.
            for (int i = 0; i < segs; i++)
            {
                float a = (i / (float)segs) * Mathf.PI * 2f;
                float b = ((i + 1) / (float)segs) * Mathf.PI * 2f;
                var p = c + (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * R;
                var q = c + (u * Mathf.Cos(b) + v * Mathf.Sin(b)) * R;
                Tube(vs, ts, p, q, r, r, 4);
            }
        }
    }
}
