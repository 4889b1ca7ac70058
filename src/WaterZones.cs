using System;
using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    /// <summary>
    /// Finds the water of the current map: colliders of Water components, and any renderer
    /// or trigger volume named like water.
    /// </summary>
    internal static class WaterZones
    {
        /// <summary>
        /// Water render queues differ per map, and renderers drawn before the water are
        /// covered by it. Particles and stains must draw above the water surface,
        /// sinking effects must go under it.
        /// </summary>
        public static int WaterQueue = 3000;

        /// <summary>
        /// Footprint of one water volume: top is always the bounds' max y, and stream is a flat
        /// current that stays zero when the volume has none.
        /// </summary>
        private struct Zone
        {
            public Bounds b;
            public float top;
            public Vector3 stream;
        }

        private static readonly List<Zone> zones = new List<Zone>();
        private static readonly HashSet<int> waterColliders = new HashSet<int>();
        /// <summary>Average color of the water's own renderer materials.</summary>
        public static Color WaterTint = new Color(0.25f, 0.6f, 0.6f, 1f);
        private static readonly string[] TintProps = { "_Color", "_BaseColor", "_WaterColor",
            "_ShallowColor", "_DeepColor", "_MainColor", "_TintColor", "_ColorShallow" };

        /// <summary>Any renderer or plane named like water counts as water.</summary>
        private static readonly string[] Words = {
            "water", "ocean", "sea", "lake", "river", "pond", "swamp", "lagoon" };
        /// <summary>"waterfall" contains "water", those assets are falling streams, not lagoons.</summary>
        private static readonly string[] NotWords = {
            "waterfall", "fountain", "bottle", "bucket", "well", "mill", "splash", "drop", "particle", "fx" };

        // Radii of the concentric probe rings used when no water zone is close enough.
        private static readonly float[] RingRadii = { 2f, 3.5f, 5f, 7f, 9.5f, 12.5f, 16f, 20f, 25f, 31f, 38f, 45f, 55f };
        /// <summary>
        /// Cached open-water test per one-meter cell: 1 means open, 0 means blocked. It is emptied
        /// on every Refresh and Clear, and wholesale once it passes 60000 entries.
        /// </summary>
        private static readonly Dictionary<long, sbyte> openCells = new Dictionary<long, sbyte>(4096);
        private static readonly RaycastHit[] openHits = new RaycastHit[16];
        private static bool pirate;
        private static float pirateLevel;

        /// <summary>Whether this map has any open water. Callers use it to skip water logic
        /// that only matters near open water.</summary>
        public static bool Any => zones.Count > 0;

        /// <summary>
        /// Rebuilds every cache from the current scene, so zones from an earlier map never survive.
        /// An exception stops the scan and keeps whatever zones were found before it.
        /// </summary>
        public static void Refresh()
        {
            openCells.Clear();
            zones.Clear();
            waterColliders.Clear();
            WaterSurface.Clear();
            pirate = false;
            Color tint = Color.black;
            int tinted = 0;
            // Stays -1 when no water material was seen, and WaterQueue then falls back to 3000.
            int queue = -1;
            try
            {
                foreach (Water w in UnityEngine.Object.FindObjectsOfType<Water>())
                {
                    if (w == null) continue;
                    foreach (Collider c in w.GetComponents<Collider>())
                    {
                        if (c == null || !c.enabled) continue;
                        // Every enabled Water collider counts for IsWater and the surface shape,
                        // even when it is too small to become a zone.
                        waterColliders.Add(c.GetInstanceID());
                        WaterSurface.AddCollider(c);
                        Bounds b = c.bounds;
                        // Colliders under 1 m in x or z give no zone.
                        if (b.size.x < 1f || b.size.z < 1f) continue;
                        Vector3 flow = Vector3.zero;
                        if (Mathf.Abs(w.streamForce) > 0.001f)
                        {
                            Vector3 f = w.transform.forward;
                            f.y = 0f;
                            if (f.sqrMagnitude > 0.0001f)
                                flow = f.normalized * Mathf.Sign(w.streamForce)
                                    * Mathf.Clamp(0.15f + Mathf.Abs(w.streamForce) * 0.0004f, 0.15f, 0.7f);
                        }
                        zones.Add(new Zone { b = b, top = b.max.y, stream = flow });
                    }
                }

                // Maps with pirate water draw their visible surface through PirateWaterManager.
                // Whether it is active, and its water level, are recorded once here.
                try
                {
                    PirateWaterManager pw = PirateWaterManager.Instance;
                    if (pw != null && pw.isActiveAndEnabled)
                    {
                        pirate = true;
                        pirateLevel = pw.WaterLevel;
                    }
                }
                catch { pirate = false; }

                foreach (Renderer r in UnityEngine.Object.FindObjectsOfType<Renderer>())
                {
                    if (r == null || !r.enabled) continue;
                    if (r is ParticleSystemRenderer) continue;
                    // A renderer counts when it is named like water or carries a Water component.
                    if (!Matches(r.gameObject.name) && r.GetComponent<Water>() == null) continue;
                    LearnLook(r, ref tint, ref tinted, ref queue);
                    WaterSurface.AddRenderer(r);
                    Bounds b = r.bounds;
                    // Narrow renderers still feed the tint, the queue and the surface shape, but
                    // give no zone.
                    if (b.size.x < 2f || b.size.z < 2f) continue;
                    zones.Add(new Zone { b = b, top = b.max.y });
                }
                // Trigger volumes named like water count as water as well.
                foreach (Collider c in UnityEngine.Object.FindObjectsOfType<Collider>())
                {
                    if (c == null || !c.enabled || !c.isTrigger) continue;
                    if (!Matches(c.gameObject.name)) continue;
                    Bounds b = c.bounds;
                    if (b.size.x < 2f || b.size.z < 2f) continue;
                    WaterSurface.AddCollider(c);
                    zones.Add(new Zone { b = b, top = b.max.y });
                }
                // The highest render queue among the water materials.
                WaterQueue = queue > 0 ? queue : 3000;
                if (tinted > 0)
                {
                    // Mean of the sampled tints, always made opaque.
                    Color t = tint / tinted;
                    t.a = 1f;
                    WaterTint = t;
                }
                if (zones.Count > 0)
                    Plugin.Log.LogInfo("Water: found " + zones.Count + " water surface(s) on this map ("
                        + WaterSurface.Sources + " shaped, " + WaterSurface.MeshCells + " sloped cells).");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Water scan: " + e.Message); }
        }

        private static void LearnLook(Renderer r, ref Color sum, ref int n, ref int queue)
        {
            try
            {
                Material m = r.sharedMaterial;
                if (m == null) return;
                // Every water material raises the queue, even one without any tint property.
                queue = Mathf.Max(queue, m.renderQueue);
                for (int i = 0; i < TintProps.Length; i++)
                {
                    if (!m.HasProperty(TintProps[i])) continue;
                    Color c = m.GetColor(TintProps[i]);
                    // Near-black colors are skipped, and only the first usable property of each
                    // material counts, so the order of TintProps sets the priority.
                    if (c.r + c.g + c.b > 0.05f)
                    {
                        sum += c;
                        n++;
                        break;
                    }
                }
            }
            catch { }
        }

        /// <summary>Current of the water at this point. Zero where there is none.</summary>
        public static Vector3 StreamAt(Vector3 p)
        {
            // The sheet's own current first; volumes that have none get the coarse flow
            // of their Water component.
            if (zones.Count > 0 && WaterSurface.Downhill(p, out Vector3 f)) return f;
            // The first zone whose footprint holds the point and that has a current wins. Height
            // is not checked here.
            for (int i = 0; i < zones.Count; i++)
            {
                Zone z = zones[i];
                if (p.x >= z.b.min.x && p.x <= z.b.max.x && p.z >= z.b.min.z && p.z <= z.b.max.z
                    && z.stream.sqrMagnitude > 0f)
                    return z.stream;
            }
            return Vector3.zero;
        }

        private static bool Matches(string name)
        {
            // "Water_Well" would match "water" alone; the excluded words rule such names out.
            if (string.IsNullOrEmpty(name)) return false;
            // Lowercased, so matching ignores case.
            string n = name.ToLowerInvariant();
            bool hit = false;
            for (int i = 0; i < Words.Length; i++)
                if (n.Contains(Words[i])) { hit = true; break; }
            if (!hit) return false;
            for (int i = 0; i < NotWords.Length; i++)
                if (n.Contains(NotWords[i])) return false;
            return true;
        }

        /// <summary>Water surface height at this point, when the point is over a water
        /// volume of this map.</summary>
        public static bool SurfaceAt(Vector3 p, out float top)
        {
            top = 0f;
            // -2 means the surface shape has not been asked yet. It is asked at most once per call
            // and reused for every zone. 0 means no known shape, 1 means a height in y, and any
            // other result takes the zone top.
            int r = -2;
            float y = 0f;
            Vector3 dn;
            for (int i = 0; i < zones.Count; i++)
            {
                Zone z = zones[i];
                if (p.x < z.b.min.x || p.x > z.b.max.x || p.z < z.b.min.z || p.z > z.b.max.z) continue;
                // Only points up to 0.5 m above the zone top and at most 6 m below its bottom.
                if (p.y > z.top + 0.5f || p.y < z.b.min.y - 6f) continue;
                if (r == -2) r = WaterSurface.Height(p, out y, out dn);
                if (r == 0)
                {
                    // Where no surface shape is known, only thin volumes count.
                    if (z.b.size.y >= 0.6f) continue;
                    top = z.top;
                    return true;
                }
                if (r != 1) { top = z.top; return true; }
                // More than 0.5 m above the shaped surface: the next zone may still match.
                if (p.y > y + 0.5f) continue;
                top = y;
                return true;
            }
            return false;
        }

        /// <summary>Nearest reachable open water within maxDist.
        ///
        /// Each zone is probed first, a bit in from its edge; when none is open, concentric
        /// rings around the point are probed.</summary>
        public static bool NearestWater(Vector3 p, float maxDist, out Vector3 point)
        {
            point = Vector3.zero;
            // Squared horizontal distance; the caller's height plays no part.
            float best = maxDist * maxDist;
            bool found = false;
            for (int i = 0; i < zones.Count; i++)
            {
                Zone z = zones[i];
                Vector3 mn = z.b.min, mx = z.b.max;
                // Up to 0.75 m in from the edge of the zone.
                float mxr = Mathf.Min(0.75f, (mx.x - mn.x) * 0.25f);
                float mzr = Mathf.Min(0.75f, (mx.z - mn.z) * 0.25f);
                Vector3 v = new Vector3(Mathf.Clamp(p.x, mn.x + mxr, mx.x - mxr), z.top,
                    Mathf.Clamp(p.z, mn.z + mzr, mx.z - mzr));
                float d = (v.x - p.x) * (v.x - p.x) + (v.z - p.z) * (v.z - p.z);
                if (d >= best) continue;
                // The costly open-water probe runs only for candidates nearer than the best so
                // far.
                if (!OpenWaterAt(v, p.y, out float top)) continue;
                v.y = top;
                best = d;
                point = v;
                found = true;
            }
            // Rings are probed only when no zone candidate was open.
            if (found) return true;
            for (int ri = 0; ri < RingRadii.Length; ri++)
            {
                float r = RingRadii[ri];
                if (r > maxDist) break;
                // 10 probes on rings under 6 m and 16 beyond. The first open probe is returned,
                // from the smallest ring outward, and not always the nearest one.
                int segs = r < 6f ? 10 : 16;
                // The start angle depends only on position, so the same point always probes the
                // same directions.
                float phase = (p.x * 0.37f + p.z * 0.61f) % 1f;
                for (int i = 0; i < segs; i++)
                {
                    float a = (i + phase) * (Mathf.PI * 2f / segs);
                    Vector3 q = new Vector3(p.x + Mathf.Cos(a) * r, p.y, p.z + Mathf.Sin(a) * r);
                    if (!OpenWaterAt(q, p.y, out float top)) continue;
                    q.y = top;
                    point = q;
                    return true;
                }
            }
            return false;
        }

        public static bool OpenWaterAt(Vector3 q, float fromY, out float top)
        {
            top = 0f;
            // A point inside a zone's footprint, with a water surface under it.
            for (int i = 0; i < zones.Count; i++)
            {
                Zone z = zones[i];
                if (q.x < z.b.min.x || q.x > z.b.max.x || q.z < z.b.min.z || q.z > z.b.max.z) continue;
                // Water far above or far below the caller is ignored.
                if (z.top - fromY > 6f || fromY - z.top > 45f) continue;
                // Probing 0.1 m above the top makes p the surface height at this spot.
                if (!SurfaceAt(new Vector3(q.x, z.top + 0.1f, q.z), out float p)) continue;
                // A one-meter cell is open when no static, non-water collider lies at or above
                // the water surface. One downward cast per cell, cached.
                int cx = Mathf.FloorToInt(q.x), cz = Mathf.FloorToInt(q.z);
                // The uint cast keeps a negative cz inside the low 32 bits instead of
                // sign-extending over cx. For example, cx 3 and cz -2 give (3 << 32) ^ 0xFFFFFFFE.
                long key = ((long)cx << 32) ^ (uint)cz;
                if (!openCells.TryGetValue(key, out sbyte open))
                {
                    open = 1;
                    // The cast starts 60 m above the surface and reaches 1.5 m below it. Only the
                    // first 16 hits are seen.
                    int n = Physics.RaycastNonAlloc(new Vector3(cx + 0.5f, p + 60f, cz + 0.5f), Vector3.down,
                        openHits, 61.5f, BloodFX.EnvMask, QueryTriggerInteraction.Ignore);
                    float above = float.MinValue;
                    for (int h = 0; h < n; h++)
                    {
                        Collider c = openHits[h].collider;
                        // Colliders with a rigidbody, and water itself, never block a cell.
                        if (c == null || c.attachedRigidbody != null || IsWater(c)) continue;
                        above = Mathf.Max(above, openHits[h].point.y);
                    }
                    // Blocked when any static hit lies higher than 0.45 m below the surface. The
                    // result is cached per cell only, and reused for every zone and caller height
                    // over that cell.
                    if (above > p - 0.45f) open = 0;
                    if (openCells.Count > 60000) openCells.Clear();
                    openCells[key] = open;
                }
                if (open > 0) { top = p; return true; }
            }
            return false;
        }

        /// <summary>Height of the water surface at this point, or the fallback where the map
        /// has no water.</summary>
        public static float HeightAt(Vector3 p, float fallback)
        {
            // With no zones, the surface shape is never consulted.
            if (zones.Count == 0) return fallback;
            return WaterSurface.HeightOr(p, fallback);
        }

        /// <summary>
        /// Resets like Refresh, but keeps WaterQueue, WaterTint and pirateLevel.
        /// </summary>
        public static void Clear()
        {
            openCells.Clear();
            zones.Clear();
            WaterSurface.Clear();
            waterColliders.Clear();
            pirate = false;
        }

        public static bool IsWater(Collider c)
        {
            if (c == null) return false;
            // Water components' colliders are known by instance ID; any other collider counts only
            // as a trigger named like water.
            if (waterColliders.Contains(c.GetInstanceID())) return true;
            return c.isTrigger && Matches(c.gameObject.name);
        }

        /// <summary>Under a water surface.</summary>
        public static bool Under(Vector3 p, out float top)
        {
            // With no zones, top is 0 and the result is false.
            if (zones.Count > 0 && SurfaceAt(p, out top)) return p.y < top;
            top = 0f;
            return false;
        }

        /// <summary>Visible water surface. Maps that use the pirate water draw their visible
        /// surface apart from the collider, so it is read from the water manager.</summary>
        public static float VisualTop(Vector3 p, float fallback)
        {
            if (!pirate) return fallback;
            // A throw turns the pirate surface off until the next Refresh.
            try { return PirateWaterManager.GetYLevel(p); }
            catch { pirate = false; return fallback; }
        }
    }
}
