/*
 * Holds this unit's overhaul state fields and runs its status effects: fire, drowning, shock
 * tremors and dirt or soot marks. V5Always is the entry point. It runs BurnTick every 0.2 s and
 * DrownTick every call while the unit lives, switches the shock X-ray on or off, and runs
 * GrimeTick at a random short interval. It then hands on to V51Always and V52Always. BurnTick and
 * DrownTick both steer the upper-body mode through StartUpper and EndUpper, and the mark helpers
 * paint through BodyWounds.Grime. ResetV5Status clears the fire, breath and grime state.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace CinematicOverhaul
{
    // Overhaul state and behaviour
    public partial class OverhaulUnit : MonoBehaviour
    {
        public float Scale = 1f;

        private float lastHitTime = -10f;
        private float standHeight = 1f;
        private float staggerTotal = 1f;

        /// <summary>
        /// Rigidbodies in this set are skipped by the thrash, tremor, soot and grime code below, so
        /// nothing pushes or paints a cut-off part.
        /// </summary>
        private HashSet<Rigidbody> severed = new HashSet<Rigidbody>();
        private List<SeverOrder> severQueue = new List<SeverOrder>();
        private List<Stump> stumps = new List<Stump>();
        private float muscleFloor = 1f;

        public readonly TacticalBrain brain = new TacticalBrain();
        private object wallSmearKey = new object();
        private object wSmearL = new object();
        private object wSmearR = new object();
        private float nerve = -1f;
        private int gunner = -1;
        private readonly List<Vector3> badSpots = new List<Vector3>(4);
        private readonly float[] eyeDist = new float[11];
        private float eyeRange = 3f;

        private float confAt = -10f, conf = 0.5f;
        private float tacHoldFor = 5f;
        private float boundWaitSince = -10f;
        private float tacBestDist = float.MaxValue;
        private float lastGuardOk = -10f;
        private float techSign = 1f;
        private int flankRole = -1; // -1 unset
        private int ambushState = -1;
        private float zombieSince = -1f;
        private int beast = -1;

        private List<int> myBlockedWeapons = new List<int>(2);

        // Weapon-discipline counters
        private float wdLastAttack = -10f;
        private float wdAttackGap = 2f;
        private float wdNoTargetSince = -1f;
        private HashSet<int> pickupFailed = new HashSet<int>();

        private float totalMass = -1f;
        private float headshotAt = -10f;
        private float lastBigHit = -10f;

        private readonly List<Fracture> fractures = new List<Fracture>();
        private readonly List<Hold> holds = new List<Hold>(2);
        private Vector3 chestLocal = Vector3.forward;
        private readonly object crawlWallKey = new object();

        // Wounds
        private readonly List<Wound> wounds = new List<Wound>();
        private float massFactor = -1f;
        private float rescueSpeed = 0.8f;
private readonly List<Grip> grips = new List<Grip>();

        private readonly List<OverhaulUnit> huntTried = new List<OverhaulUnit>(4);
        private float lastSeenAt = -100f;
        private float unreachSince = -1f;

        internal readonly List<DebugSpot> DebugSpots = new List<DebugSpot>();
        internal float DebugSpotsAt = -10f;

        private float roleCheckedAt = -100f, lastWeaponHit = -100f;
        private string roleWhy = "";

        // Opponent engagement throttle
        private float aimBlockedSince = -1f, aimLastGate = -10f;
        private int aimFrame = -1;
        private float laneHoldSince = -1f;

        private bool imSee = true;
        private float imThreatAt = -100f;
        private float imRethinkAt = -1f;

        private float worthCache = -1f;
        private float worthAt = -10f;

        // v5.1 rework state.
        private int v51FlailMode = -1;
        private float v52TorsoHeight = 1f;
        private float v52CamHeight = -1f, v52CamHeadR = -1f, v52CamMeasuredAt = -10f;
        private readonly List<Transform> v521Eyes = new List<Transform>(2);
        private int v521NoFreezeKnown = -1;
        private float v52LastCrushBlow = -10f;
        private readonly Dictionary<Rigidbody, DRig> dfRigs = new Dictionary<Rigidbody, DRig>();
        private readonly List<DOp> dfQueue = new List<DOp>();
        private int v52BPhase = -1;
        private float wbHeadUnderSince = -1f;
        private float swimDryStand = -1f;

        private float v5SpreadAt = -10f;
        private int v5Skeleton = -1;       // skeleton archetype, cached
        private int v5Medic = -1;          // healer or medic, cached
        private int v5Special = -1;        // unique boss, cached
        private float v5Tough = -1f;
        private float v5ToughAt = -10f;
        private float v5LocalAt = -10f;
        private float v5Local = 0.5f;

        // v5 fire state
        private readonly List<DamageOverTimeEffect> v5BurnFx = new List<DamageOverTimeEffect>(2);

        private void ResetV5Status()
        {
            // Drops the tracked flame effects and zeroes the fire, breath and corpse-mark
            // counters, then ResetV51 resets the rest of the state.
            v5BurnFx.Clear(); v5BurnLeft = 0; v5Burning = false;
            v5HasWaterGoal = false;
            v5Breath = 0; v5Drowning = false; v5DrownT = 0;
            v5CorpseGrime = 0;

            ResetV51();
        }

        // Called once per Always: light periodic checks for fire, breath and grime
        private void V5Always(float dt)
        {
            // Nothing runs while the overhaul is off or the body or unit data is not yet present,
            // so later code can use torso and data without checks.
            if (!Cfg5.On || torso == null || data == null) return;
            float now = Time.time;

            // Fire is checked five times a second, and the step passed in matches that interval.
            if (now >= v5NextBurnCheck) { v5NextBurnCheck = now + 0.2f; BurnTick(0.2f); }

            // Only a living unit gathers breath debt; a corpse just has its drowning flag cleared.
            if (!data.Dead) DrownTick(dt);
            else if (v5Drowning) v5Drowning = false;

            // X-ray skeleton while in a shock spasm
            bool xr = Cfg5.XRaySkeleton.Value && nmU == NmUpper.Spasm && !data.Dead && !IsBeast && !IsSkeleton && Time.time < nmUUntil;
            // Tick is called while the X-ray is wanted and also while its last result was true, so
            // it gets one more call to switch off after the spasm ends.
            if (xr || v5XRayUsed) v5XRayUsed = ShockXRay.Tick(this, xr);

            // Random 0.35 to 0.55 s gaps keep the ground checks of many units from lining up on
            // the same frame.
            if (now >= v5NextGrime) { v5NextGrime = now + UnityEngine.Random.Range(0.35f, 0.55f); GrimeTick(); }
            V51Always(dt);
            V52Always(dt);
        }

        // Burn tick: read the live flame timers, feel the water, leave soot while burning
        private void BurnTick(float step)
        {
            float want = 0f;
            // Walks backwards so RemoveAt does not skip the entry that slides into the removed
            // slot.
            for (int i = v5BurnFx.Count - 1; i >= 0; i--)
            {
                var inst = v5BurnFx[i];
                float left = V5Hooks.BurnLeft(inst);
                // An effect with no time left is reported to FireKeepAlive once and dropped from
                // the list.
                if (inst == null || left <= 0f) { FireKeepAlive.BurnEnded(inst); v5BurnFx.RemoveAt(i); continue; }
                // The unit burns for as long as its longest-lasting flame, not the sum of them.
                want = Mathf.Max(want, left);
                FireKeepAlive.Burning(inst, left); // keep the game's own burn discharge running
            }
            v5BurnLeft = want;

            bool wasBurning = v5Burning;
            // Under 0.05 s of flame left counts as out, which ends water seeking and, on the
            // falling edge, the burning panic.
            v5Burning = want > 0.05f;
            if (v5Burning) LastBurnSeen = Time.time;

            if (!v5Burning)
            {
                v5HasWaterGoal = false;
                // The burning panic is cut only on the step where burning stops, so a later panic
                // of another kind is not ended here.
                if (wasBurning && nmU == NmUpper.Burning && !data.Dead) EndUpper();
                return;
            }
            // Water puts the fire out when the torso is within 0.1 Scale of the surface, or when
            // wading with the hip missing or under 0.35 Scale below it. With Scale 2, the torso
            // must be less than 0.2 m above the surface.
            if (InWaterAny && (torso.position.y < waterTop + 0.1f * Scale ||
                               (wading && (hip == null || hip.position.y < waterTop + 0.35f * Scale))))
            {
                // Each flame is put out in the game before the list is cleared, so the effects
                // stop too and are not only forgotten.
                for (int i = 0; i < v5BurnFx.Count; i++) V5Hooks.Extinguish(v5BurnFx[i]);
                v5BurnFx.Clear();
                v5Burning = false; v5BurnLeft = 0f;
                v5HasWaterGoal = false;
                if (nmU == NmUpper.Burning) EndUpper();
                if (!data.Dead) NmSay(SayExtinguished, 0.6f);
                ImpactFX.Embers(torso.position, Scale);
                if (Dbg) Thought("Got into water: the fire is out");
                return;
            }
            BurnLookTick(step);
            float now = Time.time;
            // While burning, soot lands on one random body part every 0.5 to 0.9 s.
            if (now >= v5NextSoot && Cfg5.Grime.Value)
            {
                v5NextSoot = now + UnityEngine.Random.Range(0.5f, 0.9f);
                var rigs = BodyRigs;
                if (rigs != null && rigs.Length > 0)
                {
                    var rg = rigs[UnityEngine.Random.Range(0, rigs.Length)];
                    if (rg != null && !severed.Contains(rg))
                    {
                        // The mark starts within 0.12 Scale of the part's centre of mass and runs
                        // 0.3 Scale in a random direction.
                        Vector3 p = rg.worldCenterOfMass + UnityEngine.Random.insideUnitSphere * 0.12f * Scale;
                        BodyWounds.Grime(this, rg, p, p + UnityEngine.Random.onUnitSphere * 0.3f * Scale,
                            UnityEngine.Random.Range(0.08f, 0.15f) * Scale, Soot);
                    }
                }
            }

            // Water seeking and panic need a living, non-special unit with the upper-body system
            // on.
            if (data.Dead || IsSpecialUnit || !NmOn) return;
            if (Cfg5.BurnSeekWater.Value && WaterZones.Any && now >= v5NextWaterLook && !Mortal)
            {
                v5NextWaterLook = now + 1f;
                bool had = v5HasWaterGoal;
                Vector3 goal;
                // Search radius is the configured range, at least 2 m, times Scale, which counts
                // as at least 1. A range of 1 with Scale 0.5 still searches 2 m.
                v5HasWaterGoal = WaterZones.NearestWater(Position, Mathf.Max(2f, Cfg5.BurnWaterRange.Value) * Mathf.Max(1f, Scale), out goal);
                if (v5HasWaterGoal)
                {
                    v5WaterGoal = goal;
                    // The debug note is written only when a water goal is newly found, not on each
                    // once-a-second refresh.
                    if (Dbg && !had)
                        Thought("On fire: running for the water " + Flat(goal - Position).magnitude.ToString("0") +
                                "m away" + (goal.y < Position.y - 3f * Scale ? " (down below)" : "") +
                                (CanSeePoint(goal + Vector3.up * 0.3f) ? "" : " (out of sight)"));
                }
            }

            // Fear fit
            if (Mortal || IsBeast) { BurnPanicOther(now); return; }
            // A panic starts only when the unit is not already burning or in a spasm, not rolling
            // or airborne, off cooldown, and has more than 0.4 s of flame left.
            if (Cfg5.BurnPanic.Value && nmU != NmUpper.Burning && nmU != NmUpper.Spasm &&
                nmL != NmLower.Roll && nmL != NmLower.Airborne && now >= v5NextPanic && want > 0.4f)
            {
                // With burn phases on, the panic lasts the whole remaining burn. Otherwise it
                // lasts a random 2.8 to 5 s, cut to the remaining burn: 10 s left gives 2.8 to 5
                // s, and 1 s left gives 1 s.
                float len = BurnPhasesOn ? want : Mathf.Min(want, UnityEngine.Random.Range(2.8f, 5f));
                // The panic heads up to 120 degrees off the current facing, either way.
                StartUpper(NmUpper.Burning, len, Turn(FacingNow(), UnityEngine.Random.Range(-120f, 120f)));
                // The next panic may start only after this one ends, plus a short random gap.
                v5NextPanic = now + len + UnityEngine.Random.Range(0.05f, 0.35f);
            }
        }

        // Char level: darkens the unit towards soot
        private void ShowChar()
        {
            var col = Colors;
            if (col == null) return;
            try
            {
                // The char colour entry is built on first use and reused after that;
                // acceptWhenDead keeps the blackening on corpses.
                if (v5CharColor == null)
                    v5CharColor = new UnitColorInstance
                    {
                        colorName = "CO_Char",
                        color = new Color(0.06f, 0.045f, 0.035f, 1f),
                        acceptWhenDead = true,
                    };
                // v5CharShown records the level last applied. Any error from the colour system is
                // swallowed so charring cannot break the tick.
                col.SetColor(v5CharColor, v5Char);
                v5CharShown = v5Char;
            }
            catch { }
        }

        // While burning and moving, stay aimed at water when there is any
        private Vector3 BurnRunDir(float t, Vector3 fallback)
        {
            if (v5HasWaterGoal && Cfg5.On)
            {
                Vector3 to = Flat(v5WaterGoal - Position);
                // Within 0.2 m of the goal, flat distance, the fallback direction is used instead.
                if (to.sqrMagnitude > 0.04f)
                {
                    // During a detour the path comes from NavDir with a small wobble of up to
                    // about 7 degrees. Otherwise the unit heads straight at the water with a
                    // wobble of up to about 20 degrees, from Perlin noise of -0.5 to 0.5 times 40.
                    if (Time.time < v58DetourUntil)
                    {
                        Vector3 d = Flat(NavDir(v5WaterGoal, to.normalized));
                        if (d.sqrMagnitude > 0.0001f) return Turn(d.normalized, (Mathf.PerlinNoise(t * 1.3f, noiseSeed) - 0.5f) * 14f);
                    }
                    return Turn(to.normalized, (Mathf.PerlinNoise(t * 1.3f, noiseSeed) - 0.5f) * 40f);
                }
            }
            return fallback;
        }


        /// <summary>
        /// Line of sight from the head, or from half a Scale above the unit's position, to a point.
        /// Points closer than 0.5 m count as seen.
        /// </summary>
        private bool CanSeePoint(Vector3 p)
        {
            Vector3 o = head != null ? head.position : Position + Vector3.up * 0.5f * Scale;
            Vector3 d = p - o;
            float dist = d.magnitude;
            if (dist < 0.5f) return true;
            var hits = Physics.RaycastAll(o, d / dist, dist, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                var c = hits[i].collider;
                // Colliders on rigidbodies, such as units and loose props, never block the view;
                // only static geometry does.
                if (c == null || c.attachedRigidbody != null) continue;
                // A hit must be more than 0.6 m short of the point to block it, so the surface the
                // point lies on does not hide it.
                if (hits[i].distance < dist - 0.6f) return false;
            }
            return true;
        }
        private void DrownTick(float dt)
        {
            // With drowning off, no head, or a beast, breath debt and drowning are cleared each
            // call.
            if (!Cfg5.Drowning.Value || head == null || IsBeast)
            {
                v5Breath = 0; v5Drowning = false;
                return;
            }
            bool under = false;
            float top;
            // The head is under only while wading and a surface is found, with a margin of 0.03
            // Scale below the top.
            if (wading && WaterZones.SurfaceAt(head.position, out top))
                under = head.position.y < top - 0.03f * Scale;

            if (!under)
            {
                // Breath debt recovers four times as fast as it builds: 3 s under water clears in
                // 0.75 s.
                v5Breath = Mathf.Max(0f, v5Breath - dt * 4f);
                if (v5Drowning)
                {
                    // Coming up ends drowning at once, together with any neck-grab animation.
                    v5Drowning = false; v5DrownT = 0;
                    if (nmU == NmUpper.NeckGrab) EndUpper();
                    NmSay(SayBreath, 0.8f);
                    if (Dbg) Thought("Head above water again: breathing");
                }
                return;
            }
            v5Breath += dt;
            // Breath lasts the configured time, but never less than 1 s.
            float limit = Mathf.Max(1f, Cfg5.DrownTime.Value);
            if (!v5Drowning)
            {
                if (v5Breath < limit) return;
                v5Drowning = true; v5DrownT = 0; v5NextDrownGrab = 0;
                NmSay(SayDrowning, 0.9f);
                if (Dbg) Thought("Out of breath under water: drowning");
            }
            // Mortal units are flagged as drowning but get no struggle or water damage here.
            if (Mortal) return;
            float struggle = Mathf.Max(1f, Cfg5.DrownStruggle.Value);
            v5DrownT += dt;
            // k falls from 1 to 0 over the struggle time. With a struggle of 4 s, k is 0.5 after 2
            // s of drowning.
            float k = Mathf.Clamp01(1f - v5DrownT / struggle); // power left

            // Hands claw at the throat and at whatever is around
            float now = Time.time;
            // Throat clawing repeats every 1 to 1.8 s while more than 30 % of the power is left.
            if (NmOn && k > 0.3f && now >= v5NextDrownGrab)
            {
                v5NextDrownGrab = now + UnityEngine.Random.Range(1f, 1.8f);
                StartUpper(NmUpper.NeckGrab, UnityEngine.Random.Range(0.9f, 1.5f), FacingNow());
            }
            if (now >= v5NextDrownWeak)
            {
                v5NextDrownWeak = now + 0.3f;
                // Every 0.3 s the muscles are held between 0.04 and 0.55 strength by k, drive
                // turns to a weak random push, and attacks pause.
                HoldMuscles(Mathf.Lerp(0.04f, 0.55f, k), 0.35f, 0.3f);
                SetDrive(UnityEngine.Random.insideUnitSphere, 0.35f * k, FacingNow(), 0f, 0.35f, true, false);
                var wHand = data.weaponHandler;
                if (wHand != null) wHand.StopAttacksFor(0.4f);
            }
            if (rigs == null) CacheRigs();
            // Thrash falls with k squared: 22 at the start, 5.5 at k 0.5, and it stops below about
            // k 0.15.
            float thrash = 22f * k * k;
            if (thrash > 0.5f)
                for (int i = 0; i < rigs.Length; i++)
                {
                    var rg = rigs[i];
                    if (rg == null || rg.isKinematic || severed.Contains(rg)) continue;
                    // Only hands, knees and head are shaken, with an upward bias of 0.4.
                    if (rg == handL || rg == handR || rg == kneeL || rg == kneeR || rg == head)
                        rg.AddForce(UnityEngine.Random.onUnitSphere * thrash + Vector3.up * thrash * 0.4f, ForceMode.Acceleration);
                }

            // Lungs empty: slow, certain loss. It is drowning, not a quick kill.
            if (data.healthHandler != null && data.maxHealth > 0f)
            {
                // Drain takes 1.1 times max health per struggle time. With max health 100 and a 4
                // s struggle, that is 27.5 per second, so a full unit dies in about 3.6 s.
                float drain = data.maxHealth * (dt / struggle) * 1.1f;
                bool kills = data.health - drain <= 0f;
                // The water-damage flag and the kill flag are set only around this one hit, and
                // finally resets them even when TakeDamage throws.
                HooksV4.InWaterDamage = true;
                // ForceDie is set only for the hit that brings health to zero or below.
                if (kills) Hooks.ForceDie = true;
                try { ((Damagable)data.healthHandler).TakeDamage(drain, Vector3.zero, (Unit)null, DamageType.Default); }
                catch { }
                finally { HooksV4.InWaterDamage = false; Hooks.ForceDie = false; }
            }
        }

        // Shock tremor: weak random tugs at the ragdoll
        private void ConvulseStep(float t, float total, float env)
        {
            // env scales every push and torque, so the caller sets the tremor's strength over its
            // length.
            float s = Scale;
            if (rigs == null) CacheRigs();
            Vector3 fwd = FacingNow();
            Vector3 right = Side(fwd);
            float now = Time.time;
            // shake moves smoothly between 0.6 and 1 with Perlin noise over time.
            float shake = Mathf.Lerp(0.6f, 1f, Mathf.PerlinNoise(t * 6f, noiseSeed));
            Vector3 spine = torso.position;

            // Light pulls on the arms, a weak twitch on the head. All small, nothing launches the unit.
            if (FreeL()) Pull(handL, spine + Vector3.up * 0.12f * s - right * 0.16f * s + fwd * 0.1f * s, 110f * env * shake);
            if (FreeR()) Pull(handR, spine + Vector3.up * 0.12f * s + right * 0.16f * s + fwd * 0.1f * s, 110f * env * shake);
            if (head != null) head.AddForce((-fwd * 5f + Vector3.up * 4f) * env * shake, ForceMode.Acceleration);
            torso.AddForce(-fwd * 3f * env, ForceMode.Acceleration);

            // Continuous tremor torque on every free rigidbody
            float tq = 26f * env;
            // Each free, non-kinematic, attached rigidbody gets a random tremor torque every step.
            for (int i = 0; i < rigs.Length; i++)
            {
                var rg = rigs[i];
                if (rg == null || rg.isKinematic || severed.Contains(rg)) continue;
                rg.AddTorque(UnityEngine.Random.onUnitSphere * tq, ForceMode.Acceleration);
            }

            // Sharp jerks come every 0.06 to 0.22 s and hit two to four random parts, since the
            // integer Range excludes its upper bound.
            if (now >= v5NextJerk)
            {
                v5NextJerk = now + UnityEngine.Random.Range(0.06f, 0.22f);
                int n = UnityEngine.Random.Range(2, 5);
                for (int i = 0; i < n; i++)
                {
                    var rg = rigs[UnityEngine.Random.Range(0, rigs.Length)];
                    if (rg == null || rg.isKinematic || severed.Contains(rg)) continue;
                    rg.AddForce(UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(1.5f, 3.5f) * env, ForceMode.Impulse);
                }
                if (UnityEngine.Random.value < 0.35f)
                    torso.AddForce(Vector3.up * UnityEngine.Random.Range(1f, 2.2f) * env, ForceMode.Impulse);

                // Control is capped to a random 0.1 to 0.35 and only ever lowered here, never
                // raised.
                data.ragdollControl = Mathf.Min(data.ragdollControl, UnityEngine.Random.Range(0.1f, 0.35f));

                // Discharge sparks and occasional flinch flash on the chest
                ImpactFX.Sparks(spine + UnityEngine.Random.insideUnitSphere * 0.35f * s, s);
                if (UnityEngine.Random.value < 0.3f) ImpactFX.HitFlash(spine, 0.5f);
            }
            // No drive and no attacks while twitching
            SetDrive(Vector3.zero, 0f, fwd, 0f, 0.06f, true, false);
            var wh = data.weaponHandler;
            if (wh != null) wh.StopAttacksFor(0.25f);
        }


        /// <summary>Shock hold length, a bit longer when convulsions are on.</summary>
        private float ShockSeconds(float min, float max)
        {
            // With convulsions on, the range is raised to at least 1.3 to 2.6 s: a request for 0.5
            // to 1 s gives 1.3 to 2.6 s.
            if (Cfg5.On && Cfg5.Convulsions.Value)
                return UnityEngine.Random.Range(Mathf.Max(min, 1.3f), Mathf.Max(max, 2.6f));
            return UnityEngine.Random.Range(min, max);
        }

        // Dirt marks: occasional downward ray under a body part that is about to hit the ground or is already lying/crawling
        private void GrimeTick()
        {
            if (!Cfg5.Grime.Value || Cfg5.GrimeAmount.Value <= 0f || !OverhaulManager.InBattle) return;
            // A corpse gets marks only in its first 8 s and at most six of them.
            bool corpse = data.Dead && Time.time - DeathTime < 8f && v5CorpseGrime < 6;
            // A living unit gets marks only while limp, downed, prone, crawling or rolling.
            bool live = !data.Dead &&
                        (data.ragdollControl < 0.35f || Downed || posture == Posture.Prone || IsCrawling || nmL == NmLower.Roll);
            if (!corpse && !live) return;
            if (!ViewCull.Visible(torso.position, 3f)) return;
            // v5GrimeFrame and v5GrimeCasts allow at most six casts in one frame.
            if (Time.frameCount != v5GrimeFrame) { v5GrimeFrame = Time.frameCount; v5GrimeCasts = 0; }
            if (v5GrimeCasts >= 6) return;
            float amt = Mathf.Clamp(Cfg5.GrimeAmount.Value, 0f, 3f);
            // Chance per tick: a moving live unit at amount 1 gets 0.45 × 1 × 1.4 = 0.63, and a
            // still corpse at amount 3 gets 0.6 × 1.5 × 0.6 = 0.54.
            float p = (live ? 0.45f : 0.6f) * Mathf.Min(1.5f, amt) * (torso.velocity.sqrMagnitude > 0.5f ? 1.4f : 0.6f);
            if (UnityEngine.Random.value > p) return;
            var rigs = BodyRigs; if (rigs == null || rigs.Length == 0) return;
            var rg = rigs[UnityEngine.Random.Range(0, rigs.Length)];
            if (rg == null || severed.Contains(rg)) return;
            v5GrimeCasts++;
            Vector3 wpos = rg.worldCenterOfMass;
            // The ray starts 0.05 Scale above the part's centre and reaches 0.3 Scale down, so
            // only parts at or near the ground get marked.
            if (!Physics.Raycast(wpos + Vector3.up * 0.05f * Scale, Vector3.down, out RaycastHit hit, 0.3f * Scale,
                                 Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) return;
            // Only static ground that is not water leaves a mark.
            if (hit.collider == null || hit.collider.attachedRigidbody != null) return;
            if (WaterZones.IsWater(hit.collider)) return;
            // The mark sits at ground height straight under the part and smears downward.
            Vector3 sp = new Vector3(wpos.x, hit.point.y, wpos.z);
            Color c = UnityEngine.Random.value < 0.55f ? DirtMud : DirtDust;
            BodyWounds.Grime(this, rg, sp, sp + Vector3.down * 0.3f * Scale,
                UnityEngine.Random.Range(0.08f, 0.15f) * Scale, c);
            if (corpse) v5CorpseGrime++;
        }

        // Blast dirt
        internal void BlastGrime(Vector3 pos, float k)
        {
            // Blasts weaker than 0.2 leave no mark, and those above 0.6 leave soot instead of
            // dust.
            if (!Cfg5.On || !Cfg5.Grime.Value || k < 0.2f || torso == null) return;
            var rg = ClosestRig(pos);
            if (rg == null) return;
            Vector3 o = pos - rg.worldCenterOfMass;
            // If the blast lands on the part's centre, the mark faces up.
            o = o.sqrMagnitude > 0.0001f ? o.normalized : Vector3.up;
            Vector3 sp = rg.worldCenterOfMass + o * 0.1f * Scale;
            BodyWounds.Grime(this, rg, sp, pos, UnityEngine.Random.Range(0.1f, 0.18f) * Scale, k > 0.6f ? Soot : DirtDust);
            // Blasts above 0.5 add a dust mark on the head or the torso 60 % of the time.
            if (k > 0.5f && UnityEngine.Random.value < 0.6f)
            {
                var t = head != null && UnityEngine.Random.value < 0.5f ? head : torso;
                BodyWounds.Grime(this, t, t.worldCenterOfMass + o * 0.1f * Scale, pos,
                    UnityEngine.Random.Range(0.08f, 0.14f) * Scale, DirtDust);
            }
        }

        // Heavy landing: dirt on a knee
        internal void LandGrime()
        {
            if (!Cfg5.On || !Cfg5.Grime.Value) return;
            // A random knee gets mud, stroked downward from just below its centre; a missing knee
            // gets nothing.
            var rg = UnityEngine.Random.value < 0.5f ? kneeL : kneeR;
            if (rg == null) return;
            Vector3 sp = rg.worldCenterOfMass;
            BodyWounds.Grime(this, rg, sp - Vector3.up * 0.08f * Scale, sp - Vector3.up * 0.4f * Scale,
                UnityEngine.Random.Range(0.1f, 0.16f) * Scale, DirtMud);
        }
    }
}
