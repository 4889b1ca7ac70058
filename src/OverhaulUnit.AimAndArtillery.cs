using System;
using BepInEx.Configuration;
using UnityEngine;

namespace CinematicOverhaul
{
    public partial class OverhaulUnit : MonoBehaviour
    {
        // The nearest live enemy other than `current` that has not been tried yet, on roughly the same level.
        private OverhaulUnit OtherReachableEnemy(OverhaulUnit current)
        {
            OverhaulUnit best = null;
            // The squared distance is compared with sqrMagnitude below; at Scale 1 this is 45 * 45
            // = 2025.
            float bestSq = 45f * Scale; // 45m, squared
            bestSq *= bestSq;
            Vector3 origin = Position;
            for (int i = 0; i < All.Count; i++)
            {
                OverhaulUnit o = All[i];
                if (o == null || o == current || !o.IsAlive || o.unit == null || unit == null) continue;
                if (o.unit.Team == unit.Team) continue;
                if (huntTried.Contains(o)) continue; // already tried

                float d = Flat(o.Position - origin).sqrMagnitude;
                // bestSq shrinks to each accepted distance, so a later unit wins only if it is
                // closer.
                if (d >= bestSq) continue;
                // A unit 2.5m or more above or below, scaled, counts as a different level and is
                // skipped.
                if (Mathf.Abs(o.Position.y - origin.y) >= 2.5f * Scale) continue;
                bestSq = d; best = o;
            }
            return best;
        }

        // ---- hunt steering: where should this one go right now, and at what pace ----

        internal bool HuntSteer(out Vector3 goal, out float pace, out bool hold, out Vector3 face)
        {
            goal = Position; pace = 0f; hold = false; face = Vector3.zero;
            // Any failed condition ends an active hunt, so a unit never keeps hunting state it can
            // no longer act on.
            if (!HuntOn || !HasTarget || !BodyFree || Act != HeroAct.None || mood != Mood.None
                || tacHas || Scale > 1.8f)   // big units keep their own playstyle, and a unit that's decided to fight has given up on hunting
            {
                if (hunt != HuntMode.None) EndHunt(null);
                return false;
            }
            float now = Time.time;
            // Thinking is spread over 0.4 to 0.6s with a random jitter so many hunters don't all
            // rethink on the same frame.
            if (now >= huntNextThink) { huntNextThink = now + UnityEngine.Random.Range(0.4f, 0.6f); HuntThink(now); }

            // A lastSeenAt of zero or less means the target was never seen, so the unit faces the
            // target's live position instead.
            Vector3 seen = lastSeenAt > 0f ? lastSeenPos : data.targetMainRig.position;
            face = Flat(seen - Position);
            switch (hunt)
            {
                // The first search spot is approached faster than the later ones.
                case HuntMode.Search: goal = huntPoint; pace = huntStep == 0 ? 0.85f : 0.6f; return true;
                case HuntMode.Other: goal = huntOther != null ? huntOther.Position : huntPoint; pace = 1f; return true;
                case HuntMode.Hold:
                {
                    hold = true;
                    // A ranged unit may crouch only when more than 2s of holding are left, and
                    // then only rarely, with a 2% chance per call.
                    if (brain.IsRanged && posture == Posture.Stand && Cfg.Stances.Value
                        && now - huntUntil < -2f && UnityEngine.Random.value < 0.02f)
                        SetPosture(Posture.Crouch, Mathf.Max(1f, huntUntil - now));
                    return true;
                }
                default: return false;
            }
        }

        internal string DebugHunt()
        {
            switch (hunt)
            {
                case HuntMode.Search: return "Searching for enemy (spot " + (huntStep + 1) + "/4, " + Flat(huntPoint - Position).magnitude.ToString("0") + "m)";
                case HuntMode.Hold: return "Holding, waiting for enemy (" + Mathf.Max(0f, huntUntil - Time.time).ToString("0") + "s)";
                case HuntMode.Other: return "Going after another enemy: " + Short(huntOther);
                default: return null;
            }
        }

        private void ResetAim()
        {
            aimRequestUntil = 0f; aimHoldUntil = 0f; aimBlockedSince = -1f; aimBypassUntil = 0f;
            // An aimFrame of -1 cannot equal a real frame count, so the next AimOverride call
            // always recomputes.
            aimFrame = -1; aimState = null; artyLaying = false; laneHoldSince = -1f; dodgeUntil = 0f;
            // Clearing roleKnown makes the role be worked out again on next use.
            guardGunUntil = 0f; guardGunThreat = null; roleKnown = false; roleFinal = false;
        }

        // The role decides whether a unit gets ranged or artillery behavior. It is cached on the unit;
        // it only counts as final once the battle is on and the unit holds a weapon.
        private void DetectRole()
        {
            roleCheckedAt = Time.time;
            roleKnown = true; roleFinal = false;
            role = UnitRole.Melee; roleWhy = "melee weapon";
            if (unit == null || data == null) return;
            WeaponHandler wh = data.weaponHandler;
            bool armed = wh != null && (wh.rightWeapon != null || wh.leftWeapon != null);
            // Only a role found in battle with a weapon in hand is final; before that it may be
            // checked again.
            roleFinal = OverhaulManager.InBattle && armed; // an unarmed spawn is still kitting up

            if (!brain.IsRanged) return; // melee stays melee no matter the name ("cannonball mace" means nothing here)
            role = UnitRole.Ranged; roleWhy = "ranged weapon";

            string text = " ";
            // Blueprint names are read inside try blocks so a failing name lookup leaves the text
            // as it was instead of stopping the role check.
            try { if (unit.unitBlueprint != null) { text += unit.unitBlueprint.name + " "; try { text += unit.unitBlueprint.Name + " "; } catch { } } } catch { }
            text += transform.root.name + " ";
            if (wh != null) { text += WeaponNames(wh.rightWeapon); text += WeaponNames(wh.leftWeapon); }
            // The text starts and ends with spaces and is lowercased, so configured words can be
            // matched case-insensitively and may include leading or trailing spaces to match whole
            // words.
            text = text.ToLowerInvariant();

            // The opt-outs first, so a unit named after a gun but called something else fights as itself.
            if (Contains(text, NotArtilleryWords) || Contains(text, Split(Cfg.NotArtilleryNames)))
            { roleWhy = "ranged (excluded from artillery by name)"; return; }

            // Configured artillery names are checked before the built-in word list, so the
            // reported match prefers a user's name.
            string by = Match(text, Split(Cfg.ArtilleryNames)) ?? Match(text, ArtilleryWords);
            if (by != null) { role = UnitRole.Artillery; roleWhy = "artillery (\"" + by + "\")"; return; }

            // No name given, so decide from the shot itself: a slow, long-range, heavy projectile.
            if (wh != null && (HeavyGun(wh.rightWeapon) || HeavyGun(wh.leftWeapon)))
            { role = UnitRole.Artillery; roleWhy = "artillery (heavy slow long-range shot)"; }
        }

        private static string WeaponNames(Weapon w)
        {
            if (w == null) return "";
            string s = w.gameObject.name + " ";
            RangeWeapon rw = w as RangeWeapon;
            if (rw != null) { try { if (rw.ObjectToSpawn != null) s += rw.ObjectToSpawn.name + " "; } catch { } }
            return s;
        }

        // A ranged weapon with a long cooldown and long reach whose projectile is massive, hits hard or
        // explodes widely; the verdict is cached per projectile name.
        private bool HeavyGun(Weapon w)
        {
            RangeWeapon rw = w as RangeWeapon; if (rw == null || unit == null) return false;
            // Only a slow weapon, with at least a 3.5s cooldown and a reach of 25m scaled (never
            // below half scale), is examined further.
            if (rw.internalCooldown < 3.5f || unit.m_AttackDistance < 25f * Mathf.Max(0.5f, Scale)) return false;
            GameObject ball; try { ball = rw.ObjectToSpawn; } catch { return false; } if (ball == null) return false;
            // The verdict is keyed by projectile name, so every weapon firing a same-named
            // projectile shares one answer.
            string key = ball.name; bool cached; if (heavyShots.TryGetValue(key, out cached)) return cached;
            cached = false;
            try
            {
                Rigidbody rb = ball.GetComponentInChildren<Rigidbody>(true);
                if (rb != null && rb.mass >= Cfg.HeavyThrownMass.Value) cached = true;
                ProjectileHit ph = ball.GetComponentInChildren<ProjectileHit>(true);
                if (ph != null && ph.force >= Cfg.HeavyProjectileForce.Value) cached = true;
                Explosion ex = ball.GetComponentInChildren<Explosion>(true);
                if (ex != null && ex.radius >= 3f && ex.damage >= 150f) cached = true;
            }
            catch { }
            // A lookup that throws still stores false, so a broken projectile is not inspected
            // again.
            heavyShots[key] = cached;
            return cached;
        }

        private static string[] Split(ConfigEntry<string> e)
        {
            if (e == null || string.IsNullOrEmpty(e.Value)) return null;
            // Both commas and semicolons separate names; empty entries are dropped, but an entry
            // of only spaces becomes an empty string after trimming and Match skips it.
            string[] parts = e.Value.ToLowerInvariant().Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++) parts[i] = parts[i].Trim();
            return parts;
        }

        private static bool Contains(string text, string[] words) { return Match(text, words) != null; }
        private static string Match(string text, string[] words)
        {
            if (words == null) return null;
            // The first listed word found in the text wins, so list order decides which word is
            // reported.
            for (int i = 0; i < words.Length; i++) if (words[i].Length > 0 && text.Contains(words[i])) return words[i];
            return null;
        }

        private static bool NeedsFacing(RangeWeapon rw)
        {
            if (rw == null) return false;
            int key = rw.GetInstanceID(); bool cached;
            if (facingWeapons.TryGetValue(key, out cached)) return cached;
            // The verdict is cached per weapon instance and defaults to needing facing unless the
            // checks below rule it out.
            cached = true;
            try
            {
                // Weapons that spawn units, spawn nothing, shoot away from their target or have no
                // shoot position gain nothing from turning the body first.
                if (rw.unitToSpawn != null || rw.ObjectToSpawn == null || rw.spawnPosition == RangeWeapon.SpawnPosition.AwayFromTarget || AimRefs.ShootPosition(rw) == null) cached = false;
            }
            catch { cached = false; }
            facingWeapons[key] = cached; return cached;
        }

        // Returns the gun worth facing, unless the other hand holds a melee weapon and the target is
        // already within its swing, or the other hand holds a gun that needs no facing.
        private RangeWeapon FacingWeapon()
        {
            WeaponHandler wh = data.weaponHandler; if (wh == null) return null;
            Weapon right = wh.rightWeapon, left = wh.leftWeapon;
            RangeWeapon rightRw = right as RangeWeapon, leftRw = left as RangeWeapon;
            bool rightNeeds = NeedsFacing(rightRw), leftNeeds = NeedsFacing(leftRw);
            if (!rightNeeds && !leftNeeds) return null;

            // Whichever hand does not hold the gun needing facing is treated as the other weapon
            // here, even if it is also ranged.
            Weapon melee = rightNeeds ? left : right;
            if (melee != null)
            {
                bool otherNeeds = rightNeeds ? leftNeeds : rightNeeds;
                if (!otherNeeds)
                {
                    if (melee is RangeWeapon) return null;
                    float thick = data.targetData != null && data.targetData.unit != null ? data.targetData.unit.thickness : 0f;
                    // The 0.3m margin plus the target's thickness lets a melee hit count before
                    // the bodies touch.
                    if (data.distanceToTarget < melee.maxRange + thick + 0.3f) return null; // in swing range anyway
                }
            }
            return rightNeeds ? rightRw : leftRw;
        }

        private bool WeaponNearlyReady(float lead)
        {
            WeaponHandler wh = data.weaponHandler; if (wh == null) return false;
            return Ready(wh.rightWeapon as RangeWeapon, lead) || Ready(wh.leftWeapon as RangeWeapon, lead);
        }

        private static bool Ready(RangeWeapon w, float lead)
        {
            if (w == null || !NeedsFacing(w)) return false;
            // The lead is scaled by attack speed with a floor of 0.1, so a fast weapon is counted
            // ready earlier; for example with lead 0.65, speed 2 and cooldown 4, a counter of 2.7
            // is enough.
            return w.internalCounter >= w.internalCooldown - lead * Mathf.Max(0.1f, w.attackSpeedM);
        }

        private bool AimStateOk()
        {
            if (Mortal || mood != Mood.None || staggerTimer > 0f || wPhase != WallPhase.None || DraggedBy != null || LegsGone || downed) return false;
            if (Act != HeroAct.None && Act != HeroAct.Retreat && Act != HeroAct.Cover && Act != HeroAct.LastStand) return false;
            if (nmL == NmLower.Airborne || nmL == NmLower.LedgeHang || nmL == NmLower.Topple || nmL == NmLower.Roll
                || nmL == NmLower.Windmill || nmL == NmLower.Woozy || nmL == NmLower.Shoved) return false;
            if (nmU == NmUpper.DuckCover || nmU == NmUpper.Burning || nmU == NmUpper.Spasm) return false;
            if (posture == Posture.Prone && !proneFire) return false;
            if (coverHidden || climbUntil > Time.time || data.ragdollControl < 0.5f || !data.isGrounded) return false;
            return true;
        }

        internal bool AimOverride(out Vector3 dir, out float rate)
        {
            int frame = Time.frameCount;
            // Several callers in one frame share a single computation.
            if (frame == aimFrame) { dir = aimCacheDir; rate = aimCacheRate; return aimCached; }
            aimFrame = frame;
            aimCached = AimCompute(out aimCacheDir, out aimCacheRate);
            dir = aimCacheDir; rate = aimCacheRate; return aimCached;
        }

        // ---- aim ----

        private bool AimCompute(out Vector3 dir, out float rate)
        {
            dir = Vector3.zero; rate = 0f;
            if (!AimOn || !initialized || data == null || data.Dead || torso == null || unit == null || data.characterForwardObject == null) return false;
            UnitRole aimRole = Role; if (aimRole == UnitRole.None) return false;
            if (brain.IsPossessed || unit.IsRider || IsBeast || IsSpecialUnit) return false;
            if (!HasTarget || unit.turnSpeed <= 0.01f) return false;
            // Without a crew the gun turns at the ranged rate and pitches its aim like a rifle.
            if (aimRole == UnitRole.Artillery && !IsArtillery) aimRole = UnitRole.Ranged; // it's a gun, but there's no crew behind it
            if (!AimStateOk()) return false;

            Vector3 to = Flat(data.targetMainRig.position - Position);
            float len = to.magnitude; if (len < 0.05f) return false; to /= len;

            // past what it would actually shoot at, the unit is about to charge, so let it turn the way it normally does
            float aimDist = Mathf.Max(3f * Scale, unit.m_AttackDistance);
            // The 8% plus 0.5m margin keeps aiming from switching on and off at the edge of range.
            if (data.distanceToTarget > aimDist * 1.08f + 0.5f) return false;

            float now = Time.time;
            bool call = now < aimRequestUntil || now < aimHoldUntil;
            // Artillery aims whenever it sees the target; a ranged unit starts turning only about
            // 0.65s before its weapon is ready.
            if (!call && data.CanSeeTarget) call = aimRole == UnitRole.Artillery || WeaponNearlyReady(0.65f);
            if (!call) return false;

            dir = to;
            if (aimRole != UnitRole.Artillery) dir = PitchedAim(dir);

            // a ranged unit pivots quickly on the spot; a gun turns slowly on purpose
            rate = aimRole == UnitRole.Artillery ? Mathf.Max(20f, Cfg.ArtilleryTurnRate.Value) : 360f;
            return true;
        }

        // Walking pace while the body is committed to aiming: the configured pace for a ranged body,
        // a trickle for a gun.
        internal float AimMoveScale()
        {
            // AimOverride is cached per frame, so asking again here costs nothing.
            if (!AimOverride(out _, out _)) return 1f;
            if (!IsArtillery) return Mathf.Clamp01(Cfg.AimMoveSpeed.Value);
            return 0.3f;
        }

        internal bool AimGate()
        {
            try { return AimGateCore(); }
            catch (Exception e) { if (aimErrors++ < 5) Plugin.Log.LogWarning("Aiming: " + e); return false; }
        }

        private bool AimGateCore()
        {
            if (!AimOn || !initialized || data == null || data.Dead || unit == null || data.characterForwardObject == null) return false;
            if (Role == UnitRole.None || brain.IsPossessed || unit.IsRider || IsSpecialUnit) return false;
            if (data.input != null && (data.input.hasControl || data.input.IsRemotelyControlled)) return false;
            bool arty = IsArtillery; // a gun with no crew aims and fires like any other ranged body
            if (Mortal || unit.turnSpeed <= 0.01f) return false;

            Rigidbody targetMain = data.targetMainRig;
            if (targetMain == null) return false;

            RangeWeapon w = FacingWeapon();      // the gun it will actually fire: right hand, or a ranged left hand that's up
            if (w == null) return false;
            // At least one hand must be fully reloaded before the gate has anything to hold back.
            if (!Ready(data.weaponHandler.rightWeapon as RangeWeapon, 0f) && !Ready(data.weaponHandler.leftWeapon as RangeWeapon, 0f)) return false;

            // the attack cadence isn't far enough along yet
            WeaponHandler wh = unit.WeaponHandler;
            // The gun must be at least halfway through its attack cadence; for example with a
            // fastest weapon time of 2s and a speed multiplier of 1, the counter has to reach 1s
            // before aiming gates the shot.
            if (wh != null && unit.attackCounter * wh.attackSpeedMultiplier < unit.lowestAttackTimeOfWeapons / 2f) return false;

            float now = Time.time;
            // A gap of more than half a second since the last call means aiming lapsed, so the
            // blocked and lane timers restart instead of counting the idle time toward patience or
            // lane wait.
            if (now - aimLastGate > 0.5f) { aimBlockedSince = -1f; laneHoldSince = -1f; }
            aimLastGate = now;

            // During a bypass window the shot is let through untouched, and its hold time is still
            // noted so the body keeps facing while it fires.
            if (now < aimBypassUntil) { NoteShot(w, now, arty); return false; }

            Vector3 to = Flat(targetMain.position - Position);
            if (to.sqrMagnitude < 0.0001f) return false; to.Normalize();

            // 1) how far the body is turned away from the target
            Vector3 face = Flat(data.characterForwardObject.forward);
            float bodyDeg = face.sqrMagnitude > 0.0001f ? Vector3.Angle(face, to) : 180f;

            // 2) does the gun point at it, including the game's own forgiving aim curve
            float gunDeg = bodyDeg; bool upward = false, close = false;
            Transform sp = AimRefs.ShootPosition(w);
            if (sp != null)
            {
                Vector3 sf = sp.forward; upward = sf.y > 0.35f;
                Vector3 sfFlat = Flat(sf);
                // A barrel pointing nearly straight up or down gives an unreliable flat direction,
                // so its angle is used only when the flat part is over 0.3 long (0.09 squared).
                if (sfFlat.sqrMagnitude > 0.09f) gunDeg = Mathf.Min(gunDeg, Vector3.Angle(sfFlat, to));

                Vector3 actual = targetMain.position - sp.position;
                if (actual.sqrMagnitude > 0.0001f && w.shootHelpAngleCurve != null && bodyDeg < 75f)
                {
                    // The game's aim-help curve is read at the angle between barrel and target; a
                    // value under 0.15 counts as close enough to fire, but only when the body is
                    // within 75 degrees.
                    try { close = w.shootHelpAngleCurve.Evaluate(Vector3.Angle(actual.normalized, sf)) < 0.15f; } catch { }
                }
            }

            float tolDeg = arty ? Cfg.ArtilleryAimTolerance.Value : Cfg.AimTolerance.Value;
            if (gunDeg <= Mathf.Max(2f, tolDeg) || close)
            {
                aimBlockedSince = -1f;
                // aimed, and a gun won't fire into the back of its own side: a friend square in its line is stepped out of the way first
                if (arty && !upward && Cfg.ArtilleryLaneCheck.Value && LaneHold(targetMain.position, now))
                { aimRequestUntil = now + 0.6f; aimState = "holding fire: friend in the line"; return true; }
                laneHoldSince = -1f;
                NoteShot(w, now, arty);
                return false;
            }

            aimRequestUntil = now + 0.6f;
            if (aimBlockedSince < 0f) aimBlockedSince = now;
            bool stateOk = AimStateOk();
            // Artillery waits at least 3.5s before giving up on lining up, because it turns
            // slowly; ranged units wait at least 0.3s.
            float patience = arty ? Mathf.Max(Cfg.AimPatience.Value, 3.5f) : Mathf.Max(0.3f, Cfg.AimPatience.Value);
            float waited = now - aimBlockedSince;
            // The hard 10s cap lets a unit that can never reach a good aiming state fire anyway;
            // otherwise it would hold fire for as long as that state lasted.
            if ((stateOk && waited > patience) || waited > 10f)
            {
                // The 0.75s bypass keeps the next calls from blocking again while the forced shot
                // goes off.
                aimBlockedSince = -1f; aimBypassUntil = now + 0.75f;
                if (Dbg) Thought("Couldn't line up on the target in " + waited.ToString("0.0") + "s (" + gunDeg.ToString("0") + " deg off), firing anyway");
                NoteShot(w, now, arty);
                return false;
            }
            aimState = stateOk ? "turning to aim (" + gunDeg.ToString("0") + " deg off)" : "holding fire: can't aim right now";
            return true;
        }

        private void NoteShot(RangeWeapon w, float now, bool arty)
        {
            // let go for the length of the shot itself: the pre-spawn delay plus every burst
            float hold = 0.35f;
            try
            {
                float m = Mathf.Max(0.1f, w.attackSpeedM);
                hold += w.spawnDelay / m;
                // Each burst adds its per-spawn delay, and the whole hold is clamped to 0.35 to
                // 3s.
                if (w.numberOfObjects > 1) hold += w.delayPerSpawn * w.numberOfObjects;
            }
            catch { }
            aimHoldUntil = now + Mathf.Clamp(hold, 0.35f, 3f);
            aimState = "firing";
            // a gun crew calls out its shots, but not on every one
            if (arty && now >= nextFireCall)
            { nextFireCall = now + UnityEngine.Random.Range(5f, 9f); HeroDirector.Chatter(this, SayArtyFire, 0.45f * TalkMul); }
        }

        // While a friend stands in the line of fire, the gun holds, shouts now and then and asks the
        // friend to step aside; after the configured wait it fires anyway.
        private bool LaneHold(Vector3 targetPos, float now)
        {
            OverhaulUnit blocker = LaneBlocker(this, targetPos);
            if (blocker == null) return false;
            if (laneHoldSince < 0f) laneHoldSince = now;
            // A negative wait setting counts as zero, so the gun fires at once.
            if (now - laneHoldSince > Mathf.Max(0f, Cfg.ArtilleryLaneHold.Value))
            { laneHoldSince = -1f; if (Dbg) Thought("A friend stayed in my line of fire, firing anyway"); return false; }
            if (now >= nextLaneCall)
            {
                nextLaneCall = now + UnityEngine.Random.Range(3f, 5f);
                HeroDirector.Chatter(this, SayArtyLane, 0.8f);
                if (Dbg) Thought("Holding fire: " + Short(blocker) + " is in my line of fire");
            }
            // The dodge request is repeated on every held call, and each one lengthens the
            // friend's step.
            blocker.RequestDodge(this, targetPos);
            return true;
        }

        // The friend of `gun` closest to it standing on the segment from the gun to the target.
        private static OverhaulUnit LaneBlocker(OverhaulUnit gun, Vector3 targetPos)
        {
            if (gun == null || gun.unit == null) return null;
            Vector3 gp = gun.Position; Vector3 dir = Flat(targetPos - gp);
            float len = dir.magnitude;
            // For example with a target 20m away at Scale 1, reach is min(17.5, 30) = 17.5m; a
            // lane shorter than 2m scaled is not checked.
            float reach = Mathf.Min(len - 2.5f * gun.Scale, 30f * gun.Scale); // a shell loose near the target usually isn't theirs
            if (reach < 2f * gun.Scale) return null;
            dir /= len;

            // The query covers a circle around the lane's midpoint, widened by 2m scaled to catch
            // bodies at its edges.
            aimNear.Clear(); OverhaulManager.Query(gp + dir * reach * 0.5f, reach * 0.5f + 2f * gun.Scale, aimNear);
            OverhaulUnit best = null; float bestAlong = float.MaxValue;
            for (int i = 0; i < aimNear.Count; i++)
            {
                OverhaulUnit other = aimNear[i];
                if (other == null || other == gun || !other.IsAlive || other.unit == null || other.unit.Team != gun.unit.Team) continue;
                Vector3 off = Flat(other.Position - gp);
                float along = Vector3.Dot(off, dir);
                if (along < 1.2f * gun.Scale || along > reach) continue; // behind the gunner can't be in its line
                // The side distance is measured from the lane's centre line, and the larger of the
                // two scales sets the clearance.
                if ((off - dir * along).magnitude >= 0.9f * Mathf.Max(gun.Scale, other.Scale)) continue; // clear of the shell's path
                if (along < bestAlong) { bestAlong = along; best = other; }
            }
            return best;
        }

        // A friend in a gun's line steps sideways off it for a moment; a repeated request extends the step.
        internal void RequestDodge(OverhaulUnit gun, Vector3 targetPos)
        {
            // A dodge already running with more than 0.3s left is not redirected, so the step
            // keeps one side.
            if (gun == null || !IsAlive || brain.IsPossessed || IsArtillery || Time.time < dodgeUntil - 0.3f) return;
            Vector3 to = Flat(targetPos - gun.Position);
            if (to.sqrMagnitude < 0.01f) return; to.Normalize();
            Vector3 sideways = Vector3.Cross(Vector3.up, to); // either side of the line
            float mine = Vector3.Dot(Flat(Position - gun.Position), sideways);
            // Within 0.15m of the line, the side is chosen at random.
            if (Mathf.Abs(mine) < 0.15f) mine = UnityEngine.Random.value < 0.5f ? -1f : 1f; // dead ahead: pick one
            dodgeDir = sideways * Mathf.Sign(mine);
            if (Time.time >= dodgeUntil) HeroDirector.Chatter(this, SayDodgeLane, 0.25f);
            dodgeUntil = Time.time + 1.1f; // a re-ask from the same gun just extends this
        }

        // ---- the gun's crew and the team around it, once per physics tick ----

        private void AimFixed(float dt)
        {
            if (!AimOn || data == null || data.Dead || Mortal || torso == null) { artyLaying = false; return; }
            float now = Time.time;
            if (IsArtillery) { ArtilleryStep(now); return; }
            artyLaying = false;
            TeamStep(now);
        }

        private void ArtilleryStep(float now)
        {
            // artyLaying is cleared first, so any early return below leaves the gun not laying.
            bool was = artyLaying; artyLaying = false;
            if (!BodyFree || brain.IsPossessed || unit == null || !HasTarget || ArtilleryRetreating) { laneHoldSince = -1f; return; }
            float aimDist = Mathf.Max(3f * Scale, unit.m_AttackDistance);
            // A gun that can't see the target keeps laying only while an aim request is still
            // running.
            if (data.distanceToTarget > aimDist * 1.05f + 0.5f || (!data.CanSeeTarget && now >= aimRequestUntil)) return;
            artyLaying = true;
            if (!was)
            {
                // A gun enters the shared list when it starts laying; ScanGunLanes drops it once
                // it dies.
                artyLayStart = now; if (!artyGuns.Contains(this)) artyGuns.Add(this);
                // the crew calls out when it has a long way to traverse
                if (Vector3.Angle(FacingNow(), TargetFace) > 35f) HeroDirector.Chatter(this, SayArtyLaying, 0.2f);
            }
            if (posture != Posture.Stand) EndPosture(true);
            // hands off the walking, so the body holds and only traverses
            SetDrive(Vector3.zero, 0f, TargetFace, Mathf.Max(20f, Cfg.ArtilleryTurnRate.Value), 0.2f, true, false);

            if (Cfg.ProtectTheGun.Value && now >= nextArtyScan)
            {
                nextArtyScan = now + UnityEngine.Random.Range(0.5f, 0.8f);
                CallGuards(now);
            }
        }

        // When a melee enemy rushes the gun, up to two nearby melee friends with no fight of their own
        // are sent at it; the crew calls for help when any are on their way.
        private void CallGuards(float now)
        {
            float dist; OverhaulUnit threat = TeamCache.NearestEnemy(this, out dist);
            // Only a melee enemy within 7m scaled triggers a call; a ranged threat is left to the
            // crew.
            if (threat == null || dist > 7f * Scale || threat.brain.IsRanged || unit == null) return;

            aimNear.Clear(); OverhaulManager.Query(Position, 13f * Scale, aimNear);
            int spare = 0;
            for (int i = 0; i < aimNear.Count; i++)
            {
                if (spare >= 2) break;
                OverhaulUnit o = aimNear[i];
                if (o == null || o == this || !o.IsAlive || o.unit == null || o.unit.Team != unit.Team) continue;
                if (o.brain.IsRanged || o.brain.IsPossessed || o.unit.IsRider || !o.BodyFree || o.IsBeast) continue;
                // Guards already sent at this same threat count toward the two, so repeated scans
                // never send more than two.
                if (o.guardGunUntil > now && o.guardGunThreat == threat) { spare++; continue; }
                float od; OverhaulUnit otherThreat = TeamCache.NearestEnemy(o, out od);
                float browRest = Mathf.Max(1f, o.unit.m_AttackDistance);
                // A friend already close to a different enemy of its own is left to that fight.
                if (otherThreat != null && od < browRest * 1.4f + 0.5f && otherThreat != threat) continue;
                o.guardGunThreat = threat; o.guardGunUntil = now + 3f; spare++;
                if (Dbg) o.Thought("Gun crew " + Short(this) + " is being rushed by " + Short(threat) + ": going to protect the gun");
            }
            if (spare > 0 && now >= nextGuardCall)
            { nextGuardCall = now + UnityEngine.Random.Range(6f, 9f); HeroDirector.Chatter(this, SayArtyGuard, 0.85f); }
        }

        // A friendly either runs at a threat to a gun it was sent to guard, or takes a couple of steps
        // off a gun's firing line.
        private void TeamStep(float now)
        {
            if (brain.IsPossessed || unit == null || unit.IsRider || IsBeast) return;

            if (Cfg.ArtilleryLaneCheck.Value && now >= nextDodgeScan && artyGuns.Count > 0)
            { nextDodgeScan = now + UnityEngine.Random.Range(0.35f, 0.55f); ScanGunLanes(); }

            OverhaulUnit enemy; float d;
            if (guardGunUntil > now && BodyFree)
            {
                OverhaulUnit threat = guardGunThreat;
                if (threat == null || !threat.IsAlive) { guardGunUntil = 0f; guardGunThreat = null; return; }
                Vector3 to = Flat(threat.Position - Position); float dist = to.magnitude;
                float shove = Mathf.Max(1f, unit.m_AttackDistance);
                // Once within reach of the threat the guard stops being steered and its own
                // fighting takes over.
                if (dist < shove * 1.1f) { guardGunUntil = 0f; return; }
                Vector3 go = NavDir(threat.Position, dist > 0.01f ? to / dist : FacingNow());
                SetDrive(go, 1f, go, 360f, 0.15f, true, dist > 5f * Scale);
                return;
            }

            if (dodgeUntil > now && BodyFree && posture == Posture.Stand)
            {
                bool take = brain.IsRanged || !EngagedClose(out enemy, out d); // a melee body stepping off its own fight is worse than the line it made
                if (take)
                {
                    Vector3 aimDir; float rate;
                    Vector3 face = AimOverride(out aimDir, out rate) ? aimDir : FacingNow();
                    SetDrive(dodgeDir, 0.9f, face, 300f, 0.15f, true, false);
                }
            }
        }

        private void ScanGunLanes()
        {
            // The list is walked backwards so dead guns can be removed during the loop.
            for (int i = artyGuns.Count - 1; i >= 0; i--)
            {
                OverhaulUnit gun = artyGuns[i];
                if (gun == null || !gun.IsAlive) { artyGuns.RemoveAt(i); continue; }
                if (!gun.artyLaying || gun.unit == null || unit == null || gun.unit.Team != unit.Team) continue;
                if (gun.data == null || gun.data.targetMainRig == null) continue;
                Vector3 gp = gun.Position; Vector3 tp = gun.data.targetMainRig.position;
                Vector3 dir = Flat(tp - gp);
                float target = dir.magnitude; if (target < 3f) continue; // at the muzzle, there's nothing to step out of
                dir /= target;
                Vector3 off = Flat(Position - gp);
                float along = Vector3.Dot(off, dir);
                float reach = Mathf.Min(target - 2.5f * gun.Scale, 30f * gun.Scale);
                if (along < 1.0f * gun.Scale || along > reach) continue; // behind the gunner or past it: not in the line
                // The friend uses a wider clearance of 1.3 than the gun's own check of 0.9, so it
                // steps aside before the gun ever has to hold.
                if ((off - dir * along).magnitude >= 1.3f * Mathf.Max(Scale, gun.Scale)) continue;
                RequestDodge(gun, tp);
                // One dodge per scan is enough, so the first gun whose lane this unit blocks
                // decides the step.
                return;
            }
        }

        internal static void ClearGuns() { artyGuns.Clear(); facingWeapons.Clear(); }

        private bool ArtilleryMoodOk(Mood m, ref float seconds)
        {
            // Shock is the only mood accepted, and only at a level of 0.7 or more, and then it
            // lasts 45% as long.
            if (m == Mood.Shock) { if (moodLevel < 0.7f) return false; seconds *= 0.45f; return true; }
            return false;
        }
    }
}
