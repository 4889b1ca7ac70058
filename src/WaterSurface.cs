/*
 * Answers "how high is the water here, and which way does it face" for any world point, from two
 * sources filled by AddRenderer and AddCollider. AddRenderer lays the upward-facing triangles of
 * readable meshes onto a 0.5 m grid and keeps the highest plane per cell; a renderer with an
 * unreadable mesh hands its colliders to AddCollider instead. Height checks those mesh cells only
 * inside a mesh source's bounds, then casts rays down onto the registered colliders and caches one
 * plane per cell, misses included, under a per-frame raycast limit. HeightOr, NormalAt and
 * Downhill are wrappers over Height, and Clear empties every table before the sources are rebuilt.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    // ---------------------------------------------------------------
    // The water's height under an arbitrary point.
    //
    // Two sources, in order of trust:
    //   1. A cell map built from the triangles of readable renderer
    //      meshes; the highest triangle over a cell wins.
    //   2. Downward raycasts onto the added colliders, cached per cell.
    // ---------------------------------------------------------------
    internal static class WaterSurface
    {
        /// <summary>
        /// A plane stored as n·P = d; Y solves it for y at (x, z), e.g. n = (0, 1, 0) and d = 2
        /// give 2 everywhere. Stored planes always have ny of at least 0.2, so Y never divides by
        /// zero; water is false in a default value, which marks a probe that hit nothing.
        /// </summary>
        private struct Plane4
        {
            public float nx, ny, nz, d;
            public bool water;
            public float Y(float x, float z) { return (d - nx * x - nz * z) / ny; }
        }

        /// <summary>
        /// Cell edge in metres; x = 1.3 falls in cell floor(1.3 / 0.5) = 2, whose centre is 1.25.
        /// </summary>
        private const float Cell = 0.5f;

        // Upper bound on the cached mesh cells.
        private const int MaxMeshCells = 300000;

        /// <summary>
        /// Cell key to the highest mesh triangle over that cell.
        /// </summary>
        private static readonly Dictionary<long, Plane4> mesh = new Dictionary<long, Plane4>(4096);
        /// <summary>
        /// Cell key to a raycast result, misses included, so a cell is never probed twice until
        /// cleared.
        /// </summary>
        private static readonly Dictionary<long, Plane4> probed = new Dictionary<long, Plane4>(4096);
        private static readonly List<Bounds> meshBounds = new List<Bounds>();
        /// <summary>
        /// Parallel to colBounds by index; each bounds is captured when its collider is added and
        /// is not refreshed afterwards.
        /// </summary>
        private static readonly List<Collider> cols = new List<Collider>();
        private static readonly List<Bounds> colBounds = new List<Bounds>();
        private static int probeFrame = -1;
        private static int probes;

        public static int MeshCells { get { return mesh.Count; } }
        public static int Sources { get { return meshBounds.Count + cols.Count; } }

        /// <summary>
        /// x fills the high 32 bits and z the low 32 as unsigned, so a negative z cannot
        /// sign-extend over x: x = -1, z = 2 gives 0xFFFFFFFF00000002.
        /// </summary>
        private static long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }

        public static void Clear()
        {
            mesh.Clear();
            probed.Clear();
            meshBounds.Clear();
            cols.Clear();
            colBounds.Clear();
        }

        public static void AddCollider(Collider c)
        {
            if (c == null || !c.enabled) return;
            // Rejects duplicates by a linear search, and then any collider narrower than one cell
            // in x or z.
            if (cols.Contains(c)) return;
            Bounds b = c.bounds;
            if (b.size.x < Cell || b.size.z < Cell) return;
            cols.Add(c);
            colBounds.Add(b);
        }

        public static void AddRenderer(Renderer r)
        {
            try
            {
                if (r == null) return;
                Bounds b = r.bounds;
                if (b.size.y < 0.4f) return;

                MeshFilter mf = r.GetComponent<MeshFilter>();
                Mesh mesh = mf != null ? mf.sharedMesh : null;
                // With no mesh, or one whose vertices cannot be read, the colliders on the same
                // object are used instead.
                if (mesh == null || !mesh.isReadable)
                {
                    Collider[] cs = r.GetComponents<Collider>();
                    for (int i = 0; i < cs.Length; i++) AddCollider(cs[i]);
                    return;
                }

                Vector3[] v = mesh.vertices;
                int[] t = mesh.triangles;   // all submeshes
                // Meshes above 40000 triangles are skipped entirely.
                if (v == null || t == null || t.Length < 3 || t.Length / 3 > 40000) return;
                Matrix4x4 m = r.transform.localToWorldMatrix;
                Vector3[] w = new Vector3[v.Length];
                for (int i = 0; i < v.Length; i++) w[i] = m.MultiplyPoint3x4(v[i]);

                int haunted = 0;
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = w[t[i]], p = w[t[i + 1]], c = w[t[i + 2]];
                    Vector3 n = Vector3.Cross(p - a, c - a);
                    float l = n.magnitude;
                    if (l < 1e-6f) continue;
                    n /= l;
                    // Flipping makes the winding order irrelevant; normals with y below 0.2, about
                    // 78 degrees or more from vertical, are dropped.
                    if (n.y < 0f) n = -n;
                    if (n.y < 0.2f) continue;   // walls / cliffs

                    Plane4 pl = new Plane4();
                    pl.nx = n.x; pl.ny = n.y; pl.nz = n.z;
                    pl.d = Vector3.Dot(n, a);
                    pl.water = true;

                    // The cell range covered by the triangle's xz bounding box; a box over 60000
                    // cells is skipped, e.g. 123 m square gives 246 × 246 = 60516 cells.
                    int x0 = Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(p.x, c.x)) / Cell);
                    int x1 = Mathf.FloorToInt(Mathf.Max(a.x, Mathf.Max(p.x, c.x)) / Cell);
                    int z0 = Mathf.FloorToInt(Mathf.Min(a.z, Mathf.Min(p.z, c.z)) / Cell);
                    int z1 = Mathf.FloorToInt(Mathf.Max(a.z, Mathf.Max(p.z, c.z)) / Cell);
                    if ((long)(x1 - x0 + 1) * (z1 - z0 + 1) > 60000) continue;   // vast floor tri

                    for (int x = x0; x <= x1; x++)
                    for (int z = z0; z <= z1; z++)
                    {
                        float cx = (x + 0.5f) * Cell, cz = (z + 0.5f) * Cell;
                        // The cell centre must lie in the triangle or within 0.375 m of one of its
                        // edges.
                        if (!InTriXZ(cx, cz, a, p, c, Cell * 0.75f)) continue;
                        long key = Key(x, z);
                        Plane4 old;
                        // An existing plane that is at least as high at the cell centre stays.
                        if (WaterSurface.mesh.TryGetValue(key, out old) && old.Y(cx, cz) >= pl.Y(cx, cz)) continue;
                        // On reaching the cap the bounds are still registered, so cells already
                        // written by this renderer are found by Height, and the rest of its
                        // triangles are dropped.
                        if (WaterSurface.mesh.Count >= MaxMeshCells)
                        {
                            meshBounds.Add(b);
                            return;   // cell budget spent
                        }
                        WaterSurface.mesh[key] = pl;   // the highest triangle over a cell wins
                        haunted++;
                    }
                }
                // Only a renderer that added cells counts as a mesh source.
                if (haunted > 0) meshBounds.Add(b);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Water surface mesh: " + e.Message); }
        }

        // Inside the triangle, or within pad of its boundary: a continuous
        // surface beats a flickering gap.
        private static bool InTriXZ(float x, float z, Vector3 a, Vector3 b, Vector3 c, float pad)
        {
            // Accepting all-positive or all-negative signs covers both windings; a point on an
            // edge gives zero and counts as inside.
            float d1 = Edge(x, z, a, b), d2 = Edge(x, z, b, c), d3 = Edge(x, z, c, a);
            bool pos = d1 >= 0f && d2 >= 0f && d3 >= 0f;
            bool neg = d1 <= 0f && d2 <= 0f && d3 <= 0f;
            if (pos || neg) return true;
            if (pad <= 0f) return false;
            return SegDist(x, z, a, b) < pad || SegDist(x, z, b, c) < pad || SegDist(x, z, c, a) < pad;
        }

        private static float Edge(float x, float z, Vector3 p, Vector3 q)
        {
            return (q.x - p.x) * (z - p.z) - (q.z - p.z) * (x - p.x);
        }

        private static float SegDist(float x, float z, Vector3 p, Vector3 q)
        {
            float dx = q.x - p.x, dz = q.z - p.z;
            float len2 = dx * dx + dz * dz;
            // Projection onto the segment, clamped to its ends; a degenerate segment measures from
            // p.
            float t = len2 > 1e-6f ? Mathf.Clamp01(((x - p.x) * dx + (z - p.z) * dz) / len2) : 0f;
            float ex = p.x + dx * t - x, ez = p.z + dz * t - z;
            return Mathf.Sqrt(ex * ex + ez * ez);
        }

        private static bool InXZ(Bounds b, Vector3 p)
        {
            Vector3 mn = b.min, mx = b.max;
            return p.x >= mn.x && p.x <= mx.x && p.z >= mn.z && p.z <= mx.z;
        }

        // 1 = height found, 0 = inside a source but no surface here,
        // -1 = no source here, or the probe budget of this frame is spent.
        public static int Height(Vector3 p, out float h, out Vector3 n)
        {
            h = 0f;
            n = Vector3.up;
            // With no source at all, nothing is searched.
            if (meshBounds.Count == 0 && cols.Count == 0) return -1;
            int x = Mathf.FloorToInt(p.x / Cell), z = Mathf.FloorToInt(p.z / Cell);
            long key = Key(x, z);

            // The mesh cell map is checked first, inside the bounds of a
            // mesh source; collider sources only after it misses.
            bool meshBox = false;
            // Only x and z are tested; the height of p does not matter.
            for (int i = 0; i < meshBounds.Count; i++)
                if (InXZ(meshBounds[i], p)) { meshBox = true; break; }

            Plane4 pl;
            if (meshBox && WaterSurface.mesh.TryGetValue(key, out pl))
            {
                // The plane is evaluated at p itself, so on a slope the height varies within a
                // cell.
                h = pl.Y(p.x, p.z);
                n = new Vector3(pl.nx, pl.ny, pl.nz);
                return 1;
            }

            bool box = false;
            for (int i = 0; i < colBounds.Count; i++)
                if (InXZ(colBounds[i], p)) { box = true; break; }
            if (box)
            {

                Plane4 e;
                if (probed.TryGetValue(key, out e))
                {
                    // A cached miss falls through to the final return and yields 0.
                    if (e.water) { h = e.Y(p.x, p.z); n = new Vector3(e.nx, e.ny, e.nz); return 1; }
                }
                else
                {
                    // The counter resets on a new frame; the test runs before incrementing, so 161
                    // probes pass per frame and later calls return -1 as if no source were there.
                    if (Time.frameCount != probeFrame) { probeFrame = Time.frameCount; probes = 0; }
                    if (probes++ > 160) return -1;   // probe budget of this frame spent

                    // Rays go through the cell centre, not p, so the cached plane serves the whole
                    // cell.
                    float sx = (x + 0.5f) * Cell, sz = (z + 0.5f) * Cell;
                    bool any = false;
                    RaycastHit best = new RaycastHit();
                    float ceil = float.MinValue;
                    for (int i = 0; i < cols.Count; i++)
                    {
                        Collider c = cols[i];
                        Bounds cb = colBounds[i];
                        // Only colliders whose extent covers this cell pay
                        // for a raycast.
                        if (c == null || !InXZ(cb, new Vector3(sx, 0f, sz))) continue;
                        try
                        {
                            RaycastHit hit;
                            // The ray starts 1 m above the collider's bounds and runs 1 m past
                            // their bottom; the highest hit across all colliders wins.
                            if (c.Raycast(new Ray(new Vector3(sx, cb.max.y + 1f, sz), Vector3.down), out hit, cb.size.y + 2f)
                                && hit.point.y > ceil)
                            { ceil = hit.point.y; best = hit; any = true; }
                        }
                        catch { }
                    }
                    Plane4 s = new Plane4();
                    if (any)
                    {
                        Vector3 nn = best.normal;
                        if (nn.y < 0.2f) nn = Vector3.up;   // steep hits count as flat
                        s.nx = nn.x; s.ny = nn.y; s.nz = nn.z;
                        s.d = Vector3.Dot(nn, best.point);   // plane through the surface point
                        s.water = true;
                    }
                    // The probe cache is emptied whole once it passes 200000 cells.
                    if (probed.Count > 200000) probed.Clear();
                    probed[key] = s;
                    if (any) { h = s.Y(p.x, p.z); n = new Vector3(s.nx, s.ny, s.nz); return 1; }
                }
            }
            // Inside a source but no surface: 0; outside every source: -1.
            return box || meshBox ? 0 : -1;
        }

        public static float HeightOr(Vector3 p, float fallback)
        {
            float h; Vector3 n;
            // Both 0 and -1 give the fallback.
            return Height(p, out h, out n) == 1 ? h : fallback;
        }

        public static Vector3 NormalAt(Vector3 p)
        {
            float h; Vector3 n;
            return Height(p, out h, out n) == 1 ? n : Vector3.up;
        }

        // A flow down the surface's slope; false where no surface is found
        // or where it is nearly flat.
        public static bool Downhill(Vector3 p, out Vector3 flow)
        {
            flow = Vector3.zero;
            Vector3 n;
            float h;
            if (Height(p, out h, out n) != 1) return false;
            Vector3 g = new Vector3(n.x, 0f, n.z);
            float slope = g.magnitude;
            // A tiny slope is no current.
            if (slope < 0.1f) return false;
            // The horizontal part of the normal points downhill; speed runs from 0.7 at slope 0.1
            // to 3.2 at 0.85 and beyond, e.g. slope 0.475 gives 1.95.
            flow = g / slope * Mathf.Lerp(0.7f, 3.2f, Mathf.InverseLerp(0.1f, 0.85f, slope));
            return true;
        }

        // Euler angles from a surface normal, with the given spin as the
        // third angle. Steep normals count as flat.
        public static Vector3 FlatOn(Vector3 n, float spin)
        {
            if (n.y < 0.2f) n = Vector3.up;
            n.Normalize();
            // Pitch is asin of n.y in degrees, so an upward normal gives (90, 0, spin).
            float pitch = (float)Math.Asin(Mathf.Clamp(n.y, -1f, 1f)) * Mathf.Rad2Deg;
            float yaw = new Vector2(n.x, n.z).sqrMagnitude > 1e-6f
                ? (float)Math.Atan2(-n.x, -n.z) * Mathf.Rad2Deg : 0f;
            return new Vector3(pitch, yaw, spin);
        }
    }
}
