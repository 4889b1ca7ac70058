/*
 * Builds a four-engine bomber out of Unity primitive meshes and returns its root object, and also
 * makes a dust trail for vehicles. Build first calls Mats, then places every piece through Part,
 * which reuses one cached mesh per primitive type from Mesh. The materials are created once and
 * shared by every bomber and dust trail made afterwards, so editing one changes them all.
 * Propeller hubs go into a caller-supplied list so the caller can spin them; each hub holds a
 * spinner and three blades as children.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CinematicOverhaul
{
    /// <summary>
    /// A four-engine bomber built from primitives: dark theatre green, a glazed nose,
    /// a capsule fuselage, straight tapered wings, cylinder nacelles with three-bladed
    /// propellers, a tail, and wing-tip trails.
    /// </summary>
    internal static class BomberModel
    {
        /// <summary>
        /// One mesh per primitive type; an entry whose mesh Unity has destroyed compares equal to
        /// null and is rebuilt on the next request.
        /// </summary>
        private static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material body, belly, glass, metal, prop, trail;

        internal static Mesh Mesh(PrimitiveType t)
        {
            Mesh m;
            if (meshes.TryGetValue(t, out m) && m != null) return m;
            // A throwaway primitive is created only to take its mesh; DestroyImmediate removes it
            // at once so it is never rendered, and the mesh reference is kept in the cache.
            GameObject g = GameObject.CreatePrimitive(t);
            m = g.GetComponent<MeshFilter>().sharedMesh;
            Object.DestroyImmediate(g);
            meshes[t] = m;
            return m;
        }

        internal static Material Mat(Color c, float smooth, float metallic)
        {
            // Uses Standard if it is found, else the fallbacks; gloss and metallic are only set
            // when the chosen shader has those properties, so the fallbacks keep just the colour.
            Material m = new Material(Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Sprites/Default"));
            m.color = c;
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smooth);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            return m;
        }

        /// <summary>
        /// Unlike CreatePrimitive, this adds no collider; SetParent with false makes pos, euler and
        /// scale relative to the parent.
        /// </summary>
        internal static Transform Part(Transform parent, PrimitiveType t, Vector3 pos, Vector3 euler, Vector3 scale, Material m)
        {
            GameObject g = new GameObject(t.ToString());
            Transform tr = g.transform;
            tr.SetParent(parent, false);
            tr.localPosition = pos;
            tr.localRotation = Quaternion.Euler(euler);
            tr.localScale = scale;
            g.AddComponent<MeshFilter>().sharedMesh = Mesh(t);
            MeshRenderer r = g.AddComponent<MeshRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = ShadowCastingMode.On;
            r.receiveShadows = true;
            return tr;
        }

        private static void Mats()
        {
            // body doubles as the flag for all six materials, so they are built together on the
            // first call.
            if (body != null) return;
            body = Mat(new Color(0.33f, 0.37f, 0.23f), 0.32f, 0.15f);      // dark theatre green
            belly = Mat(new Color(0.46f, 0.49f, 0.45f), 0.30f, 0.15f);     // underside, lighter
            glass = Mat(new Color(0.12f, 0.18f, 0.23f), 0.92f, 0.4f);      // cockpit / nose glaze
            metal = Mat(new Color(0.13f, 0.13f, 0.12f), 0.45f, 0.6f);      // engine cowls, spinners
            prop = Mat(new Color(0.07f, 0.07f, 0.07f), 0.3f, 0.3f);        // propeller blades
            // trails: alpha-blended particle shader if available, else Sprites/Default
            trail = new Material(Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Particles/Alpha Blended") ?? Shader.Find("Sprites/Default"));
        }

        /// <summary>Low dust trail streaming behind a moving vehicle.</summary>
        internal static TrailRenderer DustTrail(Transform parent)
        {
            Mats();
            GameObject g = new GameObject("dust");
            g.transform.SetParent(parent, false);
            TrailRenderer tr = g.AddComponent<TrailRenderer>();
            tr.sharedMaterial = trail;
            tr.time = 0.55f;
            tr.minVertexDistance = 0.4f;
            // Width grows from 0.16 at the head to 0.45 at the tail while alpha fades from 0.40 to
            // 0.
            tr.widthCurve = new AnimationCurve(new Keyframe(0f, 0.16f), new Keyframe(1f, 0.45f));
            tr.startColor = new Color(0.55f, 0.5f, 0.42f, 0.40f);
            tr.endColor = new Color(0.6f, 0.56f, 0.5f, 0f);
            tr.shadowCastingMode = ShadowCastingMode.Off;
            tr.receiveShadows = false;
            return tr;
        }

        /// <summary>
        /// The nose faces +Z: nose glazing sits at z 6.85 and tail glazing at -7.35. props may be
        /// null.
        /// </summary>
        internal static GameObject Build(List<Transform> props)
        {
            Mats();
            GameObject root = new GameObject("CO_Bomber");
            Transform t = root.transform;

            // fuselage and its underside
            Part(t, PrimitiveType.Capsule, new Vector3(0, 0, 0), new Vector3(90, 0, 0), new Vector3(1.75f, 7.3f, 1.75f), body);
            Part(t, PrimitiveType.Capsule, new Vector3(0, -0.35f, -0.3f), new Vector3(90, 0, 0), new Vector3(1.45f, 6.4f, 1.2f), belly);
            // nose glazing, canopy, dorsal and ventral turrets, tail glazing
            Part(t, PrimitiveType.Sphere, new Vector3(0, 0.05f, 6.85f), Vector3.zero, new Vector3(1.35f, 1.3f, 1.5f), glass);
            Part(t, PrimitiveType.Sphere, new Vector3(0, 0.75f, 4.3f), Vector3.zero, new Vector3(1.05f, 0.8f, 2.0f), glass);
            Part(t, PrimitiveType.Sphere, new Vector3(0, 0.9f, 1.1f), Vector3.zero, new Vector3(0.85f, 0.65f, 0.85f), glass);
            Part(t, PrimitiveType.Sphere, new Vector3(0, -0.9f, -1.6f), Vector3.zero, new Vector3(0.8f, 0.8f, 0.8f), glass);
            Part(t, PrimitiveType.Sphere, new Vector3(0, 0.2f, -7.35f), Vector3.zero, new Vector3(0.62f, 0.62f, 0.85f), glass);
            // bomb-bay doors (dark seams along the belly)
            Part(t, PrimitiveType.Cube, new Vector3(0, -0.86f, 0.7f), Vector3.zero, new Vector3(1.05f, 0.06f, 3.7f), metal);

            // straight tapered wings with two nacelles each (inboard and outboard)  +X starboard / -X port
            for (int s = -1; s <= 1; s += 2)
            {
                // s is -1 (port) then +1 (starboard); the X offset, yaw and roll all flip sign
                // with s so the two wings mirror each other.
                Part(t, PrimitiveType.Cube, new Vector3(s * 6.0f, -0.12f, 1.1f), new Vector3(0, -s * 2, s * 3), new Vector3(11.2f, 0.30f, 3.1f), body);
                Part(t, PrimitiveType.Cube, new Vector3(s * 12.1f, 0.20f, 0.8f), new Vector3(0, -4 * s, s * 3), new Vector3(1.8f, 0.24f, 2.1f), body); // tips
                for (int n = 0; n < 2; n++)   // nacelle pair: inboard x3.4 and outboard x6.8
                {
                    // Inboard (n 0) sits at x 3.4 at full size; outboard (n 1) sits at x 6.8,
                    // slightly higher and further back, scaled by 0.9.
                    float ax = s * (n == 0 ? 3.4f : 6.8f);
                    float ay = n == 0 ? -0.10f : 0.05f;
                    float az = n == 0 ? 2.3f : 2.0f;
                    float sc = n == 0 ? 1.0f : 0.9f;
                    Part(t, PrimitiveType.Cylinder, new Vector3(ax, ay, az), new Vector3(90, 0, 0), new Vector3(0.95f * sc, 1.6f * sc, 0.95f * sc), body);
                    // The nacelle cylinder is turned onto Z and is 2 × 1.6·sc long, so its front
                    // is at az + 1.6·sc; the ring at az + 1.65·sc and the hub at az + 1.85·sc sit
                    // just ahead. Inboard example: 2.3 → 3.95 → 4.15.
                    Part(t, PrimitiveType.Cylinder, new Vector3(ax, ay, az + 1.65f * sc), new Vector3(90, 0, 0), new Vector3(1.0f * sc, 0.12f, 1.0f * sc), metal); // cowl ring
                    // prop hub and blades (blades rotate as one)
                    Transform hub = new GameObject("prop").transform;
                    hub.SetParent(t, false);
                    hub.localPosition = new Vector3(ax, ay, az + 1.85f * sc);
                    // The three blades repeat every 120°, so a random 0–120° start covers every
                    // distinct pose and keeps the propellers out of step.
                    hub.localRotation = Quaternion.Euler(0, 0, Random.Range(0f, 120f));
                    Part(hub, PrimitiveType.Sphere, Vector3.zero, Vector3.zero, new Vector3(0.36f, 0.36f, 0.5f), metal);          // spinner
                    for (int b = 0; b < 3; b++)
                    {
                        Transform blade = new GameObject("blade").transform;
                        blade.SetParent(hub, false);
                        // Each blade pivot turns by b × 120° about the hub's Z axis; the cube is
                        // pushed 0.78·sc out along the pivot's Y so its root meets the spinner,
                        // and the 18° Y turn gives the blade pitch.
                        blade.localRotation = Quaternion.Euler(0, 0, b * 120f);
                        Part(blade, PrimitiveType.Cube, new Vector3(0, 0.78f * sc, 0), new Vector3(0, 18, 0), new Vector3(0.2f, 1.5f * sc, 0.05f), prop);
                    }
                    // Only the hub is handed out, so turning it about its local Z axis spins the
                    // spinner and all three blades together.
                    if (props != null) props.Add(hub);
                }
                // trail at the wing tip
                GameObject tg = new GameObject("trail");
                tg.transform.SetParent(t, false);
                // Sits at x 12.9, just past the wing tip piece at 12.1.
                tg.transform.localPosition = new Vector3(s * 12.9f, 0.25f, 0.2f);
                TrailRenderer tr = tg.AddComponent<TrailRenderer>();
                tr.sharedMaterial = trail;
                tr.time = 1.6f;
                tr.minVertexDistance = 0.8f;
                tr.widthMultiplier = 0.22f;
                tr.startColor = new Color(1, 1, 1, 0.26f);
                tr.endColor = new Color(1, 1, 1, 0f);
                tr.shadowCastingMode = ShadowCastingMode.Off;
                tr.receiveShadows = false;
            }

            // tail: horizontal and vertical stabilizers
            Part(t, PrimitiveType.Cube, new Vector3(0, 0.25f, -6.35f), Vector3.zero, new Vector3(7.6f, 0.20f, 1.75f), body);
            // The fin leans back by tilting 10° about X.
            Part(t, PrimitiveType.Cube, new Vector3(0, 1.55f, -6.25f), new Vector3(-10, 0, 0), new Vector3(0.24f, 2.8f, 2.3f), body);
            return root;
        }
    }
}
