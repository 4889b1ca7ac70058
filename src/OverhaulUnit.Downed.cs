/*
 * Runs a downed unit frame by frame through a priority chain. An expired timer ends the mortal
 * state; otherwise being dragged holds the dragger's hand, a friend's comfort turns the body
 * toward them, and the final 1.4 seconds play a last reach. If none of these apply, downedMode
 * picks crawl, clutching, or a struggle and writhe cycle. The same class also registers each
 * instance in the static map and All list on Awake and drops it on OnDestroy. Init lazily caches
 * the rigidbodies and must succeed before any hit is processed, and ResetState clears the per-life
 * state. OnHit normalizes an impact, picks the struck limb and records the last-hit fields, then
 * fans out to wounds, blood, physical reaction, sound, deformation, crush or fracture,
 * dismemberment and awareness.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;

namespace CinematicOverhaul
{
    /// <summary>
    /// Per-unit driver: reads the game's own hit data and translates it into
    /// non-linear death animation. Collapses where it stands; body parts deform,
    /// fracture and detach under the blow; propelled parts leave gore behind.
    /// </summary>
    public partial class OverhaulUnit : MonoBehaviour
    {
        /// <summary>The downed state: bleeding out on the ground. Dragged by a friend,
        /// comforted, struggling or writhing, a last reach, then death.</summary>
        private void DownedStep(float dt)
        {
            // Time.time is read once so every deadline comparison in this step uses the same
            // instant.
            float now = Time.time;

            // This runs on every step, not once, so the fall, zero ragdoll control and a short 0.5
            // s attack stop keep being renewed for as long as the unit stays downed.
            if (data.canFall) KnockDown(0.4f);
            data.ragdollControl = 0f;
            if (data.weaponHandler != null) data.weaponHandler.StopAttacksFor(0.5f);

            // Hurry: hard cap once nobody on the team is still fighting.
            if (now >= nextHurryCheck)
            {
                // The check runs at most twice a second because TeamStillFighting scans the whole
                // All list.
                nextHurryCheck = now + 0.5f;
                // This can only shorten the deadline. With downedUntil at now + 8 it becomes now +
                // 1.5, which reaches the last-reach window below almost at once.
                if (!TeamStillFighting() && downedUntil > now + 1.5f) downedUntil = now + 1.5f;
            }

            // Lost the one dragging us? Then let go.
            if (DraggedBy != null && (DraggedBy.data == null || !DraggedBy.IsAlive)) DraggedBy = null;

            // Expiry is tested before any behaviour so nothing animates past the deadline. The
            // crawl is ended before EndMortal runs.
            if (now >= downedUntil)
            {
                EndDeathCrawl();
                EndMortal();
                return;
            }

            MaybeGurgle(0.55f);
            // remaining is always positive here, because an expired timer returned above.
            float remaining = downedUntil - now;

            // Keep the wait timer open while still downed.
            if (downedMode != 1) downTimer = Mathf.Max(0.1f, remaining);

            // Being dragged overrides comfort, the last reach and every downed mode. Any crawl is
            // ended and the step returns early.
            if (DraggedBy != null)
            {
                if (cPhase != CrawlPhase.None) EndDeathCrawl();
                // The dragger's right hand is preferred; our hand prefers reachHand, then the
                // right hand, then the left.
                Rigidbody theirHand = DraggedBy.handR != null ? DraggedBy.handR : DraggedBy.handL;
                Rigidbody ourHand = reachHand != null ? reachHand : (handR != null ? handR : handL);
                if (theirHand != null && ourHand != null)
                {
                    // When ParentOfPublic returns a rigidbody, our hand holds that parent instead
                    // of the dragger's hand itself.
                    Rigidbody th = DraggedBy.ParentOfPublic(theirHand);
                    HoldHand(ourHand, th != null ? th : theirHand, th != null ? th.position : theirHand.position, 0.8f);
                }
                if (Cfg.WoundClutch.Value) ClutchWounds(0.8f);
                if (head != null) head.AddForce(Vector3.up * 4f, ForceMode.Acceleration);
                return;
            }

            // Ambient voice line from the casualty, 3-5.5s cadence.
            if (now >= nextDownedLine)
            {
                // The next line is scheduled 3 to 5.5 s ahead. Chatter receives 0.5 while a friend
                // comforts and 0.35 otherwise.
                nextDownedLine = now + UnityEngine.Random.Range(3f, 5.5f);
                HeroDirector.Chatter(this, HeroDirector.SayDowned, ComfortedBy != null ? 0.5f : 0.35f);
            }

            // A comforter that is gone or dead is cleared before use, the same way as the dragger.
            if (ComfortedBy != null && (ComfortedBy.data == null || !ComfortedBy.IsAlive)) ComfortedBy = null;
            // Comfort applies only while at least 1.4 s remain. Below that the last reach takes
            // over even with a friend present.
            if (ComfortedBy != null && remaining >= 1.4f) { Comforted(ComfortedBy, now); return; }

            // The reach progress rises from 0 to 1 over the final 1.4 s. For example, remaining
            // 0.7 gives 1 - 0.7/1.4 = 0.5.
            if (remaining < 1.4f) { LastReach(1f - remaining / 1.4f); return; }

            // Mode 1 crawls, mode 2 clutches with a slow head bob, and any other value cycles
            // between struggling and writhing.
            switch (downedMode)
            {
                case 1:
                    // While a crawl is active hold the timer open; once the crawl
                    // finishes, convert to the writhe tail.
                    if (cPhase != CrawlPhase.None)
                    {
                        // The earlier downTimer update is skipped in mode 1, so this floor of 0.1
                        // keeps the timer open while the crawl runs.
                        DeathCrawlStep(dt);
                        downTimer = Mathf.Max(downTimer, 0.1f);
                    }
                    else
                    {
                        // Once the crawl phase is back to None, the unit switches to the default
                        // mode in the writhe state for the rest of its time.
                        downedMode = 0;
                        down = DownState.Writhe;
                    }
                    break;
                case 2:
                    if (Cfg.WoundClutch.Value) ClutchWounds(0.9f);
                    // The head is pressed down by 2 and lifted by up to 5 on a sine with a period
                    // of about 9 s (2π/0.7). noiseSeed offsets it per unit, so the net
                    // acceleration swings between -2 and +3.
                    if (head != null) head.AddForce(Vector3.down * 2f + Vector3.up * Mathf.Max(0f, Mathf.Sin(now * 0.7f + noiseSeed)) * 5f, ForceMode.Acceleration);
                    break;
                default:
                    // A new struggle starts only when the cooldown has passed and the previous
                    // struggle has finished.
                    if (now >= nextStruggle && struggleUntil < now)
                    {
                        struggleUntil = now + UnityEngine.Random.Range(0.7f, 1.3f);
                        // The cooldown is counted from the end of the struggle, so struggles are
                        // at least 1.5 s apart.
                        nextStruggle = struggleUntil + UnityEngine.Random.Range(1.5f, 3.5f);
                    }
                    // Progress is divided by the longest duration, 1.3, so short struggles start
                    // partway in. A 0.7 s struggle begins at p = 1 - 0.7/1.3 ≈ 0.46.
                    if (now < struggleUntil) Struggle(1f - (struggleUntil - now) / 1.3f);
                    else { Writhe(); if (Cfg.WoundClutch.Value) ClutchWounds(1f); }
                    break;
            }
        }

        /// <summary>A friend is beside us: the hand reaches toward them, the head turns to them.</summary>
        private void Comforted(OverhaulUnit friend, float time)
        {
            // Comfort cancels a crawl and turns crawl mode into writhe, as the switch in
            // DownedStep does when a crawl finishes.
            if (cPhase != CrawlPhase.None) EndDeathCrawl();
            if (downedMode == 1) { downedMode = 0; down = DownState.Writhe; }
            Rigidbody their = friend.head != null ? friend.head : friend.torso;
            Rigidbody ourHand = reachHand != null ? reachHand : (handR != null ? handR : handL);
            if (their != null && ourHand != null)
            {
                float t = Time.time * 10f;
                // Each Perlin sample is centred by subtracting 0.5, so the jitter is at most ±0.04
                // per axis, times Scale.
                Vector3 noise = new Vector3(Mathf.PerlinNoise(t, 0.2f) - 0.5f, Mathf.PerlinNoise(0.5f, t) - 0.5f, Mathf.PerlinNoise(t, 1.3f) - 0.5f) * 0.08f * Scale;
                // Pull stiffness runs from 30 up to 60 as more of downDuration remains, with the
                // divisor floored at 1. For example, 5 s left of 10 gives 45, and 36 after the 0.8
                // factor.
                float k = Mathf.Lerp(30f, 60f, Mathf.Clamp01((downedUntil - time) / Mathf.Max(1f, downDuration)));
                // The hand aims 80% of the way from our torso to the friend's head or torso.
                Pull(ourHand, Vector3.Lerp(torso.position, their.position, 0.8f) + noise, k * 0.8f);
            }
            // reachHand is swapped for the duration of the call so ClutchWounds sees the reaching
            // hand, then restored.
            if (Cfg.WoundClutch.Value) { var save = reachHand; reachHand = ourHand; ClutchWounds(0.75f); reachHand = save; }
            if (head != null && their != null)
            {
                Vector3 toward = their.position - head.position;
                head.AddForce(toward.normalized * 4f + Vector3.up * 3f, ForceMode.Acceleration);
            }
            // The torso heaves only on the positive half of a sine with a period of about 1.4 s
            // (2π/4.5).
            torso.AddForce(Vector3.up * Mathf.Max(0f, Mathf.Sin(time * 4.5f + noiseSeed)) * 3f, ForceMode.Acceleration);
        }

        private void Struggle(float p)
        {
            // This is the flattened body-up direction. When it is too short to normalize
            // (sqrMagnitude ≤ 0.01), deathDir is used instead.
            Vector3 up = Flat(BodyUp()); up = up.sqrMagnitude > 0.01f ? up.normalized : deathDir;
            // Push follows half a sine: 0 at p = 0 and p = 1, with a peak of 1 at p = 0.5.
            float push = Mathf.Sin(Mathf.Clamp01(p) * Mathf.PI);
            // Both hands are pulled toward a point slightly along body-up and 0.3·Scale below the
            // torso, spread 0.15·Scale to either side.
            Vector3 pit = torso.position + up * 0.12f * Scale - Vector3.up * 0.3f * Scale;
            if (handL != null) Pull(handL, pit + Vector3.Cross(Vector3.up, up) * 0.15f * Scale, 60f);
            if (handR != null) Pull(handR, pit - Vector3.Cross(Vector3.up, up) * 0.15f * Scale, 60f);
            // The jitter stays within ±1.5 around the 7.5 base torso lift.
            float jitter = (Mathf.PerlinNoise(Time.time * 9f, noiseSeed) - 0.5f) * 3f;
            torso.AddForce(Vector3.up * (7.5f + jitter) * push, ForceMode.Acceleration);
            if (head != null) head.AddForce(Vector3.up * 8f * push, ForceMode.Acceleration);
        }

        private void LastReach(float p)
        {
            // The hand preference is the same as in Comforted; with no hand at all, nothing is
            // done.
            Rigidbody hand = reachHand != null ? reachHand : (handR != null ? handR : handL);
            if (hand == null) return;
            float t = Time.time * 12f;
            Vector3 noise = new Vector3(Mathf.PerlinNoise(t, 0.3f) - 0.5f, Mathf.PerlinNoise(0.7f, t) - 0.5f, Mathf.PerlinNoise(t, 1.9f) - 0.5f) * 0.1f * Scale;
            Vector3 fwd = Flat(BodyUp()); fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : deathDir;
            // The hand target sinks from 0.45 to 0.1 above the torso while the pull fades from 55
            // to 0. At p = 0.5 the height is 0.275·Scale and the strength 27.5.
            Pull(hand, torso.position + fwd * 0.45f * Scale + Vector3.up * Mathf.Lerp(0.45f, 0.1f, p) * Scale + noise, 55f * (1f - p));
            if (head != null) head.AddForce(Vector3.up * 5f * (1f - p), ForceMode.Acceleration);
        }

        /// <summary>Is anyone else on this unit's team still fighting?</summary>
        private bool TeamStillFighting()
        {
            // A missing unit counts as still fighting, so the hurry cap never fires for it.
            if (unit == null) return true;
            for (int i = 0; i < All.Count; i++)
            {
                OverhaulUnit o = All[i];
                if (o == null || o == this || o.unit == null) continue;
                // Only living teammates count; the unit itself is skipped.
                if (o.unit.Team == unit.Team && o.IsAlive) return true;
            }
            return false;
        }

        /// <summary>End of the extended mortal state: release the act and let the health
        /// handler really die. If the handler refuses, the game's own end stands.</summary>
        private void EndMortal()
        {
            // The state is marked ended before Die and reverted below if the unit is not dead
            // afterwards.
            mortalEnded = true;
            ReleaseFromAct();
            if (data.healthHandler == null) return;
            // Hooks.ForceDie is raised only around the Die call. The finally block lowers it even
            // when Die throws, and the exception message is logged.
            Hooks.ForceDie = true;
            try { data.healthHandler.Die(mortalDamager); }
            catch (Exception e) { Plugin.Log.LogWarning("Dying act: " + e.Message); }
            finally { Hooks.ForceDie = false; }
            // data.Dead decides the outcome, not whether Die returned normally.
            if (!data.Dead) mortalEnded = false; // handler refused; the game's own end stands
        }

        public static OverhaulUnit For(DataHandler d)
        {
            if (d == null) return null;
            OverhaulUnit o;
            // The map is checked first. A destroyed component compares equal to null in Unity, so
            // a stale entry falls through to the lookup below.
            if (map.TryGetValue(d, out o) && o != null) return o;
            o = d.GetComponent<OverhaulUnit>();
            // A newly added component registers itself in the map through Awake.
            if (o == null) o = d.gameObject.AddComponent<OverhaulUnit>();
            return o;
        }

        private void Awake()
        {
            data = GetComponent<DataHandler>();
            // OnDestroy undoes both registrations.
            if (data != null) map[data] = this;
            All.Add(this);
            // A per-unit seed offsets the noise and sine phases, so downed units don't move in
            // lockstep.
            noiseSeed = UnityEngine.Random.value * 1000f;
        }

        private void OnDestroy()
        {
            V51Cleanup();
            if (data != null) map.Remove(data);
            All.Remove(this);
        }

        private bool Init()
        {
            // Init is idempotent. It returns false until a DataHandler with a mainRig exists, and
            // OnHit and ClosestRig do nothing until then.
            if (initialized) return true;
            if (data == null) data = GetComponent<DataHandler>();
            if (data == null || data.mainRig == null) return false;
            unit = data.unit != null ? data.unit : GetComponentInParent<Unit>();
            holder = data.allRigs != null ? data.allRigs : GetComponent<RigidbodyHolder>();
            torso = data.mainRig;
            hip = data.hip;
            head = R(data.head);
            legL = R(data.legLeft); legR = R(data.legRight);
            kneeL = R(data.footLeft); kneeR = R(data.footRight);
            armL = R(data.leftArm); armR = R(data.rightArm);
            handL = R(data.leftHand); handR = R(data.rightHand);
            // Scale is the root's x scale floored at 0.2, and it multiplies the body-relative
            // offsets in this class.
            Scale = Mathf.Max(0.2f, transform.root.localScale.x);
            brain.Init(this);
            initialized = true;
            return true;
        }

        private static Rigidbody R(Transform t)
        {
            // A null transform yields null.
            return t != null ? t.GetComponent<Rigidbody>() : null;
        }

        private void ResetState()
        {
            // ResetState clears wall, clutch, timers, wound, blood, grip, act, joint, fracture and
            // AI state; brain.Reset runs last.
            EndWall();
            wPending = false; wDone = false;
            ClearClutch();
            staggerTimer = woundTimer = bleedTimer = dyingTimer = downTimer = gestureTimer = 0f;
            downPending = false; pendingFallAt = 0f; staggerWall = false;
            down = DownState.None;
            DeathHandled = false;
            PoolSpawned = false;
            SettledTime = 0f;
            BloodLevel = 0f;
            HasSmearAnchor = false;
            woundRig = null;
            PoolCount = 0;
            mortalUntil = 0f; mortalEnded = false;
            wounds.Clear();
            ReleaseGrips();
            muscleRecoverEnd = 0f;
            EndAct();
            StopDrive();
            HideFromEnemies(false);
            EndDeathCrawl();
            RestoreJoints();
            HealFractures();
            wallContact = false;
            ResetTactician();
            ClearPath();
            ResetTactics();
            ResetPsyche();
            ResetDrama();
            ResetGuard();
            ResetV4();
            ResetAim();
            ResetV5Combat();
            brain.Reset();
        }

        // ----------------------------------------------------------------
        // Hits: the mod's hitbox
        // ----------------------------------------------------------------

        /// <summary>Which limb took the blow: nearest owned rigidbody to the impact.</summary>
        public Rigidbody ClosestRig(Vector3 p)
        {
            // Returns null before Init succeeds, and the torso when there is no rig list.
            if (!Init()) return null;
            Rigidbody best = torso;
            float bd = float.MaxValue;
            Rigidbody[] all = holder != null ? holder.AllRigs : null;
            if (all == null) return best;
            for (int i = 0; i < all.Length; i++)
            {
                Rigidbody r = all[i];
                // Severed parts are skipped so blows never land on detached limbs. Squared
                // distance to each world centre of mass is compared.
                if (r == null || severed.Contains(r)) continue;
                float d = (r.worldCenterOfMass - p).sqrMagnitude;
                if (d < bd) { bd = d; best = r; }
            }
            return best;
        }

        private bool Owns(Rigidbody r)
        {
            if (r == null || holder == null || holder.AllRigs == null) return false;
            // A linear scan over the holder's rigs.
            for (int i = 0; i < holder.AllRigs.Length; i++) if (holder.AllRigs[i] == r) return true;
            return false;
        }

        /// <summary>The AI pointed this unit somewhere (retreat, recoil, riposte). Brief facing lean.</summary>
        public void Gesture(Vector3 dir)
        {
            if (!IsAlive || IsArtillery) return;
            if (dir.sqrMagnitude < 0.01f) return;
            // The lean direction is stored flattened and normalized and lasts 0.9 s.
            gestureDir = Flat(dir).normalized;
            gestureTimer = 0.9f;
        }

        /// <summary>Main impact entry. `damage` is raw pre-armor; `speed` is closing speed of the attacker.</summary>
        public void OnHit(float damage, Vector3 dir, Vector3 point, Rigidbody rig,
                          HitKind kind, float power, bool sharp, float prox, float speed = 0f, bool fall = false)
        {
            if (!Init()) return;
            // attackDir prefers the hit context's velocity and feeds the wounds and deformation.
            // dir stays the passed direction.
            Vector3 attackDir = HitContext.Has && HitContext.Velocity.sqrMagnitude > 0.01f ? HitContext.Velocity : dir;
            bool heavy = kind == HitKind.Explosion || kind == HitKind.Heavy;
            // The damage fraction is clamped to 0..3, with maxHealth floored at 1. For example, 30
            // damage against 100 health gives 0.3.
            float frac = Mathf.Clamp(damage / Mathf.Max(1f, data.maxHealth), 0f, 3f);
            if (!heavy) dir.y *= 0.35f; // horizontal blows topple, vertical blows fold
            // A zero direction falls back to the torso's backward direction.
            if (dir.sqrMagnitude < 0.0001f) dir = -torso.transform.forward;
            dir = dir.normalized;
            // A rig that isn't ours or is severed is replaced by the nearest owned limb.
            if (!Owns(rig) || severed.Contains(rig)) rig = ClosestRig(point);
            if (rig == null) rig = torso;

            // Small hits (under 2% of health) within 0.25 s of the previous hit are coalesced and
            // skip the physical reaction. Every hit updates lastHitTime, so a steady stream of
            // small hits keeps coalescing.
            bool coalesced = frac < 0.02f && Time.time - lastHitTime < 0.25f;
            lastHitDir = dir; lastHitTime = Time.time; lastHitRig = rig; lastHitKind = kind;
            lastHitSpeed = speed; lastHitFrac = frac;
            if (frac >= 0.15f) NoteBigHit();
            lastHitProx = prox; lastHitPower = power;

            Diag.Hits++;
            bool none = Bloodless;
            bool special = IsSpecialUnit;
            float woundFrac = VisibleWoundFrac(damage, frac);
            HitSource src = SourceOfHit();
            if (!none) AddWound(rig, point, woundFrac, kind);
            // The stain radius is 0.06 + woundFrac·0.12, capped at 0.18. For woundFrac 0.5 that is
            // 0.12·Scale, with the second value at 1.15 clamped to 1.
            if (woundFrac >= 0.05f && Cfg.BloodEnabled.Value && !none)
            {
                Vector3 stainAt = kind == HitKind.Explosion ? rig.worldCenterOfMass + UnityEngine.Random.insideUnitSphere * 0.08f * Scale : point;
                WoundStains.Add(this, stainAt, Mathf.Clamp(0.06f + woundFrac * 0.12f, 0.06f, 0.18f) * Scale,
                    Mathf.Clamp(0.55f + woundFrac * 1.2f, 0.55f, 1f));
                Diag.Stains++;
            }
            // outDir points from the limb's centre of mass to the impact, or falls back to -dir.
            Vector3 outDir = point - rig.worldCenterOfMass; outDir = outDir.sqrMagnitude > 0.0001f ? outDir.normalized : -dir;
            // Each hit adds 0.25 + woundFrac to BloodLevel, capped at 1.
            if (!none) BloodLevel = Mathf.Clamp01(BloodLevel + 0.25f + woundFrac);

            // The physical reaction is skipped for coalesced hits and special units. The Euphoria
            // hit also needs a unit that is neither dead nor mortal.
            if (Cfg.PhysicsEnabled.Value && !coalesced && !special)
            {
                React(kind, frac, power, prox, dir, point, rig);
                if (!data.Dead && !Mortal) EuphoriaHit(kind, frac, power, prox, dir, point, rig, sharp, src);
            }

            if (!none) NoteBleed(kind, frac, sharp, rig);

            woundRig = rig;
            woundLocal = rig.transform.InverseTransformPoint(point);
            // The wound timer is 2.5 + frac·6, limited to 2.5..6; frac 0.3 gives 4.3 s.
            woundTimer = Mathf.Clamp(2.5f + frac * 6f, 2.5f, 6f);
            if (woundFrac >= 0.18f && !none)
            {
                // Bleeding can only be extended, never shortened; woundFrac 0.5 gives 7 s.
                bleedTimer = Mathf.Max(bleedTimer, Mathf.Clamp(2.5f + woundFrac * 9f, 2.5f, 9f));
                bleedIntensity = Mathf.Max(bleedIntensity, Mathf.Clamp(woundFrac * 2.5f, 0.35f, 1f));
                nextPulse = Time.time + 0.15f;
            }
            if (Cfg.BloodEnabled.Value && BloodFXFor != null)
            {
                // Bullets always spray at a level of at least 0.25.
                float spray = kind == HitKind.Bullet ? Mathf.Max(woundFrac, 0.25f) : woundFrac;
                BloodFXFor.Spurt(point, dir, outDir, spray, heavy);
                BloodFXFor.Spatter(point, dir, spray, kind, Scale);
                UnitSplatter.FromHit(this, rig, point, dir, spray, kind, sharp);
            }

            // Permanent torn skin: big or heavy blows leave their own wound, sharp cuts a
            // weapon-shaped one; small sharp melee cuts leave a shallow graze.
            if (Cfg.BloodEnabled.Value && !none) {
                // For example, woundFrac 0.04 gives a stamp of 0.088. That passes the blunt
                // threshold of 0.06 but not the sharp one of 0.12, so a sharp hit falls through to
                // the graze branch.
                float stamp = Mathf.Clamp01(woundFrac * 2.2f);
                // Bullets and piercing hits always leave a modest wound.
                if (kind == HitKind.Bullet || kind == HitKind.Pierce) stamp = Mathf.Max(stamp, 0.35f);
                bool stab = HitContext.Has && HitContext.Stab;
                // Unknown = ground, wall, crush: treated as blunt.
                bool blunt = !sharp && !stab && (kind == HitKind.Melee || kind == HitKind.HeavyMelee
                    || kind == HitKind.Heavy || kind == HitKind.Unknown);
                if (stamp >= (blunt ? 0.06f : 0.12f)) BodyWounds.Add(this, rig, point, attackDir, stamp, kind, sharp, stab, WoundStyle.Auto);
                else if (Cfg.ShallowCuts.Value && sharp && !stab) {
                    // Small/shallow melee weapon cut: a shallow graze mark.
                    if (kind == HitKind.Melee || kind == HitKind.HeavyMelee) {
                        // Graze strength is woundFrac·4 + 0.2, so woundFrac 0.04 gives 0.36.
                        if (woundFrac > 0.005f) BodyWounds.Add(this, rig, point, attackDir, Mathf.Clamp01(woundFrac * 4f + 0.2f),
                            kind, sharp, false, WoundStyle.Graze);
                    }
                }
            }
            ImpactSound(kind, frac, sharp, HitContext.Has && HitContext.Stab, fall, point);
            Cinematics.FPHit(this, dir, frac);
            // Nearby units notice the blow.
            if (!fall && kind != HitKind.Bullet && kind != HitKind.Pierce) HitNearby(point, this);

            // Deformation also runs for bloodless units; only special units skip it.
            if (!special) DeformFromHit(kind, frac, power, sharp, prox, attackDir, point, rig, speed, fall);
            // A crushing blow by a massive striker, else a possible fracture.
            if (!none && !special)
            {
                // A crushing blow is tried first, and a fracture only if no crush happened. Falls
                // skip the crush and go straight to the fracture test.
                if (fall || !TryCrushingBlow(kind, frac, power, sharp, attackDir, point, rig, speed))
                    TryFracture(kind, frac, power, sharp, prox, dir, point, rig, fall);
            }
            if (Cfg.GoreEnabled.Value && !none && !special) PlanDismember(kind, frac, power, sharp, prox, dir, point, rig, speed);
            OverhaulManager.ReportHit(point, frac, data.Dead);

            // Battlefield awareness + contextual voice lines.
            if (!data.Dead && !Mortal && !special)
            {
                EnsureGraph();
                HeroDirector.Pain(this, frac, LimbSide(rig));
                PsycheHit(frac);
            }

            // Attacker bookkeeping runs for every hit, including hits on dead or special units.
            NoteHitByAttacker(frac, kind, point, attackDir);
        }

        /// <summary>Weapon-striking sound for a hit; a fall landing plays at a fixed level.</summary>
        private void ImpactSound(HitKind kind, float frac, bool sharp, bool stab, bool fall, Vector3 point)
        {
            // The level is 0.45 + frac·0.8, capped at 1; frac 0.3 gives 0.69.
            float lvl = Mathf.Clamp(0.45f + frac * 0.8f, 0.45f, 1.0f);
            switch (kind)
            {
                case HitKind.Bullet:
                    Sfx.Play(Sfx.Kind.Squish, point, lvl * 0.85f);
                    break;
                case HitKind.Pierce:
                    Sfx.Play(stab ? Sfx.Kind.Stab : Sfx.Kind.Squish, point, lvl);
                    break;
                case HitKind.Heavy:
                    Sfx.Play(Sfx.Kind.Thud, point, 1f);
                    Sfx.Play(Sfx.Kind.Meat, point, 0.8f, 0.02f);
                    break;
                case HitKind.Explosion:
                    break; // the explosion carries its own sound
                default:
                    // Every other kind lands here, choosing stab, then slice, then thud, with fall
                    // landings at 0.8.
                    Sfx.Play(stab ? Sfx.Kind.Stab : sharp ? Sfx.Kind.Slice : Sfx.Kind.Thud, point, fall ? 0.8f : lvl);
                    break;
            }
        }
    }
}
