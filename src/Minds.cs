/*
 * Gives combat AI per-frame limits, counts of attackers on each target, nearby-friend counts,
 * line-of-sight tests and a grid path planner built from physics probes. Minds keeps frame-scoped
 * counters and a quarter-second snapshot of who is targeting whom. Nav probes the scene lazily:
 * each grid cell and each link between cells is tested with a few ray, sweep or overlap casts and
 * then cached in static dictionaries shared by every search. A search is created with Begin and
 * advanced by repeated Step calls until it returns true, after which Search.path holds a smoothed
 * list of walk points.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    internal static class Minds
    {
        /// <summary>
        /// Unscaled time before which the cached network check is reused.
        /// </summary>
        private static float nextOnline;
        /// <summary>
        /// Last result of the network check; On gives false while it is true.
        /// </summary>
        private static bool online;

        internal static bool On
        {
            get
            {
                // All three conditions must hold before the network check runs at all.
                if (!Cfg59.Minds || !Cfg.AIEnabled.Value || !OverhaulManager.InBattle)
                    return false;
                // The network service is looked up at most once per second of unscaled time, so
                // pausing or slowing the game does not delay the recheck.
                if (Time.unscaledTime >= nextOnline)
                {
                    nextOnline = Time.unscaledTime + 1f;
                    // A missing service, or one that is not running, counts as offline; an
                    // exception while asking also counts as offline.
                    try { online = ServiceLocator.GetService<TFBGames.INetworkService>()?.IsRunning == true; }
                    catch { online = false; }
                }
                return !online;
            }
        }
        /// <summary>
        /// Own-target logic needs both the main switch above and its own setting.
        /// </summary>
        internal static bool TargetsOn { get { return On && Cfg59.OwnTargets; } }

        /// <summary>
        /// Frame-scoped counters: thinks counts Budget calls and sights counts line-of-sight tests
        /// in the current frame.
        /// </summary>
        private static int frame, thinks, sights;
        /// <summary>
        /// Zeroes both counters the first time it is called in a new frame; every counter user
        /// calls it first.
        /// </summary>
        private static void NewFrame()
        {
            if (Time.frameCount != frame)
            {
                frame = Time.frameCount;
                thinks = 0;
                sights = 0;
            }
        }
        /// <summary>
        /// The first 24 calls in a frame get true and every later call gets false, whatever the
        /// caller does with the answer.
        /// </summary>
        internal static bool Budget()
        {
            NewFrame();
            return thinks++ < 24;
        }

        internal static void RefreshCounts()
        {
            // Rebuilds at most once per 0.25 s of game time; between rebuilds MeleeOn and RangedOn
            // report the last snapshot.
            if (Time.time < nextCount) return;
            nextCount = Time.time + 0.25f;
            melee.Clear();
            ranged.Clear();
            List<OverhaulUnit> all = OverhaulUnit.All;
            for (int i = 0; i < all.Count; i++)
            {
                OverhaulUnit u = all[i];
                // Dead units and units without a target are not counted.
                if (u == null || u.data == null || u.data.Dead || u.data.targetData == null) continue;
                // A unit adds to exactly one of the two tallies, picked by whether its brain is
                // ranged.
                Dictionary<DataHandler, int> d = u.brain.IsRanged ? ranged : melee;
                int c;
                // TryGetValue leaves c at 0 for a target seen for the first time, so the first
                // attacker stores 1.
                d.TryGetValue(u.data.targetData, out c);
                d[u.data.targetData] = c + 1;
            }
        }
        private static readonly Dictionary<DataHandler, int> melee = new Dictionary<DataHandler, int>();
        private static readonly Dictionary<DataHandler, int> ranged = new Dictionary<DataHandler, int>();
        private static float nextCount;
        /// <summary>
        /// A null handler or one nobody targeted in the last snapshot gives 0.
        /// </summary>
        internal static int MeleeOn(DataHandler d) { int c; return d != null && melee.TryGetValue(d, out c) ? c : 0; }
        internal static int RangedOn(DataHandler d) { int c; return d != null && ranged.TryGetValue(d, out c) ? c : 0; }

        private static readonly List<OverhaulUnit> near = new List<OverhaulUnit>(32);
        /// <summary>
        /// Counts units on u's team within radius r of u, excluding u itself; the spatial query
        /// fills the shared near list, which is cleared first.
        /// </summary>
        internal static int FriendsNear(OverhaulUnit u, float r)
        {
            near.Clear();
            OverhaulManager.Query(u.Position, r, near);
            int n = 0;
            for (int i = 0; i < near.Count; i++)
            {
                OverhaulUnit o = near[i];
                if (o != null && o != u && o.unit != null && u.unit != null && o.unit.Team == u.unit.Team) n++;
            }
            return n;
        }

        // A real wall between two units.
        private static readonly RaycastHit[] sightHits = new RaycastHit[8];
        internal static bool LineOfSight(OverhaulUnit from, OverhaulUnit to)
        {
            // Each frame allows 41 real casts: sights reaches 41 on the 42nd call, and from then
            // on the answer is true without a cast.
            NewFrame();
            if (sights++ > 40) return true;
            // The eye is the head bone when there is one, otherwise half a body height (scaled)
            // above the unit's position; the aim point is 0.2 of the target's scale above its
            // position.
            Vector3 eye = from.data != null && from.data.head != null
                ? from.data.head.position
                : from.Position + Vector3.up * 0.5f * from.Scale;
            Vector3 to1 = to.Position + Vector3.up * 0.2f * to.Scale;
            Vector3 d = to1 - eye;
            float dist = d.magnitude;
            // Units closer than 5 cm are treated as visible, which also avoids normalising a
            // near-zero vector.
            if (dist < 0.05f) return true;
            int n = Physics.RaycastNonAlloc(eye, d / dist, sightHits, dist, BloodFX.EnvMask,
                                            QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = sightHits[i].collider;
                // Only a collider with no rigidbody blocks; other units and loose physics objects
                // never do.
                if (c != null && c.attachedRigidbody == null) return false;
            }
            return true;
        }
    }

    // A grid walk planner built on physics probes. Its ray and expansion budgets are spread
    // across frames.
    internal static class Nav
    {
        /// <summary>
        /// Grid cell edge in metres; cell x covers [x * 0.9, (x + 1) * 0.9).
        /// </summary>
        public const float Cell = 0.9f;
        /// <summary>
        /// A rise or fall of up to 0.75 m between neighbours is a step; a fall between 0.75 m and
        /// 1.9 m (MaxDrop) is a one-way drop.
        /// </summary>
        private const float MaxStep = 0.75f;
        private const float MaxDrop = 1.9f;
        private const float BodyRadius = 0.27f;
        private const float ProbeUp = 1.9f;
        private const float ProbeDown = 7f;
        /// <summary>
        /// A search stops after this many expansions and returns the path to its closest node.
        /// </summary>
        private const int MaxNodes = 2600;

        /// <summary>
        /// State of one search: open is a binary min-heap of (f, key), recs holds one record per
        /// visited cell key, gx, gz and gh describe the goal cell, and best is the closed node with
        /// the lowest heuristic.
        /// </summary>
        internal class Search
        {
            public readonly List<KeyValuePair<float, long>> open = new List<KeyValuePair<float, long>>(256);
            public readonly Dictionary<long, Rec> recs = new Dictionary<long, Rec>(512);
            public int gx, gz;
            public float gh;
            public Vector3 goal;
            public float bestH = float.MaxValue;
            public long best;
            public int expansions;
            public bool done;
            public List<Vector3> path;
            public bool reached;
        }
        /// <summary>
        /// Per-node record: h is the node's ground height, g the path cost from the start, and
        /// parent the key of the predecessor, or -1 for the start.
        /// </summary>
        internal struct Rec
        {
            public int x, z;
            public float h, g;
            public long parent;
            public bool closed;
        }
        internal struct DebugCell
        {
            public Vector3 p;
            public CellKind kind;
            public float t;
        }
        internal struct DebugLink
        {
            public Vector3 a;
            public Vector3 b;
            public LinkKind kind;
            public float t;
        }
        /// <summary>
        /// Frame-scoped ray count charged through Budget; expansionsThisFrame is reset at the same
        /// time.
        /// </summary>
        private static int frame, rays;
        private static void NewFrame()
        {
            if (Time.frameCount != frame) { frame = Time.frameCount; rays = 0; expansionsThisFrame = 0; }
        }

        /// <summary>
        /// Cached probe result for a cell: h is ground height, ok means walkable, and px and pz
        /// give the walk point inside the cell, which may be offset from the centre.
        /// </summary>
        private struct CellInfo
        {
            public float h;
            public bool ok;
            public float px, pz;
            public CellKind kind;
        }
        /// <summary>
        /// Open is walkable; Tight means no room for the body; NoGround means no usable ground;
        /// Water means water deeper than the configured limit.
        /// </summary>
        public enum CellKind : byte { Open, Tight, NoGround, Water }
        public enum LinkKind : byte { Walk, Step, Drop, Wall, LowCover, Cliff, Gap }

        // The four sides first, then the four diagonals.
        private static readonly int[] DX = { 1, -1, 0, 0, 1, 1, -1, -1 };
        /// <summary>
        /// Indices 0 to 3 are +x, -x, +z and -z, and Expand depends on this order when it pairs
        /// each diagonal with its two sides.
        /// </summary>
        private static readonly int[] DZ = { 0, 0, 1, -1, 1, -1, 1, -1 };
        /// <summary>
        /// Index 0 is the cell centre and 1 to 4 are 0.3 m shifts along ±x and ±z; Standable reuses
        /// 1 to 4 scaled by 1.4.
        /// </summary>
        private static readonly float[] OFFX = { 0f, 0.3f, -0.3f, 0f, 0f };
        private static readonly float[] OFFZ = { 0f, 0f, 0f, 0.3f, -0.3f };

        internal static int Mask
        {
            get
            {
                // Zero means not yet computed; Clear resets it so layer names are resolved again.
                if (navMask == 0)
                {
                    // Everything except layer 2 and the layers that are not part of the map.
                    int m = ~(1 << 2);
                    for (int i = 0; i < NotMap.Length; i++)
                    {
                        int layer = LayerMask.NameToLayer(NotMap[i]);
                        if (layer >= 0) m &= ~(1 << layer);
                    }
                    navMask = m;
                }
                return navMask;
            }
        }
        private static int navMask;

        private static readonly string[] NotMap =
        {
            "UI", "PostProcessing", "DontCollide", "MainRig", "Armor", "Weapon", "CharacterProp",
            "OnlyCollideWithMainRig", "UnitOccupation", "UnitCubes", "NavMeshUnwalkable",
            "OwnPlayerWeapon", "OnlyUnitWeapon", "DontCollideWithSelf", "WorldSpaceUI"
        };

        private static int expansionsThisFrame;
        /// <summary>
        /// Charges n rays against a per-frame cap of twice max(40, NavRayBudget); for example, a
        /// setting of 100 allows 200 rays per frame. A refused request charges nothing.
        /// </summary>
        private static bool Budget(int n)
        {
            NewFrame();
            int cap = Mathf.Max(40, Cfg.NavRayBudget.Value);
            if (rays + n > cap * 2) return false;
            rays += n;
            return true;
        }

        /// <summary>
        /// Drops every cached cell and edge and marks all debug entries with a time far in the
        /// past.
        /// </summary>
        public static void Clear()
        {
            navMask = 0;
            cells.Clear();
            edges.Clear();
            for (int i = 0; i < DebugCells.Length; i++) DebugCells[i].t = -1000f;
            for (int i = 0; i < DebugLinks.Length; i++) DebugLinks[i].t = -1000f;
        }
        /// <summary>
        /// Packs the low 21 bits of x, z and the height bucket into one long (bits 42–62, 21–41 and
        /// 0–20), so negative coordinates are stored in two's complement form within their field.
        /// </summary>
        private static long Key(int x, int z, int yb)
        {
            return ((long)(x & 0x1FFFFF) << 42) | ((long)(z & 0x1FFFFF) << 21) | (uint)(yb & 0x1FFFFF);
        }
        /// <summary>
        /// Height buckets are 1.5 m thick, so h = 4.9 gives bucket 3.
        /// </summary>
        private static int Bucket(float h) { return Mathf.FloorToInt(h / 1.5f); }
        public static int CellX(float x) { return Mathf.FloorToInt(x / Cell); }
        public static Vector3 Center(int x, int z, float h)
        {
            return new Vector3((x + 0.5f) * Cell, h, (z + 0.5f) * Cell);
        }

        /// <summary>
        /// Ring buffer of probed cells stamped with Time.time; DebugCellHead is the next slot and
        /// overwrites the oldest entry once all 8192 are used.
        /// </summary>
        internal static readonly DebugCell[] DebugCells = new DebugCell[8192];
        internal static int DebugCellHead;
        private static void NoteCell(Vector3 p, CellKind k)
        {
            DebugCells[DebugCellHead] = new DebugCell { p = p, kind = k, t = Time.time };
            DebugCellHead = (DebugCellHead + 1) % DebugCells.Length;
        }
        /// <summary>
        /// Ring buffer of classified links, 16384 entries, written the same way as DebugCells.
        /// </summary>
        internal static readonly DebugLink[] DebugLinks = new DebugLink[16384];
        internal static int DebugLinkHead;
        private static void NoteLink(Vector3 a, Vector3 b, LinkKind k)
        {
            DebugLinks[DebugLinkHead] = new DebugLink { a = a, b = b, kind = k, t = Time.time };
            DebugLinkHead = (DebugLinkHead + 1) % DebugLinks.Length;
        }
        // The volume a body occupies above its feet: a 0.25 m capsule from 0.8 m to 1.5 m.
        internal static bool BodyFits(Vector3 feet)
        {
            // Probes with the capsule's ends at 0.8 m and 1.5 m above the feet, so the lowest 0.55
            // m stays clear of the test and small steps and debris do not block.
            Vector3 a = feet + Vector3.up * 0.80f, b = feet + Vector3.up * 1.50f;
            int n = Physics.OverlapCapsuleNonAlloc(a, b, 0.25f, overlap, Mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = overlap[i];
                // Only solid colliders without a rigidbody take up the space.
                if (c != null && !c.isTrigger && c.attachedRigidbody == null) return false;
            }
            return true;
        }
        // Cells are keyed by a height bucket, so stacked floors stay apart.
        private static bool Sampled(int x, int z, float refH, out CellInfo info)
        {
            // Uses the same key as Sample, based on the bucket of refH + 1.9 m, so a lookup only
            // hits if the cell was sampled from a reference height in the same bucket.
            return cells.TryGetValue(Key(x, z, Bucket(refH + 1.9f)), out info);
        }
        /// <summary>
        /// Returns 1 for a walkable cell, 0 for a blocked one, and -1 when the frame's ray budget
        /// is spent; in that case nothing is cached, h is refH and walk is the cell centre.
        /// </summary>
        private static int Sample(int x, int z, float refH, out float h, out Vector3 walk)
        {
            long k = Key(x, z, Bucket(refH + 1.9f));
            CellInfo ci;
            if (cells.TryGetValue(k, out ci))
            {
                h = ci.h;
                walk = new Vector3(ci.px, ci.h, ci.pz);
                return ci.ok ? 1 : 0;
            }
            // Defaults for the early return on budget; both are overwritten if the probe runs.
            h = refH;
            walk = Center(x, z, refH);
            if (!Budget(3)) return -1;
            // Once the cache grows past 400000 cells, the whole navigation cache is thrown away
            // instead of evicting entries.
            if (cells.Count > 400000) Clear();
            // The down ray starts 1.9 m above the reference height and is 8.9 m long, so it finds
            // ground from 1.9 m above to 7 m below the reference; surfaces with normal.y of 0.62
            // or less count as too steep.
            Vector3 c = Center(x, z, refH + 1.9f);
            RaycastHit hit;
            bool ground = Solid(c, Vector3.down, 8.9f, out hit) && hit.normal.y > 0.62f;
            h = ground ? hit.point.y : refH;
            CellKind kind = !ground ? CellKind.NoGround : CellKind.Open;
            // The ray finds the ground, not the water above it: deep water blocks the cell.
            float wy;
            if (ground && Cfg.AvoidHazards.Value && Cfg.AvoidWaterDeeperThan.Value > 0f && WaterZones.Any
                && WaterZones.SurfaceAt(hit.point, out wy) && wy - h > Cfg.AvoidWaterDeeperThan.Value)
            { ground = false; kind = CellKind.Water; }
            // If the body does not fit at the centre, try a few offsets before giving up on the cell.
            float px = c.x, pz = c.z;
            if (ground)
            {
                bool fits = false;
                for (int i = 0; i < OFFX.Length; i++)
                {
                    Vector3 o = new Vector3(c.x + OFFX[i], h, c.z + OFFZ[i]);
                    if (i > 0)
                    {
                        // Re-anchor at the offset's own ground before testing: an offset over a
                        // table top must not fit, and one at the wrong height tests the wrong
                        // volume.
                        RaycastHit h2;
                        // The offset is accepted only on walkable ground within 0.35 m of the
                        // centre's ground, probed from 1.2 m above that ground.
                        if (!Solid(new Vector3(o.x, h + 1.2f, o.z), Vector3.down, 2f, out h2)
                            || h2.normal.y < 0.62f || Mathf.Abs(h2.point.y - h) > 0.35f) continue;
                        o.y = h2.point.y;
                    }
                    if (!BodyFits(o)) continue;
                    fits = true;
                    // The first offset that fits becomes the cell's walk point and height, and the
                    // loop stops.
                    px = o.x; pz = o.z; h = o.y;
                    break;
                }
                if (!fits) { ground = false; kind = CellKind.Tight; }
            }
            // Blocked cells are cached too, so they are never probed again until Clear.
            cells[k] = new CellInfo { h = h, ok = ground, px = px, pz = pz, kind = kind };
            walk = new Vector3(px, h, pz);
            NoteCell(walk, kind);
            return ground ? 1 : 0;
        }

        /// <summary>
        /// Classifies the link from cell a to cell b: 1 walkable, 0 blocked, -1 out of ray budget.
        /// pa and pb are the two walk points.
        /// </summary>
        private static int Edge(int ax, int az, float ah, Vector3 pa, int bx, int bz, float bh, Vector3 pb)
        {
            float dy = bh - ah;
            // Links too steep to climb or to drop are noted once for debugging and refused without
            // casting; they are not stored under the key read below.
            if (dy > MaxStep) { NoteOnce(ax, az, ah, bx, bz, bh, pa, pb, LinkKind.Cliff); return 0; }
            if (dy < -MaxDrop) { NoteOnce(ax, az, ah, bx, bz, bh, pa, pb, LinkKind.Cliff); return 0; }
            bool drop = dy < -MaxStep;
            long ka = Key(ax, az, Bucket(ah)), kb = Key(bx, bz, Bucket(bh));
            // A drop is one-way, so its key depends on direction and gets +7; other links put the
            // smaller key first, so A to B and B to A share one cached entry.
            long lo = drop ? ka * 1000003L + kb + 7 : (ka < kb ? ka * 1000003L + kb : kb * 1000003L + ka);
            byte cached;
            // 0 and 2 both mean blocked.
            if (edges.TryGetValue(lo, out cached)) return cached == 0 || cached == 2 ? 0 : 1;
            if (!Budget(3)) return -1;
            Vector3 d = pb - pa;
            d.y = 0f;
            float len = d.magnitude;
            d /= Mathf.Max(0.001f, len);

            // Both wall sweeps start above the higher of the two cells, at 0.45 m and 1.2 m.
            float from = Mathf.Max(ah, bh);
            bool lowWall = Wall(new Vector3(pa.x, from + 0.45f, pa.z), d, len, 0.18f);
            bool tall = Wall(new Vector3(pa.x, from + 1.2f, pa.z), d, len, 0.18f);
            LinkKind kind;
            // A blocked low sweep with a clear high sweep is LowCover; anything blocking the high
            // sweep is Wall.
            if (lowWall || tall) kind = (lowWall && !tall) ? LinkKind.LowCover : LinkKind.Wall;
            else
            {
                // Nothing between the cells: without floor under the midpoint the link is a gap.
                Vector3 mid = (pa + pb) * 0.5f;
                float lo2 = Mathf.Min(ah, bh);
                RaycastHit ghit;
                // The ray runs from 0.6 m above the higher cell down to 1.0 m below the lower one,
                // and floor counts only if no more than 0.75 m below the lower cell. Example: ah =
                // 2, bh = 1.5 casts from 2.6 m for 2.1 m and needs a hit at 0.75 m or higher; dy =
                // -0.5 then gives Step.
                bool floor = Solid(new Vector3(mid.x, from + 0.6f, mid.z), Vector3.down,
                                   from - lo2 + 1.6f, out ghit)
                             && ghit.point.y >= lo2 - MaxStep;
                kind = !floor ? LinkKind.Gap
                     : drop ? LinkKind.Drop
                     : Mathf.Abs(dy) > 0.35f ? LinkKind.Step
                     : LinkKind.Walk;
            }
            // LowCover, Wall and Gap all block walking.
            bool ok = kind == LinkKind.Walk || kind == LinkKind.Step || kind == LinkKind.Drop;
            edges[lo] = ok ? (byte)1 : (byte)0;
            NoteLink(pa, pb, kind);
            return ok ? 1 : 0;
        }
        /// <summary>
        /// Records a refused link once, under a key offset by 13 that Edge's lookup never reads,
        /// with value 2 so it is not drawn twice.
        /// </summary>
        private static void NoteOnce(int ax, int az, float ah, int bx, int bz, float bh,
                                     Vector3 pa, Vector3 pb, LinkKind k)
        {
            long lo = Key(ax, az, Bucket(ah)) * 1000003L + Key(bx, bz, Bucket(bh)) + 13;
            if (edges.ContainsKey(lo)) return;
            edges[lo] = 2;
            NoteLink(pa, pb, k);
        }

        // A sphere sweep first, then a ray; only steep surfaces of static or kinematic bodies count.
        private static bool Wall(Vector3 from, Vector3 dir, float dist, float radius)
        {
            RaycastHit hit;
            // The sweep starts one radius behind from, so a wall touching the start point is still
            // hit.
            if (radius > 0f && Physics.SphereCast(from - dir * radius, radius, dir, out hit, dist,
                                                  Mask, QueryTriggerInteraction.Ignore))
            {
                // A sweep hit counts only on a collider without a rigidbody or with a kinematic
                // one, and only if its surface is steep (normal.y below 0.62).
                if (hit.collider.attachedRigidbody == null
                    || hit.collider.attachedRigidbody.isKinematic)
                {
                    if (hit.normal.y < 0.62f) return true;
                }
            }
            RaycastHit h2;
            // The follow-up ray goes through Solid, which skips every collider with a rigidbody,
            // kinematic or not.
            return Solid(from, dir, dist, out h2) && h2.normal.y < 0.62f;
        }
        /// <summary>
        /// Ray-only form: a zero radius skips the sphere sweep.
        /// </summary>
        private static bool Wall(Vector3 from, Vector3 dir, float dist)
        {
            return Wall(from, dir, dist, 0f);
        }

        // The nearest hit on a static, non-trigger collider along a ray.
        internal static bool Solid(Vector3 from, Vector3 dir, float dist, out RaycastHit best)
        {
            // best stays default whenever the result is false.
            best = default(RaycastHit);
            if (dist <= 0f) return false;
            int n = Physics.RaycastNonAlloc(from, dir, solidHits, dist, Mask,
                                            QueryTriggerInteraction.Ignore);
            float bestD = float.MaxValue;
            bool any = false;
            // RaycastNonAlloc does not return hits in distance order, so the loop keeps the
            // nearest acceptable one; anything past the 48-slot buffer is not seen.
            for (int i = 0; i < n; i++)
            {
                RaycastHit hit = solidHits[i];
                Collider c = hit.collider;
                if (c == null || c.isTrigger || c.attachedRigidbody != null) continue;
                if (hit.distance >= bestD) continue;
                bestD = hit.distance; best = hit; any = true;
            }
            return any;
        }

        // Static ground below a point.
        internal static bool Ground(Vector3 from, float dist, out Vector3 point, out Vector3 normal)
        {
            // On a miss, point and normal are left as zero vectors.
            point = normal = Vector3.zero;
            RaycastHit h;
            if (!Solid(from, Vector3.down, dist, out h)) return false;
            point = h.point; normal = h.normal;
            return true;
        }

        private static readonly RaycastHit[] solidHits = new RaycastHit[48];
        private static readonly Collider[] overlap = new Collider[64];

        // A walk between two points: two sweeps for walls, then the ground followed along the
        // line in 1.6 m steps.
        public static bool LineClear(Vector3 a, Vector3 b)
        {
            // The length is measured horizontally; heights come from the ground probes below.
            Vector3 d = b - a;
            d.y = 0f;
            float len0 = d.magnitude;
            if (len0 < 0.05f) return true;
            // At most eight samples, so only the first 12.8 m are checked. Example: 4 m gives
            // three samples at 1.6 m, 3.2 m and 4.0 m.
            int rayN = Mathf.Min(8, Mathf.CeilToInt(len0 / 1.6f));
            // If the frame's ray budget is spent, the line is reported clear without any probing.
            if (!Budget(2 + rayN)) return true;
            d /= len0;
            if (Wall(a + Vector3.up * 0.45f, d, len0, 0.30f)) return false;
            if (Wall(a + Vector3.up * 1.2f, d, len0, 0.30f)) return false;
            float ly = a.y;
            for (int i = 1; i <= rayN; i++)
            {
                float t = Mathf.Min(len0, i * 1.6f);
                Vector3 p = a + d * t;
                RaycastHit h;
                // Each ground probe starts 1 m above the last ground height and reaches 2.2 m
                // below it; ground steeper than normal.y 0.5 fails.
                if (!Solid(new Vector3(p.x, ly + 1.0f, p.z), Vector3.down, 3.2f, out h) || h.normal.y < 0.5f)
                    return false;
                // A drop of more than 1.2 m or a rise of more than 0.8 m breaks the line.
                if (h.point.y < ly - 1.2f || h.point.y > ly + 0.8f) return false;
                // The height is carried forward, so a slope is followed step by step rather than
                // compared with the start.
                ly = h.point.y;
            }
            return true;
        }

        // Two sweeps for walls, then the ground sampled along the chord every 0.7 m.
        private static bool Walkable(Vector3 a, Vector3 b)
        {
            // Uses no ray budget, unlike LineClear, so every call casts.
            Vector3 d = b - a;
            float hl = new Vector3(d.x, 0f, d.z).magnitude;
            if (hl < 0.05f) return true;
            Vector3 dir = d / Mathf.Max(0.001f, d.magnitude);
            float rayLen = d.magnitude;
            RaycastHit hit;
            // Sweeps along the full 3D chord, radius 0.32, at 0.5 m and 1.25 m; only steep
            // surfaces of colliders without a rigidbody block.
            if (Physics.SphereCast(a + Vector3.up * 0.5f, 0.32f, dir, out hit, rayLen, Mask,
                                   QueryTriggerInteraction.Ignore)
                && hit.collider.attachedRigidbody == null && hit.normal.y < 0.62f) return false;
            if (Physics.SphereCast(a + Vector3.up * 1.25f, 0.32f, dir, out hit, rayLen, Mask,
                                   QueryTriggerInteraction.Ignore)
                && hit.collider.attachedRigidbody == null && hit.normal.y < 0.62f) return false;
            // Only interior points are sampled, never a or b. Example: 2 m horizontal gives steps
            // = 3 and samples at 1/3 and 2/3.
            int steps = Mathf.Max(1, Mathf.CeilToInt(hl / 0.7f));
            for (int i = 1; i < steps; i++)
            {
                float t = (float)i / steps;
                Vector3 p = Vector3.Lerp(a, b, t);
                RaycastHit h;
                // Each sample probes from one cell size (0.9 m) above the chord point for 1.9 m;
                // ground must have normal.y of at least 0.55 and lie within 0.6 m of the
                // interpolated height.
                if (!Solid(p + Vector3.up * Cell, Vector3.down, 1.9f, out h)
                    || h.normal.y < 0.55f || Mathf.Abs(h.point.y - p.y) > 0.6f) return false;
            }
            return true;
        }

        // The body must fit, and at least three of four surrounding samples must be level ground.
        internal static bool Standable(Vector3 p)
        {
            if (!BodyFits(p)) return false;
            int ground = 0;
            // Samples at ±0.42 m in x and z (the offsets scaled by 1.4), probed from 0.6 m above p
            // down 1.2 m.
            for (int i = 1; i < 5; i++)
            {
                RaycastHit h;
                Vector3 q = new Vector3(p.x + OFFX[i] * 1.4f, p.y + 0.6f, p.z + OFFZ[i] * 1.4f);
                if (!Solid(q, Vector3.down, 1.2f, out h)) continue;
                if (Mathf.Abs(h.point.y - p.y) < 0.4f && h.normal.y > 0.6f) ground++;
            }
            return ground >= 3;
        }
        /// <summary>
        /// Seeds a search with the start cell at cost 0 and parent -1. No probing happens here; all
        /// work is done by Step.
        /// </summary>
        public static Search Begin(Vector3 fromGround, Vector3 toGround)
        {
            Search s = new Search();
            s.goal = toGround;
            s.gx = CellX(toGround.x);
            s.gz = CellX(toGround.z);
            s.gh = toGround.y;
            int ax = CellX(fromGround.x), az = CellX(fromGround.z);
            long sk = Key(ax, az, Bucket(fromGround.y));
            s.recs[sk] = new Rec { x = ax, z = az, h = fromGround.y, g = 0f, parent = -1 };
            Push(s, H(s, ax, az, fromGround.y), sk);
            s.best = sk;
            // best starts at the start node, so a search that expands nothing still yields a
            // one-point path.
            s.bestH = H(s, ax, az, fromGround.y);
            return s;
        }
        /// <summary>
        /// Straight-line distance in cells times the cell size, plus 0.6 per metre of height
        /// difference. Example: 3 and 4 cells apart with 1 m of height gives 5 * 0.9 + 0.6 = 5.1.
        /// </summary>
        private static float H(Search s, int x, int z, float h)
        {
            float dx = x - s.gx, dz = z - s.gz;
            return Mathf.Sqrt(dx * dx + dz * dz) * Cell + Mathf.Abs(h - s.gh) * 0.6f;
        }

        /// <summary>
        /// Expands up to budget nodes and returns true once the search is done. A shared per-frame
        /// cap of max(60, NavExpansionsPerFrame) spans every search, so a call may return false
        /// early even with budget left.
        /// </summary>
        public static bool Step(Search s, int budget)
        {
            if (s.done) return true;
            NewFrame();
            int cap = Mathf.Max(60, Cfg.NavExpansionsPerFrame.Value);
            while (budget-- > 0 && s.open.Count > 0)
            {
                if (expansionsThisFrame >= cap) return false;
                KeyValuePair<float, long> top = s.open[0];
                long key = top.Value;
                Pop(s);
                Rec rec;
                // Push never updates an entry in place, so the heap can hold stale copies of a
                // key; copies for closed or missing records are skipped.
                if (!s.recs.TryGetValue(key, out rec) || rec.closed) continue;
                bool stalled;
                if (!Expand(s, key, rec, out stalled) && stalled)
                {
                    // The popped entry is pushed back unchanged, so the same node is expanded
                    // first on the next call; the cells it already sampled stay cached.
                    Push(s, top.Key, key);
                    return false;
                }
                rec.closed = true;
                s.recs[key] = rec;
                expansionsThisFrame++; s.expansions++;
                float h = H(s, rec.x, rec.z, rec.h);
                if (h < s.bestH) { s.bestH = h; s.best = key; }
                // The goal counts as reached at any cell within one cell in x and z and 1.3 m in
                // height.
                if (Mathf.Abs(rec.x - s.gx) <= 1 && Mathf.Abs(rec.z - s.gz) <= 1
                    && Mathf.Abs(rec.h - s.gh) < 1.3f)
                {
                    s.reached = true;
                    Finish(s, key);
                    return true;
                }
                // Past MaxNodes, the path runs to the closed node with the lowest heuristic, and
                // reached stays false.
                if (s.expansions >= MaxNodes) { Finish(s, s.best); return true; }
            }
            if (s.open.Count == 0) { Finish(s, s.best); return true; }
            return false;
        }

        // The four sides are probed first (four edges) and the corners follow through them.
        private static readonly bool[] sideOpen = new bool[4];
        private static readonly float[] nh = new float[8];
        private static readonly int[] nok = new int[8];
        private static readonly Vector3[] npt = new Vector3[8];

        /// <summary>
        /// Returns false with stalled set when a probe runs out of budget; otherwise it pushes
        /// every walkable neighbour whose cost improved and returns true.
        /// </summary>
        private static bool Expand(Search s, long key, Rec r, out bool stalled)
        {
            stalled = false;
            // These flags are static and shared, so they are reset on each call.
            sideOpen[0] = sideOpen[1] = sideOpen[2] = sideOpen[3] = false;

            CellInfo here;
            // The current cell's walk point is reused only if its cached height is within 5 cm of
            // the record's height.
            Vector3 walk = Sampled(r.x, r.z, r.h, out here) && here.ok && Mathf.Abs(here.h - r.h) < 0.05f
                         ? new Vector3(here.px, here.h, here.pz)
                         : Center(r.x, r.z, r.h);

            // A neighbour that misses the budget stalls the whole expansion, to be retried later.
            float[] nh = Nav.nh;
            int[] nok = Nav.nok;
            // All eight neighbours are sampled before any edge is tested, so an out-of-budget
            // result stops the call before anything is pushed.
            for (int i = 0; i < 8; i++)
            {
                Vector3 w;
                int v = Sample(r.x + DX[i], r.z + DZ[i], r.h, out nh[i], out w);
                if (v < 0) { stalled = true; return false; }
                nok[i] = v;
                npt[i] = w;
            }
            int failed = 0;
            for (int i = 0; i < 4; i++)
            {
                // A side counts as failed if its cell is blocked or its link is refused.
                if (nok[i] == 0) { failed++; continue; }
                int e = Edge(r.x, r.z, r.h, walk, r.x + DX[i], r.z + DZ[i], nh[i], npt[i]);
                if (e < 0) { stalled = true; return false; }
                sideOpen[i] = e == 1;
                if (e == 0) failed++;
            }
            // Each blocked side makes this cell a little dearer to pass through.
            float othBump = Mathf.Min(Nav.Cell, failed * 0.30f);
            for (int i = 0; i < 8; i++)
            {
                if (nok[i] == 0) continue;
                int nx = r.x + DX[i], nz = r.z + DZ[i];
                float nheight = nh[i];
                if (i < 4)
                {
                    if (!sideOpen[i]) continue;
                }
                else
                {
                    // A diagonal needs both of its sides open and may rise or fall at most one step.
                    int ex = DX[i] > 0 ? 0 : 1, nz2 = DZ[i] > 0 ? 2 : 3;
                    if (!sideOpen[ex] || !sideOpen[nz2] || Mathf.Abs(nheight - r.h) > MaxStep) continue;
                }
                long k = Key(nx, nz, Bucket(nheight));
                float vert = nheight - r.h;
                // Straight moves cost 0.9 and diagonals 1.273, plus 0.8 per metre of climb and,
                // for a fall of more than 0.75 m, 1.2 + 0.8 per metre. Example: a side move down 1
                // m with one failed side costs 0.9 + 2.0 + 0.3 = 3.2.
                float costHere = (i < 4 ? Nav.Cell : Nav.Cell * 1.4142f)
                               + Mathf.Max(0f, vert) * 0.8f
                               + (vert < -0.75f ? 1.2f + (-vert) * 0.8f : 0f)
                               + othBump;
                float g = r.g + costHere;
                Rec old;
                // A neighbour is skipped if already closed or if the new cost is not lower.
                if (s.recs.TryGetValue(k, out old) && (old.closed || g >= old.g)) continue;
                s.recs[k] = new Rec { x = nx, z = nz, h = nheight, g = g, parent = key, closed = false };
                Push(s, g + H(s, nx, nz, nheight), k);
            }
            return true;
        }

        // Walking point for a chain cell: the sampled point if it still matches, else the centre.
        private static Vector3 WalkPoint(Rec r)
        {
            // The 5 cm tolerance ties the walk point to the height the search recorded, so a cell
            // cached from another floor of the same bucket is not used.
            CellInfo ci;
            if (Sampled(r.x, r.z, r.h, out ci) && ci.ok && Mathf.Abs(ci.h - r.h) < 0.05f)
                return new Vector3(ci.px, ci.h, ci.pz);
            return Center(r.x, r.z, r.h);
        }

        /// <summary>
        /// Marks the search done, builds the path from end back to the start (at most 4000 links),
        /// and then frees the search's open heap and records.
        /// </summary>
        private static void Finish(Search s, long end)
        {
            s.done = true;
            List<Vector3> rev = new List<Vector3>(32);
            long cur = end;
            int guard = 0;
            Rec r;
            while (cur != -1 && s.recs.TryGetValue(cur, out r) && guard++ < 4000)
            {
                rev.Add(WalkPoint(r));
                cur = r.parent;
            }
            rev.Reverse();
            if (s.reached && rev.Count > 0)
            {
                Vector3 goal = s.goal;
                // The exact goal point is added only when it lies within 0.6 m in height of the
                // last cell and a direct walk to it passes Walkable.
                if (Mathf.Abs(goal.y - rev[rev.Count - 1].y) < 0.6f && Walkable(rev[rev.Count - 1], goal))
                    rev.Add(goal);
            }
            // Smooth the chain: from each point, skip ahead to the farthest of the next ten that
            // can be walked to directly.
            if (rev.Count > 2)
            {
                List<Vector3> smooth = new List<Vector3>(rev.Count);
                smooth.Add(rev[0]);
                int i = 0, guard2 = 0;
                while (i < rev.Count - 1)
                {
                    int next = i + 1;
                    // Tries j from i + 10 down to i + 2 and takes the first reachable point.
                    // guard2 caps Walkable tests at 60 for the whole path; after that every point
                    // is kept in turn.
                    for (int j = Mathf.Min(rev.Count - 1, i + 10); j > i + 1 && guard2 < 60; j--)
                    {
                        guard2++;
                        // The height difference between the two points must be under one cell size
                        // (0.9 m).
                        if (Mathf.Abs(rev[j].y - rev[i].y) < Cell && Walkable(rev[i], rev[j]))
                        { next = j; break; }
                    }
                    smooth.Add(rev[next]);
                    i = next;
                }
                rev = smooth;
            }
            s.path = rev;
            s.open.Clear();
            s.recs.Clear();
        }

        /// <summary>
        /// Binary min-heap insert on f: the new entry moves up while its parent's key is larger, so
        /// ties leave the older entry on top.
        /// </summary>
        private static void Push(Search s, float f, long key)
        {
            List<KeyValuePair<float, long>> a = s.open;
            a.Add(new KeyValuePair<float, long>(f, key));
            int i = a.Count - 1;
            while (i > 0)
            {
                int p = (i - 1) / 2;
                if (a[p].Key <= a[i].Key) break;
                KeyValuePair<float, long> t = a[p]; a[p] = a[i]; a[i] = t;
                i = p;
            }
        }
        /// <summary>
        /// Removes the root and sifts the former last entry down by swapping with the smaller
        /// child. The heap must be non-empty; Step checks that.
        /// </summary>
        private static void Pop(Search s)
        {
            List<KeyValuePair<float, long>> a = s.open;
            int last = a.Count - 1;
            a[0] = a[last];
            a.RemoveAt(last);
            int i = 0, n = a.Count;
            for (;;)
            {
                int l = i * 2 + 1;
                if (l >= n) break;
                int m = (l + 1 < n && a[l + 1].Key < a[l].Key) ? l + 1 : l;
                if (a[m].Key >= a[i].Key) break;
                KeyValuePair<float, long> t = a[i]; a[i] = a[m]; a[m] = t;
                i = m;
            }
        }

        /// <summary>
        /// Shared by every search and kept until Clear. Edge values are 0 (blocked), 1 (walkable)
        /// and 2 (refused link already drawn).
        /// </summary>
        private static readonly Dictionary<long, CellInfo> cells = new Dictionary<long, CellInfo>(8192);
        private static readonly Dictionary<long, byte> edges = new Dictionary<long, byte>(16384);

        /// <summary>
        /// Number of probed cells currently cached, blocked ones included.
        /// </summary>
        public static int CachedCells { get { return cells.Count; } }
    }
}
