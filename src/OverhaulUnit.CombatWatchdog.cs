using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace CinematicOverhaul
{
    /* Zero-health guard, blocked weapons, the combat watchdog and the retreat / heal /
       pick-up acts. */
    public partial class OverhaulUnit : MonoBehaviour
    {
        #region ---------- zero-health guard ----------
        /// <summary>
        /// Reads the unit as a beast from its blueprint name, its rig names or its posture. Any
        /// exception counts as not a beast.
        /// </summary>
        private bool DetectBeast()
        {
            try
            {
                if (unit != null && unit.unitBlueprint != null)
                {
                    // The not-beast words are blanked out first, so a name that only contains a
                    // beast word inside one of them doesn't match.
                    string n = unit.unitBlueprint.name.ToLowerInvariant();
                    for (int i = 0; i < NotBeastWords.Length; i++) n = n.Replace(NotBeastWords[i], " ");
                    string[] bx = Cfg56.ExtraWords;
                    for (int i = 0; i < bx.Length; i++) if (n.Contains(bx[i])) return true;
                    for (int i = 0; i < BeastWords.Length; i++) if (n.Contains(BeastWords[i])) return true;
                }
                if (holder != null && holder.AllRigs != null)
                {
                    int legs = 0, arms = 0;
                    for (int i = 0; i < holder.AllRigs.Length; i++)
                    {
                        if (holder.AllRigs[i] == null) continue;
                        string n = holder.AllRigs[i].name.ToLowerInvariant();
                        if (n.Contains("leg") || n.Contains("foot") || n.Contains("knee") || n.Contains("paw") || n.Contains("hoof")) legs++;
                        if (n.Contains("arm") || n.Contains("hand") || n.Contains("elbow")) arms++;
                    }
                    // Six or more leg-like rigs, or at least three with no arm rigs, marks a
                    // creature.
                    if (legs >= 6 || (arms == 0 && legs >= 3)) return true;
                }
                if (head != null && hip != null)
                {
                    Vector3 up = head.position - hip.position;
                    // A head-to-hip line tilted more than 55 degrees from vertical reads as a
                    // four-legged stance. It only counts while the unit is grounded and alive, so
                    // a falling or dead human body doesn't qualify.
                    if (up.sqrMagnitude > 0.0001f && Vector3.Angle(up, Vector3.up) > 55f && data != null && data.isGrounded && !data.Dead)
                        return true;
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Runs per unit and finishes off units the game leaves alive at zero health or stuck in a
        /// dying act.
        /// </summary>
        private void GuardTick()
        {
            if (!initialized || data == null) return;
            // Once the game has killed the unit, the guard state resets and this unit's weapon
            // blocks are released.
            if (data.Dead)
            {
                zombieSince = -1f; dieAttempts = 0;
                if (myBlockedWeapons.Count > 0) UnblockWeapons();
                return;
            }
            if (CorpseLocked) { HoldCorpse(); return; }
            if (!Cfg.ZombieFix.Value) return;
            float now = Time.time;
            if (Mortal)
            {
                zombieSince = -1f;
                // Hard deadline for the dying act. For example, DyingMax 4 and DownedMax 6 give
                // mortalStart + 4 + 6 + 8 = 18 seconds. Neither setting can shorten it below 1 and
                // 0.
                float stop = mortalStart + Mathf.Max(Cfg.DyingMax.Value, 1f) + Mathf.Max(Cfg.DownedMax.Value, 0f) + 8f;
                if (now > stop || (mortalEnded && now > nextDieAttempt)) { ForceKill("dying act overran"); return; }
                return;
            }
            if (data.health <= 0f && OverhaulManager.InBattle)
            {
                // The first frame at zero health only starts the clock. A unit is finished off
                // only after 0.6 seconds, which gives the game's own death a chance to happen.
                if (zombieSince < 0f) { zombieSince = now; return; }
                if (now - zombieSince > 0.6f) ForceKill("alive at zero health");
            }
            else zombieSince = -1f;
        }
        /// <summary>
        /// Escalates on each call. Attempts 1 and 2 ask the health handler to die, later ones deal
        /// overwhelming damage, and from the fourth the unit is held as a corpse.
        /// </summary>
        private void ForceKill(string why)
        {
            float now = Time.time;
            // Calls less than 0.25 seconds apart are ignored, so a per-frame caller makes at most
            // four attempts a second.
            if (now < nextDieAttempt) return;
            if (Dbg) Thought("Forced to die: " + why);
            nextDieAttempt = now + 0.25f;
            dieAttempts++;
            // Logs once per unit, and only for the first five units, to keep the log from
            // flooding.
            if (dieAttempts == 1)
            {
                zombieFixes++;
                if (zombieFixes <= 5) Plugin.Log.LogInfo("Zero-health guard: finishing off a unit (" + why + ").");
            }
            try
            {
                if (Mortal || mortalEnded) { mortalEnded = true; ReleaseFromAct(); }
                if (data.healthHandler != null)
                {
                    // The ForceDie flag is raised only around the call and always cleared in
                    // finally, even when the game throws.
                    Hooks.ForceDie = true;
                    try
                    {
                        // For example, maxHealth 300 gives 15000 damage in the fallback. Units
                        // under 20 max health get 1000.
                        if (dieAttempts <= 2) data.healthHandler.Die(mortalDamager != null ? mortalDamager : LastDamager);
                        else data.healthHandler.TakeDamage(Mathf.Max(1000f, data.maxHealth * 50f), Vector3.down);
                    }
                    finally { Hooks.ForceDie = false; }
                }
            }
            catch (Exception e) { if (dieAttempts <= 2) Plugin.Log.LogWarning("Zero-health guard: " + e.Message); }
            // After four attempts the unit still counts as alive in the game, so it is limp, stops
            // attacking and is hidden from enemies.
            if (!data.Dead && dieAttempts >= 4)
            {
                // The game is negotiating. Make it a corpse (and count as one to everyone).
                CorpseLocked = true;
                Plugin.Log.LogWarning("Zero-health guard: the game wouldn't kill a unit, so it is now held as a corpse.");
                // Limpness is at least 0.2, even when LimpCorpses is set lower.
                MakeLimp(Mathf.Max(0.2f, Cfg.LimpCorpses.Value));
                HideFromEnemies(true);
            }
        }
        private void HoldCorpse()
        {
            // Healing above half of max health releases the corpse lock, since the unit is clearly
            // being kept alive on purpose.
            if (data.health > data.maxHealth * 0.5f)
            {
                CorpseLocked = false; dieAttempts = 0;
                HideFromEnemies(false);
                return;
            }
            // Has to be reapplied every tick, because the game keeps restoring control, attacks
            // and drive.
            data.ragdollControl = 0f;
            if (data.canFall) KnockDown(0.5f);
            if (data.weaponHandler != null) data.weaponHandler.StopAttacksFor(0.5f);
            StopDrive();
        }
        #endregion

        #region ---------- dead weapon collider ----------
        /// <summary>
        /// Records the held weapons' instance IDs in the set shared by all units. This unit's own
        /// list lets UnblockWeapons remove exactly its own entries.
        /// </summary>
        private void BlockWeapons()
        {
            HoldingHandler h = Holding;
            if (h == null) return;
            try
            {
                if (h.rightObject != null)
                {
                    int id = h.rightObject.gameObject.GetInstanceID();
                    blockedWeapons.Add(id); myBlockedWeapons.Add(id);
                }
                if (h.leftObject != null)
                {
                    int id = h.leftObject.gameObject.GetInstanceID();
                    blockedWeapons.Add(id); myBlockedWeapons.Add(id);
                }
            }
            catch { }
        }
        private void UnblockWeapons()
        {
            // Removes only the IDs this unit added, leaving other units' blocks in place.
            for (int i = 0; i < myBlockedWeapons.Count; i++) blockedWeapons.Remove(myBlockedWeapons[i]);
            myBlockedWeapons.Clear();
        }
        internal static bool WeaponBlocked(GameObject go)
        {
            // The count check skips the lookup in the common case where nothing is blocked.
            return blockedWeapons.Count > 0 && go != null && blockedWeapons.Contains(go.GetInstanceID());
        }
        internal static void ClearBlockedWeapons() { blockedWeapons.Clear(); }
        #endregion

        private void ResetGuard()
        {
            zombieSince = -1f; dieAttempts = 0; nextDieAttempt = 0f;
            if (CorpseLocked) { CorpseLocked = false; HideFromEnemies(false); }
            UnblockWeapons();
        }

        #region ---------- v4: combat behaviours ----------
        private void ResetCombatV4()
        {
            // wdLastAttack starts at -10 so that the first real attack's gap is at least 10
            // seconds.
            wdIdle = 0f; wdLastAttack = -10f; wdKickUntil = 0f; wdKickTarget = null; wdNoTargetSince = -1f;
            wdYawAccum = 0f; wdLastFwd = Vector3.zero;
            FormationUntil = 0f; ScatterUntil = 0f; TreatedBy = null; treatHoldUntil = 0f;
            pickupTarget = null; droppedHoldable = null; pickupFailed.Clear();
            climbUntil = 0f; nextRetreatAllowed = 0f;
        }

        // The watchdog measures how long this brain actually lets between strikes, so its
        // patience adapts to the fighter's own pace instead of a number that works well for some
        // weapons and has some units still swinging at fifteen seconds on a great axe.
        internal void NoteAttack()
        {
            float now = Time.time;
            float gap = now - wdLastAttack;
            // Gaps under 0.2 seconds (double reports) or over 20 seconds (pauses between fights)
            // are ignored. Otherwise the average moves 30% toward the new gap. For example, an
            // average of 2 and a gap of 5 give 2.9.
            if (gap > 0.2f && gap < 20f) wdAttackGap = Mathf.Lerp(wdAttackGap, gap, 0.3f);
            wdLastAttack = now;
            // A strike is proof of life, so the idle counter restarts.
            wdIdle = 0f;
        }

        private void CombatFixed(float dt)
        {
            if (!CombatOn || torso == null || data.characterForwardObject == null) return;
            // Possessed units, beasts, special units and riders are left entirely to the game.
            if (brain.IsPossessed || IsBeast || IsSpecialUnit || (unit != null && unit.IsRider)) return;

            float now = Time.time;
            // Only checked every 30th frame, to spread out the weapon check.
            if (weaponKey == null && !LostWeapon && Time.frameCount % 30 == 0 && HasWeapon()) RememberWeapon();

            // A climb takes over the whole combat step until it ends.
            if (climbUntil > now) { ClimbStep(now); return; }
            // A patient being treated faces the medic and holds still, unless an enemy is within
            // 3.5 units.
            if (treatHoldUntil > now && TreatedBy != null && Act == HeroAct.None && mood == Mood.None
                && staggerTimer <= 0f && HeroDirector.NearestEnemy(this, Position, 3.5f * Scale) == null)
                SetDrive(Vector3.zero, 0f, FlatTo(Position, TreatedBy.Position), 200f, 0.15f, true, false);

            if (Cfg.Watchdog.Value) Watchdog(now, dt);
            if (now >= nextCombatThink) { nextCombatThink = now + Random.Range(0.4f, 0.7f); CombatThink(now); }
            if (Cfg.Climbing.Value && now >= nextClimbCheck) TryClimb(now);
        }

        private bool EngagedClose(out OverhaulUnit nearest, out float dist)
        {
            nearest = TeamCache.NearestEnemy(this, out dist);
            float reach = unit != null ? Mathf.Max(1f, unit.m_AttackDistance) : 2f;
            // "Close" means within 1.3 times the weapon reach plus a scaled margin. Reach is at
            // least 1, or 2 without a unit.
            return nearest != null && dist < reach * 1.3f + 0.6f * Scale;
        }

        private void Watchdog(float now, float dt)
        {
            // how much the fighter has turned - measured every frame so short snaps are not missed
            Vector3 f = Flat(data.characterForwardObject.forward);
            if (f.sqrMagnitude > 0.0001f)
            {
                f.Normalize();
                // The previous facing is skipped while it is still the zero vector after a reset,
                // so the first frame adds no turn.
                if (wdLastFwd.sqrMagnitude > 0.5f) wdYawAccum += Vector3.Angle(wdLastFwd, f);
                wdLastFwd = f;
            }
            // In every 3-second window, more than 540 degrees of turning with under 1.5 scaled
            // units walked counts as spinning. This only applies while not already close to an
            // enemy.
            if (now - wdWindowStart > 3f)                                   // the spin detector's own clock
            {
                float walked = Flat(Position - wdWindowPos).magnitude;
                float yaw = wdYawAccum;
                wdWindowStart = now; wdWindowPos = Position; wdYawAccum = 0f;
                if (yaw > 540f && walked < 1.5f * Scale && BodyFree && staggerTimer <= 0f
                    && !EngagedClose(out OverhaulUnit spinTarget, out _) && spinTarget != null)
                {
                    SpinFixes++;
                    Kick(spinTarget, "spinning");
                }
            }
            if (now >= wdNextSample)
            {
                // Samples every 0.5 seconds, so wdIdle counts up in real seconds.
                wdNextSample = now + 0.5f;
                float moved = Flat(Position - wdLastPos).magnitude;
                wdLastPos = Position;

                OverhaulUnit target = TeamCache.NearestEnemy(this, out float npDist);
                bool busy = InAct || artyLaying || mood != Mood.None || staggerTimer > 0f || Downed
                            || wPhase != WallPhase.None || nmL == NmLower.Airborne || nmL == NmLower.LedgeHang
                            || data.ragdollControl < 0.35f || !data.isGrounded;
                // an axe or a greatsword is legitimately silent for 10-20s between strikes, and
                // the movement of a careful attack does not count as a sign of life either - so
                // the patience follows the fighter's own measured pace instead of a fixed clock
                float patience = Mathf.Max(Cfg.IdleTimeout.Value, wdAttackGap * 1.6f + 1f);
                // For example, IdleTimeout 4 and an average gap of 5 give a patience of max(4, 9)
                // = 9 seconds. The fighter counts as lively if it struck within the last 6.75
                // seconds.
                bool lively = moved > 0.25f * Scale || (now - wdLastAttack) < (patience * 0.75f);

                // No enemy, any act or stagger, or no footing resets the counter, so a kick only
                // follows uninterrupted idleness.
                if (target == null || busy || lively) wdIdle = 0f;
                else wdIdle += 0.5f;

                if (wdIdle >= patience && target != null) { wdIdle = 0f; Kick(target, "idle"); }

                // a fighter must never end up with no quarry
                if (data.targetData == null || data.targetData.Dead || data.targetMainRig == null)
                {
                    if (target != null && !busy)
                    {
                        // A fighter without a live target is kicked after 3 seconds. A kick that
                        // is still running is left to finish.
                        if (wdNoTargetSince < 0f) wdNoTargetSince = now;
                        else if (now - wdNoTargetSince > 3f && wdKickUntil < now) { wdNoTargetSince = now; Kick(target, "no target"); }
                    }
                    else wdNoTargetSince = -1f;
                }
                else wdNoTargetSince = -1f;
            }

            // A kick keeps steering each tick until its time runs out or KickDrive hands back.
            if (wdKickUntil > now) KickDrive(now);
        }

        /* Wake a fighter without putting them on a locked course.

           Making the brain FORGET the target (as we first did) is not a wake-up - the game
           leaves them standing still because the engine clears the target only when they see
           the enemy die. So instead: the brain keeps ownership of the fight, we just set
           fresh go-there input every tick for a couple of seconds, and once the fighter is
           back in reach we hand back. */
        private void Kick(OverhaulUnit target, string why)
        {
            // With no enemy there is nothing to steer toward, so nothing is reset.
            if (target == null) return;
            if (Dbg) Thought("Watchdog kicked me: " + why + " -> go at " + Short(target));
            WatchdogKicks++;
            if (Cfg.DebugLog.Value && WatchdogKicks <= 8) Plugin.Log.LogInfo("Watchdog: unsticking a unit (" + why + ").");

            // get them mobile: a post they cannot leave must not be why they keep freezing
            DropSpot();
            if (posture != Posture.Stand) EndPosture();
            // Rescue, Heal and Comfort are kept, because these acts are deliberately still.
            if (Act != HeroAct.None && Act != HeroAct.Rescue && Act != HeroAct.Heal && Act != HeroAct.Comfort) EndAct();
            ClearPath();                                                                // and let the plumbing back on
            eyeCommitUntil = 0f; eyeBlockedSince = 0f;
            brain.Reset();                                  // decay any commit that has a safety from stalling
            // The tactical planner is held off for 5 to 8 seconds, so it doesn't undo the kick.
            tacNextThink = Time.time + Random.Range(5f, 8f);
            wdKickTarget = target;
            wdKickUntil = Time.time + Random.Range(2f, 3f);
        }

        private void KickDrive(float now)
        {
            OverhaulUnit target = wdKickTarget;
            // If the kick's target died, the nearest live enemy takes its place.
            if (target == null || !target.IsAlive) target = wdKickTarget = TeamCache.NearestEnemy(this, out _);
            if (target == null || !BodyFree) { wdKickUntil = 0f; return; }
            Vector3 to = Flat(target.Position - Position);
            float dist = to.magnitude;
            float reach = unit != null ? Mathf.Max(1f, unit.m_AttackDistance) : 2f;
            bool ranged = brain.IsRanged;
            // back to normal once this fighter can do business again
            if ((!ranged && dist < reach * 1.1f) || (ranged && dist < reach * 0.9f && data.CanSeeTarget))
            { wdKickUntil = 0f; StopDrive(); return; }
            Vector3 want = NavDir(target.Position, dist > 0.01f ? to / dist : FacingNow());
            // Pathing is requested only beyond 6 scaled units. Closer in, the fighter heads
            // straight at the enemy.
            SetDrive(want, 1f, want, 360f, 0.15f, true, dist > 6f * Scale);
        }

        private void CombatThink(float now)
        {
            if (!BodyFree || Act != HeroAct.None || mood != Mood.None) return;

            float hp = HealthFrac;
            /* 1. fall back.

               Hurt below the retreat line, the squad still more than two strong and an enemy
               close: the chance to give ground depends on the character. */
            if (Cfg.Retreats.Value && !IsArtillery && now >= nextRetreatAllowed
                && hp < Cfg.RetreatHealth.Value && TeamSize() > 2)
            {
                // Set before the dice roll, so a failed roll waits 6 seconds before the next one.
                // A successful retreat pushes the wait to 22.
                nextRetreatAllowed = now + 6f;
                OverhaulUnit near = TeamCache.NearestEnemy(this, out float nd);
                if (near != null && nd < 14f * Scale)
                {
                    float chance = Character == Persona.Hothead ? 0.08f
                                 : Character == Persona.Rookie ? 0.6f
                                 : Character == Persona.Veteran ? 0.25f
                                 : Character == Persona.Stoic ? 0.15f : 0.35f;
                    // a duel is a PLAN: the man concentrating on one enemy has not lost the will
                    // to fight for anything else, and being skittish on the way toward such a
                    // match is what has him running back to his line instead
                    if (Cfg5.On && InDuel && hp > 0.12f)
                        chance *= 1f - 0.7f * Mathf.Clamp01(Cfg5.DuelFocus.Value);
                    // For example, with DuelFocus at 1 a duelling Rookie's chance drops from 0.6
                    // to 0.18. Below 12% health a duel no longer lowers the chance.
                    if (Random.value < chance)
                    {
                        if (Dbg) Why("health " + (hp * 100f).ToString("0") + "% under " + (Cfg.RetreatHealth.Value * 100f).ToString("0") + "%, " + Short(near) + " " + nd.ToString("0") + "m away, " + Character + " retreat chance " + (chance * 100f).ToString("0") + "%");
                        StartRetreat(near);
                        return;
                    }
                }
            }

            /* 2. lose a weapon and there is one about - back to it.

               Without a recorded key only the weapon this unit itself dropped is looked for. */
            if (Cfg.WeaponPickup.Value || dragRegrab)
            { if (LostWeapon && !(v52NoRegrab && !dragRegrab) && !HasWeapon() && now >= nextPickupScan)
                {
                    // Scans are spaced 2 to 3.5 seconds apart, because FindPickup walks every
                    // loose weapon.
                    nextPickupScan = now + Random.Range(2f, 3.5f);
                    Holdable pick = FindPickup();
                    if (pick != null)
                    {
                        pickupTarget = pick;
                        if (Dbg) Why("lost my weapon, found " + pick.name.Replace("(Clone)", "").Trim());
                        StartAct(HeroAct.Pickup, null, null, 12f);
                    }
                }
                else if (dragRegrab && HasWeapon()) dragRegrab = false;                 // it came back some other way
            }
        }
        #endregion

        #region ---------- v4: acts ----------
        private void StartRetreat(OverhaulUnit enemy)
        {
            Vector3 goal;
            // cover first; failing that, a safe point away from the fight
            bool known = Cover.Find(this, enemy.Position, 11f * Scale, brain.IsRanged, 0f, out goal);
            // A retreat with no cover in range still moves to a point 9 scaled units away from the
            // fight.
            if (!known) goal = HeroDirector.SafePoint(this, 9f * Scale);
            StartAct(HeroAct.Retreat, null, enemy, Random.Range(7f, 11f));
            actPoint = goal;
            nextRetreatAllowed = Time.time + 22f;
            HeroDirector.Chatter(this, SayRetreat, 0.75f);
            DropSpot();                                     // a fighter on post that ran - cancel it
        }

        private void RetreatStep(float now, Vector3 me)
        {
            if (now - actPhaseStart > 1f)
            {
                actPhaseStart = now;                        // resample the bearing
                OverhaulUnit e = TeamCache.NearestEnemy(this, out float nd);
                if (e != null) actEnemy = e;
                // An enemy within 2.2 scaled units ends the retreat, because turning one's back
                // there is worse than fighting.
                if (e != null && nd < 2.2f * Scale) { EndAct(); return; }       // pinned - fight back up
            }
            // Recovery ends the retreat only 0.2 above the retreat line, so health near the line
            // doesn't flip it on and off. For example, a line of 0.3 ends the retreat at 0.5.
            if (HealthFrac > Cfg.RetreatHealth.Value + 0.2f) { HeroDirector.Chatter(this, SayCalm, 0.4f); EndAct(); return; }

            Vector3 awayFrom = actEnemy != null ? actEnemy.Position : me - FacingNow();
            Vector3 bearing = FlatTo(me, awayFrom);
            Vector3 to = Flat(actPoint - me);
            float dist = to.magnitude;
            bool ranged = brain.IsRanged;

            if (actPhase == 0)
            {
                if (dist > 0.8f * Scale)
                {
                    Vector3 dir = NavDir(actPoint, to / Mathf.Max(0.001f, dist));
                    if (ranged)
                        SetDrive(dir, 0.75f, bearing, 260f, 0.2f, true, false);
                    else
                    {
                        SetDrive(dir, 1f, dir, 320f, 0.2f, true, true);
                        WeaponHandler w = data.weaponHandler;
                        // Attacks are paused one short window at a time, and renewed each tick
                        // while moving.
                        if (w != null) w.StopAttacksFor(0.25f);                 // keep the shield up
                    }
                    return;
                }
                // reached the spot. A man giving ground kneels; an archer watches from cover.
                actPhase = 1;
                if (!ranged) BeginKneel();
            }

            if (ranged) { CoverPeek(now, bearing); return; }
            SetDrive(Vector3.zero, 0f, bearing, 200f, 0.2f, true, false);
            if (kneeling) KneelPose(bearing, 15f, 0.8f, 0.3f);
        }

        // ---------- medic ----------
        internal void BeginTreatment(OverhaulUnit patient)
        {
            StartAct(HeroAct.Heal, patient, null, 12f);
            patient.TreatedBy = this;
            HeroDirector.Chatter(this, SayMedicGo, 0.5f);
        }

        private void HealStep(float now, Vector3 me)
        {
            OverhaulUnit p = actAlly;
            // The treatment ends when the patient dies or is claimed by another medic.
            if (p == null || !p.IsAlive || p.torso == null || p.TreatedBy != this)
            { EndAct(); return; }
            if (TeamCache.NearestEnemy(this, out float nd) != null && nd < 4f * Scale)      // ran into trouble - let go
            { p.TreatedBy = null; EndAct(); return; }

            Vector3 outward = Vector3.Cross(Vector3.up, FlatTo(p.Position, me));
            // kneeling by the bleeding man's side, a pace or so off, so a 0.7m crouch reaches
            Vector3 spot = p.Position + FlatTo(p.Position, me) * 0.75f * Scale + outward * 0.1f * Scale;
            Vector3 to = Flat(spot - me);
            float dist = to.magnitude;

            if (actPhase == 0)
            {
                // The medic gives up after 9 seconds of failing to reach the spot.
                if (now - actStart > 9f) { p.TreatedBy = null; EndAct(); return; }    // they thought about it and walked
                if (dist > 0.45f * Scale)
                {
                    Vector3 dir = NavDir(spot, to / Mathf.Max(0.001f, dist));
                    SetDrive(dir, dist < 1.2f * Scale ? 0.5f : 1f, dist > 2f * Scale ? dir : FlatTo(me, p.Position), 300f, 0.2f, true, dist > 4f * Scale);
                    // treatHoldUntil lasts only 0.5 seconds, so the patient stops holding still
                    // shortly after the medic stops renewing it.
                    if (dist < 3f * Scale) p.treatHoldUntil = now + 0.5f;             // he comes and gets me, far as he can see
                    return;
                }
                actPhase = 1; actPhaseStart = now;
                // Treatment takes 2.6 to 4 seconds once kneeling.
                healDoneAt = now + Random.Range(2.6f, 4f);
                BeginKneel();
            }

            p.treatHoldUntil = now + 0.5f;
            Vector3 faceP = FlatTo(me, p.Position);
            SetDrive(Vector3.zero, 0f, faceP, 250f, 0.2f, true, false);
            if (kneeling) KneelPose(faceP, 22f, 0.85f, 0.3f);

            Rigidbody wr = p.WoundRig();
            Vector3 wp = p.WoundPoint();
            if (wr != null)
            {
                // two hands laid either side of the wound, weight held over it, and a little
                // unsteadiness the second hand is supposed to solve
                float steady = Mathf.Sin(now * 7f) * 0.03f * Scale;
                Vector3 outL = Vector3.Cross(Vector3.up, faceP);
                if (FreeL())
                {
                    HoldHand(handL, wr, wp - outL * (0.04f * Scale + steady), 0.6f);
                }
                else if (handL != null) Pull(handL, wp - outL * 0.12f * Scale, 25f);
                if (FreeR())
                {
                    HoldHand(handR, wr, wp + outL * (0.04f * Scale - steady), 0.6f);
                }
                else if (handR != null) Pull(handR, wp + outL * 0.12f * Scale, 25f);
            }

            if (now >= healDoneAt)
            {
                // HealAmount is a fraction of max health, clamped to 0 to 1.
                p.ReceiveTreatment(Mathf.Clamp01(Cfg.HealAmount.Value), wr, wp);
                p.TreatedBy = null;
                EndAct();
            }
        }

        internal void ReceiveTreatment(float amount, Rigidbody rig, Vector3 point)
        {
            // Dead and dying units cannot be healed.
            if (data == null || data.Dead || Mortal) return;
            // For example, maxHealth 100, health 80 and an amount of 0.3 give min(100, 110) = 100.
            data.health = Mathf.Min(data.maxHealth, data.health + data.maxHealth * amount);
            maimBleedRate *= 0.15f; woundBleed *= 0.1f; bleedTimer = 0f; bleedIntensity = 0f;
            // being seen to keeps the mind as well as the body
            ClearClutch();
            if (rig != null) Bandage.Wrap(rig, point, Scale);
            HeroDirector.Chatter(this, SayPatched, 0.45f);
            Diag.Heals++;
        }

        // ---------- picking a weapon up ----------
        /* A lost weapon is found again by its key: the object's name, lower-cased, with
           "(clone)" and everything but letters stripped. */
        private static string KeyOf(string name)
        {
            // For example, "Sword_02(Clone)" becomes "sword". This lets clones and numbered copies
            // of one weapon share a key.
            if (string.IsNullOrEmpty(name)) return "";
            string s = name.ToLowerInvariant();
            int cl = s.IndexOf("(clone)");
            if (cl >= 0) s = s.Remove(cl, 7);
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char ch in s) if (char.IsLetter(ch)) sb.Append(ch);
            return sb.ToString();
        }

        internal void RememberWeapon()
        {
            HoldingHandler h = Holding;
            // The right-hand object takes priority, and later weapons never replace the first key.
            if (h == null || weaponKey != null) return;                       // only ever remember one thing
            Holdable hand = h.rightObject != null ? h.rightObject : h.leftObject;
            if (hand != null) weaponKey = KeyOf(hand.gameObject.name);
        }

        internal void NoteDropped(Holdable h, bool twoHanded)
        {
            if (h == null) return;
            droppedHoldable = h;
            droppedTwoHanded = twoHanded;
            if (weaponKey == null) weaponKey = KeyOf(h.gameObject.name);
        }

        private Holdable FindPickup()
        {
            Vector3 here = Position;
            float radius = 18f * Scale;
            // The unit's own dropped weapon is preferred, even without a key, as long as it is
            // loose, not already failed and within 18 scaled units.
            if (droppedHoldable != null && !pickupFailed.Contains(droppedHoldable.GetInstanceID())
                && !TeamCache.IsHeld(droppedHoldable)
                && Flat(droppedHoldable.transform.position - here).magnitude < radius)
                return droppedHoldable;

            if (string.IsNullOrEmpty(weaponKey)) return null;
            Holdable best = null;
            float bestSq = radius * radius;
            List<Holdable> pool = TeamCache.LooseWeapons();
            for (int i = 0; i < pool.Count; i++)
            {
                Holdable h = pool[i];
                // Weapons that failed to equip are skipped for the rest of this unit's life, or
                // until the combat state resets.
                if (h == null || pickupFailed.Contains(h.GetInstanceID())) continue;
                if (KeyOf(h.gameObject.name) != weaponKey) continue;
                float sq = Flat(h.transform.position - here).sqrMagnitude;
                if (sq < bestSq) { bestSq = sq; best = h; }
            }
            return best;
        }

        private void PickupStep(float now, Vector3 me)
        {
            Holdable h = pickupTarget;
            // The act ends as soon as someone else holds the weapon or the unit has one again.
            if (h == null || !LostWeapon || HasWeapon() || TeamCache.IsHeld(h)) { EndAct(); return; }
            if (TeamCache.NearestEnemy(this, out float nd) != null && nd < 2.5f * Scale) { EndAct(); return; }   // not while swinging at me

            Vector3 at = h.transform.position;
            Vector3 to = Flat(at - me);
            float dist = to.magnitude;

            if (actPhase == 0)
            {
                if (dist > 0.65f * Scale)
                {
                    Vector3 dir = NavDir(at, to / Mathf.Max(0.001f, dist));
                    SetDrive(dir, dist < 1.5f * Scale ? 0.5f : 1f, dir, 300f, 0.2f, true, dist > 5f * Scale);
                    return;
                }
                actPhase = 1; actPhaseStart = now;
                BeginKneel();
            }

            Vector3 toW = dist > 0.05f ? to / dist : FacingNow();
            SetDrive(Vector3.zero, 0f, toW, 250f, 0.2f, true, false);
            if (kneeling) KneelPose(toW, 35f, 0.85f, 0.3f);

            Rigidbody reach = handR != null && !severed.Contains(handR) ? handR : handL;
            if (reach != null) Pull(reach, at + Vector3.up * 0.05f * Scale, 60f);

            // After 0.7 seconds of kneeling and reaching, one equip attempt is made and the act
            // always ends.
            if (now - actPhaseStart > 0.7f)
            {
                if (WeaponGrab.TryEquip(this, Holding, h, droppedTwoHanded))
                {
                    LostWeapon = false;
                    dragRegrab = false;
                    HeroDirector.Chatter(this, SayPickup, 0.5f);
                    Diag.Pickups++;
                }
                else
                {
                    // his own dropped weapon gets a few more tries before it is given up on
                    if (dragRegrab && h == droppedHoldable && ++dragRegrabTries < 4)
                        nextPickupScan = now + 1.5f;
                    else
                    {
                        pickupFailed.Add(h.GetInstanceID());
                        HeroDirector.Chatter(this, SayFists, 0.4f);
                    }
                }
                EndAct();
            }
        }
        #endregion

    }
}
