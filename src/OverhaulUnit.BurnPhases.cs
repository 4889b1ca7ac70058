/*
 * Drives how a unit behaves and looks while on fire and after the fire goes out, and builds
 * per-vertex burn data for a deformable mesh. V52FireAlways watches v5Burning each tick and calls
 * OnBurnStart or OnBurnEnd once per change, then runs flame or smoulder effects, spreading and the
 * survivor tick. While burning, BurnPhaseStep runs a state machine held in v52BPhase: run (0),
 * drop (1), thrash (2), crawl (3) and rise (4). Each phase is entered only through EnterBurnPhase,
 * which stamps the start and end times that the step methods read, and ResetV52Fire or a new burn
 * puts the machine back to -1 so the next step starts at the run phase.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace CinematicOverhaul;

public partial class OverhaulUnit : MonoBehaviour
{
    /// <summary>
    /// Fills m.burnDir with a smoothed outward direction and m.lump with a noise value for each
    /// vertex of m.baseV. Vertices are snapped to a grid with cells of m.size * 0.002 so that
    /// vertices sharing a position (for example, either side of a UV or normal seam) get the same
    /// direction and the same lump value, which keeps seams from splitting.
    /// </summary>
    private static void BuildBurnLayer(DMesh m, float seed)
    {
        Vector3[] vs = m.baseV;
        // The original normals are used only when there is one per base vertex; otherwise every
        // vertex falls back to Vector3.up below.
        Vector3[] ns = (m.orig.normals == null || m.orig.normals.Length != vs.Length) ? null : m.orig.normals;
        if (ns == null)
        {
            ns = new Vector3[vs.Length];
            for (int k = 0; k < ns.Length; k++)
            {
                ns[k] = Vector3.up;
            }
        }

        float cell = m.size * 0.002f;
        Dictionary<Vector3Int, Vector3> sum = new Dictionary<Vector3Int, Vector3>();
        Vector3Int[] keys = new Vector3Int[vs.Length];
        for (int i = 0; i < vs.Length; i++)
        {
            // Vertices whose coordinates round to the same cell share this key, and their normals
            // are summed under it.
            Vector3Int key = new Vector3Int(Mathf.RoundToInt(vs[i].x / cell), Mathf.RoundToInt(vs[i].y / cell), Mathf.RoundToInt(vs[i].z / cell));
            keys[i] = key;
            Vector3 s;
            sum.TryGetValue(key, out s);
            sum[key] = s + ns[i];
        }

        m.burnDir = new Vector3[vs.Length];
        m.lump = new float[vs.Length];
        float f1 = 1f / (m.size * 0.1f);
        float f2 = 1f / (m.size * 0.035f);
        for (int j = 0; j < vs.Length; j++)
        {
            Vector3 s2 = sum[keys[j]];
            // A cell whose normals cancel out (sum near zero, e.g. two opposite faces at one
            // point) keeps the vertex's own normal instead of a degenerate direction.
            m.burnDir[j] = ((s2.sqrMagnitude > 1E-08f) ? s2.normalized : ns[j]);
            // Noise is sampled at the snapped cell centre, not at the raw vertex, so coincident
            // vertices read identical noise.
            Vector3 p = (Vector3)keys[j] * cell;
            float lo = Noise3(p * f1 + new Vector3(seed, 0f, 0f));
            float hi = Noise3(p * f2 + new Vector3(0f, seed, 3.1f));
            // A thin band where the fine noise sits near 0.5 gets a -0.6 dip. Example: lo 0.5, hi
            // 0.55 gives |0.05| < 0.07, so lump = 0.625 + 0.025 - 0.6 = 0.05 instead of 0.65.
            float knot = ((Mathf.Abs(hi - 0.5f) < 0.07f) ? -0.6f : 0f);
            m.lump[j] = lo * 1.25f + (hi - 0.5f) * 0.5f + knot;
        }
    }

    /// <summary>
    /// Adds a CrushSensor to each body rigidbody that lacks one, at most once per unit because of
    /// the dfSensors flag.
    /// </summary>
    private void EnsureCrushSensors()
    {
        if (dfSensors || !Cfg52.DeformOn || !Cfg52.Crushing.Value || IsSpecialUnit || Bloodless)
        {
            return;
        }

        // When the rig is not built yet the method returns before setting dfSensors, so a later
        // call can still add the sensors.
        Rigidbody[] bodies = BodyRigs;
        if (bodies == null || bodies.Length == 0)
        {
            return;
        }

        dfSensors = true;
        foreach (Rigidbody r in bodies)
        {
            if ((bool)r && r.GetComponent<CrushSensor>() == null)
            {
                CrushSensor s = r.gameObject.AddComponent<CrushSensor>();
                s.u = this;
                s.rb = r;
            }
        }
    }

    /// <summary>
    /// True only when the burn-phase setting is on, the unit has data that can fall, is neither a
    /// beast nor artillery, and the physics setting is enabled.
    /// </summary>
    private bool BurnPhasesOn
    {
        get
        {
            if (Cfg52.BurnPhases != null && Cfg52.BurnPhases.Value && !IsBeast && (bool)data && data.canFall && !IsArtillery)
            {
                return Cfg.PhysicsEnabled.Value;
            }

            return false;
        }
    }

    /// <summary>
    /// Strength multiplier for burn motion. Example: BurnFlail 2 and BurnViolenceMul 3 give 6,
    /// clamped to 4; with Cfg5 off the flail factor is 1.
    /// </summary>
    private float BurnK => Mathf.Clamp((Cfg5.On ? Mathf.Clamp(Cfg5.BurnFlail.Value, 0f, 2f) : 1f) * BurnViolenceMul, 0.3f, 4f);

    /// <summary>
    /// Char ratio clamped to 0..1; the 0.05 floor keeps a zero CharMax from dividing by zero.
    /// Example: v5Char 3 with CharMax 6 gives 0.5.
    /// </summary>
    internal float BurnSeverity => Mathf.Clamp01(v5Char / Mathf.Max(0.05f, CharMax));

    internal float BurnSurvivor => v52Survivor;

    private void ResetV52Fire()
    {
        // -1 means no phase, so the next BurnPhaseStep enters phase 0.
        v52BPhase = -1;
        v52DropAt = 0f;
        v52NoRegrab = false;
        v52WasBurning = false;
        v52Survivor = 0f;
        v52SmoulderUntil = 0f;
        v52SmallFire = false;
        // Marking the fate done stops V52FireAlways from calling SmallFireFate until NoteIgnited
        // arms it again.
        v52FateDone = true;
        v52Spreads = 0;
    }

    /// <summary>
    /// Records the kind of fire that was just lit. Only a small fire leaves v52FateDone false, so
    /// only small fires get the delayed SmallFireFate roll 1.6 to 3.6 seconds later.
    /// </summary>
    internal void NoteIgnited(bool small)
    {
        v52SmallFire = small;
        v52FateDone = !small;
        v52FireFateAt = Time.time + UnityEngine.Random.Range(1.6f, 3.6f);
        if (small && !data.Dead && !Mortal && !IsBeast)
        {
            NmSay(SayCaught, 0.7f);
        }
    }

    private void V52FireAlways(float dt)
    {
        if (Cfg5.On)
        {
            float now = Time.time;
            bool burning = v5Burning;
            // Comparing against the previous tick's state makes OnBurnStart and OnBurnEnd fire
            // once per transition rather than every tick.
            if (burning && !v52WasBurning)
            {
                OnBurnStart(now);
            }
            else if (!burning && v52WasBurning)
            {
                OnBurnEnd(now);
            }

            v52WasBurning = burning;
            if (burning)
            {
                FlameFx(now);
                // Spreading is tried at most every 0.5 seconds while burning.
                if (now >= v52NextSpread)
                {
                    v52NextSpread = now + 0.5f;
                    SpreadFire();
                }

                if (!v52FateDone && now >= v52FireFateAt)
                {
                    v52FateDone = true;
                    SmallFireFate();
                }
            }
            else if (now < v52SmoulderUntil)
            {
                SmoulderFx(now);
            }

            // The survivor tick needs a living unit with a survivor level above zero, which only
            // OnBurnEnd raises.
            if (!burning && v52Survivor > 0f && !data.Dead && !Mortal && NmOn)
            {
                SurvivorTick(now, dt);
            }
        }
    }

    /// <summary>
    /// Clears the phase machine, tackle and spread counter for a fresh burn, and may schedule a
    /// delayed weapon drop that BurnPhaseStep performs when v52DropAt passes.
    /// </summary>
    private void OnBurnStart(float time)
    {
        v52BurnStart = time;
        v52BPhase = -1;
        v54Heading = Vector3.zero;
        v54Tackle = null;
        v52Spreads = 0;
        v52DropAt = 0f;
        if (Cfg52.BurnDropWeapon != null && Cfg52.BurnDropWeapon.Value && !data.Dead && !IsBeast && !IsArtillery && UnityEngine.Random.value < Mathf.Clamp01(Cfg52.BurnDropChance.Value))
        {
            v52DropAt = time + UnityEngine.Random.Range(0.25f, 2.6f);
        }
    }

    /// <summary>
    /// Works out how badly the unit was burnt and uses that to size the smoulder and, for living
    /// units, to start the survivor state.
    /// </summary>
    private void OnBurnEnd(float time)
    {
        v52BPhase = -1;
        v52DropAt = 0f;
        // Severity is the larger of the char ratio and burn time over 30 seconds. Example: a 15
        // second burn with BurnSeverity 0.2 gives 0.5.
        float sev = Mathf.Max(BurnSeverity, Mathf.Clamp01((time - v52BurnStart) / 30f));
        float seconds = ((Cfg52.SmoulderTime != null) ? Mathf.Clamp(Cfg52.SmoulderTime.Value, 0f, 180f) : 0f);
        if (seconds > 0.5f)
        {
            v52SmoulderStart = time;
            // Example: SmoulderTime 60 and sev 0.5 give 60 * lerp(0.35, 1, 0.5) = 40.5 seconds,
            // with v52SmoulderK = 0.675.
            v52SmoulderUntil = time + seconds * Mathf.Lerp(0.35f, 1f, sev);
            v52SmoulderK = Mathf.Clamp01(0.35f + sev * 0.65f);
        }

        if (!data.Dead && !Mortal && Cfg52.BurnSurvivors != null && Cfg52.BurnSurvivors.Value && sev >= 0.22f && !IsBeast)
        {
            // Taking the max keeps an earlier, worse burn from being lowered by a lighter one.
            v52Survivor = Mathf.Clamp01(Mathf.Max(v52Survivor, sev));
            v52NextStruggle = time + UnityEngine.Random.Range(0.4f, 1.2f);
            v52NextSurvivorDmg = time + 1f;
            v52NextSurvivorLine = time + UnityEngine.Random.Range(1f, 3f);
            if (Dbg)
            {
                Thought("Survived the fire, burnt " + (sev * 100f).ToString("0") + "%");
            }
        }
    }

    /// <summary>
    /// Single entry point for phase changes; sets the phase, its start time and its deadline, and
    /// does per-phase setup. Every entry releases holds.
    /// </summary>
    private void EnterBurnPhase(int p, float seconds)
    {
        if (p == 0)
        {
            // Only the run phase is stretched by Cfg54.RunMul; entering any other phase drops the
            // tackle target.
            seconds *= Cfg54.RunMul;
        }
        else
        {
            v54Tackle = null;
        }

        v52BPhase = p;
        v52BPhaseStart = Time.time;
        v52BPhaseUntil = Time.time + seconds;
        ReleaseHolds();
        if (p == 4)
        {
            float severity = BurnSeverity;
            float bleedBias = (BrokenLegL || BrokenLegR ? 0.25f : 0f) + (LostLegL || LostLegR ? 0.5f : 0f);
            // Decides now whether the rise attempt will fail. Example: severity 0.5 gives lerp
            // 0.435; a broken leg adds 0.25 for 0.685, and a broken plus a lost leg adds 0.75,
            // which clamps to 1 so the rise always fails.
            v52BRiseFail = UnityEngine.Random.value < Mathf.Clamp01(Mathf.Lerp(0.22f, 0.65f, severity) + bleedBias);
            HoldMuscles(0.22f, 0.25f, 1.3f);
            if (data.fallTime > 0f)
            {
                // A positive fall timer is cut to -0.1, presumably so the unit counts as able to
                // get up at once.
                data.fallTime = -0.1f;
            }

            return;
        }

        if (p == 3)
        {
            // Crawl heads toward the water goal when there is one, otherwise along the flattened
            // body-up axis, which for a prone body points roughly from hip to head.
            Vector3 flatTo = ((v5HasWaterGoal ? Flat(v5WaterGoal - Position) : Flat(BodyUp())));
            if (flatTo.sqrMagnitude < 0.01f)
            {
                // If the chosen direction is almost vertical its flat part is tiny, so a random
                // flat direction is used instead.
                flatTo = Flat(UnityEngine.Random.insideUnitSphere);
            }

            v52BCrawlDir = flatTo.normalized;
            v52BCrawlCycle = 0f;
            v52BCrawlLeft = UnityEngine.Random.value < 0.5f;
            v52BCrawlPlanted = false;
        }
        else if (p == 0)
        {
            v51FlailMode = -1;
        }
    }

    /// <summary>
    /// Advances the burn state machine by one step. It returns false from phase 0 when V54RunStep
    /// returns a value other than 1 or 2, and from the default case. The r == 2 path returns true
    /// straight away; all other paths fall through to the shared effects at the end and return
    /// true.
    /// </summary>
    private bool BurnPhaseStep(float t, float total, float env)
    {
        float now = Time.time;
        if (v52BPhase < 0)
        {
            // A fresh burn (phase -1) always starts by running for 1.4 to 3.2 seconds before the
            // run multiplier.
            EnterBurnPhase(0, UnityEngine.Random.Range(1.4f, 3.2f));
        }

        // The drop scheduled in OnBurnStart fires once, then v52DropAt is zeroed so it cannot
        // repeat.
        if (v52DropAt > 0f && now >= v52DropAt)
        {
            v52DropAt = 0f;
            BurnDropNow();
        }

        float k = BurnK;
        float scale = Scale;
        float sev = BurnSeverity;
        bool done = now >= v52BPhaseUntil;
        switch (v52BPhase)
        {
            case 0:
                {
                    int r = V54RunStep(now, k, scale);
                    if (r == 1)
                    {
                        break;
                    }

                    if (r == 2)
                    {
                        return true;
                    }

                    bool nl = Cfg54.RunOn;
                    if (done)
                    {
                        // When the run time is up, the unit may keep running: with a water goal
                        // 92% (75% if Cfg54.RunOn is off) it runs 1 to 2 more seconds; otherwise
                        // 45% (15%) it runs longer, and only the remainder goes to the drop phase.
                        if (v5HasWaterGoal && UnityEngine.Random.value < (nl ? 0.92f : 0.75f))
                        {
                            v52BPhaseUntil = now + UnityEngine.Random.Range(1f, 2f);
                        }
                        else if (UnityEngine.Random.value < (nl ? 0.45f : 0.15f))
                        {
                            v52BPhaseUntil = now + UnityEngine.Random.Range(0.8f, 1.6f) * (nl ? 1.8f : 1f);
                        }
                        else
                        {
                            EnterBurnPhase(1, UnityEngine.Random.Range(0.45f, 0.7f));
                        }
                    }

                    return false;
                }
            case 1:
                BurnDropStep(now, k, scale);
                if (done)
                {
                    // Thrash lasts longer on worse burns, up to 1.35 times at full severity.
                    EnterBurnPhase(2, UnityEngine.Random.Range(1.8f, 4f) * Mathf.Lerp(1f, 1.35f, sev));
                }

                break;
            case 2:
                BurnThrashViolent(t, k, scale);
                if (done)
                {
                    // Crawl chance rises with severity, leg damage and a water goal. Example: sev
                    // 1 with a broken leg gives 0.38 + 0.3 + 0.3 = 0.98; any value at or above 1
                    // means always crawl.
                    float roll = 0.38f + 0.3f * sev + ((BrokenLegL || BrokenLegR || LostLegL || LostLegR) ? 0.3f : 0f) + (v5HasWaterGoal ? 0.2f : 0f);
                    if (UnityEngine.Random.value < roll)
                    {
                        EnterBurnPhase(3, UnityEngine.Random.Range(1.6f, 3.2f));
                    }
                    else
                    {
                        EnterBurnPhase(4, UnityEngine.Random.Range(1.3f, 2.1f));
                    }
                }

                break;
            case 3:
                BurnCrawlStep(now, k, scale);
                if (done)
                {
                    // After crawling, 25% go back to thrashing and the rest try to rise.
                    EnterBurnPhase((UnityEngine.Random.value < 0.25f) ? 2 : 4, UnityEngine.Random.Range(1.2f, 2.1f));
                }

                break;
            case 4:
                // A failed rise throws the unit back into thrashing; a rise that runs out its time
                // returns to the run phase.
                if (BurnRiseStep(now, k, scale))
                {
                    EnterBurnPhase(2, UnityEngine.Random.Range(1f, 2.4f));
                }
                else if (done)
                {
                    EnterBurnPhase(0, UnityEngine.Random.Range(1f, 2.6f));
                }

                break;
            // An out-of-range phase is reset to a 1.5 second run, and this step reports false.
            default:
                EnterBurnPhase(0, 1.5f);
                return false;
        }

        WeaponHandler wh = data.weaponHandler;
        if (wh != null)
        {
            // Attacks are suppressed for 0.3 seconds on every handled step, so they stay off for
            // as long as the phases keep running.
            wh.StopAttacksFor(0.3f);
        }

        // Embers at most every 0.1 seconds, scattered within 0.25 scale units of the torso.
        if (now >= burnFxAt)
        {
            burnFxAt = now + 0.1f;
            ImpactFX.Embers(torso.position + UnityEngine.Random.insideUnitSphere * 0.25f * scale, scale);
        }

        if (now >= nmUNext)
        {
            nmUNext = now + UnityEngine.Random.Range(0.8f, 1.5f);
            NmSay(SayBurnScream, 0.65f);
        }

        return true;
    }

    /// <summary>
    /// A knockdown breaks a running unit into thrashing, but only once it has run for more than 1.2
    /// seconds in the current run phase.
    /// </summary>
    private void BurnKnockedDown()
    {
        if (v52BPhase == 0 && BurnPhasesOn && Time.time - v52BPhaseStart > 1.2f)
        {
            EnterBurnPhase(2, UnityEngine.Random.Range(1.6f, 3.4f));
        }
    }

    private void BurnDropNow()
    {
        if (!LostWeapon && !IsArtillery && !IsBeast && HasWeapon())
        {
            // Throw direction is the facing turned by up to 120 degrees either way, with 1.5 to
            // 3.5 units of sideways and 1.5 to 3 of upward velocity.
            Vector3 dropDir = Turn(FacingNow(), UnityEngine.Random.Range(-120f, 120f));
            LoseWeapon(dropDir * UnityEngine.Random.Range(1.5f, 3.5f) + Vector3.up * UnityEngine.Random.Range(1.5f, 3f));
            // Set only when a weapon was actually dropped.
            v52NoRegrab = true;
            NmSay(SayBurnScream, 0.5f);
        }
    }

    /// <summary>
    /// Drop phase: on its first physics step the unit screams, may lose its weapon and is shoved
    /// forward and down; then it keeps being knocked down with both free hands pulled in front of
    /// the chest.
    /// </summary>
    private void BurnDropStep(float time, float k, float scale)
    {
        // Within 1.5 fixed steps of the phase start, which in practice is only the first physics
        // step of the phase.
        bool first = time - v52BPhaseStart < Time.fixedDeltaTime * 1.5f;
        Vector3 f = FacingNow();
        if (first)
        {
            NmSay(SayBurnScream, 0.8f);
            if (!LostWeapon && UnityEngine.Random.value < 0.35f)
            {
                BurnDropNow();
            }

            // The sqrt(max(0.3, scale)) factor grows the shove slowly with size. Example: scale 4
            // doubles it, and scale 0.1 is treated as 0.3 (factor about 0.55).
            torso.AddForce((f * UnityEngine.Random.Range(1.2f, 2.2f) + Vector3.down * 1.5f) * Mathf.Sqrt(Mathf.Max(0.3f, scale)), ForceMode.VelocityChange);
        }

        if (data.canFall && data.cantFallForSeconds <= 0f)
        {
            KnockDown(0.3f);
        }

        HoldMuscles(0.05f, 0.3f, 0.3f);
        SetDrive(Vector3.zero, 0f, Vector3.zero, 0f, 0.15f, true);
        Vector3 s = Side(f);
        Vector3 cc = torso.position;
        if (FreeL())
        {
            Pull(handL, cc + f * 0.4f * scale - s * 0.35f * scale + Vector3.up * 0.1f * scale, 60f * k);
        }

        if (FreeR())
        {
            Pull(handR, cc + f * 0.4f * scale + s * 0.35f * scale + Vector3.up * 0.1f * scale, 60f * k);
        }
    }

    /// <summary>
    /// Thrash phase: keeps the unit down and shakes it with sine torques, random kicks, swinging
    /// legs and hands flailing around the head and chest. Every force scales with k clamped to
    /// 0.3..4.
    /// </summary>
    private void BurnThrashViolent(float t, float k, float scale)
    {
        float time = Time.time;
        if (data.canFall && data.cantFallForSeconds <= 0f)
        {
            KnockDown(0.15f);
        }

        SetDrive(Vector3.zero, 0f, Vector3.zero, 0f, 0.15f, true);
        float s = Mathf.Clamp(k, 0.3f, 4f);
        Vector3 axis = BodyUp();
        Vector3 right = torso.transform.right;
        // The phase offset comes from noiseSeed, so units thrashing side by side move out of step.
        float p = noiseSeed * 3.1f;
        torso.AddTorque(axis * Mathf.Sin(t * 4.4f + p) * 34f * s, ForceMode.Acceleration);
        torso.AddTorque(right * Mathf.Sin(t * 6.7f + p * 0.7f) * 16f * s, ForceMode.Acceleration);
        torso.AddTorque(UnityEngine.Random.onUnitSphere * 12f * s, ForceMode.Acceleration);
        if (hip != null)
        {
            hip.AddTorque(axis * Mathf.Sin(t * 4.4f + p + 0.6f) * 22f * s, ForceMode.Acceleration);
        }

        if (time >= v52NextRollOver)
        {
            v52NextRollOver = time + UnityEngine.Random.Range(0.7f, 1.6f);
            // Every 0.7 to 1.6 seconds there is a 55% chance of a spin impulse about the body
            // axis, in a random direction, capped at 1.6 times its base size.
            if (UnityEngine.Random.value < 0.55f)
            {
                torso.AddTorque(axis * ((UnityEngine.Random.value < 0.5f) ? 1f : (-1f)) * UnityEngine.Random.Range(4f, 7f) * Mathf.Min(1.6f, s * 0.6f), ForceMode.VelocityChange);
            }
        }

        Vector3 hipPos = ((hip != null) ? hip.position : torso.position);
        Rigidbody[] limbs = new Rigidbody[4] { legL, legR, kneeL, kneeR };
        for (int i = 0; i < limbs.Length; i++)
        {
            Rigidbody r = limbs[i];
            if (r == null || r.isKinematic || severed.Contains(r))
            {
                continue;
            }

            // Odd indices get a higher frequency (9.8 instead of 8.5) and a half-turn offset, so
            // left and right limbs kick against each other.
            float swing = Mathf.Sin(t * (8.5f + i % 2 * 1.3f) + i % 2 * Mathf.PI + p);
            Vector3 outward = r.position - hipPos;
            // A limb sitting at the hip position has no outward direction, so it is pushed along
            // the negative body axis instead.
            outward = ((outward.sqrMagnitude > 0.0001f) ? outward.normalized : (-axis));
            // The first two entries (legL, legR) get 70% force; the knees get full force.
            float limbK = (i < 2) ? 0.7f : 1f;
            r.AddForce((outward * swing * 42f + Vector3.up * Mathf.Max(0f, swing) * 38f + UnityEngine.Random.insideUnitSphere * 26f) * s * limbK, ForceMode.Acceleration);
        }

        Vector3 tp = torso.position;
        Vector3 head = ((this.head != null) ? this.head.position : (tp + axis * 0.3f * scale));
        float nseed = t * (2.6f + 0.5f * s);
        if (FreeL())
        {
            Vector3 lag = new Vector3(Mathf.PerlinNoise(nseed, p) - 0.5f, Mathf.PerlinNoise(p, nseed) - 0.3f, Mathf.PerlinNoise(nseed + 7f, p + 3f) - 0.5f) * 1.1f * scale;
            // The hand target jumps to the head whenever the truncated time index is a multiple of
            // 3, roughly a third of the time, and the right hand is offset by 1.5 so the two hands
            // switch at different moments.
            Vector3 anchorL = ((((int)(t * 6.5f + p) % 3 == 0) ? head : tp));
            Pull(handL, anchorL + lag - right * 0.15f * scale, 150f * s);
        }

        if (FreeR())
        {
            Vector3 lag2 = new Vector3(Mathf.PerlinNoise(nseed + 11f, p) - 0.5f, Mathf.PerlinNoise(p + 5f, nseed) - 0.3f, Mathf.PerlinNoise(nseed + 17f, p + 9f) - 0.5f) * 1.1f * scale;
            Vector3 anchorR = ((((int)(t * 6.5f + p + 1.5f) % 3 == 0) ? head : tp));
            Pull(handR, anchorR + lag2 + right * 0.15f * scale, 150f * s);
        }

        if (this.head != null)
        {
            this.head.AddForce((UnityEngine.Random.insideUnitSphere * 18f + Vector3.up * 8f * Mathf.Abs(Mathf.Sin(t * 5f))) * s, ForceMode.Acceleration);
        }

        // A random upward hop with chance 0.025 * s per call, only if the unit can fall.
        if (UnityEngine.Random.value < 0.025f * s && data.canFall)
        {
            torso.AddForce(Vector3.up * UnityEngine.Random.Range(2f, 4.5f) * Mathf.Sqrt(Mathf.Max(0.3f, scale)), ForceMode.VelocityChange);
        }
    }

    /// <summary>
    /// Crawl phase: alternates hands every 0.65 seconds. For the first 45% of a stroke the hand
    /// reaches ahead along v52BCrawlDir; for the rest it is pinned where it landed while the torso
    /// and hip are dragged forward.
    /// </summary>
    private void BurnCrawlStep(float time, float k, float scale)
    {
        HoldMuscles(0.2f, 0.25f, 0.3f);
        SetDrive(Vector3.zero, 0f, Vector3.zero, 0f, 0.15f, true);
        float s = Mathf.Clamp(k, 0.5f, 2.5f);
        v52BCrawlCycle += Time.fixedDeltaTime / 0.65f;
        if (v52BCrawlCycle >= 1f)
        {
            v52BCrawlCycle -= 1f;
            v52BCrawlLeft = !v52BCrawlLeft;
            v52BCrawlPlanted = false;
            // Each new stroke turns the crawl direction by up to 25 degrees, so the path wanders.
            v52BCrawlDir = Quaternion.Euler(0f, UnityEngine.Random.Range(-25f, 25f), 0f) * v52BCrawlDir;
        }

        // The hand for this side is used unless it is missing or severed, in which case the other
        // hand is used.
        Rigidbody plant = ((!v52BCrawlLeft) ? (((handR != null && !severed.Contains(handR)) ? handR : handL)) : (((handL != null && !severed.Contains(handL)) ? handL : handR)));
        if (plant == null || severed.Contains(plant))
        {
            // With no usable hand the unit thrashes at 70% strength instead of crawling.
            BurnThrashViolent(time, k * 0.7f, scale);
            return;
        }

        Vector3 tor = torso.position - Vector3.up * 0.15f * scale;
        if (v52BCrawlCycle < 0.45f)
        {
            Pull(plant, tor + v52BCrawlDir * 0.75f * scale + Vector3.up * 0.12f * scale, 80f * s);
            if (head != null)
            {
                head.AddForce(Vector3.up * 12f * s, ForceMode.Acceleration);
            }
        }
        else
        {
            if (!v52BCrawlPlanted)
            {
                v52BCrawlPlanted = true;
                // The hand position is recorded only once per stroke so that the spring below
                // holds it in place.
                v52BCrawlPlant = plant.position;
            }

            // Spring-damper toward the planted point, capped at 170 so a hand far from its mark
            // cannot be yanked violently.
            Vector3 grip = (v52BCrawlPlant - plant.position) * 140f - plant.velocity * 18f;
            plant.AddForce(Vector3.ClampMagnitude(grip, 170f), ForceMode.Acceleration);
            torso.AddForce((v52BCrawlDir * 20f + Vector3.up * 4f) * s, ForceMode.Acceleration);
            if (hip != null)
            {
                hip.AddForce(v52BCrawlDir * 12f * s, ForceMode.Acceleration);
            }
        }

        float sw = Mathf.Sin(time * 7f + noiseSeed);
        if (kneeL != null && !severed.Contains(kneeL))
        {
            kneeL.AddForce((-v52BCrawlDir * sw * 14f + Vector3.up * Mathf.Max(0f, sw) * 10f) * s, ForceMode.Acceleration);
        }

        if (kneeR != null && !severed.Contains(kneeR))
        {
            // The knees get opposite lift: the left one rises when sw is positive and the right
            // one when it is negative.
            kneeR.AddForce((v52BCrawlDir * sw * 14f + Vector3.up * Mathf.Max(0f, 0f - sw) * 10f) * s, ForceMode.Acceleration);
        }

        torso.AddTorque(UnityEngine.Random.onUnitSphere * 5f * s, ForceMode.Acceleration);
    }

    /// <summary>
    /// Rise phase: over the first 60% of the phase the torso is pushed up and the hands reach for
    /// the ground. It returns true only if this rise was set to fail and 60% has passed, after a
    /// collapse; the caller then goes back to thrashing.
    /// </summary>
    private bool BurnRiseStep(float time, float k, float scale)
    {
        // Fraction of the phase elapsed; the 0.1 floor avoids dividing by a zero-length phase.
        float u = Mathf.Clamp01((time - v52BPhaseStart) / Mathf.Max(0.1f, v52BPhaseUntil - v52BPhaseStart));
        SetDrive(Vector3.zero, 0f, Vector3.zero, 0f, 0.15f, true);
        Vector3 tp = torso.position;
        Vector3 f = FacingNow();
        Vector3 s = Side(f);
        if (u < 0.6f)
        {
            float buck = 0.6f + 0.4f * Mathf.Sin(time * 22f + noiseSeed);
            // The upward push shrinks with severity, to 60% at full burn.
            torso.AddForce(Vector3.up * (13f + 5f * buck) * Mathf.Lerp(1f, 0.6f, BurnSeverity), ForceMode.Acceleration);
            if (head != null)
            {
                head.AddForce(Vector3.up * 9f, ForceMode.Acceleration);
            }

            // The hands are placed only when ground is found within 2.5 scale units under a point
            // just above the torso.
            if (BloodFX.GroundBelow(tp + Vector3.up * 0.3f * scale, 2.5f * scale, out var g, out var _))
            {
                if (FreeL())
                {
                    Pull(handL, g + f * 0.15f * scale - s * 0.2f * scale, 70f);
                }

                if (FreeR())
                {
                    Pull(handR, g + f * 0.15f * scale + s * 0.2f * scale, 70f);
                }
            }

            Twitch(torso, time * 15f + noiseSeed, 3f);
        }

        if (v52BRiseFail && u >= 0.6f)
        {
            HoldMuscles(0.06f, 0.4f, 0.5f);
            if (data.canFall)
            {
                KnockDown(0.4f);
            }

            torso.AddForce((Vector3.down * 2f + UnityEngine.Random.insideUnitSphere) * Mathf.Sqrt(Mathf.Max(0.3f, scale)), ForceMode.VelocityChange);
            NmSay(SayBurnScream, 0.7f);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Spawns a flame on one random body part every 0.06 to 0.11 seconds. The timer moves forward
    /// even when the unit is off screen, so effects do not pile up when it comes back into view.
    /// </summary>
    private void FlameFx(float time)
    {
        if (time < v52NextFlameFx)
        {
            return;
        }

        v52NextFlameFx = time + UnityEngine.Random.Range(0.06f, 0.11f);
        Rigidbody[] b = BodyRigs;
        if (b != null && b.Length != 0 && ViewCull.Visible(torso.position, 2f * Scale))
        {
            Rigidbody r = b[UnityEngine.Random.Range(0, b.Length)];
            if (r != null && !severed.Contains(r))
            {
                // Example: v5BurnLeft 2 gives 0.35 + 0.5 = 0.85; 2.6 or more clamps to 1.
                float strength = Mathf.Clamp01(0.35f + v5BurnLeft / 4f);
                ImpactFX.Flame(r.worldCenterOfMass + UnityEngine.Random.insideUnitSphere * 0.07f * Scale, Scale, strength);
            }
        }
    }

    private void SmoulderFx(float time)
    {
        if (time < v52NextSmoulderFx)
        {
            return;
        }

        // ph is progress through the smoulder, 0 at the end of the burn and 1 at v52SmoulderUntil.
        float ph = Mathf.Clamp01((time - v52SmoulderStart) / Mathf.Max(0.1f, v52SmoulderUntil - v52SmoulderStart));
        float k = v52SmoulderK * (1f - ph);
        // Puffs thin out as the smoulder ages, from about 0.18 seconds apart at the start to about
        // 0.6 seconds near the end.
        v52NextSmoulderFx = time + Mathf.Lerp(0.18f, 0.6f, ph) * UnityEngine.Random.Range(0.8f, 1.25f);
        Rigidbody[] b = BodyRigs;
        if (b != null && b.Length != 0 && ViewCull.Visible(torso.position, 2f * Scale))
        {
            Rigidbody r = b[UnityEngine.Random.Range(0, b.Length)];
            if (r != null && !severed.Contains(r))
            {
                Vector3 p = r.worldCenterOfMass + UnityEngine.Random.insideUnitSphere * 0.06f * Scale;
                ImpactFX.Smoulder(p, Scale, k);
                // Small flames still flicker during the first 22% of the smoulder, fading to zero
                // at 0.22. Example: ph 0.11 gives intensity 0.125. On dead units they show only
                // while Cfg54.DeadSmoulderOn is off.
                if (ph < 0.22f && UnityEngine.Random.value < 0.6f && (!data.Dead || !Cfg54.DeadSmoulderOn))
                {
                    ImpactFX.Flame(p, Scale * 0.7f, 0.25f * (1f - ph / 0.22f));
                }
            }
        }
    }

    /// <summary>
    /// Tries to light one nearby unit whose body touches this one. A burn can spread at most three
    /// times, since OnBurnStart resets v52Spreads.
    /// </summary>
    private void SpreadFire()
    {
        if (Cfg52.FireSpread == null || !Cfg52.FireSpread.Value || v52Spreads >= 3 || IsSpecialUnit)
        {
            return;
        }

        // The configured chance is halved because this is rolled every 0.5 seconds.
        float ch = Mathf.Clamp01(Cfg52.FireSpreadChance.Value) * 0.5f;
        if (ch <= 0f)
        {
            return;
        }

        fireNear.Clear();
        // Search radius 1.4 times the scale, never below 1.4.
        OverhaulManager.Query(Position, 1.4f * Mathf.Max(1f, Scale), fireNear);
        for (int i = 0; i < fireNear.Count; i++)
        {
            OverhaulUnit u = fireNear[i];
            if (u != null && u != this && !u.v5Burning && u.torso != null && u.data != null && !u.IsSpecialUnit && !u.InWaterAny)
            {
                // Touch distance is 0.42 times the average scale of the two units. Example: both
                // at scale 1 gives 0.42.
                float reach = 0.42f * (Scale + u.Scale) * 0.5f;
                if (BodiesTouch(u, reach) && UnityEngine.Random.value < ch * (u.data.Dead ? 0.6f : 1f))
                {
                    if (FireStarter.Ignite(u, small: true, "touching a burning unit"))
                    {
                        v52Spreads++;
                    }

                    // The loop stops after the first unit that touches and passes the roll,
                    // whether or not ignition succeeds, so at most one ignition is tried per call.
                    break;
                }
            }
        }

        // fireNear is a shared buffer and is cleared after use.
        fireNear.Clear();
    }

    /// <summary>
    /// True when any of this unit's torso, hip or head centres of mass lies within the given
    /// distance of any of the other unit's; squared distances avoid square roots.
    /// </summary>
    private bool BodiesTouch(OverhaulUnit o, float within)
    {
        float d2 = within * within;
        Rigidbody[] a = new Rigidbody[3] { torso, hip, head };
        Rigidbody[] c = new Rigidbody[3] { o.torso, o.hip, o.head };
        for (int i = 0; i < a.Length; i++)
        {
            if (!(a[i] == null))
            {
                for (int j = 0; j < c.Length; j++)
                {
                    if (c[j] != null && (a[i].worldCenterOfMass - c[j].worldCenterOfMass).sqrMagnitude < d2)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Decides what happens to a small fire once its fate time arrives: about 33% go out with
    /// embers and a line, about 35% flare up and stop counting as small, and the remaining 32% keep
    /// burning unchanged.
    /// </summary>
    private void SmallFireFate()
    {
        if (!v52SmallFire || Cfg52.FireSpread == null || !Cfg52.FireSpread.Value)
        {
            return;
        }

        float r = UnityEngine.Random.value;
        if (r < 0.33f)
        {
            for (int i = 0; i < v5BurnFx.Count; i++)
            {
                V5Hooks.Extinguish(v5BurnFx[i]);
            }

            v5NextBurnCheck = 0f;
            if (!data.Dead && !Mortal)
            {
                NmSay(SayPatOut, 0.6f);
            }

            ImpactFX.Embers(torso.position, Scale);
            if (Dbg)
            {
                Thought("The small fire on me sputtered out");
            }
        }
        else if (r < 0.68f)
        {
            for (int j = 0; j < v5BurnFx.Count; j++)
            {
                DamageOverTimeEffect f = v5BurnFx[j];
                if (f != null)
                {
                    f.Ping();
                }
            }

            v52SmallFire = false;
            if (Dbg)
            {
                Thought("The fire on me flared up");
            }
        }
    }
}
