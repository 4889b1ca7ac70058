/*
 * Calls in bomber runs and mortar fire during a battle, flies each bomb or shell along a
 * closed-form path, and bursts it with explosions copied from one of the game's projectiles. Each
 * frame, Tick reads the keys and queues and launches mortar shells. It then moves every run, which
 * releases its planned bombs into the shared bombs list, and moves every bomb until a collider,
 * water or terrain stops it. Detonate has BombAssets spawn a blast root and queues the root for a
 * forced burst and later removal, plus a fire roll. The static recent, exploded and awaiting state
 * backs the static queries that other code uses to recognise these blasts. BombAssets.Resolve has
 * to run before bombs are built or blasts spawned, and leaving battle clears everything.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TFBGames;
using UnityEngine;
using UnityEngine.Events;
using Landfall.TABS;
using BepInEx.Configuration;
using BepInEx;

namespace CinematicOverhaul
{
    // Aerial bombing runs, and mortars. The bomb key calls in a bomber that crosses
    // the battle and drops a planned line of bombs; each bomb flies in continuous air
    // time and bursts with the game's own explosion, taken from a projectile the game
    // already has. The mortar key toggles shells that fall all battle until switched
    // off, and the cancel key calls the bombers and the mortars off.
    public class AerialBombing : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; until then IncomingNear finds no instance and reports no incoming bomb.
        /// </summary>
        internal static AerialBombing Instance;
        public AerialBombing() { }

        // Linear air drag on a falling bomb: its airspeed decays exp(-k t), across (DragH)
        // and down (DragV).
        private const float DragH = 0.07f;
        /// <summary>
        /// With gravity at 9.81, a bomb's fall speed levels off near g / DragV, about 196 m/s. Its
        /// release airspeed carries it at most release speed / DragH across, about 14.3 seconds'
        /// worth.
        /// </summary>
        private const float DragV = 0.05f;
        // Cap on bombs alive at once, so a long run can't swamp the frame budget.
        private const int MaxLiveBombs = 80;
        internal static bool InBombBlast;
        // Every blast this mod sets off is spawned under a root of this name, so it can
        // be told from the game's own explosions.
        private const string BlastRootName = "CO_AerialBlast";
        // Explosions under our blast roots that have gone off; cleared once no blast is pending.
        private static readonly HashSet<int> exploded = new HashSet<int>();
        /// <summary>
        /// Number of blast roots whose one-off burst check has not yet run. NoteExplode records ids
        /// only while this is above zero, and Tick empties the id set once it falls back to zero.
        /// </summary>
        private static int awaiting;
        /// <summary>
        /// One counter for Tick, SetOffLeftovers and Detonate together: the first five exceptions
        /// are logged, and later ones are swallowed without a word.
        /// </summary>
        private static int errors;
        // This mod's own recent blasts.
        private static readonly List<RecentBlast> recent = new List<RecentBlast>();
        /// <summary>
        /// Tick drops entries older than 3 seconds, while IsBombBlast only looks back 1.5 seconds.
        /// </summary>
        private struct RecentBlast { public Vector3 pos; public float time; }

        // One dropped bomb; flies in continuous air time, the field decides where each lands.
        private sealed class Bomb
        {
            public GameObject go;
            public Transform model;
            /// <summary>
            /// Release point. Every position is worked out from this and the time since release by
            /// BombPos, never integrated frame by frame.
            /// </summary>
            public Vector3 p0;
            public Vector3 hdir;
            /// <summary>
            /// Along-track release speed, chosen so that hspeed times Spread(DragH, fallTime)
            /// equals the along-track distance to the impact; lspeed does the same across the
            /// track.
            /// </summary>
            public float hspeed;
            public Vector3 ldir;
            public float lspeed;
            /// <summary>
            /// Seconds since release, advanced by scaled deltaTime, so slow motion slows the flight
            /// with the battle.
            /// </summary>
            public float t;
            /// <summary>
            /// Predicted seconds to reach the impact height. Used for whistle timing, the eta in
            /// IncomingNear and the overdue cleanup in TickBomb.
            /// </summary>
            public float fallTime;
            public Vector3 impact;
            /// <summary>
            /// Position set last frame; this frame's sphere cast starts here.
            /// </summary>
            public Vector3 prev;
            /// <summary>
            /// Finite-difference velocity for the step just taken. It drives the bomb's facing, the
            /// splash direction and the blast's forward direction.
            /// </summary>
            public Vector3 vel;
            public bool round;
            /// <summary>
            /// Round models tumble about spinAxis; others point their nose along vel.
            /// </summary>
            public Vector3 spinAxis;
            public float spinRate;
            public float wobblePhase;
            public Quaternion spin = Quaternion.identity;
            public AudioSource whistle;
            public bool whistling;
            /// <summary>
            /// Set by Detonate or by the overdue cleanup; Tick then destroys the object and removes
            /// the bomb from the list.
            /// </summary>
            public bool dead;
            public bool mortar;
            /// <summary>
            /// Launch velocity, read only on the mortar branch of BombPos.
            /// </summary>
            public Vector3 v0;
            /// <summary>
            /// The -1 values make SpawnBlast fall back to the configured damage, radius and force.
            /// fire scales the fire chance, shake goes to the camera shake and boom to the boom
            /// sound; LaunchShell lowers all three for shells.
            /// </summary>
            public float dmg = -1f, rad = -1f, fmul = -1f, fire = 1f, shake = 0.35f, boom = 1f;
            public TrailRenderer trail;   // mortar shells' dust trail, cut off on the blast
        }

        // A spawned blast root: its explosions are set off once if the game hasn't done
        // so, and the root is destroyed after a while.
        private struct Leftover
        {
            public GameObject go;
            /// <summary>
            /// Unscaled time at which the root is destroyed, so roots still go away in slow motion.
            /// </summary>
            public float until;
            /// <summary>
            /// Scaled game time of the one-off burst check, 0.12 s after the blast.
            /// </summary>
            public float checkAt;
            /// <summary>
            /// Written back into the list entry so that awaiting is decremented once per root.
            /// </summary>
            public bool checkedBlast;
        }

        // A mortar shell waiting to be launched.
        private struct PendingShell
        {
            public float at;          // game time to launch
            public Vector3 impact;
            public Vector3 incoming;  // direction the shell is travelling
        }

        /// <summary>
        /// A fire roll queued by Detonate; Tick hands it to IgniteAround once due is reached.
        /// </summary>
        private struct PendingFire
        {
            public Vector3 pos;
            public float radius;
            public float due;
            public float chance;
        }

        /// <summary>
        /// Unscaled time before which TryCallRun refuses a new run and reports the seconds left.
        /// </summary>
        private float nextAllowed;
        /// <summary>
        /// The key-clash warning runs on the first ReadKeys call only, once per component.
        /// </summary>
        private bool keyWarned;

        private readonly List<Run> runs = new List<Run>();
        private readonly List<Bomb> bombs = new List<Bomb>();
        private readonly List<PendingFire> fires = new List<PendingFire>();
        private readonly List<Leftover> leftovers = new List<Leftover>();
        /// <summary>
        /// Scratch list shared by PickCrowd, PullTowardUnits and IgniteAround. Each clears it
        /// before use, so none of them may call another while it holds results.
        /// </summary>
        private readonly List<OverhaulUnit> tmpUnits = new List<OverhaulUnit>(64);
        /// <summary>
        /// Buffer for the non-allocating sphere cast; hits past sixteen are not returned.
        /// </summary>
        private readonly RaycastHit[] castHits = new RaycastHit[16];
        /// <summary>
        /// Starts far in the past so the first run's siren passes the 25-second spacing check.
        /// </summary>
        private float lastSiren = -999f;

        // ---------------------------------------------------------------- planning

        // One release in a run's schedule; the timing is fixed when the run is planned.
        private sealed class Planned
        {
            /// <summary>
            /// along and lateral are offsets from the target in the track's frame. releaseAt is the
            /// run.along value at which the bomb drops.
            /// </summary>
            public Vector3 impact;
            public float along, lateral, releaseAt;
            public int plane;
        }

        // One plane of a run: its offset across the track, how far it trails the
        // leader, its height offset and its wobble phase.
        private sealed class Plane
        {
            public GameObject go;
            /// <summary>
            /// lateral and up are metres to the right of and above the track; back is metres the
            /// plane trails the leader along it.
            /// </summary>
            public float lateral, back, up, wobble;
            public readonly List<Transform> props = new List<Transform>();
        }

        // One bombing run: the planes, the physics, the bookkeeping.
        private sealed class Run
        {
            /// <summary>
            /// start holds only x and z (y is 0); height comes from y. dir is a flat heading and
            /// right is up crossed with it.
            /// </summary>
            public Vector3 start, dir, right, target;
            /// <summary>
            /// along is metres flown from start and length the distance at which the run ends.
            /// climb builds up only once the run is called off.
            /// </summary>
            public float y, speed, along, length, climb, nextRumble, bornUnscaled;
            public bool cancelled, dramaDone;
            /// <summary>
            /// next indexes plan, which is sorted by releaseAt; dropped counts bombs actually
            /// released.
            /// </summary>
            public int next, dropped;
            public readonly List<Planned> plan = new List<Planned>();
            public readonly List<Plane> planes = new List<Plane>();
            public GameObject audioGo;       // moves along the lead plane
            public AudioSource engine;       // engine roar, faded in and out at both ends
        }

        /// <summary>
        /// The last component to wake becomes the one the static queries read.
        /// </summary>
        private void Awake() { Instance = this; }

        /// <summary>
        /// Direction mortar shells usually come from, rerolled on each StartMortars.
        /// </summary>
        private Vector3 battery = Vector3.forward;

        /// <summary>
        /// Removes planes, bombs and blast roots if the component goes away mid-battle.
        /// </summary>
        private void OnDestroy() { ClearAll(); }

        // ------------------------------------------------------ blast ownership

        internal static bool Owns(Explosion e)
        {
            if (e == null) return false;
            // Goes by the root object's name alone, so any root carrying that name counts as this
            // mod's blast.
            Transform root = e.transform.root;
            return root != null && root.name == BlastRootName;
        }

        internal static void NoteExplode(Explosion e)
        {
            // The ids let SetOffLeftovers skip explosions that have already gone off on their own.
            if (awaiting > 0 && Owns(e)) exploded.Add(e.GetInstanceID());
        }

        // Sets off every explosion under a blast root that hasn't gone off by itself.
        private static void SetOffLeftovers(GameObject root)
        {
            if (root == null) return;
            // Inactive explosions are left out.
            foreach (Explosion e in root.GetComponentsInChildren<Explosion>(false))
            {
                // Automatic explosions, such as the fallback one SpawnBlast builds, are skipped,
                // as are those already recorded.
                if (e == null || e.automatic || exploded.Contains(e.GetInstanceID())) continue;
                // Recorded before Explode is called, so one that throws is not tried again.
                exploded.Add(e.GetInstanceID());
                try { e.Explode(); }
                catch (Exception ex) { if (errors++ < 5) Plugin.Log.LogWarning("Bomb blast: " + ex.Message); }
            }
        }

        // Whether one of this mod's blasts went off near a spot in the last second and a half.
        internal static bool IsBombBlast(Vector3 pos)
        {
            float now = Time.time;
            for (int i = recent.Count - 1; i >= 0; i--)
            {
                RecentBlast r = recent[i];
                // Within 1.5 seconds and within 3 metres (squared distance 9).
                if (now - r.time <= 1.5f && (r.pos - pos).sqrMagnitude < 9f) return true;
            }
            return false;
        }

        // Where an incoming bomb lands near a point, and how soon.
        internal static bool IncomingNear(Vector3 p, float reach, out Vector3 impact, out float eta)
        {
            // Returns the nearest qualifying bomb, measured flat with height ignored.
            impact = Vector3.zero; eta = 0f;
            AerialBombing a = Instance;
            if (a == null || a.bombs.Count == 0) return false;
            float best = float.MaxValue;
            bool any = false;
            // Reach plus the blast's own radius, counted from the impact point.
            float margin = reach + BlastRadius(5f);
            for (int i = 0; i < a.bombs.Count; i++)
            {
                Bomb b = a.bombs[i];
                if (b.dead) continue;
                float left = b.fallTime - b.t;
                // Only bombs due within 3.2 s, or overdue by at most 0.5 s, count. An overdue one
                // reports eta 0.
                if (left > 3.2f || left < -0.5f) continue;
                Vector3 d = b.impact - p; d.y = 0f;
                float sq = d.sqrMagnitude;
                if (sq < margin * margin && sq < best) { best = sq; impact = b.impact; eta = Mathf.Max(0f, left); any = true; }
            }
            return any;
        }

        // ----------------------------------------------------------------- tick

        private bool mortarOn;
        private bool mortarArmed;
        private float nextShellAt;
        private bool mortarBattle;
        private readonly List<PendingShell> shells = new List<PendingShell>();

        private void Update()
        {
            // Any exception in a frame is caught here so the component keeps ticking on later
            // frames.
            try { Tick(); }
            catch (Exception e) { if (errors++ < 5) Plugin.Log.LogWarning("Bombing: " + e); }
        }

        private void Tick()
        {
            float now = Time.time;
            for (int i = recent.Count - 1; i >= 0; i--)
                if (now - recent[i].time > 3f || recent[i].time > now) recent.RemoveAt(i);

            // Between battles the mortar key arms the mortars for the next battle; a
            // battle that starts armed starts with them falling.
            if (!OverhaulManager.InBattle)
            {
                // Clearing mortarBattle lets the next battle's first frame run the start branch
                // below.
                if (mortarBattle) { mortarBattle = false; mortarOn = false; }
                if (Cfg59.Mortars && MortarKeyDown())
                {
                    // Outside battle the key only arms or disarms; nothing falls yet.
                    mortarArmed = !mortarArmed;
                    OverhaulManager.Toast(mortarArmed ? "Mortars will fall all through the next battle" : "Mortars off");
                }
            }
            else if (!mortarBattle)
            {
                mortarBattle = true;
                // Arming is used up by one battle.
                if (mortarArmed && Cfg59.Mortars) { mortarArmed = false; StartMortars(); }
            }
            if (!OverhaulManager.InBattle)
            {
                // A battle can end mid-salvo; nothing falls once there is no battle.
                if (runs.Count > 0 || bombs.Count > 0 || leftovers.Count > 0 || fires.Count > 0 || shells.Count > 0) ClearAll();
                return;
            }
            if (Cfg59.Bombing || Cfg59.Mortars) ReadKeys();
            // Shells launched here join the bombs list before the bomb loop, so they take their
            // first step this same frame.
            TickShells();

            float dt = Time.deltaTime;
            for (int i = runs.Count - 1; i >= 0; i--)
            {
                // Walking backwards lets finished runs be removed in place.
                if (!TickRun(runs[i], dt)) { DestroyRun(runs[i]); runs.RemoveAt(i); }
            }
            for (int i = bombs.Count - 1; i >= 0; i--)
            {
                Bomb b = bombs[i];
                // TickBomb may set dead, so the flag is checked again right after.
                if (!b.dead) TickBomb(b, dt);
                if (b.dead)
                {
                    if (b.go != null) Destroy(b.go);
                    bombs.RemoveAt(i);
                }
            }

            float now2 = now;
            for (int i = fires.Count - 1; i >= 0; i--)
                if (now2 >= fires[i].due)
                {
                    PendingFire f = fires[i]; fires.RemoveAt(i);
                    // The chance is rolled against whoever is in the radius at this moment, 0.12 s
                    // after the blast.
                    IgniteAround(f.pos, f.radius, f.chance);
                }

            // Blast roots: set off shortly after they spawn, destroyed once their time is up.
            float realNow = Time.unscaledTime;
            for (int i = leftovers.Count - 1; i >= 0; i--)
            {
                Leftover lo = leftovers[i];
                // checkAt is in scaled time, while until below is in unscaled time.
                if (!lo.checkedBlast && now >= lo.checkAt)
                {
                    lo.checkedBlast = true;
                    awaiting = Mathf.Max(0, awaiting - 1);
                    // Leftover is a struct, so the changed copy has to be stored back or the check
                    // would repeat every frame.
                    leftovers[i] = lo;
                    SetOffLeftovers(lo.go);
                }
                // Roots already destroyed by something else are just dropped from the list.
                if (lo.go == null) leftovers.RemoveAt(i);
                else if (realNow >= lo.until) { Destroy(lo.go); leftovers.RemoveAt(i); }
            }
            // Once no root is awaiting its check, the recorded ids are no longer needed.
            if (awaiting == 0 && exploded.Count > 0) exploded.Clear();
        }

        private void ReadKeys()
        {
            // Defaults B, N and M apply when the config entries are missing.
            KeyCode bombKey = Cfg59.BombKeyE != null ? Cfg59.BombKeyE.Value : KeyCode.B;
            KeyCode cancelKey = Cfg59.BombCancelKeyE != null ? Cfg59.BombCancelKeyE.Value : KeyCode.N;
            if (!keyWarned)
            {
                // Only once: warn about keys that clash with other hotkeys or the game's own.
                keyWarned = true;
                WarnKeyClash(bombKey, "BombKey");
                WarnKeyClash(cancelKey, "CancelKey");
                // A clash only triggers a warning and a toast; the key keeps working.
                WarnKeyClash(Cfg59.MortarKeyE != null ? Cfg59.MortarKeyE.Value : KeyCode.M, "MortarKey");
            }
            // A cancel key equal to the bomb key is ignored.
            if (cancelKey != KeyCode.None && cancelKey != bombKey && Input.GetKeyDown(cancelKey))
                CancelAll();
            // Holding either Ctrl or the left Alt blocks the bomb key.
            if (Cfg59.Bombing && bombKey != KeyCode.None && Input.GetKeyDown(bombKey)
                && !Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl)
                && !Input.GetKey(KeyCode.LeftAlt))
                TryCallRun();
            if (Cfg59.Mortars && MortarKeyDown())
            {
                // Pressing it again stops them.
                if (mortarOn) StopMortars(); else StartMortars();
            }
        }

        // The mortar key, if it was just pressed: the same chord rules as the bomb key.
        private static bool MortarKeyDown()
        {
            KeyCode mortarKey = Cfg59.MortarKeyE != null ? Cfg59.MortarKeyE.Value : KeyCode.M;
            KeyCode bombKey = Cfg59.BombKeyE != null ? Cfg59.BombKeyE.Value : KeyCode.B;
            KeyCode cancelKey = Cfg59.BombCancelKeyE != null ? Cfg59.BombCancelKeyE.Value : KeyCode.N;
            // A mortar key equal to the bomb or cancel key never counts as pressed.
            return mortarKey != KeyCode.None && mortarKey != bombKey && mortarKey != cancelKey
                && Input.GetKeyDown(mortarKey)
                && !Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl)
                && !Input.GetKey(KeyCode.LeftAlt);
        }

        private static void WarnKeyClash(KeyCode k, string name)
        {
            if (k == KeyCode.None) return;
            string other = null;
            // A match with any of this mod's other configured hotkeys is reported first.
            if (Same(k, Cfg.KeyDebug) || Same(k, Cfg.KeyDebugFocus) || Same(k, Cfg.KeyDirector)
                || Same(k, Cfg.KeyNextShot) || Same(k, Cfg.KeyGrade) || Same(k, Cfg.KeyLetterbox)
                || Same(k, Cfg.KeyClearBlood) || Same(k, Cfg.KeyToggleAI) || Same(k, Cfg52.DuelKey))
                other = "another Cinematic Overhaul hotkey";
            else
            {
                // Keys checked as the game's battle controls.
                KeyCode[] taken = {
                    KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D, KeyCode.Q, KeyCode.E, KeyCode.Space,
                    KeyCode.F, KeyCode.C, KeyCode.G, KeyCode.T, KeyCode.Tab, KeyCode.Escape, KeyCode.Return,
                    KeyCode.LeftShift, KeyCode.LeftControl, KeyCode.LeftAlt,
                    KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5,
                    KeyCode.UpArrow, KeyCode.DownArrow };
                for (int i = 0; i < taken.Length; i++) if (taken[i] == k) { other = "one of the game's battle keys"; break; }
            }
            if (other != null)
            {
                Plugin.Log.LogWarning("Bombing run: " + name + " (" + k + ") is also " + other
                    + ". Pick another key in '37. Bombing Run'.");
                OverhaulManager.Toast("Bomb key " + k + " clashes with " + other);
            }
        }

        /// <summary>
        /// A missing entry matches nothing.
        /// </summary>
        private static bool Same(KeyCode k, ConfigEntry<KeyCode> e) { return e != null && e.Value == k; }

        private static bool Online()
        {
            try
            {
                // Running means a network session is active; a lookup that throws counts as
                // offline.
                INetworkService net = ServiceLocator.GetService<INetworkService>();
                return net != null && net.IsRunning;
            }
            catch { return false; }
        }

        // Calls off every run still dropping, and the mortars.
        private void CancelAll()
        {
            int called = 0;
            for (int i = 0; i < runs.Count; i++)
            {
                Run r = runs[i];
                // Only runs with releases still ahead are counted. A cancelled run keeps flying
                // and climbing until TickRun ends it, but drops nothing more.
                if (!r.cancelled && r.next < r.plan.Count) { r.cancelled = true; called++; }
            }
            if (called > 0) OverhaulManager.Toast(called == 1 ? "Bombing run called off" : called + " bombing runs called off");
            if (mortarOn || shells.Count > 0)
            {
                mortarOn = false;
                shells.Clear();
                // The mortar toast is shown only when no run toast was shown.
                if (called == 0) OverhaulManager.Toast("Mortars stopped");
            }
        }

        private void TryCallRun()
        {
            // Refusals come in order: multiplayer, run already inbound without repeat, MaxRuns,
            // cooldown, then a silent refusal when the live-bomb cap is full.
            if (Online()) { OverhaulManager.Toast("Bombing runs are off in multiplayer"); return; }
            float now = Time.unscaledTime;
            int inbound = 0;
            for (int i = 0; i < runs.Count; i++)
                if (!runs[i].cancelled && runs[i].next < runs[i].plan.Count) inbound++;
            bool repeat = Cfg59.BombRepeatE != null && Cfg59.BombRepeatE.Value;
            // Example: with repeat off, one inbound run blocks a new one; with repeat on, runs are
            // limited by MaxRuns instead.
            if (inbound > 0 && !repeat)
            {
                OverhaulManager.Toast("Bomber already inbound (" + Key(Cfg59.BombCancelKeyE) + " calls it off)");
                return;
            }
            if (inbound >= Cfg59.MaxRuns) { OverhaulManager.Toast("Too many bombers in the air"); return; }
            if (now < nextAllowed)
            {
                OverhaulManager.Toast("Bomber rearming: " + Mathf.CeilToInt(nextAllowed - now) + "s");
                return;
            }
            if (bombs.Count >= MaxLiveBombs) return;

            // Reads the game's bomb look and blast before any bomb is built. It retries at most
            // every 10 s until something is found.
            BombAssets.Resolve();
            Run run = PlanRun();
            if (run == null) { OverhaulManager.Toast("No target for the bombers"); return; }
            // The cooldown starts only once a run has been planned.
            nextAllowed = now + Cfg59.Cooldown;
            runs.Add(run);
            SpawnPlanes(run);
            if (Cfg59.BombSirenE == null || Cfg59.BombSirenE.Value)
            {
                // At most one siren per 25 unscaled seconds.
                if (now - lastSiren > 25f) { lastSiren = now; BombAudio.PlaySiren(); }
            }
            OverhaulManager.Toast(run.planes.Count > 1 ? "Bombers inbound" : "Bomber inbound");
        }

        private static string Key(ConfigEntry<KeyCode> e)
        {
            // Falls back to a wording when no key is set.
            return e == null || e.Value == KeyCode.None ? "the cancel key" : e.Value.ToString();
        }

        private static Camera Cam { get { return Cinematics.ActiveCamera; } }

        // The run, fixed now: every release and where it falls.
        private Run PlanRun()
        {
            Cfg59.BombTarget mode = Cfg59.BombTargetE != null ? Cfg59.BombTargetE.Value : Cfg59.BombTarget.Units;
            float spread = Cfg59.BombSpread;
            Vector3 target; bool unitTarget = mode == Cfg59.BombTarget.Units;
            if (!PickTarget(mode, spread, out target))
            {
                // If the chosen mode finds nothing, Units is tried, then ScreenCenter. Either
                // fallback marks the run as unit-targeted, so spots are later pulled toward units.
                if (!PickTarget(Cfg59.BombTarget.Units, spread, out target)
                    && !PickTarget(Cfg59.BombTarget.ScreenCenter, spread, out target)) return null;
                unitTarget = true;
            }

            Run run = new Run();
            run.target = target;
            // Each run's speed varies by up to 6% either way.
            run.speed = Cfg59.PlaneSpeed * UnityEngine.Random.Range(0.94f, 1.06f);
            run.dir = Heading(target);
            // Example: a heading of (0,0,1) gives right = (1,0,0).
            run.right = Vector3.Cross(Vector3.up, run.dir).normalized;
            run.bornUnscaled = Time.unscaledTime;

            // The planes cross in an arrow: the leader on the track, the others
            // offset to the sides and trailing back along it.
            int planeCount = Cfg59.PlaneCount;
            // With three planes: the leader sits on the track, and the wingmen sit 17 m to either
            // side, trailing 14 and 15 m behind. With two, they sit 10 m apart and the second
            // trails 9 m.
            float[] offsets = planeCount == 3 ? new[] { 0f, -17f, 17f }
                            : planeCount == 2 ? new[] { -10f, 10f } : new[] { 0f };
            float[] back = planeCount == 3 ? new[] { 0f, 14f, 15f }
                         : planeCount == 2 ? new[] { 0f, 9f } : new[] { 0f };

            // A count of zero leaves no spots, so the run comes back null.
            int n = Cfg59.BombCount;
            bool diverse = Cfg59.BombRandomE == null || Cfg59.BombRandomE.Value;
            // Metres between releases at the run's speed.
            float interval = run.speed * Cfg59.BombInterval;

            List<Vector2> pts = new List<Vector2>(n);
            if (diverse)
            {
                // Spacing along the track is a random 0.55-1.45 of the steady interval,
                // squeezed so the whole line never spans more than the spread allows,
                // and centred on the mark.
                float spanSum = 0f;
                float[] gap = new float[n];        // distance from each spot to the one before
                // Gap zero is left at 0; each other gap is measured from the spot before.
                for (int i = 1; i < n; i++) { gap[i] = interval * UnityEngine.Random.Range(0.55f, 1.45f); spanSum += gap[i]; }
                float maxSpan = Mathf.Max(spread * 2.6f, interval * 2f);
                // Example: interval 20 and five bombs give a spanSum near 80. Spread 10 makes
                // maxSpan max(26, 40) = 40, so stretch is 0.5.
                float stretch = spanSum > maxSpan ? maxSpan / spanSum : 1f;

                // Across the track: a shared tilt over the line, a slow wander from spot
                // to spot and a fresh random offset for each spot.
                float lat = UnityEngine.Random.Range(-1f, 1f) * spread * 0.55f;
                float wander = 0f;
                // Starts half the stretched span back, so the line is centred on the target before
                // jitter.
                float alongSum = -spanSum * stretch * 0.5f;
                for (int i = 0; i < n; i++)
                {
                    if (i > 0)
                    {
                        alongSum += gap[i] * stretch;
                    }
                    // u runs from -0.5 to 0.5 along the line, so lat times u tilts the line across
                    // the track.
                    float u = n > 1 ? i / (float)(n - 1) - 0.5f : 0f;
                    // A random walk across the track, kept within half the spread.
                    wander = Mathf.Clamp(wander + UnityEngine.Random.Range(-0.3f, 0.3f) * spread, -spread * 0.5f, spread * 0.5f);
                    // Three uniform draws minus 1.5, divided by 1.5, give a bell-shaped value
                    // between -1 and 1.
                    float l = (UnityEngine.Random.value + UnityEngine.Random.value + UnityEngine.Random.value - 1.5f) / 1.5f * spread * 0.55f
                              + lat * u + wander * 0.4f;
                    // Along-track jitter of up to 15% of the interval.
                    pts.Add(new Vector2(alongSum + UnityEngine.Random.Range(-0.15f, 0.15f) * interval, l));
                }
                if (unitTarget) PullTowardUnits(run, pts, spread);

                // No spot strays far to the side of the track.
                for (int i = 0; i < pts.Count; i++)
                {
                    Vector2 p = pts[i];
                    // Applied after the pull, so a pulled spot can't end up more than 1.15 spreads
                    // off the track.
                    p.y = Mathf.Clamp(p.y, -spread * 1.15f, spread * 1.15f);
                    pts[i] = p;
                }

                // Spots that sit on top of each other are pushed apart.
                for (int i = 0; i < pts.Count; i++)
                    for (int j = 0; j < i; j++)
                    {
                        Vector2 d = pts[i] - pts[j];
                        // Closer than 1.5 m (squared 2.25): moved 1.6 m directly away from the
                        // earlier spot, or in a random direction if the two coincide.
                        if (d.sqrMagnitude < 2.25f)
                            pts[i] += (d.sqrMagnitude > 1e-4f ? d.normalized : UnityEngine.Random.insideUnitCircle.normalized) * 1.6f;
                    }
            }
            else
            {
                // Example: four bombs at interval 20 sit at -30, -10, 10 and 30 along the track,
                // alternating left and right by the smaller of 1.6 m and 12% of the spread.
                float lat = Mathf.Min(1.6f, spread * 0.12f);
                for (int i = 0; i < n; i++)
                    pts.Add(new Vector2((i - (n - 1) * 0.5f) * interval, i % 2 == 0 ? -lat : lat));
            }

            // The release line has to be high enough that every bomb falls with the plane above
            // it, which means above the highest ground under it.
            float y = target.y + Cfg59.PlaneAltitude;
            List<Planned> plan = run.plan;
            float minL = float.MaxValue, maxL = float.MinValue;
            for (int i = 0; i < pts.Count; i++)
            {
                Vector3 spot = target + run.dir * pts[i].x + run.right * pts[i].y;
                Vector3 impact;
                // Ground is searched from 300 m above the target. If none is found, the spot gets
                // the target's height.
                if (!Ground(spot, target.y + 300f, out impact)) impact = new Vector3(spot.x, target.y, spot.z);
                plan.Add(new Planned { impact = impact, along = pts[i].x, lateral = pts[i].y });
                minL = Mathf.Min(minL, pts[i].x);
                maxL = Mathf.Max(maxL, pts[i].x);
                // The release height stays at least 22 m above every impact.
                y = Mathf.Max(y, impact.y + 22f);
            }
            if (plan.Count == 0) return null;
            float g = Gravity;
            // Distance a plane flies while a bomb falls the set altitude, less 5%, used as the
            // step when sampling ground along the track.
            float minDx = run.speed * FallTime(Cfg59.PlaneAltitude, g) * 0.95f;

            // Clear the highest ground along the approach and beyond the target.
            for (int i = -6; i <= 12; i++)
            {
                // Example: i runs from -6 to 12, sampling from one step of minDx plus two spreads
                // before the target to two steps past it.
                Vector3 p = target + run.dir * (i * (minDx + spread * 2f) / 6f);
                Vector3 hp;
                if (Ground(p, y + 200f, out hp)) y = Mathf.Max(y, hp.y + 25f);
            }
            run.y = y;

            // Each bomb goes to the plane nearest its lateral offset, and is released
            // as far ahead of its spot as it travels forward while it falls.
            float worst = 0f;
            for (int i = 0; i < plan.Count; i++)
            {
                Planned pl = plan[i];
                int zIdx = 0;
                for (int k = 1; k < offsets.Length; k++)
                    if (Mathf.Abs(pl.lateral - offsets[k]) < Mathf.Abs(pl.lateral - offsets[zIdx])) zIdx = k;

                pl.plane = zIdx;
                // Measured from 1.3 m below the plane, where the bomb leaves, with at least 4 m of
                // fall.
                float fall = FallTime(Mathf.Max(4f, y - 1.3f - pl.impact.y), g);
                // Example: a 5 s fall gives Spread(0.07, 5) = (1 - e^-0.35) / 0.07, about 4.22. At
                // speed 40 the bomb travels about 169 m forward, so it is released that far ahead
                // of its spot.
                float ahead = run.speed * Spread(DragH, fall);
                // Adding back is needed because a trailing plane reaches the same point back
                // metres after the leader, measured in run.along.
                pl.releaseAt = pl.along - ahead + back[zIdx];
                // worst is the farthest any release falls before the target, measured from the
                // target.
                worst = Mathf.Max(worst, (ahead - pl.along) + back[zIdx]);
            }
            // TickRun walks the plan in order with one index, so it has to be sorted by release
            // distance.
            plan.Sort((a, b) => a.releaseAt.CompareTo(b.releaseAt));

            // The run starts far enough back that the earliest release is still ahead.
            float margin = worst + 120f;
            // Shifts every release by margin, so the earliest one is 120 m after the start.
            for (int i = 0; i < plan.Count; i++) plan[i].releaseAt += margin;
            // run.along is 0 at start, which puts the target at along = margin.
            run.start = new Vector3(target.x, 0f, target.z) - run.dir * margin;
            // The run ends 240 m past the last spot plus the farthest trail, leaving room for the
            // trailing planes and the engine fade.
            run.length = margin + Mathf.Max(0f, maxL) + 240f + back[back.Length - 1];

            for (int i = 0; i < offsets.Length; i++)
                run.planes.Add(new Plane
                {
                    lateral = offsets[i], back = back[i],
                    up = i == 0 ? 0f : UnityEngine.Random.Range(-1.5f, 2.5f), wobble = UnityEngine.Random.Range(0f, 10f),
                });
            return run;
        }

        // The point the run heads for.
        private bool PickTarget(Cfg59.BombTarget mode, float spread, out Vector3 target)
        {
            target = Vector3.zero;
            Camera cam = Cam;
            switch (mode)
            {
                case Cfg59.BombTarget.Cursor:
                    if (cam == null) return false;
                    RaycastHit h;
                    // Rays reach 2000 m against BloodFX.EnvMask and ignore triggers; a miss means
                    // no target in this mode.
                    if (Physics.Raycast(cam.ScreenPointToRay(Input.mousePosition), out h, 2000f,
                        BloodFX.EnvMask, QueryTriggerInteraction.Ignore)) { target = h.point; return true; }
                    return false;
                case Cfg59.BombTarget.ScreenCenter:
                    if (cam == null) return false;
                    RaycastHit c;
                    if (Physics.Raycast(cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)), out c, 2000f,
                        BloodFX.EnvMask, QueryTriggerInteraction.Ignore)) { target = c.point; return true; }
                    return false;
                default:
                    // Units mode and any other value fall through to the crowd search.
                    return PickCrowd(spread, out target);
            }
        }

        private bool PickCrowd(float spread, out Vector3 target)
        {
            target = Vector3.zero;
            Cfg59.BombTeam team = Cfg59.BombTeamE != null ? Cfg59.BombTeamE.Value : Cfg59.BombTeam.Any;
            List<OverhaulUnit> all = OverhaulUnit.All;
            List<OverhaulUnit> alive = new List<OverhaulUnit>(all.Count);
            for (int i = 0; i < all.Count; i++)
            {
                OverhaulUnit u = all[i];
                // Units with no torso or game unit are left out here.
                if (u == null || !u.IsAlive || u.torso == null || u.unit == null) continue;
                if (TeamOk(u, team)) alive.Add(u);
            }
            if (alive.Count == 0) return false;

            Camera cam = Cam;
            float best = -1f;
            // Used if no sample finds anyone, so the target is still a live unit's position.
            Vector3 bestAt = alive[0].Position;

            // Samples a few live units and scores the crowd around each: more units
            // score higher, and a crowd the camera can see counts for more.
            int samples = Mathf.Min(alive.Count, 16);
            for (int s = 0; s < samples; s++)
            {
                Vector3 anchor = alive[UnityEngine.Random.Range(0, alive.Count)].Position;

                tmpUnits.Clear();
                OverhaulManager.Query(anchor, spread, tmpUnits);
                int count = 0;
                Vector3 sum = Vector3.zero;
                for (int i = 0; i < tmpUnits.Count; i++)
                {
                    OverhaulUnit u = tmpUnits[i];
                    if (u == null || !u.IsAlive || !TeamOk(u, team)) continue;
                    count++;
                    sum += u.Position;
                }
                if (count == 0) continue;

                // Example: 8 units give 8^1.25, about 13.5. An anchor inside the middle 90% of the
                // view and in front of the camera multiplies that by 1.6, to about 21.5, before
                // the random factor.
                float benefit = Mathf.Pow(count, 1.25f) * UnityEngine.Random.Range(0.6f, 1.4f);
                if (cam != null)
                {
                    Vector3 v = cam.WorldToViewportPoint(anchor);
                    if (v.z > 0f && v.x > 0.05f && v.x < 0.95f && v.y > 0.05f && v.y < 0.95f) benefit *= 1.6f;
                }

                // The target is the crowd's average position, not the anchor.
                if (benefit > best) { best = benefit; bestAt = sum / count; }
            }

            // Not exactly at the crowd's middle.
            Vector2 jitter = UnityEngine.Random.insideUnitCircle * spread * 0.2f;
            bestAt += new Vector3(jitter.x, 0f, jitter.y);
            // Ground is searched from 120 m above. If none is found, the raw point stands, so a
            // live crowd always gives a target.
            if (!Ground(bestAt, bestAt.y + 120f, out target)) target = bestAt;
            return true;
        }

        // --------------------------------------------------------------- release

        private static bool TeamOk(OverhaulUnit u, Cfg59.BombTeam team)
        {
            switch (team)
            {
                case Cfg59.BombTeam.Red: return u.unit.Team == Team.Red;
                case Cfg59.BombTeam.Blue: return u.unit.Team == Team.Blue;
                // Any other setting accepts every team.
                default: return true;
            }
        }

        // Pulls about half of the spots part of the way onto a live unit near them.
        private void PullTowardUnits(Run run, List<Vector2> offsets, float spread)
        {
            for (int i = 0; i < offsets.Count; i++)
            {
                // About 55% of spots are pulled; the rest stay as planned.
                if (UnityEngine.Random.value > 0.55f) continue;
                Vector3 guess = run.target + run.dir * offsets[i].x + run.right * offsets[i].y;

                tmpUnits.Clear();
                OverhaulManager.Query(guess, spread * 0.65f, tmpUnits);
                OverhaulUnit pick = null;
                int n = 0;
                for (int j = 0; j < tmpUnits.Count; j++)
                {
                    OverhaulUnit u = tmpUnits[j];
                    if (u == null || !u.IsAlive) continue;
                    // Each candidate replaces the pick with chance 1/n, so every live unit found
                    // ends up equally likely. Team is not checked here.
                    if (UnityEngine.Random.Range(0, ++n) == 0) pick = u;
                }
                if (pick == null) continue;

                Vector3 rel = pick.Position - run.target;
                // Puts the unit into the track frame (x along, y across) and adds up to 2.2 m of
                // jitter.
                Vector2 lateral = new Vector2(Vector3.Dot(rel, run.dir), Vector3.Dot(rel, run.right))
                                  + UnityEngine.Random.insideUnitCircle * 2.2f;
                // The spot moves 55 to 90% of the way onto the unit.
                offsets[i] = Vector2.Lerp(offsets[i], lateral, UnityEngine.Random.Range(0.55f, 0.9f));
            }
        }

        // Which way the plane passes the target: a typed heading if there is one,
        // otherwise mostly along the front between the two armies, else anywhere.
        private static Vector3 Heading(Vector3 target)
        {
            float typed = Cfg59.PlaneHeadingE != null ? Cfg59.PlaneHeadingE.Value : -1f;
            // A negative value means no typed heading.
            if (typed >= 0f) return Quaternion.Euler(0, typed, 0) * Vector3.forward;

            Vector3 team, side;
            if (UnityEngine.Random.value < 0.55f && TeamCentres(out team, out side))
            {
                Vector3 line = side - team;
                line.y = 0f;
                // The armies' centres must be more than 2 m apart flat (squared 4) for the front
                // to count.
                if (line.sqrMagnitude > 4f)
                {
                    Vector3 perp = Vector3.Cross(Vector3.up, line.normalized);
                    perp = Quaternion.Euler(0, UnityEngine.Random.Range(-25f, 25f), 0) * perp;
                    // Across the line between the centres, give or take 25 degrees, in either
                    // direction.
                    return UnityEngine.Random.value < 0.5f ? perp : -perp;
                }
            }
            return Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0) * Vector3.forward;
        }

        private static bool TeamCentres(out Vector3 red, out Vector3 blue)
        {
            red = Vector3.zero; blue = Vector3.zero;
            int rr = 0, rb = 0;
            List<OverhaulUnit> all = OverhaulUnit.All;
            for (int i = 0; i < all.Count; i++)
            {
                OverhaulUnit u = all[i];
                if (u == null || !u.IsAlive || u.unit == null) continue;
                // Any team other than red is summed as blue.
                if (u.unit.Team == Team.Red) { red += u.Position; rr++; }
                else { blue += u.Position; rb++; }
            }
            // Both teams must have a live unit.
            if (rr == 0 || rb == 0) return false;
            red /= rr; blue /= rb;
            return true;
        }

        // ------------------------------------------------------------ flight

        private static bool Ground(Vector3 p, float fromY, out Vector3 point)
        {
            point = p;
            RaycastHit hit;
            // The ray starts at fromY and reaches 400 m below p; on a miss, point keeps p.
            if (Physics.Raycast(new Vector3(p.x, fromY, p.z), Vector3.down, out hit, fromY - p.y + 400f,
                BloodFX.EnvMask, QueryTriggerInteraction.Ignore))
            { point = hit.point; return true; }
            return false;
        }

        /// <summary>
        /// Never below 4, so fall times stay finite even if gravity is turned off or points upward.
        /// </summary>
        private static float Gravity { get { return Mathf.Max(4f, Mathf.Abs(Physics.gravity.y)); } }

        // Where the drag above leaves a bomb: its airspeed decays exp(-k t), so it has moved
        // release speed times Spread(k, t), and it has sunk g/k (t - Spread(k, t)).
        private static float Spread(float k, float t) { return (1f - Mathf.Exp(-k * t)) / k; }
        /// <summary>
        /// Example: t 5 and g 9.81 give 196.2 × (5 - 4.42), about 114 m of fall.
        /// </summary>
        private static float Drop(float t, float g) { return g / DragV * (t - Spread(DragV, t)); }

        // How long a bomb takes to fall `h` metres, drag included: solved with Newton-Raphson
        // from a little above the drag-free fall time.
        private static float FallTime(float h, float g)
        {
            // Example: h 100 and g 9.81 give a first guess of about 4.61 s. Drop there is about
            // 97.1, and the slope (the fall speed) is about 40.3, so one step moves t to about
            // 4.68 s.
            float t = Mathf.Sqrt(2f * h / g) * 1.02f;
            for (int i = 0; i < 10; i++)
            {
                float f = Drop(t, g) - h;
                // The derivative of Drop: the bomb's downward speed at time t.
                float slope = g / DragV * (1f - Mathf.Exp(-DragV * t));
                if (slope < 0.0001f) break;
                t -= f / slope;
                if (Mathf.Abs(f) < 0.001f) break;
            }
            // No fall is treated as shorter than 0.3 s.
            return Mathf.Max(0.3f, t);
        }

        // Each plane gets its own bomber model (or an empty object when the plane is
        // hidden); one audio source rides the lead plane and carries every engine.
        private void SpawnPlanes(Run run)
        {
            bool show = Cfg59.ShowPlaneE == null || Cfg59.ShowPlaneE.Value;
            for (int i = 0; i < run.planes.Count; i++)
            {
                Plane p = run.planes[i];
                // A hidden plane still gets an object, so its position, release point and engine
                // audio keep working.
                p.go = show ? BomberModel.Build(p.props) : new GameObject("CO_Bomber");
                p.go.name = "CO_Bomber";
                PlacePlane(run, p, 0f);
            }

            run.audioGo = new GameObject("CO_BomberEngines");
            run.engine = BombAudio.Engine(run.audioGo, run.planes.Count);
            // The audio starts on the lead plane; TickRun keeps it there.
            run.audioGo.transform.position = run.planes[0].go.transform.position;
        }

        private static void PlacePlane(Run run, Plane p, float time)
        {
            if (p.go == null) return;
            // A trailing plane sits back metres behind the run's progress.
            float along = run.along - p.back;
            Vector3 pos = run.start + run.dir * along
                        + run.right * p.lateral
                        + Vector3.up * (run.y + run.climb + p.up + Mathf.Sin(time * 0.9f + p.wobble) * 0.6f);
            float bank = Mathf.Sin(time * 0.6f + p.wobble * 1.7f) * 2.2f;

            // A called-off plane pitches its nose up as it climbs away.
            float pitch = (run.cancelled ? -7f : 0f) + Mathf.Sin(time * 0.75f + p.wobble) * 0.8f;
            p.go.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(run.dir) * Quaternion.Euler(pitch, 0f, bank));
        }

        private bool TickRun(Run run, float dt)
        {
            run.along += run.speed * dt;
            // A called-off run climbs 8 m per second of game time.
            if (run.cancelled) run.climb += 8f * dt;

            float t = Time.time;
            for (int i = 0; i < run.planes.Count; i++)
            {
                Plane p = run.planes[i];
                PlacePlane(run, p, t);
                for (int j = 0; j < p.props.Count; j++)
                    if (p.props[j] != null) p.props[j].Rotate(0f, 0f, 1700f * dt, Space.Self);
            }

            // Large frames can release several bombs at once.
            while (run.next < run.plan.Count && run.along >= run.plan[run.next].releaseAt)
            {
                Planned pl = run.plan[run.next++];
                // Cancelled runs use up their plan without releasing, so next still reaches the
                // end and the run counts as done.
                if (run.cancelled) continue;
                Release(run, pl);
            }
            if (!run.dramaDone && run.next > 0 && !run.cancelled)
            {
                run.dramaDone = true;
                // Reported once per run, at the first release that isn't called off.
                if (Cfg59.CameraFx) OverhaulManager.ReportDrama(run.target, 7f);
            }

            Plane lead = run.planes[0];
            // If the lead model has gone, the audio follows the computed track position.
            Vector3 p1 = lead.go != null ? lead.go.transform.position : run.start + run.dir * run.along + Vector3.up * run.y;
            if (run.audioGo != null)
            {
                run.audioGo.transform.position = p1;
                // Engine level rises over the first 90 m and falls over the last 90 m. Example:
                // along 45 with length 500 gives 0.5.
                BombAudio.UpdateEngine(run.engine, Mathf.Clamp01(run.along / 90f) * Mathf.Clamp01((run.length - run.along) / 90f));
            }

            if (Cfg59.CameraFx && Time.unscaledTime >= run.nextRumble)
            {
                run.nextRumble = Time.unscaledTime + 0.2f;
                Camera cam = Cam;
                if (cam != null)
                {
                    float dist = Vector3.Distance(cam.transform.position, p1);
                    // Checked every 0.2 unscaled seconds within 75 m. Example: 30 m away with
                    // three planes gives 0.05 × 0.6 × 3 = 0.09.
                    if (dist < 75f) Cinematics.Shake(cam.transform.position, 0.05f * (1f - dist / 75f) * run.planes.Count);
                }
            }

            // Returning false makes Tick destroy the planes and audio.
            return run.along < run.length;
        }

        private void DestroyRun(Run run)
        {
            for (int i = 0; i < run.planes.Count; i++)
                if (run.planes[i].go != null) Destroy(run.planes[i].go);
            if (run.audioGo != null) Destroy(run.audioGo);
        }

        // ----------------------------------------------------------- bombs

        // One bomb at its release point, flying in continuous air time towards its spot.
        private void Release(Run run, Planned pl)
        {
            // At the live-bomb cap the release is lost, because TickRun has already moved past it.
            if (bombs.Count >= MaxLiveBombs) return;

            // The bomb drops from the belly of whichever plane carries it.
            Plane plane = run.planes[Mathf.Clamp(pl.plane, 0, run.planes.Count - 1)];
            float along = run.along - plane.back;
            Vector3 start = run.start + run.dir * along + run.right * (plane.lateral + UnityEngine.Random.Range(-0.25f, 0.25f))
                          + Vector3.up * (run.y + run.climb + plane.up - 1.3f);
            if (plane.go != null)
            {
                // A drop starts from where the model actually is, wobble and bank included.
                start = plane.go.transform.position - plane.go.transform.up * 1.3f + run.right * UnityEngine.Random.Range(-0.25f, 0.25f);
            }

            float g = Gravity;
            float dh = start.y - pl.impact.y;
            // Less than 2 m of drop releases nothing.
            if (dh < 2f) return;
            float fallTime = FallTime(dh, g);
            // The impact height was fixed at planning time, but the actual landing point is
            // whatever the flight meets first.
            float sp = Spread(DragH, fallTime);

            Vector3 span = pl.impact - start; span.y = 0f;
            float along2 = Vector3.Dot(span, run.dir), lat2 = Vector3.Dot(span, run.right);

            Bomb b = new Bomb();
            b.p0 = start;
            // Example: 170 m to go along the track over a 5 s fall (Spread about 4.22) gives about
            // 40.3 m/s, close to the plane speed the plan assumed.
            b.hdir = run.dir; b.hspeed = along2 / sp;
            b.ldir = run.right; b.lspeed = lat2 / sp;
            b.fallTime = fallTime;
            b.impact = pl.impact;
            b.prev = start;
            b.wobblePhase = UnityEngine.Random.Range(0f, 10f);
            b.go = BombAssets.BuildBomb(out b.model, out b.round);
            b.go.transform.position = start;
            b.go.transform.rotation = Quaternion.LookRotation(run.dir);
            b.spinAxis = UnityEngine.Random.onUnitSphere;
            b.spinRate = UnityEngine.Random.Range(40f, 160f);

            // The first bomb of a run always whistles, the others most of the time.
            if (UnityEngine.Random.value < 0.6f || run.dropped == 0) b.whistle = BombAudio.Whistle(b.go, 1f);
            run.dropped++;
            bombs.Add(b);
        }

        // -------------------------------------------------------------- mortars

        // Start the mortars raining, until stopped or the battle ends.
        private void StartMortars()
        {
            if (Online()) { OverhaulManager.Toast("Mortars are off in multiplayer"); return; }
            BombAssets.Resolve();
            mortarOn = true;
            // Every toggle-on picks a fresh battery direction.
            battery = Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0) * Vector3.forward;
            // The first shell comes 1.2 to 2.8 s later, in game time.
            nextShellAt = Time.time + UnityEngine.Random.Range(1.2f, 2.8f);
            OverhaulManager.Toast("Mortars: shells will fall all battle (" + Key(Cfg59.MortarKeyE) + " stops them)");
        }

        private void StopMortars()
        {
            mortarOn = false;
            // Queued shells are dropped, but shells already in flight keep falling.
            shells.Clear();
            OverhaulManager.Toast("Mortars stopped");
        }

        // The spot the next shell is aimed at: most near a random live soldier, the rest
        // anywhere over the area the soldiers cover.
        private bool ShellSpot(out Vector3 impact)
        {
            impact = Vector3.zero;
            float spread = Cfg59.MortarSpread;
            List<OverhaulUnit> all = OverhaulUnit.All;
            int alive = 0;
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null && all[i].IsAlive && all[i].torso != null) alive++;
            // No live soldier with a torso means no shell this time.
            if (alive == 0) return false;

            Vector3 pos;
            if (UnityEngine.Random.value < 0.75f)
            {
                int pick = UnityEngine.Random.Range(0, alive);
                OverhaulUnit mate = null;
                for (int i = 0; i < all.Count; i++)
                    if (all[i] != null && all[i].IsAlive && all[i].torso != null && pick-- == 0) { mate = all[i]; break; }
                if (mate == null) return false;
                // Within the mortar spread of that soldier.
                Vector2 o = UnityEngine.Random.insideUnitCircle * spread;
                pos = mate.Position + new Vector3(o.x, 0, o.y);
            }
            else
            {
                Vector3 centre = OverhaulManager.BattleCenter(out _);
                float reach = spread + 12f;
                for (int i = 0; i < all.Count; i++)
                    if (all[i] != null && all[i].IsAlive && all[i].torso != null)
                        reach = Mathf.Max(reach, Flat(all[i].Position - centre).magnitude + spread);
                // Capped at 120 m from the battle centre.
                Vector2 o = UnityEngine.Random.insideUnitCircle * Mathf.Min(reach, 120f);
                pos = centre + new Vector3(o.x, 0, o.y);
            }

            // Ground is searched from 200 m above; on a miss the raw spot is used.
            if (!Ground(pos, pos.y + 200f, out impact)) impact = pos;
            return true;
        }

        private static Vector3 Flat(Vector3 v) { v.y = 0; return v; }

        // Keeps the mortars raining while they are on: one salvo every 60/rate seconds
        // on average, randomised, sometimes two or three shells together.
        private void ShellTimer()
        {
            float now = Time.time;
            if (!mortarOn || now < nextShellAt) return;

            // Example: a rate of 20 per minute gives every = 3 s.
            float every = 60f / Cfg59.MortarRate;
            // Gaps follow an exponential spread, -ln(U) × every, with U at least 0.02. Example: U
            // 0.5 gives about 2.08 s. Clamped to between 0.25 s and 3.5 × every.
            nextShellAt = now + Mathf.Clamp(-Mathf.Log(Mathf.Max(0.02f, UnityEngine.Random.value)) * every, 0.25f, every * 3.5f);
            // The timer has already moved on, so a skipped salvo is not made up later.
            if (shells.Count > 30 || bombs.Count >= MaxLiveBombs) return;
            Vector3 at;
            if (!ShellSpot(out at)) return;

            float pick = UnityEngine.Random.value;
            // 8% of salvos are three shells, 22% are two and 70% are one.
            int burst = pick < 0.08f ? 3 : (pick < 0.3f ? 2 : 1);
            // The salvo comes from the battery's direction, now and then from a fresh one.
            Vector3 fixedInc = UnityEngine.Random.value < 0.15f
                ? Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0) * Vector3.forward
                : battery;
            for (int i = 0; i < burst; i++)
            {
                Vector3 spot = at;
                if (i > 0)
                {
                    // Follow-up shells land within a few metres of the first.
                    Vector2 sp = UnityEngine.Random.insideUnitCircle * 7f;
                    Vector3 gp;
                    // Ground is searched from 200 m above the first spot; on a miss the flat
                    // offset is used.
                    spot = Ground(at + new Vector3(sp.x, 0f, sp.y), at.y + 200f, out gp) ? gp : at + new Vector3(sp.x, 0f, sp.y);
                }

                shells.Add(new PendingShell
                {
                    at = now + (i == 0 ? 0f : UnityEngine.Random.Range(0.2f, 1.3f)),
                    impact = spot,
                    incoming = Quaternion.Euler(0, UnityEngine.Random.Range(-15f, 15f), 0) * fixedInc,
                });
            }
        }

        private void TickShells()
        {
            ShellTimer();
            if (shells.Count == 0) return;

            float now = Time.time;
            for (int i = shells.Count - 1; i >= 0; i--)
            {
                // Not due yet.
                if (now < shells[i].at) continue;
                PendingShell ps = shells[i]; shells.RemoveAt(i);
                // A due shell is discarded, not held, when the live-bomb cap is full.
                if (bombs.Count >= MaxLiveBombs) continue;
                LaunchShell(ps.impact, ps.incoming);
            }
        }

        // One mortar shell on a plain ballistic arc from high up behind its direction of
        // travel down to the impact point.
        private void LaunchShell(Vector3 impact, Vector3 incoming)
        {
            float g = Gravity;
            // Flight time of 1.9 to 2.5 s.
            float tt = UnityEngine.Random.Range(1.9f, 2.5f);
            // Starts 55 to 70 m up and 14 to 24 m back along the incoming direction.
            Vector3 start = impact + Vector3.up * UnityEngine.Random.Range(55f, 70f) - incoming * UnityEngine.Random.Range(14f, 24f);
            Vector3 delta = impact - start;

            Bomb b = new Bomb();
            b.mortar = true;
            b.p0 = start;
            // x = x0 + v t - g t^2 / 2 lands on the impact point at time tt.
            b.v0 = (delta + Vector3.up * (0.5f * g * tt * tt)) / tt;

            b.fallTime = tt;
            b.impact = impact;
            b.prev = start;
            b.wobblePhase = UnityEngine.Random.Range(0f, 10f);

            b.dmg = Cfg59.MortarDamage; b.rad = Cfg59.MortarRadius; b.fmul = Cfg59.MortarForce;
            // Shells burn half as often, shake the camera less and boom more quietly than bombs.
            b.fire = 0.5f; b.shake = 0.2f; b.boom = 0.6f;
            // A mortar shell is drawn smaller than a falling bomb; the bomb's own size
            // setting still picks the scale, just damped down.
            b.go = BombAssets.BuildBomb(out b.model, out b.round, Mathf.Clamp(Cfg59.BombSize * 0.4f, 0.25f, 1f));
            b.go.name = "CO_MortarShell";
            b.go.transform.position = start;
            // Facing the launch velocity until TickBomb updates it.
            b.go.transform.rotation = Quaternion.LookRotation(b.v0);
            b.spinAxis = UnityEngine.Random.onUnitSphere;
            b.spinRate = UnityEngine.Random.Range(60f, 200f);
            b.trail = BomberModel.DustTrail(b.go.transform);
            // About three shells in four whistle.
            if (UnityEngine.Random.value < 0.75f) b.whistle = BombAudio.Whistle(b.go, 0.4f);
            bombs.Add(b);
        }

        // Detaches the shell's trail on the blast and lets it fade out on its own.
        private static void DropTrail(Bomb b)
        {
            if (b.trail == null) return;
            TrailRenderer t = b.trail;
            // Cleared first, so a second call does nothing.
            b.trail = null;
            // Unparented before the shell is destroyed; otherwise the trail would go with it.
            t.transform.SetParent(null, true);
            t.emitting = false;
            // Lives long enough for the last segments to fade.
            UnityEngine.Object.Destroy(t.gameObject, t.time + 0.2f);
        }

        // One bomb's position in flight at time t after release.
        private Vector3 BombPos(Bomb b, float t, float g)
        {
            if (b.mortar)
                return b.p0 + b.v0 * t + Vector3.down * (0.5f * g * t * t);
            float s = Spread(DragH, t);
            // Closed form, so the path does not depend on the frame rate.
            return b.p0 + b.hdir * (b.hspeed * s) + b.ldir * (b.lspeed * s) + Vector3.down * Drop(t, g);
        }

        private void TickBomb(Bomb b, float dt)
        {
            // Paused frames do nothing, which also keeps vel from dividing by zero.
            if (dt <= 0f) return;
            if (b.go == null) { b.dead = true; return; }
            float g = Gravity;
            b.t += dt;
            Vector3 pos = BombPos(b, b.t, g);

            // Anything struck between the spot it was last put and this one.
            Vector3 step = pos - b.prev; float stepLen = step.magnitude;
            b.vel = step / dt;
            RaycastHit hit;
            // The cast reaches 0.15 m past the new spot.
            if (stepLen > 0.0001f && Hit(b.prev, step / stepLen, stepLen + 0.15f, out hit))
            {
                // Burst a hair off the surface, not inside it.
                Detonate(b, hit.point + hit.normal * DragV, hit.normal, hit.collider);
                return;
            }

            // Water isn't a collider: the bomb bursts on its surface with a splash.
            float wy;
            // Checked only where water zones exist; a bomb at or below the surface counts.
            if (WaterZones.Any && WaterZones.SurfaceAt(pos, out wy) && pos.y <= wy)
            {
                Vector3 wp = new Vector3(pos.x, wy, pos.z);
                // A failing splash must not stop the blast.
                try { WaterFX.Splash(wp, 3f, b.vel); } catch { }
                Detonate(b, wp, Vector3.up, null);
                return;
            }

            // Then the terrain, read from its own height field.
            Terrain ter = Terrain.activeTerrain;
            if (ter != null)
            {
                float sy = ter.SampleHeight(pos) + ter.transform.position.y;
                Vector3 tp = ter.transform.position;
                Vector3 sz = ter.terrainData.size;
                // Only inside the terrain's rectangle, and only once the bomb has sunk below the
                // sampled height.
                if (pos.x >= tp.x && pos.x <= tp.x + sz.x && pos.z >= tp.z && pos.z <= tp.z + sz.z && pos.y < sy - DragV)
                { Detonate(b, new Vector3(pos.x, sy, pos.z), Vector3.up, null); return; }
            }

            // Nothing hit it well after it should have landed: burst on ground close
            // below, or clean it up once it is far below its spot or long overdue.
            if (b.t > b.fallTime + 3f)
            {
                Vector3 gp;
                // Ground is searched from 4 m above; it bursts the bomb only if no more than 6 m
                // below.
                if (Ground(pos, pos.y + 4f, out gp) && gp.y > pos.y - 6f)
                    Detonate(b, gp, Vector3.up, null);
                else if (pos.y < b.impact.y - 40f || b.t > b.fallTime + 15f)
                    b.dead = true; // missed everything; just clean it up
            }

            b.prev = pos;
            Transform m = b.go.transform;
            m.position = pos;
            if (b.round)
            {
                // Turns about spinAxis at spinRate degrees per second of game time.
                b.spin = Quaternion.AngleAxis(b.spinRate * dt, b.spinAxis) * b.spin;
                m.rotation = b.spin;
            }
            else if (b.vel.sqrMagnitude > 0.01f)
            {
                float wob = Mathf.Sin(b.t * 9f + b.wobblePhase) * 2.5f;
                // A nose wobble of up to 2.5 degrees plus a roll of 40 degrees per second.
                m.rotation = Quaternion.LookRotation(b.vel) * Quaternion.Euler(wob, wob * 0.6f, b.t * 40f);
            }

            // The whistle starts once: shortly after a bomb's release, or in the last
            // stretch of a shell's flight.
            if (b.whistle != null && !b.whistling)
            {
                // Bombs start 0.45 s after release; shells start 1.3 s before their predicted
                // landing.
                if (b.mortar ? b.t > b.fallTime - 1.3f : b.t > 0.45f)
                {
                    b.whistling = true;
                    // Passed the time left, but never less than 0.4 s.
                    BombAudio.StartWhistle(b.whistle, Mathf.Max(0.4f, b.fallTime - b.t));
                }
            }
            // Called every frame while a whistle exists.
            if (b.whistle != null) BombAudio.SlowMo(b.whistle);
        }

        // A sphere cast along this frame's step; the nearest hit on anything solid counts.
        private bool Hit(Vector3 from, Vector3 dir, float dist, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            // A 0.22 m sphere on the default layers, ignoring triggers.
            int n = Physics.SphereCastNonAlloc(from, 0.22f, dir, castHits, dist,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool any = false;
            for (int i = 0; i < n; i++)
            {
                RaycastHit r = castHits[i];
                Collider c = r.collider;
                // Hits farther than the best one so far are skipped.
                if (c == null || r.distance > best) continue;
                // A collider already overlapping at the start reports distance 0 and a zero point,
                // so the cast's origin and its reverse direction stand in for them.
                if (r.distance <= 0f && r.point == Vector3.zero) { r.point = from; r.normal = -dir; }
                // Only solid colliders become the hit.
                if (Solid(c)) { best = r.distance; hit = r; any = true; }
            }
            return any;
        }


        private static bool Solid(Collider c)
        {
            // Terrain, anything with a rigidbody, or anything on BloodFX.EnvMask layers counts as
            // solid.
            if (c is TerrainCollider || c.attachedRigidbody != null) return true;
            if (((1 << c.gameObject.layer) & BloodFX.EnvMask) != 0) return true;
            // Otherwise the collider must have a renderer above or below it, so invisible
            // colliders let the bomb pass.
            return c.GetComponentInParent<Renderer>() != null || c.GetComponentInChildren<Renderer>() != null;
        }

        private void Detonate(Bomb b, Vector3 point, Vector3 normal, Collider hitCollider)
        {
            // A second call on the same bomb does nothing.
            if (b.dead) return;
            b.dead = true;
            // Falls back to straight down when the bomb barely moved.
            Vector3 fwd = b.vel.sqrMagnitude > 0.01f ? b.vel.normalized : Vector3.down;
            // Must come before the bomb's object is destroyed, since the trail hangs under it.
            DropTrail(b);
            if (b.go != null) { Destroy(b.go); b.go = null; }

            // Used for the fire roll if SpawnBlast throws.
            float realRadius = 5f;
            try
            {
                GameObject blast;
                realRadius = BombAssets.SpawnBlast(point, normal, fwd, out blast, b.dmg, b.rad, b.fmul);
                // The root gets a forced-burst check 0.12 s of game time later and is destroyed
                // after 25 unscaled seconds; awaiting counts it until the check runs.
                if (blast != null) { leftovers.Add(new Leftover { go = blast, until = Time.unscaledTime + 25f, checkAt = Time.time + 0.12f }); awaiting++; }
            }
            catch (Exception e) { if (errors++ < 5) Plugin.Log.LogWarning("Bomb blast: " + e); }
            // Recorded even if spawning the blast failed.
            recent.Add(new RecentBlast { pos = point, time = Time.time });
            BombAudio.Boom(point, b.boom);

            // Chance to set units in the blast on fire, a moment after it.
            if (Cfg59.FireChance * b.fire > 0f) fires.Add(new PendingFire { pos = point, radius = realRadius, due = Time.time + 0.12f, chance = Cfg59.FireChance * b.fire });
            if (Cfg59.CameraFx) Cinematics.Shake(point, b.shake);
        }

        private void IgniteAround(Vector3 pos, float radius, float chance)
        {
            // Does nothing while Cfg5.On is false.
            if (chance <= 0f || !Cfg5.On) return;
            // Live units found in the blast, plus bodies lying in it.
            tmpUnits.Clear();
            OverhaulManager.Query(pos, radius, tmpUnits);
            List<OverhaulUnit> all = OverhaulUnit.All;
            for (int i = 0; i < all.Count; i++)
            {
                OverhaulUnit u = all[i];
                if (u != null && !u.IsAlive && u.torso != null
                    && (u.Position - pos).sqrMagnitude < radius * radius && !tmpUnits.Contains(u)) tmpUnits.Add(u);
            }

            // At most four fires per blast, each unit with its own chance, higher close
            // to the centre; beasts half as often, bodies at half the odds.
            {
                int ok = 0;
                // The loop stops after four fires have actually started.
                for (int i = 0; i < tmpUnits.Count && ok < 4; i++)
                {
                    OverhaulUnit u = tmpUnits[i];
                    if (u == null || u.data == null) continue;
                    if (u.IsBeast && UnityEngine.Random.value < 0.5f) continue;
                    float closeness = Mathf.Clamp01(1f - Vector3.Distance(u.Position, pos) / Mathf.Max(0.5f, radius));
                    // Example: chance 0.5 for a unit at half the radius gives closeness 0.5, Lerp
                    // 0.575, so 0.29; a dead body gets 0.14.
                    float chanceHere = chance * Mathf.Lerp(0.15f, 1f, closeness) * (u.data.Dead ? 0.5f : 1f);
                    if (UnityEngine.Random.value >= chanceHere) continue;
                    // The fire is small unless a roll falls under FireSize × 0.5 to 1.2, higher
                    // near the centre.
                    bool tiny = UnityEngine.Random.value >= Cfg59.FireSize * Mathf.Lerp(0.5f, 1.2f, closeness);
                    bool started = FireStarter.Ignite(u, tiny, "aerial bomb");
                    if (started) ok++;
                }
            }
        }

        // ----------------------------------------------------------- blast

        // The blast radius: the typed one if set, else the game's own blast's radius
        // when it was found, else the fallback.
        internal static float BlastRadius(float fallback)
        {
            float typed = Cfg59.BlastRadiusE != null ? Cfg59.BlastRadiusE.Value : 0f;
            // Example: typed 0 and no radius read from the game return the fallback, 5 for
            // IncomingNear.
            if (typed <= 0f) typed = BombAssets.BaseRadius > 0f ? BombAssets.BaseRadius : fallback;
            // Results are kept between 0.5 and 40 m.
            return Mathf.Clamp(typed, 0.5f, 40f);
        }

        // The game's own projectile, read once: the look of the falling bomb and the
        // objects its hit spawns, which make up the blast.
        private static class BombAssets
        {
            private struct Part
            {
                public Mesh mesh;
                public Material[] mats;
                /// <summary>
                /// Placement relative to the projectile root.
                /// </summary>
                public Matrix4x4 m;
            }

            /// <summary>
            /// Set once something usable is found; from then on Resolve returns at once.
            /// </summary>
            private static bool resolved;
            /// <summary>
            /// Unscaled time of the next attempt, 10 s apart.
            /// </summary>
            private static float nextTry;
            private static Bounds bounds;
            private static bool round;
            private static string hitSound;
            private static GameObject fallbackBlast;
            private static float baseDamage;
            /// <summary>
            /// Radius of the strongest explosion taken; 0 until one is read or SpawnBlast sets its
            /// own.
            /// </summary>
            internal static float BaseRadius;
            private static Material procMat;
            private static readonly List<Part> parts = new List<Part>();
            private static readonly List<GameObject> particleKids = new List<GameObject>();
            private static Matrix4x4 particleRootInv = Matrix4x4.identity;
            /// <summary>
            /// blastObjects and blastRotations are parallel lists with matching indexes; SpawnBlast
            /// reads them pairwise.
            /// </summary>
            private static readonly List<GameObject> blastObjects = new List<GameObject>();
            private static readonly List<int> blastParticles = new List<int>();
            private static readonly List<int> blastRotations = new List<int>();
            private static int fallbackMask = -5;
            /// <summary>
            /// Reads the hit's private soundRef field through Harmony; null if the field can't be
            /// bound.
            /// </summary>
            private static readonly AccessTools.FieldRef<ProjectileHit, string> SoundRef = Ref<ProjectileHit, string>("soundRef");

            private static AccessTools.FieldRef<T, F> Ref<T, F>(string name)
            {
                // A missing field gives null instead of an exception during static setup.
                try { return AccessTools.FieldRefAccess<T, F>(name); }
                catch { return null; }
            }

            internal static void Resolve()
            {
                if (resolved || Time.unscaledTime < nextTry) return;
                nextTry = Time.unscaledTime + 10f;

                List<GameObject> projectiles = new List<GameObject>();
                try
                {
                    DM.ContentDatabase db = DM.ContentDatabase.Instance();
                    if (db != null && db.LandfallContentDatabase != null)
                        foreach (GameObject g in db.LandfallContentDatabase.GetProjectiles())
                            if (g != null) projectiles.Add(g);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Bombing: projectile list: " + e.Message); }
                // If the database gives nothing, the search falls back to loaded ProjectileHit
                // objects.
                if (projectiles.Count == 0)
                {
                    // No database: any projectile prefab loaded in memory.
                    try
                    {
                        foreach (ProjectileHit h in Resources.FindObjectsOfTypeAll<ProjectileHit>())
                            if (h != null && !h.gameObject.scene.IsValid()) projectiles.Add(h.transform.root.gameObject);
                    }
                    catch { }
                }

                // The projectiles named in the settings come first, in their order.
                GameObject look = null, blast = null;
                string[] names = Names();
                // Names are the outer loop, so earlier names win. The look and the blast may come
                // from different projectiles.
                for (int i = 0; i < names.Length; i++)
                    for (int j = 0; j < projectiles.Count; j++)
                    {
                        GameObject g = projectiles[j];
                        if (Clean(g.name) != names[i]) continue;
                        if (look == null && HasMeshes(g)) look = g;
                        if (blast == null && Strength(g) > 0f) blast = g;
                    }

                // Otherwise the strongest explosive one that isn't absurdly strong.
                if (blast == null)
                {
                    float best = 0f;
                    for (int i = 0; i < projectiles.Count; i++)
                    {
                        string n = Clean(projectiles[i].name);
                        // Only names holding one of these words qualify.
                        if (!(n.Contains("bomb") || n.Contains("cannon") || n.Contains("tank") || n.Contains("rocket")
                            || n.Contains("dynamite") || n.Contains("grenade"))) continue;
                        float s = Strength(projectiles[i]);
                        // Example: damage 300 at radius 4 scores 1200. Scores of 6000 and above
                        // are passed over.
                        if (s > best && s < 6000f) { best = s; blast = projectiles[i]; }
                    }
                }
                if (look == null)
                {
                    for (int i = 0; i < projectiles.Count; i++)
                        if (Clean(projectiles[i].name).Contains("bomb") && HasMeshes(projectiles[i])) { look = projectiles[i]; break; }
                }

                if (blast != null) TakeBlast(blast);
                else FindLooseExplosion();
                if (look != null) TakeLook(look);

                // If nothing is found at all, Resolve tries again after 10 s.
                resolved = projectiles.Count > 0 || fallbackBlast != null;
                Plugin.Log.LogInfo("Bombing run: falling bombs look like '" + (look != null ? look.name : "(the mod's own bomb)")
                    + "', blasts are '" + (blast != null ? blast.name : fallbackBlast != null ? fallbackBlast.name : "(a plain game explosion)")
                    + "' (game damage " + baseDamage.ToString("0") + ", radius " + BaseRadius.ToString("0.0") + ").");
            }

            private static string[] Names()
            {
                string typed = Cfg59.BombProjectilesE != null ? Cfg59.BombProjectilesE.Value : "";
                if (typed == null) typed = "";
                List<string> list = new List<string>();
                // Names may be split by commas or semicolons; empty ones are dropped.
                foreach (string s in typed.Split(',', ';'))
                {
                    string c = Clean(s);
                    if (c.Length > 0) list.Add(c);
                }
                return list.ToArray();
            }

            private static string Clean(string s)
            {
                // Null becomes empty; the "(Clone)" suffix, surrounding spaces and case are
                // stripped.
                return (s ?? "").Replace("(Clone)", "").Trim().ToLowerInvariant();
            }

            // Whether a transform is active up to the given root.
            private static bool ActiveIn(Transform t, Transform root)
            {
                for (; t != null; t = t.parent)
                {
                    // Any inactive object on the way up makes the transform inactive.
                    if (!t.gameObject.activeSelf) return false;
                    if (t == root) return true;
                }
                // A chain that never reaches the root counts as active.
                return true;
            }

            private static bool HasMeshes(GameObject g)
            {
                MeshFilter[] filters = g.GetComponentsInChildren<MeshFilter>(true);
                for (int i = 0; i < filters.Length; i++)
                    if (filters[i].sharedMesh != null && filters[i].GetComponent<MeshRenderer>() != null
                        && ActiveIn(filters[i].transform, g.transform)) return true;
                SkinnedMeshRenderer[] skinned = g.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                for (int i = 0; i < skinned.Length; i++)
                    if (skinned[i].sharedMesh != null && ActiveIn(skinned[i].transform, g.transform)) return true;
                return false;
            }

            // The strongest explosion a projectile's hit spawns, as damage times radius.
            private static float Strength(GameObject g)
            {
                ProjectileHit hit = g.GetComponentInChildren<ProjectileHit>(true);
                if (hit == null || hit.objectsToSpawn == null) return 0f;
                float best = 0f;
                for (int i = 0; i < hit.objectsToSpawn.Length; i++)
                {
                    ObjectToSpawn o = hit.objectsToSpawn[i];
                    if (o == null || !Usable(o.objectToSpawn)) continue;
                    Explosion[] ex = o.objectToSpawn.GetComponentsInChildren<Explosion>(true);
                    for (int j = 0; j < ex.Length; j++)
                        best = Mathf.Max(best, Mathf.Max(1f, ex[j].damage) * Mathf.Max(0.5f, ex[j].radius));
                }
                return best;
            }

            // A spawned object is usable in a blast only if it doesn't bring units,
            // moving projectiles or further hits, itself or through what it spawns.
            private static bool Usable(GameObject g)
            {
                if (g == null) return false;
                // The object is refused if it carries a unit, a mover or a projectile hit anywhere
                // below it.
                if (g.GetComponentInChildren<Unit>(true) != null || g.GetComponentInChildren<MoveTransform>(true) != null
                    || g.GetComponentInChildren<ProjectileHit>(true) != null) return false;
                // Only one level of spawned objects is checked.
                foreach (SpawnObject s in g.GetComponentsInChildren<SpawnObject>(true))
                {
                    GameObject o = s.objectToSpawn;
                    if (o == null) continue;
                    if (o.GetComponentInChildren<Unit>(true) != null || o.GetComponentInChildren<MoveTransform>(true) != null
                        || o.GetComponentInChildren<ProjectileHit>(true) != null) return false;
                }
                return true;
            }

            private static void TakeBlast(GameObject g)
            {
                blastObjects.Clear();
                blastParticles.Clear();
                blastRotations.Clear();
                ProjectileHit hit = g.GetComponentInChildren<ProjectileHit>(true);
                // Without the field, hitSound stays null and SpawnBlast plays no hit sound.
                try { hitSound = SoundRef != null ? SoundRef(hit) : null; }
                catch { hitSound = null; }
                float best = 0f;
                for (int i = 0; i < hit.objectsToSpawn.Length; i++)
                {
                    ObjectToSpawn o = hit.objectsToSpawn[i];
                    if (o == null) continue;
                    // Particle ids are kept even for entries whose object is not usable.
                    if (o.particleID != -1) blastParticles.Add(o.particleID);
                    if (!Usable(o.objectToSpawn)) continue;
                    blastObjects.Add(o.objectToSpawn);
                    blastRotations.Add((int)o.spawnRotation);
                    Explosion[] ex = o.objectToSpawn.GetComponentsInChildren<Explosion>(true);
                    for (int j = 0; j < ex.Length; j++)
                    {
                        float s = Mathf.Max(1f, ex[j].damage) * Mathf.Max(0.5f, ex[j].radius);
                        // The game damage and radius come from the strongest explosion over all
                        // usable entries.
                        if (s > best) { best = s; baseDamage = ex[j].damage; BaseRadius = ex[j].radius; }
                    }
                }
            }

            // No projectile to take the blast from: the strongest explosive prefab in memory.
            private static void FindLooseExplosion()
            {
                try
                {
                    Explosion[] all = Resources.FindObjectsOfTypeAll<Explosion>();
                    float best = 0f;
                    Explosion pick = null;
                    for (int i = 0; i < all.Length; i++)
                    {
                        Explosion e = all[i];
                        // Prefabs only: explosions in a loaded scene are skipped.
                        if (e == null || e.gameObject.scene.IsValid()) continue;
                        // Both the root's name and the explosion's own name are searched for the
                        // keywords.
                        string n = Clean(e.transform.root.name + " " + e.name);
                        if (!(n.Contains("bomb") || n.Contains("cannon") || n.Contains("tank") || n.Contains("rocket")
                            || n.Contains("dynamite") || n.Contains("grenade") || n.Contains("explo"))) continue;
                        if (!Usable(e.transform.root.gameObject)) continue;
                        float s = Mathf.Max(1f, e.damage) * Mathf.Max(0.5f, e.radius);
                        if (s > best && s < 6000f) { best = s; pick = e; }
                    }
                    if (pick != null)
                    {
                        fallbackBlast = pick.transform.root.gameObject;
                        baseDamage = pick.damage;
                        BaseRadius = pick.radius;
                        // The fallback explosion that SpawnBlast may build copies this layer mask.
                        fallbackMask = pick.layerMask.value;
                    }
                }
                catch { }
            }

            // Copies the projectile's visible meshes, and up to three plain particle
            // effects on it, in the projectile's own space.
            private static void TakeLook(GameObject g)
            {
                parts.Clear();
                particleKids.Clear();
                Transform root = g.transform;
                // Every part and particle is stored in the root's local space, so the copy does
                // not depend on where the prefab sits.
                Matrix4x4 inv = root.worldToLocalMatrix;
                bool any = false;
                Bounds b = default(Bounds);
                MeshRenderer[] renderers = g.GetComponentsInChildren<MeshRenderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    MeshFilter mf = renderers[i].GetComponent<MeshFilter>();
                    // Only enabled renderers that are active up to the root are copied.
                    if (mf == null || mf.sharedMesh == null || !ActiveIn(renderers[i].transform, root) || !renderers[i].enabled) continue;
                    Add(mf.sharedMesh, renderers[i].sharedMaterials, inv * renderers[i].transform.localToWorldMatrix, ref b, ref any);
                }
                SkinnedMeshRenderer[] skinned = g.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                for (int i = 0; i < skinned.Length; i++)
                {
                    if (skinned[i].sharedMesh == null || !ActiveIn(skinned[i].transform, root) || !skinned[i].enabled) continue;
                    Add(skinned[i].sharedMesh, skinned[i].sharedMaterials, inv * skinned[i].transform.localToWorldMatrix, ref b, ref any);
                }
                bounds = b;
                Vector3 size = b.size;
                float longest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                float shortest = Mathf.Min(size.x, Mathf.Min(size.y, size.z));
                // Example: a 1 × 1 × 1.2 box counts as round, while 0.4 × 0.4 × 1.5 does not.
                round = longest < shortest * 1.35f;

                particleRootInv = inv;
                ParticleSystem[] systems = g.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < systems.Length && particleKids.Count < 3; i++)
                {
                    GameObject o = systems[i].gameObject;
                    // The root itself, inactive objects, anything other than plain particles and
                    // repeats are skipped.
                    if (o.transform == root || !ActiveIn(o.transform, root) || !PlainParticles(o) || particleKids.Contains(o)) continue;
                    Transform parent = o.transform.parent;
                    // A system under one already taken is left out, since copying the parent
                    // brings it along.
                    if (parent == null || parent == root || !particleKids.Contains(parent.gameObject)) particleKids.Add(o);
                }
            }

            private static void Add(Mesh mesh, Material[] mats, Matrix4x4 m, ref Bounds b, ref bool any)
            {
                parts.Add(new Part { mesh = mesh, mats = mats, m = m });
                Bounds mb = mesh.bounds;
                Vector3 c = mb.center;
                Vector3 e = mb.extents;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    Vector3 w = m.MultiplyPoint3x4(corner);
                    // The first corner starts the bounds at zero size.
                    if (!any) { b = new Bounds(w, Vector3.zero); any = true; }
                    else b.Encapsulate(w);
                }
            }

            // Only particle systems and their renderers, nothing with behaviour of its own.
            private static bool PlainParticles(GameObject g)
            {
                foreach (Component c in g.GetComponentsInChildren<Component>(true))
                {
                    // A null component (a missing script) disqualifies the object.
                    if (c == null) return false;
                    if (!(c is Transform) && !(c is ParticleSystem) && !(c is ParticleSystemRenderer)) return false;
                }
                return true;
            }

            internal static GameObject BuildBomb(out Transform model, out bool isRound, float size = -1f)
            {
                GameObject go = new GameObject("CO_FallingBomb");
                model = new GameObject("model").transform;
                model.SetParent(go.transform, false);
                // A size of 0 or less means the bomb size setting.
                if (size <= 0f) size = Cfg59.BombSize;
                if (parts.Count == 0)
                {
                    isRound = false;
                    // With no copied meshes, a built-in shape is used, and it is never treated as
                    // round.
                    BuildOwnBomb(model, size);
                    return go;
                }

                isRound = round;
                Vector3 bs = bounds.size;
                float longest = Mathf.Max(0.01f, Mathf.Max(bs.x, Mathf.Max(bs.y, bs.z)));
                // Scales so the longest side equals the size. Example: a 2 m model at size 1 gives
                // 0.5, kept between 0.1 and 12.
                float scale = Mathf.Clamp(size / longest, 0.1f, 12f);
                Transform scaled = new GameObject("scaled").transform;
                scaled.SetParent(model, false);
                scaled.localScale = Vector3.one * scale;
                // Centres the model's bounds on the bomb's pivot.
                scaled.localPosition = -bounds.center * scale;
                for (int i = 0; i < parts.Count; i++)
                {
                    Part p = parts[i];
                    GameObject part = new GameObject("part");
                    part.transform.SetParent(scaled, false);
                    // The stored matrix is split into translation, rotation and scale for the new
                    // part.
                    part.transform.localPosition = p.m.GetColumn(3);
                    part.transform.localRotation = p.m.rotation;
                    part.transform.localScale = p.m.lossyScale;
                    part.AddComponent<MeshFilter>().sharedMesh = p.mesh;
                    part.AddComponent<MeshRenderer>().sharedMaterials = p.mats;
                }
                for (int i = 0; i < particleKids.Count; i++)
                {
                    try
                    {
                        GameObject kid = particleKids[i];
                        if (kid == null) continue;
                        Matrix4x4 local = particleRootInv * kid.transform.localToWorldMatrix;
                        // Each particle object is cloned under the scaled node, and its placement
                        // is reset from the stored matrix.
                        GameObject copy = UnityEngine.Object.Instantiate(kid, scaled, false);
                        copy.transform.localPosition = local.GetColumn(3);
                        copy.transform.localRotation = local.rotation;
                        copy.SetActive(true);
                        foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>()) ps.Play();
                    }
                    catch { }
                }
                return go;
            }

            // A plain finned bomb, for when the game has none to copy.
            private static void BuildOwnBomb(Transform model, float s)
            {
                // The material is made once and shared by every built-in bomb.
                if (procMat == null) procMat = BomberModel.Mat(new Color(0.22f, 0.24f, 0.17f), 0.35f, 0.25f);
                // The capsule is turned 90 degrees about x, so its length lies along the bomb's
                // forward axis.
                BomberModel.Part(model, PrimitiveType.Capsule, Vector3.zero, new Vector3(90f, 0f, 0f), new Vector3(0.34f, 0.5f, 0.34f) * s, procMat);
                for (int i = 0; i < 4; i++)
                {
                    Transform fin = BomberModel.Part(model, PrimitiveType.Cube, Vector3.zero, new Vector3(0f, 0f, 45f + i * 90f),
                        new Vector3(0.02f, 0.24f, 0.26f) * s, procMat);
                    // Four fins at 45, 135, 225 and 315 degrees about the axis, pushed 0.17 × size
                    // out and 0.42 × size back.
                    fin.localPosition = fin.localRotation * new Vector3(0f, 0.17f * s, 0f) + new Vector3(0f, 0f, -0.42f * s);
                }
            }

            // Spawns the blast under one root and sets its strongest explosion to the
            // damage and radius asked for, the others scaled alike; returns the radius.
            internal static float SpawnBlast(Vector3 point, Vector3 normal, Vector3 forward, out GameObject root,
                float damage = -1f, float radius = -1f, float force = -1f)
            {
                // The name is what Owns checks to recognise this mod's blasts.
                root = new GameObject(BlastRootName);
                root.transform.position = point;
                // Up points along the hit surface's normal, or world up when there is none.
                Quaternion up = Quaternion.LookRotation(normal.sqrMagnitude > 0.01f ? normal : Vector3.up);
                Quaternion along = Quaternion.LookRotation(forward);
                int spawned = 0;
                for (int i = 0; i < blastObjects.Count; i++)
                {
                    GameObject o = blastObjects[i];
                    if (o == null) continue;
                    Quaternion rot;
                    switch (blastRotations[i])
                    {
                        case 1: rot = along; break;                              // along the bomb's travel
                        case 2: rot = Quaternion.identity; break;
                        case 3: rot = UnityEngine.Random.rotation; break;
                        default: rot = up; break;                                // off the surface that was hit
                    }
                    UnityEngine.Object.Instantiate(o, point, rot).transform.SetParent(root.transform, true);
                    spawned++;
                }
                // The loose prefab is used only when nothing from the projectile spawned.
                if (spawned == 0 && fallbackBlast != null)
                {
                    UnityEngine.Object.Instantiate(fallbackBlast, point, up).transform.SetParent(root.transform, true);
                    spawned++;
                }

                // Only active explosions count.
                Explosion[] all = root.GetComponentsInChildren<Explosion>(false);
                if (all.Length == 0)
                {
                    // Nothing of the game's own to go off: a plain explosion of our own.
                    GameObject go = new GameObject("Explosion_Bomb");
                    go.transform.SetParent(root.transform, false);
                    Explosion x = go.AddComponent<Explosion>();
                    x.layerMask = fallbackMask;
                    x.damage = 400f;
                    x.radius = 5f;
                    x.force = 900f;
                    x.minMassCap = 20f;
                    x.protectedRigs = new List<Rigidbody>();
                    x.hitEvent = new UnityEvent();
                    // Marked automatic, so SetOffLeftovers leaves it alone.
                    x.automatic = true;
                    all = new[] { x };
                    // Gives BlastRadius a base radius when the game supplied none.
                    if (baseDamage <= 0f) { baseDamage = 400f; BaseRadius = 5f; }
                }

                Explosion main = all[0];
                for (int i = 1; i < all.Length; i++)
                    if (all[i].damage * all[i].radius > main.damage * main.radius) main = all[i];
                float dmg = damage > 0f ? damage
                    : Cfg59.BlastDamageE != null && Cfg59.BlastDamageE.Value > 0f ? Cfg59.BlastDamageE.Value : main.damage;
                float rad = radius > 0f ? radius : BlastRadius(main.radius);
                float dmgScale = main.damage > 0.01f ? dmg / main.damage : 1f;
                float radScale = main.radius > 0.01f ? rad / main.radius : 1f;
                // Example: a main explosion of 300 damage at radius 4, asked for 150 at radius 6,
                // gives scales 0.5 and 1.5. A force factor of 1 becomes √1.5, about 1.22.
                float forceScale = (force >= 0f ? force : Cfg59.BlastForce) * Mathf.Sqrt(Mathf.Max(0.25f, radScale));
                for (int i = 0; i < all.Length; i++)
                {
                    Explosion e = all[i];
                    // The main explosion takes the exact values; the others keep their ratio to
                    // it.
                    if (e == main) { e.damage = dmg; e.radius = rad; }
                    else { e.damage *= dmgScale; e.radius *= radScale; }
                    e.force *= forceScale;
                    // The team and root filters are turned off, so the blast hits every team.
                    e.ignoreTeamMates = false;
                    e.onlyTeamMates = false;
                    e.ignoreRoot = false;
                    e.onlyRoot = false;
                    if (e.protectedRigs == null) e.protectedRigs = new List<Rigidbody>();
                }

                if (blastParticles.Count > 0)
                {
                    try
                    {
                        ParticlePlayer pp = ServiceLocator.GetService<ParticlePlayer>();
                        if (pp != null)
                            for (int i = 0; i < blastParticles.Count; i++)
                                pp.PlayEffect(blastParticles[i], point, up * Vector3.forward, (SkinnedMeshRenderer)null);
                    }
                    catch { }
                }
                if (!string.IsNullOrEmpty(hitSound) && Cfg.SoundEnabled.Value)
                {
                    try
                    {
                        SoundPlayer sp = ServiceLocator.GetService<SoundPlayer>();
                        if (sp != null)
                            sp.PlaySoundEffect(hitSound, 1.2f, point, default(SoundEffectVariations.MaterialType), (Transform)null,
                                UnityEngine.Random.Range(0.85f, 1f));
                    }
                    catch { }
                }
                // The caller uses this radius for the fire roll.
                return rad;
            }
        }

        // Everything the mod set off, cleared at once.
        private void ClearAll()
        {
            for (int i = 0; i < runs.Count; i++) DestroyRun(runs[i]);
            runs.Clear();
            for (int i = 0; i < bombs.Count; i++) if (bombs[i].go != null) Destroy(bombs[i].go);
            bombs.Clear();
            for (int i = 0; i < leftovers.Count; i++) if (leftovers[i].go != null) Destroy(leftovers[i].go);
            leftovers.Clear();
            fires.Clear();
            shells.Clear();
            // The static blast records are emptied too, so a new battle starts with none.
            recent.Clear();
            exploded.Clear();
            // Reset outright, since every root it counted is gone.
            awaiting = 0;
            BombAudio.StopAll();
        }
    }
}
