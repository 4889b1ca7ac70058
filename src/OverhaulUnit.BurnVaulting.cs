using System;

namespace CinematicOverhaul
{
    // ───── Per-unit state ──────────────────────────────────────────────
    public partial class OverhaulUnit : UnityEngine.MonoBehaviour
    {
        // ───── Burn survivors: thrashing, still smouldering ─────────

        void SurvivorTick(float time, float dt)
        {
            // s is the survivor burn level; the probabilities, twitch amplitude and lerps below
            // read it as 0 to 1.
            float s = v52Survivor;
            float scale = Scale;

            // v5.2 BurnSurvivors: the body is alive enough to suffer.
            if (time >= v52NextSurvivorDmg)
            {
                // Damage ticks at a fixed 2 Hz whatever the frame rate; dt is not used for it.
                v52NextSurvivorDmg = time + 0.5f;
                float decay = Cfg52.BurnSurvivorDecay != null
                    ? UnityEngine.Mathf.Clamp(Cfg52.BurnSurvivorDecay.Value, 0f, 5f) : 0f;
                // Heat maps s from 0.3..1 onto 0..1, so survivors at 0.3 or below take no burn
                // damage. Example: s = 0.65 gives heat 0.5.
                float heat = UnityEngine.Mathf.Clamp01((s - 0.3f) / 0.7f);
                if (decay > 0f && heat > 0f && data.healthHandler != null && data.maxHealth > 0f)
                {
                    // The flag is raised only around this call and always lowered in finally, so a
                    // throwing TakeDamage cannot leave it set for the next hit.
                    HitContext.BleedTick = true;
                    try
                    {
                        // The rate is decay/60 of max health per second at full heat, applied in
                        // half-second ticks. Example: decay 2, heat 0.5, max health 100 takes
                        // 0.5*2/60*0.5*100 ≈ 0.83 per tick.
                        data.healthHandler.TakeDamage(heat * decay / 60f * 0.5f * data.maxHealth,
                            UnityEngine.Vector3.zero, null, DamageType.Default);
                    }
                    catch (Exception e) { V5Hooks.Report("burn survivor", e); }
                    finally { HitContext.BleedTick = false; }
                    // The tick may have killed the unit; nothing after this should push a dead
                    // body or change its timers.
                    if (data.Dead) return;
                }
            }
            if (time >= v52NextSurvivorLine)
            {
                // Groans come at random 5–11 s gaps so several survivors do not groan in step.
                v52NextSurvivorLine = time + UnityEngine.Random.Range(5f, 11f);
                NmSay(SayBurntGroan, 0.55f);
            }
            if (time >= v52NextSurvivorFlinch)
            {
                v52NextSurvivorFlinch = time + 1f;
                // At most one roll per second; at s = 1 attacks are interrupted about half the
                // time.
                if (UnityEngine.Random.value < 0.5f * s && data.weaponHandler != null)
                    data.weaponHandler.StopAttacksFor(UnityEngine.Random.Range(0.5f, 1.3f));
            }

            // Constant low-amplitude body twitch; weaker muscles, slower
            // recovery, but the body is still there.
            Twitch(torso, time * 13f + noiseSeed, 1.6f * s);

            // v5.3: vault/climb small obstacles — still burning.
            SurvivorObstacleStep(time);

            // Panic covers a unit that has lost most ragdoll control or is already falling; it
            // picks the on-the-ground writhe below instead of the standing one.
            bool panic = data.ragdollControl < 0.5f || data.fallTime > 0f;
            // A running struggle is stepped every frame and ends this tick; a new one is never
            // scheduled while one runs.
            if (time < v52StruggleUntil)
            {
                SurvivorStruggleStep(time, s, scale);
                return;
            }
            if (time < v52NextStruggle) return;
            // The gap shrinks as s rises. Example: at s = 1 the 1.4–3.6 s range becomes about
            // 1–2.5 s, and at s = 0 it becomes 2.2–5.8 s.
            v52NextStruggle = time + UnityEngine.Random.Range(1.4f, 3.6f)
                * UnityEngine.Mathf.Lerp(1.6f, 0.7f, s); // the more destroyed, the more often the fights

            if (panic)
            {
                // Flopping limply, already on the ground.
                v52StruggleUntil = time + UnityEngine.Random.Range(0.9f, 1.7f);
                // Decided once per struggle; a failed struggle gives up partway through (see
                // SurvivorStruggleStep).
                v52StruggleFail = UnityEngine.Random.value < UnityEngine.Mathf.Lerp(0.3f, 0.85f, s);
                // Setting fallTime just below zero makes the fall count as over, so the struggle
                // can lift the body.
                if (data.fallTime > 0f) data.fallTime = -0.1f;
                HoldMuscles(0.25f, 0.3f, 1.4f);
            }
            else if (UnityEngine.Random.value < UnityEngine.Mathf.Lerp(0.35f, 0.9f, s))
            {
                // Standing: the violent writhe — roll on the spot, then throw
                // themselves down; deep deterioration does it more often.
                HoldMuscles(UnityEngine.Mathf.Lerp(0.45f, 0.15f, s),
                    UnityEngine.Random.Range(0.25f, 0.6f),
                    UnityEngine.Mathf.Lerp(0.6f, 2.2f, s));
                // The push scales with the square root of unit size, clamped to at least 0.3, so
                // tiny units still get a visible shove.
                torso.AddForce((UnityEngine.Vector3.down * 0.8f + Flat(UnityEngine.Random.insideUnitSphere) * 0.8f)
                               * UnityEngine.Mathf.Sqrt(UnityEngine.Mathf.Max(0.3f, scale)),
                    UnityEngine.ForceMode.VelocityChange);
                // A knockdown is only forced on badly burnt survivors (s > 0.5) and only when the
                // unit is currently allowed to fall.
                if (s > 0.5f && UnityEngine.Random.value < 0.55f * s && data.canFall && data.cantFallForSeconds <= 0f)
                {
                    KnockDown(UnityEngine.Random.Range(0.6f, 1.5f));
                    NmSay(SayBurntGroan, 0.7f);
                }
            }
        }

        // One struggle: thrash within the current burn state.
        void SurvivorStruggleStep(float time, float s, float scale)
        {
            // t runs from 0 at 1.7 s before the end toward 1 at the end. Struggles shorter than
            // 1.7 s start with t above 0. Example: a 0.9 s struggle starts at t ≈ 0.47.
            float t = 1f - (v52StruggleUntil - time) / 1.7f;
            // A failing struggle still thrashes until t reaches 0.6, then gives up.
            if (!v52StruggleFail || t < 0.6f)
            {
                // Rolling, pushing, clawing at the ground/the air.
                float wave = 0.5f + 0.5f * UnityEngine.Mathf.Sin(time * 24f + noiseSeed);
                // A stronger burn weakens the lift, down to 55% at s = 1, and the sine wobble
                // varies it between 9 and 13.
                torso.AddForce(UnityEngine.Vector3.up * (9f + 4f * wave) * UnityEngine.Mathf.Lerp(1f, 0.55f, s),
                    UnityEngine.ForceMode.Acceleration);
                if (head != null) head.AddForce(UnityEngine.Vector3.up * 6f, UnityEngine.ForceMode.Acceleration);
                UnityEngine.Vector3 fwd = FacingNow();
                UnityEngine.Vector3 sideV = Side(fwd);
                UnityEngine.Vector3 gpF, gpN;
                // The hands claw only when there is ground within reach; in the air they are left
                // alone.
                if (BloodFX.GroundBelow(torso.position + UnityEngine.Vector3.up * 0.3f * scale, 2.5f * scale,
                        out gpF, out gpN))
                {
                    // Hands already holding something keep their hold.
                    if (FreeL()) Pull(handL, gpF + fwd * 0.15f * scale - sideV * 0.2f * scale, 55f);
                    if (FreeR()) Pull(handR, gpF + fwd * 0.15f * scale + sideV * 0.2f * scale, 55f);
                }
                Twitch(torso, time * 17f + noiseSeed, 3f * s);
            }
            else
            {
                // Gave up: lies there still thrashing faintly — it's over.
                HoldMuscles(0.12f, 0.6f, 1f);
                if (data.canFall) KnockDown(0.5f);
                // Zeroing the end time stops further struggle steps at once; the next struggle
                // still waits on v52NextStruggle.
                v52StruggleUntil = 0f;
            }
        }

        // v5.2: survivors move slowly and can't sprint.
        void BurntInput(GeneralInput input)
        {
            // Only survivors above 0.2 who are no longer burning are slowed; a burning unit keeps
            // its burning movement.
            if (input == null || v52Survivor <= 0.2f || v5Burning || data.Dead ||
                Cfg52.BurnSurvivors == null || !Cfg52.BurnSurvivors.Value) return;
            float s = v52Survivor;
            // Speed drops from 85% at s = 0 to 35% at s = 1. Example: s = 0.5 gives 60%.
            input.inputDirection *= UnityEngine.Mathf.Lerp(0.85f, 0.35f, s);
            input.shift = false;
        }

        // ───── v5.3 BURNING VAULT / OBSTACLE MOVEMENT ───────────────────
        //  Burning units no longer simply run into walls and crates: they
        //  react to what's ahead of them with a whole-body ragdoll move.
        //
        //   · CLIMB : something chest-high but vaultable. The hands reach
        //             over the top first while the body is lifted, then the
        //             body is driven forward over it.
        //   · HOP   : a low edge → knees pushed, hands forward.
        //   · DROP  : a ledge or drop ahead → run off it, arms windmilling.
        //   · HIT   : a wall → the body bounces off and turns away.
        //
        //  Any of them can be botched; the body then tumbles down.
        //  Riders never start a vault.
        // ─────────────────────────────────────────────────────────────────

        internal float SecondsSinceHit53 { get { return UnityEngine.Time.time - lastHitTime; } }

        // Enabled unless v5.3 is off or ragdoll physics are off.
        static bool VaultOn
        {
            // The vault needs both its own setting and global ragdoll physics.
            get { return Cfg53.BurnVaulting != null && Cfg53.BurnVaulting.Value
                      && Cfg.PhysicsEnabled.Value; }
        }

        // True when this unit may start/continue a vault at all.
        bool CanVault
        {
            get
            {
                if (!VaultOn || IsBeast || IsArtillery) return false;
                if (data == null || !data.canFall || data.Dead) return false;
                if (torso == null || hip == null) return false;
                // Riders leave locomotion to their mount.
                if (unit != null && unit.IsRider) return false;
                // A unit with one leg left can still vault; only a unit missing both cannot.
                return !LostLegL || !LostLegR;
            }
        }

        void ResetV53() { v53VKind = 0; v53VCooldown = 0f; }

        // The burning entry point: probes the path and, if something is
        // there, starts a vault. Returns true while the vault is running (the
        // controller then skips its normal Move this frame). k: burn strength.
        bool BurnObstacleStep(UnityEngine.Vector3 runDir, float k)
        {
            // Losing eligibility mid-move drops the vault at once, with no cooldown.
            if (!CanVault) { v53VKind = 0; return false; }
            float time = UnityEngine.Time.time;
            if (v53VKind != 0)
            {
                // After a burning move ends there is a 0.5 s cooldown before the next probe, so a
                // unit does not start a second vault against the same obstacle straight away.
                if (time >= v53VUntil) { v53VKind = 0; v53VCooldown = time + 0.5f; return false; }
                // k is clamped to 0.5–3 so a very strong or weak burn cannot make the move forces
                // run away or vanish.
                ObstacleMoveStep(time, UnityEngine.Mathf.Clamp(k, 0.5f, 3f), runDir, true);
                return true;
            }
            if (time < v53NextProbe || time < v53VCooldown) return false;
            // Probing is throttled to about 12 per second; the raycasts below cost more than a
            // per-frame check should.
            v53NextProbe = time + 0.08f; // ~12/s
            // A unit that is falling or has little ragdoll control cannot start a vault.
            if (data.fallTime > 0f || data.ragdollControl < 0.6f) return false;

            UnityEngine.Vector3 v = Flat(torso.velocity);
            float speed = v.magnitude;
            // v5.8: burning leapers with a water goal ignore the speed gate.
            bool cliffLeap = v5HasWaterGoal && Cfg58.BurnLeaps
                             && Flat(runDir).sqrMagnitude > 1e-4f;
            // The speed gate scales with the square root of size. Example: at scale 1 the unit
            // needs 1.1 per second of flat speed.
            if (speed < 1.1f * UnityEngine.Mathf.Sqrt(UnityEngine.Mathf.Max(0.3f, Scale)))
            {
                if (!cliffLeap) return false;
                // Not-moving-but-burning: probe along the heading they point.
                v = Flat(runDir);
                // A standing leaper probes along its intended heading at an assumed speed just
                // above the gate.
                runDir = v.normalized;
                speed = 1.2f * UnityEngine.Mathf.Sqrt(UnityEngine.Mathf.Max(0.3f, Scale));
            }
            else
                runDir = UnityEngine.Vector3.Dot(v / speed, Flat(runDir).normalized) > 0.3f
                    ? v / speed : Flat(runDir).normalized;

            UnityEngine.Vector3 top, normal;
            int kind = ProbeObstacle(runDir, speed, out top, out normal);
            bool cliff = false;
            // With a water goal, a tall wall ahead counts as a wall hit (kind 4) even where the
            // probe found nothing.
            if (kind == 0 && cliffLeap && WallHeight(runDir, out v) > 1.3f * Scale)
            { kind = 4; cliff = true; }
            if (kind == 0) return false;
            if (cliffLeap)
            {
                // The water goal may change or cancel the move. A returned 0 means no move.
                kind = WaterBoundObstacle(kind, runDir, ref top, normal, cliff);
                if (kind == 0) return false;
            }
            StartObstacleMove(kind, runDir, top, normal, time, true);
            return true;
        }

        // The survivor entry point: only hops and drops — climbs become
        // clumsy hops, sheer walls stop them.
        void SurvivorObstacleStep(float time)
        {
            // Survivors at s below 0.2 never vault.
            if (!CanVault || v52Survivor < 0.2f) return;
            if (v53VKind != 0)
            {
                // Survivors get a longer 1.5 s cooldown than burning units and move at a fixed k
                // of 0.7 along the latched direction.
                if (time >= v53VUntil) { v53VKind = 0; v53VCooldown = time + 1.5f; return; }
                ObstacleMoveStep(time, 0.7f, v53VDir, false);
                return;
            }
            if (time < v53NextProbe || time < v53VCooldown) return;
            v53NextProbe = time + 0.15f;
            UnityEngine.Vector3 v = Flat(torso.velocity);
            float speed = v.magnitude;
            if (speed < 0.6f || data.fallTime > 0f || data.ragdollControl < 0.5f) return;

            UnityEngine.Vector3 top, normal;
            int kind = ProbeObstacle(v / speed, speed, out top, out normal);
            // Survivors never climb or hit walls. Hops and drops always start, while climbs start
            // 60% of the time and become hops.
            if (kind == 2 || kind == 3 || (kind == 1 && UnityEngine.Random.value < 0.6f))
                StartObstacleMove(kind == 3 ? 3 : 2, v / speed, top, normal, time, false);
        }

        // ── The probe: raycasts ahead + ground checks ────────────────
        //  Returns 0 none, 1 climb, 2 hop, 3 drop, 4 wall. `top` is the
        //  standing point for climbs/drops, `normal` the surface against
        //  which a wall was hit.
        int ProbeObstacle(UnityEngine.Vector3 dir, float speed, out UnityEngine.Vector3 top,
            out UnityEngine.Vector3 normal)
        {
            top = UnityEngine.Vector3.zero;
            // Defaults face back toward the mover, so a caller reading normal on a 0 result still
            // gets a sensible direction.
            normal = -dir;
            float scale = Scale;
            UnityEngine.Vector3 hipP = hip.position;
            UnityEngine.Vector3 gFront;
            UnityEngine.Vector3 hn;
            // Without ground under the hip, nothing is probed; an airborne unit never starts a
            // move.
            if (!BloodFX.GroundBelow(hipP + UnityEngine.Vector3.up * 0.2f * scale, 3f * scale, out gFront, out hn)) return 0;
            float ground = gFront.y;

            // Horizontal rays at four heights: the highest one hit says how
            // tall the obstacle is, the lowest/nearest gives distance and normal.
            float range = 0.75f * scale + speed * 0.14f;
            // Rays start at ground height below the hip, so the heights array is measured from the
            // ground.
            UnityEngine.Vector3 aheadOrig = new UnityEngine.Vector3(hipP.x, ground, hipP.z);
            float[] heights = { 0.22f, 0.55f, 0.95f, 1.45f };
            int blocked = -1;
            float best = range;
            for (int i = 0; i < heights.Length; i++)
            {
                UnityEngine.RaycastHit h;
                if (!StaticRay(aheadOrig + UnityEngine.Vector3.up * heights[i] * scale, dir, range, out h)) continue;
                blocked = i;
                // The lowest ray always sets the distance and normal when it hits; higher rays
                // replace them only when nearer.
                if (i == 0 || h.distance < best) { best = h.distance; normal = h.normal; }
            }

            if (blocked < 0)
            {
                // Nothing ahead: maybe a ledge ~0.7·scale further, or a drop
                // right where the body is heading.
                UnityEngine.Vector3 a2 = aheadOrig + dir * (0.7f * scale + speed * 0.10f);
                UnityEngine.Vector3 g2;
                if (BloodFX.GroundBelow(a2 + UnityEngine.Vector3.up * 0.6f * scale, 5f * scale, out g2, out hn))
                {
                    // Only a drop deeper than 0.6 scale counts; a shallower dip is run over.
                    if (ground - g2.y > 0.6f * scale) { top = g2; return 3; }
                }
                else
                { top = a2 - UnityEngine.Vector3.up * 2f * scale; return 3; }
                return 0;
            }

            // Something blocks the way. Face-on only: grazed walls get no
            // vault reaction.
            UnityEngine.Vector3 hn0 = Flat(normal);
            // The hit normal must face the runner within about 70°, since cos 70° ≈ 0.35.
            if (UnityEngine.Vector3.Dot(hn0.normalized, -dir) < 0.35f) return 0;
            // The 1.45 ray hit, so the obstacle is taller than a climb can grasp.
            if (blocked >= 3)
            {
                // The wall top is an estimate at ray height, since the real top is not probed.
                top = aheadOrig + dir * best + UnityEngine.Vector3.up * 1.45f * scale; // tall wall: use its edge
                // Only a real dash runs into a tall wall; slower units just
                // stop in front of it.
                if (speed > 1.8f * UnityEngine.Mathf.Sqrt(UnityEngine.Mathf.Max(0.3f, scale))) return 4;
                return 0;
            }
            // The downward probe starts just past the hit point and 1.6 scale up, so it lands on
            // the obstacle's top surface.
            UnityEngine.Vector3 probe = aheadOrig + dir * (best + 0.18f * scale) + UnityEngine.Vector3.up * 1.6f * scale;
            UnityEngine.RaycastHit down;
            // A miss means the space beyond is open or the hit was thin; no move is started.
            if (!StaticRay(probe, UnityEngine.Vector3.down, 1.6f * scale, out down)) return 0;
            top = down.point;
            float rise = top.y - ground;
            if (rise < 0.12f * scale) return 0; // step/crack: just run it
            if (rise < 0.38f * scale) return 2; // hop: the burning clears it quickly
            if (rise > 1.35f * scale) return 4; // taller than the climb's grasp line
            return 1;
        }

        // Raycast that ignores unit bodies and light props (they get knocked
        // aside) and keeps the nearest remaining hit.
        bool StaticRay(UnityEngine.Vector3 from, UnityEngine.Vector3 dir, float dist,
            out UnityEngine.RaycastHit hit)
        {
            hit = default(UnityEngine.RaycastHit);
            // The hits buffer is shared and reused; the results are only valid until the next
            // call.
            int n = UnityEngine.Physics.RaycastNonAlloc(from, dir, v53Hits, dist, UnityEngine.Physics.DefaultRaycastLayers, UnityEngine.QueryTriggerInteraction.Ignore);
            float bestD = float.MaxValue;
            bool got = false;
            for (int i = 0; i < n; i++)
            {
                UnityEngine.RaycastHit h = v53Hits[i];
                UnityEngine.Collider c = h.collider;
                // RaycastNonAlloc does not sort its hits, so the loop keeps the nearest itself.
                if (c == null || h.distance >= bestD) continue;
                UnityEngine.Rigidbody r = c.attachedRigidbody;
                // v5.7: skip any unit's body — a burning unit runs into
                // units far more often than into scattered props.
                if (r != null && UnitSplatter.OwnerOf(r) != null) continue;
                // Bodies lighter than 40 times the scale (clamped to at least 0.5) are treated as
                // pushable.
                if (r != null && r.mass < 40f * UnityEngine.Mathf.Max(0.5f, Scale)) continue; // a light prop isn't in the way
                bestD = h.distance;
                hit = h;
                got = true;
            }
            return got;
        }

        // Committing to an obstacle move: latch its geometry and timing,
        // then give the body its first push.
        void StartObstacleMove(int kind, UnityEngine.Vector3 dir, UnityEngine.Vector3 top,
            UnityEngine.Vector3 normal, float time, bool burning)
        {
            v53VKind = kind;
            v53VStart = time;
            v53VDir = dir;
            v53VTop = top;
            v53VBotched = false;
            // v5.8: vault-and-scramble — only a climb with the scramble flag
            // set; the flag clears here regardless.
            v58Scrambling = (v58Scramble && kind == 1);
            v58Scramble = false;
            float scale = Scale;
            float sc = UnityEngine.Mathf.Sqrt(UnityEngine.Mathf.Max(0.3f, scale));
            float sev = BurnSeverity;
            float botchBase = Cfg53.BurnVaultBotch != null
                ? UnityEngine.Mathf.Clamp01(Cfg53.BurnVaultBotch.Value) : 0.35f;

            // Holds are released before any force is applied, so a grabbed object cannot anchor
            // the push.
            ReleaseHolds(); // let go of anything held; the move reaches again

            switch (kind)
            {
                case 5: StartLeap(dir, time); break; // v5.8: leap into the water
                case 1: // CLIMB
                    v53VUntil = time + (v58Scrambling ? 1.05f : 0.62f) * sc; // v5.8: slower winding climb
                    // The botch chance grows with severity. Non-burning climbers get +0.4.
                    // Example: base 0.35 at full severity is 0.56, or 0.96 when not burning.
                    v53VBotch = UnityEngine.Random.value < UnityEngine.Mathf.Clamp01(
                        botchBase * UnityEngine.Mathf.Lerp(0.8f, 1.6f, sev) + (burning ? 0f : 0.4f));
                    if (burning) NmSay(SayBurnScream, 0.4f);
                    break;
                case 2: // HOP
                    v53VUntil = time + 0.5f * sc;
                    v53VBotch = UnityEngine.Random.value < (burning ? 0.55f : 0.75f);
                    torso.AddForce((dir * 1.6f + UnityEngine.Vector3.down * 0.4f) * sc,
                        UnityEngine.ForceMode.VelocityChange);
                    break;
                case 3: // DROP — run off the edge
                    v53VUntil = time + 0.7f * sc;
                    // high drops are always botched
                    float h0 = hip.position.y - top.y;
                    // Any drop where the hip is more than 1.2 scale above the landing point is
                    // always botched; otherwise 60%.
                    v53VBotch = h0 > 1.2f * scale || UnityEngine.Random.value < 0.6f;
                    torso.AddForce(dir * 1.4f * sc, UnityEngine.ForceMode.VelocityChange);
                    break;
                case 4: // HIT — the body bounces off the wall
                    v53VUntil = time + 0.6f * sc;
                    v53VBotch = UnityEngine.Random.value < 0.4f;
                    {
                        UnityEngine.Vector3 n = Flat(normal);
                        // A near-vertical or zero normal falls back to bouncing straight back
                        // along the run.
                        n = n.sqrMagnitude > 0.01f ? n.normalized : -dir;
                        torso.AddForce((n * 2.6f + UnityEngine.Vector3.up * 0.5f) * sc,
                            UnityEngine.ForceMode.VelocityChange);
                        if (head != null) head.AddForce((n * 3.5f + UnityEngine.Vector3.up * 0.8f) * sc,
                            UnityEngine.ForceMode.VelocityChange);
                        HoldMuscles(0.3f, 0.25f, 0.6f);
                        // Re-aim the drive so it stops pushing into the wall.
                        nmUDir = Turn(UnityEngine.Vector3.Reflect(dir, n), UnityEngine.Random.Range(-50f, 50f));
                        Sfx.Play(Sfx.Kind.Thud, torso.position, 0.6f, 0f);
                        if (burning) NmSay(SayBurnScream, 0.7f);
                    }
                    break;
            }
            if (Dbg) Thought(kind == 1 ? (v58Scrambling ? (v53VBotch ? "Scrambling over the wall... badly" : "Scrambling over the wall to the water") : (v53VBotch ? "Vaulting... badly" : "Vaulting over it")) : kind == 2 ? "Tripped on something" : kind == 3 ? "Stumbling off a ledge" : kind == 5 ? "Leaping for the water" : "Ran into a wall");
        }

        // The vault itself (runs in the locomotion controller slot for its
        // duration): sub-phase per kind, always with whole-body action.
        void ObstacleMoveStep(float time, float k, UnityEngine.Vector3 runDir, bool burning)
        {
            float scale = Scale;
            // p is progress 0..1 through the move; the 0.05 s floor avoids dividing by zero.
            float p = UnityEngine.Mathf.Clamp01((time - v53VStart) / UnityEngine.Mathf.Max(0.05f, v53VUntil - v53VStart));
            UnityEngine.Vector3 fwd = v53VDir;
            UnityEngine.Vector3 sideV = Side(fwd);
            UnityEngine.Vector3 at = torso.position;

            switch (v53VKind)
            {
                case 5: LeapStep(time, k); break; // v5.8: in flight — see LeapStep
                case 1: // ── CLIMB: over it ───────────────────────────
                    SetDrive(fwd, 1f, fwd, 400f, 0.12f, true, true); // legs still keep pumping
                    if (v53VBotch && p > (v58Scrambling ? 0.6f : 0.45f)) // v5.8: longer grab-and-fail attempt
                    {
                        // A botched climb applies its failure impulse once; after that the climb
                        // case does nothing until the move ends.
                        if (v53VBotched) break;
                        v53VBotched = true;
                        // Failure: weight off the feet, the body folds forward.
                        torso.AddForce((fwd * 2.2f + UnityEngine.Vector3.down * 1.2f) * UnityEngine.Mathf.Sqrt(UnityEngine.Mathf.Max(0.3f, scale)),
                            UnityEngine.ForceMode.VelocityChange);
                        torso.AddTorque(sideV * 9f, UnityEngine.ForceMode.VelocityChange);
                        if (kneeL != null) kneeL.AddForce(-fwd * 3f + UnityEngine.Vector3.up * 2f, UnityEngine.ForceMode.VelocityChange);
                        if (kneeR != null) kneeR.AddForce(-fwd * 3f + UnityEngine.Vector3.up * 2f, UnityEngine.ForceMode.VelocityChange);
                        TumbleDown(burning, 0.9f);
                        break;
                    }
                    // Hands first: arms reach over, the body is lifted.
                    float dh = UnityEngine.Mathf.Max(0f, v53VTop.y - hip.position.y);
                    if (p < (v58Scrambling ? 0.68f : 0.55f)) // v5.8: the hands hold longer on a slow scramble
                    {
                        if (FreeL()) Pull(handL, v53VTop - sideV * 0.2f * scale + UnityEngine.Vector3.up * 0.05f * scale, 140f * k);
                        if (FreeR()) Pull(handR, v53VTop + sideV * 0.2f * scale + UnityEngine.Vector3.up * 0.05f * scale, 140f * k);
                        // The lift grows with how far the top is above the hip. Example: 0.5 m at
                        // scale 1 gives 22 + 15 = 37.
                        float lift = (22f + dh / UnityEngine.Mathf.Max(0.3f, scale) * 30f) * (v58Scrambling ? 1.3f : 1f);
                        torso.AddForce((UnityEngine.Vector3.up * lift + fwd * 9f)
                                       * UnityEngine.Mathf.Lerp(1f, 0.6f, p), UnityEngine.ForceMode.Acceleration);
                        hip.AddForce(UnityEngine.Vector3.up * (lift + 14f) + fwd * 8f, UnityEngine.ForceMode.Acceleration);
                        // v5.4: the legs dig in and kick the body up and over.
                        UnityEngine.Rigidbody[] legDrive = { legL, legR, kneeL, kneeR };
                        for (int i = 0; i < legDrive.Length; i++)
                        {
                            UnityEngine.Rigidbody lg = legDrive[i];
                            if (lg == null || severed.Contains(lg)) continue;
                            // The sideways kick takes its sign from noiseSeed, so each unit always
                            // veers to the same side.
                            lg.AddForce(UnityEngine.Vector3.up * (lift + 18f) + fwd * 16f
                                        + sideV * 12f * ((noiseSeed % 2f > 1f) ? 1f : -1f),
                                UnityEngine.ForceMode.Acceleration);
                        }
                    }
                    else
                    {
                        // Over the top: horizontal drive, hands reach for the
                        // ground ahead.
                        torso.AddForce(fwd * 14f * k + UnityEngine.Vector3.down * 3f, UnityEngine.ForceMode.Acceleration);
                        hip.AddForce(fwd * 12f * k, UnityEngine.ForceMode.Acceleration);
                        if (FreeL()) Pull(handL, at + fwd * 0.45f * scale - sideV * 0.3f * scale, 70f * k);
                        if (FreeR()) Pull(handR, at + fwd * 0.45f * scale + sideV * 0.3f * scale, 70f * k);
                        if (p > 0.9f && UnityEngine.Random.value < 0.25f * k)
                        { HoldMuscles(0.4f, 0.15f, 0.4f); }
                    }
                    break;
                case 2: // ── HOP: step over it ────────────────────────
                    SetDrive(fwd, 0.8f, fwd, 300f, 0.12f, true, false);
                    if (p < 0.4f)
                    {
                        // Knees pulled back, the left one harder.
                        if (kneeL != null) kneeL.AddForce(-fwd * 30f, UnityEngine.ForceMode.Acceleration);
                        if (kneeR != null) kneeR.AddForce(-fwd * 22f, UnityEngine.ForceMode.Acceleration);
                        torso.AddForce(fwd * 18f * k, UnityEngine.ForceMode.Acceleration);
                    }
                    if (FreeL()) Pull(handL, at + fwd * 0.6f * scale - sideV * 0.3f * scale - UnityEngine.Vector3.up * 0.35f * scale, 110f * k);
                    if (FreeR()) Pull(handR, at + fwd * 0.6f * scale + sideV * 0.3f * scale - UnityEngine.Vector3.up * 0.35f * scale, 110f * k);
                    // The botch is checked after the hands are set, so a botched hop still reaches
                    // forward as it falls.
                    if (v53VBotch && !v53VBotched && p > 0.3f)
                    {
                        v53VBotched = true;
                        torso.AddTorque(sideV * 6f, UnityEngine.ForceMode.VelocityChange);
                        TumbleDown(burning, 0.7f);
                    }
                    else if (!v53VBotch && p > 0.35f && p < 0.45f)
                        HoldMuscles(0.45f, 0.1f, 0.35f); // brief tuck on landing
                    break;
                case 3: // ── DROP: off the edge ───────────────────────
                    SetDrive(fwd, 0.9f, fwd, 300f, 0.12f, true, false);
                    // The hands trace circles 2.4 rad out of phase with each other, which makes
                    // the windmill.
                    if (FreeL()) { float w = time * 13f + noiseSeed; Pull(handL, at - sideV * 0.35f * scale + (UnityEngine.Vector3.up * UnityEngine.Mathf.Cos(w) + fwd * UnityEngine.Mathf.Sin(w)) * 0.45f * scale, 120f * k); }
                    if (FreeR()) { float w2 = time * 13f + noiseSeed + 2.4f; Pull(handR, at + sideV * 0.35f * scale + (UnityEngine.Vector3.up * UnityEngine.Mathf.Cos(w2) + fwd * UnityEngine.Mathf.Sin(w2)) * 0.45f * scale, 120f * k); }
                    torso.AddForce(fwd * 6f, UnityEngine.ForceMode.Acceleration); // push off the edge
                    if (v53VBotch && !v53VBotched && p > 0.25f)
                    {
                        v53VBotched = true;
                        torso.AddTorque(sideV * 5f, UnityEngine.ForceMode.VelocityChange);
                        TumbleDown(burning, 1.1f);
                    }
                    break;
                case 4: // ── HIT: hands to the face ──────────────────
                    // A zero drive direction with facing set to nmUDir holds the unit still while
                    // it turns away from the wall.
                    SetDrive(UnityEngine.Vector3.zero, 0f, nmUDir, 200f, 0.12f, true, false);
                    UnityEngine.Vector3 hp = head != null ? head.position : at + UnityEngine.Vector3.up * 0.3f * scale;
                    if (FreeL()) Pull(handL, hp - sideV * 0.08f * scale + fwd * 0.1f * scale, 120f * k);
                    if (FreeR()) Pull(handR, hp + sideV * 0.08f * scale + fwd * 0.1f * scale, 120f * k);
                    if (v53VBotch && !v53VBotched && p > 0.2f) { v53VBotched = true; TumbleDown(burning, 0.8f); }
                    break;
            }
        }

        // A botched move ends the same way: the body goes down, briefly
        // unable to act — flailing when burning.
        void TumbleDown(bool burning, float seconds)
        {
            // The knockdown is skipped while falling is blocked, but the limp muscles and thud
            // still play.
            if (data.canFall && data.cantFallForSeconds <= 0f) KnockDown(seconds);
            HoldMuscles(0.08f, 0.35f, 0.6f); // flailing, not grasping
            Sfx.Play(Sfx.Kind.Thud, torso.position, 0.5f, 0f);
            // A tumble starts a burn phase only when no phase is running.
            if (burning && BurnPhasesOn && v52BPhase == 0) EnterBurnPhase(2, UnityEngine.Random.Range(1.4f, 3f));
            // The move ends within 0.25 s of a tumble; it is never extended.
            v53VUntil = UnityEngine.Mathf.Min(v53VUntil, UnityEngine.Time.time + 0.25f);
        }

        // ───── v5.4 BLIND SPRINT — TO THE WATER OR INTO THE FIGHT ───────
        //  A burning runner blunders along a wandering heading, and while
        //  running it may:
        //
        //   · TACKLE  — barrel into a nearby living opponent ahead; much
        //               more likely when that opponent stands between the
        //               runner and the water.
        //   · FALL    — trip while running and go down.
        // ─────────────────────────────────────────────────────────────────

        internal bool Tackling { get { return v54Tackle != null; } }

        void ResetV54()
        {
            v54Heading = UnityEngine.Vector3.zero;
            v54Tackle = null; v54TackleCooldown = 0f;
            v54CorpseFireAt = 0f; v54CorpseFire = false;
            v54SmoulderSet = false; v54CorpseCharLeft = 0f; v54AshUntil = 0f; v54DeathLooked = false;
        }

        // ── V54 EVERY-FRAME UPDATE ────
        // Things that must stay correct no matter which locomotion slot the
        // unit is in: a tackle ending when the tackler dies or stops burning,
        // and the corpse fire.
        void V54Always(float dt)
        {
            if (!Cfg5.On || torso == null || data == null) return;
            // The attacker dying or losing its flames ends the tackle.
            if (v54Tackle != null && (data.Dead || !v5Burning || nmU != NmUpper.Burning))
                v54Tackle = null;
            CorpseFireTick(UnityEngine.Time.time); // v5.5 corpse fire, its own goals
        }

        // Where a goal-less runner is heading: its facing, turned by a slow
        // Perlin wander with a sharp turn every few seconds.
        UnityEngine.Vector3 BlindHeading(float time, UnityEngine.Vector3 facing)
        {
            // A near-zero heading means it is unset (after ResetV54); it starts from the facing,
            // or from the torso forward when the facing is flat or zero.
            if (v54Heading.sqrMagnitude < 0.01f)
            {
                UnityEngine.Vector3 f0 = Flat(facing);
                v54Heading = f0.sqrMagnitude > 1e-4f ? f0.normalized : Flat(torso.transform.forward).normalized;
                v54HeadingNext = time + UnityEngine.Random.Range(0.8f, 2.2f);
            }
            if (time >= v54HeadingNext)
            {
                v54HeadingNext = time + UnityEngine.Random.Range(0.9f, 2.6f);
                // 60% of sharp turns are damped to 45%, so most are under about 68°.
                v54Heading = Turn(v54Heading, UnityEngine.Random.Range(-150f, 150f)
                    * (UnityEngine.Random.value < 0.6f ? 0.45f : 1f));
            }
            // The Perlin wander adds up to ±30° on top of the latched heading.
            return Turn(v54Heading, (UnityEngine.Mathf.PerlinNoise(time * 1.1f, noiseSeed + 3f) - 0.5f) * 60f);
        }

        // ── v5.4 RUN-ONLY STATE ───────────────────────────────────────────
        //  Called while this unit is running on fire. Returns 0 to run on
        //  normally, 2 when it tripped into a fall this frame, or the tackle
        //  step's result while a tackle runs.
        int V54RunStep(float time, float k, float scale)
        {
            // A tackle in flight owns the controls outright.
            if (v54Tackle != null) return TackleStep(time, k, scale);
            if (Cfg54.RunOn && time >= v54NextFallRoll)
            {
                v54NextFallRoll = time + 0.5f;
                float risk = (Cfg54.BurnRunFalls != null
                    ? UnityEngine.Mathf.Clamp01(Cfg54.BurnRunFalls.Value) : 0f)
                    * 0.5f * UnityEngine.Mathf.Lerp(1f, 1.6f, BurnSeverity);
                // No trip within 1 s of a burn phase starting, while airborne, or during a vault.
                // The risk rolls twice per second.
                if (time - v52BPhaseStart > 1f && data.isGrounded && v53VKind == 0 && UnityEngine.Random.value < risk)
                {
                    // Pushing hard on its feet: a short stumble phase before
                    // it goes down.
                    EnterBurnPhase(1, UnityEngine.Random.Range(0.45f, 0.7f));
                    if (Dbg) Thought("On fire: tripped while running");
                    return 2;
                }
            }
            // Barrelling into someone — rolled ~5×/s from the run path.
            if (Cfg54.TacklesOn
                && time >= v54NextTackleLook && time >= v54TackleCooldown)
            {
                v54NextTackleLook = time + 0.2f;
                if (TryStartTackle(time)) return TackleStep(time, k, scale);
            }
            return 0;
        }

        // Scan for a living opponent ahead and roll for the tackle: a target
        // on the burning unit's own path to the water is much more likely;
        // anyone else right ahead, rarely.
        bool TryStartTackle(float time)
        {
            // A tackle needs a grounded, upright, non-vaulting unit at least 0.4 s into its burn
            // phase.
            if (!data.isGrounded || data.fallTime > 0f || data.ragdollControl < 0.6f || Mortal || v53VKind != 0
                || time - v52BPhaseStart < 0.4f || IsBeast || IsSpecialUnit)
                return false;
            UnityEngine.Vector3 pos = Position;
            float scale = Scale;
            UnityEngine.Vector3 fwd = Flat(torso.velocity);
            float fwdSpeed = fwd.magnitude;
            if (fwdSpeed < 1.2f * UnityEngine.Mathf.Sqrt(UnityEngine.Mathf.Max(0.3f, scale))) return false;
            fwd /= fwdSpeed;
            bool withWater = v5HasWaterGoal;
            UnityEngine.Vector3 toWater = UnityEngine.Vector3.zero;
            float waterDist = 0f;
            if (withWater)
            {
                toWater = Flat(v5WaterGoal - pos);
                waterDist = toWater.magnitude;
                // A water goal within 0.1 has no useful direction and is ignored.
                if (waterDist > 0.1f) toWater /= waterDist;
                else withWater = false;
            }

            tackleNear.Clear();
            // The query radius never shrinks below 3.2 for small units. The list is shared and is
            // cleared before and after use.
            OverhaulManager.Query(pos, 3.2f * UnityEngine.Mathf.Max(1f, scale), tackleNear);
            OverhaulUnit best = null;
            float bestScore = float.MinValue;
            bool bestWater = false;
            UnityEngine.Vector3 bestDir = UnityEngine.Vector3.zero;
            for (int oi = 0; oi < tackleNear.Count; oi++)
            {
                OverhaulUnit o = tackleNear[oi];
                if (o == null || o == this || o.torso == null || o.data == null) continue;
                if (!o.IsAlive || o.IsSpecialUnit || o.IsBeast || o.FrozenForDuel || o.InWaterAny) continue;
                if (o.unit != null && o.unit.IsRider) continue;
                if (o.brain != null && o.brain.IsPossessed) continue;
                if (o.Scale > scale * 1.8f) continue;            // don't barrel into something much bigger
                if (o.data.fallTime > 0f || o.data.ragdollControl < 0.4f) continue;
                UnityEngine.Vector3 toO = Flat(o.Position - pos);
                float d = toO.magnitude;
                // Targets closer than 0.35 scale are ignored, as are those farther than 3 times
                // the larger of the two scales.
                if (d < 0.35f * scale || d > 3f * UnityEngine.Mathf.Max(scale, o.Scale)) continue;
                toO /= d;
                float ahead = UnityEngine.Vector3.Dot(toO, fwd);
                // A target toward the water must be no farther than the water plus 0.5 and within
                // about 53° of its direction.
                bool towardWater = withWater && d < waterDist + 0.5f
                                   && UnityEngine.Vector3.Dot(toO, toWater) > 0.6f;
                float score;
                // The +2 makes any target in the water lane outrank any target that is merely
                // ahead.
                if (towardWater) score = 2f + ahead - d * 0.2f;          // a lane to the water
                else { if (ahead <= 0.55f || d >= 2.4f * scale) continue; // barrelling into someone
                       score = ahead - d * 0.25f; }
                if (score <= bestScore) continue;
                bestScore = score; best = o; bestWater = towardWater; bestDir = toO;
            }
            tackleNear.Clear();
            if (best == null) return false;

            float baseChance = Cfg54.BurnTackleChance != null ? UnityEngine.Mathf.Clamp01(Cfg54.BurnTackleChance.Value) : 0f;
            // A water-lane tackle has at least a 55% chance; a plain tackle is only 14% of the
            // base chance. Example: base 0.3 gives 0.85 or 0.042.
            float prob = bestWater ? UnityEngine.Mathf.Clamp01(0.55f + baseChance) : baseChance * 0.14f;
            if (best.V5Burning) prob *= 0.5f; // a target already burning is half as likely
            if (prob <= 0f || UnityEngine.Random.value >= prob) return false;
            v54Tackle = best;
            v54TackleStart = time;
            v54TackleHit = false;
            v54Lunged = false;
            v54TackleForWater = bestWater;
            v54TackleDir = bestDir;
            ReleaseHolds();
            NmSay(bestWater ? SayTackleWater : SayTackle, 0.75f);
            if (Dbg) Thought(bestWater ? "On fire: tackling whoever's between me and the water" : "On fire: barrelling into someone");
            return true;
        }

        // End the tackle and start a cooldown so a miss doesn't immediately
        // re-roll.
        void EndTackle(float time, float cooldown)
        {
            v54Tackle = null;
            v54TackleCooldown = time + cooldown;
        }
    }
}
