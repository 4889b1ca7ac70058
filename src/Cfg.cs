/*
 * Declares each mod setting as a public static BepInEx ConfigEntry and moves values saved by older
 * releases forward. Bind is the single entry point. It binds the core sections, runs the Upgrade
 * chain on the entries it has just bound, then calls BindV4, BindAim and BindV415 for the later
 * sections. BindV4 ends with its own steps for versions 400, 420 and 430. All migration state
 * lives in the ConfigVersion entry, which each step raises so that a later load skips it. Every
 * step may touch only entries that are already bound when it runs, which is why the calls in Bind
 * must stay in their order.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace CinematicOverhaul
{
    /// <summary>
    /// Holds no instance state. Every setting is a static field that stays null until Bind assigns
    /// it, so Bind has to run once before any field is read. Each entry is identified by its
    /// section and key strings, and those strings, not the field names, tie it to a value already
    /// stored in the user's config file.
    /// </summary>
    internal static class Cfg
    {
        /// <summary>
        /// Feature switches from nearly every section. A field name and its stored key often
        /// differ: ZombieFix is stored as NoGettingBackUp, LitPools as LiquidPools and ScreenShafts
        /// as LightShafts. Renaming a field keeps users' saved values, but changing a key string
        /// makes BepInEx create a fresh entry with the default.
        /// </summary>
        public static ConfigEntry<bool> LiquidReflections, RealWater, LedgeDrips, WaterEffects, ZombieFix, HeadshotInstakill, BleedOut, AnimalsBreakBones, Watchdog, Formations, Retreats, Medics, DragToCover, MeleeDuels, SwingTechniques, Ambushes, WeaponPickup, Climbing, AvoidHazards, SmartCover, EuphoriaEnabled, InjuryGrabs, ShockAndTension, BalanceSteps, Woozy, HighFalls, Rolling, LedgeGrabs, ElementReactions, ExplosionCover, Buoyancy, DieOnKnees, SlopeTumble, ShoulderCarry, GameBones, ShallowCuts, BloodStreams, PoolMerging, PoolFlow, TabsImpacts, FirstPersonFX, LensBlood, BetterShadows, BetterLighting, AerialHaze, BetterAA, AmbientOcclusion, GodRays, DustMotes, ExpressiveEyes, EyeBrows, ThreadedBlood, LitPools, BloodLighting, DirectionalAmbient, Hunting, UnitSplatter, RealSun, ScreenShafts, AIDebugOverlay, DebugLines, DebugNavSense, DebugCandidates, DebugPanel, PhysicsEnabled, WoundClutch, FallBracing, WallStumble, DeathVariety, BloodEnabled, ArterialSpray, BloodPools, DripTrails, ClearBloodOnReset, Smears, Handprints, WallDrips, AIEnabled, ObstacleAvoidance, Flanking, VariedApproach, Charges, RangedStrafe, WoundedBehaviour, MoraleReactions, Callouts, KillSlowMo, CinematicGrade, ImpactPulses, Letterbox, DirectorLetterbox, DirectorDepthOfField, ShowToasts, GoreEnabled, BulletDismember, SharpMeleeDismember, FullBodyGib, LegLossCrawl, LogHitTypes, SmearRibbons, DeathGrabs, WoundStains, MortalWounds, DebugLog, BoneStumps, DanglingFlesh, SoakedWounds, GoreChunks, StaggerSteps, HideDyingFromEnemies, CrawlToCover, DirectionalSpatter, BodyWounds, Heroics, Bodyguards, Sacrifices, Avenge, AssistAllies, UseCover, TestMode, HelpDownedOnlyWithDirector, BattleChatter, SoundEnabled, BoneBreaks, BulletFractures, CompoundFractures, SurvivableAmputations, EmotionsEnabled, ShellShock, Cowering, Panic, Cheering, HelpUp, HelpUpOnlyWithDirector, TacticsEnabled, Stances, Bounding, CoverPeeking, Flinches, Personalities, FirstPerson, Heartbeat, HitStop, Bloom, PostMortem, ImpactEffects, SmartNav, FirePositions, SeekHighGround, ProneBehindCover, Eyes, DramaEnabled, DeathThrows, AirFlail, GroundSlams, CameraShake, FinalKillCam, SmartAim, ArtilleryAI, ArtilleryLaneCheck, ProtectTheGun;
        /// <summary>
        /// Tuning numbers. None is bound with an AcceptableValueRange, so the file can hold any
        /// float, including zero or a negative. The ranges named in the help texts are advice only.
        /// Several of these, such as KnockdownThreshold, DyingMin, RagdollDrama and SlowMoScale,
        /// are also capped or floored by the upgrade steps when an older ConfigVersion is found.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> WaterBuoyancy, WaterDrag, WaterBloodAmount, AvoidWaterDeeperThan, TAASharpness, Exposure, MotionBlurShutter, HeadshotMultiplier, BleedRate, LastStandChance, IdleTimeout, MeleeAggression, FormationSpacing, ScatterThreshold, RetreatHealth, HealAmount, MedicRange, RangedPush, DuelSkill, FractureChanceBoost, ImpactScale, DustAmount, ShadowDistance, AOStrength, GodRayStrength, PoolThickness, PoolShine, ToneMix, UnitSplatterAmount, DebugRange, DebugTextScale, FillLight, HitImpulse, FlinchStrength, StumbleStrength, KnockdownThreshold, DyingMin, DyingMax, DeathThroesChance, DeathThroesStrength, CrawlChance, CrawlStrength, BloodAmount, PoolSize, DecalLifetime, FlankChance, ApproachVariety, ChargeDistance, Footwork, RecoilChance, Separation, CalloutScale, SlowMoChance, SlowMoScale, SlowMoHold, SlowMoCooldown, GradeStrength, DirectorShotMin, DirectorShotMax, RagdollDrama, LaunchStrength, DismemberChance, BleedOutRate, StumpBleedSeconds, GibLifetime, HeavyProjectileForce, HeavyThrownMass, HeavyMeleeMass, Brutality, BodyWeight, WoundBleedTime, MinReaction, DropWeaponChance, LimpCorpses, SpatterAmount, WoundRunLength, DownedMin, DownedMax, DownedCrawlChance, RescueChance, ComfortChance, WallCatchChance, ClutchChance, TestInterval, SoundVolume, BloodSoundVolume, GoreSoundVolume, BoneSoundVolume, SoundDistance, BoneBreakChance, ClotSeconds, StressGain, MishapDelay, TripChance, TripDropsWeapon, FumbleChance, MaxDisarmedFraction, ShellShockChance, CowerChance, CrouchChance, ProneChance, FlinchAmount, SuppressionGain, CalloutRange, FPSway, FPFovKick, BloomStrength, ImpactAmount, HighGroundWeight, DramaIntensity, DeathThrowChance, SlamBounce, ShakeStrength, FinalKillTimeScale, FinalKillSeconds, DramaticSlowMoChance, AimTolerance, AimPatience, AimMoveSpeed, ArtilleryNerve, ArtilleryTurnRate, ArtilleryAimTolerance, ArtilleryLaneHold;
        /// <summary>
        /// Counts and per-frame budgets, plus ConfigVersion. ConfigVersion is the one entry that
        /// decides which upgrade steps run, and every step reads it before touching any other
        /// setting.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<int> MaxRescuers, SharpBloodTiles, MaxBloodTiles, MaxDecals, MaxGibs, DecalCapacity, ConfigVersion, MaxChunks, NavRayBudget, NavExpansionsPerFrame, ThinksPerFrame, EyeCastsPerFrame;
        /// <summary>
        /// Its values are the BloodQuality members. BindV4 binds it with Medium as the default.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<BloodQuality> BloodGraphics;
        /// <summary>
        /// Bound in BindV4 with High as the default. BloodQuality and GraphicsPreset are separate
        /// enums, so the blood level and the whole-game graphics level are chosen independently.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<GraphicsPreset> Graphics;
        /// <summary>
        /// The bound defaults are F9, F10, F8, F7, F6 and F5 for the six hotkeys in Bind, and F3
        /// and F2 for the two debug keys in BindV4, so no two defaults collide. Nothing here stops
        /// a user from giving two actions the same key.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<UnityEngine.KeyCode> KeyDirector, KeyNextShot, KeyGrade, KeyLetterbox, KeyClearBlood, KeyToggleAI, KeyDebug, KeyDebugFocus;
        /// <summary>
        /// BloodColor starts from BloodPalette.DefaultFresh. Upgrade overwrites it with DarkBlood
        /// on files below version 200, and Upgrade420 can swap it back. BloodColor2 and DustColor
        /// are never touched by any upgrade step.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<UnityEngine.Color> BloodColor, BloodColor2, DustColor;
        /// <summary>
        /// Of these six string entries, only AAMode, FilmTonemapping, MotionBlurMode and DecalBlend
        /// are bound with an AcceptableValueList, which limits them to the listed words.
        /// ArtilleryNames and NotArtilleryNames accept any text.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<string> AAMode, FilmTonemapping, MotionBlurMode, DecalBlend, ArtilleryNames, NotArtilleryNames;

        /// <summary>
        /// Binds the newest group: blood reflections and ledge drips in section 16, the section 22
        /// water physics, and the anti-aliasing, tone mapping and motion blur choices in section
        /// 19. It runs last in Bind and no upgrade step reads or writes any of its entries. These
        /// entries therefore take the defaults shown here the first time they appear in a file, and
        /// afterwards keep whatever the user sets.
        /// </summary>
        private static void BindV415(ConfigFile c) {
            // Uses the same section string as the blood-fluid entries bound in BindV4. BepInEx
            // groups entries by section, so both sets appear under one heading even though they
            // are bound by different methods.
            LiquidReflections = c.Bind("16. Blood Fluid", "LiquidReflections", true, "Wet blood pools reflect what's around them (sky, units, buildings) with a live reflection that follows the camera. Graphics preset High or Ultra.");
            // The long help text is passed on its own line but is still a single string argument.
            // BepInEx writes it as the comment above this key in the file.
            LedgeDrips = c.Bind("16. Blood Fluid", "LedgeDrips", true,
                "Blood that runs to the edge of a ledge, step, table or bank drips off it: slow drops from a little blood, a pouring trickle from a lot, or a run down the wall underneath. It lands as splats below, or clouds into water.");
            // Water settings have their own section, 22. Water. This keeps them apart from the
            // older Buoyancy switch in section 14, which has a similar purpose but is a different
            // entry.
            RealWater = c.Bind("22. Water", "RealWater", true,
                "Real water physics instead of the game's sticky water: bodies float by how much of them is under water, legs stay heavy so units wade through shallows and swim in deep water, water drags on movement instead of freezing it, corpses float, heavy things sink.");
            // Stored under key Buoyancy in section 22, the same key name as the bool Buoyancy in
            // section 14. BepInEx identifies an entry by section plus key, so the two coexist with
            // different types. Moving either one into the other's section would clash.
            WaterBuoyancy = c.Bind("22. Water", "Buoyancy", 1f, "How strongly water holds things up (0.5 = bodies sink more, 1.5 = everything bobs high).");
            // Stored as Drag. The default 1 is the neutral middle of the help text's scale. The
            // binding sets no lower bound, so 0 or a negative number is accepted as written.
            WaterDrag = c.Bind("22. Water", "Drag", 1f, "How thick the water feels (lower = units move more freely, higher = wading is hard work).");
            // Stored simply as Effects. Within section 22 that name is unique, but a search for
            // the field name will not find it in the file.
            WaterEffects = c.Bind("22. Water", "Effects", true, "Splashes when things hit the water, ripples around units wading and swimming, and blood that clouds and dissolves into the water instead of staining it.");
            // Stored as BloodInWater. The 0 and 2 in its help text are the ends of a suggested
            // scale, not enforced limits.
            WaterBloodAmount = c.Bind("22. Water", "BloodInWater", 1f, "How strong blood clouds in the water are (0 = none, 2 = very bloody water).");
            // The default 0 is the off value, so this only changes behaviour once a positive depth
            // in metres is entered. For example, 1.2 makes units steer around water deeper than
            // 1.2 m.
            AvoidWaterDeeperThan = c.Bind("22. Water", "AvoidWaterDeeperThan", 0f, "Units steer around water deeper than this many metres. 0 = never avoid water (they wade and swim through it).");
            // Uses a ConfigDescription rather than a plain string because only that overload
            // carries an AcceptableValueList. When a value read from the file is not in the list,
            // BepInEx replaces it with the list's first entry, here Auto. A typo therefore falls
            // back to Auto.
            AAMode = c.Bind("19. Graphics", "AAMode", "Auto", new ConfigDescription("Anti-aliasing method. Auto = TAA on Ultra, SMAA on Medium/High, FXAA on Low. TAA (temporal) gives the cleanest, most film-like edges and is the closest thing to DLSS this game's engine can run; SMAA is sharper; FXAA is fastest.", new AcceptableValueList<string>("Auto", "FXAA", "SMAA", "TAA")));
            // The default 0.45 is a little below the middle of the 0 to 1 scale in its help text.
            // The binding itself does not clamp it.
            TAASharpness = c.Bind("19. Graphics", "TAASharpness", 0.45f, "Sharpening applied with TAA (0 = soft, 1 = very crisp).");
            // Off is both the default and the first list entry, so an unrecognised word in the
            // file also ends up as Off.
            FilmTonemapping = c.Bind("19. Graphics", "FilmTonemapping", "Off", new ConfigDescription("Film-style HDR tone mapping. ACES = rich, contrasty movie look; Neutral = gentler, keeps the game's colours. Off = the game's look.", new AcceptableValueList<string>("Off", "Neutral", "ACES")));
            // Measured in stops, and each stop doubles brightness. So +1 is twice as bright, and
            // the suggested +0.3 is about 1.23 times as bright (2 to the power 0.3). The default 0
            // leaves brightness unchanged.
            Exposure = c.Bind("19. Graphics", "Exposure", 0f, "Brightness adjustment (in stops) used with FilmTonemapping. Try +0.3 with ACES if it looks too dark.");
            // The default is DirectorOnly, but the list's first word is Off. An unrecognised value
            // in the file is therefore replaced by Off, not by this default.
            MotionBlurMode = c.Bind("19. Graphics", "MotionBlur", "DirectorOnly", new ConfigDescription("Camera motion blur. DirectorOnly = only on the cinematic Director camera.", new AcceptableValueList<string>("Off", "DirectorOnly", "On")));
            // A shutter angle: the exposure lasts angle / 360 of a frame. The 180 default blurs
            // over half a frame, 90 over a quarter and 270 over three quarters.
            MotionBlurShutter = c.Bind("19. Graphics", "MotionBlurShutter", 180f, "Motion blur shutter angle (90 = subtle, 180 = film, 270 = heavy).");
        }

        /// <summary>
        /// Binds sections 12 to 20 and a few extra entries in sections 2 and 3, then runs the
        /// migration steps for versions 400, 420 and 430. It must run after Upgrade: these steps
        /// expect ConfigVersion to be at least 320 already. The 430 step also writes LitPools,
        /// which only exists once this method has bound it.
        /// </summary>
        private static void BindV4(ConfigFile c) {
            // 12. DAMAGE & DEATH
            ZombieFix = c.Bind("12. Damage & Death", "NoGettingBackUp", true, "A unit at zero health can never get back up and fight. If the game somehow leaves a unit alive at zero health (or its dying act overruns), it is finished off.");
            // A multiplier. 1 leaves head damage as the game deals it, and the default 3 triples
            // it, so a 20-damage hit to the head becomes 60.
            HeadshotMultiplier = c.Bind("12. Damage & Death", "HeadshotMultiplier", 3f, "Damage multiplier for hits to the head (bullets, arrows, bolts and blows). 1 = vanilla.");
            HeadshotInstakill = c.Bind("12. Damage & Death", "HeadshotInstakill", true, "Gunshots to the head always kill outright (no dying act).");
            BleedOut = c.Bind("12. Damage & Death", "BleedOut", true, "Wounds keep bleeding after the hit: units lose health over time from every open wound until it clots or a medic patches them up. Bad enough bleeding drops them into their dying act.");
            // A multiplier on wound bleeding. Per its help text, 0 is a special case that still
            // lets severed limbs bleed. This is a separate entry from BleedOutRate in section 6,
            // which scales the damage from lost limbs.
            BleedRate = c.Bind("12. Damage & Death", "BleedRate", 1f, "Multiplier on how fast wounds bleed (0 = only severed limbs bleed).");
            // Defaults to false, unlike most switches in this method, so animals break no bones
            // unless a user turns this on.
            AnimalsBreakBones = c.Bind("12. Damage & Death", "AnimalsBreakBones", false, "Let horses, wolves, mammoths and other animals break bones. Off by default: their legs kept snapping.");
            // A probability from 0 to 1. At 0.35, roughly one mortally wounded ranged unit in
            // three keeps firing at its killer.
            LastStandChance = c.Bind("12. Damage & Death", "LastStandChance", 0.35f, "Chance a mortally wounded ranged unit keeps shooting at its killer while it staggers, before it goes down.");

            // 13. COMBAT AI
            Watchdog = c.Bind("13. Combat AI", "Watchdog", true, "Catches units that stand around doing nothing or spin in circles while enemies are left: it clears whatever they were stuck on and sends them at the nearest enemy.");
            // In seconds. The default 4 gives a unit four seconds of standing idle before the
            // watchdog may step in.
            IdleTimeout = c.Bind("13. Combat AI", "IdleTimeout", 4f, "Seconds a unit may stand idle (not attacking, not moving, not legitimately holding a firing position) before the watchdog steps in.");
            // A scale on which 1 is assertive, 0.5 cautious and 2 berserk. The default 1.2 leans
            // slightly past assertive.
            MeleeAggression = c.Bind("13. Combat AI", "MeleeAggression", 1.2f, "How hard melee units press the attack (0.5 = cautious, 1 = assertive, 2 = berserk). Higher values mean fewer step-backs and earlier charges.");
            Formations = c.Bind("13. Combat AI", "Formations", true, "Units advancing together fall into loose formations: lines for shooters, wedges for melee. They break formation and scatter when they come under heavy fire or a blast lands near them.");
            // The base gap in metres. Its help text says this is scaled by unit size, so larger
            // units spread wider at the same setting.
            FormationSpacing = c.Bind("13. Combat AI", "FormationSpacing", 1.8f, "Gap between units in a formation, in metres (scaled by unit size).");
            // A 0 to 1 fraction of incoming fire. Lowering it makes formations scatter sooner;
            // raising it towards 1 makes them hold longer.
            ScatterThreshold = c.Bind("13. Combat AI", "ScatterThreshold", 0.5f, "How much incoming fire (0-1) a formation takes before it scatters.");
            Retreats = c.Bind("13. Combat AI", "Retreats", true, "Badly hurt or broken units fall back towards their friends or cover, shooters backing off while still firing, then rejoin the fight once they've recovered.");
            // A fraction of max health. At 0.25, a unit with 100 max health may fall back once it
            // drops below 25.
            RetreatHealth = c.Bind("13. Combat AI", "RetreatHealth", 0.25f, "Health fraction below which a unit may fall back.");
            Medics = c.Bind("13. Combat AI", "Medics", true, "Units patch up wounded friends: they run over, kneel beside them, press on the wound and bandage it, stopping the bleeding and restoring some health.");
            // A fraction of max health. At 0.35, a patch-up on a unit with 200 max health restores
            // 70.
            HealAmount = c.Bind("13. Combat AI", "HealAmount", 0.35f, "Fraction of max health a patch-up restores.");
            // In metres at unit size 1. The help text says it scales with unit size, like
            // FormationSpacing.
            MedicRange = c.Bind("13. Combat AI", "MedicRange", 14f, "How far a unit will go to patch up a friend (metres, scaled by unit size).");
            DragToCover = c.Bind("13. Combat AI", "DragToCover", true, "Friends grab downed units and drag them to cover, in every battle (not only with the Director camera). Stronger units drag faster; a small unit can't drag a giant.");
            RangedPush = c.Bind("13. Combat AI", "RangedPush", 1f, "How hard archers and gunners push forward. They hold a cover spot long enough to shoot, then bound to the next cover ahead, leap-frogging so some always cover the ones moving. Confident sides push hard (to about half their range), losing sides stay at the edge of range. 0 = old behaviour (pick a spot and stay), 2 = very aggressive.");
            MeleeDuels = c.Bind("13. Combat AI", "MeleeDuels", true, "Melee units fight smart: they read incoming swings and block with their weapon or shield, step back, sidestep or duck, then counter. They step in when their weapon is ready and out of reach while the enemy's is about to come round.");
            // A multiplier on which 1 is normal. The help text anchors 0.5 and 1.5, but nothing
            // here stops values outside them.
            DuelSkill = c.Bind("13. Combat AI", "DuelSkill", 1f, "How good fighters are at reading and stopping blows (veterans best, rookies worst). 0.5 = clumsy, 1.5 = master swordsmen.");
            SwingTechniques = c.Bind("13. Combat AI", "SwingTechniques", true, "Melee swings vary: thrusts, slashes, overhead chops, low cuts and head strikes, chosen by weapon and aimed where the defender isn't guarding.");
            Ambushes = c.Bind("13. Combat AI", "Ambushes", true, "Some patient melee fighters wait out of sight behind cover and spring out when the enemy gets close.");
            // An int cap per team. At 3, a fourth unit on the same team is not sent to rescue or
            // patch someone up while three are already doing so.
            MaxRescuers = c.Bind("13. Combat AI", "MaxRescuers", 3, "Most units per team rescuing or patching someone up at the same time.");
            WeaponPickup = c.Bind("13. Combat AI", "WeaponPickup", true, "Units that lost their weapon go and pick up a dropped weapon of the same kind (their own or a fallen unit's).");
            Climbing = c.Bind("13. Combat AI", "Climbing", true, "Units scramble up ledges, crates and walls up to about chest height when that's the way to where they're going.");
            AvoidHazards = c.Bind("13. Combat AI", "AvoidHazards", true, "Navigation treats pits, cliffs, deep holes and deep water as no-go areas.");
            SmartCover = c.Bind("13. Combat AI", "SmartCover", true, "Units read cover by its height: kneel behind anything half their height, stand tight against anything taller and lean out to shoot, and go prone behind low lips or when pinned in the open.");

            // 14. EUPHORIA BEHAVIOURS
            EuphoriaEnabled = c.Bind("14. Euphoria Behaviours", "Enabled", true, "The extended Euphoria-style behaviour set below.");
            InjuryGrabs = c.Bind("14. Euphoria Behaviours", "InjuryGrabs", true, "Head shots make units grab their head, neck hits their throat, and gut shots double them over.");
            ShockAndTension = c.Bind("14. Euphoria Behaviours", "ShockAndTension", true, "Chest shots freeze units stiff for a moment (shock), gut shots tense the whole body, shots in the back arch the spine.");
            BalanceSteps = c.Bind("14. Euphoria Behaviours", "BalanceSteps", true, "Proper balance footwork: back steps, side steps and cross steps to stay up, a windmilling recovery from a near-fall, and staggers that end in a fall.");
            Woozy = c.Bind("14. Euphoria Behaviours", "Woozy", true, "Blows to the head and nearby blasts leave units drunk-legged: swaying, arms out, staggering for balance.");
            HighFalls = c.Bind("14. Euphoria Behaviours", "HighFalls", true, "Units falling from a height flail, pedal their legs and land hard (breaking legs from very high falls).");
            Rolling = c.Bind("14. Euphoria Behaviours", "Rolling", true, "Bodies roll on landing and tumble down slopes and stairs.");
            LedgeGrabs = c.Bind("14. Euphoria Behaviours", "LedgeGrabs", true, "Units knocked off an edge may grab the ledge and dangle for a moment, and units shoved into a low fence or wall tip over it.");
            ElementReactions = c.Bind("14. Euphoria Behaviours", "ElementReactions", true, "Burning units stagger about patting at the flames; electrocuted units spasm and fight for balance instead of dropping instantly.");
            ExplosionCover = c.Bind("14. Euphoria Behaviours", "ExplosionCover", true, "Units near a blast cover their heads and turn away; units further off react to it.");
            Buoyancy = c.Bind("14. Euphoria Behaviours", "Buoyancy", true, "Bodies float and paddle in deep water instead of sinking like stones.");
            DieOnKnees = c.Bind("14. Euphoria Behaviours", "DieOnKnees", true, "Some dying units drop to their knees and die there, slumping over.");
            SlopeTumble = c.Bind("14. Euphoria Behaviours", "SlopeTumble", true, "Downed and dead bodies slide and tumble down steep slopes.");
            ShoulderCarry = c.Bind("14. Euphoria Behaviours", "ShoulderCarry", true, "Strong rescuers sometimes sling a downed friend over their shoulder instead of dragging them.");

            // 15. GORE EXTRAS
            GameBones = c.Bind("15. Gore Extras", "GameBones", true, "Stumps and open fractures use the game's own skeleton bone models (cut short and jagged, with torn flesh at the end) when they can be found.");
            ShallowCuts = c.Bind("15. Gore Extras", "ShallowCuts", true, "Blades leave long shallow cuts that slowly darken and weep blood.");
            // Stored as MultipleFractures, not under the field name. As a multiplier, the default
            // 1.25 turns a 20 percent chance of a further break into 25 percent.
            FractureChanceBoost = c.Bind("15. Gore Extras", "MultipleFractures", 1.25f, "Multiplier on the chance of further broken bones in a unit that already has some.");

            // 16. BLOOD FLUID
            BloodStreams = c.Bind("16. Blood Fluid", "Streams", true, "Spurting blood flies as connected liquid streams that break up into drops, instead of separate dots.");
            // Independent of Streams and PoolFlow. Each of the three fluid behaviours can be
            // turned off on its own.
            PoolMerging = c.Bind("16. Blood Fluid", "PoolMerging", true, "Blood that lands near other blood joins it: drops grow into puddles, puddles merge into one pool.");
            PoolFlow = c.Bind("16. Blood Fluid", "PoolFlow", true, "Pools on a slope creep downhill in rivulets.");

            // 17. EFFECTS
            TabsImpacts = c.Bind("17. Effects", "TabsStyleImpacts", true, "Hit and impact effects in the game's own style: punchy flat-coloured flashes, puffs and rings instead of noisy dust clouds.");
            // A size multiplier: 1 is unchanged and 2 doubles the effect size.
            ImpactScale = c.Bind("17. Effects", "ImpactScale", 1f, "Size of impact effects.");
            // The default 0.5 halves kicked-up dust compared with 1. This is a separate entry from
            // ImpactAmount in section 2, which scales dust, grit and smoke.
            DustAmount = c.Bind("17. Effects", "DustAmount", 0.5f, "Multiplier on kicked-up dust and grit (the old dust was far too much).");
            FirstPersonFX = c.Bind("17. Effects", "FirstPersonFX", true, "First person (possession) gets its own screen effects: hit flinches, red edge flashes, a heartbeat and narrowing view when badly hurt, ear-ringing after blasts.");
            LensBlood = c.Bind("17. Effects", "LensBlood", true, "In first person, blood from nearby hits spatters the screen and runs down it.");

            // 18. FACES
            ExpressiveEyes = c.Bind("18. Faces", "ExpressiveEyes", true, "Googly eyes show how a unit feels: tiny pupils when scared, spirals when dazed or shell-shocked, squints in pain, happy arcs when cheering, droopy and teary when an ally falls, and more.");
            // Its help text says brows go with expressive eyes, but the binding does not link the
            // two; each is its own switch.
            EyeBrows = c.Bind("18. Faces", "EyeBrows", true, "Expressive eyes also get little 3D brows (angry, worried, sad).");

            // 16. BLOOD
            BloodGraphics = c.Bind("16. Blood Fluid", "BloodGraphics", BloodQuality.Medium,
                "How blood on the ground and walls is drawn. All of it is one liquid simulation: drops, splats, streaks, smears and pools merge into connected puddles, spread, run downhill and drip down walls. Off = no blood on surfaces at all (fastest). Low = chunky pixel blood, very cheap. Medium = smooth and filtered, light on performance. High = super HD (6 mm detail, finest liquid), for strong PCs; still budgeted so big battles don't tank.");
            // Defaults to true. Its help text offers turning it off as a fallback if problems
            // appear.
            ThreadedBlood = c.Bind("16. Blood Fluid", "ThreadedBlood", true, "Paint blood on spare CPU cores instead of the game's main thread (much smoother). Turn off only if you see problems.");
            // 0 means automatic; per the help text that is 200 tiles on High and 240 on Medium.
            // Each tile covers 2 x 2 m, so 200 sharp tiles cover 800 square metres of ground
            // nearest the camera.
            SharpBloodTiles = c.Bind("16. Blood Fluid", "SharpBloodTiles", 0, "How many 2 x 2 m patches of ground blood are drawn at full detail (the ones nearest the camera). Blood further away is kept at lower detail instead of being deleted. 0 = automatic (200 on High, 240 on Medium).");
            // 0 again means automatic: 1400, 2400 or 3000 tiles depending on blood quality, per
            // the help text. At 2400 tiles of 4 square metres each, the map holds about 9600
            // square metres of ground blood before the oldest is turned back into splats.
            MaxBloodTiles = c.Bind("16. Blood Fluid", "MaxBloodTiles", 0, "How many 2 x 2 m patches of ground blood the map can hold in total before the oldest are turned back into simple splats. 0 = automatic (1400 on High, 2400 on Medium, 3000 on Low).");
            // Stored under key LiquidPools. It is bound true, but the version 430 step at the end
            // of this method sets it to false for every file below 430, including a brand new one.
            // Users therefore see it off until they turn it on themselves.
            LitPools = c.Bind("16. Blood Fluid", "LiquidPools", true, "Thick blood (pools, puddles) gets a real wet liquid surface on top: sun glints that move as the camera moves, reflections of the sky, units and buildings, a rounded wet edge, and no shine where it's in shadow. Medium and High blood. (Replaces the old LitPools setting.)");
            // A thickness threshold. Lowering it from 0.55 lets thinner blood count as a pool, so
            // more of the blood turns glossy.
            PoolThickness = c.Bind("16. Blood Fluid", "PoolThickness", 0.55f, "How thick blood has to be before it becomes a shiny lit pool (lower = more of the blood is glossy).");
            // The help text gives 0 as matte and 1.3 as the top, but the binding does not clamp
            // the value.
            PoolShine = c.Bind("16. Blood Fluid", "PoolShine", 1f, "How wet and glossy fresh pools look (0 = matte, 1 = default, up to 1.3).");
            BloodLighting = c.Bind("16. Blood Fluid", "BloodLighting", true, "Blood in the air, streams, wounds on bodies and blood drawn with DecalBlend = Alpha are darker in shadow and brighter in the sun.");

            // 19. GRAPHICS
            Graphics = c.Bind("19. Graphics", "Preset", GraphicsPreset.High, "Better graphics for the whole game: Off = the game's own settings (untouched), Low, Medium, High, Ultra. Higher = sharper and longer shadows, ambient occlusion, better anti-aliasing, god rays.");
            BetterShadows = c.Bind("19. Graphics", "BetterShadows", true, "Sharper, softer-edged shadows that reach further, with 4 cascades on High and Ultra.");
            // 0 means use the preset's shadow distance. Any positive value in metres overrides the
            // preset.
            ShadowDistance = c.Bind("19. Graphics", "ShadowDistance", 0f, "Override how far shadows are drawn (metres). 0 = use the preset (60 / 95 / 140 / 220).");
            BetterLighting = c.Bind("19. Graphics", "BetterLighting", true, "Three-tone ambient light (brighter sky, darker ground) so units and buildings look solid, and a slightly warmer sun.");
            AerialHaze = c.Bind("19. Graphics", "AerialHaze", true, "On maps without fog, a light haze makes distant things fade towards the sky colour (Medium and up).");
            // Stored as AntiAliasing. AAMode, bound later in BindV415 under the same section,
            // chooses the method; this is a separate on/off entry.
            BetterAA = c.Bind("19. Graphics", "AntiAliasing", true, "Smoother edges: FXAA on Low, SMAA on Medium and High, SMAA plus 4x MSAA on Ultra.");
            AmbientOcclusion = c.Bind("19. Graphics", "AmbientOcclusion", true, "Contact shadows in corners, under units and where things meet the ground (Medium and up).");
            // A multiplier on which 1 is unchanged and 0 leaves no visible occlusion.
            AOStrength = c.Bind("19. Graphics", "AOStrength", 1f, "Strength of the ambient occlusion.");
            GodRays = c.Bind("19. Graphics", "GodRays", true, "Shafts of sunlight in the air, strongest looking towards a low sun (Medium and up). See LightShafts.");
            GodRayStrength = c.Bind("19. Graphics", "GodRayStrength", 1f, "Brightness of the god rays and sun glow.");
            DustMotes = c.Bind("19. Graphics", "DustMotes", true, "Dust drifting in the sunlight around the camera.");

            // 2. BLOOD
            UnitSplatter = c.Bind("2. Blood", "BloodOnUnits", true, "Blood lands on units: spray from a hit hits whoever stands nearby, sprays back onto the attacker in melee, speckles the victim's own body, and bodies lying or sliding in blood get soaked. Dries darker over time.");
            // Stored as BloodOnUnitsAmount. Per its help text, the same number sets both how much
            // blood lands on units and how many splashes a unit can wear, so raising it increases
            // both.
            UnitSplatterAmount = c.Bind("2. Blood", "BloodOnUnitsAmount", 1f, "How much blood lands on units (0-3). Also how many splashes a unit can wear before the oldest are replaced.");

            // 3. TACTICAL AI
            Hunting = c.Bind("3. Tactical AI", "SearchAndWait", true, "When a unit can't reach or see its enemy it stops walking into walls: melee units go after another enemy they can reach, shooters go to where the enemy was last seen and search around, and calm or experienced characters hold a spot and wait for the enemy to come.");

            // 2. BLOOD (second tone)
            BloodColor2 = c.Bind("2. Blood", "Color2", new UnityEngine.Color(0.16f, 0.012f, 0.03f, 1f), "The second blood tone: darker, clotting blood. It swirls through the main Color while blood flows, gathers where blood is thick and takes over as it dries. Used everywhere blood is: ground, walls, pools, splats and bodies.");
            // 0 gives one flat colour, and 2 is the top of the help text's range. The second tone
            // itself is BloodColor2, bound just above in section 2.
            ToneMix = c.Bind("2. Blood", "ToneMix", 1f, "How much of the second tone mixes into the blood (0 = one flat colour, 1 = default, up to 2).");

            // 19. GRAPHICS (real sun, light)
            RealSun = c.Bind("19. Graphics", "RealSun", true, "Replace the map's sun with a real one: a bright disc with a soft corona and halo exactly where the sunlight comes from, hidden behind buildings and trees (Medium and up).");
            // Stored as LightShafts. The GodRays help text refers to this setting by that key
            // name, so the key string and that text must change together.
            ScreenShafts = c.Bind("19. Graphics", "LightShafts", true, "God rays from the real scene: sunlight streams through the gaps between buildings, trees and units, strongest when looking towards the sun (needs GodRays; Medium and up). Off = the old floating light beams.");

            // Its help text says it needs BetterLighting, but the binding keeps them as two
            // independent switches.
            DirectionalAmbient = c.Bind("19. Graphics", "DirectionalAmbient", true, "Shadowed sides get soft cool light from the open sky opposite the sun, and warm light bounced up from the sunlit ground, instead of one flat ambient colour. Units and buildings look rounder. Medium and up; needs BetterLighting.");

            // From 0 to 2 with 1 as default. It scales the sky fill and ground bounce light
            // described by DirectionalAmbient.
            FillLight = c.Bind("19. Graphics", "FillLight", 1f, "Strength of the sky fill and ground bounce light (0-2).");

            // 20. DEBUG / AI VIEW
            AIDebugOverlay = c.Bind("20. Debug", "AIDebugView", false, "Show what the AI is doing and thinking: a label over every unit (what it's doing + its latest decision and why), lines for targets / routes / fire positions, and a panel with team strength, what everyone is busy with and the blood system. Toggle in game with the DebugView key.");
            // Stored as DebugViewKey with default F3. This default is distinct from every other
            // default key in the class.
            KeyDebug = c.Bind("20. Debug", "DebugViewKey", UnityEngine.KeyCode.F3, "Turn the AI debug view on/off.");
            // Stored as WatchUnitKey with default F2. Per its help text it only acts while the
            // debug view is on.
            KeyDebugFocus = c.Bind("20. Debug", "WatchUnitKey", UnityEngine.KeyCode.F2, "While the debug view is on: watch the unit under the mouse (or screen centre). Shows its full thought history and every fire position it scored. Press again on empty space to stop.");
            DebugLines = c.Bind("20. Debug", "Lines", true, "Draw lines: white = target, yellow = fire position, cyan = planned route, magenta = retreat/cover point, green/red = ally/enemy of a heroic act.");
            // Stored as MapSense, and DebugCandidates below as ShowScoredSpots, so neither key
            // matches its field name.
            DebugNavSense = c.Bind("20. Debug", "MapSense", true, "Draw what the units know about the ground around the camera (or the watched unit): green = open floor, yellow = step up, purple = drop they can hop down, red box = wall, orange box = low cover they can shoot over, pink = too high or too deep, blue = gap or water, red X = too tight to stand.");
            DebugCandidates = c.Bind("20. Debug", "ShowScoredSpots", true, "For the watched unit, show every fire position it considered with its score (c = has cover).");
            DebugPanel = c.Bind("20. Debug", "Panel", true, "Show the overview panel in the top left.");
            // In metres from the camera. At 40, a unit 41 m away gets no label.
            DebugRange = c.Bind("20. Debug", "Range", 40f, "Only label units within this many metres of the camera (keeps big battles readable).");
            DebugTextScale = c.Bind("20. Debug", "TextScale", 1f, "Size of the debug text.");

            // The three checks are separate ifs, not an else chain, and each one reads
            // ConfigVersion again. Upgrade400 writes 400, so the next test sees 400 < 420 and runs
            // Upgrade420, which writes 420, so the 430 block also runs. A file at 320 therefore
            // goes through all three in one load.
            if (ConfigVersion.Value < 400) Upgrade400();
            // Must run after Upgrade. It looks for a DismemberChance of exactly 0.6, the value
            // Upgrade caps to or sets for files below version 170.
            if (ConfigVersion.Value < 420) Upgrade420();
            // Written inline instead of as a separate upgrade method. It writes LitPools, which is
            // bound only in this method, so it could not run inside Upgrade, which executes before
            // BindV4.
            if (ConfigVersion.Value < 430)
            {
                LitPools.Value = false;                                       // blood red+pools should look the same; opt in is one toggle
                // Recording 430 stops this block from resetting LitPools on the next load. Without
                // it, a user's choice to turn pools back on would be undone at every start.
                ConfigVersion.Value = 430;
                // Written only when the block runs, so the log shows the migration once, on the
                // load that applied it.
                Plugin.Log.LogInfo("Config updated for 4.13.0: lit glossy pools off so all blood is the same red.");
            }
        }

        /// <summary>
        /// The migration to version 420 makes two conditional repairs. BloodColor is replaced only
        /// if BloodPalette recognises the stored colour as an old default, so a custom colour is
        /// left alone. DismemberChance is reset to 1 only if it still holds 0.6.
        /// </summary>
        private static void Upgrade420() {
            // Writes the same BloodPalette.DefaultFresh that Bind uses as this entry's default, so
            // the replaced colour matches what a user would get from a fresh default.
            if (BloodPalette.IsOldDefault(BloodColor.Value)) BloodColor.Value = BloodPalette.DefaultFresh;
            // Compares within 0.001 rather than with == because the float is read back from text.
            // A stored 0.6005 counts as 0.6 and is reset to 1, while 0.65 is kept as the user's
            // own choice.
            if (Mathf.Abs(DismemberChance.Value - 0.6f) < 0.001f) DismemberChance.Value = 1f;
            // Set only after both repairs, so they are tried again on the next load if this step
            // does not finish.
            ConfigVersion.Value = 420;
            Plugin.Log.LogInfo("Config updated for 4.2.0: new blood colour, dismemberment back to full strength.");
        }

        /// <summary>
        /// The migration to version 400. Four switches are set outright: any earlier true for
        /// KillSlowMo, ImpactPulses, HelpDownedOnlyWithDirector or HitStop becomes false. The
        /// numeric settings are only clamped towards calmer values, so a value already past the new
        /// limit is kept.
        /// </summary>
        private static void Upgrade400() {
            KillSlowMo.Value = false;                                                   // no slow-mo when a unit is killed
            if (DramaticSlowMoChance.Value > 0.1f) DramaticSlowMoChance.Value = 0.1f;   // rarer dramatic slow-mo
            if (SlowMoScale.Value < 0.45f) SlowMoScale.Value = 0.45f;                   // slow-mo keeps motion you can follow
            if (GradeStrength.Value > 0.7f) GradeStrength.Value = 0.7f;                 // colour grading usually somewhat less colour
            // Set outright like KillSlowMo. Unlike the clamped numbers around it, a user who had
            // turned pulses on has them switched off by this step.
            ImpactPulses.Value = false;
            // The trigger (above 0.1) and the value written (0.08) differ. The bound default 0.3
            // becomes 0.08, while a stored 0.1 or 0.09 is left as it is.
            if (RecoilChance.Value > 0.1f) RecoilChance.Value = 0.08f;
            // The same pattern as RecoilChance: the trigger is above 0.25 and the value written is
            // 0.2. The bound default 0.45 becomes 0.2.
            if (Footwork.Value > 0.25f) Footwork.Value = 0.2f;                          // units reposition less and fight with their weapons more
            HelpDownedOnlyWithDirector.Value = false;                                   // rescues in every battle
            HitStop.Value = false;                                                      // small freezes of the game on impacts
            // This is a floor, not a cap. The bound default 0.12 is below it, so a fresh file ends
            // at 0.2.
            if (FinalKillTimeScale.Value < 0.2f) FinalKillTimeScale.Value = 0.2f;       // less of a crawl on the battle-ending kill
            // Raised only after all the writes above, so if the step stops part way, the version
            // stays low and the step runs again next load.
            ConfigVersion.Value = 400;
            Plugin.Log.LogInfo("Config updated for 4.0.0: no default kill slow-mo, calmer screen effects, more aggressive melee, rescues in every battle.");
        }

        /// <summary>
        /// Migrates files below version 320. Bind calls it after every entry it touches is bound.
        /// The dispatch sends each version straight to the first step it still needs, and every
        /// step calls the next, so a file at 250 runs Upgrade260, Upgrade300 and Upgrade320. A
        /// brand new file has ConfigVersion 0 and runs the whole chain. Its floors and caps mostly
        /// equal the current defaults, so the visible effects are the DarkBlood colour and a
        /// DismemberChance that drops to 0.6 until Upgrade420 restores it.
        /// </summary>
        private static void Upgrade() {
            int a = ConfigVersion.Value;
            // Files at 320 or above are left to the steps at the end of BindV4; this method
            // changes nothing for them.
            if (a >= 320) return;
            // Each branch returns because the called step chains onward by itself. Falling through
            // instead would also apply the block for files below 200.
            if (a >= 300) { Upgrade320(); return; }
            if (a >= 260) { Upgrade300(); return; }
            if (a >= 250) { Upgrade260(); return; }
            if (a >= 200) { Upgrade250(); return; }
            // Files below 200 are first split by age. Below 150, a few values are raised or
            // capped. From 150 to 169, nine settings are overwritten outright. From 170 to 199,
            // neither branch runs, and only the common block after it applies.
            if (a < 150) {
                // Raise only ever increases. A HeavyMeleeMass of 10 becomes 15; one of 20 stays
                // 20.
                Raise(HeavyMeleeMass, 15f);
                // Caps at 0.6, so the bound default 1 becomes 0.6. Upgrade420 later resets exactly
                // this 0.6 back to 1.
                if (DismemberChance.Value > 0.6f) DismemberChance.Value = 0.6f;
                if (KnockdownThreshold.Value > 0.3f) KnockdownThreshold.Value = 0.3f;
            } else if (a < 170) {
                // These writes ignore the old values and are not final. Upgrade250 and Upgrade300
                // go on to raise RagdollDrama from 1 to 1.5 and then 2, and LaunchStrength from
                // 0.8 to 1.1 and then 1.4. Upgrade250 also caps KnockdownThreshold from 0.3 down
                // to 0.22.
                BloodAmount.Value = 1.2f;
                PoolSize.Value = 1.2f;
                RagdollDrama.Value = 1f;
                HitImpulse.Value = 1f;
                FlinchStrength.Value = 1f;
                StumbleStrength.Value = 1f;
                KnockdownThreshold.Value = 0.3f;
                LaunchStrength.Value = 0.8f;
                DismemberChance.Value = 0.6f;
            }
            // Applied to every file below 200, whatever colour it held. Upgrade420 can later
            // replace DarkBlood with BloodPalette.DefaultFresh if BloodPalette counts DarkBlood as
            // an old default.
            BloodColor.Value = DarkBlood;
            // DyingMin and DyingMax are floored at the same 2.2 and 4.4 that Bind uses as
            // defaults. After upgrading, the dying-act window is at least that long, and a user's
            // longer window is kept.
            Raise(DyingMin, 2.2f);
            Raise(DyingMax, 4.4f);
            // These are caps, not floors. A CrawlChance of 0.3 becomes 0.12, and a
            // DeathThroesChance above 0.35 comes down to 0.35.
            if (CrawlChance.Value > 0.12f) CrawlChance.Value = 0.12f;
            if (DeathThroesChance.Value > 0.35f) DeathThroesChance.Value = 0.35f;
            // Recorded before moving on. Upgrade250 and the later steps then overwrite it with
            // their own numbers.
            ConfigVersion.Value = 200;
            Plugin.Log.LogInfo("Config updated for 2.0.0: darker blood, longer dying acts, rarer cinematic death crawls.");
            // Continues the chain within the same call instead of waiting for the next load, so a
            // single start brings any old file up to 320.
            Upgrade250();
        }

        /// <summary>
        /// The step to version 250. It caps SoundVolume, strengthens ragdoll reactions with floors,
        /// and lowers the knockdown threshold cap.
        /// </summary>
        private static void Upgrade250() {
            // A cap: 0.8 becomes 0.5, while 0.3 stays 0.3.
            if (SoundVolume.Value > 0.5f) SoundVolume.Value = 0.5f;
            Raise(RagdollDrama, 1.5f);
            Raise(StumbleStrength, 1.3f);
            Raise(FlinchStrength, 1.2f);
            Raise(LaunchStrength, 1.1f);
            // A lower threshold lets more hits knock units down. This cap moves 0.3 down to 0.22,
            // while a user's 0.15 is kept.
            if (KnockdownThreshold.Value > 0.22f) KnockdownThreshold.Value = 0.22f;
            ConfigVersion.Value = 250;
            Plugin.Log.LogInfo("Config updated for 2.6.0: sounds at half volume, more dramatic ragdolls.");
            // Chains on. Upgrade260 writes no log line and goes straight into Upgrade300.
            Upgrade260();
        }

        /// <summary>
        /// The step to version 260. Along with Upgrade320, it is one of the two steps that write no
        /// log line. It only caps ComfortChance at 0.25.
        /// </summary>
        private static void Upgrade260() {
            if (ComfortChance.Value > 0.25f) ComfortChance.Value = 0.25f;
            ConfigVersion.Value = 260;
            Upgrade300();
        }

        /// <summary>
        /// The step to version 300. It floors RagdollDrama at 2, LaunchStrength at 1.4 and
        /// SlowMoChance at 0.15, and caps SlowMoCooldown at 5 s. Each of these limits equals the
        /// default in Bind.
        /// </summary>
        private static void Upgrade300() {
            Raise(RagdollDrama, 2f);
            Raise(LaunchStrength, 1.4f);
            Raise(SlowMoChance, 0.15f);
            // A cap on the gap between slow-motion moments. A cooldown of 8 s comes down to 5, so
            // slow motion can recur sooner.
            if (SlowMoCooldown.Value > 5f) SlowMoCooldown.Value = 5f;
            ConfigVersion.Value = 300;
            Plugin.Log.LogInfo("Config updated for 3.0.0: Drama Overdrive. Harder-hitting ragdolls, bigger launches, more slow motion.");
            // The 3.0.0 log line above is written before Upgrade320 runs, so it appears even
            // though the chain is not yet finished.
            Upgrade320();
        }

        /// <summary>
        /// The last step of Upgrade's chain. It leaves the file at 320, which BindV4 then reads as
        /// below 400 and continues from.
        /// </summary>
        private static void Upgrade320() {
            // Floors StressGain at 1.25, the Bind default. A value of 1 becomes 1.25; a value of 2
            // stays 2.
            Raise(StressGain, 1.25f);
            ConfigVersion.Value = 320;
        }

        /// <summary>
        /// The floor helper shared by the upgrade steps. It writes only when the stored value is
        /// lower, so a user's higher value is kept and an equal value is not rewritten.
        /// </summary>
        private static void Raise(ConfigEntry<float> e, float v) {
            if (e.Value < v) e.Value = v;
        }

        /// <summary>
        /// Binds section 21, aiming and artillery. No upgrade step reads or writes these entries,
        /// so they keep whatever the file holds and take the defaults shown here when missing.
        /// </summary>
        private static void BindAim(ConfigFile c) {
            SmartAim = c.Bind("21. Aiming & Artillery", "SmartAim", true, "Shooters actually aim: when their weapon is about ready they turn to face their target (walking or backing off while facing it, or stopping if they can't), and they hold the shot until they're lined up instead of firing off in whatever direction they happen to be facing.");
            // An angle in degrees. At 25, a shooter facing 20 degrees off its target may fire; one
            // facing 30 degrees off may not.
            AimTolerance = c.Bind("21. Aiming & Artillery", "AimTolerance", 25f, "How far off (degrees) a shooter may be facing and still fire. Lower = more careful, fewer wild shots.");
            // In seconds. Per the help text, after 1.5 s of trying to line up, a shooter fires
            // even if it is still outside AimTolerance.
            AimPatience = c.Bind("21. Aiming & Artillery", "AimPatience", 1.5f, "Seconds a shooter keeps trying to line up before firing anyway (stops units that can't turn from never shooting).");
            // A fraction of full speed, so 0.6 means moving at 60 percent while aiming.
            AimMoveSpeed = c.Bind("21. Aiming & Artillery", "AimMoveSpeed", 0.6f, "Speed shooters move at while they aim and fire on the move (1 = full speed).");
            ArtilleryAI = c.Bind("21. Aiming & Artillery", "ArtilleryAI", true, "Cannons, ballistas, catapults, hwachas, mortars and other artillery get their own AI: the crew lays the gun on the target, stays put and fires, never turns away mid-shot, doesn't crouch, go prone, cower, panic, trip, drop the gun or run off, and barely flinches.");
            // A multiplier on the stress and suppression that crews take. At 0.35, an event worth
            // 10 stress to other units is worth 3.5 to a gun crew.
            ArtilleryNerve = c.Bind("21. Aiming & Artillery", "ArtilleryNerve", 0.35f, "How much stress and suppression gun crews take compared to other units (0.35 = about a third; 1 = same as everyone).");
            // At 110 degrees per second, swinging a gun through 180 degrees takes about 1.6 s.
            ArtilleryTurnRate = c.Bind("21. Aiming & Artillery", "ArtilleryTurnRate", 110f, "How fast (degrees per second) a crew swings a heavy gun round onto its target.");
            // Stricter than the shooters' AimTolerance by default: 12 degrees against 25.
            ArtilleryAimTolerance = c.Bind("21. Aiming & Artillery", "ArtilleryAimTolerance", 12f, "How far off (degrees) artillery may be pointing and still fire.");
            // Stored as ClearTheLine, and the wait below as ClearTheLineWait, so the pair sit
            // together by key name in the file.
            ArtilleryLaneCheck = c.Bind("21. Aiming & Artillery", "ClearTheLine", true, "Flat-firing artillery won't fire straight through its own side: it holds the shot and shouts for friends to clear the line, and friends standing in front of a loaded gun step out of the way on their own.");
            // An upper bound in seconds. After 2.5 s, the gun fires even if friends are still in
            // the line.
            ArtilleryLaneHold = c.Bind("21. Aiming & Artillery", "ClearTheLineWait", 2.5f, "Most seconds a gun waits for its line of fire to clear before firing anyway.");
            ProtectTheGun = c.Bind("21. Aiming & Artillery", "ProtectTheGun", true, "When melee enemies rush a gun crew, nearby friendly melee units who aren't busy fighting run over to protect the gun.");
            // Stored as ExtraArtilleryNames. It has no AcceptableValueList, so the comma-separated
            // format in its help text is not checked when the file is loaded.
            ArtilleryNames = c.Bind("21. Aiming & Artillery", "ExtraArtilleryNames", "", "Extra words (comma separated) that mark a unit as artillery when they appear in its unit or weapon name. Useful for modded units.");
            // Paired with ArtilleryNames. Per its help text, a match here takes precedence over a
            // match there.
            NotArtilleryNames = c.Bind("21. Aiming & Artillery", "NotArtilleryNames", "", "Words (comma separated) that stop a unit being treated as artillery even if its name matches.");
        }

        /// <summary>
        /// The colour that Upgrade writes into BloodColor for files below version 200. Being static
        /// readonly, it is set when the class is initialised, before Upgrade can run, even though
        /// it is declared after the methods that use it.
        /// </summary>
        private static readonly Color DarkBlood = new Color(0.19f, 0f, 0.008f, 1f);

        /// <summary>
        /// The entry point. It binds the core sections 0 to 11 and most of 8, then runs migration
        /// and the later binders in a fixed order. Upgrade must come after every entry it touches,
        /// ConfigVersion included. BindV4 must come after Upgrade: if BindV4's Upgrade400 raised a
        /// 250 file to 400 first, Upgrade would read 400, return at once and skip the steps from
        /// 250 to 320.
        /// </summary>
        public static void Bind(ConfigFile c) {
            // 1. REACTIVE PHYSICS
            PhysicsEnabled = c.Bind("1. Reactive Physics", "Enabled", true, "Euphoria-style reactive ragdolls: flinches, stumbles, knockdowns, dying animations.");
            // A multiplier: 0 turns hit jolts off and 1 is unchanged. Upgrade's branch for
            // versions 150 to 169 resets older files to 1.
            HitImpulse = c.Bind("1. Reactive Physics", "HitImpulse", 1f, "How hard hits jolt the struck body part (0 = off, 2 = very heavy).");
            // The default 1.2 equals the floor that Upgrade250 applies, so an upgraded file and a
            // fresh one both end at 1.2 unless the user set more.
            FlinchStrength = c.Bind("1. Reactive Physics", "FlinchStrength", 1.2f, "How much a hit weakens a unit's muscles (makes them reel).");
            // The default 1.3 likewise equals Upgrade250's floor for this entry.
            StumbleStrength = c.Bind("1. Reactive Physics", "StumbleStrength", 1.3f, "Strength of stagger steps and the fight to stay upright.");
            // A fraction of max health. At 0.22, a unit with 100 max health can be knocked down by
            // a single hit of 22 or more. Upgrade250 caps older files at this same 0.22.
            KnockdownThreshold = c.Bind("1. Reactive Physics", "KnockdownThreshold", 0.22f, "A single hit taking at least this fraction of max health can knock a unit down.");
            WoundClutch = c.Bind("1. Reactive Physics", "WoundClutch", true, "Free hands grab at wounds.");
            FallBracing = c.Bind("1. Reactive Physics", "FallBracing", true, "Falling units throw their hands out to catch themselves.");
            // Stored as DyingTimeMin. With DyingMax it bounds an interval of 2.2 to 4.4 s by
            // default. Nothing here checks that the minimum stays below the maximum.
            DyingMin = c.Bind("1. Reactive Physics", "DyingTimeMin", 2.2f, "Min seconds a mortally wounded unit staggers around on its own legs before it dies.");
            DyingMax = c.Bind("1. Reactive Physics", "DyingTimeMax", 4.4f, "Max seconds a mortally wounded unit staggers around on its own legs before it dies.");
            // A probability. Upgrade caps older files at this same 0.35.
            DeathThroesChance = c.Bind("1. Reactive Physics", "DeathThroesChance", 0.35f, "Chance a dead body writhes for a few seconds on the ground.");
            DeathThroesStrength = c.Bind("1. Reactive Physics", "DeathThroesStrength", 1f, "Strength of death throes.");
            // A probability; 0.12 is about one dead body in eight. Upgrade caps older files at
            // 0.12 as well.
            CrawlChance = c.Bind("1. Reactive Physics", "CrawlChance", 0.12f, "Chance a dead body isn't quite done: after a beat on the ground it rolls onto its front and drags itself, hand over hand, to a wall or behind cover, smearing blood, and dies there.");
            CrawlStrength = c.Bind("1. Reactive Physics", "CrawlStrength", 1f, "How hard crawling bodies pull themselves along.");
            CrawlToCover = c.Bind("1. Reactive Physics", "CrawlToCover", true, "Crawling bodies head for the nearest wall or cover away from the enemy (off = they just crawl away from the enemy).");
            StaggerSteps = c.Bind("1. Reactive Physics", "StaggerSteps", true, "Hit and dying units take real steps with their own legs (the game's walking) in the direction they're knocked or staggering.");
            // A probability from 0 to 1. At 0.75, three in four mortally wounded units drop their
            // weapon.
            DropWeaponChance = c.Bind("1. Reactive Physics", "DropWeaponChance", 0.75f, "Chance a mortally wounded unit drops its weapon.");
            HideDyingFromEnemies = c.Bind("1. Reactive Physics", "HideDyingFromEnemies", true, "Enemies stop targeting a unit that is staggering through its dying act, so its death isn't cut short by the next swing.");
            // Joint strength after death, where 1 is the game's own stiffness. The default 0.2
            // keeps a fifth of it.
            LimpCorpses = c.Bind("1. Reactive Physics", "LimpCorpses", 0.2f, "How stiff dead bodies stay (joint strength after death: 1 = vanilla stiff mannequins, 0.2 = heavy, floppy ragdolls).");
            WallStumble = c.Bind("1. Reactive Physics", "WallStumble", true, "Dying units near a wall stagger to it, brace on it and slide down.");
            DeathVariety = c.Bind("1. Reactive Physics", "DeathVariety", true, "Mix of death styles: reel back, stumble forward, spin, drop to the knees.");

            // 2. BLOOD
            BloodEnabled = c.Bind("2. Blood", "Enabled", true, "Procedural blood: spurts, mist, splatters, pools.");
            // A multiplier on particle count. Upgrade's branch for versions 150 to 169 sets it to
            // 1.2, the same as this default.
            BloodAmount = c.Bind("2. Blood", "Amount", 1.2f, "Multiplier on the number of blood particles.");
            ArterialSpray = c.Bind("2. Blood", "ArterialSpray", true, "Big wounds keep pulsing blood for a few seconds.");
            BloodPools = c.Bind("2. Blood", "Pools", true, "Blood pools spread under bodies once they settle.");
            // Upgrade's branch for versions 150 to 169 also writes 1.2 here, matching this
            // default.
            PoolSize = c.Bind("2. Blood", "PoolSize", 1.2f, "Multiplier on blood pool size.");
            DripTrails = c.Bind("2. Blood", "DripTrails", true, "Badly wounded units leave drips behind them.");
            // Its help text marks it unused and points to DecalCapacity, which is bound further
            // down in this method with 60000.
            MaxDecals = c.Bind("2. Blood", "MaxDecals", 1400, "Old setting, no longer used (see DecalCapacity).");
            // 0 means splatters stay until reset. Any positive number is a lifetime in seconds.
            DecalLifetime = c.Bind("2. Blood", "DecalLifetime", 0f, "Seconds before splatters fade (0 = stay until the battle is reset).");
            // Stored as ClearOnBattleReset, a different name from the field.
            ClearBloodOnReset = c.Bind("2. Blood", "ClearOnBattleReset", true, "Remove all blood when you go back to unit placement.");
            // The default comes from BloodPalette.DefaultFresh, the same value Upgrade420 writes
            // when it replaces an old default colour. Upgrade overwrites this with DarkBlood on
            // files below 200.
            BloodColor = c.Bind("2. Blood", "Color", BloodPalette.DefaultFresh, "The blood colour. Everything uses it: drops in the air, streams, puddles and stains on the ground and walls, wounds. Blood only gets darker from here as it pools and dries.");
            // Multiply is both the first list entry and the default, so an unknown word also ends
            // up as Multiply. The BloodLighting help text in BindV4 refers to this key's Alpha
            // choice.
            DecalBlend = c.Bind("2. Blood", "DecalBlend", "Multiply", new ConfigDescription("How blood on the ground and walls is drawn. Multiply darkens the surface underneath, so blood is deep and dark and sits in shadow like real blood. Alpha paints it on top.", new AcceptableValueList<string>("Multiply", "Alpha")));
            DirectionalSpatter = c.Bind("2. Blood", "DirectionalSpatter", true, "Hits throw a cone of spatter in the direction of the blow: elongated drops and spray streaks on the ground and walls behind the victim.");
            SpatterAmount = c.Bind("2. Blood", "SpatterAmount", 1f, "Multiplier on directional spatter.");
            BodyWounds = c.Bind("2. Blood", "BodyWounds", true, "Visible wounds on the body (holes, gashes, exit wounds) with blood running down the body from them, following gravity, before and after death. They stay on the body.");
            WoundRunLength = c.Bind("2. Blood", "WoundRunLength", 1f, "How far blood runs down the body from wounds (multiplier).");
            Smears = c.Bind("2. Blood", "Smears", true, "Bloody bodies sliding or crawling smear blood across the ground and walls.");
            Handprints = c.Bind("2. Blood", "Handprints", true, "Bloody handprints where dying units brace and crawl.");
            WallDrips = c.Bind("2. Blood", "WallDrips", true, "Blood that hits walls runs down them.");

            // 3. TACTICAL AI
            AIEnabled = c.Bind("3. Tactical AI", "Enabled", true, "Smarter, more cinematic unit movement.");
            // The Eyes help text says Eyes replaces this, but both remain bound as separate
            // switches.
            ObstacleAvoidance = c.Bind("3. Tactical AI", "ObstacleAvoidance", true, "Units steer around walls and rocks and unstick themselves.");
            Flanking = c.Bind("3. Tactical AI", "Flanking", true, "Melee units approach on arcs to flank instead of a straight conga line.");
            FlankChance = c.Bind("3. Tactical AI", "FlankChance", 0.6f, "How keen melee units are to go round a flank (with VariedApproach on this scales the flank and wide-route choices).");
            VariedApproach = c.Bind("3. Tactical AI", "VariedApproach", true, "Units don't all take the same route at the enemy: each picks its own way in (straight, its own lane, round a flank, or out wide through a different route), balanced against nearby friends so groups split up and come from several directions.");
            ApproachVariety = c.Bind("3. Tactical AI", "ApproachVariety", 1f, "How often units pick a different way in instead of going straight at the enemy. 0 = always straight, 1 = default, 2 = lots of flanking and different routes.");
            Charges = c.Bind("3. Tactical AI", "Charges", true, "Melee units sprint the last stretch into contact.");
            // In metres. At 9, a melee unit starts its sprint when 9 m from contact.
            ChargeDistance = c.Bind("3. Tactical AI", "ChargeDistance", 9f, "Distance at which melee units start their charge.");
            // The default here is 0.45, but Upgrade400 rewrites any value above 0.25 to 0.2, so a
            // fresh file ends at 0.2.
            Footwork = c.Bind("3. Tactical AI", "Footwork", 0.45f, "Side-to-side footwork when trading blows (0 = off).");
            // The default here is 0.3, but Upgrade400 rewrites anything above 0.1 to 0.08, which
            // is where a fresh file ends.
            RecoilChance = c.Bind("3. Tactical AI", "RecoilChance", 0.3f, "Chance a melee unit steps back after swinging.");
            RangedStrafe = c.Bind("3. Tactical AI", "RangedStrafe", true, "Ranged units strafe while shooting and side-step to find line of sight.");
            Separation = c.Bind("3. Tactical AI", "Separation", 1f, "How strongly units spread out instead of clumping (0 = off).");
            WoundedBehaviour = c.Bind("3. Tactical AI", "WoundedBehaviour", true, "Badly hurt units limp, stop sprinting and sometimes back off.");
            MoraleReactions = c.Bind("3. Tactical AI", "MoraleReactions", true, "Hurt units flinch away when an ally dies next to them.");
            Callouts = c.Bind("3. Tactical AI", "Callouts", true, "On-screen text above units' heads when they talk (chatter, callouts).");
            CalloutScale = c.Bind("3. Tactical AI", "CalloutScale", 1f, "Size of callout text.");

            // 4. CINEMATICS
            KillSlowMo = c.Bind("4. Cinematics", "KillSlowMo", true, "Occasional slow-motion on kills near the camera and big moments.");
            // A probability per qualifying kill; 0.15 is about one in seven. Upgrade300 floors
            // older files at this default.
            SlowMoChance = c.Bind("4. Cinematics", "SlowMoChance", 0.15f, "Chance an on-screen kill near the camera triggers slow-mo.");
            // Stored as SlowMoTimeScale. Upgrade400 raises anything below 0.45, so this 0.3
            // default becomes 0.45 in a fresh file.
            SlowMoScale = c.Bind("4. Cinematics", "SlowMoTimeScale", 0.3f, "Time scale during slow-mo.");
            // Real seconds, so the hold is not stretched by the slow motion it creates. At a 0.45
            // time scale, 0.55 real seconds covers about 0.25 s of game time.
            SlowMoHold = c.Bind("4. Cinematics", "SlowMoHoldSeconds", 0.55f, "Real seconds slow-mo is held.");
            // Real seconds between slow-motion moments. Upgrade300 caps older files at this same
            // 5.
            SlowMoCooldown = c.Bind("4. Cinematics", "SlowMoCooldown", 5f, "Min real seconds between slow-mo moments.");
            CinematicGrade = c.Bind("4. Cinematics", "CinematicGrade", true, "Film look: vignette, contrast, grain, light chromatic aberration.");
            // Upgrade400 caps anything above 0.7, so this default of 1 becomes 0.7 in a fresh
            // file.
            GradeStrength = c.Bind("4. Cinematics", "GradeStrength", 1f, "Strength of the film look (0-1.5).");
            // Bound true, but Upgrade400 sets it false outright, so it starts off in any file
            // below 400, new ones included.
            ImpactPulses = c.Bind("4. Cinematics", "ImpactPulses", true, "Brief vignette/aberration pulses on nearby kills and explosions.");
            // Defaults to false. DirectorLetterbox below controls bars on the Director camera
            // separately.
            Letterbox = c.Bind("4. Cinematics", "Letterbox", false, "Cinematic black bars (always on).");
            DirectorLetterbox = c.Bind("4. Cinematics", "DirectorLetterbox", true, "Show black bars while the Director camera is running.");
            DirectorDepthOfField = c.Bind("4. Cinematics", "DirectorDepthOfField", true, "Depth of field on the Director camera.");
            // DirectorShotMin and DirectorShotMax form a 3.5 to 7 s interval per shot. Nothing
            // checks that the minimum stays below the maximum.
            DirectorShotMin = c.Bind("4. Cinematics", "DirectorShotMin", 3.5f, "Min seconds per Director shot.");
            DirectorShotMax = c.Bind("4. Cinematics", "DirectorShotMax", 7f, "Max seconds per Director shot.");
            ShowToasts = c.Bind("4. Cinematics", "ShowToasts", true, "Show a small on-screen note when you toggle features.");

            // 5. HOTKEYS
            KeyDirector = c.Bind("5. Hotkeys", "DirectorCamera", KeyCode.F9, "Toggle the auto-directed cinematic camera (during battle).");
            KeyNextShot = c.Bind("5. Hotkeys", "DirectorNextShot", KeyCode.F10, "Cut to a new Director shot.");
            KeyGrade = c.Bind("5. Hotkeys", "ToggleGrade", KeyCode.F8, "Toggle the cinematic film look.");
            KeyLetterbox = c.Bind("5. Hotkeys", "ToggleLetterbox", KeyCode.F7, "Toggle letterbox bars.");
            KeyClearBlood = c.Bind("5. Hotkeys", "ClearBlood", KeyCode.F6, "Remove all blood.");
            // F5 to F10 go to the six hotkeys in this block; F2 and F3 are taken by the debug keys
            // in BindV4.
            KeyToggleAI = c.Bind("5. Hotkeys", "ToggleAI", KeyCode.F5, "Toggle the tactical AI (to compare).");

            // Bound after the hotkeys, but its section string places it with the other 1. Reactive
            // Physics entries. Upgrade300 floors older files at this default 2, after the branch
            // for versions 150 to 169 first resets it to 1.
            RagdollDrama = c.Bind("1. Reactive Physics", "RagdollDrama", 2f, "Overall violence of hit reactions. Bullets jolt the struck limb and twist the body, heavy hits throw the whole body (1 = subtle, 2 = action movie).");
            // The same pattern: the default 1.4 is Upgrade300's floor, reached from 0.8 through
            // Upgrade250's 1.1 for files in the 150 to 169 range.
            LaunchStrength = c.Bind("1. Reactive Physics", "LaunchStrength", 1.4f, "How far cannonballs, boulders and explosions throw bodies.");

            // 6. GORE
            GoreEnabled = c.Bind("6. Gore", "Dismemberment", true, "Procedural dismemberment. Cannonballs, boulders and explosions tear limbs off; big blades and heavy weapons can sever on brutal hits. Gunshots only bleed.");
            // A multiplier on every dismemberment chance. Upgrade caps it at 0.6 for files below
            // 170, then Upgrade420 resets an exact 0.6 to 1. A fresh file makes this round trip
            // and ends at 1.
            DismemberChance = c.Bind("6. Gore", "DismemberChance", 1f, "Multiplier on every dismemberment chance (0.5 = rarer, 2 = much more often).");
            // Bound false, so gunshots sever nothing until a user opts in.
            BulletDismember = c.Bind("6. Gore", "BulletDismember", false, "Let gunshots sever limbs too (off by default: shots only cause blood and reactions).");
            SharpMeleeDismember = c.Bind("6. Gore", "SharpMeleeDismember", true, "Swords, axes and other blades can lop off limbs and heads on killing or very heavy blows.");
            FullBodyGib = c.Bind("6. Gore", "FullBodyGib", true, "A point-blank explosion or cannonball on a killing hit can blow a body apart completely.");
            // A multiplier on the damage over time after losing a limb; 0 removes that damage.
            // This is not the same entry as BleedRate in section 12.
            BleedOutRate = c.Bind("6. Gore", "BleedOutRate", 1f, "Units that survive losing a limb take damage over time. Multiplier on that bleed-out (0 = no damage over time).");
            StumpBleedSeconds = c.Bind("6. Gore", "StumpBleedSeconds", 12f, "How long stumps pump blood.");
            LegLossCrawl = c.Bind("6. Gore", "LegLossCrawl", true, "A unit that loses a leg collapses and drags itself along with its arms.");
            // 0 means limbs stay until reset. Otherwise it is in seconds, with a default of 120,
            // or two minutes.
            GibLifetime = c.Bind("6. Gore", "GibLifetime", 120f, "Seconds severed limbs stay before shrinking away (0 = until the battle is reset).");
            // A count cap. Past 90 severed limbs, the oldest are removed per its help text.
            MaxGibs = c.Bind("6. Gore", "MaxGibs", 90, "Max severed limbs in the scene; the oldest are removed past this.");
            // A force threshold. Per its help text, it is used only when a projectile's name does
            // not classify it.
            HeavyProjectileForce = c.Bind("6. Gore", "HeavyProjectileForce", 1500f, "Projectiles with at least this much hit force count as heavy (cannonball class) when their name doesn't say what they are.");
            HeavyThrownMass = c.Bind("6. Gore", "HeavyThrownMass", 12f, "Physics projectiles (rolling cannonballs, boulders, barrels) at least this heavy count as heavy hits.");
            // The default 15 matches the floor that Upgrade applies to files below 150.
            HeavyMeleeMass = c.Bind("6. Gore", "HeavyMeleeMass", 15f, "Melee weapons at least this heavy count as heavy weapons (giant hammers, halberds).");
            LogHitTypes = c.Bind("6. Gore", "LogHitTypes", false, "Write each new projectile/weapon and how it was classified to the BepInEx log once, for tuning.");
            // The help text anchors 0.5 as restrained and 3 as the most extreme; the default 1.5
            // sits between them.
            Brutality = c.Bind("6. Gore", "Brutality", 1.5f, "How gory dismemberment looks: number of meat chunks and bone shards, strength of the arterial jet, size of blood-soaked areas, length of bone and flesh strips (0.5 = restrained, 3 = splatter film).");
            BoneStumps = c.Bind("6. Gore", "BoneStumps", true, "Splintered bone sticks out of stumps and severed limbs.");
            DanglingFlesh = c.Bind("6. Gore", "DanglingFlesh", true, "Strips of flesh hang off wounds and swing as the body moves.");
            SoakedWounds = c.Bind("6. Gore", "SoakedWounds", true, "Blood soaks into the skin and clothes around both ends of a cut.");
            // Stored simply as Chunks. MaxChunks below caps chunks and shards separately from
            // MaxGibs, which caps whole limbs.
            GoreChunks = c.Bind("6. Gore", "Chunks", true, "Meat chunks and bone shards fly out when a limb is torn off.");
            MaxChunks = c.Bind("6. Gore", "MaxChunks", 160, "Max meat chunks and bone shards in the scene; the oldest are removed past this.");
            // Placed in section 2 although it is bound among the gore entries. By default up to
            // 60000 splats stay, and the oldest are recycled beyond that.
            DecalCapacity = c.Bind("2. Blood", "DecalCapacity", 60000, "How many blood splats can stay on the map at once before the oldest are recycled. Splats are batched into shared meshes, so large numbers are cheap.");
            BodyWeight = c.Bind("1. Reactive Physics", "BodyWeight", 0.6f, "Extra gravity on limp and dead bodies so they drop and settle with weight instead of drifting (0 = off).");
            WoundBleedTime = c.Bind("2. Blood", "WoundBleedTime", 1f, "How long wounds keep bleeding (multiplier). Bad wounds pulse blood, small ones drip.");
            DeathGrabs = c.Bind("1. Reactive Physics", "DeathGrabs", true, "Dying units grab at a nearby wall or ally and hold on before they collapse.");
            // Stored as DyingActs. The kinds of killing hit that skip the act are listed only in
            // the help text; this binding does not encode them.
            MortalWounds = c.Bind("1. Reactive Physics", "DyingActs", true, "A killing hit (other than cannonballs, close explosions, very fast heavy weapons and head hits) leaves the unit on its feet for a moment: it stumbles on its own legs, clutches the wound, drops its weapon, grabs at things and then collapses.");
            // Stored as MinimumReaction: a floor on reaction size as a fraction of health. At 0.3,
            // a hit doing 5 percent of health reacts like one doing 30 percent, while a 50 percent
            // hit is unaffected.
            MinReaction = c.Bind("1. Reactive Physics", "MinimumReaction", 0.3f, "Every hit reacts at least as if it took this fraction of the unit's health, so even light hits are visible (0 = scale purely with damage).");
            WoundStains = c.Bind("2. Blood", "WoundStains", true, "Blood soaks into the body and clothes where a unit was hit, with a trickle running down, and stays while it fights on.");
            // A probability. At 0.8, four in five qualifying units catch themselves on the object.
            WallCatchChance = c.Bind("1. Reactive Physics", "WallCatchChance", 0.8f, "Chance a unit reeling into (or dying next to) a wall, rock, crate, tree or other solid object grabs it and steadies itself. The living push off and fight on; the dying hold on for a moment, then slide down it to the ground.");
            // A probability that per the help text is rolled on each new injury and again every
            // few seconds. 0.55 is just over even odds per roll.
            ClutchChance = c.Bind("1. Reactive Physics", "ClutchChance", 0.55f, "Chance a hurt unit grabs an injury: presses a wound, cradles a broken bone, squeezes a stump. Rolled on each new injury and again every few seconds (higher while dying), so it isn't every time.");
            // Bound true, but Upgrade400 sets it false outright, so every file below 400, fresh
            // ones included, ends with rescues in every battle.
            HelpDownedOnlyWithDirector = c.Bind("3. Tactical AI", "HelpDownedOnlyWithDirector", true, "Friends only run to downed units (to drag them to cover, kneel by them or stand guard) while the Director camera is on, so normal battles play out as usual.");
            // Off by default. TestInterval below sets the seconds between its staged scenes, 16 by
            // default.
            TestMode = c.Bind("9. Testing", "TestMode", false, "For testing the mod: during a battle, every few seconds a unit away from the enemy is put down and a friend is sent to kneel by it or drag it to cover, the camera follows it, and poses are written to the log. Leave off for normal play.");
            TestInterval = c.Bind("9. Testing", "TestInterval", 16f, "Seconds between staged test scenes.");
            // Section 0. Internal holds only this entry and ConfigVersion.
            DebugLog = c.Bind("0. Internal", "DebugLog", false, "Write a short summary of what the physics and gore systems did to the BepInEx log every 20 seconds of battle.");
            // The default 0 makes a brand new file look older than every upgrade step, so Upgrade
            // and BindV4's steps all run on the first load. It must be bound before Upgrade is
            // called at the end of this method, since Upgrade reads it first.
            ConfigVersion = c.Bind("0. Internal", "ConfigVersion", 0, "Used by the mod to upgrade old settings once. Don't change it.");
            SmearRibbons = c.Bind("2. Blood", "SmearRibbons", true, "Draw smears as one continuous streak instead of separate stamps.");
            BoneBreaks = c.Bind("6. Gore", "BoneBreaks", true, "Heavy blows can break bones. A broken limb goes floppy and bends the wrong way with a crack. A unit with a broken leg goes down and then limps; with both legs broken it drags itself along. A broken arm drops what it was holding. Units survive broken bones.");
            BoneBreakChance = c.Bind("6. Gore", "BoneBreakChance", 1f, "Multiplier on the chance of breaking a bone. Blunt and heavy weapons, cannonballs, explosions and bad falls break bones most; blades rarely.");
            BulletFractures = c.Bind("6. Gore", "BulletFractures", true, "Gunshots can occasionally shatter a limb bone.");
            CompoundFractures = c.Bind("6. Gore", "CompoundFractures", true, "The worst breaks are open: splintered bone sticks out of a torn, bleeding wound.");
            SurvivableAmputations = c.Bind("6. Gore", "SurvivableAmputations", true, "Axes, halberds and other heavy blades on a hard blow, close explosions and cannonballs can take a limb off a unit that survives the hit. The stump bleeds heavily at first, then clots, so a healthy unit lives on (a hurt one may still bleed out).");
            // In seconds. 0 is a special value meaning the bleeding never slows, not that it clots
            // at once.
            ClotSeconds = c.Bind("6. Gore", "ClotSeconds", 8f, "How quickly a stump's bleeding slows (seconds). Lower = more units survive amputation, 0 = bleeding never slows (always bleeds out).");
            // Stored as DownedTimeMin. With DownedMax it gives a window of 5 to 12 s on the
            // ground, and per its help text a minimum of 0 means dying on falling.
            DownedMin = c.Bind("1. Reactive Physics", "DownedTimeMin", 5f, "After staggering out its dying act, a unit at zero health collapses but isn't dead yet: for this many seconds (min) it writhes, clutches its wounds, tries to push itself up, drags itself towards cover, reaches out, then dies. 0 = die as soon as it falls.");
            DownedMax = c.Bind("1. Reactive Physics", "DownedTimeMax", 12f, "Max seconds a downed unit lives on the ground.");
            // A probability; 0.5 is an even split between crawling towards cover and staying put.
            DownedCrawlChance = c.Bind("1. Reactive Physics", "DownedCrawlChance", 0.5f, "Chance a downed unit drags itself towards cover (otherwise it writhes and struggles where it fell).");
            Heroics = c.Bind("3. Tactical AI", "Heroics", true, "Cinematic behaviour: units drag wounded friends out of the fight, stand guard over the fallen, stay behind to cover a retreat, make last stands, go after whoever killed a friend, and come to help an outnumbered ally.");
            RescueChance = c.Bind("3. Tactical AI", "RescueChance", 0.45f, "Chance a nearby unit runs to a downed ally and drags them out of the fight.");
            Bodyguards = c.Bind("3. Tactical AI", "Bodyguards", true, "Units stand over a downed friend, between them and the enemy, and fight from there.");
            Sacrifices = c.Bind("3. Tactical AI", "Sacrifices", true, "When a squad falls back, one stays behind and charges to buy time; badly hurt or hopelessly outnumbered units make a last-stand charge.");
            Avenge = c.Bind("3. Tactical AI", "Avenge", true, "A unit that sees a friend killed next to it may go straight for the killer.");
            AssistAllies = c.Bind("3. Tactical AI", "AssistAllies", true, "Free units run to help an ally fighting two or more enemies, coming at the attackers from the side.");
            UseCover = c.Bind("3. Tactical AI", "UseCover", true, "Archers, gunners and other ranged units find firing positions behind walls, rocks and fences and fight from there; badly wounded units of any kind get out of the line of fire behind cover. Rescuers drag the wounded behind cover.");
            // Upgrade260 caps older files at this same 0.25.
            ComfortChance = c.Bind("3. Tactical AI", "ComfortChance", 0.25f, "Chance a friend kneels beside a dying unit, hands pressed on the wound, begging them to hold on (when no enemy is right there; under fire they drag them out instead).");
            BattleChatter = c.Bind("3. Tactical AI", "BattleChatter", true, "On-screen battle chatter: the wounded crying out, the dying asking for help, \"Man down!\", \"MEDIC!\", \"Got one!\".");

            // 7. SOUND
            SoundEnabled = c.Bind("7. Sound", "Enabled", true, "Synthesized sounds: blood dripping and splattering, flesh tearing when limbs come off, bones cracking, chunks of meat landing.");
            // Upgrade250 caps older files at 0.5, which equals this default.
            SoundVolume = c.Bind("7. Sound", "Volume", 0.5f, "Master volume for the mod's sounds (they also follow the game's sound effects volume).");
            BloodSoundVolume = c.Bind("7. Sound", "BloodVolume", 0.8f, "Drops, drips, splats and spatter.");
            GoreSoundVolume = c.Bind("7. Sound", "GoreVolume", 1f, "Flesh ripping apart and meat landing.");
            BoneSoundVolume = c.Bind("7. Sound", "BoneVolume", 1f, "Bones breaking.");
            SoundDistance = c.Bind("7. Sound", "Distance", 1f, "How far away the sounds can be heard (multiplier).");

            // 9. NERVES & MISHAPS
            EmotionsEnabled = c.Bind("9. Nerves & Mishaps", "Enabled", true, "Units have nerves: stress builds from explosions, friends dying next to them, getting hit and being outnumbered, and fades when things calm down. Rattled units cower, panic or fumble their weapons; brave ones shout the others back to their senses. Also trips, shell shock, cheering and helping each other up.");
            // A multiplier on how fast stress builds. Upgrade320 floors older files at this
            // default 1.25.
            StressGain = c.Bind("9. Nerves & Mishaps", "StressGain", 1.25f, "How fast stress builds (0.5 = hardened veterans, 2 = everyone's terrified).");
            // In seconds into a battle, so there are no trips or fumbles during the first 20 s.
            MishapDelay = c.Bind("9. Nerves & Mishaps", "MishapDelay", 20f, "Seconds into a battle before units can trip or fumble their weapons.");
            TripChance = c.Bind("9. Nerves & Mishaps", "TripChance", 1f, "How often running units trip and go sprawling, unhurt (0 = never, 2 = clumsy). They hit the ground, sometimes scramble along on hands and knees, then push themselves back up.");
            // A probability per trip. At 0.45, just under half of trips knock the weapon loose.
            TripDropsWeapon = c.Bind("9. Nerves & Mishaps", "TripDropsWeapon", 0.45f, "Chance a trip sends the weapon flying out of the unit's hands.");
            FumbleChance = c.Bind("9. Nerves & Mishaps", "FumbleChance", 1f, "How often units in the thick of a fight fumble their weapon, unhurt: it slips, they juggle for it, it drops, and they fight on with their fists (more often when stressed; 0 = never).");
            // A fraction of a team. With 0.25 and a team of 20 units, at most 5 can lose their
            // weapons to these causes.
            MaxDisarmedFraction = c.Bind("9. Nerves & Mishaps", "MaxDisarmedFraction", 0.25f, "At most this fraction of a team can lose its weapons to trips, fumbles, panic and shell shock.");
            ShellShock = c.Bind("9. Nerves & Mishaps", "ShellShock", true, "Units who survive an explosion close by are shell-shocked: they stumble around dazed with their hands over their ears, sometimes drop to their knees or drop their weapon, and don't fight for a few seconds.");
            ShellShockChance = c.Bind("9. Nerves & Mishaps", "ShellShockChance", 1f, "Multiplier on the chance of shell shock.");
            Cowering = c.Bind("9. Nerves & Mishaps", "Cowering", true, "Units pushed past their breaking point drop to their knees, curl up with their hands over their heads and shake for a few seconds.");
            CowerChance = c.Bind("9. Nerves & Mishaps", "CowerChance", 1f, "Chance a unit at its breaking point cowers.");
            Panic = c.Bind("9. Nerves & Mishaps", "Panic", true, "The most nervous units, completely overwhelmed, sometimes turn and run for a few seconds, arms up, before pulling themselves together and coming back.");
            Cheering = c.Bind("9. Nerves & Mishaps", "Cheering", true, "Units sometimes thrust their weapon or fist in the air after a kill.");
            HelpUp = c.Bind("9. Nerves & Mishaps", "HelpUp", true, "A calm friend right next to a unit that tripped, is cowering or is shell-shocked comes over, grabs its hand and hauls it up, or shakes it by the shoulders until it snaps out of it. Only when no enemy is close.");
            // Defaults to false. HelpDownedOnlyWithDirector, which Upgrade400 forces false, plays
            // the same role for downed units.
            HelpUpOnlyWithDirector = c.Bind("9. Nerves & Mishaps", "HelpUpOnlyWithDirector", false, "Only let friends come over to help each other up while the Director camera is on.");

            // 10. TACTICS & REACTIONS
            TacticsEnabled = c.Bind("10. Tactics & Reactions", "Enabled", true, "Units behave like soldiers under fire: they flinch and duck from shots and blasts, get pinned down, kneel to fire, hit the dirt, pop up from behind cover to shoot and leapfrog forward while friends cover them. Needs the Tactical AI on.");
            Stances = c.Bind("10. Tactics & Reactions", "Stances", true, "Units switch between standing, crouching (down on one knee, still firing) and prone (flat on the ground, hands over the head).");
            CrouchChance = c.Bind("10. Tactics & Reactions", "CrouchChance", 1f, "How readily ranged units drop to a knee to fire when they're in range and not about to be charged (0 = never).");
            ProneChance = c.Bind("10. Tactics & Reactions", "ProneChance", 1f, "How readily units hit the dirt when a blast goes off nearby or they're pinned down by fire. When one does, it shouts \"Get down!\" and friends nearby follow a beat later.");
            Bounding = c.Bind("10. Tactics & Reactions", "Bounding", true, "Ranged units leapfrog: if most of the shooters around one are already kneeling and firing, it keeps moving up (\"Moving!\"), and when few are, it drops to cover them (\"Covering!\").");
            CoverPeeking = c.Bind("10. Tactics & Reactions", "CoverPeeking", true, "Ranged units in cover duck down behind it, pop up to fire, and duck again. They stay down longer when pinned. Badly wounded units in cover stay down.");
            Flinches = c.Bind("10. Tactics & Reactions", "Flinches", true, "Units flinch away from shots landing near them, nearby blasts and friends getting hit next to them: head ducks and turns away, an arm comes up, knees dip.");
            FlinchAmount = c.Bind("10. Tactics & Reactions", "FlinchAmount", 1f, "Strength of flinches.");
            SuppressionGain = c.Bind("10. Tactics & Reactions", "SuppressionGain", 1f, "How quickly incoming fire pins units down (near misses, being shot at, blasts).");
            // In metres. It is bound in section 3 with Callouts and CalloutScale, although it sits
            // among the section 10 entries in the code.
            CalloutRange = c.Bind("3. Tactical AI", "CalloutRange", 30f, "Chatter and callout text only shows for units within this many meters of the camera, and fades out towards the edge.");
            // A section 9 entry bound inside the section 10 block. The section string, not its
            // place in the code, decides where it is stored.
            Personalities = c.Bind("9. Nerves & Mishaps", "Personalities", true, "Every unit gets a personality: steady, veteran (calm, crouches and rallies others), rookie (jumpy, flinches hard, hits the dirt, panics), hothead (never ducks, taunts, charges whoever killed a friend), joker (wisecracks and taunts), caretaker (helps everyone up), stoic (barely says a word) or leader (calls contact, rallies from further away). It shapes their nerve, tactics and lines.");

            // 11. FIRST PERSON
            FirstPerson = c.Bind("11. First Person", "Enabled", true, "When you take control of a unit: the view kicks when you're hit or fire, leans into strafes, widens a little at a sprint and sways more as you weaken. Hits flash red at the edges, low health brings a heartbeat and a pulsing red vignette, nearby blasts leave a ringing in your ears, kills land with a freeze-frame, and dying plays out in slow motion as the colour drains away.");
            FPSway = c.Bind("11. First Person", "Sway", 1f, "Strength of the lean, breathing sway and hit kicks.");
            // Stored as SprintFOV, with Sway and HeartbeatAndRinging as the keys for its
            // neighbours. 0 turns the widening off.
            FPFovKick = c.Bind("11. First Person", "SprintFOV", 1f, "How much the view widens when running (0 = off).");
            Heartbeat = c.Bind("11. First Person", "HeartbeatAndRinging", true, "Heartbeat at low health and ringing ears after a close blast.");
            // Bound true, but Upgrade400 sets it false outright, so any file below 400 starts
            // without hit-stop.
            HitStop = c.Bind("4. Cinematics", "HitStop", true, "A split-second freeze-frame on brutal impacts close to the camera (blown-back deaths, launches, big slams, your kills in first person).");
            Bloom = c.Bind("4. Cinematics", "Bloom", true, "A soft glow on bright highlights as part of the film look; flares on impacts.");
            BloomStrength = c.Bind("4. Cinematics", "BloomStrength", 1f, "Strength of the glow.");
            // A section 8 entry bound here, ahead of the rest of section 8 further down.
            PostMortem = c.Bind("8. Drama Overdrive", "PostMortem", true, "After a body settles: sometimes a last heave of the chest, and a few nerve twitches of a hand or foot.");
            // Dust and grit settings are stored in section 2 with the blood entries. DustAmount in
            // section 17, bound in BindV4, is a separate multiplier.
            ImpactEffects = c.Bind("2. Blood", "ImpactEffects", true, "Dust and grit: shots kick up the dirt, bodies land in a puff of dust, explosions throw a rolling dust ring, flying grit and smoke that hangs in the air.");
            ImpactAmount = c.Bind("2. Blood", "ImpactAmount", 1f, "Multiplier on dust, grit and smoke.");
            // A UnityEngine.Color with alpha 1. Its help text suggests lightening it on snow maps.
            DustColor = c.Bind("2. Blood", "DustColor", new Color(0.55f, 0.5f, 0.42f, 1f), "Colour of kicked-up dust (make it whiter for snow maps).");

            // 3. TACTICAL AI (navigation)
            SmartNav = c.Bind("3. Tactical AI", "SmartNavigation", true, "Units plan real routes around walls, buildings and cliffs (and up stairs and ramps) whenever the straight way is blocked, and replan when they get stuck. The map is learned as units move about and shared by everyone.");
            // Stored as NavRaysPerFrame. As a per-frame budget, 220 probes per frame at 60 frames
            // a second allows up to 13200 probes a second.
            NavRayBudget = c.Bind("3. Tactical AI", "NavRaysPerFrame", 220, "Performance: how many map probes route planning may use per frame (lower if battles stutter).");
            // Stored as NavStepsPerFrame. The budget is shared by all units, so more units
            // searching at once means fewer steps for each in a frame.
            NavExpansionsPerFrame = c.Bind("3. Tactical AI", "NavStepsPerFrame", 700, "Performance: how much route searching may happen per frame across all units.");

            // 10. TACTICS & REACTIONS (fire positions)
            FirePositions = c.Bind("10. Tactics & Reactions", "FirePositions", true, "Ranged units keep weighing up where the best place to fight from is: in range, a clear shot, cover between them and the enemy, high ground, not exposed to other shooters, not about to be charged, not on top of a friend. They walk there on a real route (up stairs and ramps for high ground) and fight from it: standing, kneeling, popping up from cover, or (gunners) lying behind a ledge and rising to fire. Every few seconds they think again.");
            // A per-frame cap on how many units may weigh up positions. Lowering it spreads that
            // work over more frames.
            ThinksPerFrame = c.Bind("10. Tactics & Reactions", "ThinksPerFrame", 2, "Performance: how many units may weigh up positions in one frame.");
            SeekHighGround = c.Bind("10. Tactics & Reactions", "SeekHighGround", true, "Ranged units look for roofs, walls, hilltops and upper floors they can reach.");
            HighGroundWeight = c.Bind("10. Tactics & Reactions", "HighGroundWeight", 1f, "How much ranged units value height over the enemy (0 = don't care, 2 = obsessed).");
            // Stored as GunnersProne.
            ProneBehindCover = c.Bind("10. Tactics & Reactions", "GunnersProne", true, "Units with guns (muskets, rifles, pistols...) lie flat behind ledges and low walls and rise to a knee to fire over them.");

            // Its help text says it replaces ObstacleAvoidance, but that older switch is still
            // bound in this method, so both keys stay in the file.
            Eyes = c.Bind("3. Tactical AI", "Eyes", true, "Units look where they're walking: before each step they check a fan of directions at hip and knee height for walls, rocks, fences and buildings and take the clearest way that still heads where they want to go, committing to one side to get round things. If the way ahead stays blocked they plan a proper route. Replaces the old ObstacleAvoidance.");
            // Stored as EyeChecksPerFrame. The 400 checks per frame are shared by all units, so
            // 200 walking units average 2 each per frame.
            EyeCastsPerFrame = c.Bind("3. Tactical AI", "EyeChecksPerFrame", 400, "Performance: how many sight checks all units together may make per frame (lower if huge battles stutter).");

            // 8. DRAMA OVERDRIVE
            DramaEnabled = c.Bind("8. Drama Overdrive", "Enabled", true, "Action-movie deaths on top of everything else: bodies thrown off their feet by the killing blow, spun round, cut down like puppets, flung through the air flailing, slamming into the ground and bouncing, with camera shake and a slow-motion final kill.");
            DramaIntensity = c.Bind("8. Drama Overdrive", "Intensity", 1f, "How over the top it all is (0.5 = war film, 1 = action movie, 2 = completely unhinged).");
            DeathThrows = c.Bind("8. Drama Overdrive", "DeathThrows", true, "The killing blow throws the body in a film-style death: blown backwards off its feet, spun round by a shoulder hit, dropped like a puppet with its strings cut by a head hit, toppled flat on its face from behind, twisted down by a blade, or cartwheeled through the air by a cannonball.");
            // A probability per killing blow; 0.85 is about six in seven.
            DeathThrowChance = c.Bind("8. Drama Overdrive", "DeathThrowChance", 0.85f, "Chance a killing blow gets a death throw.");
            AirFlail = c.Bind("8. Drama Overdrive", "AirFlail", true, "Bodies flying through the air windmill their arms and kick their legs.");
            GroundSlams = c.Bind("8. Drama Overdrive", "GroundSlams", true, "Bodies that hit the ground or a wall hard land with a heavy thud, bounce and tumble, limbs splaying, spattering blood and sometimes breaking bones.");
            SlamBounce = c.Bind("8. Drama Overdrive", "SlamBounce", 1f, "How much bodies bounce and tumble when they slam into the ground (0 = they just stop dead).");
            CameraShake = c.Bind("8. Drama Overdrive", "CameraShake", true, "The camera shakes with nearby explosions, cannonball hits and bodies slamming down.");
            ShakeStrength = c.Bind("8. Drama Overdrive", "ShakeStrength", 1f, "Strength of the camera shake.");
            FinalKillCam = c.Bind("8. Drama Overdrive", "FinalKillCam", true, "The kill that wipes out the last of a team plays in deep slow motion (and the Director camera cuts to it).");
            // The default 0.12 is below the 0.2 floor that Upgrade400 applies, so a fresh file
            // ends at 0.2, a fifth of normal speed.
            FinalKillTimeScale = c.Bind("8. Drama Overdrive", "FinalKillTimeScale", 0.12f, "Time scale of the final kill.");
            // Real seconds. At a 0.2 time scale, 1.8 real seconds covers 0.36 s of game time.
            FinalKillSeconds = c.Bind("8. Drama Overdrive", "FinalKillSeconds", 1.8f, "Real seconds the final kill is held in slow motion.");
            // Upgrade400 caps this at 0.1, so the 0.3 default becomes 0.1 in a fresh file. It
            // shares the cooldown set by SlowMoCooldown.
            DramaticSlowMoChance = c.Bind("8. Drama Overdrive", "DramaticSlowMoChance", 0.3f, "Chance a spectacular on-screen death (a death throw, a launch, a big slam) triggers slow motion. Uses the slow-mo settings and cooldown under 4. Cinematics.");
            // Runs here, after ConfigVersion and every entry the upgrade steps touch are bound
            // above. It runs before BindV4, whose steps from 400 on assume this chain has already
            // brought the file to 320.
            Upgrade();
            // Binds sections 12 to 20 and applies the 400, 420 and 430 steps, so LitPools,
            // BloodColor and several section 1 to 9 values can change during this call.
            BindV4(c);
            // Section 21 entries. Swapping this call with BindV415 would change no value, because
            // neither method has a version step and their keys do not overlap.
            BindAim(c);
            // Runs after BindV4, so its section 16 entries join the BindV4 blood-fluid entries
            // under the same heading in the file.
            BindV415(c);
        }
    }
}
