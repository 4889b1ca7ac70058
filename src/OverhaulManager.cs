/*
 * Polls the game state every frame, reacts when battle begins or ends by warming or clearing the
 * caches of other systems, then ticks several global systems and handles two hotkeys. Hits,
 * deaths, explosions and drama are reported through static methods that add weighted entries to a
 * capped, time-limited Moments list, record explosions in a short-lived booms list and raise the
 * static events. Every 0.2 real-time seconds a coarse XZ grid of living units is rebuilt, and
 * Query and the steering helpers read that grid until the next rebuild. A short message toast is
 * drawn through OnGUI. Almost all state is static and shared; only Toast depends on Instance,
 * which Awake sets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS.GameState;

namespace CinematicOverhaul
{
    public class OverhaulManager : MonoBehaviour
    {
        public static OverhaulManager Instance;
        public static bool InBattle;
        public static float BattleStartTime;
        GameStateManager gsm;

        /// <summary>
        /// Seconds of game time since the last switch into Battle; reads 0 whenever the state is
        /// anything else.
        /// </summary>
        public static float BattleTime => InBattle ? (Time.time - BattleStartTime) : 0f;
        /// <summary>
        /// Starts at Simulation, so if the first state seen is Battle or Inactive, the first frame
        /// is handled as a transition.
        /// </summary>
        GameState lastState = GameState.Simulation;

        // Kill burst detection: deaths within a short window. A quick wipe is usually a projectile or
        // area hit (fire, explosion, lightning) dropping several units together, not a melee pile-up.
        static int killsThisWindow;
        /// <summary>
        /// Unscaled time at which the current fixed 0.6 s kill window opened; it is not a sliding
        /// window.
        /// </summary>
        static float killWindowStart;

        public static event Action<Vector3, bool> KillHappened;
        public static event Action<Vector3, float> ExplosionHappened;
        public static event Action<OverhaulUnit> UnitDied;

        void Awake() { Instance = this; }

        void Update()
        {
            // The service is fetched lazily and retried every frame until found; meanwhile the
            // state is treated as Simulation.
            if (gsm == null) gsm = ServiceLocator.GetService<GameStateManager>();
            GameState s = gsm != null ? gsm.GameState : GameState.Simulation;
            InBattle = s == GameState.Battle;
            if (s != lastState)
            {
                // Blood (when enabled in config) and gibs are cleared only on a direct Battle to
                // Inactive change, not when battle gives way to some other state.
                if (lastState == GameState.Battle && s == GameState.Inactive &&
                    Cfg.ClearBloodOnReset.Value && BloodFX.Instance != null) BloodFX.Instance.Clear();
                if (lastState == GameState.Battle && s == GameState.Inactive) Gore.ClearGibs();
                // Runs on entering and on leaving battle, so per-battle data from V5Hooks never
                // carries across two battles.
                if (s == GameState.Battle || lastState == GameState.Battle) V5Hooks.ClearBattle();
                if (s == GameState.Battle)
                {
                    BattleStartTime = Time.time;
                    // warm the water cache before the first spell - IsWet is too expensive to raycast from
                    WaterZones.Refresh();
                    // Physics, hook, water FX and team caches are emptied at battle start so
                    // nothing from the previous battle or the setup phase leaks in.
                    WaterPhysics.Clear();
                    V58Hooks.Clear();
                    WaterFX.ClearAll();
                    TeamCache.Clear();
                }
                // Every change into any non-battle state drops director, team, weapon, gun and
                // impact caches; TeamCache is thus cleared on both sides of a battle.
                if (s != GameState.Battle) { CombatDirector.Clear(); TeamCache.Clear(); OverhaulUnit.ClearBlockedWeapons(); OverhaulUnit.ClearGuns(); if (ImpactFX.Instance != null) ImpactFX.Instance.Clear(); }
                if (s != GameState.Battle) { Moments.Clear(); booms.Clear(); }
                lastState = s;
            }

            // Uses unscaled time, so the grid keeps refreshing during slow motion and outside
            // battle; between rebuilds, cell membership can be up to 0.2 s stale.
            if (Time.unscaledTime >= nextGrid) { nextGrid = Time.unscaledTime + 0.2f; RebuildGrid(); }
            if (InBattle) CombatDirector.Tick();
            SmokeFade.Tick();
            FireStarter.Tick();
            FireKeepAlive.Tick();
            Diag.Tick();

            float now = Time.unscaledTime;
            // Moments expire after 6 real seconds, while booms below expire after 1 second of game
            // time; the two lists use different clocks.
            for (int i = Moments.Count - 1; i >= 0; i--) if (now - Moments[i].time > 6f) Moments.RemoveAt(i);
            float tt = Time.time;
            for (int i = booms.Count - 1; i >= 0; i--) if (tt - booms[i].time > 1f) booms.RemoveAt(i);

            if (Input.GetKeyDown(Cfg.KeyToggleAI.Value))
            {
                Cfg.AIEnabled.Value = !Cfg.AIEnabled.Value;
                Toast("Tactical AI " + (Cfg.AIEnabled.Value ? "ON" : "OFF"));
            }
            if (Input.GetKeyDown(Cfg.KeyClearBlood.Value) && BloodFX.Instance != null)
            {
                BloodFX.Instance.Clear(); GroundScars.ClearPrints(); Toast("Blood cleared");
            }
        }

        // feedback toast: a dark panel with a red accent stripe on the left,
        // top-right, slides in from off-screen and fades out.
        string toast;
        float toastUntil, toastBorn;
        GUIStyle toastStyle;
        static bool deathNearBusy;

        public static void Toast(string msg)
        {
            if (Instance == null || !Cfg.ShowToasts.Value) return;
            // The slide-in start time resets only when no toast is showing, so replacing the text
            // of a visible toast keeps it in place rather than sliding again.
            if (Instance.toast == null || Time.unscaledTime > Instance.toastUntil) Instance.toastBorn = Time.unscaledTime;
            Instance.toast = msg;
            // Each call extends the display to 2.2 real seconds from now.
            Instance.toastUntil = Time.unscaledTime + 2.2f;
        }

        void OnGUI()
        {
            if (toast == null || Time.unscaledTime > toastUntil) return;
            // Drawing happens only on Repaint events; layout and input events would otherwise draw
            // the panel several times per frame.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            if (toastStyle == null)
                toastStyle = new GUIStyle(GUI.skin.label)
                    { alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Overflow };

            // entry slide + fade-out near the end
            float t = Time.unscaledTime;
            // Alpha stays at 1 until the last 0.5 s, then falls linearly; with 0.25 s left it is
            // 0.5.
            float fade = Mathf.Clamp01((toastUntil - t) * 2f);
            // Slide-in progress over 0.22 s; SmoothStep eases it so the panel decelerates into
            // place.
            float enterT = Mathf.Clamp01((t - toastBorn) / 0.22f);
            float slide = 1f - Mathf.SmoothStep(0f, 1f, enterT); // 1 offscreen -> 0 in place

            int sh = Screen.height;
            // Font scales with screen height with a floor of 13; at 1080 pixels tall it is 1080/52
            // = 20.
            int fs = Mathf.Max(13, sh / 52);
            toastStyle.fontSize = fs;
            Vector2 ts = toastStyle.CalcSize(new GUIContent(toast));
            float padX = fs * 0.9f, padY = fs * 0.45f, barW = Mathf.Max(3f, sh / 300f);
            float w = ts.x + padX * 2f + barW, h = ts.y + padY * 1.8f;
            float margin = sh * 0.025f;
            // At slide = 1 the panel is shifted its own width plus 40 pixels to the right, fully
            // off-screen.
            float x = Screen.width - w - margin + slide * (w + 40f); // slide in from the right edge
            float y = Screen.height * 0.03f;

            Color prev = GUI.color;
            GUI.color = new Color(0.05f, 0.05f, 0.06f, 0.62f * fade);
            GUI.DrawTexture(new Rect(x, y, w, h), Texture2D.whiteTexture);
            GUI.color = new Color(0.86f, 0.22f, 0.14f, 0.95f * fade);
            GUI.DrawTexture(new Rect(x, y, barW, h), Texture2D.whiteTexture);
            GUI.color = prev;

            toastStyle.normal.textColor = new Color(1f, 0.97f, 0.92f, fade);
            GUI.Label(new Rect(x + barW + padX, y, ts.x + 4f, h), toast, toastStyle);
        }

        // ---------------- battle-wide moment list (front line) ----------------
        public struct Moment { public Vector3 pos; public float weight; public float time; public bool kill; }
        public static readonly List<Moment> Moments = new List<Moment>();
        /// <summary>
        /// Caps the list at 200 by dropping the oldest entry, which sits at index 0 because entries
        /// are appended in time order.
        /// </summary>
        static void AddMoment(Moment m) { if (Moments.Count >= 200) Moments.RemoveAt(0); Moments.Add(m); }
        public static void ReportHit(Vector3 pos, float frac, bool killed)
        {
            if (!InBattle || killed) return;
            // Kills are skipped here; a hit worth 10% of health gives weight 0.3, and anything at
            // or above about 67% hits the cap of 2.
            AddMoment(new Moment { pos = pos, weight = Mathf.Clamp(frac * 3f, 0.2f, 2f), time = Time.unscaledTime });
        }
        public static void ReportDeath(OverhaulUnit u)
        {
            if (!InBattle || u == null) return;
            Vector3 pos = u.Position;

            float now = Time.unscaledTime;
            // Deaths at 0, 0.2, 0.4 and 0.5 s fall into one window opened at 0, so the fourth one
            // marks a burst; a death at 0.7 s opens a new window.
            if (now - killWindowStart > 0.6f) { killWindowStart = now; killsThisWindow = 0; }
            killsThisWindow++;

            bool big = false;
            try { if (u.unit != null && u.unit.unitBlueprint != null && u.unit.unitBlueprint.GetUnitCost(true) >= 1500) big = true; } catch { }
            bool burst = killsThisWindow >= 4;
            if (burst) big = true;

            AddMoment(new Moment { pos = pos, weight = big ? 6 : 3, time = now, kill = true });
            // reused scratch list - no per-kill allocation. deathNearBusy guards the (practically
            // impossible) case of a MoraleFear/first-time-cache death firing inside this loop.
            var near = deathNearBusy ? new List<OverhaulUnit>() : deathNear;
            // Only the outermost call owns the shared list and clears the busy flag; a nested call
            // works on its own new list and leaves the flag alone.
            bool pool = !deathNearBusy;
            deathNearBusy = true;
            try
            {
                near.Clear();
                // Query appends without clearing, so the list is cleared first; the radius grows
                // with the size of the dead unit.
                Query(pos, 4f * u.Scale, near);
                for (int i = 0; i < near.Count; i++)
                {
                    var o = near[i];
                    // Only living teammates other than the dead unit get the ally-died reaction.
                    if (o == u || o.unit == null || u.unit == null || o.unit.Team != u.unit.Team || !o.IsAlive) continue;
                    o.brain.OnAllyDied(pos);
                    o.NoteAllyDiedNear();
                }
            }
            finally { if (pool) deathNearBusy = false; }
            // Listeners are raised before the final-kill check, so they see the death before any
            // victory or aftermath starts.
            if (UnitDied != null) UnitDied(u);
            if (KillHappened != null) KillHappened(pos, big);

            // last of a force down = finisher closeup, and victory flourish for the survivors.
            CheckFinalKill(u, pos);
            OverhaulUnit.PsycheDeath(u);
        }

        // victory moment: fires when no living member of the freshly killed unit's team remains
        // in OverhaulUnit.All while the other side still stands. Once no teammate is left alive,
        // the aftermath begins as well.
        static void CheckFinalKill(OverhaulUnit u, Vector3 position)
        {
            if (u.unit == null) return;
            bool anyEnemyAlive = false, anyAllyAlive = false;
            var all = OverhaulUnit.All;
            for (int i = 0; i < all.Count; i++)
            {
                var o = all[i];
                if (o == null || o == u || o.unit == null || o.data == null || o.data.Dead) continue;
                if (o.unit.Team == u.unit.Team) anyAllyAlive = true;
                else anyEnemyAlive = true;
                // Stops at the first living teammate, since both outcomes below need no ally
                // alive; the enemy flag only matters when the loop completes without one.
                if (anyAllyAlive) break;
            }
            // Finisher and victory need a surviving enemy; the aftermath starts even when the last
            // unit on the field dies.
            if (!anyAllyAlive && anyEnemyAlive) { Cinematics.FinalKill(position); OverhaulUnit.Victory(u); }
            if (!anyAllyAlive) Aftermath.Begin(position);
        }
        public static void ReportDrama(Vector3 pos, float weight)
        {
            if (!InBattle) return;
            AddMoment(new Moment { pos = pos, weight = weight, time = Time.unscaledTime });
        }
        public static void ReportExplosion(Vector3 pos, float radius, float damage, bool dust = true)
        {
            // Booms are recorded even outside battle, so ExplosionNear also works then; moments
            // and the event need battle.
            booms.Add(new Boom { pos = pos, radius = radius, time = Time.time });
            OverhaulUnit.PsycheExplosion(pos, radius, damage);
            OverhaulUnit.BlastNear(pos, radius, damage);
            if (dust) ImpactFX.Blast(pos, radius, damage);
            if (InBattle)
            {
                // Damage 200 gives weight 5; damage under 80 rounds up to 2 and above 320 caps at
                // 8.
                AddMoment(new Moment { pos = pos, weight = Mathf.Clamp(damage / 40f, 2f, 8f), time = Time.unscaledTime });
                if (ExplosionHappened != null) ExplosionHappened(pos, damage);
            }
        }
        struct Boom { public Vector3 pos; public float radius, time; }
        static readonly List<Boom> booms = new List<Boom>();
        public static bool ExplosionNear(Vector3 pos, float within)
        {
            for (int i = 0; i < booms.Count; i++)
            {
                var b = booms[i];
                // True when a boom happened at most `within` seconds ago and the point lies within
                // its radius plus one unit (3D distance).
                if ((Time.time - b.time) <= within && (b.pos - pos).sqrMagnitude <= (b.radius + 1f) * (b.radius + 1f)) return true;
            }
            return false;
        }

        // ---------------- spatial grid ----------------
        const float Cell = 3f;
        /// <summary>
        /// Maps a cell key to the units whose torso lay in that cell at the last rebuild.
        /// </summary>
        static readonly Dictionary<long, List<OverhaulUnit>> grid = new Dictionary<long, List<OverhaulUnit>>();
        /// <summary>
        /// Emptied cell lists are pooled here and reused on the next rebuild to avoid reallocating
        /// every 0.2 s.
        /// </summary>
        static readonly Stack<List<OverhaulUnit>> spare = new Stack<List<OverhaulUnit>>();
        float nextGrid;

        /// <summary>
        /// Packs both cell indices into one key; the uint cast stops a negative z from
        /// sign-extending over x, so (1, 2) becomes 0x100000002 and (0, -1) becomes 0xFFFFFFFF.
        /// </summary>
        static long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }

        static void RebuildGrid()
        {
            // Every list goes back to the pool before the dictionary is cleared; cells are created
            // again only where units stand.
            foreach (var kv in grid) { kv.Value.Clear(); spare.Push(kv.Value); }
            grid.Clear();
            var all = OverhaulUnit.All;
            for (int i = 0; i < all.Count; i++)
            {
                OverhaulUnit o = all[i];
                if (o == null || !o.IsAlive || o.torso == null) continue;
                Vector3 p = o.torso.position;
                long k = Key(Mathf.FloorToInt(p.x / Cell), Mathf.FloorToInt(p.z / Cell));
                List<OverhaulUnit> l;
                // A cell list is created on first use, preferring a pooled list over a new one.
                if (!grid.TryGetValue(k, out l)) { l = spare.Count > 0 ? spare.Pop() : new List<OverhaulUnit>(8); grid[k] = l; }
                l.Add(o);
            }
        }

        /// <summary>
        /// Appends to result every grid unit whose current torso lies within r on the XZ plane;
        /// height is ignored and result is not cleared.
        /// </summary>
        public static void Query(Vector3 p, float r, List<OverhaulUnit> result)
        {
            // Covers every cell the square around the circle touches; with p.x = 4, r = 2 that is
            // cells 0 to 2.
            int minX = Mathf.FloorToInt((p.x - r) / Cell), maxX = Mathf.FloorToInt((p.x + r) / Cell);
            int minZ = Mathf.FloorToInt((p.z - r) / Cell), maxZ = Mathf.FloorToInt((p.z + r) / Cell);
            float r2 = r * r;
            for (int x = minX; x <= maxX; x++)
                for (int z = minZ; z <= maxZ; z++)
                {
                    List<OverhaulUnit> l;
                    if (!grid.TryGetValue(Key(x, z), out l)) continue;
                    for (int i = 0; i < l.Count; i++)
                    {
                        OverhaulUnit o = l[i];
                        if (o == null || o.torso == null) continue;
                        // Distance uses the live torso position, while the cell is the one
                        // recorded at the last rebuild.
                        Vector3 d = o.torso.position - p; d.y = 0;
                        if (d.sqrMagnitude <= r2) result.Add(o);
                    }
                }
        }
        static readonly List<OverhaulUnit> deathNear = new List<OverhaulUnit>(16);
        /// <summary>
        /// Scratch list shared by Separation, BurningRepel and AllyBlocking; each clears it before
        /// use, so results never persist between calls.
        /// </summary>
        static readonly List<OverhaulUnit> tmp = new List<OverhaulUnit>(32);

        // keep-apart steering from nearby friendlies
        public static Vector3 Separation(OverhaulUnit me, float radius)
        {
            tmp.Clear(); Vector3 p = me.Position; Query(p, radius, tmp);
            Vector3 push = Vector3.zero;
            for (int i = 0; i < tmp.Count; i++)
            {
                OverhaulUnit o = tmp[i];
                if (o == me || o.unit == null || me.unit == null || o.unit.Team != me.unit.Team) continue;
                Vector3 d = p - o.Position; d.y = 0;
                float dist = d.magnitude;
                // Two units on the same spot get a random horizontal direction and near-full
                // weight so they still push apart.
                if (dist < 0.001f) { d = UnityEngine.Random.insideUnitSphere; d.y = 0; dist = 0.001f; }
                // Closer units push harder: with radius 2, a friend at 0.5 adds a unit direction
                // scaled by 0.75.
                push += (d / dist) * (1f - Mathf.Clamp01(dist / radius));
            }
            // Many neighbours can add up, so the total is capped at length 1.2.
            return Vector3.ClampMagnitude(push, 1.2f);
        }

        // move away from nearby burning units
        public static Vector3 BurningRepel(OverhaulUnit me, float radius)
        {
            tmp.Clear(); Vector3 p = me.Position; Query(p, radius, tmp);
            Vector3 push = Vector3.zero;
            for (int i = 0; i < tmp.Count; i++)
            {
                OverhaulUnit o = tmp[i];
                // Burning units of either team repel; the result is capped at 1.5 rather than 1.2.
                if (o == me || !o.V5Burning) continue;
                Vector3 d = p - o.Position; d.y = 0;
                float dist = d.magnitude;
                if (dist < 0.001f) { d = UnityEngine.Random.insideUnitSphere; d.y = 0; dist = 0.001f; }
                push += (d / dist) * (1f - Mathf.Clamp01(dist / radius));
            }
            return Vector3.ClampMagnitude(push, 1.5f);
        }

        // True only if a friendly lies roughly along the straight line from me to the
        // target and would be hit by a shot - so the caller can hold fire instead of hurting a blocker.
        public static bool AllyBlocking(OverhaulUnit me, Vector3 toTarget, float range)
        {
            if (toTarget.sqrMagnitude < 0.01f) return false;
            Vector3 dirN = toTarget.normalized;
            tmp.Clear(); Vector3 p = me.Position;
            // A circle centred halfway along the shot with radius 0.6 × range spans the whole path
            // plus a margin at both ends.
            Query(p + dirN * (range * 0.5f), range * 0.6f, tmp);
            for (int i = 0; i < tmp.Count; i++)
            {
                OverhaulUnit o = tmp[i];
                if (o == me || o.unit == null || me.unit == null || o.unit.Team != me.unit.Team) continue;
                Vector3 rel = o.Position - p; rel.y = 0;
                float along = Vector3.Dot(rel, dirN);
                // Friendlies within 0.2 in front, behind the shooter or beyond range are ignored.
                if (along <= 0.2f || along > range) continue;
                float latD = (rel - dirN * along).magnitude;
                // With range 10 and scale 1, a friend 5 ahead and 0.3 to the side blocks; one 0.6
                // to the side does not.
                if (latD < 0.55f * me.Scale) return true;
            }
            return false;
        }

        public static Vector3 BattleCenter(out int count)
        {
            Vector3 sum = Vector3.zero; count = 0;
            var all = OverhaulUnit.All;
            for (int i = 0; i < all.Count; i++)
            {
                OverhaulUnit o = all[i];
                if (o == null || !o.IsAlive || o.torso == null) continue;
                sum += o.torso.position; count++;
            }
            // Mean torso position of living units; returns zero with count 0 when none are alive.
            return count > 0 ? sum / count : Vector3.zero;
        }
    }
}
