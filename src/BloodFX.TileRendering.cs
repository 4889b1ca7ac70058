/*
 * Renders blood as per-tile textures and meshes. It recycles tile textures by resolution, decides
 * which tiles get the full or the lite texture size, and prepares and applies background pool
 * bakes. Rebalance ranks every tile by camera distance, visibility and warmth, then calls
 * RequestRes. RequestRes switches a cold tile at once through ApplyRes and leaves a warm tile's
 * change pending in wantRes. ApplyRes swaps the texture using TakeTex and GiveTex, resets the
 * tile's painted range and refreshes its UVs. SetupLit fills a BakeJob with lighting and pool
 * inputs; the job's Run does the work, and ApplyPool uploads the resulting pool mesh, whose
 * vertices KeepConnected can trim to one connected depth.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace CinematicOverhaul
{
    public partial class BloodFX : MonoBehaviour
    {
        private int virtualFrame = -1;

        private readonly List<ParticleCollisionEvent> events = new List<ParticleCollisionEvent>(32);

        private readonly Dictionary<Kind, Material[]> mats = new Dictionary<Kind, Material[]>();

        private class Decal
        {
            public DecalBatch batch;
            public int slot, ver;
            public Vector3 pos;
            public bool top;
            public float born;
            public Color color;
            public bool fluid;
            public int fk;
            /// <summary>
            /// Live only while the batch exists and the batch's version for this slot still equals
            /// the one stored here; any change to batch.ver[slot] makes this handle report dead.
            /// </summary>
            public bool Alive { get { return batch != null && batch.ver[slot] == ver; } }
            public Quaternion rot = Quaternion.identity;
            public Vector3 scale = Vector3.one;
        }

        private class Growing { public Decal d; public float start, duration; public Vector3 from, to; public bool darken; }

        private class Trail
        {
            public GameObject go;
            public Mesh mesh;
            public float dist;
            public Vector3 last;
            public float width;
            public int serial;
            public Color tint;
            public readonly List<Vector3> v = new List<Vector3>(128);
            public readonly List<Vector2> uv = new List<Vector2>(128);
            public readonly List<Color> col = new List<Color>(128);
            public readonly List<int> tri = new List<int>(192);
        }

        private class PendingSplat
        {
            public float at;
            public Vector3 point;
            public Vector3 normal;
            public Vector3 velocity;
            public float size;
            public Kind kind;
        }

        private class DecalChunk
        {
            public GameObject go;
            public Mesh mesh;
            public Vector3[] v;
            public Color32[] c;
            /// <summary>
            /// The two flags let vertex and colour data be marked for upload separately.
            /// </summary>
            public bool dirtyV;
            public bool dirtyC;
        }

        private class DecalBatch
        {
            public Material mat;
            public bool pool;
            public int cap;
            public int cursor;
            public int count;
            /// <summary>
            /// Per-slot arrays of length cap, indexed by Decal.slot; ver is what Decal.Alive checks
            /// against.
            /// </summary>
            public int[] ver;
            public float[] born;
            public Color[] col;
            public readonly List<DecalChunk> chunks = new List<DecalChunk>();
        }

        private class PoolTrack
        {
            public OverhaulUnit u;
            public Decal d;
            public float start;
            public float growTime;
            public float target;
            public float lost;
            public float dia;
            public float aspect;
            public float spin;
            public float offset;
            public Vector3 center;
            public Vector3 normal;
            public float lastMove;
            public float nextRay;
            public bool smearing;
            /// <summary>
            /// A fresh object per track gives it a distinct reference identity, usable as a key in
            /// the object-keyed dictionaries such as liveTrails and quadAnchors.
            /// </summary>
            public readonly object key = new object();
        }

        // Off-thread pool bake: paints a tile's colour block and builds its pool mesh, then raises done.
        private sealed partial class BakeJob
        {
            public FTile tile;
            public int serial;
            public int N;
            public int S;
            public float ou;
            public float ov;
            public float cell;
            public float cs;
            public bool smooth;
            public float[] h;
            public float[] edge0;
            public float[] edge1;
            public float[] edge2;
            public float[] edge3;
            public bool has0;
            public bool has1;
            public bool has2;
            public bool has3;
            public int subCount;
            public int oldX0;
            public int oldX1;
            public int oldY0;
            public int oldY1;
            public Color vc;
            public Color fresh;
            public float vAge;
            public Color32[] block;
            public int bx0;
            public int bx1;
            public int by0;
            public int by1;
            public int nx0;
            public int nx1;
            public int ny0;
            public int ny1;
            public bool anyPx;
            public bool nothing;
            /// <summary>
            /// Run writes done last, after all results or the error. Because the field is volatile,
            /// a thread that reads done as true also sees those earlier writes.
            /// </summary>
            public volatile bool done;
            public Exception error;
            /// <summary>
            /// These six fields are W×W with W = N + 2: an N×N area plus a one-cell border on every
            /// side, addressed through Fx.
            /// </summary>
            private float[] F;
            private float[] R;
            private float[] G;
            private float[] B;
            private float[] A;
            private float[] Age;
            /// <summary>
            /// E and E2 are M×M with M = S + 6, which is three extra cells on each side of the S×S
            /// simulation grid.
            /// </summary>
            private float[] E;
            private float[] E2;
            public bool poolOn;
            public byte[] valid;
            public Vector3[] surf;
            public Vector3[] surfN;
            public int grid;
            public Vector3 PUv;
            public Vector3 PVv;
            public Vector3 PNv;
            private float[] PL;
            private int[] PC;
            private int[] PH;
            private int[] PVi;
            public float dr;
            public float dg;
            public float db;
            public float tonePhase;
            public bool mul;
            public const int Rg = 3;
            public float age00;
            public float age10;
            public float age01;
            public float age11;
            private int W;
            private int M;

            /// <summary>
            /// Buffers only grow and are never shrunk, so a reused job keeps its largest
            /// allocation. Arrays may therefore be longer than needed, and indexing must use W, M,
            /// N and S rather than Length. For example, N = 32 gives W = 34 and 1156 floats per
            /// field.
            /// </summary>
            public void Prepare(int N, int S)
            {
                W = N + 2;
                int fieldSize = W * W;
                if (F == null || F.Length < fieldSize)
                {
                    F = new float[fieldSize];
                    R = new float[fieldSize];
                    G = new float[fieldSize];
                    B = new float[fieldSize];
                    A = new float[fieldSize];
                    Age = new float[fieldSize];
                }
                if (block == null || block.Length < N * N)
                    block = new Color32[N * N];

                int simSize = S * S;
                if (h == null || h.Length < simSize)
                {
                    h = new float[simSize];
                    edge0 = new float[S];
                    edge1 = new float[S];
                    edge2 = new float[S];
                    edge3 = new float[S];
                }
                for (int i = 0; i < 8; i++)
                {
                    if (nbH[i] == null || nbH[i].Length < simSize)
                        nbH[i] = new float[simSize];
                    // Neighbour flags are cleared on every Prepare, so heights left over from a
                    // previous bake on this job are never treated as present.
                    nbHas[i] = false;
                }

                M = S + 6;
                int edgeSize = M * M;
                if (E == null || E.Length < edgeSize)
                {
                    E = new float[edgeSize];
                    E2 = new float[edgeSize];
                }
            }

            /// <summary>
            /// Doubles the array when full, so repeated appends cost amortised constant time.
            /// subCount is how many entries are in use.
            /// </summary>
            public void AddSub(ref SubC s)
            {
                if (subCount >= subs.Length)
                    Array.Resize(ref subs, subs.Length * 2);
                subs[subCount++] = s;
            }

            private static float Clamp01(float x)
            {
                if (x < 0f)
                    return 0f;
                if (x > 1f)
                    return 1f;
                return x;
            }

            private static float Sm(float e0, float e1, float x)
            {
                // Classic smoothstep: Sm(0, 1, 0.5) gives t = 0.5 and returns 0.5·0.5·(3 − 1) =
                // 0.5. Inputs outside [e0, e1] clamp to 0 or 1.
                float t = Clamp01((x - e0) / (e1 - e0));
                return t * t * (3f - 2f * t);
            }

            private static byte B8(float x)
            {
                // Truncates rather than rounds: 0.999 becomes 254.7 and then 254; only inputs of 1
                // or more reach 255.
                return (byte)(Clamp01(x) * 255f);
            }

            /// <summary>
            /// An exception is caught and stored instead of thrown, so done is always set. nothing
            /// = true marks the output as unusable.
            /// </summary>
            public void Run()
            {
                try
                {
                    Paint();
                    BuildPool();
                }
                catch (Exception e)
                {
                    error = e;
                    nothing = true;
                }
                done = true;
            }

            private int Fx(int x, int y)
            {
                // The +1 on both axes skips the border. (−1, −1) maps to index 0, and (N, N) maps
                // to (N+1)·W + N+1 = W·W − 1, the last cell.
                return (y + 1) * W + (x + 1);
            }

            private float AgeAt(float u, float v)
            {
                // u and v run over 0..2, halved to 0..1, and values beyond are clamped. The four
                // corner ages are blended bilinearly: at u = v = 1 the result is the plain average
                // of age00, age10, age01 and age11.
                float tu = Clamp01(u * 0.5f);
                float tv = Clamp01(v * 0.5f);
                float bottom = age00 + (age10 - age00) * tu;
                float top = age01 + (age11 - age01) * tu;
                return bottom + (top - bottom) * tv;
            }
        }

        private readonly List<Growing> growing = new List<Growing>();

        private readonly Recent[] recentSplats = new Recent[256];

        private readonly List<Decal> livePools = new List<Decal>();
        private readonly Dictionary<object, Trail> liveTrails = new Dictionary<object, Trail>();
        private readonly Dictionary<object, Vector3> quadAnchors = new Dictionary<object, Vector3>();
        // When each drag key last left a mark, so a drag resumed much later starts afresh.
        private readonly Dictionary<object, float> anchorTime = new Dictionary<object, float>();
        private readonly List<Trail> trails = new List<Trail>();
        private readonly List<PendingSplat> pending = new List<PendingSplat>(256);
        private readonly Dictionary<Material, DecalBatch> batches = new Dictionary<Material, DecalBatch>();

        private readonly List<PoolTrack> poolTracks = new List<PoolTrack>();

        // Background pool baking.
        private readonly Stack<BakeJob> bakePool = new Stack<BakeJob>();
        private readonly List<Prim> bakePrims = new List<Prim>(64);
        private readonly HashSet<Prim> bakeSeen = new HashSet<Prim>();
        private readonly List<BakeJob> bakeLive = new List<BakeJob>();

        private readonly Dictionary<Decal, Prim> fPrims = new Dictionary<Decal, Prim>();
        private readonly Dictionary<long, List<FTile>> fCells = new Dictionary<long, List<FTile>>();
        private readonly List<FTile> fTiles = new List<FTile>();
        private readonly Stack<FTile> fSpare = new Stack<FTile>();
        private readonly List<FSource> fSources = new List<FSource>();
        private readonly List<FSlide> fSlides = new List<FSlide>();
        private readonly Dictionary<long, float> fDenied = new Dictionary<long, float>();
        private BloodQuality fQuality = (BloodQuality)(-1);
        private readonly Stopwatch fWatch = new Stopwatch();

        // Recycled tile textures, keyed by resolution.
        private readonly Dictionary<int, Stack<Texture2D>> fTexPool = new Dictionary<int, Stack<Texture2D>>();
        // Scratch list, reused every rebalance.
        private readonly List<FTile> fRank = new List<FTile>();

        private readonly List<DripSource> dripSources = new List<DripSource>();

        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly RaycastHit[] rayHits = new RaycastHit[16];
        private static readonly Dictionary<int, bool> surfaceCache = new Dictionary<int, bool>();
        private static readonly Dictionary<int, MeshRenderer[]> subtreeRenderers = new Dictionary<int, MeshRenderer[]>();
        private static readonly Bounds HugeBounds = new Bounds(Vector3.zero, Vector3.one * 100000f);
        /// <summary>
        /// PN, PU and PV describe five surface planes by index: plane 0 is the floor with normal up
        /// and axes right/forward, and planes 1–4 are walls facing right, left, forward and back,
        /// each with v pointing up.
        /// </summary>
        private static readonly Vector3[] PN = { Vector3.up, Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
        private static readonly Vector3[] PU = { Vector3.right, Vector3.forward, Vector3.forward, Vector3.right, Vector3.right };
        private static readonly Vector3[] PV = { Vector3.forward, Vector3.up, Vector3.up, Vector3.up, Vector3.up };
        private static readonly Sub[] subs = new Sub[64];
        /// <summary>
        /// The eight neighbour offsets list the four axis neighbours first with weight 1, then the
        /// four diagonals with weight 0.7071, roughly 1/√2.
        /// </summary>
        private static readonly int[] DI = { -1, 1, 0, 0, -1, 1, -1, 1 };
        private static readonly int[] DJ = { 0, 0, -1, 1, -1, -1, 1, 1 };
        private static readonly float[] DW = { 1f, 1f, 1f, 1f, 0.7071f, 0.7071f, 0.7071f, 0.7071f };
        private static readonly float[] want = new float[8];
        private static readonly FTile[] stepNb = new FTile[4];
        private static readonly int GlossId = Shader.PropertyToID("_Glossiness");
        private static readonly int ShininessId = Shader.PropertyToID("_Shininess");
        /// <summary>
        /// A shared blank pixel array per resolution, so blanking a texture does not allocate each
        /// time.
        /// </summary>
        private static readonly Dictionary<int, Color32[]> fBlanks = new Dictionary<int, Color32[]>();
        /// <summary>
        /// Ascending prio order, so after sorting the most deserving tile comes first.
        /// </summary>
        private static readonly Comparison<FTile> ByPrio = (left, right) => left.prio.CompareTo(right.prio);
        /// <summary>
        /// Breadth-first queue used by KeepConnected, cleared at the start of each use.
        /// </summary>
        private static readonly Queue<int> fill = new Queue<int>(512);

        private static Color32[] BlankFor(int n)
        {
            Color32[] pixels;
            // Arrays are created once per size n and then reused for every later call with that
            // size.
            if (!fBlanks.TryGetValue(n, out pixels))
            {
                pixels = new Color32[n * n];
                fBlanks[n] = pixels;
            }
            Color fresh = BloodPalette.Fresh;
            // Channels are truncated to bytes; for example, a Fresh red of 0.5 gives 127. Alpha is
            // 0, so a blank tile is fully transparent but keeps the fresh hue for filtering at its
            // edges.
            Color32 blank = new Color32((byte)(fresh.r * 255f), (byte)(fresh.g * 255f), (byte)(fresh.b * 255f), 0);
            if (pixels.Length != 0)
            {
                // Spot-checks the first pixel and the last pixel's red channel against the current
                // blank. The whole array is refilled only when they differ, such as after
                // BloodPalette.Fresh changes, instead of on every call.
                if (pixels[0].r != blank.r || pixels[0].g != blank.g || pixels[0].b != blank.b || pixels[0].a != 0 || pixels[pixels.Length - 1].r != blank.r)
                {
                    for (int i = 0; i < pixels.Length; i++)
                        pixels[i] = blank;
                }
            }
            return pixels;
        }

        private void BlankTex(Texture2D tex)
        {
            if (tex == null)
                return;
            tex.SetPixels32(BlankFor(tex.width));
            // Mipmaps are regenerated only when the texture has more than one level. Passing false
            // keeps the CPU copy, so later SetPixels32 calls still work.
            tex.Apply(tex.mipmapCount > 1, false);
        }

        private Texture2D TakeTex(int res)
        {
            Stack<Texture2D> pool;
            if (fTexPool.TryGetValue(res, out pool))
            {
                // Entries that compare equal to null, such as destroyed textures, are dropped and
                // the next one is tried.
                while (pool.Count > 0)
                {
                    Texture2D pooled = pool.Pop();
                    if (pooled != null)
                    {
                        // Recycled textures are blanked before reuse, so a tile never shows the
                        // previous owner's blood.
                        BlankTex(pooled);
                        return pooled;
                    }
                }
            }
            Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, fq.mips);
            tex.name = "CO_BloodTileTex";
            tex.wrapMode = TextureWrapMode.Clamp;
            // Point filtering when requested; otherwise trilinear if the texture has mips, else
            // bilinear.
            tex.filterMode = fq.point ? FilterMode.Point : fq.mips ? FilterMode.Trilinear : FilterMode.Bilinear;
            // Only the full resolution fq.tex gets the full anisotropy level; any other size is
            // capped at 4.
            tex.anisoLevel = res == fq.tex ? fq.aniso : Mathf.Min(fq.aniso, 4);
            BlankTex(tex);
            return tex;
        }

        private void GiveTex(Texture2D tex)
        {
            if (tex == null)
                return;
            int res = tex.width;
            Stack<Texture2D> pool;
            if (!fTexPool.TryGetValue(res, out pool))
            {
                pool = new Stack<Texture2D>();
                fTexPool[res] = pool;
            }
            // Each resolution keeps at most 48 textures, and only the two sizes in use (fq.tex and
            // fq.liteTex). Anything else is destroyed.
            if (pool.Count < 48 && (res == fq.tex || res == fq.liteTex))
            {
                pool.Push(tex);
                return;
            }
            UnityEngine.Object.Destroy(tex);
        }

        private void FreeTexPool()
        {
            // Destroys every pooled texture and forgets all sizes; textures still held by tiles
            // are untouched.
            foreach (Stack<Texture2D> pool in fTexPool.Values)
            {
                while (pool.Count > 0)
                {
                    Texture2D tex = pool.Pop();
                    if (tex != null)
                        UnityEngine.Object.Destroy(tex);
                }
            }
            fTexPool.Clear();
        }

        private void ApplyRes(FTile t, int res)
        {
            // Nothing to swap when the tile is already at this size or has no material, but a
            // matching pending request is still cleared.
            if (t.res == res || t.mat == null)
            {
                if (t.wantRes == res)
                    t.wantRes = 0;
                return;
            }
            Texture2D old = t.tex;
            // The new texture is taken before the old one is returned, so TakeTex cannot hand back
            // the texture being replaced.
            t.tex = TakeTex(res);
            t.res = res;
            t.lite = res != fq.tex;
            t.mat.mainTexture = t.tex;
            GiveTex(old);
            // The new texture starts blank, so the painted range is made empty (min above max) and
            // the tile is marked dirty to be painted again at the new size.
            t.bx0 = 1048576;
            t.bx1 = -1;
            t.by0 = 1048576;
            t.by1 = -1;
            if (t.wantRes == res)
                t.wantRes = 0;
            // The half-texel UV mapping depends on res, so the mesh UVs must be recomputed after a
            // size change.
            if (t.meshBuilt)
                SetTileUV(t);
            t.dirty = true;
        }

        private static void SetTileUV(FTile t)
        {
            int grid = t.grid;
            int res = t.res;
            // Skipped when the grid has fewer than 2 points per side or the mesh does not hold
            // exactly grid×grid vertices.
            if (grid < 2 || t.mesh == null || t.mesh.vertexCount != grid * grid)
                return;
            Vector2[] uv = new Vector2[grid * grid];
            for (int row = 0; row < grid; row++)
            {
                for (int col = 0; col < grid; col++)
                {
                    float u = (float)col / (grid - 1);
                    float v = (float)row / (grid - 1);
                    // Maps edge vertices to texel centres rather than texture edges. With res =
                    // 64, u = 0 gives 0.5/64 ≈ 0.0078 and u = 1 gives 63.5/64 ≈ 0.9922.
                    uv[row * grid + col] = new Vector2((0.5f + u * (res - 1)) / res, (0.5f + v * (res - 1)) / res);
                }
            }
            t.mesh.uv = uv;
        }

        private void RequestRes(FTile t, int res)
        {
            if (t.res == res)
            {
                t.wantRes = 0;
                return;
            }
            // A tile that is not warm switches at once. Bumping serial means any bake job tagged
            // with the old serial no longer matches the tile.
            if (!t.warm)
            {
                t.serial++;
                t.baking = false;
                t.wantRes = 0;
                ApplyRes(t, res);
                return;
            }
            // A warm tile only records the wish and is marked dirty; the actual swap happens later
            // through ApplyRes.
            t.wantRes = res;
            t.dirty = true;
        }

        private static int Target(FTile t)
        {
            // The resolution the tile is heading to: a pending wantRes if one is set, otherwise
            // its current res.
            return t.wantRes <= 0 ? t.res : t.wantRes;
        }

        private void Rebalance()
        {
            // Runs at most every 0.25 s of unscaled time, and never when the lite size is not
            // smaller than the full size.
            if (fq.liteTex >= fq.tex || fTiles.Count == 0 || Time.unscaledTime < fNextBalance)
                return;
            fNextBalance = Time.unscaledTime + 0.25f;
            fRank.Clear();
            int full = 0;
            for (int i = 0; i < fTiles.Count; i++)
            {
                FTile t = fTiles[i];
                // Lower prio ranks higher. Hidden and cold tiles each add 30, so a visible warm
                // tile at distance 12 scores 12, while a hidden cold tile at 5 scores 65.
                t.prio = t.camDist + (t.vis ? 0f : 30f) + (t.warm ? 0f : 30f);
                fRank.Add(t);
                if (Target(t) == fq.tex)
                    full++;
            }
            fRank.Sort(ByPrio);

            // budget caps how many tiles may target full resolution; full counts how many
            // currently do.
            int budget = fq.maxTiles;
            int changes = 0;
            for (int i = 0; i < fRank.Count && i < budget; i++)
            {
                // No more than 8 requests per pass, counting both downgrades and upgrades, to
                // spread texture swaps over frames.
                if (changes >= 8)
                    break;
                FTile t = fRank[i];
                if (Target(t) == fq.tex)
                    continue;
                // Hidden tiles farther than 40 units are not worth upgrading even when they rank
                // inside the budget.
                if (!t.vis && t.camDist > 40f)
                    continue;
                if (full >= budget)
                {
                    FTile victim = null;
                    // Scans from the worst rank upward and stops at the first full-resolution tile
                    // found, so the victim is always the worst-ranked one.
                    for (int j = fRank.Count - 1; j > i; j--)
                    {
                        if (Target(fRank[j]) != fq.tex)
                            continue;
                        // The victim must rank more than 10 worse than the candidate. For example,
                        // a candidate at 20 can displace a full tile at 50 but not one at 25,
                        // which stops near-equal tiles swapping back and forth.
                        if (fRank[j].prio > t.prio + 10f)
                            victim = fRank[j];
                        break;
                    }
                    // If no full tile is bad enough to give way, no later candidate can win
                    // either, so upgrading stops.
                    if (victim == null)
                        break;
                    RequestRes(victim, fq.liteTex);
                    full--;
                    changes++;
                }
                RequestRes(t, fq.tex);
                full++;
                changes++;
            }

            // Downgrades the worst-ranked full tiles until the count fits the budget again, for
            // example after maxTiles is lowered.
            for (int i = fRank.Count - 1; i >= 0 && full > budget; i--)
            {
                if (Target(fRank[i]) == fq.tex)
                {
                    RequestRes(fRank[i], fq.liteTex);
                    full--;
                }
            }
            fRank.Clear();
        }

        private void EvictPrims(FTile t)
        {
            for (int i = 0; i < t.prims.Count; i++)
            {
                Prim prim = t.prims[i];
                // Only primitives that belong to no other tile are converted back. Their decal
                // leaves the fluid map, loses its fluid flag and is written back with WriteQuad.
                if (prim.tiles.Count <= 1 && prim.d.Alive)
                {
                    fPrims.Remove(prim.d);
                    prim.d.fluid = false;
                    WriteQuad(prim.d);
                }
            }
        }

        private static void HidePool(FTile t)
        {
            if (t.poolGo != null && t.poolGo.activeSelf)
                t.poolGo.SetActive(false);
        }

        private void SetupLit(BakeJob job, FTile t)
        {
            int plane = t.plane;
            // Fixed fallback light direction in the plane's (u, n, v) frame, used when there is no
            // sun.
            job.lu = 0.4369f;
            job.ln = 0.8531f;
            job.lv = 0.3953f;
            if (BloodLight.Enabled && BloodLight.HasSun)
            {
                Vector3 toSun = BloodLight.ToSun;
                float u = Vector3.Dot(toSun, PU[plane]);
                // The normal component is floored at 0.25, so the light never comes from behind or
                // exactly along the surface.
                float n = Mathf.Max(0.25f, Vector3.Dot(toSun, PN[plane]));
                float v = Vector3.Dot(toSun, PV[plane]);
                // When the sun lies almost along the normal, a small in-plane direction is forced.
                // On the floor with the sun straight up, u = 0.1 and n = 1 normalise to about
                // (0.0995, 0.995, 0).
                if (Mathf.Sqrt(u * u + v * v) < 0.1f)
                {
                    u = 0.1f;
                    v = 0f;
                }
                float length = Mathf.Sqrt(u * u + n * n + v * v);
                job.lu = u / length;
                job.ln = n / length;
                job.lv = v / length;
            }
            Color dark = BloodPalette.Dark;
            job.dr = dark.r;
            job.dg = dark.g;
            job.db = dark.b;
            job.toneAmt = BloodPalette.ToneAmount;
            job.mul = multiply;
            t.tonePhase = 0f;
            job.tonePhase = 0f;
            // Pools are baked only for floor tiles (plane 0), with lit pools and smooth quality
            // on, a surface grid of exactly grid×grid points, and a pool material.
            job.poolOn = plane == 0 && LitPoolsOn && fq.smooth && t.surf != null && t.surfN != null && t.grid >= 2 && t.surf.Length == t.grid * t.grid && PoolMaterial != null;
            if (job.poolOn)
            {
                int simSize = t.sim * t.sim;
                if (job.valid == null || job.valid.Length < simSize)
                    job.valid = new byte[simSize];
                // The valid mask is copied into the job's own buffer; surf and surfN are handed
                // over as references to the tile's arrays.
                Array.Copy(t.valid, job.valid, simSize);
                job.surf = t.surf;
                job.surfN = t.surfN;
                job.grid = t.grid;
                // Pool thickness comes from the config, defaults to 0.55 when the entry is
                // missing, and is clamped to 0.25–5.
                job.poolTh = Mathf.Clamp(Cfg.PoolThickness != null ? Cfg.PoolThickness.Value : 0.55f, 0.25f, 5f);
                job.PUv = PU[plane];
                job.PVv = PV[plane];
                job.PNv = PN[plane];
            }
        }

        private void ApplyPool(FTile t, BakeJob job)
        {
            // A job with no pool output hides any existing pool rather than leaving a stale mesh
            // visible.
            if (!job.poolOn || job.pv.Count == 0 || job.pt.Count == 0)
            {
                HidePool(t);
                return;
            }
            Material material = PoolMaterial;
            if (material == null)
            {
                HidePool(t);
                return;
            }
            // The pool object, mesh and renderer are created lazily on first use and then reused
            // on every later bake.
            if (t.poolGo == null)
            {
                t.poolGo = new GameObject("CO_BloodPool");
                t.poolGo.transform.SetParent(t.go.transform, false);
                t.poolMesh = new Mesh();
                t.poolMesh.name = "CO_BloodPoolMesh";
                t.poolMesh.MarkDynamic();
                t.poolGo.AddComponent<MeshFilter>().sharedMesh = t.poolMesh;
                t.poolMr = t.poolGo.AddComponent<MeshRenderer>();
                t.poolMr.sharedMaterial = material;
                t.poolMr.shadowCastingMode = ShadowCastingMode.Off;
                t.poolMr.receiveShadows = true;
                t.poolMr.lightProbeUsage = LightProbeUsage.Off;
                t.poolMr.reflectionProbeUsage = ReflectionProbeUsage.BlendProbesAndSkybox;
            }
            // Clearing first drops the old index data, so setting vertices of a new count cannot
            // conflict with old triangles.
            t.poolMesh.Clear();
            t.poolMesh.SetVertices(job.pv);
            t.poolMesh.SetNormals(job.pn);
            t.poolMesh.SetTriangles(job.pt, 0, true);
            if (!t.poolGo.activeSelf)
                t.poolGo.SetActive(true);
            // Pools render only within 80 units of the camera.
            t.poolMr.enabled = t.camDist < 80f;
            BloodReflections.Want();
        }

        private Color32 TileVertexColor(Vector3 p, Vector3 n, bool ok)
        {
            // Alpha marks validity: 255 for usable vertices and 0 for hidden ones.
            byte alpha = (byte)(ok ? 255 : 0);
            if (!ok || multiply || !BloodLight.Enabled)
                return new Color32(255, 255, 255, alpha);
            // Greyscale light level from BloodLight.Surface, clamped to 0–1; for example, 0.5
            // becomes 127.
            byte light = (byte)(Mathf.Clamp01(BloodLight.Surface(p, n)) * 255f);
            return new Color32(light, light, light, alpha);
        }

        // Keeps only the vertices connected to the tile's own depth; stray ones are hidden and flattened onto the nearest kept depth.
        private void KeepConnected(FTile t, int grid, float spacing, Vector3[] verts, Color32[] cols, float[] heights, float[] valid)
        {
            int count = grid * grid;
            if (reached == null || reached.Length < count)
                reached = new bool[count];
            Vector3 normal = PN[t.plane];
            // maxStep is the largest depth jump allowed between adjacent vertices: with a spacing
            // of 0.25 it is 0.2625, and never less than 0.12.
            float maxStep = Mathf.Max(0.12f, spacing * 1.05f);
            float[] depth = new float[count];
            int seed = -1;
            float best = float.MaxValue;
            // Finds the valid vertex whose depth along the plane normal is closest to t.depth. If
            // there is none, the mesh is left unchanged.
            for (int i = 0; i < count; i++)
            {
                reached[i] = false;
                depth[i] = Vector3.Dot(t.surf[i], normal);
                if (valid[i] > 0.5f)
                {
                    float off = Mathf.Abs(depth[i] - t.depth);
                    if (off < best)
                    {
                        best = off;
                        seed = i;
                    }
                }
            }
            if (seed < 0)
                return;

            fill.Clear();
            for (int i = 0; i < count; i++)
            {
                // Every valid vertex within max(0.3, best + 0.05) of the tile depth starts the
                // flood, not just the seed. This keeps disjoint patches on the same floor.
                if (valid[i] > 0.5f && Mathf.Abs(depth[i] - t.depth) < Mathf.Max(0.3f, best + 0.05f))
                {
                    reached[i] = true;
                    fill.Enqueue(i);
                }
            }
            while (fill.Count > 0)
            {
                int current = fill.Dequeue();
                int row = current / grid;
                int col = current % grid;
                // k = 0, 1, 2, 3 step left, right, up a row and down a row. Depth is compared with
                // the current vertex, not the seed, so gentle slopes stay connected while sudden
                // steps such as a ledge stop the flood.
                for (int k = 0; k < 4; k++)
                {
                    int nextRow = row + (k == 2 ? -1 : k == 3 ? 1 : 0);
                    int nextCol = col + (k == 0 ? -1 : k == 1 ? 1 : 0);
                    if (nextRow < 0 || nextRow >= grid || nextCol < 0 || nextCol >= grid)
                        continue;
                    int next = nextRow * grid + nextCol;
                    if (!reached[next] && valid[next] > 0.5f && Mathf.Abs(depth[next] - depth[current]) <= maxStep)
                    {
                        reached[next] = true;
                        fill.Enqueue(next);
                    }
                }
            }

            for (int i = 0; i < count; i++)
            {
                // A valid vertex the flood never reached is hidden (valid 0, alpha 0) and
                // flattened.
                if (!reached[i] && valid[i] > 0.5f)
                {
                    valid[i] = 0f;
                    Color32 color = cols[i];
                    color.a = 0;
                    cols[i] = color;
                    int row = i / grid;
                    int col = i % grid;
                    int nearest = -1;
                    int nearestDist = int.MaxValue;
                    // Searches a 5×5 window for the closest reached vertex by squared grid
                    // distance; on ties the first one in row-major order wins. With none found,
                    // the tile depth is used.
                    for (int r = Mathf.Max(0, row - 2); r <= Mathf.Min(grid - 1, row + 2); r++)
                    {
                        for (int c = Mathf.Max(0, col - 2); c <= Mathf.Min(grid - 1, col + 2); c++)
                        {
                            int index = r * grid + c;
                            if (!reached[index])
                                continue;
                            int dist = (r - row) * (r - row) + (c - col) * (c - col);
                            if (dist < nearestDist)
                            {
                                nearestDist = dist;
                                nearest = index;
                            }
                        }
                    }
                    float targetDepth = nearest >= 0 ? depth[nearest] : t.depth;
                    Vector3 snapped = t.surf[i] + normal * (targetDepth - depth[i]);
                    // The stored surface point is the snapped one, while the vertex sits 0.013
                    // above it along the normal. surf, surfN and heights are updated, so later
                    // readers see the flattened point.
                    verts[i] = snapped + normal * 0.013f;
                    t.surf[i] = snapped;
                    t.surfN[i] = normal;
                    heights[i] = snapped.y;
                }
            }
        }
    }
}
