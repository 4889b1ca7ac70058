using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CinematicOverhaul
{
    // Two decals sitting on the battlefield itself, not on the camera.
    //   * Burn marks under explosions, so a fight leaves something on the ground.
    //   * Footprints: each tick, units who recently put a boot in a blood pool
    //     and whose foot has since planted again leave a print behind them, and
    //     the soles keep making them until the blood is wiped off.
    //
    // Blood pools are read from the corpses themselves and bucketed into a
    // coarse grid, so the per-foot test is a dictionary lookup rather than a
    // test against colliders everywhere.
    //
    // A small handful of pooled quads, never anything that grows over the match.
    public class GroundScars : MonoBehaviour
    {
        static GroundScars inst;
        bool failed;

        Material scorchMat, printMat;

        // ---- scorch marks -----------------------------------------------------
        class Scorch
        {
            public GameObject go;
            public Mesh mesh;
            public Color[] colors;
            public float born;
            public float alpha;
        }
        readonly List<Scorch> scorches = new List<Scorch>();
        const int MaxScorches = 28;
        const int Grid = 7;             // 7x7 vertices draped over the ground patch

        // ---- footprints -------------------------------------------------------
        class Feet
        {
            public float bloodL, bloodR;       // prints left in each sole
            public Vector3 lastL, lastR;
            public bool downL, downR;
            public float seen;
        }
        readonly Dictionary<OverhaulUnit, Feet> feet = new Dictionary<OverhaulUnit, Feet>();
        readonly List<OverhaulUnit> drop = new List<OverhaulUnit>();

        // Blood sources, one per bleeding corpse. A coarse grid over those keeps
        // the per-foot test at a dictionary lookup rather than a loop over every
        // pool on the map.
        struct Spot { public Vector3 p; public float r; }
        readonly List<Spot> spots = new List<Spot>(128);
        readonly Dictionary<long, List<int>> spotGrid = new Dictionary<long, List<int>>();
        readonly Stack<List<int>> spareLists = new Stack<List<int>>();

        Mesh printMesh;
        GameObject printGo;
        Vector3[] pv;           // one quad per print, all in one batched mesh
        Vector2[] puv; Color[] pc;
        float[] pBorn, pAlpha;
        int pCursor;
        int pCount;
        bool pDirty;
        const int MaxPrints = 320;

        // How many prints of soaked-in blood a boot can hold before it runs dry.
        // Only walking back through a pool refills it.
        const float SoakedSteps = 9f;

        float nextFade, nextSpots, nextFeet;
        bool wasBattle;

        void Awake() { inst = this; }

        // ---- material plumbing -------------------------------------------------

        // Find a built-in alpha-blended particle shader by name, with the sprite
        // shader as the last resort.
        static Shader FindShader()
        {
            string[] names = { "Legacy Shaders/Particles/Alpha Blended", "Particles/Alpha Blended", "Mobile/Particles/Alpha Blended", "Sprites/Default" };
            for (int i = 0; i < names.Length; i++)
            {
                Shader s = Shader.Find(names[i]);
                if (s != null && s.isSupported) return s;
            }
            return null;
        }

        bool Ready()
        {
            if (failed) return false;
            if (scorchMat != null) return true;
            try
            {
                Shader sh = FindShader();
                if (sh == null)
                {
                    failed = true;
                    Plugin.Log.LogWarning("Ground scars: no blended shader in this build; scorch marks and footprints are off.");
                    return false;
                }
                // Scorches use queue 2980 and prints use 3001, so prints draw over scorch marks.
                scorchMat = MakeMat(sh, "CO_Scorch", ScorchTex(128), 2980);
                printMat = MakeMat(sh, "CO_Footprint", PrintTex(), 3001);
                return true;
            }
            catch (System.Exception e)
            {
                failed = true;
                Plugin.Log.LogWarning("Ground scars off: " + e.Message);
                return false;
            }
        }

        static Material MakeMat(Shader shader, string name, Texture2D tex, int queue)
        {
            Material m = new Material(shader);
            m.name = name;
            m.mainTexture = tex;
            m.renderQueue = queue;
            // Particle shaders with _TintColor double the colour, so 0.5 grey gives an unchanged
            // texture times the vertex colour.
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            else if (m.HasProperty("_Color")) m.color = Color.white;
            return m;
        }

        // ---- textures ---------------------------------------------------------

        // A charred patch rather than a clean circle: the edge is knocked about
        // with two octaves of value noise, the centre burns darkest, and the rim
        // is lifted a little towards brown.
        static float VNoise(float x, float y, int seed)
        {
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
            float fx = x - ix, fy = y - iy;
            // Smoothstep easing gives the value noise a continuous slope across cell edges.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float a = Hash(ix, iy, seed), b = Hash(ix + 1, iy, seed);
            float c = Hash(ix, iy + 1, seed), d = Hash(ix + 1, iy + 1, seed);
            return a + (b - a) * fx + (c - a) * fy + (a - b - c + d) * fx * fy;
        }
        static float Hash(int i, int j, int seed)
        {
            unchecked
            {
                int h = i * 374761393 + j * 668265263 + seed * 1442695041;
                h = (h ^ ((int)((uint)h >> 13))) * 1274126177;
                // The low 16 bits are mapped into the range 0 to 1.
                return ((uint)(h & 0xffff) / 65535f);
            }
        }

        static Texture2D ScorchTex(int n)
        {
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            t.name = "CO_ScorchTex";
            Color32[] px = new Color32[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    // The angle is normalised into 0 to 1 (divided by 2π), so the rim noise wraps
                    // once around the mark.
                    float ang = Mathf.Atan2(v, u) / 6.2832f + 0.5f;
                    // Ragged, not round: angular noise moves the rim in and out.
                    float ragA = VNoise(ang * 9f, 0.3f, 11);
                    float ragB = VNoise(ang * 60f, r * 2f, 7);
                    float radius = 0.56f + 0.2f * ragA + 0.08f * ragB;
                    // The burn itself: a soft pool of charring, denser towards the
                    // middle and feathered over the outer third.
                    float speckle = VNoise(x * 0.08f, y * 0.08f, 3);
                    float fine = VNoise(x * 0.5f, y * 0.5f, 9);
                    float a = Mathf.Clamp01((radius - r) / 0.34f) * (0.65f + 0.35f * speckle) * (0.85f + 0.15f * fine);
                    // A hot core inside a ragged rim, the way fire marks the grass.
                    float core = Mathf.Clamp01(1f - r / 0.6f);
                    // The final factor fades alpha to zero at r = 1, so the square texture's
                    // corners never show.
                    a = Mathf.Max(a, core * core * 0.97f) * Mathf.Clamp01((1f - r) * 3f);
                    // Char towards the middle, scuffed brown at the rim.
                    float burnt = Mathf.Lerp(0.22f, 0.03f, Mathf.Clamp01(core * 1.5f + speckle * 0.3f - 0.15f));
                    float flecks = Mathf.Clamp01(1f - Mathf.Abs(r - 0.6f) / 0.2f) * 0.3f;
                    Color c = new Color(burnt * (1.05f + flecks), burnt * (0.92f + flecks * 0.5f), burnt * 0.78f, a);
                    px[y * n + x] = c;
                }
            }
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        // A bare foot. Alpha-only so the material's colour multiply does the
        // work: white texels take the vertex colour (blood) exactly, treads knock
        // detail out of them, and the vertex alpha fades the print as it dries.
        static Texture2D PrintTex()
        {
            int w = 32, h = 64;
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            t.name = "CO_FootprintTex";
            Color32[] px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w * 2f - 1f;     // side to side
                    float v = (y + 0.5f) / h;               // 0 = heel, 1 = toes
                    // Ball: a fat oval high in the footprint, nudged inward so the
                    // foot is not symmetrical. Heel: a narrower one low down.
                    float ball = 1f - (Mathf.Pow((u + 0.1f * (v - 0.6f)) / 0.8f, 2f) + Mathf.Pow((v - 0.66f) / 0.30f, 2f));
                    float heel = 1f - (Mathf.Pow((u + 0.03f) / 0.62f, 2f) + Mathf.Pow((v - 0.16f) / 0.14f, 2f));
                    float foot = Mathf.Max(ball, heel);
                    // Tread: the sole is not solid, it picks up grass and dries in patches.
                    float tread = Mathf.Repeat(v * 13f + 0.15f * VNoise(x * 0.3f, y * 0.1f, 4), 1f) < 0.28f ? 0.72f : 1f;
                    float coverage = VNoise(x * 0.35f, y * 0.35f, 5);
                    float a = Mathf.Clamp01(foot * 4f) * tread * (0.5f + 0.5f * coverage);
                    px[y * w + x] = new Color(1f, 1f, 1f, a);
                }
            }
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        static Color PrintColor(float alpha)
        {
            Color fresh = Cfg.BloodColor != null ? Cfg.BloodColor.Value : new Color(0.4f, 0.02f, 0.03f);
            Color dark = Cfg.BloodColor2 != null ? Cfg.BloodColor2.Value : new Color(0.16f, 0.01f, 0.03f);
            Color c = Color.Lerp(fresh, dark, 0.45f);
            c.a = Mathf.Clamp01(alpha);
            return c;
        }

        // ---- blood source grid -------------------------------------------------

        void RefreshSpots()
        {
            // Cleared lists go back on the stack and are reused on the next refresh, so rebuilding
            // the grid every second allocates nothing new once it has warmed up.
            foreach (KeyValuePair<long, List<int>> kv in spotGrid)
            {
                kv.Value.Clear();
                spareLists.Push(kv.Value);
            }
            spotGrid.Clear();
            spots.Clear();

            // One pass over every unit, never a scan of the scene. Each corpse
            // that has bled for a couple of seconds counts as a pool, centred
            // where its pool spawned and growing with the pools it has left.
            float now = Time.time;
            List<OverhaulUnit> all = OverhaulUnit.All;
            for (int i = 0; i < all.Count; i++)
            {
                OverhaulUnit u = all[i];
                if (u == null || u.data == null || !u.data.Dead || u.torso == null) continue;
                // Corpses dead for under 2 s have not bled yet, so they do not count as pools.
                if (u.Bloodless || now - u.DeathTime < 2f) continue;
                Vector3 c = u.PoolSpawned ? u.LastPoolCenter : (u.hip != null ? u.hip.position : u.torso.position);
                // Radius grows 20% per pool left behind, capped at four pools, so it is at most
                // 1.8 times the base. A scale 1 unit with four or more pools gets 0.75 * 1.8 =
                // 1.35 m.
                float r = 0.75f * Mathf.Max(0.5f, u.Scale) * (1f + 0.2f * Mathf.Min(4, u.PoolCount));
                Spot s = new Spot();
                s.p = c; s.r = r;
                spots.Add(s);
                int idx = spots.Count - 1;
                // A spot is filed under every 2 m cell its bounding square touches, so InBlood
                // only needs to look up the one cell holding the foot. For example, c.x = 3 and r
                // = 1.2 give cells 0 through 2 on x.
                int x0 = Mathf.FloorToInt((c.x - r) / 2f), x1 = Mathf.FloorToInt((c.x + r) / 2f);
                int z0 = Mathf.FloorToInt((c.z - r) / 2f), z1 = Mathf.FloorToInt((c.z + r) / 2f);
                for (int gx = x0; gx <= x1; gx++)
                    for (int gz = z0; gz <= z1; gz++)
                    {
                        // Packs the 2 m cell coordinates into one key: gx fills the high 32 bits
                        // and gz the low 32, cast through uint so a negative gz does not
                        // sign-extend over gx.
                        long key = ((long)gx << 32) | (uint)gz;
                        List<int> l;
                        if (!spotGrid.TryGetValue(key, out l))
                        {
                            l = spareLists.Count > 0 ? spareLists.Pop() : new List<int>(4);
                            spotGrid[key] = l;
                        }
                        l.Add(idx);
                    }
            }
        }

        bool InBlood(Vector3 p)
        {
            if (spots.Count == 0) return false;
            // Same key as in RefreshSpots, with 2 m cells. A foot at x = -0.5 falls in cell -1
            // because FloorToInt rounds down, not toward zero.
            long key = ((long)Mathf.FloorToInt(p.x / 2f) << 32) | (uint)Mathf.FloorToInt(p.z / 2f);
            List<int> list;
            if (!spotGrid.TryGetValue(key, out list)) return false;
            for (int i = 0; i < list.Count; i++)
            {
                Spot s = spots[list[i]];
                Vector3 d = p - s.p;
                // Only pools within 1.2 m of height count, so a corpse on a floor above or below
                // does not wet the feet.
                if (Mathf.Abs(d.y) < 1.2f && d.x * d.x + d.z * d.z < s.r * s.r) return true;
            }
            return false;
        }

        // ---- feet -------------------------------------------------------------

        void TickFeet()
        {
            Camera cam = Cinematics.ActiveCamera;
            if (cam == null) return;
            Vector3 ref_ = cam.transform.position;
            float now = Time.time;

            List<OverhaulUnit> all = OverhaulUnit.All;
            for (int i = 0; i < all.Count; i++)
            {
                OverhaulUnit u = all[i];
                if (u == null || !u.IsAlive || u.torso == null || u.NoDust) continue;
                // Only units within 45 m of the camera are tracked. A unit that stays out of range
                // for 3 s is dropped below.
                if ((u.torso.position - ref_).sqrMagnitude > 45f * 45f) continue;

                Feet fs;
                feet.TryGetValue(u, out fs);

                bool inL = u.kneeL != null && InBlood(u.kneeL.position);
                bool inR = u.kneeR != null && InBlood(u.kneeR.position);
                if (fs == null)
                {
                    // A unit gets a Feet entry only once a boot touches blood, so dry units cost
                    // two lookups and nothing is stored for them.
                    if (!inL && !inR) continue;
                    fs = new Feet();
                    feet[u] = fs;
                }
                fs.seen = now;
                Foot(u, u.kneeL, inL, ref fs.bloodL, ref fs.lastL, ref fs.downL, true);
                Foot(u, u.kneeR, inR, ref fs.bloodR, ref fs.lastR, ref fs.downR, false);
            }

            // Units who died, left the arena, or went so far from the camera for
            // so long that their feet are no longer being watched.
            drop.Clear();
            foreach (KeyValuePair<OverhaulUnit, Feet> kv in feet)
                if (kv.Key == null || !kv.Key.IsAlive || now - kv.Value.seen > 3f ||
                    (kv.Value.bloodL <= 0f && kv.Value.bloodR <= 0f && now - kv.Value.seen > 0.5f))
                    drop.Add(kv.Key);
            for (int i = 0; i < drop.Count; i++) feet.Remove(drop[i]);
        }

        void Foot(OverhaulUnit u, Rigidbody foot, bool inBlood, ref float blood, ref Vector3 last, ref bool down, bool left)
        {
            if (foot == null) return;
            // Walking back through a pool puts fresh blood on that boot.
            if (inBlood) blood = SoakedSteps;
            if (blood <= 0f) { down = false; return; }
            float scale = Mathf.Max(0.4f, u.Scale);

            Vector3 p = foot.position;
            Vector3 fpos; Vector3 normal;
            bool rest = false;
            Vector3 ground = p;
            Vector3 up = Vector3.up;
            if (BloodFX.GroundBelow(p + Vector3.up * 0.2f, 0.2f + 0.55f * scale, out fpos, out normal))
            {
                // The boot counts as resting when it is within 24 cm of the ground, scaled with
                // the unit. The ray starts 20 cm above the foot so a foot sunk slightly into the
                // ground still finds it.
                rest = (p.y - fpos.y) < 0.24f * scale;
                ground = fpos;
                up = normal;
            }
            // A print lands when this boot reaches the floor, in a new place, with
            // the soles still wet enough to hold it. A boot that stays down prints
            // again only after sliding 40 cm, and every print needs 30 cm from the
            // last one (both scaled with the unit).
            if (rest)
            {
                // 0.16 is 0.4 squared and 0.09 below is 0.3 squared, so both distances compare
                // against squared lengths with no square root.
                if (!down || (ground - last).sqrMagnitude > 0.16f * scale * scale)
                {
                    if ((ground - last).sqrMagnitude > 0.09f * scale * scale)
                    {
                        // Point the print the way the unit faces, or the way the foot moves.
                        Vector3 dir = u.data != null && u.data.characterForwardObject != null
                            ? u.data.characterForwardObject.forward : foot.velocity;
                        // Print strength goes from 0.9 with a full sole to 0.18 as it dries. With
                        // 4 of 9 left, (4/9)^0.8 is about 0.52, giving an alpha of about 0.55.
                        float alpha = Mathf.Lerp(0.18f, 0.9f, Mathf.Pow(blood / SoakedSteps, 0.8f));
                        AddPrint(ground, up, dir, scale, left, alpha);
                        last = ground;
                        // Prints made while still in the pool do not use up the sole, so the
                        // countdown starts at the pool's edge.
                        if (!inBlood) blood -= 1f;
                    }
                }
            }
            // The boot counts as down only while the ground test says it rests on the floor.
            down = rest;
        }

        // ---- placing quads -----------------------------------------------------

        void EnsurePrintMesh()
        {
            if (printMesh != null) return;
            pv = new Vector3[MaxPrints * 4];
            puv = new Vector2[MaxPrints * 4];
            pc = new Color[MaxPrints * 4];
            pBorn = new float[MaxPrints];
            pAlpha = new float[MaxPrints];
            // The index buffer is built once for all MaxPrints quads. Unused or faded quads have
            // zero alpha, so they draw nothing.
            int[] tris = new int[MaxPrints * 6];
            for (int i = 0; i < MaxPrints; i++)
            {
                int v = i * 4, t = i * 6;
                tris[t] = v; tris[t + 1] = v + 1; tris[t + 2] = v + 2;
                tris[t + 3] = v; tris[t + 4] = v + 2; tris[t + 5] = v + 3;
            }
            printMesh = new Mesh();
            printMesh.name = "CO_Footprints";
            printMesh.MarkDynamic();
            printMesh.vertices = pv; printMesh.uv = puv; printMesh.colors = pc; printMesh.triangles = tris;
            // The bounds are huge so the shared mesh is never culled. Prints are spread over the
            // map and the bounds are never recalculated.
            printMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);
            printGo = new GameObject("CO_Footprints");
            printGo.transform.SetParent(transform, false);
            printGo.AddComponent<MeshFilter>().sharedMesh = printMesh;
            MeshRenderer mr = printGo.AddComponent<MeshRenderer>();
            mr.sharedMaterial = printMat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        void AddPrint(Vector3 p, Vector3 normal, Vector3 fwd, float scale, bool left, float alpha)
        {
            EnsurePrintMesh();
            int i = pCursor;
            // Ring buffer: print number MaxPrints + 1 overwrites the oldest slot, 0.
            pCursor = (pCursor + 1) % MaxPrints;
            pCount = Mathf.Min(pCount + 1, MaxPrints);

            // A degenerate normal falls back to world up, and a facing parallel to the normal
            // falls back to world forward, so the quad never has zero size.
            Vector3 n = normal.sqrMagnitude > 0.01f ? normal.normalized : Vector3.up;
            Vector3 fd = Vector3.ProjectOnPlane(fwd, n);
            if (fd.sqrMagnitude < 0.0001f) fd = Vector3.ProjectOnPlane(Vector3.forward, n);
            fd.Normalize();
            // Toes slightly outward: left foot swings one way, right the other.
            fd = Quaternion.AngleAxis((left ? -7f : 7f) + Random.Range(-6f, 6f), n) * fd;
            Vector3 side = Vector3.Cross(n, fd);
            float len = 0.30f * scale, wid = 0.13f * scale;   // a mid-size foot, ~30 cm
            // The print is lifted 2 cm off the ground to avoid z-fighting, and offset 7 cm
            // sideways by foot, scaled with the unit.
            Vector3 c = p + n * 0.02f + side * ((left ? -0.07f : 0.07f) * scale);
            Vector3 F = fd * (len * 0.5f), S = side * (wid * 0.5f);
            int v = i * 4;
            pv[v] = c - F - S;
            pv[v + 1] = c + F - S;
            pv[v + 2] = c + F + S;
            pv[v + 3] = c - F + S;
            // Left and right soles are mirror images of each other.
            float u0 = left ? 1f : 0f, u1 = left ? 0f : 1f;
            puv[v] = new Vector2(u0, 0f);
            puv[v + 1] = new Vector2(u0, 1f);
            puv[v + 2] = new Vector2(u1, 1f);
            puv[v + 3] = new Vector2(u1, 0f);
            pBorn[i] = Time.time;
            pAlpha[i] = alpha;
            Color c32 = PrintColor(alpha);
            pc[v] = pc[v + 1] = pc[v + 2] = pc[v + 3] = c32;
            pDirty = true;
        }

        // ---- placing scorches --------------------------------------------------

        static bool Near(Vector3 p, float range)
        {
            Camera cam = Cinematics.ActiveCamera;
            if (cam == null) return true;
            return (cam.transform.position - p).sqrMagnitude < range * range;
        }

        public static void ScorchAt(Vector3 pos, float radius)
        {
            // The cheap checks come first, so the materials are built only for an explosion that
            // will leave a mark.
            if (inst == null || !Cfg55.On(Cfg55.ScorchMarks) || !OverhaulManager.InBattle || !Near(pos, 160f) || !inst.Ready()) return;
            try
            {
                inst.MakeScorch(pos, radius);
            }
            catch (System.Exception e)
            {
                inst.failed = true;
                Plugin.Log.LogWarning("Scorch marks off: " + e.Message);
            }
        }

        void MakeScorch(Vector3 pos, float radius)
        {
            if (!BloodFX.GroundBelow(pos + Vector3.up * 2f, 6f + radius, out Vector3 hit, out Vector3 normal)) return;
            // Nothing to scorch under water.
            if (WaterZones.Any && WaterZones.Under(hit + Vector3.up * 0.05f, out _)) return;

            // Bigger bangs leave a bigger mark, within fixed limits.
            float size = Mathf.Clamp(radius * 1.25f, 1.4f, 7.5f) * Random.Range(0.85f, 1.15f);
            Scorch s;
            // At the cap the oldest scorch (index 0) is recycled and appended at the end, so the
            // list stays ordered by age.
            if (scorches.Count >= MaxScorches)
            {
                s = scorches[0];
                scorches.RemoveAt(0);
            }
            else
            {
                s = new Scorch();
                s.go = new GameObject("CO_Scorch");
                s.go.transform.SetParent(transform, false);
                s.mesh = new Mesh(); s.mesh.name = "CO_ScorchMesh"; s.mesh.MarkDynamic();
                s.go.AddComponent<MeshFilter>().sharedMesh = s.mesh;
                MeshRenderer mr = s.go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = scorchMat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                s.colors = new Color[Grid * Grid];
            }

            Vector3[] v = new Vector3[Grid * Grid];
            Vector2[] uv = new Vector2[v.Length];
            float rot = Random.Range(0f, 6.2832f);
            Vector3 du = new Vector3(Mathf.Cos(rot), 0f, Mathf.Sin(rot));
            Vector3 dv = new Vector3(-du.z, 0f, du.x);
            float half = size * 0.5f;
            for (int iy = 0; iy < Grid; iy++)
            {
                for (int ix = 0; ix < Grid; ix++)
                {
                    float tx = ix / (float)(Grid - 1), ty = iy / (float)(Grid - 1);
                    Vector3 at = hit + du * ((tx * 2f - 1f) * half) + dv * ((ty * 2f - 1f) * half);
                    // Drape each vertex on its own spot, so the mark follows a slope
                    // or a step instead of floating over it.
                    Vector3 draped = at;
                    // Each vertex is cast from 2.5 m above the centre hit, over 5 m, so steps of
                    // up to about 2.5 m either way are followed. Missing vertices stay level with
                    // the centre.
                    if (BloodFX.GroundBelow(new Vector3(at.x, hit.y + 2.5f, at.z), 5f, out Vector3 fp, out _))
                        draped = fp;
                    else draped.y = hit.y;
                    // A 3.5 cm lift keeps the mark above the ground it is draped on.
                    draped.y += 0.035f;
                    v[iy * Grid + ix] = draped;
                    uv[iy * Grid + ix] = new Vector2(tx, ty);
                }
            }
            int[] tris = new int[(Grid - 1) * (Grid - 1) * 6];
            int t = 0;
            for (int iy = 0; iy < Grid - 1; iy++)
                for (int ix = 0; ix < Grid - 1; ix++)
                {
                    int b = iy * Grid + ix;
                    tris[t++] = b; tris[t++] = b + Grid; tris[t++] = b + 1;
                    tris[t++] = b + 1; tris[t++] = b + Grid; tris[t++] = b + Grid + 1;
                }

            s.alpha = Random.Range(0.8f, 0.95f);
            for (int i = 0; i < s.colors.Length; i++) s.colors[i] = new Color(1, 1, 1, s.alpha);
            s.mesh.Clear();
            s.mesh.vertices = v;
            s.mesh.uv = uv;
            s.mesh.colors = s.colors;
            s.mesh.triangles = tris;
            s.mesh.RecalculateBounds();
            s.born = Time.time;
            s.go.SetActive(true);
            scorches.Add(s);
        }

        void ClearAll()
        {
            for (int i = 0; i < scorches.Count; i++) if (scorches[i].go != null) Destroy(scorches[i].go);
            scorches.Clear();
            ClearPrintsNow();
        }

        public static void ClearPrints() { if (inst != null) inst.ClearPrintsNow(); }
        void ClearPrintsNow()
        {
            if (printMesh != null)
            {
                // Zeroing pAlpha also stops FadePrints from bringing the cleared quads back.
                for (int i = 0; i < MaxPrints; i++) { pAlpha[i] = 0f; int v = i * 4; pc[v] = pc[v + 1] = pc[v + 2] = pc[v + 3] = Color.clear; }
                printMesh.colors = pc;
                pCount = 0; pDirty = false;
            }
            feet.Clear(); spots.Clear();
        }

        // ---- per frame --------------------------------------------------------

        void Update()
        {
            bool battle = OverhaulManager.InBattle;
            // Marks are cleared on the frame the battle ends, before the early return that skips
            // every frame outside a battle.
            if (wasBattle && !battle) ClearAll();
            wasBattle = battle;
            if (!battle || failed) return;
            try
            {
                float now = Time.time;
                if (Cfg55.On(Cfg55.BloodyFootprints) && Cfg.BloodEnabled.Value && Ready())
                {
                    // Unscaled time keeps the refresh rate steady under slow motion, while the
                    // ages use Time.time.
                    if (Time.unscaledTime >= nextSpots)
                    {
                        nextSpots = Time.unscaledTime + 1f;
                        RefreshSpots();
                    }
                    if (Time.unscaledTime >= nextFeet)
                    {
                        nextFeet = Time.unscaledTime + 0.07f;
                        TickFeet();
                    }
                }
                if (Time.unscaledTime >= nextFade)
                {
                    nextFade = Time.unscaledTime + 0.5f;
                    FadePrints(now);
                    FadeScorches(now);
                }
                if (pDirty && printMesh != null)
                {
                    pDirty = false;
                    printMesh.vertices = pv;
                    printMesh.uv = puv;
                    printMesh.colors = pc;
                }
            }
            catch (System.Exception e)
            {
                failed = true;
                Plugin.Log.LogWarning("Ground scars off: " + e.Message);
            }
        }

        void FadePrints(float now)
        {
            if (printMesh == null || pCount == 0) return;
            float life = Cfg55.FootprintLifetime != null ? Cfg55.FootprintLifetime.Value : 150f;
            if (life <= 0f) return;
            for (int i = 0; i < MaxPrints; i++)
            {
                if (pAlpha[i] <= 0f) continue;
                float age = now - pBorn[i];
                // Prints stay at full strength and fade only over the last 20% of their life. With
                // life 150, the fade starts at 120 s and ends at 150 s.
                float fade = Mathf.Clamp01((life - age) / (life * 0.2f));
                float a = pAlpha[i] * fade;
                int v = i * 4;
                // The colours are rewritten only when alpha has moved by more than 0.004, which
                // keeps the mesh upload for idle prints down.
                if (Mathf.Abs(pc[v].a - a) > 0.004f)
                {
                    Color c = PrintColor(a);
                    pc[v] = pc[v + 1] = pc[v + 2] = pc[v + 3] = c;
                    pDirty = true;
                }
                if (fade <= 0f) pAlpha[i] = 0f;
            }
        }

        void FadeScorches(float now)
        {
            float life = Cfg55.ScorchLifetime != null ? Cfg55.ScorchLifetime.Value : 240f;
            if (life <= 0f) return;
            for (int i = scorches.Count - 1; i >= 0; i--)
            {
                Scorch s = scorches[i];
                if (s.go == null) { scorches.RemoveAt(i); continue; }
                float age = now - s.born;
                // Scorches fade over the last 25% of their life. Expired ones are hidden but stay
                // in the list until MakeScorch reuses them.
                float fade = Mathf.Clamp01((life - age) / (life * 0.25f));
                if (fade <= 0f) { s.go.SetActive(false); continue; }
                if (fade < 1f)
                {
                    for (int k = 0; k < s.colors.Length; k++) s.colors[k].a = s.alpha * fade;
                    s.mesh.colors = s.colors;
                }
            }
        }
    }
}
