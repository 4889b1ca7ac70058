using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    // Finding and keeping a place to stand behind solid cover from a threat.
    // A spot is claimed so two units do not crowd behind the same wall.
    static class Cover
    {
        /// <summary>
        /// Claims hold one spot per unit; Find replaces the unit's previous claim, and entries
        /// whose unit is null are dropped on any Release.
        /// </summary>
        struct Claim { public OverhaulUnit by; public Vector3 spot; }
        static readonly List<Claim> claims = new List<Claim>();
        static readonly RaycastHit[] rh = new RaycastHit[16];

        static int raysFrame, rays;

        // Raycasts are budgeted per frame. Each search costs up to thirty
        // candidates, a ground ray and two line-of-sight rays apiece.
        static bool Budget(int need)
        {
            if (Time.frameCount != raysFrame) { raysFrame = Time.frameCount; rays = 0; }
            // Over 260 rays in a frame the request is refused whole, not partly served.
            if (rays + need > 260) return false;
            rays += need; return true;
        }

        static bool SolidRay(Vector3 from, Vector3 dir, float dist, out float hitDist)
        {
            hitDist = 0f;
            int n = Physics.RaycastNonAlloc(from, dir, rh, dist, BloodFX.EnvMask, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var h = rh[i];
                var col = h.collider;
                // Only static, non-trigger environment surfaces count as cover; anything with a
                // rigidbody is ignored.
                if (col == null || col.attachedRigidbody != null || col.isTrigger) continue;
                if (h.distance < best && BloodFX.IsSurface(col)) best = h.distance;
            }
            if (best < float.MaxValue) { hitDist = best; return true; }
            return false;
        }

        public static void Release(OverhaulUnit u)
        {
            for (int i = claims.Count - 1; i >= 0; i--)
                if (claims[i].by == u || claims[i].by == null) claims.RemoveAt(i);
        }

        public static void ClearAll() => claims.Clear();

        static bool Taken(Vector3 p, OverhaulUnit me, float r)
        {
            for (int i = 0; i < claims.Count; i++)
                if (claims[i].by != me && claims[i].by != null && (claims[i].spot - p).sqrMagnitude < r * r) return true;
            return false;
        }

        // A standing spot behind something solid that breaks the straight line
        // to the enemy at chest height. 'shoot' demands the line is clear at
        // head height, so the man can still fire over it. Closer spots, lower
        // walls and an open line over the top score better.
        public static bool Find(OverhaulUnit u, Vector3 threat, float radius, bool shoot, float preferDist,
            out Vector3 spot)
        {
            spot = Vector3.zero;
            // Costs a flat 70 rays of budget whether or not a spot is found.
            if (u == null || u.torso == null || !Budget(70)) return false;
            float s = u.Scale;
            Vector3 from = u.Position;
            // One floor for the whole pass, taken from the ground under the fighter.
            float floor = BloodFX.GroundBelow(from + Vector3.up * 0.5f * s, 3f * s, out var under, out _)
                ? under.y
                : from.y - 0.9f * s;
            float best = float.MinValue;
            bool found = false;
            // Ten directions with a small random twist, each sampled at 40%, 70% and full radius:
            // 30 candidates.
            float[] rings = { 0.4f, 0.7f, 1f };
            for (int d = 0; d < 10; d++)
            {
                float ang = d / 10f * Mathf.PI * 2f + Random.value * 0.3f;
                var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                for (int ri = 0; ri < rings.Length; ri++)
                {
                    var p = from + dir * radius * rings[ri];
                    if (!BloodFX.GroundBelow(new Vector3(p.x, floor + 2.5f * s, p.z), 5f * s, out var g, out var n)) continue;
                    if (n.y < 0.7f) continue; // too steep to stand on
                    var toT = OverhaulUnit.Flat(threat - g);
                    float len = toT.magnitude;
                    if (len < 3f * s) continue; // too close to the threat
                    toT /= len;
                    // The chest ray is capped at 2.2 units (scaled), so only a wall close in front
                    // counts; a lower score for a farther wall favours hugging it.
                    if (!SolidRay(g + Vector3.up * 0.55f * s, toT, Mathf.Min(2.2f * s, len), out float wallHigh)) continue;
                    if (wallHigh < 0.25f * s) continue; // no room in front of the wall
                    bool clear = !SolidRay(g + Vector3.up * 1.55f * s, toT, Mathf.Min(6f * s, len), out _);
                    if (shoot && !clear) continue;
                    if (Taken(g, u, 1.1f * s)) continue;
                    float close = OverhaulUnit.Flat(g - from).magnitude;
                    // With radius 10, a spot 5 away behind a wall at 1.1 units (scale 1) with a
                    // clear line scores 2 − 0.5 − 0.3 + 0.4 = 1.6 before range weighting.
                    float score = 2f - close / radius - (wallHigh / (2.2f * s)) * 0.6f + (clear ? 0.4f : 0f);
                    // Range preference: a stalemate duelist wants to be where
                    // his gun still has something to reach, not just anywhere
                    // the wall is long.
                    score = preferDist > 0f
                        ? score - Mathf.Abs(len - preferDist) / Mathf.Max(1f, preferDist) * 1.2f
                        : score + Mathf.Clamp01((len - 6f * s) / (20f * s)) * 0.5f;
                    if (score <= best) continue;
                    best = score;
                    found = true;
                    // Move up to just short of the wall.
                    spot = g + toT * Mathf.Max(0f, wallHigh - 0.45f * s);
                }
            }
            if (found)
            {
                Release(u);
                claims.Add(new Claim { by = u, spot = spot });
            }
            return found;
        }

        // Whether the spot still has solid between it and the threat at chest
        // height. Out of ray budget, the spot is assumed to hold.
        public static bool StillCovers(OverhaulUnit u, Vector3 spot, Vector3 threat)
        {
            if (!Budget(1)) return true;
            var d = OverhaulUnit.Flat(threat - spot);
            float len = d.magnitude;
            // Inside 2.5 units (scaled) of the threat no spot counts as cover.
            if (len < 2.5f * u.Scale) return false;
            return SolidRay(spot + Vector3.up * 0.55f * u.Scale, d / len, Mathf.Min(2.4f * u.Scale, len), out _);
        }
    }
}
