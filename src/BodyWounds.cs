/*
 * Paints wounds, bruises, cuts, blood runs, splashes, grime and burns onto a unit's ragdoll
 * bodies, with one dynamic decal mesh for each Rigidbody. The static entry points Add, Splash,
 * Grime, Burn and WeaponSplash find or attach a BodyWounds component on the unit or on a named
 * child. Private methods then snap hit points onto that Rigidbody's colliders through Surface and
 * store marks, cuts and runs in the body's local space inside a Part. LateUpdate drives Tick,
 * which grows runs downhill on a timer, refreshes developing parts and rebuilds dirty, visible
 * parts into their meshes. The static live counter, the per-frame build budget and the vertex
 * scratch buffers are shared by every instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    /// <summary>
    /// One component per host object: the unit itself holds wounds and blood splashes, a CO_Grime
    /// child holds grime (grimeMode), and a CO_Burns child holds burns (grimeMode plus burnMode),
    /// so each host has its own caps and material.
    /// </summary>
    public class BodyWounds : MonoBehaviour
    {
        /// <summary>
        /// Indices into the 4x4 decal atlas. CellUV turns an index into a tile at column cell % 4
        /// and row cell / 4, so CellRun (5) is column 1, row 1. Raw indices 8 to 15 passed by
        /// callers address the third and fourth rows.
        /// </summary>
        const int CellHole = 0, CellExit = 1, CellStab = 2, CellBruise = 3,
                  CellGash = 4, CellRun = 5, CellSlash = 6, CellBruise2 = 7;
        /// <summary>
        /// Serves as both the atlas tiles per side and the vertices per side of a mark's wrapped
        /// grid (16 vertices, 9 quads). Wrap and GridQuads divide by 3f, which equals Grid - 1, so
        /// changing Grid means changing those divisors too.
        /// </summary>
        const int Grid = 4;

        /// <summary>
        /// Read only when Mat or GrimeMat is first built. After that the materials are cached, and
        /// later assignments have no effect on them.
        /// </summary>
        public static Shader DecalShader;
        static Material mat;
        /// <summary>
        /// Latches a failed shader lookup so it is not retried on every call. Mat then returns
        /// null, and every entry point that checks Mat returns early.
        /// </summary>
        static bool matFailed;
        /// <summary>
        /// Static count shared by all instances. It goes up for each mark and cut added and down on
        /// splash eviction, ClearOn and OnDestroy. AddSplash, AddWound and AddBruise stop adding
        /// once it reaches MaxLive.
        /// </summary>
        static int live;
        /// <summary>
        /// Base limit that MarkCount is held to. MarkCap may scale it up for large or tough units.
        /// </summary>
        const int MaxPerUnit = 24;
        const int MaxLive = 3500;
        OverhaulUnit owner;
        /// <summary>
        /// Grow runs at most every 0.06 s. lastGrow stores the time of the previous run so Grow
        /// receives the elapsed dt.
        /// </summary>
        float nextGrow;
        float lastGrow;
        /// <summary>
        /// Static, and reset whenever Time.frameCount changes, so the 40-builds-per-frame budget in
        /// Tick is shared across all components.
        /// </summary>
        static int buildsThisFrame, buildFrame;
        /// <summary>
        /// One-shot latch shared by all instances. After the first logged warning, later exceptions
        /// caught through it are swallowed silently. Add's catch logs without it.
        /// </summary>
        static bool warned;
        /// <summary>
        /// Next time ShadeParts may sample lighting. It is jittered so many units do not all sample
        /// in the same frame.
        /// </summary>
        float nextShade;
        MaterialPropertyBlock shadeMpb;
        /// <summary>
        /// Grime hosts use GrimeMat for new parts, tint splashes with grimeTint, cap splashes with
        /// GrimeCap and never spawn runs from splashes.
        /// </summary>
        internal bool grimeMode;
        /// <summary>
        /// Burn hosts cap splashes at 40 scaled by size, and lift their grids 1.3 times higher off
        /// the surface.
        /// </summary>
        internal bool burnMode;

        /// <summary>
        /// One Part per Rigidbody, created lazily by PartFor and found by linear search.
        /// </summary>
        readonly List<Part> parts = new List<Part>();
        /// <summary>
        /// Recorded wound sites that LateRuns revisits once the unit is dead, to start one extra
        /// run each.
        /// </summary>
        readonly List<Wound> wounds = new List<Wound>();
        /// <summary>
        /// -1 means not resolved yet. PartFor copies the skin's layer on first use.
        /// </summary>
        int layer = -1;
        /// <summary>
        /// Overwritten by Grime and Burn just before AddSplash, which reads it to colour grime
        /// splashes.
        /// </summary>
        Color grimeTint = new Color(0.4f, 0.32f, 0.22f, 1f);

        /// <summary>
        /// Static scratch buffers reused by every Build call. Build clears them and fills them for
        /// one Part at a time before copying them into that Part's mesh.
        /// </summary>
        static readonly List<Vector3> vb = new List<Vector3>(256);
        static readonly List<Vector2> ub = new List<Vector2>(256);
        static readonly List<Color32> cb = new List<Color32>(256);
        static readonly List<int> tb = new List<int>(512);

        /// <summary>
        /// Lazily creates the wound material from DecalShader or Sprites/Default. Render queue 3001
        /// places it after the grime material's 3000. It sets _TintColor when the shader has that
        /// property, otherwise _Color, so the atlas colours pass through.
        /// </summary>
        static Material Mat
        {
            get
            {
                if (mat == null && !matFailed)
                {
                    Shader sh = DecalShader ?? Shader.Find("Sprites/Default");
                    if (sh == null) { matFailed = true; return null; }
                    mat = new Material(sh) { name = "BodyWounds", mainTexture = Tex.WoundAtlas(23), renderQueue = 3001 };
                    if (mat.HasProperty("_TintColor"))
                        mat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                    else if (mat.HasProperty("_Color")) mat.color = Color.white;
                }
                return mat;
            }
        }
        /// <summary>
        /// With GiantWounds on, scales the 24-mark cap by max(Scale, sqrt(Toughness)) clamped to
        /// 1..2.5. Example: Scale 1.2 and Toughness 4 give a factor of 2, so the cap is 48.
        /// Toughness 100 gives 10, clamped to 2.5, so the cap is 60.
        /// </summary>
        int MarkCap => (owner != null && Cfg5.On && Cfg5.GiantWounds.Value)
            ? Mathf.RoundToInt(MaxPerUnit * Mathf.Clamp(Mathf.Max(owner.Scale, Mathf.Sqrt(owner.Toughness)), 1f, 2.5f))
            : MaxPerUnit;
        static Material grimeMat;
        static bool grimeMatFailed;
        /// <summary>
        /// Example: GrimeAmount 2 and Scale 1.5 give 18 * 2 * 1.5 = 54 grime splashes. A null
        /// GrimeAmount counts as 1, and a Scale below 1 counts as 1.
        /// </summary>
        int GrimeCap => Mathf.RoundToInt(18f * Mathf.Clamp(Cfg5.GrimeAmount != null ? Cfg5.GrimeAmount.Value : 1f, 0.25f, 3f) * Mathf.Clamp(owner != null ? owner.Scale : 1f, 1f, 2f));
        /// <summary>
        /// Mirrors Mat with the grime atlas at queue 3000, so grime sits one queue step ahead of
        /// wound decals.
        /// </summary>
        static Material GrimeMat
        {
            get
            {
                if (grimeMat == null && !grimeMatFailed)
                {
                    Shader sh = DecalShader ?? Shader.Find("Sprites/Default");
                    if (sh == null) { grimeMatFailed = true; return null; }
                    grimeMat = new Material(sh) { name = "CO_Grime", mainTexture = Tex.GrimeAtlas(31), renderQueue = 3000 };
                    if (grimeMat.HasProperty("_TintColor")) grimeMat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                    else if (grimeMat.HasProperty("_Color")) grimeMat.color = Color.white;
                }
                return grimeMat;
            }
        }

        /// <summary>
        /// Grime splashes go to the CO_Grime host. The cell is 8 half the time, and otherwise 10 or
        /// 11 at a quarter each. The tint's alpha becomes the splash alpha, and grimeTint is set
        /// first because AddSplash reads it for the colour.
        /// </summary>
        public static void Grime(OverhaulUnit u, Rigidbody rig, Vector3 point, Vector3 from, float size, Color tint)
        {
            if (u == null || rig == null || GrimeMat == null || !Cfg5.On || !Cfg5.Grime.Value) return;
            if (Cfg5.GrimeAmount.Value <= 0f) return;
            BodyWounds w = GrimeHost(u);
            if (w == null) return;
            try { w.grimeTint = tint; w.AddSplash(rig, point, from, size, tint.a, UnityEngine.Random.value < 0.5f ? 8 : (UnityEngine.Random.value < 0.5f ? 10 : 11)); }
            catch (Exception e) { if (!warned) { warned = true; Plugin.Log.LogWarning("Grime: " + e.Message); } }
        }

        /// <summary>
        /// Burns get their own CO_Burns host, so their cap is separate. ForHosts visits only the
        /// unit and CO_Grime, so Sink and ClearNear leave burns untouched. The cell is clamped into
        /// 12..15, and the white tint means only the random shade darkens the burn.
        /// </summary>
        public static void Burn(OverhaulUnit u, Rigidbody rig, Vector3 point, Vector3 from, float size, int cell)
        {
            if (u == null || rig == null || GrimeMat == null || !Cfg5.On) return;
            // Find-or-create of the burn child. Both flags are set only when the component is
            // first added.
            Transform t = u.transform.Find("CO_Burns");
            if (t == null)
            {
                GameObject go = new GameObject("CO_Burns");
                go.transform.SetParent(u.transform, false);
                t = go.transform;
            }
            BodyWounds w = t.GetComponent<BodyWounds>();
            if (w == null)
            {
                w = t.gameObject.AddComponent<BodyWounds>();
                w.grimeMode = true;
                w.burnMode = true;
            }
            w.owner = u;
            try { w.grimeTint = Color.white; w.AddSplash(rig, point, from, size, 1f, Mathf.Clamp(cell, 12, 15)); }
            catch (Exception e) { if (!warned) { warned = true; Plugin.Log.LogWarning("Burns: " + e.Message); } }
        }

        /// <summary>
        /// Blood on a held weapon is stored on the holder's component, under a Part keyed by the
        /// weapon's Rigidbody, so it shares the holder's splash cap. The collider filter matches
        /// PartFor's, so the weapon has geometry for Surface to project onto. The cell is 10 at 60
        /// percent, otherwise 8.
        /// </summary>
        public static void WeaponSplash(OverhaulUnit holder, Rigidbody weaponRig, Vector3 point, Vector3 from, float size, float alpha)
        {
            if (holder == null || weaponRig == null || Mat == null || !Cfg.BloodEnabled.Value) return;
            bool solid = false;
            foreach (Collider c in weaponRig.GetComponentsInChildren<Collider>(false))
                if (c != null && !c.isTrigger && c.attachedRigidbody == weaponRig
                    && (c is BoxCollider || c is SphereCollider || c is CapsuleCollider || (c is MeshCollider && ((MeshCollider)c).convex)))
                { solid = true; break; }
            if (!solid) return;
            BodyWounds w = holder.GetComponent<BodyWounds>();
            if (w == null) w = holder.gameObject.AddComponent<BodyWounds>();
            w.owner = holder;
            try { w.AddSplash(weaponRig, point, from, size, alpha, UnityEngine.Random.value < 0.6f ? 10 : 8); }
            catch (Exception e) { if (!warned) { warned = true; Plugin.Log.LogWarning("Weapon blood: " + e.Message); } }
        }

        /// <summary>
        /// Returns the grime host, creating the CO_Grime child and its component when missing. The
        /// owner is reassigned on every call.
        /// </summary>
        static BodyWounds GrimeHost(OverhaulUnit u)
        {
            Transform t = u.transform.Find("CO_Grime");
            if (t == null)
            {
                GameObject go = new GameObject("CO_Grime");
                go.transform.SetParent(u.transform, false);
                t = go.transform;
            }
            BodyWounds w = t.GetComponent<BodyWounds>();
            if (w == null) { w = t.gameObject.AddComponent<BodyWounds>(); w.grimeMode = true; }
            w.owner = u;
            return w;
        }

        /// <summary>
        /// Counts cuts with the non-splash marks; runs are not counted. AddWound and AddBruise
        /// compare this against MarkCap.
        /// </summary>
        int MarkCount // splashes are not counted
        {
            get
            {
                int n = 0;
                for (int p = 0; p < parts.Count; p++)
                {
                    n += parts[p].marks.Count + parts[p].cuts.Count;
                    for (int m = 0; m < parts[p].marks.Count; m++) if (parts[p].marks[m].splash) n--;
                }
                return n;
            }
        }

        /// <summary>
        /// Main entry for hits. It is skipped when wounds or blood are switched off, or when the
        /// unit is Bloodless. Any exception from AddWound is logged every time.
        /// </summary>
        public static void Add(OverhaulUnit u, Rigidbody rig, Vector3 point,
            Vector3 hitDir, float severity, HitKind kind, bool sharp, bool stab = false, WoundStyle style = WoundStyle.Auto)
        {
            if (!Cfg.BodyWounds.Value || !Cfg.BloodEnabled.Value) return;
            if (u == null || rig == null || u.Bloodless || Mat == null) return;
            BodyWounds w = u.GetComponent<BodyWounds>();
            if (w == null) w = u.gameObject.AddComponent<BodyWounds>();
            w.owner = u;
            try { w.AddWound(rig, point, hitDir, severity, kind, sharp, stab, style); }
            catch (Exception e) { Plugin.Log.LogWarning("Body wound: " + e.Message); }
        }

        public static void Splash(OverhaulUnit u, Rigidbody rig, Vector3 point, Vector3 from, float size, float alpha, int cell)
        {
            if (!Cfg.BloodEnabled.Value) return;
            // && binds tighter than ||, so a null UnitSplatter counts as enabled and only an
            // explicit false stops the splash.
            if (u == null || rig == null || u.Bloodless || Mat == null || Cfg.UnitSplatter != null && !Cfg.UnitSplatter.Value) return;
            BodyWounds w = u.GetComponent<BodyWounds>();
            if (w == null) w = u.gameObject.AddComponent<BodyWounds>();
            w.owner = u;
            try { w.AddSplash(rig, point, from, size, alpha, cell); }
            catch (Exception e) { if (!warned) { warned = true; Plugin.Log.LogWarning("Body splash: " + e.Message); } }
        }

        /// <summary>
        /// Returns how many splash marks exist across all parts and where the earliest-born one
        /// sits. On equal born times the first one found wins, and when there are no splashes the
        /// outputs stay null and -1.
        /// </summary>
        int SplashCount(out Part oldestPart, out int oldestIndex)
        {
            int n = 0;
            oldestPart = null;
            oldestIndex = -1;
            float oldest = float.MaxValue;
            for (int p = 0; p < parts.Count; p++)
            {
                Part part = parts[p];
                for (int m = 0; m < part.marks.Count; m++)
                {
                    Mark mk = part.marks[m];
                    if (!mk.splash) continue;
                    n++;
                    if (mk.born < oldest)
                    {
                        oldest = mk.born;
                        oldestPart = part;
                        oldestIndex = m;
                    }
                }
            }
            return n;
        }

        void AddSplash(Rigidbody rig, Vector3 point, Vector3 from, float size, float alpha, int cell)
        {
            // Checks only the global limit here. The per-host cap below evicts the oldest splash
            // instead of refusing the new one.
            if (live >= MaxLive) return;
            Part part = PartFor(rig);
            if (part == null || part.hidden) return;
            // Burn cap: 40 * clamp(Scale, 1, 2). Grime: GrimeCap. Otherwise max(4, round(28 *
            // clamp(UnitSplatterAmount, 0.25, 3))), so an amount of 0.1 is clamped to 0.25 and
            // gives 7.
            int cap = burnMode
                ? Mathf.RoundToInt(40f * Mathf.Clamp(owner != null ? owner.Scale : 1f, 1f, 2f))
                : grimeMode
                    ? GrimeCap
                    : Mathf.Max(4, Mathf.RoundToInt(28f * (Cfg.UnitSplatterAmount != null ? Mathf.Clamp(Cfg.UnitSplatterAmount.Value, 0.25f, 3f) : 1f)));
            Part oldPart;
            int oldIndex;
            // Removes a single oldest splash per call, then the new one is added. A count already
            // above a lowered cap therefore stays at that level rather than shrinking.
            if (SplashCount(out oldPart, out oldIndex) >= cap && oldPart != null)
            {
                oldPart.marks.RemoveAt(oldIndex);
                oldPart.dirty = true;
                live--;
            }
            float s = owner != null ? owner.Scale : 1f;
            Vector3 dir = point - from;
            // A zero-length direction falls back to pointing from the hit toward the body's centre
            // of mass.
            if (dir.sqrMagnitude < 1e-6f) dir = rig.worldCenterOfMass - point;
            dir.Normalize();
            Vector3 n;
            // Probes 0.15 * scale back toward the source, so ClosestPoint lands on the side of the
            // body that faces the source.
            Vector3 p = Surface(part, point - dir * 0.15f * s, out n);
            Vector3 along = Vector3.ProjectOnPlane(dir, n);
            float facing = Mathf.Abs(Vector3.Dot(dir, n));
            // Auto cell choice. A size under 0.05 * scale gives 10. A glancing hit (|dot| < 0.55
            // with tangent sqrMagnitude > 0.05) gives 9. Otherwise 8. Example: 60 degrees off the
            // normal gives facing 0.5 and tangent squared 0.75, so cell 9.
            if (cell < 0)
                cell = size < 0.05f * s ? 10 : (facing < 0.55f && along.sqrMagnitude > 0.05f ? 9 : 8);
            // Cell 9 is stretched to 1.7 times along the travel direction and squashed to 0.75
            // across it.
            float w = size * (cell == 9 ? 1.7f : 1f);
            float h = size * (cell == 9 ? 0.75f : 1f);
            int before = part.marks.Count;
            // Cells 9 and 11 keep their travel orientation, with no random spin. A near-zero
            // tangent is replaced by a random one in the surface plane.
            AddMark(part, p, n, along.sqrMagnitude > 0.0001f ? along : Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, n),
                w, h, cell, Mathf.Clamp01(alpha), cell != 9 && cell != 11);
            // Takes the mark just appended and turns it into a splash. Its born time drives
            // eviction order and drying in Build.
            if (part.marks.Count > before)
            {
                Mark mk = part.marks[part.marks.Count - 1];
                mk.splash = true;
                mk.born = Time.time;
                float shade = UnityEngine.Random.Range(0.85f, 1f);
                mk.color = grimeMode
                    ? new Color(grimeTint.r * shade, grimeTint.g * shade, grimeTint.b * shade, Mathf.Clamp01(alpha))
                    : new Color(shade, shade, shade, Mathf.Clamp01(alpha));
            }
            // Only blood splashes with cell 8 or 9 and size over 0.06 * scale may drip, with
            // chance alpha * 0.8 (80 percent at full alpha).
            if (!grimeMode && (cell == 8 || cell == 9)
                && size > 0.06f * s && UnityEngine.Random.value < Mathf.Clamp01(alpha) * 0.8f)
            {
                int first = part.runs.Count;
                // Severity rises from 0.15 to 0.5 with size / (0.16 * scale). Size 0.08 at scale 1
                // gives 0.325. Two runs are placed ±0.3 * size apart along cross(n, up), and that
                // spread is zero where the normal is vertical.
                AddRuns(part, p, n, Mathf.Lerp(0.15f, 0.5f, Mathf.Clamp01(size / (0.16f * s))), size * 0.22f,
                    size > 0.11f * s && UnityEngine.Random.value < 0.5f ? 2 : 1,
                    Vector3.Cross(n, Vector3.up).normalized * size * 0.3f);
                // Splash runs are shorter (0.6 times), fade within a tau of 2.5 to 5 s, and move
                // 15 percent slower than wound runs.
                for (int r = first; r < part.runs.Count; r++)
                {
                    Run run = part.runs[r];
                    run.maxLen *= 0.6f;
                    run.tau = UnityEngine.Random.Range(2.5f, 5f);
                    run.rate *= 0.85f;
                }
                part.developing = true;
            }
            part.dirty = true;
        }

        /// <summary>
        /// Hidden parts are skipped by AddSplash, AddWound, Grow and Build, and their decal objects
        /// are deactivated. Only the unit's own component is searched, and nothing here un-hides a
        /// part.
        /// </summary>
        public static void Hide(OverhaulUnit u, Rigidbody rig)
        {
            BodyWounds w = u != null ? u.GetComponent<BodyWounds>() : null;
            if (w == null) return;
            for (int p = 0; p < w.parts.Count; p++)
            {
                Part part = w.parts[p];
                if (part.rig != rig) continue;
                part.hidden = true;
                if (part.go != null) part.go.SetActive(false);
            }
        }

        /// <summary>
        /// Pushes stored decal points inward around a centre, so existing marks follow a dent. It
        /// applies to the unit's component and to the grime host.
        /// </summary>
        public static void Sink(OverhaulUnit u, Rigidbody rig, Vector3 center, Vector3 dir, float radius, float depth)
        {
            if (u == null || rig == null || radius <= 0f || depth <= 0f) return;
            ForHosts(u, w => w.SinkOn(rig, center, dir, radius, depth));
        }

        public static void ClearNear(OverhaulUnit u, Rigidbody rig, Vector3 center, float radius)
        {
            if (u == null || rig == null || radius <= 0f) return;
            ForHosts(u, w => w.ClearOn(rig, center, radius));
        }

        /// <summary>
        /// Visits the component on the unit and the one on the CO_Grime child, whichever exist. The
        /// CO_Burns child is not visited.
        /// </summary>
        static void ForHosts(OverhaulUnit u, Action<BodyWounds> f)
        {
            BodyWounds w = u.GetComponent<BodyWounds>();
            if (w != null) f(w);
            Transform t = u.transform.Find("CO_Grime");
            BodyWounds g = t != null ? t.GetComponent<BodyWounds>() : null;
            if (g != null) f(g);
        }

        /// <summary>
        /// Quadratic falloff, (1 - d²/r²)² * 0.9 * depth, and zero at or beyond the radius.
        /// Example: a point at half the radius gives k = 0.75, so it moves 0.506 * depth.
        /// </summary>
        static Vector3 SinkOffset(Vector3 p, Vector3 c, Vector3 d, float r2, float depth)
        {
            float dist2 = (p - c).sqrMagnitude;
            if (dist2 >= r2) return Vector3.zero;
            float k = 1f - dist2 / r2;
            return d * (depth * k * k * 0.9f);
        }

        /// <summary>
        /// All decal points are stored in the body's local space, so the centre, direction, radius
        /// and depth are converted into that space first. The radius is measured through the local
        /// x axis, and the depth is scaled by the same ratio. With a lossy scale of 2, both come
        /// out halved.
        /// </summary>
        void SinkOn(Rigidbody rig, Vector3 center, Vector3 dir, float radius, float depth)
        {
            for (int pi = 0; pi < parts.Count; pi++)
            {
                Part part = parts[pi];
                if (part.rig != rig || part.tr == null) continue;
                Vector3 c = part.tr.InverseTransformPoint(center);
                Vector3 d = part.tr.InverseTransformVector(dir.normalized);
                float r = part.tr.InverseTransformVector(Vector3.right * radius).magnitude;
                float r2 = r * r;
                float len = d.magnitude;
                if (len < 1e-6f) continue;
                float localDepth = depth * r / Mathf.Max(0.0001f, radius);
                d /= len;
                bool moved = false;
                for (int m = 0; m < part.marks.Count; m++)
                {
                    Mark mk = part.marks[m];
                    // Marks without a grid are skipped. Every mark built by AddMark or AddBruise
                    // has one.
                    if (mk.grid == null) continue;
                    for (int g = 0; g < mk.grid.Length; g++)
                    {
                        Vector3 off = SinkOffset(mk.grid[g], c, d, r2, localDepth);
                        if (off != Vector3.zero) { mk.grid[g] += off; moved = true; }
                    }
                    // The centre moves too, so ClearOn and bruise merging later use the dented
                    // position.
                    mk.center += SinkOffset(mk.center, c, d, r2, localDepth);
                }
                for (int k = 0; k < part.cuts.Count; k++)
                {
                    List<Vector3> pts = part.cuts[k].p;
                    for (int q = 0; q < pts.Count; q++)
                    {
                        Vector3 off = SinkOffset(pts[q], c, d, r2, localDepth);
                        if (off != Vector3.zero) { pts[q] += off; moved = true; }
                    }
                }
                for (int k = 0; k < part.runs.Count; k++)
                {
                    List<Vector3> pts = part.runs[k].p;
                    for (int q = 0; q < pts.Count; q++)
                    {
                        Vector3 off = SinkOffset(pts[q], c, d, r2, localDepth);
                        if (off != Vector3.zero) { pts[q] += off; moved = true; }
                    }
                }
                // Moving the wound anchors as well means LateRuns starts its runs at the dented
                // spot.
                for (int k = 0; k < wounds.Count; k++)
                    if (wounds[k].part == part)
                        wounds[k].local += SinkOffset(wounds[k].local, c, d, r2, localDepth);
                // Only parts whose vertices actually moved are rebuilt.
                if (moved) part.dirty = true;
            }
        }

        /// <summary>
        /// Removes marks whose centre lies inside the radius and runs whose first point lies inside
        /// it; cuts stay. live is reduced only by the marks removed, and every matching part is
        /// flagged dirty.
        /// </summary>
        void ClearOn(Rigidbody rig, Vector3 center, float radius)
        {
            for (int pi = 0; pi < parts.Count; pi++)
            {
                Part part = parts[pi];
                if (part.rig != rig || part.tr == null) continue;
                Vector3 c = part.tr.InverseTransformPoint(center);
                float r = part.tr.InverseTransformVector(Vector3.right * radius).magnitude;
                float r2 = r * r;
                int before = part.marks.Count;
                for (int m = part.marks.Count - 1; m >= 0; m--)
                    if ((part.marks[m].center - c).sqrMagnitude < r2) part.marks.RemoveAt(m);
                int removed = before - part.marks.Count;
                for (int k = part.runs.Count - 1; k >= 0; k--)
                    if (part.runs[k].p.Count > 0 && (part.runs[k].p[0] - c).sqrMagnitude < r2) part.runs.RemoveAt(k);
                if (removed > 0) live = Mathf.Max(0, live - removed);
                part.dirty = true;
            }
        }

        /// <summary>
        /// Maps a hit kind to a default style when the caller passes Auto. Kinds not listed use the
        /// stab, sharp and blunt flags.
        /// </summary>
        static WoundStyle Pick(HitKind kind, bool sharp, bool stab)
        {
            switch (kind)
            {
                case HitKind.Bullet: return WoundStyle.Puncture;
                case HitKind.Pierce: return stab ? WoundStyle.Stab : WoundStyle.Puncture;
                case HitKind.Explosion: return WoundStyle.Exit;
                case HitKind.Heavy: return WoundStyle.Bruise;
                default:
                    if (stab) return WoundStyle.Stab;
                    return sharp ? WoundStyle.Slash : WoundStyle.Bruise;
            }
        }

        void AddWound(Rigidbody rig, Vector3 point, Vector3 hitDir, float severity, HitKind kind, bool sharp, bool stab, WoundStyle style)
        {
            // Caps are checked once here, so a single hit may add several marks past MarkCap. Only
            // AddBruise, the bullet exit and the default burst check again.
            if (live >= MaxLive || MarkCount >= MarkCap) return;
            Part part = PartFor(rig);
            if (part == null || part.hidden) return;
            float s = owner != null ? owner.Scale : 1f;
            severity = Mathf.Clamp01(severity);
            if (hitDir.sqrMagnitude < 0.0001f) hitDir = rig.worldCenterOfMass - point;
            hitDir.Normalize();
            // Points from the centre of mass toward the hit. The probe starts 0.12 * scale outside
            // the hit so it lands on the near surface.
            Vector3 outward = point - rig.worldCenterOfMass;
            if (outward.sqrMagnitude < 0.0001f) outward = -hitDir;
            Vector3 n;
            Vector3 p = Surface(part, point + outward.normalized * 0.12f * s, out n);
            if (style == WoundStyle.Auto) style = Pick(kind, sharp, stab);
            // Decides whether a Wound record is kept for late bleeding. Plain bruises and grazes
            // skip it; a bruise that also gets an open mark is tracked.
            bool track = true;
            switch (style)
            {
                case WoundStyle.Bruise:
                {
                    // Strength is 0.35 + 1.3 * severity, capped at 1, so severity 0.3 gives 0.74.
                    // Heavy hits spread the bruise 1.5 times wider.
                    AddBruise(part, p, n, Mathf.Clamp(0.35f + severity * 1.3f, 0.35f, 1f), (kind == HitKind.Heavy ? 1.5f : 1f) * s);
                    track = false;
                    // Heavy kinds open the skin from severity 0.35; other kinds need more than
                    // 0.55.
                    if (severity > 0.55f || (kind == HitKind.HeavyMelee || kind == HitKind.Heavy) && severity > 0.35f)
                    {
                        float size = UnityEngine.Random.Range(0.06f, 0.09f) * s * (0.8f + severity * 0.6f);
                        AddMark(part, p, n, hitDir, size, size * UnityEngine.Random.Range(0.75f, 1.1f), CellExit, 0.9f, true);
                        AddRuns(part, p, n, severity * 0.8f, size * 0.45f, 1);
                        track = true;
                    }
                    break;
                }
                case WoundStyle.Split:
                {
                    float size = UnityEngine.Random.Range(0.07f, 0.1f) * s * (0.8f + severity * 0.6f);
                    AddMark(part, p, n, hitDir, size, size * UnityEngine.Random.Range(0.8f, 1.1f), CellExit, 0.95f, true);
                    AddRuns(part, p, n, severity, size * 0.45f, 2);
                    AddBruise(part, p, n, 0.8f, s * 1.3f);
                    break;
                }
                case WoundStyle.Puncture:
                {
                    // Example: a bullet at severity 0.6 and scale 1 gives 0.05 * 1.15 = 0.0575.
                    float size = (kind == HitKind.Bullet ? 0.05f : 0.06f) * s * (0.85f + severity * 0.5f);
                    AddMark(part, p, n, hitDir, size, size, CellHole, 0.95f, true);
                    AddRuns(part, p, n, severity, size * 0.55f, 1);
                    // A possible exit wound, tried 60 percent of the time and only while under
                    // MarkCap. It probes beyond the far side, at part.radius + 0.2 * scale from
                    // the centre along the shot.
                    if (kind == HitKind.Bullet && UnityEngine.Random.value < 0.6f && MarkCount < MarkCap)
                    {
                        Vector3 exitN;
                        Vector3 exitP = Surface(part, rig.worldCenterOfMass + hitDir * (part.radius + 0.2f * s), out exitN);
                        // Keeps the exit only if the found surface faces along the shot (dot >
                        // 0.2), that is, on the far side of the body.
                        if (Vector3.Dot(exitN, hitDir) > 0.2f)
                        {
                            float exitSize = size * UnityEngine.Random.Range(1.6f, 2.3f);
                            AddMark(part, exitP, exitN, hitDir, exitSize, exitSize, CellExit, 1f, true);
                            AddRuns(part, exitP, exitN, Mathf.Min(1f, severity + 0.2f), exitSize * 0.5f, 1);
                        }
                    }
                    break;
                }
                case WoundStyle.Stab:
                {
                    // The slot is aimed up the surface and turned up to ±40 degrees, and
                    // randomSpin is off so that orientation holds.
                    float size = Mathf.Lerp(0.05f, 0.08f, severity) * s;
                    Vector3 along = Quaternion.AngleAxis(UnityEngine.Random.Range(-40f, 40f), n) * Vector3.ProjectOnPlane(Vector3.up, n);
                    AddMark(part, p, n, along, size, size * 0.5f, CellStab, 1f, false);
                    // The raised severity also becomes the stored Wound severity, which lengthens
                    // its later bleeding.
                    severity = Mathf.Min(1f, severity + 0.25f);
                    AddRuns(part, p, n, severity, size * 0.6f, UnityEngine.Random.value < 0.5f ? 2 : 1);
                    break;
                }
                // A graze is a thin cut, 0.022 to 0.034 wide, whose colour fades over 30 s in
                // Build. The developing flag makes Tick rebuild it every 0.6 s while it ages.
                case WoundStyle.Graze:
                {
                    Vector3 along = Vector3.ProjectOnPlane(hitDir, n);
                    if (along.sqrMagnitude < 0.0001f) along = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, n);
                    float len = Mathf.Lerp(0.14f, 0.32f, severity) * s * UnityEngine.Random.Range(0.8f, 1.2f);
                    Cut cut = AddCut(part, p, n, along.normalized, len, Mathf.Lerp(0.022f, 0.034f, severity) * s);
                    if (cut != null)
                    {
                        cut.graze = true;
                        cut.born = Time.time;
                        part.developing = true;
                        part.nextDevelop = Time.time + 0.6f;
                        if (cut.p.Count > 2 && UnityEngine.Random.value < 0.7f)
                        {
                            // The int Range excludes its upper bound, so k is an interior point,
                            // 1..Count-2, never an end.
                            int k = UnityEngine.Random.Range(1, cut.p.Count - 1);
                            AddRuns(part, part.tr.TransformPoint(cut.p[k]), part.tr.TransformDirection(cut.n[k]).normalized,
                                severity * 0.5f, cut.width * 0.45f, 1);
                        }
                    }
                    track = false;
                    break;
                }
                case WoundStyle.Slash:
                {
                    Vector3 along = Vector3.ProjectOnPlane(hitDir, n);
                    if (along.sqrMagnitude < 0.0001f) along = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, n);
                    float len = Mathf.Lerp(0.12f, 0.3f, severity) * s * UnityEngine.Random.Range(0.85f, 1.15f);
                    Cut cut = AddCut(part, p, n, along.normalized, len, Mathf.Lerp(0.07f, 0.11f, severity) * s);
                    // AddCut returns null once a part has 6 cuts or the walk gives fewer than 3
                    // points. In that case a fixed-size gash mark with two runs is used instead.
                    if (cut != null && cut.p.Count > 2)
                    {
                        int count = severity > 0.5f ? 3 : 2;
                        for (int i = 0; i < count; i++)
                        {
                            int k = UnityEngine.Random.Range(1, cut.p.Count - 1);
                            AddRuns(part, part.tr.TransformPoint(cut.p[k]), part.tr.TransformDirection(cut.n[k]).normalized,
                                severity, cut.width * 0.3f, 1);
                        }
                    }
                    else
                    {
                        AddMark(part, p, n, along, 0.15f * s, 0.06f * s, CellGash, 1f, false);
                        AddRuns(part, p, n, severity, 0.03f * s, 2);
                    }
                    break;
                }
                // Styles without their own case (Exit, for example) scatter 2 or 3 open marks
                // within 0.12 * scale of the hit, then add a bruise. The first mark always drips;
                // the later ones drip half the time.
                default:
                {
                    int count = UnityEngine.Random.Range(2, 4);
                    for (int i = 0; i < count; i++)
                    {
                        if (MarkCount >= MarkCap) break;
                        Vector3 rn;
                        Vector3 rp = Surface(part, point + outward.normalized * 0.12f * s + UnityEngine.Random.insideUnitSphere * 0.12f * s, out rn);
                        float size = UnityEngine.Random.Range(0.05f, 0.1f) * s;
                        AddMark(part, rp, rn, hitDir, size, size, UnityEngine.Random.value < 0.6f ? CellExit : CellHole, 0.95f, true);
                        if (i == 0 || UnityEngine.Random.value < 0.5f)
                            AddRuns(part, rp, rn, severity, size * 0.45f, 1);
                    }
                    AddBruise(part, p, n, 0.7f, s * 1.4f);
                    break;
                }
            }
            // Stored in the body's local space, so the anchor moves with the bone.
            if (track)
                wounds.Add(new Wound
                {
                    part = part,
                    local = part.tr.InverseTransformPoint(p),
                    localOut = part.tr.InverseTransformDirection(n),
                    severity = severity,
                    born = Time.time
                });
            part.dirty = true;
        }

        /// <summary>
        /// Builds a 4x4 vertex grid of size w by h centred on p, with x/3 - 0.5 giving offsets from
        /// -0.5 to 0.5. Each vertex is projected onto the colliders from 0.1 * scale above. The
        /// flat plane point is kept when the snap moved more than 0.6 * span (0.36 = 0.6²) or the
        /// surface turned away (dot &lt; 0.2).
        /// </summary>
        Vector3[] Wrap(Part part, Vector3 p, Vector3 n, Vector3 t, float w, float h, float lift)
        {
            Vector3 b = Vector3.Cross(n, t);
            float s = owner != null ? owner.Scale : 1f;
            Vector3[] grid = new Vector3[Grid * Grid];
            float span = Mathf.Max(w, h);
            for (int x = 0; x < Grid; x++)
            {
                for (int y = 0; y < Grid; y++)
                {
                    Vector3 flat = p + t * ((x / 3f - 0.5f) * w) + b * ((y / 3f - 0.5f) * h);
                    Vector3 sn;
                    Vector3 sp = Surface(part, flat + n * 0.1f * s, out sn);
                    Vector3 q = (sp - flat).sqrMagnitude > span * span * 0.36f || Vector3.Dot(sn, n) < 0.2f
                        ? flat + n * lift
                        : sp + sn * lift;
                    // Stored row by row at y * Grid + x, in the body's local space.
                    grid[y * Grid + x] = part.tr.InverseTransformPoint(q);
                }
            }
            return grid;
        }

        /// <summary>
        /// Adds a mark without checking any cap; callers are responsible for limits. Gash and stab
        /// marks never get the random spin, so they keep the direction they were given.
        /// </summary>
        void AddMark(Part part, Vector3 p, Vector3 n, Vector3 along, float w, float h, int cell, float alpha, bool randomSpin = true)
        {
            Vector3 t = Vector3.ProjectOnPlane(along, n);
            if (t.sqrMagnitude < 0.0001f) t = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, n);
            t.Normalize();
            if (randomSpin && cell != CellGash && cell != CellStab)
                t = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), n) * t;
            float s = owner != null ? owner.Scale : 1f;
            float shade = UnityEngine.Random.Range(0.85f, 1f);
            part.marks.Add(new Mark
            {
                grid = Wrap(part, p, n, t, w, h, 0.013f * s * (burnMode ? 1.3f : 1f)),
                cell = cell,
                color = new Color(shade, shade, shade, alpha),
                center = part.tr.InverseTransformPoint(p)
            });
            live++;
        }

        /// <summary>
        /// A new bruise within 0.06 * scale of an existing one boosts that one instead, by 35
        /// percent of the new strength, capped at 1.3. Example: 0.8 plus a hit of 1.0 gives 1.15.
        /// The merge returns before the cap check, so boosts are never refused.
        /// </summary>
        void AddBruise(Part part, Vector3 p, Vector3 n, float strength, float scale)
        {
            Vector3 local = part.tr.InverseTransformPoint(p);
            float merge = 0.06f * scale;
            for (int m = 0; m < part.marks.Count; m++)
            {
                Mark mk = part.marks[m];
                if (!mk.bruise) continue;
                if ((part.tr.TransformPoint(mk.center) - p).sqrMagnitude < merge * merge)
                {
                    mk.strength = Mathf.Min(1.3f, mk.strength + strength * 0.35f);
                    part.developing = true;
                    return;
                }
            }
            if (MarkCount >= MarkCap || live >= MaxLive) return;
            float size = Mathf.Lerp(0.09f, 0.19f, Mathf.Clamp01(strength)) * scale;
            Vector3 t = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), n) * Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, n);
            // Inserted at the front of the list. Its colour field is unused, because Build
            // computes bruise colours from age and strength.
            part.marks.Insert(0, new Mark
            {
                grid = Wrap(part, p, n, t.normalized, size, size * UnityEngine.Random.Range(0.75f, 1f), 0.008f * scale),
                cell = UnityEngine.Random.value < 0.5f ? CellBruise : CellBruise2,
                bruise = true,
                born = Time.time,
                strength = strength,
                center = local
            });
            part.developing = true;
            live++;
        }

        /// <summary>
        /// Walks up to 5 steps each way from p, with each step length / 10, so the full cut spans
        /// about length. Example: 0.2 gives 0.02 steps and at most 11 points. The back points are
        /// reversed so the polyline runs continuously from one end to the other.
        /// </summary>
        Cut AddCut(Part part, Vector3 p, Vector3 n, Vector3 dir, float length, float width)
        {
            if (part.cuts.Count >= 6) return null;
            const int steps = 5;
            float step = length * 0.5f / steps;
            float s = owner != null ? owner.Scale : 1f;
            List<Vector3> fwd = new List<Vector3>(steps + 1);
            List<Vector3> fwdN = new List<Vector3>(steps + 1);
            List<Vector3> back = new List<Vector3>(steps + 1);
            List<Vector3> backN = new List<Vector3>(steps + 1);
            Walk(part, p, n, dir, step, steps, fwd, fwdN, s);
            Walk(part, p, n, -dir, step, steps, back, backN, s);
            Cut cut = new Cut { width = width, color = Color.white };
            for (int i = back.Count - 1; i >= 0; i--)
            {
                cut.p.Add(part.tr.InverseTransformPoint(back[i]));
                cut.n.Add(part.tr.InverseTransformDirection(backN[i]));
            }
            cut.p.Add(part.tr.InverseTransformPoint(p));
            cut.n.Add(part.tr.InverseTransformDirection(n));
            for (int i = 0; i < fwd.Count; i++)
            {
                cut.p.Add(part.tr.InverseTransformPoint(fwd[i]));
                cut.n.Add(part.tr.InverseTransformDirection(fwdN[i]));
            }
            if (cut.p.Count < 3) return null;
            part.cuts.Add(cut);
            live++;
            return cut;
        }

        /// <summary>
        /// Follows the surface. Each step projects the direction onto the current tangent plane,
        /// moves one step and re-snaps from 0.08 * scale above. It stops when the direction is
        /// parallel to the normal or the snap jumps more than 3 steps (9 = 3²), as happens off a
        /// collider's edge.
        /// </summary>
        static void Walk(Part part, Vector3 p, Vector3 n, Vector3 dir, float step, int steps, List<Vector3> pts, List<Vector3> nrm, float scale)
        {
            Vector3 cur = p;
            Vector3 curN = n;
            for (int i = 0; i < steps; i++)
            {
                Vector3 along = Vector3.ProjectOnPlane(dir, curN);
                if (along.sqrMagnitude < 0.0001f) break;
                Vector3 next = cur + along.normalized * step;
                Vector3 sn;
                Vector3 sp = Surface(part, next + curN * 0.08f * scale, out sn);
                if ((sp - cur).sqrMagnitude > step * step * 9f) break;
                pts.Add(sp);
                nrm.Add(sn);
                cur = sp;
                curN = sn;
            }
        }

        /// <summary>
        /// At most 10 runs per part. k spreads the starts evenly from -1 to 1 along spread (two
        /// runs use -1 and +1), and each start is jittered within 0.4 * width in the surface plane.
        /// </summary>
        void AddRuns(Part part, Vector3 p, Vector3 n, float severity, float width, int count, Vector3 spread = default(Vector3))
        {
            float s = owner != null ? owner.Scale : 1f;
            for (int i = 0; i < count; i++)
            {
                if (part.runs.Count >= 10) break;
                float k = count > 1 ? (float)i / (count - 1) * 2f - 1f : 0f;
                Vector3 start = p + spread * k + Vector3.ProjectOnPlane(UnityEngine.Random.insideUnitSphere, n) * width * 0.4f;
                Vector3 sn;
                Vector3 sp = Surface(part, start + n * 0.08f * s, out sn);
                Run run = new Run
                {
                    width = Mathf.Clamp(width * UnityEngine.Random.Range(0.75f, 1.15f), 0.012f * s, 0.045f * s),
                    maxLen = Mathf.Lerp(0.1f, 0.42f, severity) * s * Mathf.Max(0f, Cfg.WoundRunLength.Value) * UnityEngine.Random.Range(0.7f, 1.3f),
                    born = Time.time,
                    tau = Mathf.Lerp(9f, 30f, severity) * Mathf.Max(0.2f, Cfg.WoundBleedTime.Value),
                    rate = Mathf.Lerp(0.045f, 0.11f, severity) * s * UnityEngine.Random.Range(0.8f, 1.2f),
                    color = Color.white
                };
                // Runs shorter than 0.02 are dropped; a WoundRunLength of 0 suppresses all of
                // them. Each kept run starts with a single point, and Grow extends it.
                if (run.maxLen < 0.02f) continue;
                run.p.Add(part.tr.InverseTransformPoint(sp));
                run.n.Add(part.tr.InverseTransformDirection(sn));
                part.runs.Add(run);
            }
        }

        /// <summary>
        /// Returns the Part for a Rigidbody, creating it the first time. Collider filter:
        /// non-trigger colliders attached to this body that are boxes, spheres, capsules or convex
        /// meshes.
        /// </summary>
        Part PartFor(Rigidbody rig)
        {
            for (int i = 0; i < parts.Count; i++)
                if (parts[i].rig == rig) return parts[i];
            List<Collider> cols = new List<Collider>(4);
            foreach (Collider c in rig.GetComponentsInChildren<Collider>(false))
                if (c != null && !c.isTrigger && c.attachedRigidbody == rig
                    && (c is BoxCollider || c is SphereCollider || c is CapsuleCollider || (c is MeshCollider && ((MeshCollider)c).convex)))
                    cols.Add(c);
            float radius = 0.12f * (owner != null ? owner.Scale : 1f);
            if (cols.Count > 0)
            {
                Bounds b = cols[0].bounds;
                for (int i = 1; i < cols.Count; i++) b.Encapsulate(cols[i].bounds);
                // The radius is the smallest half-extent of all collider bounds combined, at least
                // 0.03. Without colliders it falls back to 0.12 * scale.
                radius = Mathf.Max(0.03f, Mathf.Min(b.extents.x, Mathf.Min(b.extents.y, b.extents.z)));
            }
            if (layer < 0)
            {
                layer = 0;
                // Resolved once per component from the first SkinnedMeshRenderer under the unit
                // root, so decal objects share the skin's layer.
                Renderer skin = (owner != null ? owner.UnitRoot : transform.root).GetComponentInChildren<SkinnedMeshRenderer>();
                if (skin != null) layer = skin.gameObject.layer;
            }
            GameObject go = new GameObject("CO_Wounds");
            go.transform.SetParent(rig.transform, false);
            go.layer = layer;
            Mesh mesh = new Mesh { name = "CO_Wounds" };
            mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = grimeMode ? GrimeMat : Mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            Part part = new Part { rig = rig, tr = rig.transform, cols = cols.ToArray(), radius = radius, go = go, mesh = mesh };
            parts.Add(part);
            return part;
        }

        /// <summary>
        /// Returns the closest point on any enabled collider, with its normal pointing from that
        /// point toward the probe. A probe inside a collider comes back as itself, so the normal
        /// falls back to pointing away from the centre of mass. With no usable colliders, a sphere
        /// of part.radius around the centre of mass is used.
        /// </summary>
        static Vector3 Surface(Part part, Vector3 probe, out Vector3 normal)
        {
            Vector3 com = part.rig.worldCenterOfMass;
            Vector3 best = probe;
            float bestDist = float.MaxValue;
            bool found = false;
            for (int i = 0; i < part.cols.Length; i++)
            {
                Collider c = part.cols[i];
                if (c == null || !c.enabled) continue;
                Vector3 q = c.ClosestPoint(probe);
                float d = (q - probe).sqrMagnitude;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = q;
                    found = true;
                }
            }
            if (!found)
            {
                Vector3 off = probe - com;
                normal = off.sqrMagnitude > 1e-6f ? off.normalized : Vector3.up;
                return com + normal * part.radius;
            }
            Vector3 o = probe - best;
            if (o.sqrMagnitude < 1e-8f) o = best - com;
            normal = o.sqrMagnitude > 1e-8f ? o.normalized : Vector3.up;
            return best;
        }

        /// <summary>
        /// Any exception disables this component for good, which stops growth and rebuilds for this
        /// host.
        /// </summary>
        void LateUpdate()
        {
            try { Tick(); }
            catch (Exception e)
            {
                if (!warned) { warned = true; Plugin.Log.LogWarning("Body wounds: " + e); }
                enabled = false;
            }
        }

        /// <summary>
        /// Every 0.35 to 0.45 s, takes one air sample at the first part and applies it to all
        /// parts' renderers. Nothing is sampled when the first part is not in view.
        /// </summary>
        void ShadeParts(float time)
        {
            if (time < nextShade || parts.Count == 0) return;
            nextShade = time + 0.35f + UnityEngine.Random.value * 0.1f;
            Part first = parts[0];
            if (first.tr == null || !ViewCull.Visible(first.tr.position, 2f)) return;
            float air = BloodLight.Air(first.tr.position + Vector3.up * 0.1f);
            if (shadeMpb == null) shadeMpb = new MaterialPropertyBlock();
            for (int i = 0; i < parts.Count; i++)
                if (parts[i].go != null)
                    BloodLight.Apply(parts[i].go.GetComponent<MeshRenderer>(), air, shadeMpb);
        }

        void Tick()
        {
            float now = Time.time;
            ShadeParts(now);
            if (now >= nextGrow)
            {
                // dt is capped at 0.25 s, so a long pause does not add a burst of growth in one
                // go.
                float dt = Mathf.Clamp(now - lastGrow, 0f, 0.25f);
                lastGrow = now;
                nextGrow = now + 0.06f;
                Grow(now, dt);
            }
            if (Time.frameCount != buildFrame)
            {
                buildFrame = Time.frameCount;
                buildsThisFrame = 0;
            }
            // Developing parts are rebuilt every 0.6 s and stay developing while a bruise is under
            // 34 s old or a graze under 32 s. Those ages roughly cover the time BruiseColor and
            // the graze fade take to settle.
            for (int i = 0; i < parts.Count; i++)
            {
                Part part = parts[i];
                if (!part.developing || now < part.nextDevelop) continue;
                part.nextDevelop = now + 0.6f;
                part.dirty = true;
                part.developing = false;
                for (int m = 0; m < part.marks.Count; m++)
                    if (part.marks[m].bruise && now - part.marks[m].born < 34f) { part.developing = true; break; }
                for (int c = 0; c < part.cuts.Count; c++)
                    if (part.cuts[c].graze && now - part.cuts[c].born < 32f) { part.developing = true; break; }
            }
            for (int i = 0; i < parts.Count; i++)
            {
                Part part = parts[i];
                // Each part is rebuilt at most every 0.1 s, within the 40-per-frame budget. An
                // off-screen part keeps its dirty flag and is checked again after 0.25 s.
                if (!part.dirty || part.hidden || now < part.nextBuild || buildsThisFrame >= 40) continue;
                if (part.tr != null && !ViewCull.Visible(part.tr.position, 1.5f))
                {
                    part.nextBuild = now + 0.25f;
                    continue;
                }
                buildsThisFrame++;
                part.dirty = false;
                part.nextBuild = now + 0.1f;
                Build(part);
            }
        }

        /// <summary>
        /// exp(-age / tau), with tau at least 1. Example: tau 9 and age 9 give 0.368. Once the unit
        /// is dead the value is also multiplied by clamp01(1.15 - secondsDead / 26), which is full
        /// for about 3.9 s and reaches zero at about 29.9 s.
        /// </summary>
        float Flow(float born, float tau, float now)
        {
            float f = Mathf.Exp(-(now - born) / Mathf.Max(1f, tau));
            if (owner != null && owner.data != null && owner.data.Dead)
                f *= Mathf.Clamp01(1.15f - (now - owner.DeathTime) / 26f);
            return f;
        }

        /// <summary>
        /// Extends each live run downhill in steps of 0.016 * scale. A run is finished when its
        /// flow drops under 0.03 or it reaches maxLen.
        /// </summary>
        void Grow(float now, float dt)
        {
            if (dt <= 0f || owner == null || owner.data == null) return;
            float s = owner.Scale;
            bool dead = owner.data.Dead;
            float step = 0.016f * s;
            for (int pi = 0; pi < parts.Count; pi++)
            {
                Part part = parts[pi];
                if (part.hidden || part.rig == null) continue;
                for (int r = 0; r < part.runs.Count; r++)
                {
                    Run run = part.runs[r];
                    if (run.done) continue;
                    float flow = Flow(run.born, run.tau, now);
                    if (flow < 0.03f || run.len >= run.maxLen)
                    {
                        run.done = true;
                        continue;
                    }
                    int last = run.p.Count - 1;
                    Vector3 tip = part.tr.TransformPoint(run.p[last]);
                    Vector3 n = part.tr.TransformDirection(run.n[last]).normalized;
                    Vector3 down = Vector3.ProjectOnPlane(Vector3.down, n);
                    // The run stalls where the surface is nearly level (|n.y| > 0.975) or faces
                    // downward (n.y < -0.55). A downward-facing tip drips instead, faster while
                    // the flow is strong.
                    if (down.sqrMagnitude < 0.05f || n.y < -0.55f)
                    {
                        run.stalled = true;
                        if (n.y < 0f && now >= run.nextDrip && BloodFX.Instance != null)
                        {
                            BloodFX.Instance.Drip(tip, part.rig.velocity);
                            run.nextDrip = now + UnityEngine.Random.Range(0.5f, 1.3f) / Mathf.Max(0.15f, flow);
                        }
                        continue;
                    }
                    run.stalled = false;
                    // Flow accumulates in carry, and up to 3 steps are taken per tick. Example:
                    // rate 0.08, flow 1 and dt 0.06 add 0.0048, so one step is taken about every
                    // 3.3 ticks.
                    run.carry += run.rate * flow * dt;
                    int taken = 0;
                    while (run.carry >= step && taken < 3 && run.len < run.maxLen)
                    {
                        taken++;
                        run.carry -= step;
                        Vector3 next = tip + down.normalized * step;
                        Vector3 sn;
                        Vector3 sp = Surface(part, next + n * 0.06f * s, out sn);
                        // A snap jumping more than 3 steps means the run left the body, so it is
                        // ended at full length.
                        if ((sp - tip).sqrMagnitude > step * step * 9f)
                        {
                            run.stalled = true;
                            run.len = run.maxLen;
                            break;
                        }
                        run.p.Add(part.tr.InverseTransformPoint(sp));
                        run.n.Add(part.tr.InverseTransformDirection(sn));
                        run.len += step;
                        part.dirty = true;
                        tip = sp;
                        n = sn;
                        down = Vector3.ProjectOnPlane(Vector3.down, n);
                        if (down.sqrMagnitude < 0.05f) break;
                    }
                    // Runs at full length keep dripping from their tip while their flow stays
                    // above 0.2.
                    if (run.len >= run.maxLen && now >= run.nextDrip && BloodFX.Instance != null && flow > 0.2f)
                    {
                        BloodFX.Instance.Drip(tip, part.rig.velocity);
                        run.nextDrip = now + UnityEngine.Random.Range(0.6f, 1.6f) / flow;
                    }
                }
            }
            if (dead) LateRuns(now);
        }

        /// <summary>
        /// Starts one extra run per tracked wound once the body has lain still (torso velocity
        /// squared at most 0.5) for at least 1.2 s after death. Wounds whose flow has fallen under
        /// 0.15 are skipped. The tau here leaves out the bleed-time setting.
        /// </summary>
        void LateRuns(float now)
        {
            if (owner.torso == null) return;
            if (owner.torso.velocity.sqrMagnitude > 0.5f || now - owner.DeathTime < 1.2f) return;
            for (int i = 0; i < wounds.Count; i++)
            {
                Wound w = wounds[i];
                if (w.lateRun || w.part == null || w.part.hidden || w.part.rig == null) continue;
                if (Flow(w.born, Mathf.Lerp(9f, 30f, w.severity), now) < 0.15f) continue;
                w.lateRun = true;
                AddRuns(w.part, w.part.tr.TransformPoint(w.local), w.part.tr.TransformDirection(w.localOut).normalized,
                    Mathf.Min(1f, w.severity + 0.15f), 0.022f * owner.Scale * (0.8f + w.severity * 0.6f), 1);
                w.part.dirty = true;
            }
        }

        /// <summary>
        /// Insets the tile to 0.01..0.24 so neighbouring tiles are not sampled. Example: cell 13
        /// with u = 0.5 gives x = 0.25 + 0.125 = 0.375 and a y in the fourth row, 0.76..0.99.
        /// </summary>
        static Vector2 CellUV(int cell, float u, float v)
        {
            return new Vector2(cell % Grid * 0.25f + Mathf.Lerp(0.01f, 0.24f, u),
                               cell / Grid * 0.25f + Mathf.Lerp(0.01f, 0.24f, v));
        }

        /// <summary>
        /// Turns from red to purple between 2 and 14 s, then darkens to 34 s. Alpha rises over the
        /// first 2.5 s and is capped at 0.75. Example: age 8 and strength 1 give rise 1 and turn
        /// 0.5, so alpha is 0.725.
        /// </summary>
        static Color32 BruiseColor(Mark m, float now)
        {
            float age = now - m.born;
            float rise = Mathf.Clamp01(age / 2.5f);
            float turn = Mathf.Clamp01((age - 2f) / 12f);
            Color c = Color.Lerp(new Color(0.8f, 0.22f, 0.24f), new Color(0.42f, 0.17f, 0.4f), turn);
            c = Color.Lerp(c, new Color(0.3f, 0.16f, 0.36f), Mathf.Clamp01((age - 14f) / 20f));
            c.a = Mathf.Clamp(m.strength * (0.25f + 0.4f * rise + 0.15f * turn), 0f, 0.75f);
            return c;
        }

        /// <summary>
        /// Extrudes a polyline into a strip, two vertices per point, spread across cross(normal,
        /// neighbour tangent). Runs get a sine wobble offset by salt, widen to 1.3 times over their
        /// last 20 percent, and are inset on u and v. Vertices are written back in the body's local
        /// space.
        /// </summary>
        void Ribbon(Part part, List<Vector3> pts, List<Vector3> nrm, float width, int cell, Color32 color, float lift, bool run, int salt)
        {
            int count = pts.Count;
            if (count < 2) return;
            Transform tr = part.tr;
            float total = 0f;
            for (int i = 1; i < count; i++) total += (pts[i] - pts[i - 1]).magnitude;
            if (total <= 1e-5f) return;
            int start = vb.Count;
            float walked = 0f;
            for (int i = 0; i < count; i++)
            {
                if (i > 0) walked += (pts[i] - pts[i - 1]).magnitude;
                Vector3 wp = tr.TransformPoint(pts[i]);
                Vector3 n = tr.TransformDirection(nrm[i]).normalized;
                Vector3 along = tr.TransformPoint(pts[Mathf.Min(i + 1, count - 1)]) - tr.TransformPoint(pts[Mathf.Max(i - 1, 0)]);
                if (along.sqrMagnitude < 1e-8f) along = Vector3.ProjectOnPlane(Vector3.down, n);
                Vector3 side = Vector3.Cross(n, along);
                side = side.sqrMagnitude > 1e-8f ? side.normalized : Vector3.right;
                float t = walked / total;
                float w = run
                    ? width * (0.78f + 0.18f * Mathf.Sin(i * 1.7f + salt * 2.3f)) * Mathf.Lerp(1f, 1.3f, Mathf.Clamp01((t - 0.8f) * 5f))
                    : width;
                Vector3 c = wp + n * lift;
                vb.Add(tr.InverseTransformPoint(c - side * w * 0.5f));
                vb.Add(tr.InverseTransformPoint(c + side * w * 0.5f));
                float v = run ? 0.04f + 0.92f * t : t;
                ub.Add(CellUV(cell, run ? 0.12f : 0f, v));
                ub.Add(CellUV(cell, run ? 0.88f : 1f, v));
                cb.Add(color);
                cb.Add(color);
                if (i > 0)
                {
                    // k is the first vertex of the current pair, and the two triangles join it to
                    // the previous pair.
                    int k = start + i * 2;
                    tb.Add(k - 2); tb.Add(k); tb.Add(k + 1);
                    tb.Add(k - 2); tb.Add(k + 1); tb.Add(k - 1);
                }
            }
        }

        /// <summary>
        /// Pushes the vertices column by column (x * Grid + y) while the grid is stored row by row.
        /// The triangle indices use the same push order, so they stay consistent.
        /// </summary>
        void GridQuads(Mark m, Color32 color)
        {
            int start = vb.Count;
            for (int x = 0; x < Grid; x++)
            {
                for (int y = 0; y < Grid; y++)
                {
                    vb.Add(m.grid[y * Grid + x]);
                    ub.Add(CellUV(m.cell, x / 3f, y / 3f));
                    cb.Add(color);
                }
            }
            for (int x = 0; x < Grid - 1; x++)
            {
                for (int y = 0; y < Grid - 1; y++)
                {
                    int i = start + x * Grid + y;
                    tb.Add(i); tb.Add(i + 1); tb.Add(i + Grid + 1);
                    tb.Add(i); tb.Add(i + Grid + 1); tb.Add(i + Grid);
                }
            }
        }

        /// <summary>
        /// Fills the shared buffers in this order: bruises, splashes, runs, cuts, then other marks.
        /// Each later group is appended after the earlier ones in the index buffer. A part with
        /// nothing left ends up with an empty mesh.
        /// </summary>
        void Build(Part part)
        {
            if (part.rig == null || part.mesh == null) return;
            vb.Clear();
            ub.Clear();
            cb.Clear();
            tb.Clear();
            float s = owner != null ? owner.Scale : 1f;
            float now = Time.time;
            for (int i = 0; i < part.marks.Count; i++)
                if (part.marks[i].bruise)
                    GridQuads(part.marks[i], BruiseColor(part.marks[i], now));
            for (int i = 0; i < part.marks.Count; i++)
            {
                Mark mk = part.marks[i];
                if (!mk.splash) continue;
                // Splash colours darken linearly from 1 to 0.62 over 45 s, while their alpha stays
                // the same.
                float dry = Mathf.Lerp(1f, 0.62f, Mathf.Clamp01((now - mk.born) / 45f));
                Color32 c = mk.color;
                GridQuads(mk, new Color32((byte)(c.r * dry), (byte)(c.g * dry), (byte)(c.b * dry), c.a));
            }
            for (int i = 0; i < part.runs.Count; i++)
            {
                Run run = part.runs[i];
                // Each run sits 0.0004 * scale higher than the one before it, so overlapping runs
                // get slightly different heights.
                Ribbon(part, run.p, run.n, run.width, CellRun, run.color, (0.009f + 0.0004f * i) * s, true, i);
            }
            for (int i = 0; i < part.cuts.Count; i++)
            {
                Cut cut = part.cuts[i];
                Color32 c = cut.color;
                if (cut.graze)
                {
                    float age = Mathf.Clamp01((now - cut.born) / 30f);
                    byte r = (byte)Mathf.RoundToInt(Mathf.Lerp(255f, 140f, age));
                    byte gb = (byte)Mathf.RoundToInt(Mathf.Lerp(255f, 120f, age));
                    c = new Color32(r, gb, gb, c.a);
                }
                Ribbon(part, cut.p, cut.n, cut.width, CellSlash, c, 0.012f * s, false, i);
            }
            for (int i = 0; i < part.marks.Count; i++)
                if (!part.marks[i].bruise && !part.marks[i].splash)
                    GridQuads(part.marks[i], part.marks[i].color);
            part.mesh.Clear();
            if (tb.Count == 0) return;
            part.mesh.SetVertices(vb);
            part.mesh.SetUVs(0, ub);
            part.mesh.SetColors(cb);
            part.mesh.SetTriangles(tb, 0);
            part.mesh.RecalculateBounds();
        }

        /// <summary>
        /// Returns this host's marks and cuts to the global count and frees the meshes. live is
        /// clamped at zero.
        /// </summary>
        void OnDestroy()
        {
            for (int i = 0; i < parts.Count; i++)
            {
                live -= parts[i].marks.Count + parts[i].cuts.Count;
                if (parts[i].mesh != null) Destroy(parts[i].mesh);
            }
            if (live < 0) live = 0;
        }

        /// <summary>
        /// Stores the grid and centre in the body's local space. strength is used only by bruises,
        /// and splash marks are excluded from MarkCount.
        /// </summary>
        class Mark
        {
            public Vector3[] grid;
            public int cell;
            public Color32 color;
            public bool bruise;
            public float born;
            public float strength;
            public Vector3 center;
            public bool splash;
        }

        /// <summary>
        /// p and n are parallel lists of local points and normals, ordered from one end of the cut
        /// to the other.
        /// </summary>
        class Cut
        {
            public float width;
            public Color32 color;
            public bool graze;
            public float born;
            public readonly List<Vector3> p = new List<Vector3>(12);
            public readonly List<Vector3> n = new List<Vector3>(12);
        }

        /// <summary>
        /// carry holds growth not yet spent on whole steps. done stops further updates, and
        /// nextDrip spaces out drips.
        /// </summary>
        class Run
        {
            public float width;
            public float len;
            public float maxLen;
            public float born;
            public float tau;
            public float rate;
            public float carry;
            public float nextDrip;
            public bool stalled;
            public bool done;
            public Color32 color;
            public readonly List<Vector3> p = new List<Vector3>(24);
            public readonly List<Vector3> n = new List<Vector3>(24);
        }

        /// <summary>
        /// Stores an anchor on the body and the outward normal. lateRun ensures each wound gets at
        /// most one post-death run.
        /// </summary>
        class Wound
        {
            public Part part;
            public Vector3 local;
            public Vector3 localOut;
            public float severity;
            public float born;
            public bool lateRun;
        }

        /// <summary>
        /// nextDevelop and nextBuild throttle this part's rebuilds. dirty requests a rebuild, and
        /// hidden stops all updates.
        /// </summary>
        class Part
        {
            public Rigidbody rig;
            public Transform tr;
            public Collider[] cols;
            public float radius;
            public GameObject go;
            public Mesh mesh;
            public float nextDevelop;
            public bool developing;
            public bool dirty;
            public float nextBuild;
            public bool hidden;
            public readonly List<Mark> marks = new List<Mark>();
            public readonly List<Run> runs = new List<Run>();
            public readonly List<Cut> cuts = new List<Cut>();
        }
    }
}
