/*
 * Drives a unit's melee duelling and its behaviour in water, advanced from the unit's fixed-step
 * updates. OnIncoming rolls a defence and schedules it as pendingGuard/pendingGuardAt; DuelFixed
 * starts that guard once its reaction delay passes, runs GuardStep each step until guardUntil,
 * then EndGuard, which opens a counter window if no hit landed during the guard. ChooseTechnique
 * bends a swing's direction and records tech state that TechStep turns into body motion for 0.35
 * s. DuelSteer can override movement for guards, counters, spacing, ambushes and flanking, and
 * ResetDuel returns that state to undecided. WaterFixed handles wading, buoyancy, paddling,
 * ripples and blood clouds, using the hit time stamped by NoteWeaponHit.
 */
using System;
using Landfall.TABS;
using UnityEngine;

namespace CinematicOverhaul
{
    public partial class OverhaulUnit : MonoBehaviour
    {
        /// <summary>
        /// Reacts to an incoming blow by choosing a defence but not starting it: the choice is
        /// queued and DuelFixed starts it after a reaction delay, so there is never more than one
        /// guard active or pending.
        /// </summary>
        internal void OnIncoming(Rigidbody enemyWeapon, Rigidbody enemyTorso)
        {
            if (!DuelsOn || !IsAlive || torso == null || !BodyFree || brain.IsPossessed) return;
            float now = Time.time;
            // The cooldown is 0.35 s after a failed roll and 0.55 s after a success, so one swing
            // cannot trigger repeated rolls.
            if (now < nextGuardAllowed || guard != GuardKind.None || pendingGuardAt > 0f) return;
            OverhaulUnit who = null;
            if (enemyTorso != null)
            {
                // The attacker is found through the Unit above the enemy torso; it stays null when
                // no Unit or data is found, and later steps fall back to defaults.
                Unit u = enemyTorso.GetComponentInParent<Unit>();
                if (u != null && u.data != null) who = For(u.data);
            }
            // Direction from our torso to the weapon, else to the enemy torso, else to a point one
            // facing step ahead of Position; a near-zero result falls back to the facing.
            Vector3 aim = Flat((enemyWeapon != null ? enemyWeapon.position : enemyTorso != null ? enemyTorso.position : Position + FacingNow()) - torso.position);
            if (aim.sqrMagnitude < 1e-4f) aim = FacingNow();
            aim.Normalize();
            float chance = DuelSkill;
            // Blows from more than 100 degrees off our facing are much harder to read: with
            // DuelSkill 0.7 the chance drops to 0.14.
            if (Vector3.Angle(FacingNow(), aim) > 100f) chance *= 0.2f;
            if (UnityEngine.Random.value > chance)
            {
                nextGuardAllowed = now + 0.35f;
                return;
            }
            nextGuardAllowed = now + 0.55f;
            guardThreat = enemyWeapon;
            guardAttacker = who;
            // Ranged units never count as armed here, so they fall into the dodge-only branch
            // unless they carry a shield.
            bool ranged = brain.IsRanged;
            bool hasShield = ShieldRig() != null;
            bool hasWep = MainWeapon != null && !ranged;
            // Maps weapon mass 4..24 to 0..1, so a mass of 14 gives 0.5 and anything at 4 or below
            // gives 0.
            float mass = enemyWeapon != null ? Mathf.Clamp01((enemyWeapon.mass - 4f) / 20f) : 0f;
            // An overhead swing is one whose weapon is more than 0.1*Scale above our head.
            bool overhead = enemyWeapon != null && head != null && enemyWeapon.position.y > head.position.y + 0.1f * Scale;
            // An unresolved attacker is assumed to have a reach of 2.
            float atkRange = who != null ? who.Reach : 2f;
            float r = UnityEngine.Random.value;
            GuardKind pick;
            // Branches are checked in order: shield, no melee weapon, outreached by the attacker,
            // overhead duck (25%), then a mass-weighted mix of block, side step and back step.
            if (hasShield) pick = r < 0.82f ? GuardKind.Block : GuardKind.Side;
            else if (!hasWep) pick = r < 0.6f ? GuardKind.Side : r < 0.85f ? GuardKind.Back : GuardKind.Duck;
            else if (atkRange > Reach + 0.6f * Scale)
            {
                // When outreached by more than 0.6*Scale, stepping back is the likeliest pick
                // (55%), ahead of block (25%) and side step (20%).
                pick = r < 0.55f ? GuardKind.Back : (r < 0.8f ? GuardKind.Block : GuardKind.Side);
            }
            else if (overhead && r < 0.25f) pick = GuardKind.Duck;
            else
            {
                // Heavier weapons make blocking less likely: at mass 0.5, pBlock is 0.475, Side
                // covers up to 0.755, and Back takes the rest.
                float pBlock = Mathf.Lerp(0.6f, 0.35f, mass);
                pick = r < pBlock ? GuardKind.Block : (r < pBlock + 0.28f ? GuardKind.Side : GuardKind.Back);
            }
            pendingGuard = pick;
            // Reaction delay shrinks with the post-penalty chance: chance 0 waits 0.16 s, 0.5
            // waits 0.1 s, 1 waits 0.04 s.
            pendingGuardAt = now + Mathf.Lerp(0.16f, 0.04f, chance);
            // Random left or right perpendicular to the aim; GuardStep's Side push and DuelSteer's
            // Side movement both follow it.
            guardSide = Vector3.Cross(Vector3.up, aim) * (UnityEngine.Random.value < 0.5f ? 1f : -1f);
            // Scales every guard force by 0.75 to 1.25 according to the chance.
            guardPower = 0.75f + 0.5f * chance;
        }

        /// <summary>
        /// Records the timing window GuardStep and EndGuard rely on; a block also pauses the unit's
        /// own attacks for 80% of its length, e.g. 0.336 s of a 0.42 s block.
        /// </summary>
        private void StartGuard(GuardKind g, float seconds)
        {
            if (Dbg) Thought("Defend: " + g + (guardAttacker != null ? " against " + Short(guardAttacker) : ""));
            guard = g;
            guardStart = Time.time;
            guardUntil = Time.time + seconds;
            if (g == GuardKind.Block)
            {
                WeaponHandler wh = data.weaponHandler;
                if (wh != null) wh.StopAttacksFor(seconds * 0.8f);
            }
            HoldMuscles(0.85f, 0.15f, 0.3f);
        }

        /// <summary>
        /// Per-physics-step duel driver: fires any due pending guard, may start a proactive block,
        /// advances or ends the active guard, then advances the swing technique.
        /// </summary>
        private void DuelFixed(float dt)
        {
            if (!DuelsOn || torso == null || IsSpecialUnit) return;
            float now = Time.time;
            if (pendingGuardAt > 0f && now >= pendingGuardAt)
            {
                pendingGuardAt = 0f;
                // pendingGuardAt is cleared before the BodyFree check, so a guard that comes due
                // while the body is busy is dropped, not retried.
                if (BodyFree) StartGuard(pendingGuard, pendingGuard == GuardKind.Block ? 0.42f : 0.36f);
            }
            // Proactive block, tried only when idle, not ranged and off cooldown: the target must
            // be a living melee unit facing us within 40 degrees.
            if (guard == GuardKind.None && pendingGuardAt <= 0f && BodyFree && !brain.IsRanged && HasTarget && now >= nextGuardAllowed)
            {
                OverhaulUnit top = For(data.targetData);
                if (top != null && top.IsAlive && !top.brain.IsRanged)
                {
                    Weapon tw = top.MainWeapon;
                    float tDist = data.distanceToTarget;
                    // Requires that we are inside the target's reach plus 0.4*Scale and that its
                    // weapon's Recovery is below 0.18; the per-step roll is DuelSkill*4%, e.g. 2%
                    // per step at skill 0.5.
                    if (tw != null && tDist < top.Reach + 0.4f * Scale && Recovery(tw) < 0.18f
                        && Vector3.Angle(top.FacingNow(), Flat(Position - top.Position)) < 40f
                        && UnityEngine.Random.value < DuelSkill * 0.04f)
                    {
                        guardThreat = tw.rigidbody;
                        guardAttacker = top;
                        // Proactive blocks are weaker (power 0.6) and shorter (0.3 s) than
                        // reactive ones.
                        guardPower = 0.6f;
                        nextGuardAllowed = now + 0.6f;
                        StartGuard(GuardKind.Block, 0.3f);
                    }
                }
            }
            if (guard != GuardKind.None)
            {
                // A guard ends at its deadline or as soon as the body stops being free; otherwise
                // its forces are applied this step.
                if (now >= guardUntil || !BodyFree) EndGuard();
                else GuardStep(now);
            }
            if (tech != Tech.None) TechStep(now);
        }

        /// <summary>
        /// Applies one step of guard forces; ramp reaches guardPower after 0.06 s, so at 0.03 s
        /// with power 1.0 forces run at half strength.
        /// </summary>
        private void GuardStep(float now)
        {
            // With no threat rigidbody the guard aims one facing step ahead of the torso.
            Vector3 threat = guardThreat != null ? guardThreat.position : torso.position + FacingNow();
            Vector3 center = torso.position + Vector3.up * (0.15f * Scale);
            Vector3 toThr = threat - center;
            float d = toThr.magnitude;
            Vector3 dir = d > 0.01f ? toThr / d : FacingNow();
            Vector3 flatFacing = Flat(dir);
            flatFacing = flatFacing.sqrMagnitude > 1e-4f ? flatFacing.normalized : FacingNow();
            float ramp = Mathf.Clamp01((now - guardStart) / 0.06f) * guardPower;
            switch (guard)
            {
                case GuardKind.Block:
                    {
                        // The block point sits 0.42*Scale toward the threat and 0.12*Scale above
                        // the chest point.
                        Vector3 shield = center + dir * (0.42f * Scale) + Vector3.up * (0.12f * Scale);
                        Rigidbody shieldRig = ShieldRig();
                        // With a shield, only the left hand and the shield are pulled and the
                        // weapon is left alone.
                        if (shieldRig != null)
                        {
                            Pull(handL, shield, 300f * ramp);
                            shieldRig.AddForce((shield - shieldRig.position) * 90f * ramp, ForceMode.Acceleration);
                            break;
                        }
                        // The right hand is used when it exists and is not free; otherwise the
                        // left hand takes the block.
                        Rigidbody h = handR != null && !FreeR() ? handR : handL;
                        Pull(h, shield, 280f * ramp);
                        Weapon mw = MainWeapon;
                        if (mw != null && mw.rigidbody != null)
                        {
                            // Taking the magnitude drops guardSide's random sign, so the weapon is
                            // always offset to the same side of the flattened facing.
                            Vector3 outSide = Vector3.Cross(flatFacing, Vector3.up) * guardSide.magnitude;
                            Vector3 wpnTarget = shield + outSide * (0.15f * Scale) + Vector3.up * (0.1f * Scale);
                            // Spring toward the target with velocity damping (80 and 6, both
                            // scaled by ramp), so the weapon settles instead of oscillating.
                            mw.rigidbody.AddForce((wpnTarget - mw.rigidbody.position) * 80f * ramp - mw.rigidbody.velocity * 6f * ramp, ForceMode.Acceleration);
                        }
                        break;
                    }
                case GuardKind.Back:
                    // Back leans the torso and head away from the threat along the flattened
                    // direction.
                    torso.AddForce(-flatFacing * 22f * ramp, ForceMode.Acceleration);
                    if (head != null) head.AddForce(-flatFacing * 14f * ramp, ForceMode.Acceleration);
                    break;
                case GuardKind.Side:
                    // Side shifts the torso and head along the side chosen in OnIncoming.
                    torso.AddForce(guardSide * 22f * ramp, ForceMode.Acceleration);
                    if (head != null) head.AddForce(guardSide * 12f * ramp, ForceMode.Acceleration);
                    break;
                case GuardKind.Duck:
                    // Duck pushes the torso down and slightly back, and the head down harder.
                    torso.AddForce(Vector3.down * 26f * ramp - flatFacing * 6f * ramp, ForceMode.Acceleration);
                    if (head != null) head.AddForce(Vector3.down * 30f * ramp, ForceMode.Acceleration);
                    break;
            }
        }

        /// <summary>
        /// Ends the guard; it counts as successful only if no hit was recorded after it began and
        /// the unit is alive.
        /// </summary>
        private void EndGuard()
        {
            GuardKind was = guard;
            guard = GuardKind.None;
            if (was != GuardKind.None && lastHitTime < guardStart && IsAlive)
            {
                lastGuardOk = Time.time;
                // Opens a 0.8 s counter window in which DuelSteer moves the unit straight at its
                // target.
                counterUntil = Time.time + 0.8f;
                Weapon mw = MainWeapon;
                // A weapon at least halfway through its cooldown jumps to 0.05 s before ready:
                // with cooldown 1.0 and counter 0.6, the counter becomes 0.95.
                if (mw != null && !brain.IsRanged && mw.internalCounter >= mw.internalCooldown * 0.5f)
                    mw.internalCounter = Mathf.Max(mw.internalCounter, mw.internalCooldown - 0.05f);
                if (UnityEngine.Random.value < 0.12f) Voice(Line.UnderFire, SayBlocked, 0.5f);
                NoteGuardWorked();
            }
        }

        /// <summary>
        /// Classifies a weapon by lowercase substrings; matches are partial, so "battleaxe" is
        /// heavy through both "bat" and "axe", and a name can set both flags.
        /// </summary>
        private static Tech WeaponStyle(string n, out bool pole, out bool heavy)
        {
            n = n.ToLowerInvariant();
            pole = n.Contains("spear") || n.Contains("pike") || n.Contains("lance") || n.Contains("halberd")
                   || n.Contains("trident") || n.Contains("polearm") || n.Contains("javelin") || n.Contains("rapier") || n.Contains("fork");
            heavy = n.Contains("axe") || n.Contains("hammer") || n.Contains("mace") || n.Contains("club")
                    || n.Contains("maul") || n.Contains("flail") || n.Contains("morning") || n.Contains("bat") || n.Contains("great");
            return Tech.None;
        }

        internal void ChooseTechnique(MeleeWeapon w, Vector3 aimPos, Rigidbody targetRig)
        {
            if (!DuelsOn || Cfg.SwingTechniques == null || !Cfg.SwingTechniques.Value || w == null || torso == null
                || brain.IsPossessed) return;
            // Only the pole and heavy flags are used; pole is tested first, so a name matching
            // both is treated as a pole weapon.
            WeaponStyle(w.name, out bool pole, out bool heavy);
            OverhaulUnit foe = null;
            if (targetRig != null)
            {
                Unit u = targetRig.GetComponentInParent<Unit>();
                if (u != null && u.data != null) foe = For(u.data);
            }
            bool aheadOfThem = false, theyDucking = false;
            if (foe != null)
            {
                theyDucking = foe.guard == GuardKind.Duck;
                Weapon tw = foe.MainWeapon;
                // The foe counts as guarded high when it is blocking or its weapon is held above a
                // point 0.15*foe.Scale below its head.
                if (foe.guard == GuardKind.Block || (tw != null && tw.rigidbody != null && foe.head != null
                    && tw.rigidbody.position.y > foe.head.position.y - 0.15f * foe.Scale))
                    aheadOfThem = true;
            }
            float r = UnityEngine.Random.value;
            // Ducking foes always get an overhead; guarded foes get Low 50%, Slash 30% and Thrust
            // 20%; otherwise pole weapons favour thrusts, heavy weapons favour overheads, and
            // other weapons spread across all five.
            Tech pick = theyDucking ? Tech.Overhead
                : !aheadOfThem
                    ? (pole ? (r < 0.6f ? Tech.Thrust : r < 0.8f ? Tech.Slash : Tech.Head)
                            : (heavy ? (r < 0.5f ? Tech.Overhead : r < 0.85f ? Tech.Slash : Tech.Low)
                                     : (r < 0.32f ? Tech.Slash : r < 0.6f ? Tech.Overhead : r < 0.78f ? Tech.Thrust : r < 0.9f ? Tech.Low : Tech.Head)))
                    : (r < 0.5f ? Tech.Low : r < 0.8f ? Tech.Slash : Tech.Thrust);
            Vector3 aim = aimPos;
            // Aim shifts to the foe's head for Head, to the left knee, then hip, then torso for
            // Low, and to the torso otherwise; aimPos is kept only when the foe or its torso is
            // unknown.
            if (foe != null && foe.torso != null)
                aim = pick == Tech.Head && foe.head != null ? foe.head.position
                    : pick == Tech.Low ? (foe.kneeL != null ? foe.kneeL : foe.hip != null ? foe.hip : foe.torso).position
                    : foe.torso.position;
            Transform wpnT = w.transform;
            Vector3 wpn = wpnT.position;
            Vector3 d = aim - wpn;
            // A weapon already at its aim point gets no direction and no tech state.
            if (d.sqrMagnitude < 1e-4f) return;
            d.Normalize();
            Vector3 f = Flat(d);
            f = f.sqrMagnitude > 1e-4f ? f.normalized : FacingNow();
            // techSign sets both the side a Slash comes from and the direction of the torso twist
            // TechStep adds.
            techSign = UnityEngine.Random.value < 0.5f ? 1f : -1f;
            Vector3 side = Vector3.Cross(Vector3.up, f) * techSign;
            Vector3 outDir = d;
            switch (pick)
            {
                // Each style bends the straight line d: sideways for Slash, downward for Overhead,
                // down and slightly sideways for Low, slightly up for Head; Thrust keeps d.
                case Tech.Slash: outDir = (d + side * 0.85f).normalized; break;
                case Tech.Overhead: outDir = (d + Vector3.down * 0.65f).normalized; break;
                case Tech.Low: outDir = (d + Vector3.down * 0.35f + side * 0.3f).normalized; break;
                case Tech.Head: outDir = (d + Vector3.up * 0.15f).normalized; break;
            }
            w.SetSpecificSwingDirection(outDir);
            if (Dbg) Thought("Attack: " + pick + " with " + wpnT.name.Replace("(Clone)", "").Trim());
            tech = pick;
            techStart = Time.time;
            techDir = f;
            techRig = w.rigidbody;
        }

        /// <summary>
        /// Adds body motion for the current technique for up to 0.35 s, clearing it early if the
        /// weapon rigidbody is gone or the body is busy.
        /// </summary>
        private void TechStep(float now)
        {
            float t = now - techStart;
            if (t > 0.35f || techRig == null || !BodyFree)
            {
                tech = Tech.None;
                return;
            }
            switch (tech)
            {
                case Tech.Overhead:
                    // Overhead raises the weapon for 0.08 s, then drops the torso forward into the
                    // blow.
                    if (t < 0.08f) techRig.AddForce(Vector3.up * 40f, ForceMode.Acceleration);
                    else torso.AddForce(Vector3.down * 8f + techDir * 6f, ForceMode.Acceleration);
                    break;
                case Tech.Slash:
                    // Slash winds up by twisting the opposite way for 0.1 s, then twists harder
                    // toward the swing side.
                    torso.AddTorque(Vector3.up * techSign * (t < 0.1f ? -30f : 45f), ForceMode.Acceleration);
                    break;
                case Tech.Thrust:
                    if (t < 0.18f) torso.AddForce(techDir * 14f, ForceMode.Acceleration);
                    break;
                case Tech.Low:
                    torso.AddForce(Vector3.down * 10f + techDir * 4f, ForceMode.Acceleration);
                    break;
                case Tech.Head:
                    techRig.AddForce(Vector3.up * (t < 0.08f ? 15f : 0f), ForceMode.Acceleration);
                    break;
            }
        }

        /// <summary>
        /// Returns true when it has written move, pace and sprint, and false to leave the caller's
        /// steering alone; ranged units are never steered here.
        /// </summary>
        internal bool DuelSteer(Vector3 toTarget, float dist, float attackDist, bool engaged,
                                ref Vector3 move, ref float pace, ref bool sprint)
        {
            if (!DuelsOn || torso == null || data == null || brain.IsRanged) return false;
            float now = Time.time;
            float s = Scale;
            Vector3 lateral = Vector3.Cross(Vector3.up, toTarget);
            // An active guard takes priority: Back retreats, Side drifts along guardSide, and
            // Block or Duck nearly stop in place.
            if (guard == GuardKind.Back)
            {
                move = -toTarget;
                pace = 1f;
                sprint = false;
                return true;
            }
            if (guard == GuardKind.Side)
            {
                move = guardSide.normalized + toTarget * 0.15f;
                pace = 1f;
                sprint = false;
                return true;
            }
            if (guard == GuardKind.Block || guard == GuardKind.Duck)
            {
                move = toTarget * 0.1f;
                pace = 0.15f;
                sprint = false;
                return true;
            }
            OverhaulUnit top = HasTarget ? For(data.targetData) : null;
            // During the counter window after a successful guard, an engaged unit closes at full
            // pace.
            if (now < counterUntil && engaged)
            {
                move = toTarget;
                pace = 1f;
                sprint = false;
                return true;
            }
            if (engaged && top != null && top.IsAlive)
            {
                // Spacing is re-decided every 0.25 to 0.45 s and held in between; a ranged
                // target's recovery counts as 9, so the back-off mode never triggers against it.
                if (now >= nextSpacingThink)
                {
                    nextSpacingThink = now + UnityEngine.Random.Range(0.25f, 0.45f);
                    float myRec = Recovery(MainWeapon);
                    float theirRec = top.brain.IsRanged ? 9f : Recovery(top.MainWeapon);
                    float myReach = Reach, theirReach = top.Reach;
                    float skill = DuelSkill;
                    spacingMode = 0;
                    // Mode 1 backs off when we are recovering, they are not, and we stand in their
                    // reach plus 0.3*s; mode 2 keeps range when outreaching by 0.6*s and closer
                    // than 75% of our reach; mode 3 presses in when ready and beyond 70% of our
                    // reach.
                    if (myRec > 0.2f && theirRec < 0.3f && dist < theirReach + 0.3f * s && UnityEngine.Random.value < skill)
                        spacingMode = 1;
                    else if (myReach > theirReach + 0.6f * s && dist < myReach * 0.75f && UnityEngine.Random.value < skill)
                        spacingMode = 2;
                    else if (myRec < 0.12f && dist > myReach * 0.7f)
                        spacingMode = 3;
                }
                // Sideways sway of up to 0.35, phased by instance id so nearby units do not move
                // in step.
                float wig = Mathf.Sin(now * 1.3f + GetInstanceID() * 0.37f) * 0.35f;
                switch (spacingMode)
                {
                    case 1: move = -toTarget * 0.85f + lateral * wig; pace = 0.85f; sprint = false; return true;
                    case 2: move = -toTarget * 0.6f + lateral * wig; pace = 0.6f; sprint = false; return true;
                    case 3: move = toTarget + lateral * wig * 0.4f; pace = 1f; sprint = false; return true;
                }
                // Mode 0 hands control back to the caller.
                return false;
            }
            // Ambush and flanking are tried only while not engaged, ambush first.
            if (engaged) return false;
            if (Ambush(toTarget, dist, ref move, ref pace, ref sprint)) return true;
            if (FlankArc(toTarget, dist, attackDist, ref move, ref pace, ref sprint)) return true;
            return false;
        }

        /// <summary>
        /// Swings wide around a target that allies are already fighting; it runs only in the
        /// distance band between max(5*Scale, 2.5*attackDist) and 35*Scale.
        /// </summary>
        private bool FlankArc(Vector3 toTarget, float dist, float attackDist, ref Vector3 move, ref float pace, ref bool sprint)
        {
            if (!Cfg.Flanking.Value) return false;
            if (Cfg.VariedApproach != null && Cfg.VariedApproach.Value) return false;
            if (!HasTarget || dist < Mathf.Max(5f * Scale, attackDist * 2.5f) || dist > 35f * Scale) return false;
            if (flankRole < 0)
            {
                // The role is decided once from the instance id: seed is in [0,1), and with
                // FlankChance 0.5 a suitable unit flanks when seed is below 0.2.
                float seed = (Mathf.Abs(GetInstanceID()) % 997) / 997f;
                bool suited = Character != Persona.Rookie && Character != Persona.Caretaker;
                flankRole = suited && seed < Mathf.Clamp01(Cfg.FlankChance.Value) * 0.4f ? 1 : 0;
            }
            if (flankRole != 1) return false;
            OverhaulUnit top = For(data.targetData);
            if (top == null) return false;
            int held = 0;
            psyNear.Clear();
            // Counts living units of our own team, other than this one, within 7*Scale of the
            // target; with none there, flanking is skipped.
            OverhaulManager.Query(top.Position, 7f * Scale, psyNear);
            for (int i = 0; i < psyNear.Count; i++)
            {
                OverhaulUnit ally = psyNear[i];
                if (ally == null || ally == this || !ally.IsAlive || ally.unit == null || unit == null) continue;
                if (ally.unit.Team == unit.Team) held++;
            }
            if (held == 0) return false;
            if (flankSide == 0f)
            {
                Vector3 onMySide = Vector3.Cross(Vector3.up, toTarget);
                // Starts on the side of the target we already occupy, flipping it 20% of the time;
                // the side stays fixed until ResetDuel.
                flankSide = Vector3.Dot(onMySide, Position - top.Position) > 0f ? 1f : -1f;
                if (UnityEngine.Random.value < 0.2f) flankSide = -flankSide;
                if (Dbg) Thought("Flanking " + (flankSide > 0f ? "right" : "left") + " around " + Short(top) + ": " + held + " allies are keeping it busy");
            }
            Vector3 side = Vector3.Cross(Vector3.up, toTarget) * flankSide;
            // Offset is 45% of the distance, capped at 8*Scale: at dist 10 and Scale 1 it is 4.5,
            // and the cap applies from dist about 17.8.
            float offset = Mathf.Clamp(dist * 0.45f, 0f, 8f * Scale);
            Vector3 dest = top.Position + side * offset - toTarget * offset * 0.3f;
            Vector3 want = Flat(dest - Position);
            // Within 0.5 of the flank point (squared 0.25) the manoeuvre yields to normal
            // steering.
            if (want.sqrMagnitude < 0.25f) return false;
            move = want.normalized;
            pace = 1f;
            sprint = dist > 8f * Scale;
            return true;
        }

        /// <summary>
        /// Ambush states: -1 undecided, 0 armed, 1 hiding, 2 charging, 3 finished or never; only
        /// Veteran, Stoic, Leader and Steady units are eligible, at 35%.
        /// </summary>
        private bool Ambush(Vector3 toTarget, float dist, ref Vector3 move, ref float pace, ref bool sprint)
        {
            if (Cfg.Ambushes == null || !Cfg.Ambushes.Value) return false;
            if (!HasTarget || head == null) return false;
            float now = Time.time;
            if (ambushState < 0)
            {
                bool suited = Character == Persona.Veteran || Character == Persona.Stoic || Character == Persona.Leader || Character == Persona.Steady;
                ambushState = suited && UnityEngine.Random.value < 0.35f ? 0 : 3;
            }
            if (ambushState == 3) return false;
            OverhaulUnit top = For(data.targetData);
            if (top == null || top.head == null) return false;
            if (ambushState == 0)
            {
                if (dist < 6f * Scale || dist > 18f * Scale) return false;
                Vector3 me = head.position, him = top.head.position;
                // Waiting starts only between 6*Scale and 18*Scale, and only when Nav.Solid
                // reports a hit on the ray between the two heads, stopping 0.5 short of the
                // target's head.
                if (!Nav.Solid(me, him - me, Vector3.Distance(me, him) - 0.5f, out RaycastHit hit)) return false;
                ambushState = 1;
                ambushSince = now;
                ambushLastDist = dist;
                if (Dbg) Thought("Ambush: " + Short(top) + " can't see me behind cover, waiting for it to come closer (" + dist.ToString("0") + "m)");
            }
            if (ambushState == 1)
            {
                // The target still counts as coming if it is no more than 0.5 farther than its
                // closest distance so far.
                bool coming = dist < ambushLastDist + 0.5f;
                ambushLastDist = Mathf.Min(ambushLastDist, dist);
                // Hiding ends when the target is within 4.5*Scale or after 6 s; in the first 2.5 s
                // the unit waits even if the target is not approaching.
                bool spotted = dist < 4.5f * Scale || now - ambushSince > 6f;
                if (!spotted && (coming || now - ambushSince <= 2.5f))
                {
                    move = toTarget * 0.01f;
                    pace = 0f;
                    sprint = false;
                    // Crouches only when stances are enabled; an existing crouch keeps being
                    // extended by 1 s.
                    if (posture == Posture.Stand && BodyFree && Cfg.Stances.Value) SetPosture(Posture.Crouch, 1f);
                    else if (posture == Posture.Crouch) postureUntil = now + 1f;
                    return true;
                }
                ambushState = 2;
                Voice(Line.UnderFire, SayAmbush, 0.8f);
                OverhaulManager.ReportDrama(Position, 2f);
            }
            if (ambushState == 2)
            {
                if (posture != Posture.Stand) EndPosture();
                // The charge ends inside 3*Scale and the ambush becomes finished for good.
                if (dist < 3f * Scale) { ambushState = 3; return false; }
                move = toTarget;
                pace = 1f;
                sprint = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The -1 values make flank role and ambush eligibility re-roll on next use.
        /// </summary>
        private void ResetDuel()
        {
            guard = GuardKind.None;
            pendingGuardAt = 0f;
            tech = Tech.None;
            counterUntil = 0;
            spacingMode = 0;
            flankRole = -1;
            flankSide = 0f;
            ambushState = -1;
        }

        /// <summary>
        /// Without water zones the flags are cleared and swimming stops; otherwise the water
        /// surface is probed every 0.2 s and the cached result is reused between probes.
        /// </summary>
        private void WaterFixed(float dt)
        {
            if (!WaterZones.Any || torso == null)
            {
                inWater = false;
                wading = false;
                if (swimRegistered) SwimStop();
                return;
            }
            float now = Time.time;
            if (now >= nextWaterProbe)
            {
                nextWaterProbe = now + 0.2f;
                Vector3 feet = FeetPos();
                // Wading if the feet, or failing that the torso, is below a surface; inWater
                // further needs the torso under waterTop plus 0.15*Scale.
                wading = WaterZones.SurfaceAt(feet, out waterTop) && feet.y < waterTop;
                if (!wading && WaterZones.SurfaceAt(torso.position, out float th) && torso.position.y < th) { wading = true; waterTop = th; }
                inWater = wading && torso.position.y < waterTop + 0.15f * Scale;
            }
            if (!wading)
            {
                SwimDry();
                return;
            }
            if (rigs == null) CacheRigs();
            float s = Scale;
            // WaterPhysics handles every live rig when it is on; otherwise a fallback buoyancy
            // runs only when submerged with the setting enabled.
            if (WaterPhysics.On)
            {
                for (int i = 0; i < rigs.Length; i++)
                {
                    Rigidbody r = rigs[i];
                    if (r == null || severed.Contains(r)) continue;
                    WaterPhysics.Apply(r, waterTop, data, Vector3.zero);
                }
            }
            else if (inWater && NmOn && Cfg.Buoyancy.Value)
            {
                float g = -Physics.gravity.y;
                for (int i = 0; i < rigs.Length; i++)
                {
                    Rigidbody r = rigs[i];
                    if (r == null || r.isKinematic || severed.Contains(r)) continue;
                    float depth = waterTop - r.position.y;
                    if (depth <= 0f) continue;
                    // Lift grows with depth to full at 0.3*s: at 0.15 deep with s=1, under is 0.5
                    // and the upward pull is 0.59 g.
                    float under = Mathf.Clamp01(depth / (0.3f * s));
                    r.AddForce(Vector3.up * g * 1.18f * under, ForceMode.Acceleration);
                    // Drag scales with the step length: with dt 0.02 and under 1, each step
                    // removes 4.4% of velocity and 3.52% of spin.
                    float dr = Mathf.Clamp01(dt * 2.2f * under);
                    r.velocity *= 1f - dr;
                    r.angularVelocity *= 1f - dr * 0.8f;
                }
            }
            SwimFixed(dt);
            bool over = torso.position.y < waterTop - 0.05f * s;
            // A living unit with its torso 0.05*s below the surface paddles its free hands in
            // offset circles (1.5 rad apart) and lifts a sinking head.
            if (over && NmOn && Cfg.Buoyancy.Value && !data.Dead && !Mortal && swimPhase == 0)
            {
                Vector3 fwd = FacingNow();
                Vector3 side = Vector3.Cross(Vector3.up, fwd);
                float ph = now * 5f + noiseSeed;
                Vector3 at = torso.position + fwd * 0.2f * s;
                if (FreeL()) Pull(handL, at - side * ((0.35f + 0.15f * Mathf.Sin(ph)) * s) + fwd * (0.25f * Mathf.Cos(ph) * s), 30f);
                if (FreeR()) Pull(handR, at + side * ((0.35f + 0.15f * Mathf.Sin(ph + 1.5f)) * s) + fwd * (0.25f * Mathf.Cos(ph + 1.5f) * s), 30f);
                if (head != null && head.position.y < waterTop + 0.15f * s)
                    head.AddForce(Vector3.up * 6f, ForceMode.Acceleration);
            }
            // Effects fire every 0.28 to 0.45 s.
            if (now < nextWaterFx) return;
            nextWaterFx = now + UnityEngine.Random.Range(0.28f, 0.45f);
            Vector3 tp = torso.position;
            Vector3 tick = new Vector3(tp.x, waterTop, tp.z);
            float spd = Flat(torso.velocity).magnitude;
            // Ripples appear when moving faster than 0.7*s, or every 1.1 s while submerged; size
            // is 0.7+0.35*speed, clamped to 0.7..2.4, e.g. 1.4 at speed 2.
            if (!data.Dead && (spd > 0.7f * s || (over && now - lastRipple > 1.1f)))
            {
                lastRipple = now;
                WaterFX.Ripple(tick + Flat(torso.velocity) * 0.12f, Mathf.Clamp(0.7f + 0.35f * spd, 0.7f, 2.4f) * s);
            }
            // Blood is skipped when the torso is 0.1*s or more above the surface, unless the hip
            // is underwater.
            if (tp.y >= waterTop + 0.1f * s && !(hip != null && hip.position.y < waterTop)) return;
            float rate = 0f;
            if (data.Dead)
            {
                float e = now - DeathTime;
                // The dead bleed only if hit within 3 s before death, fading from 0.3 to 0.02 over
                // 25 s and firing on about 55% of ticks.
                if (DeathTime - lastWeaponHit < 3f && e < 25f)
                    rate = Mathf.Lerp(0.3f, 0.02f, e / 25f) * (UnityEngine.Random.value < 0.55f ? 1f : 0f);
            }
            else if (now - lastWeaponHit < 12f)
            {
                float recency = now - lastWeaponHit;
                float fresh = 1f - recency / 12f;
                // The living bleed for 12 s after a hit: at 6 s with BleedRateNow 0.005 the rate
                // is 0.095, plus 0.2 within 1.2 s of the hit, capped at 0.5.
                rate = Mathf.Clamp((0.04f + BleedRateNow * 30f) * fresh + (recency < 1.2f ? 0.2f : 0f), 0f, 0.5f);
            }
            if (rate > 0.01f)
            {
                Vector3 wp = woundRig != null ? woundRig.position : tp;
                Vector3 trail = Flat(torso.velocity) * 0.25f;
                WaterFX.BloodCloud(new Vector3(wp.x, waterTop, wp.z) + UnityEngine.Random.insideUnitSphere * 0.08f, rate, -trail);
            }
        }

        /// <summary>
        /// Stamps the last weapon hit, which sets the blood-cloud timing in WaterFixed.
        /// </summary>
        internal void NoteWeaponHit() { lastWeaponHit = Time.time; }
    }
}
