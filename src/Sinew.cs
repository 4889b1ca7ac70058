/*
 * Draws a flesh-coloured tube between anchor points on two transforms, refitting it each frame and
 * snapping it with blood and sound once it is stretched too far or lives too long. Make builds the
 * object and stores both anchors in the local space of their transforms; LateUpdate places one
 * shared unit mesh and scales it to the current gap.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    // A fleshy tube between two connected points that stretches and snaps.
    public class Sinew : MonoBehaviour
    {
        static Mesh tube;
        Transform a, b;
        Vector3 la, lb;
        float radius, snapAt, rest, until;
        bool snapped;

        public static void Make(Transform from, Vector3 fromWorld, Transform to, Vector3 toWorld,
                                float radius, float snapStretch, float life)
        {
            Material flesh = Gore.Flesh;
            if (flesh == null || from == null || to == null) return;
            var go = new GameObject("CO_Sinew"); go.layer = to.gameObject.layer;
            go.AddComponent<MeshFilter>().sharedMesh = Tube;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = flesh;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var s = go.AddComponent<Sinew>();
            // Anchors are stored in local space so the tube follows both bodies as they move or
            // rotate.
            s.a = from; s.b = to; s.la = from.InverseTransformPoint(fromWorld); s.lb = to.InverseTransformPoint(toWorld);
            // Rest length is floored at 0.01 so width and snap math never work with a zero gap.
            s.radius = radius; s.rest = Mathf.Max(0.01f, Vector3.Distance(fromWorld, toWorld));
            s.snapAt = s.rest + snapStretch; s.until = Time.time + life;
            // Fitting right away stops the tube from showing for one frame at the origin with unit
            // scale.
            s.LateUpdate();
        }

        // unit tube along +z: a six-sided ring narrowing slightly in the middle
        static Mesh Tube
        {
            get
            {
                // Built once and shared by every sinew, since each differs only by its transform.
                if (tube != null) return tube;
                var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
                // Six sides and five vertex rings give 30 vertices and 48 triangles.
                int sides = 6, rings = 4;
                for (int r = 0; r <= rings; r++)
                {
                    float z = (float)r / rings;
                    // The radius is 1 at both ends and 0.55 at the middle (z = 0.5).
                    float bulge = 1f - 0.45f * Mathf.Sin(z * Mathf.PI);
                    for (int s = 0; s < sides; s++)
                    {
                        float ang = (float)s / sides * Mathf.PI * 2f;
                        v.Add(new Vector3(Mathf.Cos(ang) * bulge, Mathf.Sin(ang) * bulge, z));
                        uv.Add(new Vector2((float)s / sides, z));
                    }
                }
                for (int r = 0; r < rings; r++)
                    for (int s = 0; s < sides; s++)
                    {
                        // The modulo wraps the last side back to the first, closing each ring.
                        int a0 = r * sides + s, a1 = r * sides + (s + 1) % sides;
                        t.Add(a0); t.Add(a1 + sides); t.Add(a0 + sides);
                        t.Add(a0); t.Add(a1); t.Add(a1 + sides);
                    }
                tube = new Mesh { name = "CO_SinewTube" };
                tube.SetVertices(v); tube.SetUVs(0, uv); tube.SetTriangles(t, 0);
                tube.RecalculateNormals(); tube.RecalculateBounds();
                return tube;
            }
        }

        void LateUpdate()
        {
            if (snapped) return;
            // An end that is destroyed or whose object is no longer active in the hierarchy
            // removes the sinew without a snap.
            if (a == null || b == null || !b.gameObject.activeInHierarchy)
            { Destroy(gameObject); return; }
            Vector3 pa = a.TransformPoint(la), pb = b.TransformPoint(lb);
            Vector3 d = pb - pa;
            float len = d.magnitude;
            // Stretching past rest plus snapStretch or reaching the end of life both snap the
            // tube.
            if (len > snapAt || Time.time > until) { Snap(pa, pb, d); return; }
            if (len < 0.0001f) return;
            // Width falls with the square root of stretch: at four times rest length it is half
            // the radius; compression never thickens it.
            float width = radius * Mathf.Sqrt(rest / Mathf.Max(rest, len)); // slimmer as it stretches
            transform.SetPositionAndRotation(pa, Quaternion.LookRotation(d / len));
            // The unit mesh runs 0 to 1 along z, so scaling z by the length spans exactly from
            // anchor a to anchor b.
            transform.localScale = new Vector3(width, width, len);
        }

        void Snap(Vector3 pa, Vector3 pb, Vector3 d)
        {
            // The flag stops LateUpdate from snapping again before Destroy takes effect.
            snapped = true;
            Vector3 mid = Vector3.Lerp(pa, pb, Random.Range(0.3f, 0.7f));
            BloodFX fx = BloodFX.Instance;
            if (fx != null && Cfg.BloodEnabled.Value)
                fx.Squirt(mid, d.sqrMagnitude > 0.0001f ? -d.normalized : Vector3.down, Vector3.zero, 0.25f);
            Sfx.Play(Sfx.Kind.Squish, mid, 0.35f, 0f);
            Destroy(gameObject);
        }
    }
}
