using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    /// <summary>
    /// The physical overhaul attached to each unit: muscle strength, posture
    /// recovery, knockdown/stagger/windmill reactions, friendly help, leaning and
    /// lunging.
    /// </summary>
    public partial class OverhaulUnit : MonoBehaviour
    {
        internal float CheerMul
        {
            get
            {
                switch (Character)
                {
                    case Persona.Hothead:  return 2.2f;
                    case Persona.Joker:    return 2f;
                    case Persona.Leader:   return 1.2f;
                    case Persona.Stoic:    return .15f;
                    case Persona.Rookie:   return .6f;
                    case Persona.Caretaker:return .6f;
                    default: return 1f;
                }
            }
        }

        internal float HelpRangeMul
        {
            get
            {
                switch (Character)
                {
                    case Persona.Caretaker:return 2f;
                    case Persona.Leader:   return 1.3f;
                    case Persona.Hothead:  return .5f;
                    case Persona.Stoic:    return .8f;
                    default: return 1f;
                }
            }
        }

        internal float MishapMul
        {
            get
            {
                switch (Character)
                {
                    case Persona.Rookie: return 1.8f;
                    case Persona.Joker:  return 1.3f;
                    case Persona.Veteran:return .4f;
                    case Persona.Stoic:  return .6f;
                    default: return 1f;
                }
            }
        }

        internal float TalkMul
        {
            get
            {
                switch (Character)
                {
                    case Persona.Stoic:  return .3f;
                    case Persona.Joker:  return 1.4f;
                    case Persona.Hothead:return 1.3f;
                    case Persona.Leader: return 1.3f;
                    case Persona.Rookie: return 1.1f;
                    default: return 1f;
                }
            }
        }

        // True while the mind/emotion/expression systems should run at all.
        // They need the physics layer and run only in battle.
        static bool PsycheOn => Cfg.EmotionsEnabled.Value && Cfg.PhysicsEnabled.Value && OverhaulManager.InBattle;

        internal bool InMood => mood != Mood.None;

        internal bool NeedsHelp
        {
            get
            {
                if (!IsAlive) return false;
                return (mood == Mood.Trip || mood == Mood.Cower || mood == Mood.Shock) && HelpedBy == null;
            }
        }

        float Nerve
        {
            get
            {
                // A negative value means not rolled yet; the roll happens once and then sticks for
                // the unit's life.
                if (nerve < 0f)
                {
                    // Squared bias: few nervous units, more calm ones.
                    float u = Random.value;
                    // u*u skews the draw toward low values, so with the 0.1 floor an unbiased roll
                    // lands in 0.1..1.1 before clamping; NerveBias shifts every roll and the clamp
                    // keeps the result in 0..1.
                    nerve = Mathf.Clamp01(u * u * 0.6f + Random.value * 0.4f + 0.1f + NerveBias);
                }
                return nerve;
            }
        }

        // True when this unit currently has an A* route to follow.
        internal bool HasPath => navPath != null && navIndex < navPath.Count;

        /// <summary>
        /// Big units and riders do not follow the grid route.
        /// </summary>
        bool NavUsable
            => Cfg.SmartNav.Value && Cfg.PhysicsEnabled.Value && OverhaulManager.InBattle
               && Scale <= 1.8f && torso != null && (unit == null || !unit.IsRider);

        static float DramaK
        {
            get
            {
                if (!Cfg.DramaEnabled.Value || !Cfg.PhysicsEnabled.Value) return 0f;
                // Capped at 3 so a high setting cannot scale drama effects without limit.
                return Mathf.Clamp(Cfg.DramaIntensity.Value, 0f, 3f);
            }
        }

        static bool TacticsOn
            => Cfg.TacticsEnabled.Value && Cfg.PhysicsEnabled.Value && Cfg.AIEnabled.Value && OverhaulManager.InBattle;

        // True while the unit is crouched.
        internal bool Crouched => posture == Posture.Crouch;
        internal bool Prone => posture == Posture.Prone;

        bool HasTarget
            => data.targetData != null && !data.targetData.Dead && data.targetMainRig != null;

        Vector3 TargetFace
        {
            get
            {
                if (!HasTarget) return FacingNow();
                Vector3 d = Flat(data.targetMainRig.position - Position);
                // A target almost on top of the unit gives no usable direction, so the unit keeps
                // its present facing.
                return d.sqrMagnitude > 0.0001f ? d.normalized : FacingNow();
            }
        }

        bool BodyFree
            => !data.Dead && !Mortal && Act == HeroAct.None && mood == Mood.None
               && staggerTimer <= 0f && wPhase == WallPhase.None && DraggedBy == null
               && !LegsGone && !Maimed
               && !(unit != null && unit.IsRider)
               && pendingFallAt <= 0f;

        internal bool HoldingSpot => tacHas;

        internal bool IsGunner
        {
            get
            {
                if (gunner < 0)
                {
                    gunner = 0;
                    // Decided from the names of the held weapons.
                    WeaponHandler wh = data.weaponHandler;
                    string nm = "";
                    // Both hands' names are joined, so a gun in either hand counts; the answer is
                    // cached in gunner and is not checked again when weapons change.
                    if (wh != null && wh.rightWeapon != null) nm += wh.rightWeapon.gameObject.name.ToLowerInvariant();
                    if (wh != null && wh.leftWeapon != null) nm += wh.leftWeapon.gameObject.name.ToLowerInvariant();
                    for (int i = 0; i < GunWords.Length; i++)
                        if (nm.Contains(GunWords[i])) { gunner = 1; break; }
                }
                return gunner == 1;
            }
        }

        bool TacticianOn
            => Cfg.FirePositions.Value && TacticsOn && brain.IsRanged && !brain.IsPossessed
               && Scale <= 1.8f && !IsArtillery
               && (unit == null || !unit.IsRider);

        internal float Confidence
        {
            get
            {
                if (unit == null || data == null) return 0.5f;
                float now = Time.time;
                // Recomputed at most every half second; in between the cached value is returned,
                // so several readers in one frame get the same number.
                if (now - confAt < 0.5f) return conf;
                confAt = now;
                RefreshMorale();
                bool mine = unit.Team == Landfall.TABS.Team.Blue;
                float strength = mine ? blueStr : redStr;
                float enemy = mine ? redStr : blueStr;
                int mineAlive = mine ? blueAlive : redAlive;
                int theirAlive = mine ? redAlive : blueAlive;
                // The other side is wiped out: full confidence.
                if (theirAlive == 0) { conf = 1f; return conf; }

                // Share of total strength held by this side, 0..1; the 0.001 floor keeps an empty
                // battlefield from dividing by zero.
                float parity = strength / Mathf.Max(0.001f, strength + enemy);
                // Parity below 0.2 counts as hopeless and above 0.8 as won; between them the curve
                // eases, so 0.5 parity gives 0.5.
                float swing = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.2f, 0.8f, parity));
                // Every body left on the own side adds hope.
                float numbers = 1f - Mathf.Exp(-mineAlive / 5f);
                float avg = mine ? redAvg : blueAvg;
                // Log base 2 of own worth over the enemy average: equal worth gives 0.5, twice the
                // average 0.8, half of it 0.2, before clamping to 0..1.
                float worthStress = Mathf.Clamp01(0.5f + 0.3f * Mathf.Log(Mathf.Max(1f, Worth()) / Mathf.Max(1f, avg), 2f));
                float selfp = data.maxHealth > 0f ? Mathf.Clamp01(data.health / data.maxHealth) : 1f;
                // The weights add to 1, so raw stays in 0..1 when each input does.
                float raw = swing * 0.55f + numbers * 0.2f + worthStress * 0.15f + selfp * 0.1f;
                conf = LocalConfidence(Mathf.Clamp01(raw));
                return conf;
            }
        }

        // The last enemy is down.
        internal bool Victorious
        {
            get
            {
                if (unit == null) return false;
                RefreshMorale();
                int theirAlive = unit.Team == Landfall.TABS.Team.Blue ? redAlive : blueAlive;
                return theirAlive == 0;
            }
        }
        /// <summary>
        /// At confidence 0 stress builds 1.5 times as fast, at 1 only 0.3 times.
        /// </summary>
        internal float StressGainMul => Mathf.Lerp(1.5f, 0.3f, Confidence);
        internal float SuppressionGainMul => Mathf.Lerp(1.3f, 0.4f, Confidence);
        internal float CalmMul => Mathf.Lerp(0.8f, 2.2f, Confidence);
        /// <summary>
        /// Quadratic in lost confidence: 0 at full confidence, 0.5 at half, 2 at none.
        /// </summary>
        internal float FearChanceMul { get { float c = Confidence; return (1f - c) * (1f - c) * 2f; } }

        // How hard a ranged unit presses forward, 0..1. It is held back by low
        // confidence, low health and being suppressed. 0 when the drive is
        // switched off.
        internal float PushDrive
        {
            get
            {
                float r = Cfg.RangedPush != null ? Mathf.Max(0f, Cfg.RangedPush.Value) : 1f;
                if (r <= 0f || data == null) return 0f;
                float hp = data.maxHealth > 0f ? Mathf.Clamp01(data.health / data.maxHealth) : 1f;
                // Confidence and health only scale the drive down to a floor (0.25 and 0.55), so a
                // unit that is hurt and shaken still moves a little unless it is fully suppressed
                // and the setting is low.
                return Mathf.Clamp01((0.25f + 0.75f * Confidence) * (0.55f + 0.45f * hp)
                                     * (1f - Suppression * 0.65f) * r);
            }
        }

        // Person-to-person melee duels are on.
        static bool DuelsOn => Cfg.MeleeDuels != null && Cfg.MeleeDuels.Value && Cfg.AIEnabled.Value;

        // How skilled this unit is at a one-on-one fight, 0..1: the persona's
        // fighting ability, scaled by health and composure of the moment. A
        // veteran in control reads as an experienced duellist.
        float DuelSkill
        {
            get
            {
                float c;
                switch (Character)
                {
                    case Persona.Veteran:   c = 0.85f; break;
                    case Persona.Leader:    c = 0.75f; break;
                    case Persona.Stoic:     c = 0.7f; break;
                    case Persona.Steady:    c = 0.65f; break;
                    case Persona.Caretaker: c = 0.55f; break;
                    case Persona.Joker:     c = 0.5f; break;
                    case Persona.Hothead:   c = 0.45f; break;
                    default:                c = 0.35f; break;  // rookie and any other persona
                }
                float hp = data != null && data.maxHealth > 0f ? Mathf.Clamp01(data.health / data.maxHealth) : 1f;
                // Health at zero still keeps 60% of the skill, and full stress takes away 40%; the
                // configured factor may push the product past 1, which the clamp catches.
                return Mathf.Clamp01(c * (0.6f + 0.4f * hp) * (1f - Stress * 0.4f)
                                     * (Cfg.DuelSkill != null ? Mathf.Max(0f, Cfg.DuelSkill.Value) : 1f));
            }
        }

        // This unit's main weapon (right hand, else left) and how far it swings.
        Weapon MainWeapon
        {
            get
            {
                WeaponHandler wh = data != null ? data.weaponHandler : null;
                if (wh == null) return null;
                return wh.rightWeapon != null ? wh.rightWeapon : wh.leftWeapon;
            }
        }

        // Attack reach: the unit's swing distance, floored by its weapon's reach.
        float Reach
        {
            get
            {
                Weapon w = MainWeapon;
                float r = unit != null ? unit.m_AttackDistance : 2f;
                if (w != null) r = Mathf.Max(r, w.maxRange);
                // Never below one body length times Scale, even for an unarmed unit with no swing
                // distance.
                return Mathf.Max(1f * Scale, r);
            }
        }

        internal bool InWater => inWater;

        // Animals behave differently: by default they do not take bone
        // fractures. Detected once the unit is set up, then cached.
        public bool IsBeast
        {
            get
            {
                if (beast < 0) { if (!Init()) return false; beast = DetectBeast() ? 1 : 0; }
                return beast == 1;
            }
        }

        // True while the unit may not attack: locked as a corpse, bled out, or
        // mortally hit outside a last stand.
        internal bool AttackBlocked
        {
            get
            {
                if (CorpseLocked) return true;                       // not yet returned to life
                // Health at zero without the mortal state means blood loss, not a killing blow, so
                // the unit is still alive but unable to fight.
                if (data != null && !data.Dead && data.health <= 0f && !Mortal) return true; // bled out
                // A mortally hit unit may attack only while its last stand runs and it has not
                // gone down.
                return Mortal && (downed || !LastStanding);
            }
        }

        // True when nothing overrides the body, so the combat AI may steer it.
        internal bool AIFree => BodyFree;
        internal float BleedRateNow => maimBleedRate + woundBleed;
        internal float HealthFrac => data == null || data.maxHealth <= 0f ? 1f : data.health / data.maxHealth;

        // Summed rigidbody mass of the whole body, cached on first use.
        internal float TotalMass
        {
            get
            {
                if (totalMass < 0f)
                {
                    if (rigs == null) CacheRigs();
                    float m = 0f;
                    for (int i = 0; i < rigs.Length; i++) if (rigs[i] != null) m += rigs[i].mass;
                    // The floor of 1 keeps a body with missing or massless parts from giving zero,
                    // which callers might divide by.
                    totalMass = Mathf.Max(1f, m);
                }
                return totalMass;
            }
        }

        internal int TeamId => unit != null ? (int)unit.Team : -1;

        static bool CombatOn
            => Cfg.AIEnabled.Value && Cfg.PhysicsEnabled.Value && OverhaulManager.InBattle;

        // True while the last-stand grace period is in effect.
        internal bool LastStanding => lastStand && Mortal && !downed && Time.time < lastStandUntil;

        bool NmHandsBusy => nmU != NmUpper.None
            || nmL == NmLower.Windmill || nmL == NmLower.Shoved || nmL == NmLower.Airborne
            || nmL == NmLower.LedgeHang || nmL == NmLower.Topple || nmL == NmLower.Woozy;

        static bool NmOn => Cfg.EuphoriaEnabled.Value && Cfg.PhysicsEnabled.Value;

        internal Emotion CurrentEmotion => emotion;
        static bool EyesOn => Cfg.ExpressiveEyes.Value && OverhaulManager.InBattle;

        internal static bool Dbg => AIDebug.Recording;

        // The body's rigidbodies as held by the holder; null without one.
        internal Rigidbody[] BodyRigs => holder != null ? holder.AllRigs : null;

        // Inspector-only label, computed once and cached: the unit type (blueprint
        // name, else the object name, "(Clone)" removed, underscores turned back
        // into spaces) plus a number from the instance id.
        internal string DebugName
        {
            get
            {
                if (dbgName == null)
                {
                    string tn = null;
                    if (unit != null && unit.unitBlueprint != null) tn = unit.unitBlueprint.name;
                    if (string.IsNullOrEmpty(tn)) tn = gameObject.name;
                    tn = tn.Replace("(Clone)", "").Replace("_", " ").Trim();
                    if (tn.Length > 22) tn = tn.Substring(0, 22);
                    // The absolute value stops a negative instance id from giving a minus sign;
                    // the three digits can repeat between units.
                    dbgName = tn + " #" + (Mathf.Abs(GetInstanceID()) % 1000).ToString("000");
                }
                return dbgName;
            }
        }
        internal int DebugTeam => unit != null ? (int)unit.Team : -1;

        // The current A* route and progress along it.
        internal List<Vector3> DebugPath => navPath;
        internal int DebugPathIndex => navIndex;

        // The unit's tactical fighting position when one is held.
        internal bool DebugHasSpot => tacHas;
        internal Vector3 DebugSpotPos => tacSpot;

        // The unit's action goals: the action point, the ally and the enemy.
        internal Vector3 DebugActPoint => actPoint;
        internal OverhaulUnit DebugActAlly => actAlly;
        internal OverhaulUnit DebugActEnemy => actEnemy;

        // The enemy the unit currently counts as its threat; null between threats.
        internal OverhaulUnit DebugThreat => cachedThreat;

        // The unit's current target, or its own position without one.
        internal bool DebugHasTarget => HasTarget;
        internal Vector3 DebugTargetPos => HasTarget ? data.targetMainRig.position : Position;

        // A unit currently holding formation.
        internal bool DebugInFormation => FormationUntil > Time.time;

        // Retreat, Cover and Heal are the actions that use actPoint.
        internal bool DebugHasActPoint => Act == HeroAct.Retreat || Act == HeroAct.Cover || Act == HeroAct.Heal;

        // Height the inspector rings show at: the ground under the unit's feet,
        // not the belly.
        internal float DebugFeetY => FeetPos().y;

        internal HuntMode Hunting => hunt;
        internal Vector3 HuntPoint => huntPoint;

        bool HuntOn
            => (Cfg.Hunting == null || Cfg.Hunting.Value) && Cfg.AIEnabled.Value && OverhaulManager.InBattle;

        // Some personas hold the formation and wait for the fight to come to them.
        bool PrefersWaiting
        {
            get
            {
                switch (Character)
                {
                    case Persona.Veteran:
                    // Rolled anew on every read, so callers should read it once per decision
                    // rather than expect the same answer twice.
                    case Persona.Stoic:   return Random.value < .6f;
                    case Persona.Steady:
                    case Persona.Leader:  return Random.value < .35f;
                    case Persona.Rookie:  return Random.value < .5f;
                    default:              return Random.value < .15f;
                }
            }
        }

        internal bool InWaterAny
        {
            get
            {
                if (wading) return true;
                if (!WaterZones.Any || torso == null) return false;
                float wy;
                // The feet are probed 5 cm up so a point lying exactly on the ground still counts
                // as under the water surface.
                return WaterZones.Under(torso.position, out wy) || WaterZones.Under(FeetPos() + Vector3.up * 0.05f, out wy);
            }
        }

        static bool AimOn => Cfg.SmartAim != null && Cfg.SmartAim.Value
                             && Cfg.AIEnabled.Value && OverhaulManager.InBattle;

        internal UnitRole Role
        {
            get
            {
                // The role is checked again every second until it is marked final, so a weapon
                // picked up later can still change it.
                if (!roleKnown || (!roleFinal && Time.time - roleCheckedAt > 1f)) DetectRole();
                return role;
            }
        }
        internal bool IsArtillery => Cfg.ArtilleryAI != null && Cfg.ArtilleryAI.Value
                                     && Role == UnitRole.Artillery;
        internal bool ArtilleryLaying => artyLaying;
        internal string RoleWhy => roleWhy;

        internal bool Approaching => apHasPoint && !apDone && apMode > ApproachMode.Lane;
        // The flanking runs cover ground fast.
        internal bool ApproachHurry => Approaching && (apMode == ApproachMode.Flank || apMode == ApproachMode.Wide);
        internal string ApproachLabel
        {
            get
            {
                if (!Approaching) return "";
                // The sign of the cross with the approach axis tells whether the route bends right
                // or left of the line of attack.
                string side = Vector3.Dot(Vector3.Cross(Vector3.up, apIn), apAxis) > 0f ? "right" : "left";
                switch (apMode)
                {
                    case ApproachMode.Lane: return "own lane (" + side + ")";
                    case ApproachMode.Flank: return "flanking " + side;
                    case ApproachMode.Wide: return apStage2 ? "coming in from the " + side : "going round wide (" + side + ")";
                    default: return "";
                }
            }
        }

        bool ApproachAllowed
        {
            get
            {
                if (Cfg.VariedApproach == null || !Cfg.VariedApproach.Value) return false;
                if (data == null || IsArtillery || Scale > 2.2f || torso == null) return false;
                if (unit != null && unit.IsRider) return false;
                return true;
            }
        }
        bool IsFractureJoint(ConfigurableJoint j)
        {
            for (int i = 0; i < fractures.Count; i++)
                if (fractures[i].joint == j) return true;
            return false;
        }

        bool IsBroken(Rigidbody r)
        {
            for (int i = 0; i < fractures.Count; i++)
                if (fractures[i].rig == r) return true;
            return false;
        }

        void TryFracture(HitKind kind, float frac, float power, bool sharp, float prox, Vector3 dir, Vector3 point, Rigidbody rig, bool fall)
        {
            if (!Cfg.BoneBreaks.Value || rig == null || severed.Contains(rig) || !EnsureGraph()) return;
            if (IsBeast && !Cfg.AnimalsBreakBones.Value) return;   // animals keep their bones by default
            float baseP;
            switch (kind)
            {
                case HitKind.HeavyMelee: baseP = sharp ? .55f : 1.1f; break;
                case HitKind.Melee: baseP = sharp ? .12f : .6f; break;
                case HitKind.Heavy: baseP = 1.3f; break;
                case HitKind.Explosion: baseP = .9f * prox; break;
                case HitKind.Bullet: baseP = Cfg.BulletFractures.Value ? .2f : 0f; break;
                case HitKind.Pierce: baseP = .05f; break;
                default: baseP = fall ? 1f : .3f; break;
            }
            // Hits under 12% of the body's health never break bones; the chance rises to full by
            // about 71%. Power is clamped to 0.5..3 and enters as a square root, so it can scale
            // the chance by 0.71 to 1.73.
            float p = baseP * Mathf.Clamp01((frac - .12f) * 1.7f) * Mathf.Sqrt(Mathf.Clamp(power, .5f, 3f)) * Mathf.Max(0f, Cfg.BoneBreakChance.Value);
            if (fall)
            {
                // A fall shifts the weight onto the legs; misjudging it breaks a leg.
                var legs = new List<Rigidbody>(4);
                if (kneeL != null) legs.Add(kneeL); if (kneeR != null) legs.Add(kneeR);
                if (legL != null) legs.Add(legL); if (legR != null) legs.Add(legR);
                if (legs.Count == 0) return;
                // The leg part is picked at random because a fall has no contact point of its own.
                rig = legs[Random.Range(0, legs.Count)];
                point = rig.worldCenterOfMass;
                dir = Random.onUnitSphere;
                // A fall replaces the hit-based chance: below 20% nothing breaks, and the chance
                // is full by 82.5%.
                p = Mathf.Clamp01((frac - .2f) * 1.6f) * Mathf.Max(0f, Cfg.BoneBreakChance.Value);
            }
            // Already-broken units bleed stability: a ragdoll bent over its own
            // injuries breaks more easily when hit again.
            if (fractures.Count > 0) p *= Mathf.Max(0f, Cfg.FractureChanceBoost.Value);
            p *= ResistMul(.7f);
            // The roll comes before the limb choice, so moving the hit to a limb never changes the
            // chance of breaking.
            if (p <= 0f || Random.value >= p) return;
            // A heavy or blunt hit on the core breaks the nearest limb instead.
            if (Depth(rig) <= 0 && (kind == HitKind.Heavy || kind == HitKind.HeavyMelee
                                    || kind == HitKind.Explosion
                                    || (kind == HitKind.Melee && !sharp)))
            {
                Rigidbody fb = NearestLimbRoot(point);
                // Heads, parts already broken and severed parts are not chosen, so a core hit
                // never breaks the same bone twice.
                if (fb != null && !IsHeadPart(fb) && !IsBroken(fb) && !severed.Contains(fb))
                    rig = fb;
            }
            // The core itself (torso/hips) only cracks, paced so it fires a few
            // times per bad beating.
            if (Depth(rig) <= 0) { if (Time.time >= nextCoreCrack) { nextCoreCrack = Time.time + .6f; Sfx.Play(Sfx.Kind.Crack, point, .75f); Diag.Fractures++; if (!data.Dead && !Mortal) HoldMuscles(.3f, .15f, .6f); } return; }
            if (IsHeadPart(rig) && !data.Dead) return;  // heads crack only by killing
            // One fracture per rigidbody; IsBroken keeps a second break from saving the already
            // softened drives as the originals.
            if (!IsBroken(rig)) Break(rig, dir, point, kind, frac, fall);
        }

        ConfigurableJoint JointOf(Rigidbody rig)
        {
            Rigidbody parent = ParentOf(rig);
            // A part's joints may sit on the part or on its parent; check both
            // directions and take the one that connects this pair.
            var own = rig.GetComponents<ConfigurableJoint>();
            foreach (var cjc in own)
                if (cjc != null && (parent == null || cjc.connectedBody == parent)) return cjc;
            if (parent != null)
            {
                var theirs = parent.GetComponents<ConfigurableJoint>();
                foreach (var cjc in theirs)
                    if (cjc != null && cjc.connectedBody == rig) return cjc;
            }
            return null;
        }

        void Break(Rigidbody rig, Vector3 dir, Vector3 point, HitKind kind, float frac, bool fall)
        {
            ConfigurableJoint j = JointOf(rig);
            Sfx.Play(Sfx.Kind.Crack, point, Mathf.Clamp(.75f + frac * .3f, .75f, 1f));
            Diag.Fractures++;
            // A rigid part with no joint cannot fracture; skip it.
            if (j == null) return;
            // The original drives, limits and motions are stored before they are softened, since
            // restoring the joint later needs the values it had before the break.
            var fr = new Fracture
            {
                rig = rig, joint = j,
                x = j.angularXDrive, yz = j.angularYZDrive, slerp = j.slerpDrive,
                hiX = j.highAngularXLimit, loX = j.lowAngularXLimit,
                y = j.angularYLimit, z = j.angularZLimit
            };
            fractures.Add(fr);
            // Snap at the bone's centre, not the broken skin.
            fr.breakLocal = rig.transform.InverseTransformPoint(rig.worldCenterOfMass);
            Transform rt = rig.transform;
            Vector3 defl = point - rig.worldCenterOfMass;
            // A hit right at the centre of mass has no direction, so up is used instead.
            fr.breakOut = rt.InverseTransformDirection(defl.sqrMagnitude > 1e-4f ? defl.normalized : Vector3.up);
            fr.mx = j.angularXMotion; fr.my = j.angularYMotion; fr.mz = j.angularZMotion;
            j.angularXDrive = Soft(fr.x, .04f, .35f);
            j.angularYZDrive = Soft(fr.yz, .04f, .35f);
            j.slerpDrive = Soft(fr.slerp, .04f, .35f);
            SetLimit(j, fr);
            Vector3 deform = dir.sqrMagnitude > .01f ? dir.normalized : Random.onUnitSphere;
            int side = LimbSide(rig);
            fr.parent = ParentOf(rig);
            fr.born = Time.time;
            PlanDeformity(fr, side);
            DeformBend(rig, dir, frac);
            // A velocity change, so the kick is the same whatever the part's mass; kinematic parts
            // cannot take forces.
            if (!rig.isKinematic) rig.AddForceAtPosition(deform * Random.Range(2.5f, 4.5f), point, ForceMode.VelocityChange);
            // Side 1 and 2 are the legs, 3 and 4 the arms; any other value is neither and skips
            // both reactions.
            bool leg = side == 1 || side == 2;
            bool arm = side == 3 || side == 4;
            if (leg) { switch (side) { case 1: BrokenLegL = true; break; default: BrokenLegR = true; break; } }
            else if (arm) { switch (side) { case 3: BrokenArmL = true; break; default: BrokenArmR = true; break; } }
            // Some fractures tear through the skin (compound fracture) and bleed.
            float expose = (kind == HitKind.Heavy || kind == HitKind.HeavyMelee || kind == HitKind.Explosion || fall) ? .9f
                         : (frac > .6f ? .7f : .45f);
            if (Cfg.CompoundFractures.Value && Random.value < expose)
            {
                Vector3 toSpot = point - rig.worldCenterOfMass;
                Vector3 skin = fr.parent != null ? rig.worldCenterOfMass - fr.parent.worldCenterOfMass : BodyUp();
                Vector3 outward = Vector3.ProjectOnPlane(toSpot, skin);
                // When the hit lies along the bone axis the projection shrinks to nothing, so a
                // random side direction is used instead.
                if (outward.sqrMagnitude < 1e-4f) outward = Vector3.ProjectOnPlane(Random.onUnitSphere, skin);
                Vector3 tearOut;
                Vector3 sp = SurfaceOn(rig, rig.worldCenterOfMass + outward.normalized * .5f * Scale
                                           + skin.normalized * Random.Range(-.03f, .03f) * Scale, out tearOut);
                try
                {
                    GoreFX.BuildOpenFracture(rig.transform, sp, tearOut, skin, Scale, Random.Range(0, 100000));
                    // The snap point IS the opening: the skin layer splits right
                    // here and the bone underneath shows through.
                    fr.breakLocal = rt.InverseTransformPoint(sp);
                    fr.breakOut = rt.InverseTransformDirection(tearOut);
                }
                catch (System.Exception e) { Plugin.Log.LogWarning("Open fracture: " + e.Message); }
                // Set outside the try, so blood and sound use the surface point even when the
                // opening failed.
                point = sp;
                if (Cfg.BloodEnabled.Value)
                {
                    BodyWounds.Add(this, rig, point, -tearOut, .85f,
                        HitKind.Melee, false, false, WoundStyle.Split);
                    AddWound(rig, point, .5f, HitKind.Melee);
                    if (BloodFXFor != null) BloodFXFor.Spurt(point, tearOut, tearOut, .5f, false);
                }
                Sfx.Play(Sfx.Kind.Meat, point, .6f);
                // The bleed tick is pulled to within half a second so the new bleeding shows right
                // away, without pushing back a tick that was already due sooner.
                if (!data.Dead) { maimBleedRate += .012f * Cfg.BleedOutRate.Value; nextBleedTick = Mathf.Min(nextBleedTick, Time.time + .5f); }
            }
            if (!data.Dead)
                NoteInjury(ClutchKind.Bone, rig, rt.TransformPoint(fr.breakLocal),
                           rt.TransformDirection(fr.breakOut), 1f, fr);
            // Dead or mortally hit bodies keep the break and the wound but take no knockdown or
            // weapon drop.
            if (data.Dead || Mortal) return;
            // The knockdown runs only when the unit may fall now; the muscle hold still runs
            // otherwise.
            if (leg) { HoldMuscles(.12f, .35f, 1f); if (data.canFall && data.cantFallForSeconds <= 0f) KnockDown(Random.Range(.8f, 1.6f)); OverhaulManager.ReportDrama(Position, 3f); }
            else if (arm) DropHand(side == 3);
        }
    }
}
