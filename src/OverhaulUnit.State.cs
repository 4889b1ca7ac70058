/*
 * Declares all fields of the OverhaulUnit MonoBehaviour, grouped into the body's rigidbodies and
 * handlers, hit reactions, injuries, dying, movement, tactics, water, fire and effects. Instance
 * fields belong to one component, while the static block is a single copy shared by every
 * OverhaulUnit at once. The public fields are the surface other classes reach through a unit
 * reference, with no property or check between caller and value. No method is declared here, and
 * the only fixed value is the BeastMuscleFloor constant.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace CinematicOverhaul
{
    // The unit's own state: everything the other parts read and write without an initial value.
    // Values start at their defaults (0, false, null, the first enum member); Init and the
    // Reset* helpers put them back between lives and battles.
    public partial class OverhaulUnit : MonoBehaviour
    {
        // ---- Body: the game's handler and unit, and the rigidbodies the overhaul drives ----
        private Dictionary<Rigidbody, List<Rigidbody>> adj;
        /// <summary>
        /// Four Rigidbody references declared together. Each is null until assigned, so reading a
        /// member through one before then throws NullReferenceException.
        /// </summary>
        private Rigidbody armL, armR, legL, legR;
        /// <summary>
        /// Public, so any class holding this component can read or replace the handler directly.
        /// </summary>
        public DataHandler data;
        /// <summary>
        /// depth and adj are Dictionaries keyed by Rigidbody, and Unity does not serialize
        /// Dictionary or private fields, so both stay null after loading. They must be built in
        /// code before any lookup.
        /// </summary>
        private Dictionary<Rigidbody, int> depth;
        /// <summary>
        /// All four flags start false on a fresh component and read as unset until code assigns
        /// them.
        /// </summary>
        private bool feetGrounded, goEntityLooked, holdingLooked, initialized;
        /// <summary>
        /// The type is written with its full Unity.Entities namespace because no using directive
        /// imports that namespace.
        /// </summary>
        private Unity.Entities.GameObjectEntity goEntity;
        /// <summary>
        /// All seven start at 0. A timestamp such as nextFeetCheck or nextGround at 0 lies below
        /// any non-negative game time, so a test of the form time &gt;= next passes on its first
        /// evaluation.
        /// </summary>
        private float groundY, healthyHeadUp, healthyHipH, healthyTorsoUp, nextFeetCheck, nextGround, noiseSeed;
        /// <summary>
        /// Unity serializes public Rigidbody fields. References stored with the component in a
        /// scene or prefab therefore replace the null default when it loads.
        /// </summary>
        public Rigidbody handL, handR, head, hip, kneeL, kneeR, torso;
        /// <summary>
        /// Public like data and unit, so any caller can swap it without this class noticing.
        /// </summary>
        public RigidbodyHolder holder;
        private HoldingHandler holding;
        /// <summary>
        /// The array itself is null until allocated. Once created with new, every slot holds null
        /// until filled.
        /// </summary>
        private ConfigurableJoint[] limpJoints;
        /// <summary>
        /// JointDrive is a struct, so each element here is an independent copy. Changing one has no
        /// effect on a joint until it is assigned back to that joint's drive property.
        /// </summary>
        private JointDrive[] limpSlerp, limpX, limpYZ;
        /// <summary>
        /// rigs and rigSupport are declared as two separate arrays. A newly allocated float[] has
        /// every entry at 0.
        /// </summary>
        private Rigidbody[] rigs;
        private float[] rigSupport;
        public Unit unit;

        // ---- Read and written by other classes (directors, blood, hooks, diagnostics) ----
        public HeroAct Act;
        /// <summary>
        /// Any class can change these floats without validation. Unity also serializes public float
        /// fields, so a saved component may start with stored values instead of 0.
        /// </summary>
        public float BloodLevel, DeathTime, FormationUntil, ScatterUntil, SettledTime, Stress, Suppression;
        /// <summary>
        /// Each flag is its own field, so a pair such as BrokenArmL and LostArmL can both be true
        /// at once. Nothing in these declarations links them.
        /// </summary>
        public bool BrokenArmL, BrokenArmR, BrokenLegL, BrokenLegR, CorpseLocked, DeathHandled, HasSmearAnchor,
                    LostArmL, LostArmR, LostHead, LostLegL, LostLegR, LostWeapon, NavUnreachable, PoolSpawned;
        /// <summary>
        /// References to other OverhaulUnit components, null when unset. Unity overloads == for its
        /// objects, so a field pointing at a destroyed unit compares equal to null while it still
        /// holds the reference.
        /// </summary>
        public OverhaulUnit ComfortedBy, DraggedBy, HelpedBy, TreatedBy, V5FinishedBy;
        /// <summary>
        /// Vector3 is a struct, so these start at (0, 0, 0). A stored zero cannot be told apart by
        /// value from a real slot or point at the world origin.
        /// </summary>
        public Vector3 FormationFacing, FormationSlot, LastPoolCenter;
        /// <summary>
        /// Holds a Unit rather than an OverhaulUnit and is null until assigned.
        /// </summary>
        public Unit LastDamager;
        /// <summary>
        /// Starts at 0. Being public, it can be incremented or reset from any class.
        /// </summary>
        public int PoolCount;

        // ---- Shared by every unit: frame budgets, team strength, one-off logs and shared materials ----
        private static float avgMass, blueStr, nextGlobalMishap, owNextCentroid, redStr;
        /// <summary>
        /// These static counters start at 0 once per domain. C# arithmetic is unchecked by default,
        /// so an int incremented past int.MaxValue wraps to int.MinValue instead of throwing.
        /// </summary>
        private static int blueAlive, dfDoneThisFrame, dfLogged, eyeCasts, eyeFrame, massSamples,
                           navSearchesThisFrame, navSearchFrame, redAlive, thinkFrame, thinksThisFrame,
                           zombieFixes;
        /// <summary>
        /// A single shared flag: once any unit sets it true, every unit reads true until code sets
        /// it false again.
        /// </summary>
        private static bool dfLoggedOnce;
        /// <summary>
        /// Public statics, readable and writable as OverhaulUnit.SpinFixes and
        /// OverhaulUnit.WatchdogKicks without any instance.
        /// </summary>
        public static int SpinFixes, WatchdogKicks;
        /// <summary>
        /// Two Material references shared by all units. A destroyed Material compares equal to null
        /// through Unity's overloaded == even while this static still holds it.
        /// </summary>
        private static Material strainMat, tearMat;

        // ---- Independent mind: traits, the override target and its moves ----
        private float imAggro, imCaution, imCommit, imCommitUntil, imCoop, imDisengageUntil, imDist,
                      imDodgeUntil, imEvery, imEye, imFinish, imFlank, imNextDisengage, imNextDodge,
                      imNextEval, imNextReposition, imNextSee, imPref, imReact, imRepositionUntil, imRetreatHp,
                      imSide, imSurroundAt, imThreatW, imTopSpeed;
        /// <summary>
        /// Direction vectors start at zero. Unity's Vector3.normalized returns the zero vector for
        /// such a value rather than a unit direction.
        /// </summary>
        private Vector3 imDisengageDir, imDodgeDir, imRepositionDir, imSurroundGoal;
        private int imDodgeKey, imTol;
        /// <summary>
        /// A DataHandler slot held apart from data, huntFor and apTarget. Each of these is assigned
        /// independently.
        /// </summary>
        private DataHandler imEcs;
        private bool imInit, imInRange, imOverride, imSurroundHas;
        /// <summary>
        /// Three OverhaulUnit references, null by default and compared through Unity's overloaded
        /// ==.
        /// </summary>
        private OverhaulUnit imSeeOf, imTarget, imThreatBy;

        // ---- Psyche: mood, persona, stress reactions ----
        private Emotion emotion, shownEmotion;
        /// <summary>
        /// Mood and psyche timings all start at 0, the same value as a game time of zero.
        /// </summary>
        private float emotionSince, moodLevel, moodPhaseStart, moodStart, moodUntil, nextHelpLine, nextPsyche,
                      nextTaunt, pendingCelebrateAt, pendingShock, pendingShockUntil, sadUntil;
        private OverhaulUnit helpTarget, rageTarget;
        private Mood mood;
        private Vector3 moodDir, tossVel;
        private bool moodKneel, personaSet;
        /// <summary>
        /// An int phase counter that starts at 0, counted rather than named like the enum-typed
        /// fields.
        /// </summary>
        private int moodPhase;
        private Persona persona;
        private Rigidbody tossRig;

        // ---- Hit reactions: stagger, flail, drive, muscle hold ----
        private Vector3 driveDir, faceDir, flailDir, flinchFrom, gestureDir, lastHitDir, staggerDir,
                        staggerFace;
        private float driveSpeed, driveUntil, faceRate, flailPower, flailStart, flailUntil, flinchK,
                      flinchStart, flinchUntil, gestureTimer, lastHitFrac, lastHitPower, lastHitProx,
                      lastHitSpeed, muscleHoldEnd, muscleRecoverEnd, nextFlinch, pendingFallAt, staggerSpeed,
                      staggerTimer;
        private bool driveSprint, staggerWall;
        private HitKind lastHitKind;
        private Rigidbody lastHitRig;

        // ---- Injuries: wounds, bleeding, clutching ----
        private float bleedIntensity, bleedTimer, maimBleedRate, nextBleedTick, nextClutchRoll, nextCoreCrack,
                      nextDrip, nextGurgle, nextLimp, nextPulse, woundBleed, woundTimer;
        private ClutchKind clutchKind;
        private int clutchLimb;
        private Vector3 clutchLocal, clutchLocalOut, woundLocal;
        /// <summary>
        /// Typed object, so it can hold any reference. Code reading it must cast or pattern-match
        /// to the expected type, and a value type stored here is boxed.
        /// </summary>
        private object clutchRef;
        private Rigidbody clutchRig, woundRig;

        // ---- Dying and downed ----
        private float buckleUntil, downDuration, downedStart, downedUntil, downTimer, dyingDuration,
                      dyingTimer, kneelDeathUntil, lastStandUntil, lurchSeed, mortalStart, mortalUntil,
                      nextBuckle, nextDieAttempt, nextDownedLine, nextHurryCheck, nextStruggle, pedalUntil,
                      settledAt, spinSign, struggleUntil, tumbleBudget, wallContactStart;
        private Vector3 deathDir, wallNormal, wallPoint, lastWallSmear;
        /// <summary>
        /// Counters such as dieAttempts and mortalHits start at 0, and downedMode starts at the
        /// same 0.
        /// </summary>
        private int dieAttempts, downedMode, mortalHits;
        private DownState down;
        private bool downed, downPending, handLOnWall, handROnWall, hasWall, hiddenFromEnemies, hideWanted,
                     lastStand, mortalDirPending, mortalEnded, wallBackTo, wallContact, wallSmearing,
                     warnedEcs, kneesStay;
        private Rigidbody grabAlly, reachHand;
        private GrabMode grabMode;
        private Unit mortalDamager;
        private DeathStyle style;

        // ---- Crawling ----
        private float cBeat, cCycle, cEnd, cGroundY, cNextDrama, cPhaseStart, crawlCycle, nextCrawlAim,
                      stepTimer;
        private bool cLeft, cPrinted, crawlLeft, cToWall, planted, stepLeft;
        private CrawlPhase cPhase;
        /// <summary>
        /// A SpringJoint component reference. After the joint is destroyed, the field compares
        /// equal to null but is not cleared by itself.
        /// </summary>
        private SpringJoint cPlant;
        private Rigidbody cPlantHand, cReach;
        private Vector3 cPlantPoint, crawlDir, cTarget, cWallNormal, cWallPoint, plantPoint;

        // ---- Wall catch ----
        private bool wAlive, wDone, wPending, wUseL, wUseR;
        private Vector3 wAnchorL, wAnchorR, wNormal, wPoint;
        private float wBuckle, wGround, wPhaseEnd, wPhaseStart, wSlideSpeed;
        /// <summary>
        /// Two SpringJoint slots, each null until assigned and each destroyed or replaced
        /// separately.
        /// </summary>
        private SpringJoint wGripL, wGripR;
        private WallPhase wPhase;

        // ---- Death throws, air flail, slams and post-mortem ----
        private bool airborne, breathDone, dStiff, prevValid;
        private float airStart, airUntil, dLength, dSpin, dStart, nextAirCheck, nextAirProbe, nextSlam,
                      nextTwitch, slamArmedUntil;
        private Vector3 dDir, dFace, prevVel;
        private Rigidbody dReachHand;
        private Throw dThrow;
        private int slamCount, twitchesLeft;

        // ---- Heroic acts: rescue, drag, carry, comfort, cover, heal, pick-up ----
        private OverhaulUnit actAlly, actEnemy;
        private int actPhase, dragRegrabTries;
        private float actPhaseStart, actStart, actUntil, healDoneAt, kneelGroundAt, kneelGroundY, kneelHeadUp,
                      kneelHipH, kneelStart, kneelTorsoUp, nextActLine, nextCoverCheck, nextPickupScan,
                      nextRetreatAllowed, treatHoldUntil;
        private Vector3 actPoint, dragAnchorA, dragAnchorB, kneelAnchor;
        private bool carrying, dragRegrab, dragShoulder, droppedTwoHanded, kneeling;
        private Rigidbody dragHand, dragHand2;
        /// <summary>
        /// Like cPlant and the wall grips, these hold joint components that outlive nothing they
        /// are attached to. A destroyed joint reads as null here.
        /// </summary>
        private SpringJoint dragJoint, dragJoint2;
        /// <summary>
        /// Two Holdable references, both null on a fresh component.
        /// </summary>
        private Holdable droppedHoldable, pickupTarget;

        // ---- Tactics: stances, fire positions, cover ----
        private OverhaulUnit cachedThreat;
        private Vector3 cachedThreatPos, postureFace, tacLean, tacSpot;
        private bool coverHidden, coverKneel, meleeClose, postureKneel, proneFire, tacArrived, tacHas,
                     tacSaidIn;
        private float coverSwitchAt, nextFireCall, nextFireLine, nextProneAllowed, nextPushCall,
                      nextStandAllowed, nextTactics, nextThreatScan, pendingProneAt, pendingProneFor,
                      postureStart, postureUntil, tacArrivedAt, tacMoveStart, tacNextThink, tacProgressAt;
        private Posture posture;
        private int posturePhase;
        private FirePlan tacPlan;

        // ---- Melee duels: guards, techniques, ambush, flanking ----
        private float ambushLastDist, ambushSince, counterUntil, flankSide, guardGunUntil, guardPower,
                      guardStart, guardUntil, nextGuardAllowed, nextGuardCall, nextSpacingThink,
                      pendingGuardAt, techStart;
        private GuardKind guard, pendingGuard;
        private OverhaulUnit guardAttacker, guardGunThreat;
        private int guardErrors, spacingMode;
        private Vector3 guardSide, techDir;
        private Rigidbody guardThreat, techRig;
        private Tech tech;

        // ---- Eyes: steering casts, edges and expressive eyes ----
        private Vector2 dartTarget;
        private float edgeCheckAt, edgeFarAt, eyeBlockedSince, eyeCommitUntil, eyeNextLook, eyeSide, nextDart,
                      nextEyeSearch, nextSquint;
        private Vector3 edgeDir, edgeFarDir, eyeChosen, eyeLastDesired;
        private bool edgeFarLast, edgeLast, eyesSearched, eyeValid, squinting;
        private int eyeErrors;
        /// <summary>
        /// A List field with no initializer is null, not empty, until created with new.
        /// </summary>
        private List<EyeRig> eyeRigs;

        // ---- Navigation ----
        private bool navForce;
        private Vector3 navGoal, navProgressPos;
        /// <summary>
        /// An index of 0 addresses the first point of navPath. Reading navPath[navIndex] throws
        /// when navPath is null, and also when the index is not below Count.
        /// </summary>
        private int navIndex;
        private float navNextPlan, navProgressAt;
        /// <summary>
        /// Null until assigned, like eyeRigs. Count and indexing are only valid after it is
        /// created.
        /// </summary>
        private List<Vector3> navPath;
        private Nav.Search navSearch;

        // ---- Climbing ----
        private Vector3 climbDir, climbTop;
        private float climbStart, climbUntil, nextClimbCheck;

        // ---- Hunting ----
        private HuntMode hunt;
        private DataHandler huntFor;
        private float huntNextThink, huntUntil;
        private OverhaulUnit huntOther;
        private Vector3 huntPoint, lastSeenPos;
        private int huntStep;

        // ---- Aim, roles and artillery ----
        private float aimBypassUntil, aimCacheRate, aimHoldUntil, aimRequestUntil, artyLayStart, dodgeUntil,
                      nextArtyScan, nextDodgeScan, nextLaneCall;
        private bool aimCached, artyLaying, roleFinal, roleKnown;
        private Vector3 aimCacheDir, dodgeDir;
        private int aimErrors;
        /// <summary>
        /// Both strings start null, so members such as Length cannot be read from them before
        /// assignment.
        /// </summary>
        private string aimState, weaponKey;
        private UnitRole role;

        // ---- Varied approach ----
        private Vector3 apAxis, apIn, apPoint, apTargetPos;
        private bool apDone, apHasPoint, apStage2;
        private ApproachMode apMode;
        private float apNextAnchor, apNextTry, apOffset, apUntil;
        private DataHandler apTarget;

        // ---- NM reactions: upper and lower body, ledges, falls ----
        private Vector3 fallHoriz, ledgeNormal, ledgePoint, nmLDir, nmUDir, slopeDown;
        private float fallPeak, fallStartY, ledgeSwitchAt, nextElementTouch, nextNmLine, nextSlopeProbe,
                      nmLSeed, nmLStart, nmLUntil, nmUNext, nmUStart, nmUUntil, slopeSteep, burnFxAt;
        private bool ledgeDown, ledgeTried, pendingWindmill;
        private SpringJoint ledgeL, ledgeR;
        private NmLower nmL;
        private NmUpper nmU;

        // ---- Combat watchdog ----
        private float nextCombatThink, wdIdle, wdKickUntil, wdNextSample, wdWindowStart, wdYawAccum;
        private OverhaulUnit wdKickTarget;
        private Vector3 wdLastFwd, wdLastPos, wdWindowPos;

        // ---- Water and swimming ----
        private bool inWater, swimDeep, swimRegistered, wading, wbGasped, wbUnder;
        private float lastRipple, nextWaterFx, nextWaterProbe, swimClimbAt, swimClimbUntil, swimDipUntil,
                      swimNextDip, swimNextEdgeLook, swimNextFx, swimNextKick, swimNextLine, swimNextProbe,
                      swimPhaseAt, swimPhaseUntil, waterTop, wbMortalEnd, wbNextBubble, wbStruggleLen,
                      wbStruggleUntil, wbUnderSince;
        private Vector3 swimClimbDir, swimClimbTop;
        private int swimPhase;

        // ---- AI debug thoughts ----
        private string dbgName, dbgWhy;
        private float dbgWhyAt;
        private int thoughtCount, thoughtHead;
        /// <summary>
        /// An array of ThoughtEntry with two int counters beside it. All three start at their
        /// defaults: null and 0.
        /// </summary>
        private ThoughtEntry[] thoughts;

        // ---- v5: fire, breath, duels, kicks, finishers, name traits ----
        private float v5AllyDeaths, v5AllyDeathsAt, v5ArtyRetreatUntil, v5Breath, v5BurnLeft, v5Char,
                      v5CharShown, v5DrownT, v5DuelSince, v5FeintStart, v5FeintUntil, v5IntimidateUntil,
                      v5KickStart, v5NextArtyCheck, v5NextArtyRetreatAllowed, v5NextBurnCheck, v5NextDrownGrab,
                      v5NextDrownWeak, v5NextDuelCheck, v5NextFeint, v5NextFinisher, v5NextFinishScan,
                      v5NextGrime, v5NextJerk, v5NextKick, v5NextKickCheck, v5NextPanic, v5NextSoot,
                      v5NextTaunt, v5NextWaterLook, v5Surround, v5TauntStart, v5TauntUntil;
        private Vector3 v5ArtyRetreatDir, v5ArtyRetreatStart, v5FinishFrom, v5WaterGoal;
        private bool v5Burning, v5ColorsLooked, v5Drowning, v5HasWaterGoal, v5KickLanded, v5SpreadHas,
                     v5XRayUsed;
        /// <summary>
        /// Fields of color types that start null, like every other reference field here.
        /// </summary>
        private UnitColorInstance v5CharColor;
        private UnitColorHandler v5Colors;
        /// <summary>
        /// All five int fields start at 0 on a new component.
        /// </summary>
        private int v5CorpseGrime, v5FinishStrikes, v5GrimeCasts, v5GrimeFrame, v5KickPhase;
        private OverhaulUnit v5DuelPartner, v5FinishVictim, v5KickTarget, v5SpreadTarget;
        private Rigidbody v5KickFoot, v5KickThigh;
        private string[] v5MedicWords, v5SkeletonWords, v5SpecialWords;
        private string v5MedicWordsSrc, v5Names, v5SkeletonWordsSrc, v5SpecialWordsSrc;

        // ---- v5.1: burn looks, walk assist, flail modes ----
        private bool v51ChargeReady, v51FeetFound;
        private int v51DeformFrame, v51DeformsThisFrame;
        private float v51DeformShown, v51DotPainAcc, v51FlailModeUntil, v51FlailSeed, v51GaitBlend,
                      v51GaitPhase, v51GlideRel, v51GlideSpeed, v51GlideTime, v51NextBeastPanic,
                      v51NextBurnMark, v51NextChargeDust, v51NextDotPain, v51NextStumble, v51SquintUntil,
                      v51WritheUntil;
        private Rigidbody[] v51Feet, v51Thighs;
        /// <summary>
        /// Every entry of a freshly allocated int[] reads 0 until set.
        /// </summary>
        private int[] v51FootGroup;

        // ---- v5.2.1: camera landmarks and forced duels ----
        private OverhaulUnit v521Forced;
        /// <summary>
        /// A Collider array, null until allocated. It is declared next to a Rigidbody field of the
        /// same prefix.
        /// </summary>
        private Collider[] v521HeadCols;
        private Rigidbody v521HeadColsFor;

        // ---- v5.2: burn phases, survivors, fire fate, duel freeze ----
        private float v52BCrawlCycle, v52BPhaseStart, v52BPhaseUntil, v52BurnStart, v52DropAt, v52FireFateAt,
                      v52FreezeAt, v52GroundProbeAt, v52NextDropRoll, v52NextFlameFx, v52NextRollOver,
                      v52NextSmoulderFx, v52NextSpread, v52NextStruggle, v52NextSurvivorDmg,
                      v52NextSurvivorFlinch, v52NextSurvivorLine, v52SmoulderK, v52SmoulderStart,
                      v52SmoulderUntil, v52StruggleUntil, v52Survivor;
        private Vector3 v52BCrawlDir, v52BCrawlPlant;
        private bool v52BCrawlLeft, v52BCrawlPlanted, v52BRiseFail, v52FateDone, v52FreezeBroken, v52NoRegrab,
                     v52SmallFire, v52StruggleFail, v52WasBurning;
        private Rigidbody[] v52Frozen;
        /// <summary>
        /// Every entry of a newly created bool[] is false until written.
        /// </summary>
        private bool[] v52FrozenKin;
        private int v52Spreads;

        // ---- v5.3: burning vaults ----
        private float v53NextProbe, v53VCooldown, v53VStart, v53VUntil;
        private bool v53VBotch, v53VBotched;
        private Vector3 v53VDir, v53VTop;
        /// <summary>
        /// An int kind value that starts at 0, so 0 is what every fresh component reads here.
        /// </summary>
        private int v53VKind;

        // ---- v5.4: tackles, corpse fire, ash ----
        private float v54AshStart, v54AshUntil, v54CorpseCharLeft, v54CorpseFireAt, v54HeadingNext, v54NextAsh,
                      v54NextCorpseChar, v54NextFallRoll, v54NextTackleLook, v54TackleCooldown, v54TackleHitAt,
                      v54TackleStart;
        private bool v54CorpseFire, v54DeathLooked, v54Lunged, v54SmoulderSet, v54TackleForWater, v54TackleHit;
        private Vector3 v54Heading, v54TackleDir;
        /// <summary>
        /// Null until assigned, like every OverhaulUnit reference in this class.
        /// </summary>
        private OverhaulUnit v54Tackle;

        // ---- v5.6: beasts ----
        private float v56GroundY, v56NextGround;
        private bool v56HasGround;

        // ---- v5.8: scrambles and detours ----
        private float v58DetourUntil;
        private bool v58Scramble, v58Scrambling;

        // ---- Deformation ----
        private float dfBorn;
        /// <summary>
        /// Transforms can be destroyed with their GameObjects while still listed. Such entries then
        /// compare equal to null through Unity's ==.
        /// </summary>
        private List<Transform> dfEyes;
        private bool dfLocked, dfTried;
        private List<DMesh> dfMeshes;
        /// <summary>
        /// Starts at 0 and, being an int, counts in whole steps.
        /// </summary>
        private int dfUnreadable;

        // ---- Own way and scatter ----
        private float owAmp, owFreq, owPace, owSeed, owSide, scatterDirUntil;
        /// <summary>
        /// Starts false, so it reads as not yet set on every fresh component.
        /// </summary>
        private bool owInit;
        /// <summary>
        /// Starts at the zero vector, the same value used by every other unset Vector3 field here.
        /// </summary>
        private Vector3 scatterDir;

        /// <summary>
        /// The least muscle (ragdollControl) a standing beast keeps while alive: hits, burns and
        /// shocks only rock it.
        /// </summary>
        private const float BeastMuscleFloor = 0.9f;
    }
}
