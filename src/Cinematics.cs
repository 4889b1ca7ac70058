/*
 * Adds drama to the game's camera, driven from Unity's frame loop and from static entry points
 * that combat code and OverhaulManager events call. Each Update handles the toggle keys and decays
 * the shared pulse and letterbox values. It then runs DramaUpdate for shake and first-person
 * offsets, pushed into CamShaker components, and UpdateGrade for the post-processing volumes.
 * UpdateGrade writes absolute values first, and ExtraGrade and GradeV55 add to them afterwards.
 * Time-scale effects (HitStopRoutine, SlowMo, FinalSlowMo) are coroutines, each guarded by a busy
 * flag, and each backs off if Time.timeScale stops matching the value it last set. While
 * directing, LateUpdate runs Direct on a separate camera, which picks shots through either the
 * classic Desired path or the Smart53 path with occlusion avoidance, and also runs duel sequences
 * and aftermath shots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace CinematicOverhaul
{
    /// <summary>
    /// Movie-grade camera work: shakes and FOV kicks on impacts/deaths, a brief slow-motion
    /// moment on big kills, a cinematic colour grade (depth-of-field, grain, vignette, bloom),
    /// letterbox bars and a directed action camera. Independent toggles in the config.
    ///
    /// Slow motion lowers Time.timeScale for a fraction of a second and then eases it back up.
    /// If anything else changes the time scale while it runs, it backs off immediately.
    /// </summary>
    public class Cinematics : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake. Every static entry point reads the instance through this field and
        /// does nothing while it is null.
        /// </summary>
        public static Cinematics Instance;

        // ---------------------------------------------- first-person mode
        //
        // The possessed unit renders from its own eyes: its hits, shots, nearby blasts and death
        // add kick, blood vision, deafness and lean on top of the active camera every frame.

        /// <summary>The roster unit we control right now, if any.</summary>
        public static OverhaulUnit FPUnit;
        /// <summary>
        /// Unscaled time of the next scan for a possessed unit; FPUpdate advances it by 0.3 s, so
        /// the scan over OverhaulUnit.All runs about three times a second rather than every frame.
        /// </summary>
        private float nextFPScan;
        private Vector3 fpKick;      // camera-local euler offsets, picked up gun-kick style then springing back
        /// <summary>
        /// Velocity of the kick spring. FPHit, FPFire and FPBlast add impulses here instead of
        /// setting fpKick, so every hit rises and settles through the same spring in FPUpdate.
        /// </summary>
        private Vector3 fpKickVel;
        private float fpBlood;       // 0..1 red-vision amount
        private float fpDeaf;        // 0..1 ringing amount
        private float fpDeath;       // 0..1 falling-over amount
        /// <summary>
        /// Health fraction of FPUnit, starting at full. FPUpdate forces it to 0.05 while the unit
        /// is Mortal. It feeds the heartbeat, the sway amplitude in FPOffsets and the low-health
        /// tint in ExtraGrade.
        /// </summary>
        private float fpHealth = 1f;
        private float fpLean;        // eased sideways lean from the unit's own sideways movement
        private float fpFov;         // eased extra FOV from sprint pushing the unit around
        /// <summary>
        /// Unscaled time the next heartbeat may play; the gap shrinks as health drops.
        /// </summary>
        private float nextBeat;
        /// <summary>
        /// Makes FPDeath run once per death. It is cleared whenever FPUnit changes to another unit.
        /// </summary>
        private bool fpWasDead;

        /// <summary>
        /// Gate shared by the first-person hooks: the setting is on, the component exists and a
        /// unit is being viewed.
        /// </summary>
        private static bool FPOn =>
            Cfg.FirstPerson.Value && Instance != null && FPUnit != null;

        /// <summary>
        /// Cooldown for hit stops: HitStop and Clash both push it 0.9 s ahead before starting
        /// HitStopRoutine.
        /// </summary>
        private float nextHitStop;
        /// <summary>
        /// True while HitStopRoutine owns Time.timeScale. HitStop, Clash and TrySlowMo's callers
        /// check it so two freezes never stack.
        /// </summary>
        private bool hitStopping;
        /// <summary>
        /// Held as the base settings type so only MakeBloom and SetBloom name the Bloom class. It
        /// stays null when bloom is off or could not be created.
        /// </summary>
        private PostProcessEffectSettings bloom;
        /// <summary>
        /// Set on the first exception from creating or driving bloom; once set, bloom is skipped
        /// for the rest of the session.
        /// </summary>
        private bool bloomFailed;
        /// <summary>
        /// Same one-way latch as bloomFailed, for writing the vignette colour.
        /// </summary>
        private bool vigColorFailed;
        /// <summary>
        /// Whether the vignette colour was last set to a non-black tint, so ExtraGrade makes
        /// exactly one more write to bring it back to black once the tint fades.
        /// </summary>
        private bool vigTinted;
        /// <summary>
        /// Camera.main as of the last ExtraShaker call. A change drops the cached shaker so it is
        /// looked up again on the new camera.
        /// </summary>
        private Camera extraCam;            // Camera.main can change between maps / director cameras
        private CamShaker extraShaker;

        /// <summary>
        /// True from the start of a SlowMo coroutine until it ends or aborts. TrySlowMo, HitStop
        /// and DuelIntro refuse to start while it is set.
        /// </summary>
        private bool slowMoBusy;
        /// <summary>
        /// Unscaled time before which TrySlowMo refuses. End and FinalSlowMo set it from
        /// Cfg.SlowMoCooldown.
        /// </summary>
        private float nextSlowMoAllowed;

        // post-processing
        private PostProcessVolume volume;
        /// <summary>
        /// Separate volume for depth of field at a higher priority than the grade volume. Its
        /// weight is 0 unless the director's depth of field or the concussion blur raises it.
        /// </summary>
        private PostProcessVolume dofVolume;
        private Vignette vignette;
        private ColorGrading grading;
        private Grain grain;
        private ChromaticAberration aberration;
        private DepthOfField dof;
        /// <summary>
        /// Camera the volumes were built for. UpdateGrade rebuilds them when MainCamera no longer
        /// matches.
        /// </summary>
        private Camera volumeCam;
        /// <summary>
        /// Makes the missing-PostProcessLayer warning log once instead of every frame.
        /// </summary>
        private bool gradeWarned;

        /// <summary>
        /// Short flash strength from impacts and kills. Update drains it at 2.4 per second, so a
        /// full pulse of 1 is gone in about 0.42 s.
        /// </summary>
        private float pulse;          // decays over a fraction of a second
        /// <summary>
        /// Also narrows the director FOV by up to 6 degrees and, in TickV55, drives the slow-motion
        /// muffle.
        /// </summary>
        private float slowMoBlend;    // 0..1, drives the desaturation while slow-motion is active
        /// <summary>
        /// UpdateGrade does not read this; OnGUI turns it into bar height through a SmoothStep.
        /// </summary>
        private float barBlend;       // 0..1, animated letterbox bars

        /// <summary>
        /// One black pixel made in Awake, stretched by OnGUI into the letterbox bars.
        /// </summary>
        private Texture2D black;

        // ---------------------------------------------------------------
        // Director camera: a directed action-cam that replaces the main
        // gameplay camera while on, using its own free camera.
        // ---------------------------------------------------------------

        private bool directing;
        /// <summary>
        /// Created once by StartDirector and kept across scene loads; it is enabled only while
        /// directing.
        /// </summary>
        private Camera dirCam;
        /// <summary>
        /// The gameplay camera StartDirector disabled, remembered so StopDirector can re-enable it.
        /// </summary>
        private Camera hiddenMain;
        /// <summary>
        /// FOV the director eases toward. Each shot setup or duel frame writes it, and slow motion
        /// subtracts from it when it is applied.
        /// </summary>
        private float fovTarget = 50f;

        /// <summary>
        /// Shot kinds for the director. The classic picker only ever produces the first five, since
        /// its wrap-around uses modulo 5.
        /// </summary>
        private enum Shot { Orbit, Tracking, LowAngle, Wide, Flyby, Duel }
        /// <summary>
        /// Extra shot values beyond the declared members, made by casting 6 and 7. Only the Smart53
        /// path picks them, and the switches in Desired53 and SetupShot53 handle them explicitly.
        /// </summary>
        private const Shot ShotOverShoulder = (Shot)6;
        private const Shot ShotCrane = (Shot)7;
        private Shot shot;
        /// <summary>
        /// Direct calls NewShot once unscaled time reaches this. Duel and showcase code pushes it
        /// 60 s ahead so the duel state, not this timer, decides when they end.
        /// </summary>
        private float shotEnd;             // absolute time the current shot ends
        /// <summary>
        /// Start of the current shot; flyby and crane shots turn (now - shotStart) / (shotEnd -
        /// shotStart) into their 0..1 progress.
        /// </summary>
        private float shotStart;
        /// <summary>
        /// World point the current shot is built around. It is set to the subject's position at
        /// shot start and may drift toward HottestPoint during orbit and flyby shots.
        /// </summary>
        private Vector3 focus;
        private Vector3 focusVel;
        private Vector3 camVel;
        private Vector3 lookPoint;
        /// <summary>
        /// Unit the current shot follows. It may be null, in which case shots centre on focus
        /// instead.
        /// </summary>
        private OverhaulUnit subject;
        private float orbitAngle;
        private float orbitRadius;
        private float orbitHeight;
        private float orbitSpeed;
        private Vector3 flyFrom;
        private Vector3 flyTo;
        /// <summary>
        /// Unscaled time of the next HottestPoint refocus, checked every 0.5 s during orbit and
        /// flyby shots. Locks set it to the shot end to stop refocusing.
        /// </summary>
        private float nextRefocus;

        // "watch a unit" state
        private float testLockUntil;
        private OverhaulUnit testSubject;

        // duel state - set by DuelIntro and the duel key
        private OverhaulUnit duelA;
        private OverhaulUnit duelB;
        /// <summary>
        /// Unscaled time the current duel began; the phase-0 intro in DuelShot and DuelTick
        /// measures its segments from here.
        /// </summary>
        private float duelStart;
        /// <summary>
        /// Earliest unscaled time DuelIntro may open another duel; it is set at least 5 s ahead
        /// each time.
        /// </summary>
        private float nextDuelIntro;

        // ---------------------------------------------------------------
        // Camera shake and bloom / vignette tint. Bloom and the vignette colour go through their own
        // guarded setters so a failure disables only that one effect.
        // ---------------------------------------------------------------

        private float trauma;            // 0..1, decays
        /// <summary>
        /// Noise clock for the shake. DramaUpdate advances it at between 35% and 100% of real time
        /// depending on Time.timeScale, so the shake slows down along with slow motion.
        /// </summary>
        private float shakeClock;

        // Final-kill slow motion, once per battle.
        private bool finalBusy;
        /// <summary>
        /// FinalKill sets this before it does anything else, and DramaUpdate clears it when a new
        /// battle starts.
        /// </summary>
        private bool finalDone;          // one per battle
        /// <summary>
        /// Previous frame's InBattle, used by DramaUpdate to detect the first frame of a battle.
        /// </summary>
        private bool wasInBattle;

        // drama shake lives on a CamShaker on the active camera.
        private Camera shakeCam;
        /// <summary>
        /// Receives the combined shake and first-person offsets from DramaUpdate.
        /// </summary>
        private CamShaker shaker;

        // duel sequence state
        private int duelPhase;
        private float duelPhaseStart;
        /// <summary>
        /// Standoff duration in seconds, taken from StandoffLength52 when the standoff begins.
        /// </summary>
        private float duelStandoffLen;
        /// <summary>
        /// Row chosen in the standoff tables; it picks one of four fixed shot sequences.
        /// </summary>
        private int duelTemplate;
        /// <summary>
        /// Makes Clash fire once per duel even when the duellists keep trading hits.
        /// </summary>
        private bool duelClashed;
        /// <summary>
        /// The duellist who died, filmed during phase 4; its opponent is treated as the survivor.
        /// </summary>
        private OverhaulUnit duelFallen;
        /// <summary>
        /// Index into showList of the showcase shot on screen; DuelTick advances it as each shot's
        /// length runs out.
        /// </summary>
        private int showIdx;
        private float showShotStart;
        private float showShotLen;
        /// <summary>
        /// Random 0..1 value drawn per shot; ShotOf and StandoffFrame use it to vary angles,
        /// heights and which sub-variant they pick.
        /// </summary>
        private float showSeed;
        /// <summary>
        /// Which duellist the current showcase shot frames, drawn at random per shot.
        /// </summary>
        private bool showOnA;

        // showcase shot kinds
        private const int KProfile = 0;
        private const int KWeapon = 1;
        private const int KLowHero = 2;
        private const int KOverShoulder = 3;
        private const int KOverhead = 4;
        private const int KFeet = 5;
        private const int KDutch = 6;
        private const int KOrbit = 7;
        private const int KEyes = 8;
        private const int KWide2 = 9;
        private const int KChargeLow = 10;
        private const int KChargeBehind = 11;
        private const int KAftermath = 12;
        private const int KEyesTight = 13;
        private const int KHands = 14;

        // standoff frame kinds
        private const int SReveal = 20;
        private const int SOrbitFull = 21;
        private const int SWeaponPan = 22;
        private const int SLowHero = 23;
        private const int SFeetTrack = 24;
        private const int SEyesSlow = 25;
        private const int SEyesCut = 26;
        private const int SOverShoulder = 27;

        /// <summary>
        /// Shot kinds for the five-frame standoff sequences read by the phase-101 branch of
        /// DuelShotV51Raw, one row per template. StandoffOnA and StandoffEnds below are parallel
        /// tables with the same shape.
        /// </summary>
        private static readonly int[][] StandoffKinds =
        {
            new[] { KWide2, KEyes, KEyes, KHands, KEyesTight },
            new[] { KFeet, KEyes, KHands, KEyes, KProfile },
            new[] { KOverShoulder, KOverShoulder, KEyesTight, KEyesTight, KWide2 },
            new[] { KProfile, KHands, KEyes, KEyes, KEyesTight },
        };
        /// <summary>
        /// Per frame, true frames duelA and false frames duelB.
        /// </summary>
        private static readonly bool[][] StandoffOnA =
        {
            new[] { true, true, false, true, true },
            new[] { true, false, false, true, true },
            new[] { true, false, true, false, true },
            new[] { true, false, true, false, true },
        };
        /// <summary>
        /// Cumulative end points of each frame as a fraction of the standoff length, with the last
        /// always 1. With row 0 and progress 0.6, the first end above 0.6 is 0.72, so frame 2 plays
        /// at local t = (0.6 - 0.5) / 0.22 ≈ 0.45.
        /// </summary>
        private static readonly float[][] StandoffEnds =
        {
            new[] { 0.28f, 0.5f, 0.72f, 0.86f, 1f },
            new[] { 0.24f, 0.46f, 0.6f, 0.8f, 1f },
            new[] { 0.24f, 0.46f, 0.62f, 0.78f, 1f },
            new[] { 0.26f, 0.42f, 0.64f, 0.84f, 1f },
        };
        /// <summary>
        /// Six-frame sequences read by StandoffShot52 during phase 1. Every row ends with SEyesSlow
        /// and then SEyesCut, so each standoff closes on the eyes.
        /// </summary>
        private static readonly int[][] StandoffKinds52 =
        {
            new[] { SReveal, SOrbitFull, SWeaponPan, SOrbitFull, SEyesSlow, SEyesCut },
            new[] { SLowHero, SOrbitFull, SWeaponPan, SFeetTrack, SEyesSlow, SEyesCut },
            new[] { SOverShoulder, SOrbitFull, SLowHero, SWeaponPan, SEyesSlow, SEyesCut },
            new[] { SFeetTrack, SLowHero, SOrbitFull, SWeaponPan, SEyesSlow, SEyesCut },
        };
        /// <summary>
        /// Which duellist each StandoffKinds52 frame shows; StandoffShot52 flips it on alternate
        /// cuts within the final SEyesCut frame.
        /// </summary>
        private static readonly bool[][] StandoffOnA52 =
        {
            new[] { true, true, true, false, true, true },
            new[] { true, false, false, true, true, true },
            new[] { true, true, false, true, false, true },
            new[] { true, true, false, false, true, true },
        };
        /// <summary>
        /// Cumulative end fractions for StandoffKinds52, matched by index. StandoffShot52 scans
        /// them the same way the five-frame tables are scanned.
        /// </summary>
        private static readonly float[][] StandoffEnds52 =
        {
            new[] { 0.2f, 0.4f, 0.55f, 0.72f, 0.88f, 1f },
            new[] { 0.17f, 0.37f, 0.52f, 0.68f, 0.87f, 1f },
            new[] { 0.16f, 0.36f, 0.52f, 0.68f, 0.87f, 1f },
            new[] { 0.16f, 0.32f, 0.52f, 0.68f, 0.87f, 1f },
        };

        /// <summary>
        /// Shared non-allocating hit buffers: hits for Unblock, camOverlap for SafeDuelCam, visHits
        /// for RayBlock and StaticBetween, lensOverlap for InsideStatic and LensPush. The physics
        /// calls fill at most the array length, so hits beyond that are not seen.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[16];
        private static readonly Collider[] camOverlap = new Collider[16];
        private static readonly RaycastHit[] visHits = new RaycastHit[24];
        private static readonly Collider[] lensOverlap = new Collider[24];

        /// <summary>
        /// Starts negative so NearClipTick learns the director camera's near plane once; duel shots
        /// then use at most 0.05 and other shots return to the learned value.
        /// </summary>
        private float dirNearBase = -1f;

        // ---------------------------------------------------------------
        // Smart director: context shot selection, soft camera, obstacle
        // avoidance, crane shots after big blasts.
        // ---------------------------------------------------------------

        private struct AvCand
        {
            public float yaw;
            public float up;
            public float dist;
            public float cost;
        }
        /// <summary>
        /// Built lazily by BuildCands on the first avoidance evaluation and reused afterwards.
        /// </summary>
        private static AvCand[] avCands;

        /// <summary>
        /// Current, target and damping-velocity values for the avoidance yaw. The next two lines
        /// hold the same triplet for lift and distance factor. Avoid53 eases the current values
        /// toward the targets that EvaluateAvoid picks.
        /// </summary>
        private float avYaw, avYawT, avYawVel;
        private float avUp, avUpT, avUpVel;
        private float avDist = 1f, avDistT = 1f, avDistVel;
        /// <summary>
        /// Unscaled time of the next EvaluateAvoid run; Avoid53 spaces runs 0.12 s apart unless a
        /// snap forces one.
        /// </summary>
        private float nextAvoidCheck;
        /// <summary>
        /// Unscaled time visibility first dropped below 0.5, or -1 while the view is fine.
        /// EvaluateAvoid requests a cut once this lasts over 0.7 s.
        /// </summary>
        private float blockedSince = -1f;
        /// <summary>
        /// Consecutive checks in which the unmodified camera pose was at least 85% visible. Three
        /// in a row, with a clear path back, let EvaluateAvoid drop any avoidance offset.
        /// </summary>
        private int baseClearCount;
        /// <summary>
        /// Set when the camera has to jump to a new avoidance offset because static geometry lies
        /// between the old and new poses; the next Avoid53 call applies the targets instantly
        /// instead of easing.
        /// </summary>
        private bool avSnapNext;
        /// <summary>
        /// Raised by EvaluateAvoid after a long block. Direct53 turns it into a hard cut, subject
        /// to cutCooldownUntil.
        /// </summary>
        private bool cutRequested;
        /// <summary>
        /// Visibility score of the chosen pose from the last evaluation. NewShot53 uses it to
        /// reject blocked openings, and HoldAction53 requires at least 0.75 to extend a shot.
        /// </summary>
        private float lastVis = 1f;

        private Vector3 smFwd = Vector3.forward;        // smoothed subject heading
        private float shotSide = 1f;                    // which side tracking / over-shoulder shots sit on
        /// <summary>
        /// Reused result list for OverhaulManager.Query, cleared before each query by NearestAlive
        /// and PickSubject53.
        /// </summary>
        private readonly List<OverhaulUnit> near = new List<OverhaulUnit>();

        private Vector3 anchor;                         // central-point anchor (smoothed torso)
        private Vector3 anchorVel;
        /// <summary>
        /// False forces Desired53 to reset the anchor straight onto the subject. anchorFor below is
        /// the unit the anchor was built for.
        /// </summary>
        private bool anchorInit;
        private OverhaulUnit anchorFor;

        private Vector3 lookVel;
        private float fovVel;
        /// <summary>
        /// Current, target and velocity of the offset LensPush applies to move the lens off nearby
        /// unit bodies.
        /// </summary>
        private Vector3 lensPush, lensPushT, lensPushVel;

        private Vector3 wideCenter;                     // smoothed battle centroid
        private Vector3 wideCenterVel;
        /// <summary>
        /// False until the first Wide frame; that frame puts wideCenter straight on the battle
        /// centre instead of easing toward it.
        /// </summary>
        private bool wideInit;

        private Vector3 tgtAnchor;                      // smoothed shoulder-target position
        private Vector3 tgtAnchorVel;
        /// <summary>
        /// Enemy the over-shoulder shot looks toward. Direct53 replaces it with the subject's new
        /// target when it dies.
        /// </summary>
        private OverhaulUnit shoulderTarget;            // who the over-shoulder shot looks at

        /// <summary>
        /// Segment id of the duel frame on screen. A different id from DuelShot makes Direct
        /// hard-cut, and -1 forces the next frame to cut.
        /// </summary>
        private int duelSeg = -1;
        /// <summary>
        /// Ordered K kinds for the showcase after the standoff or clash, built by StartShowcase.
        /// </summary>
        private readonly List<int> showList = new List<int>();
        private float showSide = 1f;

        /// <summary>
        /// Crane height from and to, and radius from and to, chosen in SetupShot53 and interpolated
        /// over the shot by Desired53.
        /// </summary>
        private float craneFrom, craneTo, craneR0, craneR1;

        /// <summary>
        /// Previous subject and shot of the Smart53 path; PickShot53 and PickSubject53 use them to
        /// avoid repeating the same framing.
        /// </summary>
        private OverhaulUnit lastSubject53;             // variety memory
        private Shot lastShot53 = Shot.Orbit;

        /// <summary>
        /// Starts far in the past so no crane shot triggers before a real blast. NoteBlast53
        /// updates it together with bigBlastPos and bigBlastWeight.
        /// </summary>
        private float bigBlastAt = -100f;               // most recent big-blast moment
        private Vector3 bigBlastPos;
        private float bigBlastWeight;
        /// <summary>
        /// When the last crane shot began; PickShot53 spaces crane shots at least 12 s apart.
        /// </summary>
        private float lastCraneAt = -100f;

        /// <summary>
        /// Direct53 refuses avoidance cuts until this time and moves it 1.2 s ahead after each one,
        /// so a view that stays blocked cannot cut every frame.
        /// </summary>
        private float cutCooldownUntil;
        /// <summary>
        /// Length drawn for the current Smart53 shot. HoldAction53 stops extending a shot once it
        /// has run 1.8 times this.
        /// </summary>
        private float shotBaseLen = 4f;

        // ---- concussion ----
        private float concuss;              // 0..1 decaying "everything is very far away"
        /// <summary>
        /// Both concussion values are raised in Concuss and drained in TickV55. GradeV55 reads
        /// concuss for the grade and concussBlur for the depth-of-field punch.
        /// </summary>
        private float concussBlur;          // 0..1 decaying focus punch-blur
        /// <summary>
        /// Roll in degrees and its target. ApplyRoll eases camRoll toward rollTarget, and the duel
        /// code sets the target for Dutch angles and the charge.
        /// </summary>
        private float camRoll, rollTarget;  // camera roll, eased toward its target

        // ---- aftermath shots ----
        private int afterShot = -1;
        /// <summary>
        /// Unscaled end of the aftermath shot; AftermathDirect picks a new one when it passes.
        /// </summary>
        private float afterShotEnd;
        private Vector3 afterFrom, afterTo, afterLook;
        private OverhaulUnit afterSubject;
        private float afterShotStart;
        /// <summary>
        /// Set by PickAftermathShot so the next AftermathDirect frame places the camera directly
        /// instead of easing from the previous shot.
        /// </summary>
        private bool afterCut;
        /// <summary>
        /// Reused lists filled by PickAftermathShot each time it picks, split into dead and living
        /// units.
        /// </summary>
        private readonly List<OverhaulUnit> afterDead = new List<OverhaulUnit>(64);
        private readonly List<OverhaulUnit> afterAlive = new List<OverhaulUnit>(16);

        /// <summary>
        /// Set only for the duration of the StartDuelShot call made by the duel key, so BeginDuel
        /// goes into a standoff even when the pair already stand close together.
        /// </summary>
        private bool duelForced;        // the "duel NOW" key wants a Duel camera regardless of distance
        /// <summary>
        /// Next unscaled time StandoffDust may kick up dust.
        /// </summary>
        private float duelNextDust;

        /// <summary>
        /// AudioListener placed on the director camera. mutedListeners holds the other listeners it
        /// turned off, so HearFromDirector(false) can turn them back on.
        /// </summary>
        private AudioListener dirListener;
        private readonly List<AudioListener> mutedListeners = new List<AudioListener>(2);

        /// <summary>
        /// Static views for other code: whether the director is running, and the camera currently
        /// rendering. ActiveCamera falls back to MainCamera when not directing or when the director
        /// camera is missing.
        /// </summary>
        public static bool Directing => Instance != null && Instance.directing;
        public static Camera ActiveCamera => Instance != null && Instance.directing && Instance.dirCam != null ? Instance.dirCam : MainCamera;

        /// <summary>
        /// Prefers the game's MainCam instance and falls back to Camera.main when that is absent.
        /// </summary>
        private static Camera MainCamera => MainCam.instance != null ? MainCam.instance.m_camera : Camera.main;

        /// <summary>
        /// True only when the network service exists and reports it is running. A missing service
        /// counts as offline.
        /// </summary>
        private static bool Online() => ServiceLocator.GetService<TFBGames.INetworkService>()?.IsRunning ?? false;

        #region FIRST PERSON CAMERA

        /// <summary>
        /// Runs every frame from DramaUpdate. Keeps FPUnit pointed at the possessed unit while a battle is
        /// on, and eases the kick / blood / deafness / lean / FOV values that FPOffsets below turns into
        /// camera offsets. Scanning for who to control is throttled.
        /// </summary>
        private void FPUpdate()
        {
            // Unscaled time keeps the first-person effects moving at real-time speed during slow
            // motion and hit stops.
            float dt = Time.unscaledDeltaTime;
            float now = Time.unscaledTime;

            // Only the choice of unit is throttled; the spring and decay below still run every
            // frame.
            if (now >= nextFPScan)
            {
                nextFPScan = now + 0.3f;
                OverhaulUnit chosen = null;
                // When first person is off or no battle is running, chosen stays null, which
                // clears FPUnit at this scan.
                if (Cfg.FirstPerson.Value && OverhaulManager.InBattle)
                {
                    // The first possessed unit in list order wins.
                    for (int i = 0; i < OverhaulUnit.All.Count; i++)
                    {
                        OverhaulUnit u = OverhaulUnit.All[i];
                        if (u == null || u.data == null || u.unit == null) continue;
                        if (!u.brain.IsPossessed) continue;
                        chosen = u;
                        break;
                    }

                    // Keep the death view live even after possession has ended, so watching
                    // the unit fall over reads better than the camera snapping away.
                    if (chosen == null && FPUnit != null && FPUnit.data != null && FPUnit.data.Dead && fpDeath < 0.99f)
                        chosen = FPUnit;
                }

                // Switching units resets the death latch and blood, so the new unit does not
                // inherit the old one's state. Going into first person while directing stops the
                // director, since the two camera modes do not run together.
                if (chosen != FPUnit)
                {
                    FPUnit = chosen;
                    fpWasDead = false;
                    fpBlood = 0f;
                    if (chosen != null && directing) StopDirector();
                }
            }

            // Damped spring with stiffness 110 and damping 15, stepped with explicit Euler. A
            // 10-degree kick gives an acceleration of -1100 deg/s² back toward rest.
            fpKickVel += (-fpKick * 110f - fpKickVel * 15f) * dt;   // gun-euler spring back to rest
            fpKick += fpKickVel * dt;
            // Caps the total kick at 14 degrees, however many impulses land in the same frame.
            fpKick = Vector3.ClampMagnitude(fpKick, 14f);
            // From full strength, blood fades in about 1.4 s and deafness in about 3.6 s.
            fpBlood = Mathf.MoveTowards(fpBlood, 0f, dt * 0.7f);
            fpDeaf = Mathf.MoveTowards(fpDeaf, 0f, dt * 0.28f);

            var u2 = FPUnit;
            // With no usable unit, lean, FOV push and death tilt ease back to zero so the view
            // does not jump when first person ends.
            if (u2 == null || u2.data == null || u2.torso == null || !Cfg.FirstPerson.Value)
            {
                fpLean = Mathf.Lerp(fpLean, 0f, dt * 4f);
                fpFov = Mathf.Lerp(fpFov, 0f, dt * 4f);
                fpDeath = Mathf.MoveTowards(fpDeath, 0f, dt * 1.5f);
                return;
            }

            if (u2.data.Dead)
            {
                if (!fpWasDead)
                {
                    fpWasDead = true;
                    FPDeath(u2);
                }
                // At 1.2 per second the fall takes about 0.83 s, then it holds at 1 while the unit
                // stays dead.
                fpDeath = Mathf.MoveTowards(fpDeath, 1f, dt * 1.2f);   // tip over, then hold there
            }
            else
            {
                fpDeath = Mathf.MoveTowards(fpDeath, 0f, dt * 2f);
                // A zero maxHealth is treated as full health, which avoids a division by zero.
                fpHealth = u2.data.maxHealth > 0f ? Mathf.Clamp01(u2.data.health / u2.data.maxHealth) : 1f;
                if (u2.Mortal) fpHealth = 0.05f;

                // Heartbeat below 40% health. urgency runs from 0 near death to 1 at 40%. At 20%
                // health, urgency is 0.5, so the next beat comes after 0.75 s at volume 0.725.
                if (fpHealth < 0.4f && Cfg.Heartbeat.Value && now >= nextBeat)
                {
                    float urgency = fpHealth / 0.4f;
                    nextBeat = now + Mathf.Lerp(0.5f, 1f, urgency);
                    Camera cam = ActiveCamera;
                    if (cam != null) Sfx.Play(Sfx.Kind.Heartbeat, cam.transform.position, Mathf.Lerp(1f, 0.45f, urgency), 0f);
                }
            }

            Camera c = ActiveCamera;
            if (c != null)
            {
                Vector3 vel = u2.torso.velocity;
                // Sideways speed measured along the camera's right axis, so the lean follows
                // on-screen motion rather than world axes.
                float sideward = Vector3.Dot(vel, c.transform.rotation * Vector3.right);
                float sway = Mathf.Clamp(Cfg.FPSway.Value, 0f, 3f);
                // Lean opposes sideways motion, capped at 4 degrees before the sway setting scales
                // it. Moving right at 3 m/s gives -2.7 degrees at sway 1.
                float targetLean = Mathf.Clamp(-sideward * 0.9f, -4f, 4f) * sway;
                fpLean = Mathf.Lerp(fpLean, targetLean, dt * 4f);

                float flatSpeed = OverhaulUnit.Flat(vel).magnitude;
                // FOV push starts above 3.5 m/s and reaches its full 7 degrees at 6.5 m/s. At 5
                // m/s that is 0.5 × 7 = 3.5 degrees at kick setting 1.
                float push = Mathf.Clamp01((flatSpeed - 3.5f) / 3f) * 7f * Mathf.Clamp(Cfg.FPFovKick.Value, 0f, 3f);
                fpFov = Mathf.Lerp(fpFov, push, dt * 3f);
            }
        }

        /// <summary>Extra camera-local euler/FOV offsets this unit's eyes add on top of the pose the camera produced.</summary>
        private void FPOffsets(out Vector3 rot, out float fov)
        {
            rot = Vector3.zero;
            fov = 0f;
            if (!Cfg.FirstPerson.Value) return;
            // Keeps returning the decaying kick for a moment after FPUnit is lost, so the view
            // settles instead of snapping.
            if (FPUnit == null && fpKick.sqrMagnitude < 0.001f) return;

            float walk = Time.unscaledTime;
            // Idle sway amplitude is 0.35 and grows with lost health and deafness. At 20% health
            // and no deafness it is (0.35 + 0.72) × sway.
            float shake = Mathf.Clamp(Cfg.FPSway.Value, 0f, 3f) * (0.35f + (1f - fpHealth) * 0.9f + fpDeaf);
            // Two Perlin streams at different offsets and rates, so pitch and yaw wander
            // independently. The z component carries the eased lean from FPUpdate.
            Vector3 sway = new Vector3(
                (Mathf.PerlinNoise(walk * 0.35f, 4.2f) - 0.5f) * shake,
                (Mathf.PerlinNoise(9.1f, walk * 0.3f) - 0.5f) * shake,
                fpLean);
            rot = fpKick + sway;
            if (fpDeath > 0f) rot += new Vector3(fpDeath * 6f, 0f, fpDeath * 14f); // tip forward onto the floor
            // A dead unit's view also narrows by up to 6 degrees as it falls.
            fov = fpFov - fpDeath * 6f;
        }

        /// <summary>Called when OUR unit is hit - kicks the view and adds blood vision.</summary>
        internal static void FPHit(OverhaulUnit u, Vector3 dir, float frac)
        {
            var I = Instance;
            if (I == null || !FPOn || u != FPUnit) return;

            Camera cam = ActiveCamera;
            if (cam == null) return;

            // Hit direction in camera space. A near-zero direction falls back to world back, so
            // every hit still has a direction.
            Vector3 local = cam.transform.InverseTransformDirection(dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.back);
            // Impulse scale grows from 30 for a graze to 140 for a hit of full fraction.
            float kick = 30f + 110f * Mathf.Clamp01(frac);
            // Pitch comes from the front/back part of the direction with a constant upward bias,
            // yaw from the side part, and roll from the side part plus a little noise.
            I.fpKickVel += new Vector3(-local.z * 0.8f - 0.4f,     // from behind = nose up; from the front = nose back a touch
                                       local.x * 0.7f,
                                       -local.x * 1.3f + UnityEngine.Random.Range(-0.4f, 0.4f)) * kick;
            // Blood reaches at least 0.35 on any hit and saturates once frac reaches 0.5. It never
            // lowers an existing higher value.
            I.fpBlood = Mathf.Max(I.fpBlood, Mathf.Clamp01(0.35f + frac * 1.3f));
            ScreenFX.HitFrom(local, Mathf.Clamp01(0.3f + frac * 1.5f));
            // Lens splats only for hits above 8% of the fraction. frac 0.5 gives round(4) = 4
            // splats.
            if (frac > 0.08f) ScreenFX.LensSplat(Mathf.RoundToInt(1 + frac * 6), Mathf.Clamp01(0.4f + frac));
            I.pulse = Mathf.Max(I.pulse, 0.5f + frac);
            // Shaking at the camera's own position means Shake applies no distance falloff.
            Shake(cam.transform.position, 0.2f + frac * 0.8f);
        }

        /// <summary>Called when OUR unit pulls the trigger.</summary>
        internal static void FPFire(OverhaulUnit u, bool ranged)
        {
            var I = Instance;
            if (I == null || !FPOn || u != FPUnit) return;
            // A ranged shot climbs 22 degrees per second of impulse against 6 for a melee swing.
            // Melee gets more random roll instead.
            I.fpKickVel += new Vector3(ranged ? -22f : -6f,        // barrel climbs harder with a recoiling gun
                                       UnityEngine.Random.Range(-7f, 7f),
                                       ranged ? UnityEngine.Random.Range(-4f, 4f) : UnityEngine.Random.Range(-12f, 12f));
        }

        /// <summary>Called for explosions - deafens OUR unit harder the closer it was.</summary>
        internal static void FPBlast(Vector3 pos, float radius)
        {
            var I = Instance;
            if (I == null || !FPOn || FPUnit == null || FPUnit.torso == null) return;
            float dist = Vector3.Distance(FPUnit.torso.position, pos);
            // Closeness is 1 at the blast and 0 at max(6, 4 × radius + 4). With radius 3, as
            // OnExplosion passes, the reach is 16 m, so at 8 m near is 0.5.
            float near = Mathf.Clamp01(1f - dist / Mathf.Max(6f, radius * 4f + 4f));
            if (near <= 0f) return;
            I.fpDeaf = Mathf.Max(I.fpDeaf, near);
            ScreenFX.Muffle(near);
            I.fpKickVel += UnityEngine.Random.insideUnitSphere * 120f * near;
            // The ringing sound plays only for fairly close blasts, and only with the heartbeat
            // setting on.
            if (near > 0.35f && Cfg.Heartbeat.Value)
                Sfx.Play(Sfx.Kind.Ring, FPUnit.torso.position, near, 0f);
        }

        /// <summary>Called when OUR unit kills something.</summary>
        internal static void PlayerKill(OverhaulUnit killer, OverhaulUnit dead)
        {
            var I = Instance;
            if (I == null || !FPOn || killer != FPUnit || dead == null) return;
            I.pulse = Mathf.Max(I.pulse, 0.45f);
            // Forced hit stop, so the off-screen and distance checks in HitStop are skipped for
            // the player's own kills.
            HitStop(dead.Position, 0.7f, true);
            // A further 35% chance of a short slow motion, still subject to every guard in
            // TrySlowMo.
            if (Cfg.KillSlowMo.Value && UnityEngine.Random.value < 0.35f) I.TrySlowMo(0.8f);
        }

        private void FPDeath(OverhaulUnit u)
        {
            pulse = 1f;
            Shake(u.Position, 0.6f);
            if (Cfg.Heartbeat.Value) Sfx.Play(Sfx.Kind.Ring, u.Position, 0.9f, 0f);
            // Calls FinalSlowMo directly rather than through FinalKill, so finalDone is left
            // untouched and the end-of-battle shot can still happen.
            if (!finalBusy && !Online() && Cfg.KillSlowMo.Value)
                StartCoroutine(FinalSlowMo(0.25f, 1.6f));
        }

        #endregion

        /// <summary>Brief freeze on an impact, single-player only.</summary>
        internal static void HitStop(Vector3 pos, float strength, bool force = false)
        {
            // Guards: no other time-scale effect is running, a battle is on, time runs at normal
            // speed, and the cooldown has passed.
            var I = Instance;
            if (I == null || !Cfg.HitStop.Value) return;
            if (I.hitStopping || I.slowMoBusy || I.finalBusy) return;
            if (!OverhaulManager.InBattle) return;
            if (Mathf.Abs(Time.timeScale - 1f) > 0.01f) return;
            if (Time.unscaledTime < I.nextHitStop) return;

            Camera cam = ActiveCamera;
            if (cam == null) return;
            // Unless forced, the impact must be inside the screen margins and within 22 m of the
            // camera.
            if (!force && !OnScreen(cam, pos) || (!force && Vector3.Distance(cam.transform.position, pos) > 22f)) return;

            // In multiplayer the time scale is shared: dropping it here would desync players.
            if (Online()) return;

            // The cooldown starts before the coroutine, so further calls in the same frame are
            // refused.
            I.nextHitStop = Time.unscaledTime + 0.9f;
            // Freeze length of 0.03 to 0.08 s of real time, scaled by strength clamped to 0..1.
            I.StartCoroutine(I.HitStopRoutine(0.03f + 0.05f * Mathf.Clamp01(strength)));
        }

        private IEnumerator HitStopRoutine(float seconds)
        {
            hitStopping = true;
            // Almost, but not fully, frozen. set remembers the value so the loop can tell when
            // something else has taken over the time scale.
            Time.timeScale = 0.04f;
            float set = 0.04f;
            float t = 0f;
            while (t < seconds)
            {
                t += Time.unscaledDeltaTime;
                // Another system changed the time scale, so this routine leaves it alone and
                // stops.
                if (!Mathf.Approximately(Time.timeScale, set))
                {
                    hitStopping = false;
                    yield break;
                }
                yield return null;
            }
            // Restores normal speed only if the scale is still the value set here.
            if (Mathf.Approximately(Time.timeScale, set)) Time.timeScale = 1f;
            hitStopping = false;
        }

        // ---------------------------------------------------------------
        // Post-processing (kept apart so a stack difference cannot break the rest)
        // ---------------------------------------------------------------

        private PostProcessEffectSettings TryMakeBloom()
        {
            // Returns null when bloom is disabled or a previous attempt failed. BuildVolumes then
            // builds the grade volume without it.
            if (bloomFailed || !Cfg.Bloom.Value) return null;
            try { return MakeBloom(); }
            catch (Exception e) { bloomFailed = true; Plugin.Log.LogWarning("Bloom unavailable: " + e.Message); return null; }
        }

        /// <summary>
        /// NoInlining keeps the Bloom type references inside their own method bodies. A failure to
        /// load that type then surfaces as an exception at the call, inside the caller's try,
        /// instead of when the caller is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private PostProcessEffectSettings MakeBloom()
        {
            // Starts at zero intensity. ExtraGrade sets the real value each frame, and the 1.05
            // threshold limits the glow to bright pixels.
            var b = ScriptableObject.CreateInstance<Bloom>();
            b.enabled.Override(true);
            b.intensity.Override(0f);
            b.threshold.Override(1.05f);
            return b;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetBloom(float v)
        {
            ((Bloom)bloom).intensity.value = v;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetVignetteColor(Color c)
        {
            vignette.color.value = c;
        }

        /// <summary>
        /// Runs after UpdateGrade has written its absolute values this frame, and adds first-person
        /// pain on top of them.
        /// </summary>
        private void ExtraGrade(float gradeStrength, float pulseAmount)
        {
            if (bloom != null && !bloomFailed)
            {
                try
                {
                    // Bloom = clamped strength × (0.9 grade + 1.6 pulse + 1.2 blood). Grade 1, no
                    // pulse, blood 0.5 and strength 1 give 1.5.
                    SetBloom(Cfg.Bloom.Value ? Mathf.Clamp(Cfg.BloomStrength.Value, 0f, 3f) * (0.9f * gradeStrength + 1.6f * pulseAmount + 1.2f * fpBlood) : 0f);
                }
                catch (Exception e) { bloomFailed = true; Plugin.Log.LogWarning("Bloom unavailable: " + e.Message); }
            }

            // Low-health factor rises from 0 at 45% health to 1 at 0. It is 0 unless a live
            // first-person unit is shown.
            float lowHealth = FPUnit != null && FPUnit.data != null && Cfg.FirstPerson.Value && !FPUnit.data.Dead
                ? Mathf.Clamp01((0.45f - fpHealth) / 0.45f) : 0f;
            // Heartbeat flicker: the sine at 7 rad/s swings the factor between 10% and 100% of
            // lowHealth.
            float beat = lowHealth * (0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 7f));
            float pain = 0.30f * fpBlood + 0.22f * beat + 0.4f * fpDeath + 0.15f * fpDeaf;

            // Pain forces the volume on even when the film look is off, and adds to the vignette,
            // aberration and saturation values UpdateGrade just set.
            if (pain > 0.001f || fpDeath > 0f || fpDeaf > 0f)
            {
                volume.weight = 1f;
                vignette.intensity.value += pain;
                aberration.intensity.value += 0.50f * fpBlood + 0.35f * fpDeaf;
                grading.saturation.value += -35f * fpDeaf - 75f * fpDeath - 25f * lowHealth;
            }

            if (vigColorFailed) return;
            float tint = Mathf.Clamp01(fpBlood * 1.2f + lowHealth * 0.7f);
            // Skips the write when there is no tint now and none was applied before; vigTinted
            // allows one final write back to black.
            if (tint <= 0.001f && !vigTinted) return;
            try
            {
                // Blends from black toward a dark red as the tint rises.
                SetVignetteColor(Color.Lerp(Color.black, new Color(0.45f, 0.0f, 0.02f), tint));
                vigTinted = tint > 0.001f;
            }
            catch (Exception e) { vigColorFailed = true; Plugin.Log.LogWarning("Vignette tint unavailable: " + e.Message); }
        }

        // ---------------------------------------------------------------
        // Shake
        // ---------------------------------------------------------------

        private void ExtraShaker(Vector3 rot, Vector3 pos, float fov, bool active)
        {
            // Mirrors the shake onto Camera.main when that is a different camera from the one
            // DramaUpdate drives. Without this, a second rendering camera would stay steady.
            Camera c = Camera.main;
            if (c != extraCam)
            {
                extraCam = c;
                extraShaker = null;
                // No component is added to the camera that already carries the main shaker, so
                // nothing gets the offsets twice.
                if (c != null && c != shakeCam)
                {
                    extraShaker = c.gameObject.GetComponent<CamShaker>();
                    if (extraShaker == null) extraShaker = c.gameObject.AddComponent<CamShaker>();
                }
            }
            if (extraShaker == null || c == shakeCam) return;
            extraShaker.Rot = rot; extraShaker.Pos = pos; extraShaker.Fov = fov; extraShaker.Active = active;
        }

        // ---------------------------------------------------------------
        // Lifecycle and drama events
        // ---------------------------------------------------------------

        private void Awake()
        {
            // The singleton and the letterbox texture are made here, and the kill and explosion
            // handlers are subscribed; OnDestroy removes the same two handlers.
            Instance = this;
            black = new Texture2D(1, 1);
            black.SetPixel(0, 0, Color.black);
            black.Apply();
            OverhaulManager.KillHappened += OnKill;
            OverhaulManager.ExplosionHappened += OnExplosion;
        }

        private void OnDestroy()
        {
            OverhaulManager.KillHappened -= OnKill;
            OverhaulManager.ExplosionHappened -= OnExplosion;
        }

        private void OnKill(Vector3 pos, bool big)
        {
            // Measures from whichever camera is rendering: the director camera while directing,
            // otherwise the main camera.
            Camera cam = directing ? dirCam : MainCamera;
            if (cam == null) return;
            float dist = Vector3.Distance(cam.transform.position, pos);
            // Kill pulse falls from 0.8 at the camera to 0.25 at 14 m, and it only raises the
            // current pulse.
            if (Cfg.ImpactPulses.Value && dist < 14f)
                pulse = Mathf.Max(pulse, Mathf.Lerp(0.8f, 0.25f, dist / 14f));
            if (Cfg.KillSlowMo.Value && OnScreen(cam, pos))
            {
                // Big kills reach 45 m with a fixed 60% chance; others reach 25 m with the
                // configured chance. Big kills also hold 1.3 times longer.
                float range = big ? 45f : 25f;
                float chance = big ? 0.6f : Cfg.SlowMoChance.Value;
                if (dist < range && UnityEngine.Random.value < chance)
                    TrySlowMo(big ? 1.3f : 1f);
            }
        }

        private void OnExplosion(Vector3 pos, float damage)
        {
            // Bomb blasts from AerialBombing are ignored entirely unless Cfg59.CameraFx is on.
            if (!Cfg59.CameraFx && AerialBombing.IsBombBlast(pos)) return;
            Camera cam = directing ? dirCam : MainCamera;
            if (cam == null) return;
            float dist = Vector3.Distance(cam.transform.position, pos);
            // Shake scales with damage between 0.25 and 0.9; 100 damage gives 0.4 before distance
            // falloff.
            Shake(pos, Mathf.Clamp(damage / 250f, 0.25f, 0.9f));
            FPBlast(pos, 3f);
            // Records the blast for the Smart53 crane-shot picker, whichever director mode is
            // active.
            NoteBlast53(pos, damage);
            // Blast pulse falls from 1 at the camera to 0.3 at 30 m.
            if (Cfg.ImpactPulses.Value && dist < 30f)
                pulse = Mathf.Max(pulse, Mathf.Lerp(1f, 0.3f, dist / 30f));
            // Heavy blasts of at least 150 damage that are on screen within 40 m get a 50% chance
            // of slow motion.
            if (Cfg.KillSlowMo.Value && damage >= 150f && dist < 40f && OnScreen(cam, pos) && UnityEngine.Random.value < 0.5f)
                TrySlowMo(1.2f);
        }

        private static bool OnScreen(Camera c, Vector3 p)
        {
            Vector3 v = c.WorldToViewportPoint(p);
            // In front of the camera and inside the central 90% of the viewport on both axes.
            return v.z > 0f && v.x > 0.05f && v.x < 0.95f && v.y > 0.05f && v.y < 0.95f;
        }

        private void TrySlowMo(float holdMul)
        {
            // Refuses while another slow motion or the final-kill slow motion runs, during the
            // cooldown, outside battle, when the time scale is not normal, or online.
            if (slowMoBusy || finalBusy || Time.unscaledTime < nextSlowMoAllowed) return;
            if (!OverhaulManager.InBattle) return;
            if (Mathf.Abs(Time.timeScale - 1f) > 0.01f) return;
            if (Online()) return;
            StartCoroutine(SlowMo(Cfg.SlowMoScale.Value, Cfg.SlowMoHold.Value * holdMul));
        }

        /// <summary>
        /// Three stages: a 0.22 s SmoothStep ease into the target scale, a hold, then a 0.65 s ease
        /// back to 1. Each frame checks that Time.timeScale still equals the value set last frame,
        /// and gives up if anything else changed it.
        /// </summary>
        private IEnumerator SlowMo(float scale, float hold)
        {
            slowMoBusy = true;
            // set starts at 1, matching the precondition in TrySlowMo, so the first check confirms
            // nobody changed the scale in between.
            float set = 1f;
            float t = 0f;
            while (t < 0.22f)
            {
                // An abort during the ease-in clears the flags without calling End, so no cooldown
                // starts.
                if (!Mathf.Approximately(Time.timeScale, set))
                {
                    slowMoBusy = false;
                    slowMoBlend = 0f;
                    yield break;
                }
                t += Time.unscaledDeltaTime;
                float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.22f));
                set = Mathf.Lerp(1f, scale, k);
                Time.timeScale = set;
                slowMoBlend = k;
                yield return null;
            }

            t = 0f;
            while (t < hold)
            {
                if (!Mathf.Approximately(Time.timeScale, set))
                {
                    End();
                    yield break;
                }
                t += Time.unscaledDeltaTime;
                yield return null;
            }

            t = 0f;
            while (t < 0.65f)
            {
                if (!Mathf.Approximately(Time.timeScale, set))
                {
                    End();
                    yield break;
                }
                t += Time.unscaledDeltaTime;
                // SmoothStep clamps its input, so the last frame lands exactly on 1 even when t
                // overshoots 0.65.
                float k = Mathf.SmoothStep(0f, 1f, t / 0.65f);
                set = Mathf.Lerp(scale, 1f, k);
                Time.timeScale = set;
                slowMoBlend = 1f - k;
                yield return null;
            }
            // Only restores normal speed when the scale still matches the last value set here.
            if (Mathf.Approximately(Time.timeScale, set)) Time.timeScale = 1f;
            End();
        }

        /// <summary>
        /// Shared exit for the hold and ease-out stages; it starts the cooldown that TrySlowMo
        /// checks.
        /// </summary>
        private void End()
        {
            slowMoBusy = false;
            slowMoBlend = 0f;
            nextSlowMoAllowed = Time.unscaledTime + Cfg.SlowMoCooldown.Value;
        }

        private void Update()
        {
            // Toggle keys flip the persisted Cfg values directly, so UpdateGrade and the letterbox
            // pick up the change this same frame.
            if (Input.GetKeyDown(Cfg.KeyGrade.Value))
            {
                Cfg.CinematicGrade.Value = !Cfg.CinematicGrade.Value;
                OverhaulManager.Toast("Film look " + (Cfg.CinematicGrade.Value ? "ON" : "OFF"));
            }
            if (Input.GetKeyDown(Cfg.KeyLetterbox.Value))
            {
                Cfg.Letterbox.Value = !Cfg.Letterbox.Value;
                OverhaulManager.Toast("Letterbox " + (Cfg.Letterbox.Value ? "ON" : "OFF"));
            }
            if (Input.GetKeyDown(Cfg.KeyDirector.Value))
            {
                if (directing) StopDirector();
                else if (OverhaulManager.InBattle) StartDirector();
                else OverhaulManager.Toast("Director camera works during battle");
            }
            // The next-shot key forces a hard cut while directing.
            if (directing && Input.GetKeyDown(Cfg.KeyNextShot.Value)) NewShot(true);
            DuelKeyUpdate();
            // The director only runs during battle; it stops on the first frame after the battle
            // ends.
            if (directing && !OverhaulManager.InBattle) StopDirector();

            pulse = Mathf.MoveTowards(pulse, 0f, Time.unscaledDeltaTime * 2.4f);
            bool bars = Cfg.Letterbox.Value || (directing && Cfg.DirectorLetterbox.Value);
            // Bars open or close over 0.4 s at 2.5 units per second, and stay up while directing
            // if the director letterbox setting is on.
            barBlend = Mathf.MoveTowards(barBlend, bars ? 1f : 0f, Time.unscaledDeltaTime * 2.5f);

            // Order matters: DramaUpdate updates the first-person values that UpdateGrade reads,
            // and UpdateGrade writes absolute values before ExtraGrade and GradeV55 add to them.
            DramaUpdate();
            TickV55();
            UpdateGrade();
            FilmPost.Tick(MainCamera, directing);
        }

        private void LateUpdate()
        {
            // Unity runs LateUpdate after every Update, so the director frames units at this
            // frame's positions.
            if (directing) Direct();
        }

        private void OnGUI()
        {
            // Draws only during the repaint event, so the bars are drawn once per frame rather
            // than once per GUI event.
            if (barBlend <= 0.001f || Event.current == null || Event.current.type != EventType.Repaint) return;
            // Full bars are 10.5% of the screen height each; at 1080 pixels that is about 113
            // pixels top and bottom.
            float h = Screen.height * 0.105f * Mathf.SmoothStep(0f, 1f, barBlend);
            // A low GUI.depth puts the bars in front of OnGUI output that uses a higher depth.
            GUI.depth = -1000;
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, h), black);
            GUI.DrawTexture(new Rect(0f, Screen.height - h, Screen.width, h), black);
        }

        private void UpdateGrade()
        {
            Camera cam = MainCamera;
            if (cam == null) return;
            // Builds the volumes on first use and whenever the main camera changes. If that fails,
            // the frame is skipped and the next frame tries again.
            if ((volume == null || volumeCam != cam) && !BuildVolumes(cam)) return;

            // g is the grade strength (0 to 1.5) when the film look is on; p is the larger of the
            // impact pulse and 60% of the slow-motion blend.
            float g = Cfg.CinematicGrade.Value ? Mathf.Clamp(Cfg.GradeStrength.Value, 0f, 1.5f) : 0f;
            float p = Cfg.ImpactPulses.Value ? Mathf.Max(pulse, slowMoBlend * 0.6f) : 0f;
            // The volume is off only when both are zero, though ExtraGrade or GradeV55 may still
            // turn it on below.
            volume.weight = g > 0f || p > 0f ? 1f : 0f;

            // Absolute values every frame, so the additions in ExtraGrade and GradeV55 do not pile
            // up across frames. At g = 1 and p = 0 this gives vignette 0.3, grain 0.16, contrast
            // 14 and saturation -8.
            vignette.intensity.value = 0.3f * g + 0.18f * p;
            vignette.smoothness.value = 0.42f;
            grain.intensity.value = 0.16f * g;
            aberration.intensity.value = 0.04f * g + 0.18f * p;
            grading.contrast.value = 14f * g;
            grading.saturation.value = -8f * g - 10f * slowMoBlend;
            grading.temperature.value = 4f * g;

            ExtraGrade(g, p);

            if (dofVolume != null)
            {
                // Director depth of field applies only while directing with its setting on.
                // Otherwise the weight is 0 here, which GradeV55 may raise for concussion blur.
                bool dofOn = directing && Cfg.DirectorDepthOfField.Value;
                dofVolume.weight = dofOn ? 1f : 0f;
                if (dofOn && dirCam != null)
                {
                    // Focus follows the distance from the director camera to its look point, at
                    // least 0.5 m, eased at 6 per second so cuts do not pop the focus.
                    float focusDist = Mathf.Max(0.5f, Vector3.Distance(dirCam.transform.position, lookPoint));
                    dof.focusDistance.value = Mathf.Lerp(dof.focusDistance.value, focusDist, Time.unscaledDeltaTime * 6f);
                }
            }

            GradeV55();
        }

        private bool BuildVolumes(Camera cam)
        {
            // Volumes must sit on a layer that the camera's PostProcessLayer listens to; without
            // that component nothing can be graded.
            var layer = cam.GetComponent<PostProcessLayer>();
            if (layer == null)
            {
                if (!gradeWarned)
                {
                    gradeWarned = true;
                    Plugin.Log.LogWarning("Main camera has no PostProcessLayer; film look unavailable.");
                }
                return false;
            }

            // Takes the lowest set bit of the volume mask as the layer for the new volumes. A mask
            // of 0b1000 gives layer 3.
            int mask = layer.volumeLayer.value;
            if (mask == 0) return false;
            int layerIndex = 0;
            while (((mask >> layerIndex) & 1) == 0) layerIndex++;

            // Destroys volumes built for a previous camera before making new ones.
            if (volume != null) Destroy(volume.gameObject);
            if (dofVolume != null) Destroy(dofVolume.gameObject);

            // Every setting overrides its parameters, and all intensities start at zero until
            // UpdateGrade writes real values.
            vignette = ScriptableObject.CreateInstance<Vignette>();
            vignette.enabled.Override(true);
            vignette.intensity.Override(0f);
            vignette.smoothness.Override(0.42f);

            grain = ScriptableObject.CreateInstance<Grain>();
            grain.enabled.Override(true);
            grain.intensity.Override(0f);
            grain.size.Override(0.9f);

            aberration = ScriptableObject.CreateInstance<ChromaticAberration>();
            aberration.enabled.Override(true);
            aberration.intensity.Override(0f);

            grading = ScriptableObject.CreateInstance<ColorGrading>();
            grading.enabled.Override(true);
            grading.contrast.Override(0f);
            grading.saturation.Override(0f);
            grading.temperature.Override(0f);

            bloom = TryMakeBloom();
            // A global grade volume at priority 100, with bloom included only when it could be
            // created.
            volume = PostProcessManager.instance.QuickVolume(layerIndex, 100f, bloom != null
                ? new PostProcessEffectSettings[] { vignette, grain, aberration, grading, bloom }
                : new PostProcessEffectSettings[] { vignette, grain, aberration, grading });
            volume.gameObject.name = "CinematicOverhaul.Grade";

            // Depth of field lives in its own volume at priority 101 and starts at weight 0, so it
            // can switch on and off without touching the grade.
            dof = ScriptableObject.CreateInstance<DepthOfField>();
            dof.enabled.Override(true);
            dof.focusDistance.Override(8f);
            dof.aperture.Override(3.2f);
            dof.focalLength.Override(55f);
            dofVolume = PostProcessManager.instance.QuickVolume(layerIndex, 101f, new PostProcessEffectSettings[] { dof });
            dofVolume.gameObject.name = "CinematicOverhaul.DOF";
            dofVolume.weight = 0f;

            volumeCam = cam;
            return true;
        }

        // ---------------------------------------------------------------
        // Director camera
        // ---------------------------------------------------------------

        private void StartDirector()
        {
            // Without a main camera there is nothing to copy, so the director does not start.
            Camera main = MainCamera;
            if (main == null) return;

            // The director camera is made once, inactive while its components are added, and kept
            // across scene loads.
            if (dirCam == null)
            {
                var go = new GameObject("CinematicOverhaul.DirectorCam");
                go.SetActive(false);
                DontDestroyOnLoad(go);
                dirCam = go.AddComponent<Camera>();

                var mainLayer = main.GetComponent<PostProcessLayer>();
                if (mainLayer != null)
                {
                    // Reads the private m_Resources field of the main camera's PostProcessLayer
                    // through Harmony's Traverse, so the director camera can get a working layer
                    // of its own.
                    var resources = Traverse.Create(mainLayer).Field("m_Resources").GetValue<PostProcessResources>();
                    if (resources != null)
                    {
                        var layer = go.AddComponent<PostProcessLayer>();
                        layer.Init(resources);
                        layer.volumeLayer = mainLayer.volumeLayer;
                        // The camera's own transform triggers the volumes, and the copied volume
                        // mask means it sees the same volumes as the main camera.
                        layer.volumeTrigger = go.transform;
                        layer.antialiasingMode = mainLayer.antialiasingMode;
                    }
                }
            }

            // Copies the main camera's settings and pose on every start, so the first director
            // frame matches what the player was seeing.
            dirCam.CopyFrom(main);
            dirCam.transform.SetPositionAndRotation(main.transform.position, main.transform.rotation);
            dirCam.gameObject.SetActive(true);
            dirCam.enabled = true;
            // Moves the audio listener onto the director camera.
            HearFromDirector(true);

            // The main camera is disabled rather than destroyed, and remembered so StopDirector
            // can turn it back on.
            hiddenMain = main;
            main.enabled = false;
            directing = true;
            camVel = Vector3.zero;
            NewShot(true);
            OverhaulManager.Toast("Director camera ON  (" + Cfg.KeyNextShot.Value + " = next shot)");
        }

        internal static void DuelIntro(OverhaulUnit a, OverhaulUnit b)
        {
            var I = Instance;
            // Duel intros need a running director with no slow motion of either kind in progress.
            if (I == null || a == null || b == null || !I.directing || I.dirCam == null || I.finalBusy || I.slowMoBusy) return;
            float now = Time.unscaledTime;
            // Refuses during the cooldown, during a watch-unit lock, and while a duel shot is
            // already on.
            if (now < I.nextDuelIntro || now < I.testLockUntil || I.shot == Shot.Duel) return;
            if (BigMomentElsewhere((a.Position + b.Position) * 0.5f)) return;

            // The cooldown is at least 5 s whatever the setting says.
            I.nextDuelIntro = now + Mathf.Max(5f, Cfg5.DuelIntroCooldown.Value);
            I.StartDuelShot(a, b, now);
        }

        /// <summary>A heavy moment happened recently somewhere else - a duel there should give way.</summary>
        private static bool BigMomentElsewhere(Vector3 p)
        {
            float now = Time.unscaledTime;
            List<OverhaulManager.Moment> moments = OverhaulManager.Moments;
            for (int i = 0; i < moments.Count; i++)
            {
                OverhaulManager.Moment m = moments[i];
                // A moment counts if it is under 2 s old, weighs at least 5.5, and lies more than
                // 15 m (225 squared) from the point.
                if (now - m.time < 2f && m.weight >= 5.5f && (m.pos - p).sqrMagnitude > 225f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Phase 0 runs its own four-segment timed intro here; every other duel phase goes to
        /// DuelShotV51. seg ids let Direct cut when the segment changes.
        /// </summary>
        private void DuelShot(out Vector3 pos, out Vector3 look, out int seg)
        {
            if (duelPhase != 0)
            {
                DuelShotV51(out pos, out look, out seg);
                return;
            }

            float t = Time.unscaledTime - duelStart;
            Vector3 pa = duelA.Position;
            Vector3 pb = duelB.Position;
            Vector3 fwd = OverhaulUnit.Flat(pb - pa);
            float gap = fwd.magnitude;
            // Both duellists on the same spot fall back to world forward, so the cross product
            // below still gives a valid side.
            fwd = gap > 0.01f ? fwd / gap : Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            float scale = 0.5f * (duelA.Scale + duelB.Scale);
            Vector3 mid = (pa + pb) * 0.5f;

            // Segment 0, first second: a side-on two-shot pulled back by the gap plus 3.2 times
            // the mean scale.
            if (t < 1f)
            {
                seg = 0;
                pos = mid + side * (gap * 0.9f + 3.2f * scale) + Vector3.up * 1.3f * scale;
                look = mid + Vector3.up * 0.6f * scale;
                fovTarget = 44f;
                return;
            }

            // Segments 1 and 2: a push-in on duelA's eyes until 1.8 s, then on duelB's until 2.6
            // s. k runs 0 to 1 over each 0.8 s half; at t = 2.2, B's push is at k = 0.5.
            if (t < 2.6f)
            {
                bool first = t < 1.8f;
                seg = first ? 1 : 2;
                OverhaulUnit who = first ? duelA : duelB;
                OverhaulUnit other = first ? duelB : duelA;
                Vector3 toward = first ? fwd : -fwd;
                float k = Mathf.Clamp01(((first ? t : t - 0.8f) - 1f) / 0.8f);
                float s = who.Scale;
                who.EyesForCam(out Vector3 eyes, out _, out _);
                float ratio = who.Scale / Mathf.Max(0.2f, other.Scale);
                // A unit over 1.3 times its opponent's size is filmed from slightly lower, and one
                // under 0.77 times from slightly higher.
                float lift = ratio > 1.3f ? -0.25f * s : ratio < 0.77f ? 0.2f * s : 0f;
                // The camera closes from 2.4 to 0.85 times the unit's scale as k rises, while the
                // FOV narrows from 42 to 30.
                float dist = Mathf.Lerp(2.4f, 0.85f, Mathf.SmoothStep(0f, 1f, k)) * s;
                pos = eyes + toward * dist + Vector3.Cross(Vector3.up, toward) * 0.3f * s * (first ? 1f : -1f) + Vector3.up * (lift + 0.05f * s);
                look = Vector3.Lerp(who.Position, eyes, Mathf.SmoothStep(0f, 1f, k));
                fovTarget = Mathf.Lerp(42f, 30f, k);
                return;
            }

            // Segment 3, after 2.6 s: a higher, wider side view set slightly back along the line
            // between the pair.
            seg = 3;
            pos = mid - fwd * 0.2f * gap + side * (gap + 5f * scale) + Vector3.up * 2.4f * scale;
            look = mid + Vector3.up * 0.5f * scale;
            fovTarget = 48f;
        }

        /// <summary>Locks the director on one unit for a few seconds.</summary>
        internal static void TestFocus(OverhaulUnit s, float seconds)
        {
            var I = Instance;
            if (I == null || s == null) return;
            // Starts the director if needed and gives up if it still is not running.
            if (!I.directing) I.StartDirector();
            if (!I.directing) return;

            float now = Time.unscaledTime;
            I.testSubject = s;
            I.testLockUntil = now + seconds;
            I.subject = s;
            I.focus = s.Position;
            I.shot = Shot.Orbit;
            I.orbitAngle = UnityEngine.Random.Range(0f, 360f);
            I.orbitRadius = 4.5f * s.Scale;
            I.orbitHeight = 1.4f * s.Scale;
            I.orbitSpeed = 9f;
            I.fovTarget = 45f;
            // The shot and the refocus both end at the lock's end, so Direct does not cut or drift
            // the orbit while the lock holds.
            I.shotEnd = now + seconds;
            I.nextRefocus = I.shotEnd;
        }

        private void StopDirector()
        {
            directing = false;
            // Turns the gameplay camera back on before releasing the audio listener and hiding the
            // director camera.
            if (hiddenMain != null) hiddenMain.enabled = true;
            hiddenMain = null;
            HearFromDirector(false);
            if (dirCam != null)
            {
                dirCam.enabled = false;
                dirCam.gameObject.SetActive(false);
            }
            OverhaulManager.Toast("Director camera OFF");
        }

        /// <summary>Where the most recent weighted action clusters, else the battle centre.</summary>
        private Vector3 HottestPoint()
        {
            // Scores each moment by the summed weight of every moment within 6 m (36 squared),
            // decayed as exp(-age / 2.5). A weight-4 moment 2.5 s old contributes about 4 × 0.37 ≈
            // 1.47.
            float now = Time.unscaledTime;
            List<OverhaulManager.Moment> moments = OverhaulManager.Moments;
            float best = 0f;
            Vector3 bestPos = Vector3.zero;
            for (int i = 0; i < moments.Count; i++)
            {
                float heat = 0f;
                for (int j = 0; j < moments.Count; j++)
                {
                    if ((moments[j].pos - moments[i].pos).sqrMagnitude > 36f) continue;
                    heat += moments[j].weight * Mathf.Exp(-(now - moments[j].time) / 2.5f);
                }
                // A ±15% random factor means near-equal clusters take turns being chosen.
                heat *= UnityEngine.Random.Range(0.85f, 1.15f);
                if (heat > best)
                {
                    best = heat;
                    bestPos = moments[i].pos;
                }
            }
            // With no recorded moments the best score stays 0, and the battle centre is used
            // instead.
            if (best > 0f) return bestPos;
            return OverhaulManager.BattleCenter(out _);
        }

        private OverhaulUnit NearestAlive(Vector3 p)
        {
            near.Clear();
            // Searches units within 10 m first; if none are found it scans every unit. It returns
            // null when no unit is alive.
            OverhaulManager.Query(p, 10f, near);
            OverhaulUnit best = null;
            float bestDist = float.MaxValue;
            List<OverhaulUnit> pool = near.Count > 0 ? near : OverhaulUnit.All;
            for (int i = 0; i < pool.Count; i++)
            {
                OverhaulUnit u = pool[i];
                if (u == null || !u.IsAlive || u.torso == null) continue;
                float d = (u.torso.position - p).sqrMagnitude;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = u;
                }
            }
            return best;
        }

        private void NewShot(bool cut)
        {
            // A hard cut clears lens dirt, since it belonged to the previous view.
            if (cut) ScreenFX.ClearLens();
            // Any duel ends at a new shot, and a leftover Duel kind is turned into Orbit before
            // the Smart53 path or the picker below runs.
            duelA = null;
            duelB = null;
            duelSeg = -1;
            EndDuelState();
            if (shot == Shot.Duel) shot = Shot.Orbit;

            if (Smart53)
            {
                NewShot53(cut);
                return;
            }

            float now = Time.unscaledTime;
            shotStart = now;
            // Length drawn between the min and max settings; a max below min is treated as min.
            shotEnd = now + UnityEngine.Random.Range(Cfg.DirectorShotMin.Value, Mathf.Max(Cfg.DirectorShotMin.Value, Cfg.DirectorShotMax.Value));
            focus = HottestPoint();
            subject = NearestAlive(focus);
            if (subject != null) focus = subject.Position;

            float r = UnityEngine.Random.value;
            // Classic weights: 30% orbit, 25% tracking, 17% low angle, 14% flyby, 14% wide.
            Shot pick = r < 0.3f ? Shot.Orbit : r < 0.55f ? Shot.Tracking : r < 0.72f ? Shot.LowAngle : r < 0.86f ? Shot.Flyby : Shot.Wide;
            // A repeat of the previous kind is bumped to the next kind 60% of the time, wrapping
            // within the first five.
            if (pick == shot && UnityEngine.Random.value < 0.6f) pick = (Shot)(((int)pick + 1) % 5);
            // Tracking and low angle need a subject, so without one the shot becomes an orbit.
            if ((pick == Shot.Tracking || pick == Shot.LowAngle) && subject == null) pick = Shot.Orbit;
            shot = pick;

            orbitAngle = UnityEngine.Random.Range(0f, 360f);
            orbitRadius = UnityEngine.Random.Range(5f, 9f);
            orbitHeight = UnityEngine.Random.Range(1.2f, 3.2f);
            // Orbit speed is 7 to 14 degrees per second, in a random direction.
            orbitSpeed = UnityEngine.Random.Range(7f, 14f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);

            Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            // Flyby passes 24 m across the focus on a random bearing, offset 4 m sideways so the
            // camera does not fly through the focus point.
            flyFrom = focus + dir * 12f + Vector3.Cross(Vector3.up, dir) * 4f + Vector3.up * UnityEngine.Random.Range(1.5f, 4f);
            flyTo = focus - dir * 12f + Vector3.Cross(Vector3.up, dir) * 4f + Vector3.up * UnityEngine.Random.Range(1.5f, 4f);

            fovTarget = shot == Shot.Wide ? 42f : shot == Shot.Orbit ? 46f : shot == Shot.Tracking ? 55f : 50f;
            nextRefocus = now + 0.5f;

            if (cut && dirCam != null)
            {
                // dt 0 places the camera at the shot's starting pose without advancing the orbit
                // angle.
                Desired(out Vector3 pos, out Vector3 look, 0f);
                dirCam.transform.position = pos;
                dirCam.transform.rotation = Quaternion.LookRotation(look - pos);
                dirCam.fieldOfView = fovTarget;
                camVel = Vector3.zero;
                lookPoint = look;
            }
        }

        private void Desired(out Vector3 pos, out Vector3 look, float dt)
        {
            // Shots aim at the subject's torso when there is one, otherwise at focus.
            Vector3 at = subject != null && subject.torso != null ? subject.torso.position : focus;

            // Duel shots take priority over both the Smart53 path and the classic switch.
            if (shot == Shot.Duel && duelA != null && duelB != null)
            {
                DuelShot(out pos, out look, out _);
                pos = Unblock(look, pos);
                return;
            }

            if (Smart53)
            {
                // A dt of 0 marks a placement rather than a frame step, so Desired53 also snaps
                // its avoidance.
                Desired53(out pos, out look, dt, dt <= 0f);
                return;
            }

            switch (shot)
            {
                // Tracking sits behind and to the right of where the subject faces, scaled by its
                // size, and looks ahead of it.
                case Shot.Tracking:
                {
                    Vector3 fwd = subject != null && subject.data != null && subject.data.characterForwardObject != null
                        ? OverhaulUnit.Flat(subject.data.characterForwardObject.forward).normalized
                        : Vector3.forward;
                    Vector3 right = Vector3.Cross(Vector3.up, fwd);
                    float s = subject != null ? subject.Scale : 1f;
                    pos = at + (-fwd * 3.8f + right * 1.6f) * s + Vector3.up * 1.2f * s;
                    look = at + fwd * 2f * s + Vector3.up * 0.3f * s;
                    break;
                }
                // Low angle circles at 40% of the orbit speed, 4.5 scales out and only 0.35 m up,
                // looking up at the subject.
                case Shot.LowAngle:
                {
                    orbitAngle += orbitSpeed * 0.4f * dt;
                    Vector3 dir = Quaternion.Euler(0f, orbitAngle, 0f) * Vector3.forward;
                    float s = subject != null ? subject.Scale : 1f;
                    pos = at + dir * 4.5f * s + Vector3.up * 0.35f;
                    look = at + Vector3.up * 0.9f * s;
                    break;
                }
                // Wide circles the battle centroid at 24 m out and 13 m up, and uses focus when no
                // units count toward the centre.
                case Shot.Wide:
                {
                    Vector3 centre = OverhaulManager.BattleCenter(out int n);
                    if (n == 0) centre = focus;
                    orbitAngle += orbitSpeed * 0.3f * dt;
                    Vector3 dir = Quaternion.Euler(0f, orbitAngle, 0f) * Vector3.forward;
                    pos = centre + dir * 24f + Vector3.up * 13f;
                    look = centre;
                    break;
                }
                case Shot.Flyby:
                {
                    // Flyby position is a SmoothStep of the shot's progress, so the camera starts
                    // and ends slowly.
                    float k = Mathf.Clamp01((Time.unscaledTime - shotStart) / Mathf.Max(0.1f, shotEnd - shotStart));
                    pos = Vector3.Lerp(flyFrom, flyTo, Mathf.SmoothStep(0f, 1f, k));
                    look = focus + Vector3.up * 0.8f;
                    break;
                }
                // Orbit is the default for any kind not listed above.
                default:
                {
                    orbitAngle += orbitSpeed * dt;
                    Vector3 dir = Quaternion.Euler(0f, orbitAngle, 0f) * Vector3.forward;
                    pos = focus + dir * orbitRadius + Vector3.up * orbitHeight;
                    look = focus + Vector3.up * 0.6f;
                    break;
                }
            }

            // Unblock runs last, so every classic pose is pulled in front of walls and kept above
            // ground.
            pos = Unblock(look, pos);
        }

        /// <summary>Pulls the camera in front of static geometry between it and what it looks at, and keeps it above ground.</summary>
        private static Vector3 Unblock(Vector3 from, Vector3 to)
        {
            // Casts from the look point out to the camera pose, so the first wall behind the
            // subject, as seen from the subject, is the one that counts.
            Vector3 d = to - from;
            float len = d.magnitude;
            if (len > 0.01f)
            {
                int n = Physics.RaycastNonAlloc(from, d / len, hits, len, -5, QueryTriggerInteraction.Ignore);
                float nearest = len;
                Vector3 result = to;
                for (int i = 0; i < n; i++)
                {
                    RaycastHit h = hits[i];
                    // Only colliders without a rigidbody count as walls; units and loose objects
                    // are ignored.
                    if (h.collider == null || h.collider.attachedRigidbody != null) continue;
                    if (h.distance < nearest)
                    {
                        nearest = h.distance;
                        // The camera is placed 0.3 m off the hit surface along its normal, so it
                        // does not clip into the wall.
                        result = h.point + h.normal * 0.3f;
                    }
                }
                to = result;
            }
            // Probes the ground from 30 m above down through 60 m, and lifts the camera to at
            // least 0.35 m above the hit.
            if (BloodFX.GroundBelow(to + Vector3.up * 30f, 60f, out Vector3 ground, out _) && to.y < ground.y + 0.35f)
                to.y = ground.y + 0.35f;
            return to;
        }

        private void Direct()
        {
            // If the director camera has been destroyed, only the directing flag is cleared.
            if (dirCam == null)
            {
                directing = false;
                return;
            }

            float dt = Time.unscaledDeltaTime;
            float now = Time.unscaledTime;

            // Once the battle's aftermath shots are active they drive the camera, and the rest of
            // Direct is skipped.
            if (AftermathDirect(dt, now)) return;

            // A watch-unit lock keeps the subject pinned and keeps the shot running for at least
            // another 0.5 s.
            if (now < testLockUntil && testSubject != null && testSubject.torso != null)
            {
                focus = testSubject.Position;
                subject = testSubject;
                nextRefocus = now + 1f;
                shotEnd = Mathf.Max(shotEnd, now + 0.5f);
            }

            // A timed-out shot cuts to a new one and skips moving the camera this frame.
            if (now >= shotEnd)
            {
                NewShot(true);
                return;
            }

            // DuelTick advances the duel's phases; false means the duel is over and a new shot
            // starts.
            if (shot == Shot.Duel)
            {
                if (!DuelTick(now))
                {
                    NewShot(true);
                    return;
                }
                DuelShot(out Vector3 dpos, out Vector3 dlook, out int seg);
                // A new segment id means a hard cut. The camera is placed exactly, with roll
                // applied instantly, instead of sweeping across the set.
                if (seg != duelSeg)
                {
                    duelSeg = seg;
                    dpos = Unblock(dlook, dpos);
                    dirCam.transform.position = dpos;
                    dirCam.transform.rotation = Quaternion.LookRotation(dlook - dpos);
                    dirCam.fieldOfView = fovTarget;
                    camVel = Vector3.zero;
                    lookPoint = dlook;
                    ApplyRoll(dirCam.transform, 0f, true);
                }
            }

            // Non-duel shots hand over to the Smart53 camera. Duel shots continue through the
            // easing below in both modes.
            if (Smart53 && shot != Shot.Duel)
            {
                Direct53(dt, now);
                return;
            }

            // A dead subject cuts tracking and low-angle shots short to at most 1.2 s more.
            if (subject != null && !subject.IsAlive && (shot == Shot.Tracking || shot == Shot.LowAngle) && shotEnd - now > 1.2f)
                shotEnd = now + 1.2f;

            if (now >= nextRefocus && (shot == Shot.Orbit || shot == Shot.Flyby))
            {
                nextRefocus = now + 0.5f;
                Vector3 hot = HottestPoint();
                // Focus drifts toward the hottest action only when it is within 15 m (225
                // squared), so the shot never swings across the map.
                if ((hot - focus).sqrMagnitude < 225f)
                    focus = Vector3.SmoothDamp(focus, hot, ref focusVel, 1.2f, 20f, 0.5f);
            }

            // dt is passed as 0 while the game is paused (Time.deltaTime 0), so orbits hold still.
            // The easing below uses unscaled time and keeps settling.
            Desired(out Vector3 pos, out Vector3 look, Time.deltaTime > 0f ? dt : 0f);
            Transform tr = dirCam.transform;
            // Position lag is 0.22 s for duels, 0.25 s for tracking and 0.45 s otherwise, capped
            // at 60 m/s.
            tr.position = Vector3.SmoothDamp(tr.position, pos, ref camVel,
                shot == Shot.Duel ? 0.22f : shot == Shot.Tracking ? 0.25f : 0.45f, 60f, dt);
            lookPoint = Vector3.Lerp(lookPoint, look, dt * (shot == Shot.Duel ? 8f : 5f));
            Vector3 fwd = lookPoint - tr.position;
            if (fwd.sqrMagnitude > 0.0001f) tr.rotation = Quaternion.Slerp(tr.rotation, Quaternion.LookRotation(fwd), dt * 5f);
            ApplyRoll(tr, dt, false);
            // FOV eases at 3 per second toward the target, narrowed by 6 degrees at full slow
            // motion.
            dirCam.fieldOfView = Mathf.Lerp(dirCam.fieldOfView, fovTarget - slowMoBlend * 6f, dt * 3f);
            NearClipTick();
        }

        public static void Shake(Vector3 pos, float amount)
        {
            var I = Instance;
            // Shake needs the shake, drama and drama-intensity settings all on.
            if (I == null || !Cfg.CameraShake.Value || Cfg.DramaIntensity.Value <= 0f || !Cfg.DramaEnabled.Value) return;
            Camera cam = ActiveCamera;
            if (cam == null) return;
            float dist = Vector3.Distance(cam.transform.position, pos);
            // Full strength within 6 m of the camera, fading to nothing at 51 m. At 28.5 m the
            // falloff is 1 - 22.5 / 45 = 0.5.
            float falloff = Mathf.Clamp01(1f - (dist - 6f) / 45f);
            if (falloff <= 0f) return;
            // Intensity is clamped to 0.25 to 2 and trauma is capped at 1.
            I.trauma = Mathf.Clamp01(I.trauma + amount * falloff * Mathf.Clamp(Cfg.DramaIntensity.Value, 0.25f, 2f));
        }

        public static void DramaticDeath(Vector3 pos, float weight)
        {
            var I = Instance;
            if (I == null || !Cfg.KillSlowMo.Value || !Cfg.DramaEnabled.Value || I.finalBusy) return;
            Camera cam = ActiveCamera;
            if (cam == null || !OnScreen(cam, pos)) return;
            if (Vector3.Distance(cam.transform.position, pos) > 35f) return;
            // The roll succeeds with probability DramaticSlowMoChance × weight, so a weight of 2
            // doubles the chance.
            if (UnityEngine.Random.value >= Cfg.DramaticSlowMoChance.Value * weight) return;
            I.pulse = Mathf.Max(I.pulse, 0.5f);
            // Heavier deaths also hold longer: 1 + 0.35 per unit of weight.
            I.TrySlowMo(1f + 0.35f * weight);
        }

        public static void FinalKill(Vector3 pos)
        {
            var I = Instance;
            if (I == null || !Cfg.FinalKillCam.Value || !Cfg.DramaEnabled.Value || I.finalDone || !OverhaulManager.InBattle) return;
            // Set before the online check, so even online the final kill is handled at most once
            // per battle.
            I.finalDone = true;
            if (Online()) return;

            I.pulse = 1f;
            Shake(pos, 0.5f);
            // While directing, the camera cuts to orbit the kill position before time slows.
            if (I.directing && I.dirCam != null) I.CutTo(pos);
            // Time scale clamped to 0.03 to 1 and hold to 0.2 to 6 s.
            I.StartCoroutine(I.FinalSlowMo(Mathf.Clamp(Cfg.FinalKillTimeScale.Value, 0.03f, 1f), Mathf.Clamp(Cfg.FinalKillSeconds.Value, 0.2f, 6f)));
        }

        private void CutTo(Vector3 pos)
        {
            float now = Time.unscaledTime;
            focus = pos;
            // subject is cleared so every path orbits the kill position itself.
            subject = null;
            shot = Shot.Orbit;
            shotStart = now;
            // The orbit lasts at least 3.5 s, and 2.5 s beyond the slow-motion hold.
            shotEnd = now + Mathf.Max(3.5f, Cfg.FinalKillSeconds.Value + 2.5f);
            orbitAngle = UnityEngine.Random.Range(0f, 360f);
            orbitRadius = 4.5f;
            orbitHeight = 1.3f;
            orbitSpeed = 9f * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            fovTarget = 40f;
            nextRefocus = shotEnd;
            // Resets the Smart53 anchors and avoidance so they do not drag over from the previous
            // shot.
            ResetCam53();

            Desired(out Vector3 camPos, out Vector3 look, 0f);
            dirCam.transform.position = camPos;
            dirCam.transform.rotation = Quaternion.LookRotation(look - camPos);
            dirCam.fieldOfView = fovTarget;
            camVel = Vector3.zero;
            lookPoint = look;
        }

        /// <summary>
        /// Like SlowMo, but starts from whatever the current time scale is, ramps linearly over
        /// 0.12 s, holds with the blend at 1, and eases back over 0.9 s.
        /// </summary>
        private IEnumerator FinalSlowMo(float scale, float hold)
        {
            finalBusy = true;
            float start = Time.timeScale;
            float set = start;
            float t = 0f;
            while (t < 0.12f)
            {
                // The first iteration skips the ownership check, since nothing has been written
                // yet.
                if (!Mathf.Approximately(Time.timeScale, set) && t > 0f)
                {
                    finalBusy = false;
                    slowMoBlend = 0f;
                    yield break;
                }
                t += Time.unscaledDeltaTime;
                // Mathf.Lerp clamps its input, so an overshoot on the last ramp frame stays at the
                // target scale.
                set = Mathf.Lerp(start, scale, t / 0.12f);
                Time.timeScale = set;
                slowMoBlend = Mathf.Max(slowMoBlend, t / 0.12f);
                yield return null;
            }

            t = 0f;
            while (t < hold)
            {
                if (!Mathf.Approximately(Time.timeScale, set))
                {
                    finalBusy = false;
                    slowMoBlend = 0f;
                    yield break;
                }
                t += Time.unscaledDeltaTime;
                slowMoBlend = 1f;
                yield return null;
            }

            t = 0f;
            while (t < 0.9f)
            {
                if (!Mathf.Approximately(Time.timeScale, set))
                {
                    finalBusy = false;
                    slowMoBlend = 0f;
                    yield break;
                }
                t += Time.unscaledDeltaTime;
                float k = Mathf.SmoothStep(0f, 1f, t / 0.9f);
                set = Mathf.Lerp(scale, 1f, k);
                Time.timeScale = set;
                slowMoBlend = 1f - k;
                yield return null;
            }

            // Clears slowMoBusy as well and starts the ordinary slow-motion cooldown, so another
            // slow motion cannot follow at once.
            if (Mathf.Approximately(Time.timeScale, set)) Time.timeScale = 1f;
            slowMoBlend = 0f;
            finalBusy = false;
            slowMoBusy = false;
            nextSlowMoAllowed = Time.unscaledTime + Cfg.SlowMoCooldown.Value;
        }

        private void DramaUpdate()
        {
            bool inBattle = OverhaulManager.InBattle;
            // On the first frame of a battle, the final-kill latch is cleared and leftover trauma
            // is dropped.
            if (inBattle && !wasInBattle)
            {
                finalDone = false;
                trauma = 0f;
            }
            wasInBattle = inBattle;

            // Trauma drains 1.3 per second, so a full shake dies out in under 0.8 s.
            trauma = Mathf.MoveTowards(trauma, 0f, Time.unscaledDeltaTime * 1.3f);
            shakeClock += Time.unscaledDeltaTime * Mathf.Lerp(0.35f, 1f, Mathf.Clamp01(Time.timeScale));

            Camera cam = ActiveCamera;
            // The shaker follows whichever camera is rendering, and is added to that camera once
            // if missing.
            if (cam != shakeCam)
            {
                shakeCam = cam;
                shaker = null;
                if (cam != null)
                {
                    shaker = cam.gameObject.GetComponent<CamShaker>();
                    if (shaker == null) shaker = cam.gameObject.AddComponent<CamShaker>();
                }
            }

            // FPUpdate must run before FPOffsets, so the offsets use this frame's values.
            FPUpdate();
            FPOffsets(out Vector3 fpRot, out float fpFovAdd);

            // Shake amount is trauma squared times the strength setting. A trauma of 0.5 gives
            // 0.25.
            float amount = Cfg.CameraShake.Value ? trauma * trauma * Mathf.Clamp(Cfg.ShakeStrength.Value, 0f, 3f) : 0f;
            float n = shakeClock * 19f;
            // Noise at 19 cycles per clock unit gives up to ±2.5 degrees of pitch and yaw and ±3
            // of roll at amount 1, with first-person rotation added on top.
            Vector3 rot = new Vector3(
                (Mathf.PerlinNoise(n, 1.3f) - 0.5f) * 5f,
                (Mathf.PerlinNoise(7.1f, n) - 0.5f) * 5f,
                (Mathf.PerlinNoise(n, 11.7f) - 0.5f) * 6f) * amount + fpRot;
            // Positional jitter of at most ±0.125 m per axis at full amount.
            Vector3 offset = new Vector3(Mathf.PerlinNoise(n, 3.3f) - 0.5f, Mathf.PerlinNoise(5.5f, n) - 0.5f, 0f) * 0.25f * amount;
            // Active lets the shaker skip work when there is no shake and no first-person offset.
            bool active = amount > 0.0005f || fpRot.sqrMagnitude > 0.0001f || Mathf.Abs(fpFovAdd) > 0.01f;

            if (shaker != null)
            {
                shaker.Rot = rot;
                shaker.Pos = offset;
                shaker.Fov = fpFovAdd;
                shaker.Active = active;
            }
            ExtraShaker(rot, offset, fpFovAdd, active);
        }

        // ---------------------------------------------------------------
        // Duels: standoff, charge, clash, showcase cuts and the fallen
        // ---------------------------------------------------------------

        /// <summary>Standoff (1) or charge (2) phase for a duellist, with its opponent; 0 otherwise.</summary>
        internal static int DuelPhaseFor(OverhaulUnit u, out OverhaulUnit other)
        {
            other = null;
            var I = Instance;
            // Only a running duel shot in the standoff or charge phase reports a phase.
            if (I == null || u == null || !I.directing || I.shot != Shot.Duel || I.duelA == null || I.duelB == null) return 0;
            if (I.duelPhase != 1 && I.duelPhase != 2) return 0;
            if (u == I.duelA) other = I.duelB;
            else if (u == I.duelB) other = I.duelA;
            else return 0;
            return I.duelPhase;
        }

        internal static void DuelHit(OverhaulUnit attacker, OverhaulUnit victim, Vector3 point)
        {
            var I = Instance;
            if (I == null || attacker == null || victim == null || !I.directing || I.shot != Shot.Duel) return;
            // Only hits between the two duellists count.
            bool pair = (attacker == I.duelA && victim == I.duelB) || (attacker == I.duelB && victim == I.duelA);
            if (!pair) return;

            float now = Time.unscaledTime;
            // A hit during the charge, or later than 0.3 s into the standoff, triggers the clash
            // and then the showcase.
            if (I.duelPhase == 2 || (I.duelPhase == 1 && now - I.duelPhaseStart > 0.3f))
            {
                I.Clash(attacker, victim, point);
                I.StartShowcase(now, true);
                return;
            }
            // During showcase cuts, later hits only flash.
            if (I.duelPhase == 3) ImpactFX.HitFlash(point, 0.6f);
        }

        private void BeginDuel(OverhaulUnit a, OverhaulUnit b, float now)
        {
            duelClashed = false;
            duelFallen = null;
            showList.Clear();
            rollTarget = 0f;

            float gap = OverhaulUnit.Flat(a.Position - b.Position).magnitude;
            // A standoff needs the setting on and either the duel key or a gap larger than half
            // the shorter reach, so units already in reach skip it.
            if (Cfg5.DuelStandoff.Value && (duelForced || gap > 0.5f * Mathf.Min(a.ReachForCam, b.ReachForCam)))
            {
                duelStandoffLen = StandoffLength52;
                duelTemplate = UnityEngine.Random.Range(0, StandoffKinds52.Length);
                showSide = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                showSeed = UnityEngine.Random.value;
                SetDuelPhase(1, now);
                // The 60 s end is a safety ceiling; DuelTick decides when the standoff duel ends.
                shotEnd = now + 60f;
                nextRefocus = shotEnd;
                return;
            }

            SetDuelPhase(0, now);
            // Without a standoff, the duel runs the 3.4 s timed intro, or is left open to a
            // showcase when that is enabled.
            shotEnd = now + (Cfg5.DuelShowcase.Value ? 60f : 3.4f);
            nextRefocus = shotEnd;
        }

        private void SetDuelPhase(int p, float now)
        {
            duelPhase = p;
            duelPhaseStart = now;
            // Resetting the segment forces a hard cut on the next Direct frame.
            duelSeg = -1;
        }

        private void EndDuelState()
        {
            duelPhase = 0;
            duelFallen = null;
            showList.Clear();
            rollTarget = 0f;
        }

        /// <summary>Advances the duel; false ends it.</summary>
        private bool DuelTick(float now)
        {
            if (duelA == null || duelB == null) return false;
            bool aAlive = duelA.IsAlive;
            bool bAlive = duelB.IsAlive;

            // Phase 4 lasts one shot length and needs its fallen unit.
            if (duelPhase == 4)
                return now - duelPhaseStart < showShotLen && duelFallen != null;

            Vector3 mid = (duelA.Position + duelB.Position) * 0.5f;
            if (!aAlive || !bAlive)
            {
                // A death after the charge began, with showcase on, one survivor and no bigger
                // moment elsewhere, moves to the fallen-unit shot. Otherwise the duel ends.
                if (duelPhase >= 2 && Cfg5.DuelShowcase.Value && (aAlive || bAlive) && !BigMomentElsewhere(mid))
                {
                    duelFallen = aAlive ? duelB : duelA;
                    showSide = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                    showSeed = UnityEngine.Random.value;
                    showShotLen = UnityEngine.Random.Range(2.4f, 3.2f);
                    rollTarget = 0f;
                    SetDuelPhase(4, now);
                    shotEnd = now + showShotLen + 0.2f;
                    return true;
                }
                return false;
            }

            // A heavy moment elsewhere pulls the camera away from a running duel.
            if (BigMomentElsewhere(mid)) return false;

            switch (duelPhase)
            {
                case 0:
                    // The phase-0 intro is 2.6 s long. After it the duel either runs to 3.4 s and
                    // ends, or moves into the showcase.
                    if (now - duelStart > 2.6f)
                    {
                        if (!Cfg5.DuelShowcase.Value) return now - duelStart < 3.4f;
                        StartShowcase(now, false);
                    }
                    break;
                case 1:
                    // The standoff holds only while both units still name each other as duel
                    // partners.
                    if (duelA.DuelPartner != duelB || duelB.DuelPartner != duelA) return false;
                    StandoffDust(now);
                    // When the standoff time runs out, the charge starts with a fresh side and
                    // seed, a random roll of up to 7 degrees, and a small shake.
                    if (now - duelPhaseStart >= duelStandoffLen)
                    {
                        SetDuelPhase(2, now);
                        showSide = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                        showSeed = UnityEngine.Random.value;
                        rollTarget = UnityEngine.Random.Range(-7f, 7f);
                        Shake(mid, 0.25f);
                    }
                    break;
                case 2:
                    // The charge ends only when both partner links are gone, since the condition
                    // uses &&. After 3.5 s without a clash it moves into the showcase anyway.
                    if (duelA.DuelPartner != duelB && duelB.DuelPartner != duelA) return false;
                    if (now - duelPhaseStart > 3.5f) StartShowcase(now, false);
                    break;
                case 3:
                    // Each showcase shot lasts its own length; after the last one the duel ends.
                    if (now >= showShotStart + showShotLen)
                    {
                        showIdx++;
                        if (showIdx >= showList.Count) return false;
                        NextShowShot(now);
                    }
                    break;
            }
            return true;
        }

        /// <summary>Dust kicked up between the two duellists while they stare each other down.</summary>
        private void StandoffDust(float now)
        {
            if (now < duelNextDust) return;
            duelNextDust = now + UnityEngine.Random.Range(0.25f, 0.5f);
            // Dust appears somewhere on the middle half of the line between the duellists, up to
            // 1.5 m to either side.
            Vector3 spot = Vector3.Lerp(duelA.Position, duelB.Position, UnityEngine.Random.Range(0.25f, 0.75f));
            Vector3 between = OverhaulUnit.Flat(duelB.Position - duelA.Position);
            Vector3 side = Vector3.Cross(Vector3.up, between.sqrMagnitude > 0.001f ? between.normalized : Vector3.forward);
            // Probes for ground from 1 m above the spot down 3 m; if none is found, no dust is
            // kicked.
            if (BloodFX.GroundBelow(spot + side * UnityEngine.Random.Range(-1.5f, 1.5f) + Vector3.up * 1f, 3f, out Vector3 ground, out Vector3 normal))
                ImpactFX.Kick(ground, normal, side * showSide * 3f - normal);
        }

        private void StartShowcase(float now, bool afterClash)
        {
            // With showcase off, a single shot plays instead: a profile after a clash, otherwise a
            // wide.
            if (!Cfg5.DuelShowcase.Value)
            {
                showList.Clear();
                showList.Add(afterClash ? KProfile : KWide2);
                showIdx = 0;
                SetDuelPhase(3, now);
                NextShowShot(now);
                return;
            }

            showList.Clear();
            var pool = new List<int> { KWeapon, KLowHero, KOverShoulder, KOverhead, KFeet, KDutch, KOrbit, KEyes, KHands };
            // Fisher–Yates shuffle of the nine candidate kinds, so each showcase order is
            // different.
            for (int i = pool.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                int tmp = pool[i];
                pool[i] = pool[j];
                pool[j] = tmp;
            }
            // After a clash the showcase opens on a profile 60% of the time, otherwise a Dutch
            // angle.
            if (afterClash) showList.Add(UnityEngine.Random.value < 0.6f ? KProfile : KDutch);

            // Random.Range with ints excludes the max, so 3 to 5 shots are added on top of any
            // clash opener. The Contains check keeps a Dutch opener from appearing twice.
            int count = UnityEngine.Random.Range(3, 6);
            for (int i = 0; i < pool.Count && showList.Count < count + (afterClash ? 1 : 0); i++)
            {
                if (!showList.Contains(pool[i])) showList.Add(pool[i]);
            }

            showIdx = 0;
            SetDuelPhase(3, now);
            NextShowShot(now);
        }

        private void NextShowShot(float now)
        {
            int kind = showList[showIdx];
            showShotStart = now;
            switch (kind)
            {
                // Overhead runs longest at 1.6 to 2.2 s, Dutch and orbit 1.4 to 2 s, profile 1.1
                // to 1.5 s, and the rest 0.95 to 1.5 s.
                case KOverhead: showShotLen = UnityEngine.Random.Range(1.6f, 2.2f); break;
                case KDutch: showShotLen = UnityEngine.Random.Range(1.4f, 2f); break;
                case KOrbit: showShotLen = UnityEngine.Random.Range(1.4f, 2f); break;
                case KProfile: showShotLen = UnityEngine.Random.Range(1.1f, 1.5f); break;
                default: showShotLen = UnityEngine.Random.Range(0.95f, 1.5f); break;
            }
            showSide = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            showSeed = UnityEngine.Random.value;
            showOnA = UnityEngine.Random.value < 0.5f;
            // Dutch shots roll 12 to 20 degrees toward the shot's side, low-hero shots get a
            // slight random roll, and all others stay level.
            rollTarget = kind == KDutch ? showSide * UnityEngine.Random.Range(12f, 20f)
                       : kind == KLowHero ? UnityEngine.Random.Range(-5f, 5f)
                       : 0f;
            // DuelTick ends each showcase shot on its own length; the 60 s keeps Direct's timer
            // from ending the shot first.
            shotEnd = now + 60f;
        }

        private void Clash(OverhaulUnit attacker, OverhaulUnit victim, Vector3 point)
        {
            if (duelClashed) return;
            duelClashed = true;

            Vector3 dir = OverhaulUnit.Flat(victim.Position - attacker.Position);
            float scale = 0.5f * (attacker.Scale + victim.Scale);
            // Clash effects scale with the pair's mean size, clamped to 0.6 to 3.
            ImpactFX.Clash(point, dir, Mathf.Clamp(scale, 0.6f, 3f));
            Shake(point, 0.55f);
            pulse = Mathf.Max(pulse, 0.9f);
            Sfx.Play(Sfx.Kind.Thud, point, 1f, 0f);
            Sfx.Play(Sfx.Kind.Crack, point, 0.35f, 0.02f);

            // The clash freeze is longer than HitStop's (0.17 s) and skips its on-screen and
            // distance checks. It still respects the other time-scale effects, normal speed and
            // offline play.
            if (Cfg.HitStop.Value && !hitStopping && !slowMoBusy && !finalBusy && Mathf.Abs(Time.timeScale - 1f) < 0.01f && !Online())
            {
                nextHitStop = Time.unscaledTime + 0.9f;
                StartCoroutine(HitStopRoutine(0.17f));
            }
        }

        private void DuelShotV51(out Vector3 pos, out Vector3 look, out int seg)
        {
            DuelShotV51Raw(out pos, out look, out seg);
            // Every raw duel pose is pushed out of the duellists' heads and chests and out of
            // nearby colliders.
            SafeDuelCam(ref pos, look);
        }

        private void DuelShotV51Raw(out Vector3 pos, out Vector3 look, out int seg)
        {
            float now = Time.unscaledTime;
            float elapsed = now - duelPhaseStart;
            switch (duelPhase)
            {
                case 1:
                    StandoffShot52(elapsed, out pos, out look, out seg);
                    return;
                case 101:
                {
                    // Table-driven five-frame standoff. DuelShotV51Raw itself never sets phase
                    // 101, and phase 1 uses StandoffShot52 above instead.
                    float progress = elapsed / Mathf.Max(0.5f, duelStandoffLen);
                    int[] kinds = StandoffKinds[duelTemplate];
                    bool[] onA = StandoffOnA[duelTemplate];
                    float[] ends = StandoffEnds[duelTemplate];
                    int idx = kinds.Length - 1;
                    for (int i = 0; i < kinds.Length; i++)
                    {
                        if (progress < ends[i])
                        {
                            idx = i;
                            break;
                        }
                    }
                    float from = idx > 0 ? ends[idx - 1] : 0f;
                    float t = Mathf.Clamp01((progress - from) / Mathf.Max(0.01f, ends[idx] - from));
                    int kind = kinds[idx];
                    bool useA = onA[idx];
                    seg = 100 + idx;
                    // The final tight-eyes frame is split into five quick cuts alternating between
                    // the duellists. cut = floor(t × 4.99) runs 0 to 4, each cut gets its own
                    // segment id, and t is frozen at 0.5 + 0.1 × cut.
                    if (kind == KEyesTight && idx == kinds.Length - 1)
                    {
                        int cut = (int)(t * 4.99f);
                        useA = (cut % 2 == 0) == useA;
                        seg = 150 + cut;
                        t = 0.5f + 0.5f * (cut / 5f);
                    }
                    // Even frames sit on showSide and odd frames on the other side, and each frame
                    // gets a distinct seed.
                    ShotOf(kind, useA ? duelA : duelB, useA ? duelB : duelA, t, idx % 2 == 0 ? showSide : -showSide,
                        showSeed + idx * 0.17f, out pos, out look, out float fov);
                    fovTarget = fov;
                    rollTarget = 0f;
                    return;
                }
                case 2:
                {
                    seg = 200;
                    // A seed below 0.55 gives the low side view of the charge; otherwise the
                    // camera follows from behind duelA. The camera's progress runs over 2.5 s.
                    ShotOf(showSeed < 0.55f ? KChargeLow : KChargeBehind, duelA, duelB, Mathf.Clamp01(elapsed / 2.5f),
                        showSide, showSeed, out pos, out look, out float fov);
                    fovTarget = fov;
                    return;
                }
                case 3:
                {
                    // Each showcase index has its own segment id, so every entry starts with a
                    // hard cut.
                    seg = 300 + showIdx;
                    // The index is clamped so a list that is past its end or was just rebuilt
                    // never reads out of range.
                    int kind = showList[Mathf.Clamp(showIdx, 0, showList.Count - 1)];
                    float t = Mathf.Clamp01((now - showShotStart) / Mathf.Max(0.1f, showShotLen));
                    ShotOf(kind, showOnA ? duelA : duelB, showOnA ? duelB : duelA, t, showSide, showSeed, out pos, out look, out float fov);
                    fovTarget = fov;
                    return;
                }
                default:
                {
                    seg = 400;
                    // Phase 4 and any other phase film the fallen unit, with its opponent as the
                    // survivor.
                    OverhaulUnit survivor = duelFallen == duelA ? duelB : duelA;
                    ShotOf(KAftermath, duelFallen, survivor, Mathf.Clamp01(elapsed / Mathf.Max(0.5f, showShotLen)),
                        showSide, showSeed, out pos, out look, out float fov);
                    fovTarget = fov;
                    return;
                }
            }
        }

        private static Vector3 HeadOf(OverhaulUnit u) => u.HeadCenterForCam;

        private static Vector3 ChestOf(OverhaulUnit u)
        {
            if (u.torso != null) return u.torso.position;
            // Without a torso, the chest is estimated at 0.4 × scale above the unit's position.
            return u.Position + Vector3.up * 0.4f * u.Scale;
        }

        /// <summary>Camera pose for one showcase shot kind on unit a (facing b), t = 0..1 through the shot.</summary>
        private static void ShotOf(int kind, OverhaulUnit a, OverhaulUnit b, float t, float side, float seed, out Vector3 pos, out Vector3 look, out float fov)
        {
            // Shared frame: fwd is the flat direction from a to b, right is perpendicular to it, s
            // is a's scale, pair is the mean scale, and k is t after SmoothStep.
            Vector3 pa = a.Position;
            Vector3 pb = b.Position;
            Vector3 fwd = OverhaulUnit.Flat(pb - pa);
            float gap = fwd.magnitude;
            fwd = gap > 0.01f ? fwd / gap : Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            float s = a.Scale;
            float pair = 0.5f * (a.Scale + b.Scale);
            Vector3 mid = (pa + pb) * 0.5f;
            float k = Mathf.SmoothStep(0f, 1f, t);

            switch (kind)
            {
                case KProfile:
                    // Profile sits beside the pair, past half the gap, and closes from 1.08 to 0.9
                    // of that distance over the shot.
                    pos = mid + right * side * (gap * 0.55f + 1.5f * pair) * Mathf.Lerp(1.08f, 0.9f, k) + Vector3.up * 0.55f * pair;
                    look = mid + Vector3.up * 0.7f * pair;
                    fov = Mathf.Lerp(40f, 34f, k);
                    return;
                case KWeapon:
                {
                    Rigidbody weapon = a.WeaponRigForCam;
                    // Frames the weapon rig's centre of mass when there is one, else the right
                    // hand, else the chest.
                    Vector3 grip = weapon != null ? weapon.worldCenterOfMass : a.handR != null ? a.handR.position : ChestOf(a);
                    // The camera swings 50 to 110 degrees off the line to the opponent, depending
                    // on the seed, and closes in slightly over the shot.
                    Vector3 dir = Quaternion.AngleAxis(side * Mathf.Lerp(50f, 110f, seed), Vector3.up) * fwd;
                    Vector3 centre = Vector3.Lerp(ChestOf(a), grip, 0.6f);
                    pos = centre + (dir + Vector3.up * 0.25f).normalized * Mathf.Lerp(1.05f, 0.8f, k) * s;
                    look = Vector3.Lerp(grip, centre, 0.25f);
                    fov = 34f;
                    return;
                }
                case KHands:
                {
                    Vector3 handR = a.handR != null ? a.handR.position : ChestOf(a);
                    Vector3 handL = a.handL != null ? a.handL.position : handR;
                    // Frames a point 35% of the way from the right hand to the left, from in front
                    // and off to the side.
                    Vector3 hands = Vector3.Lerp(handR, handL, 0.35f);
                    pos = hands + (fwd * 0.55f + right * side * 0.6f + Vector3.up * 0.08f).normalized * Mathf.Lerp(0.75f, 0.6f, k) * s;
                    look = hands;
                    fov = 32f;
                    return;
                }
                case KLowHero:
                {
                    // Low hero: 25 to 60 degrees off the line to the opponent, at almost ground
                    // height, looking up at the head.
                    Vector3 dir = Quaternion.AngleAxis(side * Mathf.Lerp(25f, 60f, seed), Vector3.up) * fwd;
                    pos = pa + dir * Mathf.Lerp(1.7f, 1.45f, k) * s + Vector3.up * 0.05f * s;
                    look = HeadOf(a) + Vector3.up * 0.05f * s;
                    fov = 44f;
                    return;
                }
                case KOverShoulder:
                    // The camera sits behind and above a's head and looks at b between chest and
                    // head height.
                    pos = HeadOf(a) - fwd * 0.95f * s + right * side * 0.45f * s + Vector3.up * 0.18f * s;
                    look = Vector3.Lerp(ChestOf(b), HeadOf(b), 0.5f);
                    fov = Mathf.Lerp(42f, 37f, k);
                    return;
                case KOverhead:
                {
                    // Overhead rises with the gap and the pair's size, and turns 30 degrees over
                    // the shot.
                    Vector3 dir = Quaternion.AngleAxis(seed * 360f + t * 30f * side, Vector3.up) * Vector3.forward;
                    pos = mid + Vector3.up * (gap * 0.9f + 5f * pair) + dir * 0.9f * pair;
                    look = mid;
                    fov = 45f;
                    return;
                }
                case KFeet:
                    // Feet level, beside the pair, slid along the line between them by the seed.
                    pos = mid + right * side * (gap * 0.45f + 1.3f * pair) + fwd * (seed - 0.5f) * gap * 0.6f + Vector3.up * 0.05f;
                    look = mid + Vector3.up * 0.2f * pair;
                    fov = 50f;
                    return;
                case KDutch:
                    // Dutch angle uses a wide side view; the roll itself comes from rollTarget,
                    // set in NextShowShot.
                    pos = mid + right * side * (gap * 0.9f + 4.2f * pair) * Mathf.Lerp(1f, 0.92f, k) - fwd * (seed - 0.5f) * 2f * pair + Vector3.up * 1.4f * pair;
                    look = mid + Vector3.up * 0.6f * pair;
                    fov = 46f;
                    return;
                case KOrbit:
                {
                    // Orbits a's chest by 75 degrees over the shot, starting at an angle set by
                    // the seed.
                    Vector3 dir = Quaternion.AngleAxis(seed * 360f + t * 75f * side, Vector3.up) * fwd;
                    pos = ChestOf(a) + dir * 2.1f * s + Vector3.up * 0.35f * s;
                    look = ChestOf(a);
                    fov = 40f;
                    return;
                }
                case KEyes:
                case KEyesTight:
                {
                    // Tight framing fits about 1.5 to 1.9 eye spans; the looser one fits 2.3 to
                    // 3.2 head radii and looks slightly below the eyes.
                    fov = kind == KEyesTight ? 24f : 30f;
                    a.EyesForCam(out _, out _, out float eyeSpan);
                    float headR = a.CamHeadRadius;
                    float frame = kind == KEyesTight
                        ? Mathf.Lerp(eyeSpan * 1.9f, eyeSpan * 1.5f, k)
                        : Mathf.Lerp(headR * 3.2f, headR * 2.3f, k);
                    EyeShot(a, right, side, frame, fov, kind == KEyesTight ? 0f : frame * 0.12f, out pos, out look);
                    return;
                }
                case KWide2:
                    pos = mid + right * side * (gap * 0.85f + 3f * pair) * Mathf.Lerp(1.08f, 0.94f, k) + Vector3.up * 0.45f * pair;
                    look = mid + Vector3.up * 0.55f * pair;
                    fov = 42f;
                    return;
                case KChargeLow:
                    pos = mid + right * side * (gap * 0.55f + 2.4f * pair) + Vector3.up * 0.15f * pair;
                    look = mid + Vector3.up * 0.55f * pair;
                    fov = Mathf.Lerp(55f, 60f, k);
                    return;
                case KChargeBehind:
                    pos = pa - fwd * 2.3f * s + right * side * 0.6f * s + Vector3.up * 0.45f * s;
                    look = Vector3.Lerp(ChestOf(b), mid, 0.3f);
                    fov = 52f;
                    return;
                // KAftermath and any other kind. a is the fallen unit and b the survivor.
                default:
                {
                    Vector3 chest = ChestOf(a);
                    // Half the time, while the survivor lives, the camera looks from behind the
                    // body up toward the survivor's head.
                    if (seed < 0.5f && b != null && b.IsAlive)
                    {
                        Vector3 toward = OverhaulUnit.Flat(pb - chest);
                        toward = toward.sqrMagnitude > 0.01f ? toward.normalized : fwd;
                        Vector3 across = Vector3.Cross(Vector3.up, toward);
                        pos = chest - toward * 1.5f * s + across * side * 0.5f * s + Vector3.up * 0.25f * s;
                        look = Vector3.Lerp(chest, HeadOf(b), Mathf.Lerp(0.15f, 0.55f, k));
                        fov = 40f;
                        return;
                    }
                    // Otherwise it circles the body and descends from 1.3 to 0.8 scales high as it
                    // closes in.
                    Vector3 dir = Quaternion.AngleAxis(seed * 360f + t * 40f * side, Vector3.up) * Vector3.forward;
                    pos = chest + dir * Mathf.Lerp(2.2f, 1.6f, k) * s + Vector3.up * Mathf.Lerp(1.3f, 0.8f, k) * s;
                    look = chest;
                    fov = Mathf.Lerp(40f, 33f, k);
                    return;
                }
            }
        }

        private void ApplyRoll(Transform tr, float dt, bool snap)
        {
            // A snap jumps straight to the target roll; otherwise it eases at 4 per second.
            camRoll = snap ? rollTarget : Mathf.Lerp(camRoll, rollTarget, dt * 4f);
            // Near-zero roll leaves the look rotation untouched.
            if (Mathf.Abs(camRoll) <= 0.05f) return;
            Vector3 fwd = tr.forward;
            tr.rotation = Quaternion.LookRotation(fwd, Quaternion.AngleAxis(camRoll, fwd) * Vector3.up);
        }

        /// <summary>
        /// Uses the Cfg52 setting when it exists, falling back to Cfg5, and clamps the result to 3
        /// to 16 s.
        /// </summary>
        private float StandoffLength52 =>
            Mathf.Clamp(Cfg52.DuelStandoffSeconds != null ? Cfg52.DuelStandoffSeconds.Value : Cfg5.DuelStandoffTime.Value, 3f, 16f);

        /// <summary>Distance at which something this tall fills the frame at this FOV, with a little margin.</summary>
        private static float FitDistance(float size, float fov)
        {
            // Distance = size × 0.5 × 1.18 / tan(fov / 2). A 2 m subject at 36 degrees gives 1.18
            // / 0.325 ≈ 3.63 m.
            return size * 0.5f * 1.18f / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
        }

        private void StandoffShot52(float elapsed, out Vector3 pos, out Vector3 look, out int seg)
        {
            // A standoff shorter than 0.5 s is treated as 0.5 s when computing progress.
            float progress = elapsed / Mathf.Max(0.5f, duelStandoffLen);
            // The template is clamped so a stale index cannot read past the tables.
            int template = Mathf.Clamp(duelTemplate, 0, StandoffKinds52.Length - 1);
            int[] kinds = StandoffKinds52[template];
            bool[] onA = StandoffOnA52[template];
            float[] ends = StandoffEnds52[template];
            int idx = kinds.Length - 1;
            for (int i = 0; i < kinds.Length; i++)
            {
                if (progress < ends[i])
                {
                    idx = i;
                    break;
                }
            }
            float from = idx > 0 ? ends[idx - 1] : 0f;
            float t = Mathf.Clamp01((progress - from) / Mathf.Max(0.01f, ends[idx] - from));
            int kind = kinds[idx];
            bool useA = onA[idx];
            seg = 500 + idx;
            // The closing SEyesCut frame is split into four cuts alternating duellists, each with
            // its own segment id. t is remapped to 0.25 to 0.75 inside each cut. At t = 0.6, cut =
            // 2 and the local t becomes 0.4 × 0.5 + 0.25 = 0.45.
            if (kind == SEyesCut)
            {
                int cut = (int)(t * 3.99f);
                useA = (cut % 2 == 0) == useA;
                seg = 550 + cut;
                t = (t * 4f - cut) * 0.5f + 0.25f;
            }

            OverhaulUnit who = useA ? duelA : duelB;
            OverhaulUnit other = useA ? duelB : duelA;
            // Sides alternate frame by frame, and the seed step of 0.23 varies the angles within
            // one standoff.
            float side = idx % 2 == 0 ? showSide : -showSide;
            StandoffFrame(kind, who, other, t, side, showSeed + idx * 0.23f, out pos, out look, out float fov);
            fovTarget = fov;
            rollTarget = 0f;
        }

        private static void StandoffFrame(int kind, OverhaulUnit a, OverhaulUnit b, float t, float side, float seed, out Vector3 pos, out Vector3 look, out float fov)
        {
            Vector3 pa = a.Position;
            Vector3 pb = b.Position;
            Vector3 fwd = OverhaulUnit.Flat(pb - pa);
            float gap = fwd.magnitude;
            fwd = gap > 0.01f ? fwd / gap : Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            // Heights and feet levels let the frames fit whole bodies on uneven ground rather than
            // guessing from scale.
            float heightA = a.CamHeight;
            float heightB = b.CamHeight;
            float tall = Mathf.Max(heightA, heightB);
            float k = Mathf.SmoothStep(0f, 1f, t);
            float feetA = FeetY(a);
            float feetB = FeetY(b);

            switch (kind)
            {
                case SReveal:
                {
                    fov = 38f;
                    Vector3 mid = (pa + pb) * 0.5f;
                    // The reveal distance is the larger of fitting the taller unit and fitting the
                    // gap plus 0.8 of its height at 1.6 times the FOV, so both units and the space
                    // between them fit in frame.
                    float dist = Mathf.Max(FitDistance(tall, fov), FitDistance(gap + tall * 0.8f, fov * 1.6f));
                    float floor = Mathf.Min(feetA, feetB);
                    // Height is measured from the lower pair of feet, not from the midpoint, and
                    // the camera slides slightly along the line between the pair during the shot.
                    pos = mid + right * side * dist + fwd * Mathf.Lerp(-0.22f, 0.22f, k) * Mathf.Max(gap, tall) + Vector3.up * (floor - mid.y + tall * 0.42f);
                    look = new Vector3(mid.x, floor + tall * 0.5f, mid.z);
                    return;
                }
                case SOrbitFull:
                {
                    fov = 36f;
                    float dist = FitDistance(heightA, fov) * 1.05f;
                    // Swings from 70 down to 15 degrees off the line toward the opponent, with a
                    // seed-driven offset of up to ±15 degrees.
                    Vector3 dir = Quaternion.AngleAxis(side * Mathf.Lerp(70f, 15f, k) + (seed - 0.5f) * 30f, Vector3.up) * fwd;
                    pos = new Vector3(pa.x, feetA, pa.z) + dir * dist + Vector3.up * heightA * Mathf.Lerp(0.3f, 0.22f, k);
                    look = new Vector3(pa.x, feetA + heightA * 0.52f, pa.z);
                    return;
                }
                case SWeaponPan:
                {
                    fov = 30f;
                    // With a measurable weapon, the camera travels from 10% to 90% along it, from
                    // grip toward tip.
                    if (WeaponSpan(a, out Vector3 grip, out Vector3 tip, out float thick))
                    {
                        Vector3 span = tip - grip;
                        float len = span.magnitude;
                        Vector3 axis = len > 0.001f ? span / len : Vector3.up;
                        Vector3 at = Vector3.Lerp(grip, tip, Mathf.Lerp(0.1f, 0.9f, k));
                        // The offset is projected off the weapon's axis, so the camera looks
                        // across the blade rather than down its length.
                        Vector3 off = Vector3.ProjectOnPlane(fwd * 0.6f + right * side + Vector3.up * 0.25f, axis).normalized;
                        // Fits 45% of the weapon's length, or six times its thickness, but never
                        // closer than 4 × thickness + 0.25 scale.
                        float dist = Mathf.Max(FitDistance(Mathf.Max(len * 0.45f, thick * 6f), fov), thick * 4f + 0.25f * a.Scale);
                        pos = at + off * dist;
                        look = at;
                        return;
                    }
                    // Without a weapon, the camera frames the right hand, or the chest when there
                    // is no hand.
                    Vector3 hand = a.handR != null ? a.handR.position : ChestOf(a);
                    Vector3 dir = (fwd + right * side * 0.8f + Vector3.up * 0.15f).normalized;
                    pos = hand + dir * Mathf.Lerp(0.95f, 0.8f, k) * a.Scale;
                    look = hand;
                    return;
                }
                case SLowHero:
                {
                    fov = 42f;
                    Vector3 dir = Quaternion.AngleAxis(side * Mathf.Lerp(28f, 42f, seed), Vector3.up) * fwd;
                    // Low hero from ground level, 28 to 42 degrees off the line to the opponent,
                    // closing from 0.92 to 0.8 of the fit distance.
                    float dist = FitDistance(heightA, fov) * Mathf.Lerp(0.92f, 0.8f, k);
                    pos = new Vector3(pa.x, feetA, pa.z) + dir * dist + Vector3.up * heightA * 0.08f;
                    look = new Vector3(pa.x, feetA + heightA * 0.68f, pa.z);
                    return;
                }
                case SFeetTrack:
                {
                    fov = 40f;
                    Vector3 mid = (pa + pb) * 0.5f;
                    // Feet-track fits 55% of the taller unit's height or the half-gap plus 40% of
                    // its height, whichever is larger, and slides along the pair during the shot.
                    float dist = Mathf.Max(FitDistance(tall * 0.55f, fov), gap * 0.45f + tall * 0.4f);
                    float floor = Mathf.Min(feetA, feetB);
                    pos = mid + right * side * dist + fwd * Mathf.Lerp(-0.35f, 0.35f, k) * gap + Vector3.up * (floor - mid.y + tall * 0.1f);
                    look = new Vector3(mid.x, floor + tall * 0.18f, mid.z);
                    return;
                }
                case SEyesSlow:
                case SEyesCut:
                {
                    float headR = a.CamHeadRadius;
                    a.EyesForCam(out _, out _, out float eyeSpan);
                    fov = kind == SEyesCut ? 24f : 28f;
                    // Slow eyes tighten from 3.6 head radii to 1.9 eye spans while the look drop
                    // fades to 0. The cut version holds at 1.45 eye spans.
                    float frame = kind == SEyesCut ? eyeSpan * 1.45f : Mathf.Lerp(headR * 3.6f, eyeSpan * 1.9f, k);
                    float drop = kind == SEyesCut ? 0f : Mathf.Lerp(frame * 0.16f, 0f, k);
                    EyeShot(a, right, side, frame, fov, drop, out pos, out look);
                    return;
                }
                // SOverShoulder and any other kind: the camera sits behind a's head, at least a
                // scale-based minimum away, and looks at b between 50% and 60% of its height.
                default:
                {
                    fov = 40f;
                    Vector3 head = HeadOf(a);
                    float headR = a.CamHeadRadius;
                    pos = head - fwd * Mathf.Max(headR * 4.5f, 0.9f * a.Scale) + right * side * Mathf.Max(headR * 2.6f, 0.45f * a.Scale) + Vector3.up * headR * 0.9f;
                    look = new Vector3(pb.x, feetB + heightB * Mathf.Lerp(0.5f, 0.6f, k), pb.z);
                    return;
                }
            }
        }

        private static float FeetY(OverhaulUnit u)
        {
            Vector3 p = u.Position;
            // Probes from half a scale above the unit down 4 scales; without ground it assumes the
            // feet are 0.9 scales below the position.
            if (BloodFX.GroundBelow(p + Vector3.up * 0.5f * u.Scale, 4f * u.Scale, out Vector3 ground, out _))
                return ground.y;
            return p.y - 0.9f * u.Scale;
        }

        /// <summary>Grip and tip of the unit's weapon along its longest axis; false if it has none worth framing.</summary>
        private static bool WeaponSpan(OverhaulUnit u, out Vector3 grip, out Vector3 tip, out float thick)
        {
            grip = tip = Vector3.zero;
            thick = 0.05f;
            Rigidbody weapon = u.WeaponRigForCam;
            if (weapon == null) return false;

            bool any = false;
            Bounds bounds = default(Bounds);
            // Bounds are the union of the rig's active non-trigger colliders.
            foreach (Collider col in weapon.GetComponentsInChildren<Collider>(false))
            {
                if (col == null || col.isTrigger) continue;
                if (!any)
                {
                    bounds = col.bounds;
                    any = true;
                }
                else bounds.Encapsulate(col.bounds);
            }
            if (!any) return false;

            Transform tr = weapon.transform;
            // World bounds size is turned into the weapon's local frame, so the longest local axis
            // can be chosen as the blade direction.
            Vector3 local = tr.InverseTransformVector(bounds.size);
            local = new Vector3(Mathf.Abs(local.x), Mathf.Abs(local.y), Mathf.Abs(local.z));
            Vector3 axis = local.x >= local.y && local.x >= local.z ? tr.right : local.y >= local.z ? tr.up : tr.forward;
            float length = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            // Thickness is half the smallest world extent, with a 0.02 m floor.
            thick = Mathf.Max(0.02f, Mathf.Min(bounds.size.x, Mathf.Min(bounds.size.y, bounds.size.z)) * 0.5f);

            Vector3 centre = bounds.center;
            Vector3 end1 = centre - axis * length * 0.5f;
            Vector3 end2 = centre + axis * length * 0.5f;
            Vector3 hand = u.handR != null ? u.handR.position : centre;
            // The end nearer the right hand is taken as the grip.
            if ((end1 - hand).sqrMagnitude <= (end2 - hand).sqrMagnitude)
            {
                grip = end1;
                tip = end2;
            }
            else
            {
                grip = end2;
                tip = end1;
            }
            // Weapons shorter than 0.15 scales return false, so the pan shot falls back to the
            // hand.
            return length > 0.15f * u.Scale;
        }

        /// <summary>Keeps close duel cameras out of heads, chests and nearby colliders.</summary>
        private void SafeDuelCam(ref Vector3 pos, Vector3 look)
        {
            if (duelA == null || duelB == null) return;
            PushFromHead(ref pos, look, duelA);
            PushFromHead(ref pos, look, duelB);

            // The clearance radius is 0.1 times the pair's mean scale, clamped to 0.5 to 3.
            float radius = 0.1f * Mathf.Clamp(0.5f * (duelA.Scale + duelB.Scale), 0.5f, 3f);
            // Two passes, because pushing out of one collider can move the camera into another.
            for (int pass = 0; pass < 2; pass++)
            {
                int n = Physics.OverlapSphereNonAlloc(pos, radius, camOverlap, -1, QueryTriggerInteraction.Ignore);
                if (n == 0) break;
                for (int i = 0; i < n; i++)
                {
                    Collider col = camOverlap[i];
                    if (col == null) continue;
                    MeshCollider mesh = col as MeshCollider;
                    // Non-convex mesh colliders are skipped, since Collider.ClosestPoint only
                    // supports convex meshes and primitives.
                    if (mesh != null && !mesh.convex) continue;

                    Vector3 closest = col.ClosestPoint(pos);
                    Vector3 away = pos - closest;
                    float d = away.magnitude;
                    // ClosestPoint returns the point itself when it lies inside the collider, so
                    // an inside camera is pushed out past the bounds along the direction away from
                    // the bounds centre.
                    if (d < 0.0001f)
                    {
                        Vector3 fromCentre = pos - col.bounds.center;
                        Vector3 dir = fromCentre.sqrMagnitude > 0.0001f ? fromCentre.normalized : (pos - look).normalized;
                        pos = col.bounds.center + dir * (col.bounds.extents.magnitude + radius);
                    }
                    else if (d < radius)
                    {
                        pos = closest + away / d * radius;
                    }
                }
            }
        }

        private static void PushFromHead(ref Vector3 pos, Vector3 look, OverhaulUnit u)
        {
            if (u == null || u.torso == null) return;

            Vector3 head = HeadOf(u);
            // The head needs 1.9 head radii plus 0.05 scale of clearance, and the chest 2 radii
            // plus 0.06 scale, measured as distance from each point.
            float headClear = u.CamHeadRadius * 1.9f + 0.05f * u.Scale;
            Vector3 fromHead = pos - head;
            float headDist = fromHead.magnitude;
            if (headDist < headClear)
            {
                // A camera exactly at the head centre is pushed back along the look direction, or
                // straight up when that direction is also zero.
                Vector3 dir = headDist > 0.0001f ? fromHead / headDist : (pos - look).normalized;
                if (dir.sqrMagnitude < 0.0001f) dir = Vector3.up;
                pos = head + dir * headClear;
            }

            Vector3 chest = ChestOf(u);
            float chestClear = u.CamHeadRadius * 2f + 0.06f * u.Scale;
            Vector3 fromChest = pos - chest;
            float chestDist = fromChest.magnitude;
            if (chestDist < chestClear && chestDist > 0.0001f)
                pos = chest + fromChest / chestDist * chestClear;
        }

        internal static bool InDuel(OverhaulUnit u)
        {
            var I = Instance;
            if (I == null || u == null || !I.directing || I.shot != Shot.Duel) return false;
            return I.duelA == u || I.duelB == u;
        }

        /// <summary>Optional key: starts a duel between the unit nearest the screen centre (or cursor) and its
        /// opponent, regardless of distance.</summary>
        private void DuelKeyUpdate()
        {
            // No key is bound when the setting is missing or set to None.
            if (Cfg52.DuelKey == null || Cfg52.DuelKey.Value == KeyCode.None) return;
            if (!Input.GetKeyDown(Cfg52.DuelKey.Value)) return;

            if (!OverhaulManager.InBattle) { OverhaulManager.Toast("Duels work during battle"); return; }
            if (finalBusy) return;

            Camera cam = ActiveCamera;
            if (cam == null) return;

            OverhaulUnit pick = PickDuelist(cam);
            if (pick == null) { OverhaulManager.Toast("No unit on screen to duel"); return; }

            OverhaulUnit opponent = DuelOpponentFor(pick);
            if (opponent == null) { OverhaulManager.Toast("No enemy left for " + OverhaulUnit.Short(pick) + " to duel"); return; }

            if (!directing) StartDirector();
            if (!directing || dirCam == null) return;

            // Both units are forced into the duel with each other before the shot starts, so the
            // standoff's partner check in DuelTick passes.
            pick.ForceDuel(opponent);
            opponent.ForceDuel(pick);
            // Any running duel is torn down first, and the watch lock is cleared so it cannot
            // block the new duel.
            if (shot == Shot.Duel) EndDuelState();
            float now = Time.unscaledTime;
            testLockUntil = 0f;
            nextDuelIntro = now + Mathf.Max(5f, Cfg5.DuelIntroCooldown.Value);
            // The forced flag is held only for the StartDuelShot call, which makes BeginDuel
            // choose a standoff whatever the gap.
            duelForced = true;
            StartDuelShot(pick, opponent, now);
            duelForced = false;
            NewShotCutForDuel();
            OverhaulManager.Toast("Duel: " + OverhaulUnit.Short(pick) + "  vs  " + OverhaulUnit.Short(opponent));
        }

        /// <summary>Who sits nearest the screen centre (or the cursor) right now.</summary>
        private static OverhaulUnit PickDuelist(Camera cam)
        {
            Vector2 centre = new Vector2(0.5f, 0.5f);
            // Mouse position as a 0..1 viewport fraction; the cursor only counts while visible and
            // inside the screen.
            Vector2 mouse = new Vector2(Input.mousePosition.x / Mathf.Max(1f, Screen.width),
                                        Input.mousePosition.y / Mathf.Max(1f, Screen.height));
            bool mouseVisible = Cursor.visible && mouse.x >= 0f && mouse.x <= 1f && mouse.y >= 0f && mouse.y <= 1f;
            OverhaulUnit best = null;
            float bestScore = float.MaxValue;
            for (int i = 0; i < OverhaulUnit.All.Count; i++)
            {
                OverhaulUnit u = OverhaulUnit.All[i];
                if (u == null || !u.IsAlive || u.torso == null || u.data == null || u.unit == null) continue;
                Vector3 v = cam.WorldToViewportPoint(u.torso.position);
                // Skips units behind the camera, closer than 0.3 m, or more than 5% outside the
                // screen.
                if (v.z <= 0.3f || v.x < -0.05f || v.x > 1.05f || v.y < -0.05f || v.y > 1.05f) continue;
                Vector2 p = new Vector2(v.x, v.y);
                float score = (p - centre).magnitude;
                if (mouseVisible)
                {
                    float atCursor = (p - mouse).magnitude;
                    // A unit under the cursor can beat the one at the screen centre. A cursor 0.1
                    // away scores 0.08, against 0.1 for a unit that far from the centre.
                    score = Mathf.Min(score, atCursor * 0.8f);    // hovering a unit is the clearer hint
                }
                // Depth adds 0.0015 per metre, so ties go to the nearer unit.
                score += v.z * 0.0015f;                           // nearer wins, all else equal
                if (score < bestScore) { bestScore = score; best = u; }
            }
            return best;
        }

        /// <summary>The enemy a unit is currently targeting if there is one, else the nearest enemy.</summary>
        private static OverhaulUnit DuelOpponentFor(OverhaulUnit a)
        {
            // Prefers the unit's current target when that is a living enemy on the other team.
            OverhaulUnit target = a.data != null ? OverhaulUnit.For(a.data.targetData) : null;
            if (target != null && target != a && target.IsAlive && target.torso != null && target.unit != null && target.unit.Team != a.unit.Team)
                return target;

            OverhaulUnit best = null;
            float bm = float.MaxValue;
            for (int i = 0; i < OverhaulUnit.All.Count; i++)
            {
                OverhaulUnit o = OverhaulUnit.All[i];
                if (o == null || o == a || !o.IsAlive || o.torso == null || o.unit == null) continue;
                if (o.unit.Team == a.unit.Team) continue;
                // Otherwise picks the nearest living enemy by squared distance, or null when none
                // is left.
                float d = (o.Position - a.Position).sqrMagnitude;
                if (d < bm) { bm = d; best = o; }
            }
            return best;
        }

        private void StartDuelShot(OverhaulUnit a, OverhaulUnit b, float now)
        {
            duelA = a;
            duelB = b;
            duelStart = now;
            duelSeg = -1;
            shot = Shot.Duel;
            subject = a;
            focus = (a.Position + b.Position) * 0.5f;
            shotStart = now;
            // The 3.4 s end and the refocus time are provisional; BeginDuel overwrites both.
            shotEnd = now + 3.4f;
            nextRefocus = shotEnd;
            BeginDuel(a, b, now);
        }

        private void NewShotCutForDuel()
        {
            if (dirCam == null || duelA == null || duelB == null) return;
            // Places the director camera straight on the duel's first frame and records its
            // segment, so Direct does not cut again on the next frame.
            DuelShot(out Vector3 pos, out Vector3 look, out int seg);
            duelSeg = seg;
            pos = Unblock(look, pos);
            dirCam.transform.position = pos;
            dirCam.transform.rotation = Quaternion.LookRotation(look - pos);
            dirCam.fieldOfView = fovTarget;
            camVel = Vector3.zero;
            lookPoint = look;
        }

        private static void EyeShot(OverhaulUnit a, Vector3 sideDir, float side, float frameH, float fov, float lookDrop, out Vector3 pos, out Vector3 look)
        {
            a.EyesForCam(out Vector3 eyes, out Vector3 facing, out _);
            // The view comes from the front, 22% toward the chosen side, with the vertical part
            // reduced to 35% so the camera stays near eye level.
            Vector3 dir = facing + sideDir * side * 0.22f;
            dir = new Vector3(dir.x, dir.y * 0.35f, dir.z);
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : facing;
            float headR = a.CamHeadRadius;
            // Distance that fits the frame height at this FOV, kept at least 1.5 head radii plus a
            // scale margin out so the lens stays outside the head. A 0.3 m frame at 24 degrees
            // gives about 0.71 m.
            float dist = frameH * 0.5f / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            dist = Mathf.Max(dist, headR * 1.5f + 0.04f * a.Scale);
            pos = eyes + dir * dist + Vector3.up * headR * 0.05f;
            look = eyes - Vector3.up * lookDrop;
        }

        private void NearClipTick()
        {
            if (dirCam == null) return;
            // Records the camera's near plane the first time through.
            if (dirNearBase < 0f) dirNearBase = dirCam.nearClipPlane;             // learn the game's own value once
            // Duel close-ups lower the near plane to at most 0.05 so tight eye shots are not
            // clipped; other shots restore the learned value.
            float want = shot == Shot.Duel ? Mathf.Min(dirNearBase, 0.05f) : dirNearBase;
            if (Mathf.Abs(dirCam.nearClipPlane - want) > 0.0001f) dirCam.nearClipPlane = want;
        }

        // ---------------------------------------------------------------
        // Smart director
        // ---------------------------------------------------------------

        private static bool Smart53 => Cfg53.SmartDirector != null && Cfg53.SmartDirector.Value;
        /// <summary>
        /// A missing setting falls back to a smoothing of 1 and to the avoidance, unit-avoidance
        /// and context features being on; SmartDirector itself counts as off when missing.
        /// </summary>
        private static float Smooth53 => Cfg53.DirectorSmoothness != null ? Mathf.Clamp(Cfg53.DirectorSmoothness.Value, 0.3f, 3f) : 1f;
        private static bool AvoidOn => Cfg53.DirectorAvoidance == null || Cfg53.DirectorAvoidance.Value;
        private static bool AvoidUnitsOn => Cfg53.DirectorAvoidUnits == null || Cfg53.DirectorAvoidUnits.Value;
        private static bool ContextOn => Cfg53.DirectorContextShots == null || Cfg53.DirectorContextShots.Value;

        /// <summary>
        /// Subject scale clamped to 0.6 to 4 for framing, and 1 without a subject.
        /// </summary>
        private float SubjectScale => subject != null ? Mathf.Clamp(subject.Scale, 0.6f, 4f) : 1f;

        private void NoteBlast53(Vector3 pos, float damage)
        {
            // Blast weight is damage / 40, clamped to 2 to 8, so 200 damage gives 5, just enough
            // for a crane shot.
            float weight = Mathf.Clamp(damage / 40f, 2f, 8f);
            float now = Time.unscaledTime;
            // The record is replaced when it is over 1.5 s old or the new blast is at least as
            // heavy.
            if (now - bigBlastAt > 1.5f || weight >= bigBlastWeight)
            {
                bigBlastAt = now;
                bigBlastPos = pos;
                bigBlastWeight = weight;
            }
        }

        /// <summary>
        /// Clears every piece of smoothing and avoidance state, so a new shot starts from its own
        /// pose.
        /// </summary>
        private void ResetCam53()
        {
            avYaw = avYawT = avYawVel = 0f;
            avUp = avUpT = avUpVel = 0f;
            avDist = avDistT = 1f;
            avDistVel = 0f;
            baseClearCount = 0;
            avSnapNext = false;
            blockedSince = -1f;
            cutRequested = false;
            anchorInit = false;
            anchorVel = Vector3.zero;
            lookVel = Vector3.zero;
            fovVel = 0f;
            lensPush = lensPushT = lensPushVel = Vector3.zero;
            wideInit = false;
            tgtAnchorVel = Vector3.zero;
            nextAvoidCheck = 0f;
        }

        private void NewShot53(bool cut)
        {
            float now = Time.unscaledTime;
            shotStart = now;
            shotBaseLen = UnityEngine.Random.Range(Cfg.DirectorShotMin.Value, Mathf.Max(Cfg.DirectorShotMin.Value, Cfg.DirectorShotMax.Value));
            shotEnd = now + shotBaseLen;
            focus = HottestPoint();
            // With context shots on, PickSubject53 favours units in action; otherwise the nearest
            // living unit is taken.
            subject = ContextOn ? PickSubject53(focus) : NearestAlive(focus);
            if (subject != null) focus = subject.Position;

            Shot pick = ContextOn ? PickShot53(now) : PickShotRandom53();
            // Shots that frame a subject fall back to an orbit when there is none.
            if ((pick == Shot.Tracking || pick == Shot.LowAngle || pick == ShotOverShoulder) && subject == null) pick = Shot.Orbit;

            SetupShot53(pick, now);
            ResetCam53();
            nextRefocus = now + 0.5f;
            lastSubject53 = subject;
            lastShot53 = pick;

            // Soft transitions stop here; hard cuts also check that the opening view is clear.
            if (!cut || dirCam == null) return;

            // On a hard cut, fall back to other shots if the chosen one opens on a blocked view.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                // A flyby whose path passes through static geometry becomes an orbit.
                if (shot == Shot.Flyby && !FlybyPathClear())
                {
                    SetupShot53(Shot.Orbit, now);
                    ResetCam53();
                }
                // A snapping evaluation updates lastVis for the shot's opening pose.
                Desired53(out _, out _, 0f, true);
                // An opening that is at least half visible is accepted, and so is the fourth
                // attempt.
                if (lastVis >= 0.5f || attempt == 3 || !AvoidOn) break;

                // Fallbacks run orbit, then low angle, then wide. A fallback equal to the current
                // kind becomes wide, and an orbit fallback is raised 2.5 m higher.
                Shot alt = attempt == 0 ? Shot.Orbit : attempt == 1 ? Shot.LowAngle : Shot.Wide;
                if (alt == shot) alt = Shot.Wide;
                SetupShot53(alt, now);
                ResetCam53();
                if (alt == Shot.Orbit) orbitHeight += 2.5f;
            }

            Desired53(out Vector3 pos, out Vector3 look, 0f, true);
            SnapTo53(pos, look);
            // Records the kind actually used after any fallbacks.
            lastShot53 = shot;
        }

        private void SnapTo53(Vector3 pos, Vector3 look)
        {
            Vector3 fwd = look - pos;
            dirCam.transform.position = pos;
            // A zero look vector leaves the rotation unchanged.
            if (fwd.sqrMagnitude > 0.0001f) dirCam.transform.rotation = Quaternion.LookRotation(fwd);
            dirCam.fieldOfView = fovTarget;
            camVel = Vector3.zero;
            lookVel = Vector3.zero;
            fovVel = 0f;
            lookPoint = look;
            ApplyRoll(dirCam.transform, 0f, true);
        }

        /// <summary>
        /// Same weights and repeat rule as the classic picker, measured against lastShot53.
        /// </summary>
        private Shot PickShotRandom53()
        {
            float r = UnityEngine.Random.value;
            Shot pick = r < 0.3f ? Shot.Orbit : r < 0.55f ? Shot.Tracking : r < 0.72f ? Shot.LowAngle : r < 0.86f ? Shot.Flyby : Shot.Wide;
            if (pick == lastShot53 && UnityEngine.Random.value < 0.6f) pick = (Shot)(((int)pick + 1) % 5);
            return pick;
        }

        /// <summary>Chooses a shot that suits what the subject is doing: crane after a big blast, over-shoulder when
        /// engaged, tracking when running, and so on.</summary>
        private Shot PickShot53(float now)
        {
            // A blast of weight 5 or more within the last 2.5 s gives a crane shot (70%) or a wide
            // (30%), at most once every 12 s.
            if (now - bigBlastAt < 2.5f && bigBlastWeight >= 5f && now - lastCraneAt > 12f && OverhaulManager.Moments.Count > 0)
            {
                lastCraneAt = now;
                focus = bigBlastPos;
                // The crane shot re-centres on the blast and prefers a subject near it, keeping
                // the old subject if none is found.
                subject = PickSubject53(bigBlastPos) ?? subject;
                return UnityEngine.Random.value < 0.7f ? ShotCrane : Shot.Wide;
            }

            if (subject == null) return UnityEngine.Random.value < 0.6f ? Shot.Orbit : Shot.Wide;

            OverhaulUnit target = subject.data != null ? OverhaulUnit.For(subject.data.targetData) : null;
            bool hasTarget = target != null && target.IsAlive && target.torso != null;
            // Close means within 4 scales plus 3 m of the subject's target.
            bool close = hasTarget && subject.data.distanceToTarget < 4f * subject.Scale + 3f;
            bool ranged = subject.brain.IsRanged;
            float speed = subject.torso != null ? OverhaulUnit.Flat(subject.torso.velocity).magnitude : 0f;
            float r = UnityEngine.Random.value;

            Shot pick;
            // Priority: burning, then close combat, then ranged with a target, then fast movement
            // over 2.5 m/s, else the random picker. In close combat, r = 0.5 gives an orbit.
            if (subject.V5Burning)
                pick = r < 0.4f ? Shot.Tracking : r < 0.7f ? Shot.LowAngle : Shot.Orbit;
            else if (close)
                pick = r < 0.35f ? ShotOverShoulder : r < 0.6f ? Shot.Orbit : r < 0.8f ? Shot.LowAngle : Shot.Tracking;
            else if (hasTarget && ranged)
                pick = r < 0.45f ? ShotOverShoulder : r < 0.65f ? Shot.Tracking : r < 0.85f ? Shot.Orbit : Shot.Flyby;
            else if (speed > 2.5f)
                pick = r < 0.5f ? Shot.Tracking : r < 0.75f ? Shot.Flyby : Shot.Orbit;
            else
                pick = PickShotRandom53();

            // The same shot on the same subject is swapped 70% of the time, orbit for low angle
            // and anything else for orbit.
            if (pick == lastShot53 && subject == lastSubject53 && UnityEngine.Random.value < 0.7f)
                pick = pick == Shot.Orbit ? Shot.LowAngle : Shot.Orbit;
            return pick;
        }

        /// <summary>Scores units near a point: engaged, recently hit or burning units win, the last subject loses.</summary>
        private OverhaulUnit PickSubject53(Vector3 p)
        {
            near.Clear();
            // Candidates come from 14 m around the point; with none, it falls back to the nearest
            // living unit anywhere.
            OverhaulManager.Query(p, 14f, near);
            if (near.Count == 0) return NearestAlive(p);

            OverhaulUnit best = null;
            float bestScore = float.MinValue;
            for (int i = 0; i < near.Count; i++)
            {
                OverhaulUnit u = near[i];
                if (u == null || !u.IsAlive || u.torso == null || u.data == null) continue;
                // A close engaged unit hit within 2 s scores 1 + 2.5 + 1.5 = 5, minus 1 per 14 m
                // from the point, plus up to 1.2 of random.
                float score = 1f;
                if (u.DebugHasTarget && u.data.distanceToTarget < 4f * u.Scale + 3f) score += 2.5f;
                else if (u.DebugHasTarget && u.brain.IsRanged) score += 1.2f;
                if (u.SecondsSinceHit53 < 2f) score += 1.5f;
                if (u.V5Burning) score += 2f;
                // The last subject loses 1.2 points, so the camera tends to move to someone else.
                if (u == lastSubject53) score -= 1.2f;
                score -= Vector3.Distance(u.torso.position, p) / 14f;
                score += UnityEngine.Random.Range(0f, 1.2f);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = u;
                }
            }
            return best ?? NearestAlive(p);
        }

        private void SetupShot53(Shot s, float now)
        {
            shot = s;
            orbitAngle = UnityEngine.Random.Range(0f, 360f);
            orbitRadius = UnityEngine.Random.Range(5f, 9f);
            orbitHeight = UnityEngine.Random.Range(1.2f, 3.2f);
            // Smart orbits turn at 6 to 12 degrees per second, slightly slower than classic ones.
            orbitSpeed = UnityEngine.Random.Range(6f, 12f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            // Side for tracking and over-shoulder shots, drawn fresh for each shot.
            shotSide = UnityEngine.Random.value < 0.5f ? -1f : 1f;

            shoulderTarget = subject != null && subject.data != null ? OverhaulUnit.For(subject.data.targetData) : null;
            if (shoulderTarget != null && shoulderTarget.torso != null) tgtAnchor = shoulderTarget.torso.position;

            // The smoothed heading starts from where the subject faces, falling back to world
            // forward when that is flat or zero.
            if (subject != null && subject.data != null && subject.data.characterForwardObject != null)
            {
                smFwd = OverhaulUnit.Flat(subject.data.characterForwardObject.forward).normalized;
                if (smFwd.sqrMagnitude < 0.5f) smFwd = Vector3.forward;
            }

            Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            flyFrom = focus + dir * 12f + Vector3.Cross(Vector3.up, dir) * 4f + Vector3.up * UnityEngine.Random.Range(1.5f, 4f);
            flyTo = focus - dir * 12f + Vector3.Cross(Vector3.up, dir) * 4f + Vector3.up * UnityEngine.Random.Range(1.5f, 4f);

            if (s == ShotCrane)
            {
                // 75% of crane shots rise from 0.8 m to 8 to 12 m while widening from 6 to 14 m.
                // The rest descend from that height to 1.6 m while closing from 14 to 7 m.
                bool rising = UnityEngine.Random.value < 0.75f;
                craneFrom = rising ? 0.8f : UnityEngine.Random.Range(8f, 12f);
                craneTo = rising ? UnityEngine.Random.Range(8f, 12f) : 1.6f;
                craneR0 = rising ? 6f : 14f;
                craneR1 = rising ? 14f : 7f;
                orbitSpeed *= 0.5f;
                // Crane shots last at least 5 s and orbit at half speed.
                shotEnd = Mathf.Max(shotEnd, now + 5f);
            }

            fovTarget = s == Shot.Wide ? 42f
                      : s == ShotCrane ? 48f
                      : s == ShotOverShoulder ? 44f
                      : s == Shot.Tracking ? 52f
                      : s == Shot.Orbit ? 46f
                      : 50f;
        }

        private bool FlybyPathClear()
        {
            // Seven evenly spaced points along the flyby line must be clear of static geometry
            // within 0.4 m, with clear segments between them.
            for (int i = 0; i <= 6; i++)
            {
                Vector3 p = Vector3.Lerp(flyFrom, flyTo, i / 6f);
                if (InsideStatic(p, 0.4f)) return false;
                if (i > 0 && StaticBetween(Vector3.Lerp(flyFrom, flyTo, (i - 1) / 6f), p, false)) return false;
            }
            return true;
        }

        private void Direct53(float dt, float now)
        {
            float smooth = Smooth53;

            // A dead subject cuts subject-framing shots short to at most 1.6 s more.
            if (subject != null && !subject.IsAlive && (shot == Shot.Tracking || shot == Shot.LowAngle || shot == ShotOverShoulder) && shotEnd - now > 1.6f)
                shotEnd = now + 1.6f;

            // If the over-shoulder target dies, the shot looks toward the subject's next living
            // target.
            if (shot == ShotOverShoulder && (shoulderTarget == null || !shoulderTarget.IsAlive)
                && subject != null && subject.IsAlive && subject.data != null)
            {
                OverhaulUnit target = OverhaulUnit.For(subject.data.targetData);
                if (target != null && target.IsAlive && target.torso != null) shoulderTarget = target;
            }

            HoldAction53(now);

            // Without a subject, orbit and flyby focus drifts toward the hottest action within 15
            // m, checked every 0.5 s.
            if (subject == null && unscaledRefocusDue(now) && (shot == Shot.Orbit || shot == Shot.Flyby))
            {
                Vector3 hot = HottestPoint();
                if ((hot - focus).sqrMagnitude < 225f)
                    focus = Vector3.SmoothDamp(focus, hot, ref focusVel, 1.2f, 20f, 0.5f);
            }

            Desired53(out Vector3 pos, out Vector3 look, Time.deltaTime > 0f ? dt : 0f, false);

            // A long block requested in EvaluateAvoid becomes a hard cut, no more than once per
            // 1.2 s.
            if (cutRequested && now >= cutCooldownUntil)
            {
                cutCooldownUntil = now + 1.2f;
                NewShot(true);
                return;
            }

            Transform tr = dirCam.transform;
            Vector3 from = tr.position;
            // A jump of over 30 m (900 squared) would sweep across the map, so the camera snaps
            // instead.
            if ((pos - from).sqrMagnitude > 900f)
            {
                SnapTo53(pos, look);
                NearClipTick();
                return;
            }

            // Per-shot position lag in seconds, scaled by the smoothness setting.
            float lag = shot == Shot.Tracking ? 0.35f
                      : shot == ShotOverShoulder ? 0.3f
                      : shot == Shot.Wide ? 0.8f
                      : shot == Shot.Flyby ? 0.3f
                      : shot == ShotCrane ? 0.55f
                      : 0.5f;

            // catch up faster when the subject is slipping out of frame
            float catchUp = 1f;
            // Subject-framing shots chase 2.2 times faster (lag × 0.45) when the subject nears the
            // frame edge or goes behind the camera.
            if (subject != null && subject.torso != null && (shot == Shot.Tracking || shot == ShotOverShoulder || shot == Shot.LowAngle))
            {
                Vector3 v = dirCam.WorldToViewportPoint(subject.torso.position);
                if (v.z <= 0f || v.x < 0.08f || v.x > 0.92f || v.y < 0.06f || v.y > 0.94f) catchUp = 0.45f;
            }

            Vector3 next = Vector3.SmoothDamp(from, pos, ref camVel, lag * smooth * catchUp, 45f, dt);
            // If easing would carry the camera through a wall, it snaps to the target pose
            // instead. Terrain is ignored for this test.
            if (AvoidOn && (next - from).sqrMagnitude > 1e-06f && StaticBetween(from, next, true))
            {
                SnapTo53(pos, look);
                NearClipTick();
                return;
            }

            tr.position = next;
            // The look point has its own 0.24 s lag, so the camera turns smoothly even when the
            // target moves suddenly.
            lookPoint = Vector3.SmoothDamp(lookPoint, look, ref lookVel, 0.24f * smooth * catchUp, float.PositiveInfinity, dt);
            Vector3 fwd = lookPoint - tr.position;
            if (fwd.sqrMagnitude > 0.0001f)
                tr.rotation = Quaternion.Slerp(tr.rotation, Quaternion.LookRotation(fwd), Mathf.Clamp01(dt * 10f / smooth));
            ApplyRoll(tr, dt, false);
            dirCam.fieldOfView = Mathf.SmoothDamp(dirCam.fieldOfView, fovTarget - slowMoBlend * 6f, ref fovVel, 0.6f * smooth, 60f, dt);
            NearClipTick();
        }

        private bool unscaledRefocusDue(float now)
        {
            // Returns true at most once per 0.5 s and moves the next due time as a side effect.
            if (now < nextRefocus) return false;
            nextRefocus = now + 0.5f;
            return true;
        }

        /// <summary>Stretches a shot that is about to end while its subject is in the thick of it.</summary>
        private void HoldAction53(float now)
        {
            if (Cfg53.DirectorHoldAction == null || !Cfg53.DirectorHoldAction.Value) return;
            // Acts only in the last 0.3 s of a shot, and never on crane, flyby or wide shots.
            if (shotEnd - now > 0.3f || shot == ShotCrane || shot == Shot.Flyby || shot == Shot.Wide) return;
            // The subject must be alive and at least 75% visible, and the shot must have run less
            // than 1.8 times its drawn length.
            if (subject == null || !subject.IsAlive || subject.data == null || lastVis < 0.75f || now - shotStart > shotBaseLen * 1.8f) return;

            // Close combat, a hit within the last second, or burning each add 1.2 s.
            if ((subject.DebugHasTarget && subject.data.distanceToTarget < 4f * subject.Scale + 3f)
                || subject.SecondsSinceHit53 < 1f || subject.V5Burning)
                shotEnd = now + 1.2f;
        }

        private void Desired53(out Vector3 pos, out Vector3 look, float dt, bool snapAvoid)
        {
            float smooth = Smooth53;
            Vector3 raw = subject != null && subject.torso != null ? subject.torso.position : focus;
            // The anchor resets onto the subject when the subject changes or jumps more than 8 m
            // (64 squared); otherwise it trails with a 0.28 s lag.
            if (!anchorInit || anchorFor != subject || (raw - anchor).sqrMagnitude > 64f)
            {
                anchor = raw;
                anchorVel = Vector3.zero;
                anchorFor = subject;
                anchorInit = true;
            }
            else
            {
                anchor = Vector3.SmoothDamp(anchor, raw, ref anchorVel, 0.28f * smooth, float.PositiveInfinity, dt);
            }

            float s = SubjectScale;
            Vector3 at = subject != null ? anchor : focus;

            switch (shot)
            {
                case Shot.Tracking:
                {
                    Vector3 heading = SubjectHeading();
                    // Tracking follows the smoothed heading, so the camera does not whip round
                    // when the subject turns. A dt of 0 takes the heading at once.
                    smFwd = dt > 0f ? Vector3.Slerp(smFwd, heading, Mathf.Clamp01(dt * 1.3f / smooth)) : heading;
                    smFwd = OverhaulUnit.Flat(smFwd);
                    smFwd = smFwd.sqrMagnitude > 0.0001f ? smFwd.normalized : Vector3.forward;
                    Vector3 right = Vector3.Cross(Vector3.up, smFwd);
                    pos = at + (-smFwd * 3.8f + right * 1.6f * shotSide) * s + Vector3.up * 1.2f * s;
                    look = at + smFwd * 2f * s + Vector3.up * 0.3f * s;
                    break;
                }
                case Shot.LowAngle:
                {
                    orbitAngle += orbitSpeed * 0.4f * dt;
                    Vector3 dir = Quaternion.Euler(0f, orbitAngle, 0f) * Vector3.forward;
                    pos = at + dir * 4.5f * s + Vector3.up * 0.35f;
                    look = at + Vector3.up * 0.9f * s;
                    break;
                }
                case Shot.Wide:
                {
                    Vector3 centre = OverhaulManager.BattleCenter(out int n);
                    if (n == 0) centre = focus;
                    // The wide shot's centre starts on the battle centroid and then trails it at
                    // most 15 m/s, so the view stays calm as the battle shifts.
                    if (!wideInit)
                    {
                        wideCenter = centre;
                        wideCenterVel = Vector3.zero;
                        wideInit = true;
                    }
                    else
                    {
                        wideCenter = Vector3.SmoothDamp(wideCenter, centre, ref wideCenterVel, 1.5f * smooth, 15f, dt);
                    }
                    orbitAngle += orbitSpeed * 0.3f * dt;
                    Vector3 dir = Quaternion.Euler(0f, orbitAngle, 0f) * Vector3.forward;
                    pos = wideCenter + dir * 24f + Vector3.up * 13f;
                    look = wideCenter;
                    break;
                }
                case Shot.Flyby:
                {
                    float k = Mathf.Clamp01((Time.unscaledTime - shotStart) / Mathf.Max(0.1f, shotEnd - shotStart));
                    pos = Vector3.Lerp(flyFrom, flyTo, Mathf.SmoothStep(0f, 1f, k));
                    // Flyby looks at the subject only while it stays within 10 m of the focus;
                    // otherwise it looks at the focus.
                    Vector3 target = subject != null && (anchor - focus).sqrMagnitude < 100f ? anchor : focus;
                    look = target + Vector3.up * 0.8f;
                    break;
                }
                case ShotOverShoulder:
                {
                    // Without a target, the over-shoulder shot looks 6 m ahead along the subject's
                    // heading.
                    if (shoulderTarget != null && shoulderTarget.torso != null)
                        tgtAnchor = Vector3.SmoothDamp(tgtAnchor, shoulderTarget.torso.position, ref tgtAnchorVel, 0.3f * smooth, float.PositiveInfinity, dt);
                    else
                        tgtAnchor = at + SubjectHeading() * 6f;
                    Vector3 toward = OverhaulUnit.Flat(tgtAnchor - at);
                    float d = toward.magnitude;
                    toward = d > 0.05f ? toward / d : SubjectHeading();
                    Vector3 right = Vector3.Cross(Vector3.up, toward);
                    // The camera sits 2.1 scales behind and 0.85 to the side, and looks 70% of the
                    // way toward the target.
                    pos = at - toward * 2.1f * s + right * 0.85f * s * shotSide + Vector3.up * 1.05f * s;
                    look = Vector3.Lerp(at, tgtAnchor, 0.7f) + Vector3.up * 0.55f * s;
                    break;
                }
                case ShotCrane:
                {
                    // Crane progress is a SmoothStep over the shot's length, lifting or lowering
                    // the camera and sliding the look point down from 1.2 m to 0.2 m.
                    float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.unscaledTime - shotStart) / Mathf.Max(0.1f, shotEnd - shotStart)));
                    orbitAngle += orbitSpeed * 0.5f * dt;
                    Vector3 dir = Quaternion.Euler(0f, orbitAngle, 0f) * Vector3.forward;
                    pos = focus + dir * Mathf.Lerp(craneR0, craneR1, k) + Vector3.up * Mathf.Lerp(craneFrom, craneTo, k);
                    look = focus + Vector3.up * Mathf.Lerp(1.2f, 0.2f, k);
                    break;
                }
                default:
                {
                    orbitAngle += orbitSpeed * dt;
                    Vector3 dir = Quaternion.Euler(0f, orbitAngle, 0f) * Vector3.forward;
                    // Orbit radius and height grow with the square root of scale, so a 4× unit
                    // gets 2× the orbit. The orbit centres on the anchor only while that stays
                    // within 12 m of focus.
                    Vector3 centre = subject != null && (anchor - focus).sqrMagnitude < 144f ? anchor : focus;
                    float root = Mathf.Sqrt(s);
                    pos = centre + dir * orbitRadius * root + Vector3.up * orbitHeight * root;
                    look = centre + Vector3.up * 0.6f * s;
                    break;
                }
            }

            // Kept at least 0.4 m above ground before avoidance.
            pos = ClampAboveGround(pos, 0.4f);
            // The guard point is what avoidance keeps visible: the centroid for wide, a point
            // above the blast for crane, otherwise the subject's anchor.
            Vector3 guard = shot == Shot.Wide ? look
                          : shot == ShotCrane ? focus + Vector3.up * 0.8f
                          : subject != null ? anchor + Vector3.up * 0.3f * s
                          : look;
            pos = Avoid53(guard, pos, dt, snapAvoid);
        }

        private Vector3 SubjectHeading()
        {
            if (subject == null) return smFwd;
            if (subject.torso != null)
            {
                Vector3 vel = OverhaulUnit.Flat(subject.torso.velocity);
                // Movement over 1.5 m/s (2.25 squared) gives the heading; otherwise the facing;
                // otherwise the last smoothed heading.
                if (vel.sqrMagnitude > 2.25f) return vel.normalized;
            }
            if (subject.data != null && subject.data.characterForwardObject != null)
            {
                Vector3 fwd = OverhaulUnit.Flat(subject.data.characterForwardObject.forward);
                if (fwd.sqrMagnitude > 0.01f) return fwd.normalized;
            }
            return smFwd;
        }

        /// <summary>Alternative camera offsets (yaw around the subject, lift, pull-in), cheapest first.</summary>
        private static void BuildCands()
        {
            // Built once. 11 yaws × 3 lifts × 3 distances, minus the unchanged pose, gives 98
            // candidates.
            if (avCands != null) return;
            var list = new List<AvCand>();
            float[] yaws = { 0f, 25f, -25f, 50f, -50f, 80f, -80f, 120f, -120f, 160f, -160f };
            float[] ups = { 0f, 1.6f, 3.6f };
            float[] dists = { 1f, 0.7f, 0.45f };
            foreach (float yaw in yaws)
            {
                foreach (float up in ups)
                {
                    foreach (float dist in dists)
                    {
                        if (yaw == 0f && up == 0f && dist == 1f) continue;
                        list.Add(new AvCand
                        {
                            yaw = yaw,
                            up = up,
                            dist = dist,
                            cost = Mathf.Abs(yaw) / 180f * 1.1f + up / 3.6f * 0.55f + (1f - dist) * 1.2f,
                        });
                    }
                }
            }
            // Sorted cheapest first, so the search tries the least disruptive changes before
            // larger ones.
            list.Sort((x, y) => x.cost.CompareTo(y.cost));
            avCands = list.ToArray();
        }

        private Vector3 ApplyAv(Vector3 look, Vector3 rel, float yaw, float up, float dist)
        {
            // Turns the camera's offset around the look point, scales it, and adds lift scaled by
            // subject size before clamping to ground.
            Vector3 offset = Quaternion.Euler(0f, yaw, 0f) * rel * dist;
            offset.y += up * SubjectScale;
            return ClampAboveGround(look + offset, 0.4f);
        }

        private Vector3 Avoid53(Vector3 look, Vector3 pos, float dt, bool snap)
        {
            Vector3 rel = pos - look;
            // With avoidance off, only the plain wall pull-in applies, and the view counts as
            // fully visible.
            if (!AvoidOn)
            {
                lastVis = 1f;
                return Unblock(look, pos);
            }

            float now = Time.unscaledTime;
            // A full evaluation runs every 0.12 s, or at once on a snap.
            if (snap || now >= nextAvoidCheck)
            {
                nextAvoidCheck = now + 0.12f;
                EvaluateAvoid(look, rel, now);
            }

            // Snaps apply the targets instantly; otherwise yaw, lift and distance ease toward
            // them, and nothing moves when dt is 0 without a snap.
            if (snap || avSnapNext)
            {
                avSnapNext = false;
                avYaw = avYawT;
                avUp = avUpT;
                avDist = avDistT;
                avYawVel = avUpVel = avDistVel = 0f;
            }
            else if (dt > 0f)
            {
                float smooth = Smooth53;
                avYaw = Mathf.SmoothDampAngle(avYaw, avYawT, ref avYawVel, 0.6f * smooth, 160f, dt);
                avUp = Mathf.SmoothDamp(avUp, avUpT, ref avUpVel, 0.55f * smooth, 10f, dt);
                avDist = Mathf.SmoothDamp(avDist, avDistT, ref avDistVel, 0.55f * smooth, 3f, dt);
            }

            Vector3 cam = ApplyAv(look, rel, avYaw, avUp, avDist);
            LensPush(cam, dt, snap);
            cam += lensPush;
            // If the lens push leaves the camera inside static geometry, the wall pull-in runs
            // once more.
            if (InsideStatic(cam, 0.25f)) cam = Unblock(look, cam);
            return cam;
        }

        private void EvaluateAvoid(Vector3 look, Vector3 rel, float now)
        {
            BuildCands();
            float s = SubjectScale;

            // First checks whether the unmodified pose is at least 85% visible.
            float baseVis = Visibility(look, ApplyAv(look, rel, 0f, 0f, 1f), s);
            if (baseVis >= 0.85f)
            {
                baseClearCount++;
                bool atBase = avYawT == 0f && avUpT == 0f && avDistT == 1f;
                // Goes back to the base pose only when it is already there, or after three clear
                // checks in a row with no wall between the camera and the base pose.
                if (atBase || (baseClearCount >= 3 && (dirCam == null || !StaticBetween(dirCam.transform.position, ApplyAv(look, rel, 0f, 0f, 1f), false))))
                {
                    avYawT = 0f;
                    avUpT = 0f;
                    avDistT = 1f;
                    lastVis = baseVis;
                    blockedSince = -1f;
                    return;
                }
            }
            else
            {
                baseClearCount = 0;
            }

            float curVis = Visibility(look, ApplyAv(look, rel, avYawT, avUpT, avDistT), s);
            // A current offset that still shows 75% is kept, which avoids hopping between
            // candidates.
            if (curVis >= 0.75f)
            {
                lastVis = curVis;
                blockedSince = -1f;
                return;
            }

            float best = curVis;
            float bestYaw = avYawT;
            float bestUp = avUpT;
            float bestDist = avDistT;
            // Tries at most the 48 cheapest candidates, skipping any inside static geometry.
            int tries = Mathf.Min(avCands.Length, 48);
            for (int i = 0; i < tries; i++)
            {
                AvCand c = avCands[i];
                Vector3 p = ApplyAv(look, rel, c.yaw, c.up, c.dist);
                if (InsideStatic(p, 0.3f)) continue;
                float vis = Visibility(look, p, s);
                // A candidate must beat the best so far by 0.05, and the search stops at the first
                // one 85% visible.
                if (vis > best + 0.05f)
                {
                    best = vis;
                    bestYaw = c.yaw;
                    bestUp = c.up;
                    bestDist = c.dist;
                    if (vis >= 0.85f) break;
                }
            }

            // If the new offset lies behind a wall from where the camera is now, the next Avoid53
            // snaps to it rather than sweeping through the wall.
            if ((bestYaw != avYawT || bestUp != avUpT || bestDist != avDistT)
                && dirCam != null && StaticBetween(dirCam.transform.position, ApplyAv(look, rel, bestYaw, bestUp, bestDist), false))
                avSnapNext = true;

            avYawT = bestYaw;
            avUpT = bestUp;
            avDistT = bestDist;
            lastVis = best;

            // Below 50% visibility for more than 0.7 s requests a cut, except during duels.
            if (best < 0.5f)
            {
                if (blockedSince < 0f) blockedSince = now;
                else if (now - blockedSince > 0.7f && shot != Shot.Duel) cutRequested = true;
            }
            else
            {
                blockedSince = -1f;
            }
        }

        /// <summary>0..1 how much of the subject the camera sees, from five weighted rays.</summary>
        private float Visibility(Vector3 look, Vector3 cam, float scale)
        {
            Vector3 rel = cam - look;
            // A camera within 0.1 m of the look point counts as fully visible.
            if (rel.sqrMagnitude < 0.01f) return 1f;
            Vector3 right = Vector3.Cross(Vector3.up, rel).normalized;
            float blocked = 0f;
            float total = 0f;
            for (int i = 0; i < 5; i++)
            {
                Vector3 probe;
                switch (i)
                {
                    case 0: probe = look; break;
                    case 1: probe = look + Vector3.up * 0.5f * scale; break;
                    case 2: probe = look - Vector3.up * 0.45f * scale; break;
                    case 3: probe = look + right * 0.45f * scale; break;
                    default: probe = look - right * 0.45f * scale; break;
                }
                // Five probes around the subject, with the centre counting double out of a total
                // weight of 6. A fully blocked centre with clear edges gives 1 - 2 / 6 ≈ 0.67.
                float weight = i == 0 ? 2f : 1f;
                total += weight;
                blocked += weight * RayBlock(probe, cam);
            }
            return 1f - blocked / total;
        }

        private float RayBlock(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            float len = d.magnitude;
            if (len < 0.05f) return 0f;

            int n = Physics.RaycastNonAlloc(from, d / len, visHits, len, -5, QueryTriggerInteraction.Ignore);
            float block = 0f;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = visHits[i];
                Collider col = h.collider;
                // Hits within 0.15 m of the probe are ignored, since they are usually the
                // subject's own body.
                if (col == null || h.distance < 0.15f) continue;
                Rigidbody rb = col.attachedRigidbody;
                // Static geometry blocks the ray completely, and the scan stops there.
                if (rb == null) return 1f;

                OverhaulUnit owner = UnitSplatter.OwnerOf(rb);
                if (owner == null)
                {
                    // Large loose objects over 1.2 m in extent count as 80% blocking; smaller ones
                    // are ignored.
                    if (col.bounds.extents.magnitude > 1.2f) block = Mathf.Max(block, 0.8f);
                }
                else if (AvoidUnitsOn && owner != subject && owner != shoulderTarget && owner != duelA && owner != duelB)
                {
                    // Units other than the subject, the shoulder target and the duellists block
                    // 55%, or 80% when within 1.2 m of the camera end.
                    block = Mathf.Max(block, h.distance > len - 1.2f ? 0.8f : 0.55f);
                }
            }
            return block;
        }

        /// <summary>Static geometry between two points, checked from both ends.</summary>
        private static bool StaticBetween(Vector3 a, Vector3 b, bool ignoreTerrain = false)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            if (len < 0.01f) return false;

            // Casts from both ends, because a ray that starts inside a collider does not report
            // that collider.
            int n = Physics.RaycastNonAlloc(a, d / len, visHits, len, -5, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider col = visHits[i].collider;
                if (col != null && col.attachedRigidbody == null && (!ignoreTerrain || !(col is TerrainCollider)))
                    return true;
            }

            n = Physics.RaycastNonAlloc(b, -d / len, visHits, len, -5, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider col = visHits[i].collider;
                if (col != null && col.attachedRigidbody == null && (!ignoreTerrain || !(col is TerrainCollider)))
                    return true;
            }
            return false;
        }

        private static bool InsideStatic(Vector3 p, float r)
        {
            // Static colliders count, terrain does not, so low shots over the ground are allowed.
            int n = Physics.OverlapSphereNonAlloc(p, r, lensOverlap, -5, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider col = lensOverlap[i];
                if (col != null && col.attachedRigidbody == null && !(col is TerrainCollider)) return true;
            }
            return false;
        }

        private static Vector3 ClampAboveGround(Vector3 p, float clearance)
        {
            // Probes from 3 m above the point down 60 m.
            if (BloodFX.GroundBelow(p + Vector3.up * 3f, 60f, out Vector3 ground, out _) && p.y < ground.y + clearance)
                p.y = ground.y + clearance;
            return p;
        }

        /// <summary>Nudges the lens away from unit bodies right in front of it.</summary>
        private void LensPush(Vector3 cam, float dt, bool snap)
        {
            lensPushT = Vector3.zero;
            if (AvoidUnitsOn)
            {
                float reach = 0.75f;
                int n = Physics.OverlapSphereNonAlloc(cam, reach, lensOverlap, -5, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    Collider col = lensOverlap[i];
                    // Only bodies that belong to units push the lens. In duel shots the two
                    // duellists are exempt, since those shots frame them up close.
                    if (col == null || col.attachedRigidbody == null) continue;
                    OverhaulUnit owner = UnitSplatter.OwnerOf(col.attachedRigidbody);
                    if (owner == null) continue;
                    if (shot == Shot.Duel && (owner == duelA || owner == duelB)) continue;

                    // Non-convex mesh colliders cannot give a closest point, so their bounds
                    // centre is used instead.
                    Vector3 closest = col.bounds.center;
                    MeshCollider mesh = col as MeshCollider;
                    if (mesh == null || mesh.convex) closest = col.ClosestPoint(cam);
                    Vector3 away = cam - closest;
                    float d = away.magnitude;
                    Vector3 dir = d > 0.001f ? away / d : Vector3.up;
                    // The push points away from the body and tilts upward, at 1.4 × (0.75 -
                    // distance). A body 0.25 m away pushes 0.7 m.
                    dir = (dir + Vector3.up * 0.6f).normalized;
                    lensPushT += dir * Mathf.Max(0f, reach - d) * 1.4f;
                }
                // The combined push is capped at 2 m.
                lensPushT = Vector3.ClampMagnitude(lensPushT, 2f);
            }

            if (snap)
            {
                lensPush = lensPushT;
                lensPushVel = Vector3.zero;
                return;
            }
            if (dt > 0f)
                lensPush = Vector3.SmoothDamp(lensPush, lensPushT, ref lensPushVel, 0.15f, 20f, dt);
        }

        // ---------------------------------------------------------------
        // Concussion
        // ---------------------------------------------------------------

        /// <summary>Concussion for a blast this close to the camera, scaled by distance.</summary>
        internal static void Concuss(Vector3 pos, float radius, float damage)
        {
            var I = Instance;
            if (I == null || !Cfg55.On(Cfg55.Concussion)) return;
            if (!OverhaulManager.InBattle) return;
            Camera cam = ActiveCamera;
            if (cam == null) return;
            // The check uses FPOn, so concussion is skipped while a first-person unit is viewed.
            if (FPOn) return;          // first person has its own flash+ring, do not double up

            float str = Mathf.Clamp(Cfg55.ConcussionStrength.Value, 0.2f, 2f);
            // Reach = (clamped radius × 2.2 + 7) × damage factor × √strength. Radius 3, 220 damage
            // and strength 1 reach 13.6 m; at 6.8 m near is 0.5, which the power curve turns into
            // about 0.42.
            float reach = (Mathf.Clamp(radius, 1f, 12f) * 2.2f + 7f) * Mathf.Clamp(damage / 220f, 0.5f, 1.6f) * Mathf.Sqrt(str);
            float dist = Vector3.Distance(cam.transform.position, pos);
            float near = Mathf.Clamp01(1f - dist / reach);
            // Blasts that would give 8% or less are ignored.
            if (near <= 0.08f) return;
            near = Mathf.Pow(near, 1.25f) * Mathf.Min(1.4f, str);

            I.concuss = Mathf.Clamp01(Mathf.Max(I.concuss, near));
            // Blur needs near above 0.125 before it shows at all.
            I.concussBlur = Mathf.Clamp01(Mathf.Max(I.concussBlur, near * 1.2f - 0.15f));
            ScreenFX.MuffleRaw(Mathf.Clamp01(near * 1.15f));
            // Ringing plays only for concussions above 0.28.
            if (near > 0.28f) Sfx.Play(Sfx.Kind.Ring, cam.transform.position, Mathf.Clamp01(0.35f + near * 0.8f), 0f);
            I.trauma = Mathf.Clamp01(I.trauma + 0.35f * near);
            I.pulse = Mathf.Max(I.pulse, 0.6f * near);
        }

        private void TickV55()
        {
            float dt = Time.unscaledDeltaTime;

            // concussion decays
            concuss = Mathf.MoveTowards(concuss, 0f, dt * 0.32f);
            // From full strength, concussion fades in about 3.1 s and its blur in about 1.8 s.
            concussBlur = Mathf.MoveTowards(concussBlur, 0f, dt * 0.55f);

            // slow motion muffles the sound
            if (Cfg55.On(Cfg55.SlowMoMuffle) && slowMoBlend > 0.05f && OverhaulManager.InBattle)
                ScreenFX.MuffleRaw(slowMoBlend * 0.5f);

            // Outside battle, concussion is cleared at once and any aftermath shot is dropped.
            if (!OverhaulManager.InBattle) { concuss = 0f; concussBlur = 0f; afterShot = -1; }
        }

        // ---------------------------------------------------------------
        // Aftermath and concussion grading, added on top of the film look.
        // ---------------------------------------------------------------

        private void GradeV55()
        {
            // Aftermath grade strength is Aftermath.Blend times the setting, clamped to 0..2, or
            // times 1 when the setting is missing.
            float ag = Aftermath.Blend * (Cfg55.AftermathGrade != null ? Mathf.Clamp(Cfg55.AftermathGrade.Value, 0f, 2f) : 1f);
            // Runs after UpdateGrade and ExtraGrade, so it adds to their values for this frame.
            if (ag > 0.001f || concuss > 0.001f)
            {
                volume.weight = 1f;
                vignette.intensity.value += 0.14f * ag + 0.28f * concuss;
                grain.intensity.value += 0.10f * ag + 0.12f * concuss;
                aberration.intensity.value += 0.6f * concuss;
                grading.saturation.value += -38f * ag - 55f * concuss;
                grading.contrast.value += 8f * ag;
                grading.temperature.value += -10f * ag;
            }
            if (dofVolume != null && concussBlur > 0.001f)
            {
                // The concussion blur raises the DOF weight and pulls the focus toward 0.25 m,
                // which blurs nearly everything.
                dofVolume.weight = Mathf.Max(dofVolume.weight, Mathf.Clamp01(concussBlur));
                dof.focusDistance.value = Mathf.Lerp(dof.focusDistance.value, 0.25f, Mathf.Clamp01(concussBlur * 2f));
            }
        }

        // ---------------------------------------------------------------
        // Aftermath camera: once the battle has been over for a few seconds,
        // slow drifting shots over a fallen unit, across the field of the dead,
        // or over a survivor's shoulder toward the dead.
        // ---------------------------------------------------------------

        private bool AftermathDirect(float dt, float now)
        {
            // Waits until the aftermath is 3.2 s old, and yields to the final-kill slow motion. It
            // returns false so Direct carries on with normal shots.
            if (!Aftermath.Active || !Cfg55.On(Cfg55.AftermathCamera) || finalBusy || Aftermath.Age < 3.2f || dirCam == null)
            { afterShot = -1; return false; }

            // A new aftermath shot is picked at the start, when the current one expires, or when
            // its subject's torso is gone.
            if (afterShot < 0 || now >= afterShotEnd || (afterSubject != null && afterSubject.torso == null))
                PickAftermathShot(now);

            float t = Mathf.Clamp01((now - afterShotStart) / Mathf.Max(0.1f, afterShotEnd - afterShotStart));
            // Mostly a SmoothStep drift with 30% linear motion mixed in, so the camera keeps
            // moving through the middle of the shot.
            float e = Mathf.SmoothStep(0f, 1f, t) * 0.7f + t * 0.3f;    // mostly slow drift, slight push over the cut
            Vector3 pos = Vector3.Lerp(afterFrom, afterTo, e);
            Vector3 look = afterLook;
            // With a subject, the look point is pulled 60% of the way toward its torso, following
            // the body if it moves.
            if (afterSubject != null && afterSubject.torso != null)
                look = Vector3.Lerp(afterLook, afterSubject.torso.position, 0.6f);
            pos = Unblock(look, pos);

            Transform tr = dirCam.transform;
            if (afterCut)
            {
                afterCut = false;
                tr.position = pos;
                tr.rotation = Quaternion.LookRotation(look - pos);
                dirCam.fieldOfView = fovTarget;
                camVel = Vector3.zero;
                lookPoint = look;
                ApplyRoll(tr, 0f, true);
            }
            else
            {
                // Slow easing: a 0.6 s lag capped at 20 m/s, and a look that turns at 2 to 2.5 per
                // second.
                tr.position = Vector3.SmoothDamp(tr.position, pos, ref camVel, 0.6f, 20f, dt);
                lookPoint = Vector3.Lerp(lookPoint, look, dt * 2f);
                Vector3 d = lookPoint - tr.position;
                if (d.sqrMagnitude > 0.0001f) tr.rotation = Quaternion.Slerp(tr.rotation, Quaternion.LookRotation(d), dt * 2.5f);
                ApplyRoll(tr, dt, false);
            }
            dirCam.fieldOfView = Mathf.Lerp(dirCam.fieldOfView, fovTarget, dt * 1.5f);
            NearClipTick();
            return true;
        }

        private void PickAftermathShot(float now)
        {
            afterDead.Clear();
            afterAlive.Clear();
            List<OverhaulUnit> list = OverhaulUnit.All;
            for (int i = 0; i < list.Count; i++)
            {
                OverhaulUnit u = list[i];
                if (u == null || u.torso == null || u.data == null) continue;
                if (u.data.Dead) afterDead.Add(u); else afterAlive.Add(u);
            }

            afterShotStart = now;
            // Each aftermath shot lasts 6.5 to 9 s of real time.
            afterShotEnd = now + UnityEngine.Random.Range(6.5f, 9f);
            afterCut = true;
            ScreenFX.ClearLens();                        // the dirt was for the battle, not the camera
            afterSubject = null;

            // No dead to show: drift over the battle centre.
            if (afterDead.Count == 0)
            {
                // No dead units: a 20 m sideways drift over the battle centre, rising from 6 to 8
                // m.
                int n;
                Vector3 c = OverhaulManager.BattleCenter(out n);
                afterLook = c;
                afterFrom = c + new Vector3(10f, 6f, -10f);
                afterTo = c + new Vector3(-10f, 8f, -10f);
                fovTarget = 45f;
                afterShot = 9;
                return;
            }

            int prev = afterShot;
            float r = UnityEngine.Random.value;
            // 55% a pan past one body, 25% the field of the dead, 20% over a survivor. With no
            // survivors it falls back to a pan, and shots 1 and 2 never play twice in a row.
            int pick = r < 0.55f ? 0 : r < 0.8f ? 1 : 2;
            if (pick == 2 && afterAlive.Count == 0) pick = 0;
            if (pick == prev && pick != 0) pick = 0;     // never twice in a row
            afterShot = pick;

            // Every variant anchors to a random body, using the ground under it as the foot point
            // when the ground can be found.
            OverhaulUnit p = afterDead[UnityEngine.Random.Range(0, afterDead.Count)];
            Vector3 pos = p.torso.position;
            float s = Mathf.Max(0.6f, p.Scale);
            Vector3 foot = pos;
            if (BloodFX.GroundBelow(pos + Vector3.up * 1f, 4f, out Vector3 gp, out _)) foot = gp;
            // Random bearing in radians over a full turn; the side direction is perpendicular to
            // it.
            float bearing = UnityEngine.Random.Range(0f, 6.2832f);
            Vector3 awayDir = new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing));
            Vector3 sideDir = Vector3.Cross(Vector3.up, awayDir);

            switch (pick)
            {
                case 1:
                    // the field of the dead - camera rising well back
                    Vector3 groupHi = Vector3.Lerp(foot, CorpseCentre(), 0.5f);
                    afterFrom = foot + awayDir * 2.2f * s + Vector3.up * 1.1f * s;
                    afterTo = foot + awayDir * 8f * s + Vector3.up * UnityEngine.Random.Range(9f, 13f);
                    afterLook = groupHi;
                    afterSubject = null;          // group shot: a single body would be noise
                    fovTarget = 46f;
                    break;
                case 2:
                    // over a survivor's shoulder, looking out across the dead
                    OverhaulUnit live = afterAlive[UnityEngine.Random.Range(0, afterAlive.Count)];
                    Vector3 lp = live.torso.position;
                    // Looks from behind the survivor toward the centre of the dead; if they
                    // coincide, it looks along the random bearing.
                    Vector3 toBody = OverhaulUnit.Flat(CorpseCentre() - lp);
                    Vector3 backDir = toBody.sqrMagnitude > 0.01f ? toBody.normalized : awayDir;
                    Vector3 across = Vector3.Cross(Vector3.up, backDir);
                    float ls = Mathf.Max(0.6f, live.Scale);
                    afterFrom = lp - backDir * 2.6f * ls + across * 0.9f * ls + Vector3.up * 0.1f * ls;
                    afterTo = lp - backDir * 2.1f * ls + across * 1.3f * ls + Vector3.up * 0.25f * ls;
                    afterLook = lp + backDir * 8f + Vector3.up * 0.3f;
                    afterSubject = null;          // the whole field is the subject
                    fovTarget = 40f;
                    break;
                default:
                    // low slow pan across one fallen unit
                    float side = UnityEngine.Random.Range(2.4f, 3.8f) * s;
                    float ht = UnityEngine.Random.Range(0.35f, 0.8f) * s;
                    Vector3 centre = foot + awayDir * side;
                    afterFrom = centre - sideDir * 1.6f * s + Vector3.up * ht;
                    afterTo = centre + sideDir * 1.6f * s + Vector3.up * (ht + 0.1f);
                    afterLook = pos;
                    afterSubject = p;
                    fovTarget = UnityEngine.Random.Range(32f, 40f);
                    break;
            }
        }

        /// <summary>Average position of the recorded dead.</summary>
        private Vector3 CorpseCentre()
        {
            if (afterDead.Count == 0) return Vector3.zero;
            Vector3 a = Vector3.zero; int n = 0;
            for (int i = 0; i < afterDead.Count; i++)
            {
                // Skips entries whose torso is gone, and returns the origin when none remain.
                if (afterDead[i] == null || afterDead[i].torso == null) continue;
                a += afterDead[i].torso.position; n++;
            }
            return n > 0 ? a / n : Vector3.zero;
        }

        // ---------------------------------------------------------------
        // While the director is on, it owns the audio listener so its shots
        // are heard from where it points. OFF re-enables every listener it
        // muted.
        // ---------------------------------------------------------------

        private void HearFromDirector(bool on)
        {
            // Listener changes are wrapped in a try, so an audio failure is logged instead of
            // breaking the director.
            try
            {
                if (on)
                {
                    if (dirCam == null) return;
                    // The director's listener is added to its camera once and reused.
                    if (dirListener == null)
                    {
                        dirListener = dirCam.gameObject.GetComponent<AudioListener>();
                        if (dirListener == null) dirListener = dirCam.gameObject.AddComponent<AudioListener>();
                    }
                    mutedListeners.Clear();
                    // Every other listener that is enabled now is turned off and remembered, so
                    // switching back restores exactly those.
                    AudioListener[] all = FindObjectsOfType<AudioListener>();
                    for (int i = 0; i < all.Length; i++)
                    {
                        if (all[i] == null || all[i] == dirListener) continue;
                        if (!all[i].enabled) continue;
                        all[i].enabled = false;
                        mutedListeners.Add(all[i]);
                    }
                    dirListener.enabled = true;
                }
                else
                {
                    // The director's listener is turned off before the remembered listeners are
                    // re-enabled, leaving no frame with two active listeners.
                    if (dirListener != null) dirListener.enabled = false;
                    for (int i = 0; i < mutedListeners.Count; i++)
                        if (mutedListeners[i] != null) mutedListeners[i].enabled = true;
                    mutedListeners.Clear();
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Director camera audio: " + e.Message); }
        }
    }
}
