using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace CinematicOverhaul
{
    /// <summary>
    /// Attached to every Entity Model. Owns the "manual" body: the mortal being, the
    /// creatures that bypass vanilla's level-gated Brain, the scripted choreography.
    /// </summary>
    public partial class OverhaulUnit : MonoBehaviour
    {
        // ===============================================================
        // ---- v5.1: BURN FLAIL ---------------------------------------------------
        // ===============================================================
        private void BurnFlailStep(float t, float total, float env)
        {
            bool burn = BurnPhasesOn;
            // ---- v5.2(I): the burn phases get the first say ---
            if (burn && BurnPhaseStep(t, total, env)) { return; }
            float s = Scale;
            float vio = Cfg5.On
                ? Mathf.Clamp(Cfg5.BurnFlail.Value, 0f, 2f) : 1f;
            // ---- v5.2(H): severity drive.
            vio *= BurnViolenceMul;
            Vector3 fwd = FacingNow();
            Vector3 side = Side(fwd);
            float now = Time.time;

            // The flail LIVES: a seeded noise field holds each direction over time
            // (Perlin over t, NOT per-frame random) while the limbs chatter fast around it.
            float n = Mathf.PerlinNoise(t * 0.8f, nmLSeed + noiseSeed) - 0.5f;
            Vector3 heading = BurnRunDir(t, Turn(nmUDir.sqrMagnitude > 0.01f ? nmUDir : fwd, n * 220f));

            // ---- v5.1: five flail modes, picked at random and held for a moment.
            int mode;
            // A negative mode means none is picked yet; the mode is only re-rolled once its hold
            // time runs out, never per frame.
            if (v51FlailMode < 0 || now >= v51FlailModeUntil)
            {
                int pick = Random.Range(0, 5);                                  // 0 in-place 1 windmill 2 face-clawing 3 agony 4 ground
                // Adding 1 to 4 modulo 5 always lands on a different mode, so a re-roll never
                // repeats the last one; the mild-burn override below may still pick 0 again.
                if (pick == v51FlailMode) pick = (pick + Random.Range(1, 5)) % 5;
                if (vio < 0.6f && Random.value < 0.5f) pick = 0;                    // a mild burn mostly stays in place
                // Holds are freed before the new mode takes over, so grabs from face-clawing do
                // not carry into other modes.
                ReleaseHolds();                                                     // a mode change frees whatever it holds
                v51FlailMode = pick;
                v51FlailModeUntil = now + Random.Range(0.5f, 1.15f)
                    / Mathf.Lerp(0.85f, 1.3f, vio * 0.5f);
                v51FlailSeed = Random.value * 100f;
                if (Random.value < 0.45f) NmSay(SayBurnScream, 0.6f);
                // without the burn phases the drop is rolled here
                if (!burn) BurnMaybeDrop();
            }
            mode = v51FlailMode;
            // run weight: the wanderers run most, the groundlocked flail in place
            float runW = mode == 4 ? 0.4f : mode == 2 ? 0.5f : 1f;
            if (v5HasWaterGoal) runW = 1f;                   // a water goal always runs
            // Running blind happens only in burn phase 0 with the run option on; it then forces a
            // full run along the blind heading.
            bool blind = burn && v52BPhase == 0 && Cfg54.RunOn;
            if (blind) { heading = BurnRunDir(t, BlindHeading(now, fwd)); runW = 1f; }
            SetDrive(heading, runW, heading, 320f + 120f * (BurnViolenceMul - 1f),
                0.15f, true, runW > 0.9f || BurnViolenceMul > 1.3f);
            // An obstacle step ends the frame early, so no limb or stumble forces are added while
            // it is handled.
            if (BurnObstacleStep(heading, vio)) { return; }

            Vector3 pos = torso.position;
            Vector3 headP = head != null ? head.position : pos + Vector3.up * 0.30f * s;
            Vector3 hipP = hip != null ? hip.position : pos - Vector3.up * 0.30f * s;
            // env is floored at 0.6 here so the hand pull stays firm as the effect fades; at vio 1
            // and env 0.3 the gain is 130 * 0.6 = 78.
            float gain = (80f + 50f * vio) * Mathf.Max(env, 0.6f);

            // ---- v5.1: THRASH PASS — a body that has gone down thrashes on the floor.
            if (BurnThrashOnGround(t, vio, s)) return;

            bool fL = FreeL(), fR = FreeR();
            switch (mode)
            {
                case 0:   // "in-place flail": hands dancing about its own body — chest,
                    // mouth, groin, out to the side — but staying PUT
                    float spd = 6.5f + 2.0f * vio;
                    // Half the hand speed steps through the four zones; the seed offsets the start
                    // so units do not move in lockstep.
                    int zone = (int)(t * spd * 0.5f + v51FlailSeed) % 4;
                    Vector3 dance =
                        zone == 0 ? pos + fwd * 0.14f * s                               // chest
                      : zone == 1 ? headP + fwd * 0.10f * s                             // head/mouth
                      : zone == 2 ? hipP + fwd * 0.12f * s - Vector3.up * 0.15f * s    // groin/knee-height
                      : pos + side * 0.2f * s * (v51FlailSeed > 50f ? 1f : -1f);       // free-hanging out
                    float phase = Mathf.Sin(t * spd * Mathf.PI);   // alternate hands
                    Vector3 bob = fwd * 0.3f * s + Vector3.up * 0.15f * s;
                    if (fL) Pull(handL, dance - side * 0.08f * s + (phase > 0 ? Vector3.zero : bob - side * 0.2f * s), gain * 1.3f);
                    if (fR) Pull(handR, dance + side * 0.08f * s + (phase < 0 ? Vector3.zero : bob + side * 0.2f * s), gain * 1.3f);
                    break;

                case 1:   // "arms windmill" — plus jerk-spin about the body's own vertical
                    float wm = t * (11f + 4f * vio) + v51FlailSeed;
                    Vector3 shoulders = pos + Vector3.up * 0.18f * s;
                    if (fL) Pull(handL, shoulders - side * 0.32f * s
                        + (Vector3.up * Mathf.Cos(wm) + fwd * Mathf.Sin(wm)) * 0.45f * s, gain * 1.4f);
                    if (fR) Pull(handR, shoulders + side * 0.32f * s
                        + (Vector3.up * Mathf.Cos(wm + 2.4f) + fwd * Mathf.Sin(wm + 2.4f)) * 0.45f * s, gain * 1.4f);
                    torso.AddTorque(Vector3.up * Mathf.Sin(t * 9f) * 14f * vio * env, ForceMode.Acceleration);
                    break;

                case 2:   // "face-clawing" — hands drag at the face
                    if (head != null)
                    {
                        GrabAt(handL, fL, head, headP - side * 0.08f * s + fwd * 0.06f * s, env);
                        GrabAt(handR, fR, head, headP + side * 0.08f * s + fwd * 0.06f * s, env);
                        float jerk = Mathf.Sin(t * 7f);
                        head.AddForce((-fwd * jerk * 9f + Vector3.up * 3f) * vio * env, ForceMode.Acceleration);
                        torso.AddForce(fwd * -jerk * 5f * vio * env, ForceMode.Acceleration);
                    }
                    break;

                case 3:   // "eye-starring agony"
                    Vector3 ctr = headP + Vector3.up * 0.32f * s;
                    float eyeT = t * 14f + v51FlailSeed;
                    if (fL) Pull(handL, ctr - side * (0.28f + 0.12f * Mathf.Sin(eyeT)) * s
                        + fwd * 0.12f * Mathf.Cos(eyeT * 1.3f) * s + Random.insideUnitSphere * 0.07f * s, gain * 1.3f);
                    if (fR) Pull(handR, ctr + side * (0.28f + 0.12f * Mathf.Sin(eyeT + 2f)) * s
                        + fwd * 0.12f * Mathf.Cos(eyeT * 1.3f + 1f) * s + Random.insideUnitSphere * 0.07f * s, gain * 1.3f);
                    if (head != null) head.AddForce(side * Mathf.Sin(t * 16f) * 12f * vio * env
                        + Vector3.up * 3f * env, ForceMode.Acceleration);
                    torso.AddTorque(fwd * Mathf.Sin(t * 6f) * 10f * vio * env, ForceMode.Acceleration);
                    break;

                default:  // mode 4 — "on the ground going through it": facedown behaviour
                    {
                        torso.AddForce((fwd * 6f + Vector3.down * 7f) * env, ForceMode.Acceleration);
                        if (head != null) head.AddForce((fwd * 4f + Vector3.down * 6f) * env, ForceMode.Acceleration);
                        // hands reach for the legs, alternating
                        float kick = Mathf.Sin(t * (9f + 3f * vio));
                        Vector3 bl = (legL != null ? legL.position : hipP - side * 0.1f * s) + fwd * 0.1f * s;
                        Vector3 br = (legR != null ? legR.position : hipP + side * 0.1f * s) + fwd * 0.1f * s;
                        if (fL) Pull(handL, bl + Vector3.up * (kick > 0f ? 0.14f : 0f) * s, gain * 1.2f);
                        if (fR) Pull(handR, br + Vector3.up * (kick < 0f ? 0.14f : 0f) * s, gain * 1.2f);
                    }
                    break;
            }

            // body-wide jitter — twitching, not dancing
            if (head != null) head.AddForce(Random.insideUnitSphere * 9f * vio * env, ForceMode.Acceleration);
            torso.AddTorque(Random.onUnitSphere * 7f * vio * env, ForceMode.Acceleration);

            // ---- v5.1: the STUMBLE CYCLE — random, frequent, AS A STATE ("periodic
            // stumbling around" is a continuing behaviour, not a one-shot). Slower
            // while running blind.
            if (now >= v51NextStumble)
            {
                v51NextStumble = now + Random.Range(0.8f, 2f)
                    / Mathf.Max(0.4f, vio) * (blind ? 1.8f : 1f);
                if (data.isGrounded && Random.value < 0.75f && vio > 0.2f)
                {
                    // Min keeps an already slacker body slack; the stumble only ever lowers
                    // control.
                    data.ragdollControl = Mathf.Min(data.ragdollControl,
                        Random.Range(0.55f, 0.8f));                                 // GO SLACK — crumple
                    torso.AddForce(Turn(fwd, Random.Range(-100f, 100f))
                        * Random.Range(0.8f, 1.8f) * (blind ? 0.6f : 1f)
                        * Mathf.Sqrt(Mathf.Max(0.3f, s)),
                        ForceMode.VelocityChange);                                   // stagger — then attempt
                    // Muscles are held only when the unit is allowed to fall and no no-fall timer
                    // is running.
                    if (Random.value < 0.1f && data.canFall && data.cantFallForSeconds <= 0f) HoldMuscles(0.3f, 0.12f, 0.5f);
                }
            }

            // the flail is not an attack.
            if (data.weaponHandler != null) data.weaponHandler.StopAttacksFor(0.3f);

            if (now >= burnFxAt) { burnFxAt = now + 0.1f; ImpactFX.Embers(pos + UnityEngine.Random.insideUnitSphere * 0.25f * s, s); }
            if (now >= nmUNext) { nmUNext = now + UnityEngine.Random.Range(1f, 1.8f); NmSay(Random.value < 0.5f ? SayBurning : SayBurnScream, 0.5f); }
        }

        // ===============================================================
        // ---- v3: THE ARMOURY (physics & damage) ---------------------------------
        // ===============================================================
        // v5.2(A): proximity DAZE for blast detonations (Cfg5.DazeFalloff) —
        // 1 at the bodies, falling to 0 beyond the ring edge, smooth through it.
        internal float BlastDazeDistance(Vector3 pos, float radius)
        {
            if (!Cfg5.On || Cfg5.DazeFalloff == null || torso == null) return 1f;
            float amt = Mathf.Clamp(Cfg5.DazeFalloff.Value, 0f, 3f);
            if (amt <= 0f) return 1f;
            float range = radius > 0f ? radius : 2.5f;
            // Dividing the distance by the range scale makes the circle reach further: at scale 2
            // a body 6 m away counts as 3 m.
            float d = Vector3.Distance(torso.position, pos) / DazeRangeMul;
            float near = range * 0.7f + 0.5f * Scale;                       // full-daze circle
            // Stronger falloff pulls the far edge in: at amt 0 it is 3.2 times the radius plus
            // 2.5, at amt 2 or more 1.4 times plus 2.5.
            float far = range * Mathf.Lerp(3.2f, 1.4f, Mathf.Clamp01(amt * 0.5f)) + 2.5f;
            // A higher amt gives a steeper curve, so the daze drops off faster past the full-daze
            // circle.
            return Mathf.Pow(Mathf.Clamp01(1f - Mathf.InverseLerp(near, far, d)), 0.5f + 1.2f * amt);
        }

        /// <summary>2.2(I): Cfg52.DazeRange scales how FAR the daze circle
        /// reaches. 1 = v5.1.</summary>
        private static float DazeRangeMul
        {
            get { return Mathf.Clamp(Cfg52.DazeRange != null
                ? Cfg52.DazeRange.Value : 1f, 0.1f, 3f); }
        }

        // v5.2(B): proximity DAZE for non-blast hits, by the attacker's distance.
        // Returns a MULTIPLIER: 1 when far away, unknown or disabled, down to a
        // floor of 0.06 close by.
        internal float HitDazeDistance(HitKind kind)
        {
            if (!Cfg5.On || Cfg5.DazeFalloff == null || torso == null) return 1f;
            float amt = Mathf.Clamp(Cfg5.DazeFalloff.Value, 0f, 3f);
            if (amt <= 0f) return 1f;
            DataHandler attacker = HitContext.Has ? HitContext.AttackerData : null;
            float dist;
            // A unit hit by its own attack does not count as its own attacker; that case falls to
            // the kind checks.
            if (attacker != null && attacker.mainRig != null && attacker != data)
            {
                dist = Vector3.Distance(attacker.mainRig.position, torso.position);
            }
            else if (kind == HitKind.Bullet || kind == HitKind.Pierce)
            {
                // launch/gun shot — attacker is the SPAWNER, legitimately far:
                // far-field, exactly like a blast
                dist = 20f;
            }
            else
            {
                // melee/flail with NO parseable attacker: unknown range — full charge
                return 1f;
            }
            dist /= DazeRangeMul;
            float near = 3.5f * Mathf.Max(1f, Scale);
            float far = Mathf.Lerp(45f, 16f, Mathf.Clamp01(amt * 0.5f));
            float prox = 1f - Mathf.InverseLerp(near, far, dist);
            // Close hits keep at least 6% and far ones reach 100%; at amt 1 the far edge is about
            // 30.5 m.
            return Mathf.Lerp(0.06f, 1f, Mathf.Pow(Mathf.Clamp01(prox), 0.6f + 0.9f * amt));
        }

        // ===============================================================
        // ---- V5.1: ATHLETIC DUEL — STANDOFF + SQUINT + CHARGE ------------------
        // ===============================================================
        /// <summary>Run the standoff for one frame. Returns TRUE when the movement
        /// decision is overridden (caller skips its own SetDrive).</summary>
        private bool DuelStandoffStep(float now)
        {
            OverhaulUnit foe;
            int phase = Cinematics.DuelPhaseFor(this, out foe);
            if (phase == 0 || foe == null || foe.torso == null)
            {
                v51ChargeReady = false;
                return false;
            }
            Vector3 toFoe = FlatTo(Position, foe.Position);
            if (toFoe == Vector3.zero) toFoe = FacingNow();
            WeaponHandler wh = data.weaponHandler;

            if (phase == 1)
            {
                // 2.2(L): a MELEE unit that is ALREADY engaged is left to OWN its
                // steering; driving it anyway made it swing past the foe and whiff.
                if (DuelOwnSteering)
                {
                    if (wh != null) wh.StopAttacksFor(0.3f);
                    v51SquintUntil = now + 0.3f;
                    return true;
                }
                // STANDOFF: hold still facing the foe, no attacks.
                SetDrive(Vector3.zero, 0f, toFoe, 220f, 0.12f, true, false);
                if (wh != null) wh.StopAttacksFor(0.3f);
                v51SquintUntil = now + 0.3f;
                v5TauntUntil = 0f;
                v5FeintUntil = 0f;
                torso.AddForce(toFoe * 1.2f, ForceMode.Acceleration);
                return true;
            }

            // ---- THE RELEASE: both squint, then the CHARGE --------
            v51SquintUntil = now + 0.2f;
            // The weapon primer, dust and thud run once per release; the flag resets only when the
            // duel phase ends.
            if (!v51ChargeReady)
            {
                v51ChargeReady = true;
                // the charge's natural followup is THE SWING: the weapon is made ready
                Weapon w = MainWeapon;
                // Max means the weapon is never set back; it is put within 0.05 s of its cooldown.
                if (w != null) w.internalCounter = Mathf.Max(w.internalCounter,
                    w.internalCooldown - 0.05f);
                Vector3 kp = kneeL != null ? kneeL.position : Position;
                if (!NoDust) ImpactFX.Slam(new Vector3(kp.x, hip != null
                    ? hip.position.y - standHeight : kp.y, kp.z), 0.55f);
                Sfx.Play(Sfx.Kind.Thud, kp, 0.7f, 0f);
            }
            if (brain.IsRanged || DuelOwnSteering) return false;   // steers its own slot
            Vector3 foeFace = Flat(foe.Position - Position);
            // Within 85% of reach the unit's own steering takes over, so the charge never
            // overshoots into a whiff.
            if (foeFace.magnitude <= Reach * 0.85f) return false;   // in reach -> its own slot
            // the charge: drive straight at the foe
            SetDrive(toFoe, 1f, toFoe, 500f, 0.12f, true, true);
            if (now >= v51NextChargeDust && !NoDust)
            {
                v51NextChargeDust = now + 0.08f;
                Rigidbody knee = UnityEngine.Random.value < 0.5f ? kneeL : kneeR;
                if (knee != null && BloodFX.GroundBelow(knee.position + Vector3.up * 0.2f * Scale, 0.6f * Scale,
                    out var p, out var n)) ImpactFX.Kick(p, n, -toFoe * 4f + Vector3.down);
            }
            return true;
        }

        /// <summary>The squint face: googly eyes freeze, eyelids drop to slits, brows
        /// knit, a strain eye opens under the brows. Close the instant it ends.</summary>
        private void ShowSquint(EyeRig r, GooglyEye eye, float side, bool open, bool brows, float now)
        {
            if (r.openT != null)
            {
                Vector3 o = r.openScale;
                // The open eye is squashed to 36% height and widened 8% to read as a slit.
                r.openT.localScale = new Vector3(o.x * 1.08f, o.y * 0.36f, o.z);
            }
            if (r.pupil != null) r.pupil.localScale = r.pupilScale * 0.9f;
            eye.eyeTarget = r.baseTarget;          // fixate
            SetActive(r.brow, open);
            SetActive(r.lid, open);
            SetActive(r.strain, open);
            if (open && r.strain != null)
            {
                float pup = r.radius * 0.9f * (1f + 0.12f * Mathf.Sin(now * 17f + (r.left ? 0f : 2.1f)));
                r.strain.transform.localPosition = new Vector3(r.centre.x - side * r.radius * 1.05f,
                    r.centre.y + r.radius * 0.05f, r.frontZ);
                r.strain.transform.localRotation = Quaternion.Euler(0f, side > 0f ? 180f : 0f, 0f);
                r.strain.transform.localScale = new Vector3(pup, pup, pup);
            }
            if (open)
            {
                float wob = Mathf.Sin(now * 23f + (r.left ? 0f : 1.7f)) * r.radius * 0.012f;
                r.brow.transform.localPosition = new Vector3(r.centre.x - side * r.radius * 0.05f,
                    r.centre.y + r.radius * 0.4f + wob, r.frontZ);
                r.brow.transform.localRotation = Quaternion.Euler(0f, 0f, -14f * side);   // dramatic angle
                r.lid.transform.localPosition = new Vector3(r.centre.x,
                    r.centre.y - r.radius * 0.4f - wob, r.frontZ);
                r.lid.transform.localRotation = Quaternion.Euler(0f, 0f, 180f + 5f * side);
            }
        }

        /// <summary>One shared strain material: the vanilla eye shader, deep red,
        /// readable at a glance. Cached.</summary>
        private static Material StrainMat(Material basis)
        {
            if (strainMat == null && basis != null)
            {
                strainMat = new Material(basis);
                strainMat.name = "CO_EyeStrain";
                if (strainMat.HasProperty("_Color"))
                    strainMat.color = new Color(0.55f, 0.03f, 0.04f, 1f);
            }
            // When no base material is given, null is returned and nothing is cached, so a later
            // call can still build it.
            return strainMat ?? basis;
        }

        // ===============================================================
        // ---- v5.1: WALK ASSIST (foot-glide discouragement) ----------------------
        // ===============================================================
        /// <summary>Per unit kind: whether it slides along without stepping. Those
        /// (or everyone, by config) get an assisted stepping gait.</summary>
        private static Dictionary<string, bool> v51GliderKinds = new Dictionary<string, bool>();

        private void GaitStep(float dt)
        {
            // A disabled gait also sets the blend to zero, so it starts again from nothing when
            // enabled.
            if (!Cfg5.WalkAssist.Value || IsSpecialUnit || (unit != null && unit.IsRider) || brain.IsPossessed)
            {
                v51GaitBlend = 0f;
                return;
            }
            if (!v51FeetFound)
            {
                v51FeetFound = true;
                // Feet are searched only once per unit; a failed search leaves the gait off rather
                // than retrying each frame.
                try { FindFeet(); } catch (Exception e) { v51Feet = null; V5Hooks.Report("walk assist", e); }
            }
            if (v51Feet == null || v51Feet.Length < 2) return;
            Vector3 selfVel = Flat(torso.velocity);
            float spd = selfVel.magnitude;
            float scale = Mathf.Max(0.3f, Scale);
            bool commanded = data.isGrounded && data.ragdollControl > 0.55f
                && !Downed && !IsCrawling && posture != Posture.Prone
                && nmL == NmLower.None && wPhase == 0 && DraggedBy == null
                && !LegsGone && v5KickPhase == 0 && staggerTimer <= 0.0f
                && spd > 0.55f * scale;
            string kind = NameText;
            Dictionary<string, bool> map = v51GliderKinds;
            // Verdicts are kept per display name in one static map, so the first unit of a kind to
            // walk 3 s decides for all of them.
            bool known = map.TryGetValue(kind, out bool glides);
            bool eligible = Cfg5.WalkAssistEveryone.Value || (known && glides);
            if (!known && commanded)
            {
                float slip = 0f;
                int count = 0;
                for (int i = 0; i < v51Feet.Length; i++) if (v51Feet[i] != null)
                {
                    // Slip is foot speed relative to the torso; feet that only ride along with the
                    // body give near zero.
                    slip += (Flat(v51Feet[i].velocity) - selfVel).magnitude;
                    count++;
                }
                if (count > 0)
                {
                    v51GlideRel += slip / count * dt;
                    v51GlideSpeed += spd * dt;
                    v51GlideTime += dt;
                }
                if (v51GlideTime > 3f)
                {
                    float ratio = v51GlideRel / Mathf.Max(0.01f, v51GlideSpeed);
                    // Verdict example: foot motion 0.9 over body speed 3 gives a ratio of 0.3,
                    // under 0.33, so it counts as gliding.
                    bool verdict = ratio < 0.33f;
                    map[kind] = verdict;
                    if (verdict || Cfg.DebugLog.Value)
                        Plugin.Log.LogInfo("Walk: '" + DebugName + "' "
                            + (verdict ? "slides without stepping" : "walks")
                            + " (foot motion " + ratio.ToString("0.00") + ")"
                            + (verdict ? ": giving it a stepping gait on " + v51Feet.Length.ToString()
                                + " feet" : ""));
                }
            }
            v51GaitBlend = Mathf.MoveTowards(v51GaitBlend,
                eligible && commanded ? 1f : 0f, dt * 3f);
            if (v51GaitBlend <= 0.01f) return;

            float leg = Mathf.Max(0.35f * scale, standHeight);
            // Stride rate follows speed over leg length and stays within 1.1 to 3.4 Hz; speed 2
            // with leg 0.5 gives about 3.6, held at 3.4.
            float freq = Mathf.Clamp(spd / Mathf.Max(0.2f, leg * 1.1f), 1.1f, 3.4f);
            v51GaitPhase += dt * freq * Mathf.PI * 2f;
            Vector3 dir = spd > 0.05f ? selfVel / spd : FacingNow();
            float str = Mathf.Clamp(Cfg5.WalkAssistStrength.Value, 0f, 2.5f)
                * v51GaitBlend * Mathf.Sqrt(scale);
            for (int i = 0; i < v51Feet.Length; i++)
            {
                Rigidbody foot = v51Feet[i];
                if (foot == null || foot.isKinematic || severed.Contains(foot)) continue;
                // Group 1 runs half a cycle behind, so feet alternate between swing and stance.
                float wave = Mathf.Sin(v51GaitPhase + (v51FootGroup[i] == 1 ? Mathf.PI : 0f));
                Rigidbody thigh = v51Thighs != null ? v51Thighs[i] : null;
                if (wave > 0f)
                {
                    foot.AddForce((Vector3.up * (14f + 16f * wave) + dir * (10f + spd * 4f)) * str * wave, ForceMode.Acceleration);
                    if (thigh != null && !thigh.isKinematic)
                        thigh.AddForce((dir * 6f + Vector3.up * 4f) * str * wave, ForceMode.Acceleration);
                }
                else
                {
                    // Stance feet press down and brace back against the stride.
                    foot.AddForce((Vector3.down * 10f - dir * 5f) * str * -wave, ForceMode.Acceleration);
                }
            }
            // the hip bobs with the stride
            if (hip != null) hip.AddForce(Vector3.up * Mathf.Sin(v51GaitPhase * 2f) * 3f * str, ForceMode.Acceleration);
        }

        /// <summary>Pick the lowest leg-ish link per side (and, for beasts, per end)
        /// — whatever the skeleton calls them.</summary>
        private void FindFeet()
        {
            v51Feet = null;
            // Beasts, and units without both knee links, fall through to the name search.
            if (!IsBeast && kneeL != null && kneeR != null)
            {
                // Humanoid: the knee links really are the SHINS (CrawlStep uses them
                // as the ground-bearing feet); their thigh partners are the legs.
                v51Feet = new[] { kneeL, kneeR };
                v51Thighs = new[] { legL, legR };
                v51FootGroup = new[] { 0, 1 };
                return;
            }
            if (rigs == null) CacheRigs();
            var cand = new List<Rigidbody>();
            for (int i = 0; i < rigs.Length; i++)
            {
                Rigidbody r = rigs[i];
                if (r == null || severed.Contains(r)) continue;
                string nm = r.name.ToLowerInvariant();
                if ((nm.Contains("leg") || nm.Contains("foot") || nm.Contains("feet") || nm.Contains("knee") || nm.Contains("shin")
                    || nm.Contains("calf") || nm.Contains("paw") || nm.Contains("hoof") || nm.Contains("toe")
                    || nm.Contains("ankle") || nm.Contains("thigh"))
                    && !nm.Contains("arm") && !nm.Contains("hand") && !nm.Contains("elbow") && !nm.Contains("wing") && !nm.Contains("tail"))
                    cand.Add(r);
            }
            if (cand.Count < 2) return;
            Vector3 p = torso.position;
            Vector3 fwd = FacingNow();
            Vector3 sd = Side(fwd);
            // The fore-aft split is used only for beasts with four or more candidates whose spread
            // is at least a quarter of their scale.
            bool quad = IsBeast && cand.Count >= 4;
            float fwdMid = 0f;
            if (quad)
            {
                List<float> fwds = new List<float>(cand.Count);
                for (int i = 0; i < cand.Count; i++) fwds.Add(Vector3.Dot(cand[i].position - p, fwd));
                fwds.Sort();
                fwdMid = fwds[fwds.Count / 2];
                if (fwds[fwds.Count - 1] - fwds[0] < 0.25f * Scale) quad = false;
            }
            const int groups = 4;
            Rigidbody[] best = new Rigidbody[groups];
            Rigidbody[] self = new Rigidbody[groups];
            for (int c = 0; c < cand.Count; c++)
            {
                Rigidbody r = cand[c];
                Vector3 d = r.position - p;
                // Group bits: 1 means the right side, 2 means the front half; a biped only uses
                // groups 0 and 1.
                int g = (Vector3.Dot(d, sd) > 0f ? 1 : 0) + (quad && Vector3.Dot(d, fwd) > fwdMid ? 2 : 0);
                if (best[g] == null || r.position.y < best[g].position.y) best[g] = r;
                if (self[g] == null || r.position.y > self[g].position.y) self[g] = r;
            }
            var feet = new List<Rigidbody>();
            var thighs = new List<Rigidbody>();
            var grp = new List<int>();
            for (int g = 0; g < groups; g++)
            {
                if (best[g] == null) continue;
                feet.Add(best[g]);
                // The highest link of a group is its thigh, unless it is the foot itself.
                thighs.Add(self[g] != best[g] ? self[g] : null);
                int fb = g & 1, fr = (g >> 1) & 1;
                // Front-left and rear-right share a phase, giving a trot-like diagonal gait; for a
                // biped this is just left against right.
                grp.Add(fb ^ fr);
            }
            if (feet.Count >= 2) { v51Feet = feet.ToArray(); v51Thighs = thighs.ToArray(); v51FootGroup = grp.ToArray(); }
        }

        /// <summary>Cfg52.BurnViolence scales how violently a burning body flails.</summary>
        private static float BurnViolenceMul
        {
            get { return Mathf.Clamp(Cfg52.BurnViolence != null
                ? Cfg52.BurnViolence.Value : 1f, 0.3f, 3f); }
        }

        // ===============================================================
        // ---- v5.2: SEGMENT DEFORMATION ----
        // ===============================================================
        private bool dfSensors = false;

        // ---- v5.2: FREEZE-ON-DUEL — see DuelFreezeTick.
        /// <summary>v5.2 per-frame hook.</summary>
        private void V52Always(float dt)
        {
            if (torso == null || data == null) return;
            if (!dfSensors) EnsureCrushSensors();
            DuelFreezeTick();
            V52FireAlways(dt);
            V54Always(dt);
        }

        /// <summary>v5.2 deform — LateUpdate hook.</summary>
        private void V52Late()
        {
            if (dfQueue.Count > 0)
                try { DeformLate(); }
                catch (Exception e) { dfQueue.Clear(); V5Hooks.Report("deform late", e); }
        }

        private void V52Cleanup()
        {
            Unfreeze();
        }

        private void DuelFreezeTick()
        {
            OverhaulUnit dummy;
            int duelPhase = Cinematics.DuelPhaseFor(this, out dummy);
            // The broken flag stays set for the rest of this standoff; it is cleared only once the
            // phase leaves 1, so each new fight can freeze again.
            if (duelPhase != 1) v52FreezeBroken = false;         // v5.2(P): re-arm per fight
            else if (Time.time - lastHitTime < 0.4f || v5Burning)
                v52FreezeBroken = true;                          // its world broke: release for the standoff
            if (Cfg52.DuelFreeze == null || !Cfg52.DuelFreeze.Value || duelPhase != 1 || v52FreezeBroken
                || data.Dead || Mortal || !IsAlive || severedAny
                || DuelNoFreeze || InWaterAny)
            {                                   // not a duel, or it moved: release
                v52FreezeAt = 0f;
                if (v52Frozen != null) Unfreeze();
                return;
            }
            if (v52Frozen != null) return;      // already frozen: stays so until released above
            // Once set, the deadline holds for the whole wait; it is cleared only on release, so
            // the 0.45 s settle and the 1.5 s give-up both count from the first frame the standoff
            // was seen.
            float now = Time.time;
            if (v52FreezeAt <= 0f) v52FreezeAt = now + 0.45f;   // deploy first, then hold still
            if (now >= v52FreezeAt)
                if (torso.velocity.sqrMagnitude < 1.5f * Mathf.Max(1f, Scale)) { Freeze(); return; }
            // A unit that never settles is frozen anyway 1.95 s after the standoff began, so the
            // freeze cannot be held off for ever.
            if (now >= v52FreezeAt + 1.5f) Freeze();            // give up waiting
        }

        private bool severedAny { get { return severed.Count > 0; } }

        private void Freeze()
        {
            try
            {
                var list = new List<Rigidbody>(24);
                Transform root = UnitRoot;
                if (root != null)
                    foreach (Rigidbody r in root.GetComponentsInChildren<Rigidbody>(false))
                        if (r != null && !severed.Contains(r) && !ModObject(r.transform, root)
                            && !list.Contains(r))
                            list.Add(r);
                HoldingHandler h = Holding;             // whatever they hold freezes too — the sword
                // Held objects and the weapon are added with the same duplicate check, so one
                // rigidbody is never recorded twice with a wrong prior state.
                if (h != null) { AddHeld(list, h.rightObject); AddHeld(list, h.leftObject); }   // is part of
                Weapon w = MainWeapon;                  // the actor, not the world
                if (w != null && w.rigidbody != null && !list.Contains(w.rigidbody))
                    list.Add(w.rigidbody);
                v52Frozen = list.ToArray();
                v52FrozenKin = new bool[v52Frozen.Length];
                for (int i = 0; i < v52Frozen.Length; i++)
                {
                    Rigidbody r = v52Frozen[i];
                    // The prior kinematic state is stored per index, in step with v52Frozen;
                    // Unfreeze relies on that pairing to restore only what this code switched.
                    v52FrozenKin[i] = r.isKinematic;
                    if (!r.isKinematic)
                    {
                        r.velocity = Vector3.zero;
                        r.angularVelocity = Vector3.zero;
                        r.isKinematic = true;
                    }
                }
            }
            catch (Exception e) { V5Hooks.Report("duel freeze", e); Unfreeze(); }
        }

        private static void AddHeld(List<Rigidbody> list, Holdable h)
        {
            if (h == null) return;
            Rigidbody[] rs = h.GetComponentsInChildren<Rigidbody>(false);
            for (int i = 0; i < rs.Length; i++) if (rs[i] != null && !list.Contains(rs[i])) list.Add(rs[i]);
        }

        /// <summary>Exactly what Freeze set — nothing TABS's own code holds kinematic
        /// on purpose, just what WE set.</summary>
        private void Unfreeze()
        {
            if (v52Frozen == null) return;
            Rigidbody[] rs = v52Frozen;
            bool[] was = v52FrozenKin;
            // Both fields are cleared before the loop, so a throw midway cannot cause a second
            // restore, and FrozenForDuel reads false at once.
            v52Frozen = null;
            v52FrozenKin = null;
            for (int i = 0; i < rs.Length; i++)
            {
                try
                {
                    Rigidbody r = rs[i];
                    if (r == null || severed.Contains(r)) continue;   // a severed one
                                                    // belongs to the dismemberment now
                    if (was == null || i >= was.Length || was[i]) continue;
                    r.isKinematic = false;
                    // Velocities are zeroed on release so the body does not resume with motion
                    // from before the freeze.
                    r.velocity = Vector3.zero;
                    r.angularVelocity = Vector3.zero;
                }
                catch { }
            }
        }

        /// <summary>True while the duel freeze has the unit's world frozen — the
        /// cinematic pass must not teleport or re-time a frozen body.</summary>
        internal bool FrozenForDuel { get { return v52Frozen != null; } }
    }
}
