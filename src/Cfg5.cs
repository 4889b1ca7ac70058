/*
 * Holds the BepInEx configuration entries for the smarter AI, fire and water, combat-injury and
 * duel, medic and special-unit options (sections numbered 23 to 26) and binds them all to a
 * ConfigFile in one pass. Every field stays null until Bind is called, so Bind must run before any
 * entry's Value is read. The On property is the one member built to handle the unbound state. Each
 * Bind call registers a section and key with a default and a description, and BepInEx returns the
 * value already saved in the config file when that key exists there, otherwise the default. The
 * entries are plain static fields, so any code in the assembly reads them directly once bound.
 */
using BepInEx.Configuration;

namespace CinematicOverhaul
{
    /// <summary>
    /// Static and internal, so there is one shared set of entries for the whole assembly and no
    /// instance to create or pass around.
    /// </summary>
    internal static class Cfg5
    {
        /// <summary>
        /// Master switch. Read it through On rather than directly, so that a read before Bind
        /// yields false instead of a NullReferenceException.
        /// </summary>
        public static ConfigEntry<bool> Enabled;

        // ---- Smarter AI ------------------------------------------------
        public static ConfigEntry<float> PersonalSpace;
        public static ConfigEntry<bool>  NoTrailing;
        /// <summary>
        /// Stored as an int, so the config file only takes whole numbers here. The default of 3
        /// sits with the 2-3 buddy groups its description mentions, well below the 12 of the big
        /// formations.
        /// </summary>
        public static ConfigEntry<int>   MaxFormationSize;
        public static ConfigEntry<bool>  LocalConfidence;
        public static ConfigEntry<bool>  SmarterUnstick;
        public static ConfigEntry<bool>  SpreadTargets;
        public static ConfigEntry<bool>  WalkAssist;
        public static ConfigEntry<bool>  WalkAssistEveryone;
        /// <summary>
        /// A multiplier around 1: per its description 0.3 gives shuffling steps and 2 high marching
        /// steps. Bind sets no acceptable range, so any float the user enters comes back as is.
        /// </summary>
        public static ConfigEntry<float> WalkAssistStrength;

        // ---- Fire / water / shock --------------------------------------
        public static ConfigEntry<float> BurnDuration;
        public static ConfigEntry<bool>  BurnPanic;
        public static ConfigEntry<bool>  BurnSeekWater;
        /// <summary>
        /// Distance in metres. With the default of 45, per its description, water farther than 45 m
        /// away does not draw a burning unit.
        /// </summary>
        public static ConfigEntry<float> BurnWaterRange;
        public static ConfigEntry<bool>  AvoidBurning;
        /// <summary>
        /// Scale for how burnt units get, with 0 turning it off. The blistering and shrivelling its
        /// description mentions come with the separate BurnMarks and BurnDeform bool entries.
        /// </summary>
        public static ConfigEntry<float> Charring;
        /// <summary>
        /// Damage multiplier kept apart from BurnDuration. The description says total fire damage
        /// is kept and spread over the longer burn, so at BurnDuration 2.5 and BurnDamage 1 the
        /// same damage arrives over 2.5 times as long.
        /// </summary>
        public static ConfigEntry<float> BurnDamage;
        public static ConfigEntry<bool>  Cauterize;
        public static ConfigEntry<float> BurnFlail;
        public static ConfigEntry<bool>  BurnMarks;
        public static ConfigEntry<bool>  BurnDeform;
        public static ConfigEntry<bool>  BurntCorpsesCurl;
        public static ConfigEntry<bool>  Drowning;
        /// <summary>
        /// Together with DrownStruggle this sets how long a submerged unit lasts. With the defaults
        /// of 20 and 8 seconds, per their descriptions, a unit whose head stays under water dies
        /// after about 28 seconds.
        /// </summary>
        public static ConfigEntry<float> DrownTime;
        public static ConfigEntry<float> DrownStruggle;
        public static ConfigEntry<bool>  Convulsions;
        public static ConfigEntry<bool>  XRaySkeleton;
        public static ConfigEntry<bool>  Grime;
        public static ConfigEntry<float> GrimeAmount;
        public static ConfigEntry<bool>  WeaponBlood;

        // ---- Combat & injuries -----------------------------------------
        public static ConfigEntry<bool>  AimPitch;
        /// <summary>
        /// An angle in degrees, not radians. The default of 60 caps aim at 60 degrees above or
        /// below level.
        /// </summary>
        public static ConfigEntry<float> MaxAimPitch;
        public static ConfigEntry<bool>  NoSelfDaze;
        /// <summary>
        /// Multiplier on the daze chance of teammate hits: 1 matches an enemy hit, 0 never dazes,
        /// and the default 0.1 leaves one tenth of the enemy chance.
        /// </summary>
        public static ConfigEntry<float> FriendlyDazeChance;
        /// <summary>
        /// Strength of the distance falloff for daze chance only: 0 ignores distance, the default 1
        /// limits dazing to close calls, and 2 limits it to point-blank hits.
        /// </summary>
        public static ConfigEntry<float> DazeFalloff;
        public static ConfigEntry<float> StrengthResistance;
        public static ConfigEntry<bool>  GiantWounds;
        public static ConfigEntry<bool>  BloodlessSkeletons;
        /// <summary>
        /// A single string, not a list. The description asks for comma-separated names where a
        /// partial match counts, so the default matches either listed fragment anywhere in a name.
        /// </summary>
        public static ConfigEntry<string> SkeletonNames;
        public static ConfigEntry<float> GunPunch;
        public static ConfigEntry<bool>  Kicks;
        public static ConfigEntry<float> KickChance;
        public static ConfigEntry<bool>  HeavyHitStop;
        public static ConfigEntry<bool>  Feints;
        public static ConfigEntry<bool>  Finishers;
        /// <summary>
        /// A probability by its meaning, though Bind sets no range. The default 0.35 gives roughly
        /// a one-in-three chance for each free melee unit next to a downed enemy.
        /// </summary>
        public static ConfigEntry<float> FinisherChance;

        // ---- Duels, medics, special units ------------------------------
        public static ConfigEntry<bool>  DuelIntro;
        /// <summary>
        /// Seconds between intros. At the default of 25, per its description, a duel starting 10
        /// seconds after the last intro gets none.
        /// </summary>
        public static ConfigEntry<float> DuelIntroCooldown;
        public static ConfigEntry<float> DuelFocus;
        public static ConfigEntry<float> DuelTauntChance;

        /// <summary>
        /// False when Bind has not run yet (Enabled is null) or when the switch is off. This null
        /// check is why callers can query it at any time, while reading the other fields' Value
        /// unbound would throw.
        /// </summary>
        public static bool On => Enabled != null && Enabled.Value;

        /// <summary>
        /// The duel settings continue after On. Declaration order has no effect, since Bind assigns
        /// each field by name.
        /// </summary>
        public static ConfigEntry<bool> DuelStandoff;
        public static ConfigEntry<float> DuelStandoffTime;
        public static ConfigEntry<bool> DuelShowcase;
        public static ConfigEntry<bool>  OnlyMedicsHeal;
        /// <summary>
        /// The default holds nine name fragments in one string, separated by commas as the
        /// description asks.
        /// </summary>
        public static ConfigEntry<string> MedicNames;
        public static ConfigEntry<bool>  BetterBandages;
        public static ConfigEntry<bool>  ArtilleryBackAway;
        /// <summary>
        /// Integer count paired with ArtilleryThreatRange. With the defaults 2 and 8, per their
        /// descriptions, two enemies within 8 size-scaled metres make artillery back away.
        /// </summary>
        public static ConfigEntry<int>   ArtilleryThreatCount;
        public static ConfigEntry<float> ArtilleryThreatRange;
        public static ConfigEntry<bool>  SpecialUnitFixes;
        /// <summary>
        /// Same comma-separated convention as SkeletonNames and MedicNames. The default includes
        /// short fragments such as ship and bank; because part of a name is enough, these also
        /// match any unit whose name merely contains them.
        /// </summary>
        public static ConfigEntry<string> SpecialUnitNames;

        /// <summary>
        /// Binds every entry in section order. Call it once with the plugin's ConfigFile before
        /// anything reads these fields. Each call's section and key pair identifies the saved
        /// value, so renaming either makes BepInEx treat it as a new entry that starts from the
        /// default. Changing a default here only affects users who have no saved value yet.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            // Lives under section 23, but by its description it gates the systems of sections 23
            // to 26 alike.
            Enabled = c.Bind("23. Smarter AI", "Enabled", true,
                "Master switch for the advanced AI, fire, injury and duel systems (everything in sections 23-26). Off = only the core overhaul.");

            // BepInEx writes the description into the config file as the comment above this key.
            // Editing the text changes what users read there, not their saved value.
            PersonalSpace = c.Bind("23. Smarter AI", "PersonalSpace", 2.4f,
                "Metres (scaled by unit size) friends try to keep between each other while advancing, so armies spread out instead of moving as one blob. Close fighting ignores this.");
            NoTrailing = c.Bind("23. Smarter AI", "NoTrailing", true,
                "Units don't walk in a teammate's footsteps: if a friend is right ahead going the same way, they drift onto their own line.");
            // The section and key pair, here "23. Smarter AI" and MaxFormationSize, must be unique
            // within the file. The description points to a separate Formations option in section
            // 13 whose group size this caps.
            MaxFormationSize = c.Bind("23. Smarter AI", "MaxFormationSize", 3,
                "Largest group that falls into a formation (13. Combat AI > Formations). 2-3 keeps small buddy groups; 12 = the old big formations.");
            LocalConfidence = c.Bind("23. Smarter AI", "LocalConfidence", true,
                "Confidence also comes from what's around a unit: friends and enemies nearby (and how strong they are), incoming fire, being surrounded, broken bones, allies dying close by, and being in a duel. Not just the team's overall strength.");
            SmarterUnstick = c.Bind("23. Smarter AI", "SmarterUnstick", true,
                "A unit that keeps getting stuck in the same place backs off, tries the other side, then picks another way in or another enemy instead of walking into the same wall.");
            SpreadTargets = c.Bind("23. Smarter AI", "SpreadTargets", true,
                "Melee units don't all pile onto the same enemy: when three or more friends are already on it and another enemy is close, a unit goes for the other one.");
            WalkAssist = c.Bind("23. Smarter AI", "WalkAssist", true,
                "Animals and other units that slide along the ground without moving their legs get a real stepping gait (left/right for two legs, diagonal pairs for four). Units that already walk properly are left alone.");
            WalkAssistEveryone = c.Bind("23. Smarter AI", "WalkAssistEveryone", false,
                "Give every walking unit the stepping gait, not only the ones caught sliding.");
            WalkAssistStrength = c.Bind("23. Smarter AI", "WalkAssistStrength", 1.0f,
                "How high and far the assisted steps are (0.3 = shuffling, 1 = normal, 2 = high marching steps).");

            // A multiplier on burn time: 1 is vanilla, and at the default 2.5 a fire that lasted 4
            // seconds burns for 10.
            BurnDuration = c.Bind("24. Fire, Water & Shock", "BurnDuration", 2.5f,
                "How much longer fire burns (1 = vanilla). The fire's total damage stays the same, it's spread over the longer burn.");
            BurnPanic = c.Bind("24. Fire, Water & Shock", "BurnPanic", true,
                "Burning units panic for as long as they burn: flailing, beating at the flames, running blind, sometimes dropping to roll. They stop panicking when the fire goes out.");
            BurnSeekWater = c.Bind("24. Fire, Water & Shock", "BurnSeekWater", true,
                "Burning units on a map with water run for it, even water down a cliff or behind a wall. Water puts the fire out.");
            BurnWaterRange = c.Bind("24. Fire, Water & Shock", "BurnWaterRange", 45f,
                "How close (metres) water has to be for a burning unit to run for it.");
            AvoidBurning = c.Bind("24. Fire, Water & Shock", "AvoidBurning", true,
                "Units keep away from burning units (friend or enemy) instead of walking into them.");
            Charring = c.Bind("24. Fire, Water & Shock", "Charring", 1f,
                "How burnt units get (0 = off, 1 = normal, 1.5 = cooked). Builds up the longer they burn and stays after the fire is out: the colour goes from scorched to blackened, and with BurnMarks / BurnDeform the skin blisters, cracks and shrivels. (Replaces the old CharAmount setting.)");
            BurnDamage = c.Bind("24. Fire, Water & Shock", "BurnDamage", 1f,
                "How much damage fire does (1 = vanilla and the default; with the longer burns a long burn usually kills or leaves a crippled survivor; 0.6 = gentler, 0 = fire never hurts). Burning still panics and chars them.");
            Cauterize = c.Bind("24. Fire, Water & Shock", "Cauterize", true,
                "While a unit burns, its open wounds slow down and stop bleeding, like the flames sear them shut. (Burn damage itself never makes blood.)");
            BurnFlail = c.Bind("24. Fire, Water & Shock", "BurnFlail", 1f,
                "How violently burning units thrash in pain (0.5 = mostly running, 1 = flailing, beating at the flames, clawing their face, stumbling, 2 = wild).");
            BurnMarks = c.Bind("24. Fire, Water & Shock", "BurnMarks", true,
                "Burning units get real burn textures on the body: raw blistered skin first, then cracked black char with glowing embers in the cracks while it still burns.");
            BurnDeform = c.Bind("24. Fire, Water & Shock", "BurnDeform", true,
                "Bodies (and clothes) visibly shrivel and go lumpy and cracked the longer they burn.");
            BurntCorpsesCurl = c.Bind("24. Fire, Water & Shock", "BurntCorpsesCurl", true,
                "Badly burnt bodies slowly curl up after death: arms drawn up to the chest and face, knees pulled in.");
            Drowning = c.Bind("24. Fire, Water & Shock", "Drowning", true,
                "Water no longer kills units just for being in it. A unit only starts to drown when its head has been under water for DrownTime seconds: it grabs its throat, thrashes, weakens and goes still. Getting its head back above water lets it breathe and recover.");
            DrownTime = c.Bind("24. Fire, Water & Shock", "DrownTime", 20f,
                "Seconds of breath a unit has with its head under water before it starts drowning.");
            DrownStruggle = c.Bind("24. Fire, Water & Shock", "DrownStruggle", 8f,
                "Seconds a drowning unit struggles before it dies (if it doesn't get its head above water).");
            Convulsions = c.Bind("24. Fire, Water & Shock", "Convulsions", true,
                "Electrocuted units seize up and convulse: rigid spasms, irregular jerks through the whole body, crackling sparks.");
            XRaySkeleton = c.Bind("24. Fire, Water & Shock", "XRaySkeleton", true,
                "While electrocuted, units flash between their normal look and a black silhouette with a glowing skeleton inside, like a cartoon zap. The skeleton is attached to the body and moves with it.");
            Grime = c.Bind("24. Fire, Water & Shock", "Grime", true,
                "Units get dirty from the battle: falling, crawling and being knocked into the dirt leaves dust and mud on them.");
            // The description gives 0-3 as the range, but nothing here enforces it, so a value
            // outside it is returned unchanged.
            GrimeAmount = c.Bind("24. Fire, Water & Shock", "GrimeAmount", 1f,
                "How much dirt units pick up (0-3).");
            WeaponBlood = c.Bind("24. Fire, Water & Shock", "WeaponBlood", true,
                "Blades, spears and clubs that hit flesh pick up blood, building up with each hit.");

            AimPitch = c.Bind("25. Combat & Injuries", "AimPitch", true,
                "Shooters aim up and down at their target (not only left and right), so their weapon and their shots line up with enemies above or below them. Artillery keeps its own aiming.");
            MaxAimPitch = c.Bind("25. Combat & Injuries", "MaxAimPitch", 60f,
                "Steepest angle (degrees) a shooter will aim up or down.");
            NoSelfDaze = c.Bind("25. Combat & Injuries", "NoSelfDaze", true,
                "Units can't daze or shell-shock themselves with their own weapon or their own explosions.");
            FriendlyDazeChance = c.Bind("25. Combat & Injuries", "FriendlyDazeChance", 0.1f,
                "Chance multiplier for a teammate's hit or blast to daze a unit (1 = same as an enemy's, 0 = never). Friendly fire still does its damage.");
            DazeFalloff = c.Bind("25. Combat & Injuries", "DazeFalloff", 1f,
                "How fast the chance of being dazed or shell-shocked drops with distance from the blast or the shooter (0 = distance doesn't matter, 1 = only close calls daze, 2 = only point-blank). Damage and flinching are unchanged.");
            // At 0, size and strength give no protection. At 2, per its description, giants ignore
            // almost everything short of a big enough hit.
            StrengthResistance = c.Bind("25. Combat & Injuries", "StrengthResistance", 1f,
                "How much size and strength protect a unit from being dazed, staggered, bleeding and broken bones (0 = everyone is the same, 2 = giants shrug off almost everything). Big enough hits still get through.");
            GiantWounds = c.Bind("25. Combat & Injuries", "GiantWounds", true,
                "Wounds on high-health units (giants, super units) are sized by how hard the hit was, not only by how much of their huge health it took, so they visibly get cut, stabbed and shot.");
            BloodlessSkeletons = c.Bind("25. Combat & Injuries", "BloodlessSkeletons", true,
                "Skeleton units never bleed, never get flesh wounds or blood on them, and never gib into flesh. They still react, break and fall apart like bone.");
            SkeletonNames = c.Bind("25. Combat & Injuries", "SkeletonNames", "skeleton,skelly",
                "Unit names that count as skeletons (comma separated, part of the name is enough). Units with the game's skeleton death effect count anyway.");
            GunPunch = c.Bind("25. Combat & Injuries", "GunPunch", 1.35f,
                "Extra physical punch of gunshots on the body part they hit (1 = normal). Scales with the gun: big guns hit much harder than pistols.");
            Kicks = c.Bind("25. Combat & Injuries", "Kicks", true,
                "Humanoid melee units throw real kicks (knee up, leg snaps out) to break a guard, interrupt a swing, push an enemy back or knock them off balance.");
            KickChance = c.Bind("25. Combat & Injuries", "KickChance", 1f,
                "How often units kick (0 = never, 2 = a lot).");
            HeavyHitStop = c.Bind("25. Combat & Injuries", "HeavyHitStop", true,
                "Big blows from powerful units (Super Boxer, giants...) get a short impact freeze and a heavy shove. Only the big hits, not every punch. Needs 4. Cinematics > HitStop.");
            Feints = c.Bind("25. Combat & Injuries", "Feints", true,
                "Skilled melee units sometimes fake an attack, pause and reset their distance, or circle instead of swinging nonstop.");
            Finishers = c.Bind("25. Combat & Injuries", "Finishers", true,
                "A melee unit next to a downed enemy may finish them with a real downward stab or strike with its own weapon. It's a chance, not every time.");
            FinisherChance = c.Bind("25. Combat & Injuries", "FinisherChance", 0.35f,
                "Chance a free melee unit next to a downed enemy goes for a finishing blow.");

            DuelIntro = c.Bind("26. Duels, Medics & Special Units", "DuelIntro", true,
                "When two strong fighters square off in a duel and the Director camera is on, it gives the duel an intro (see DuelStandoff). Never locks the camera if something bigger happens.");
            DuelIntroCooldown = c.Bind("26. Duels, Medics & Special Units", "DuelIntroCooldown", 25f,
                "Minimum seconds between duel intros.");
            DuelFocus = c.Bind("26. Duels, Medics & Special Units", "DuelFocus", 1f,
                "How focused duelling fighters are: more confident, harder to daze, less likely to wander off (0 = no change).");
            DuelTauntChance = c.Bind("26. Duels, Medics & Special Units", "DuelTauntChance", 0.35f,
                "Chance a duelling fighter taunts after landing a big hit or dodging, when it's safe.");
            // Shares section 26 with DuelIntro. The standoff described here is the form that intro
            // takes, and DuelStandoffTime below sets how long its stare lasts, 3 seconds by
            // default.
            DuelStandoff = c.Bind("26. Duels, Medics & Special Units", "DuelStandoff", true,
                "Director camera duel intro: the two fighters stop dead and squint at each other while the camera cuts between them, then both charge in with dust kicking up behind them and a flash, shockwave and hit-freeze when they clash.");
            DuelStandoffTime = c.Bind("26. Duels, Medics & Special Units", "DuelStandoffTime", 3f,
                "Seconds the two fighters stand still and stare each other down before they charge.");
            DuelShowcase = c.Bind("26. Duels, Medics & Special Units", "DuelShowcase", true,
                "After the clash the camera shows off the fight with a few random shots: weapon close-ups, low hero angles, over the shoulder, overhead, around their feet, tilted wide shots. A different mix every duel.");
            OnlyMedicsHeal = c.Bind("26. Duels, Medics & Special Units", "OnlyMedicsHeal", true,
                "Only medics and healers patch up wounded friends. Everyone else can still drag friends to cover.");
            // Per the description, a unit whose name contains any of these fragments counts as a
            // medic. Units that go after the most hurt ally count regardless of name.
            MedicNames = c.Bind("26. Duels, Medics & Special Units", "MedicNames", "medic,healer,doctor,nurse,cleric,surgeon,sanitar,corpsman,paramedic",
                "Unit names that count as medics (comma separated, part of the name is enough). Units the game itself sends after wounded friends (healers that target the most hurt ally) count anyway.");
            BetterBandages = c.Bind("26. Duels, Medics & Special Units", "BetterBandages", true,
                "Bandages are cleaner, sit tight on the limb and don't pile up on the same spot.");
            ArtilleryBackAway = c.Bind("26. Duels, Medics & Special Units", "ArtilleryBackAway", true,
                "Artillery crews back away from a group of enemies that gets too close, keeping a useful firing distance, then go back to normal. Their aiming and firing are unchanged.");
            ArtilleryThreatCount = c.Bind("26. Duels, Medics & Special Units", "ArtilleryThreatCount", 2,
                "How many enemies have to be close before artillery backs away.");
            ArtilleryThreatRange = c.Bind("26. Duels, Medics & Special Units", "ArtilleryThreatRange", 8f,
                "How close (metres, scaled by size) those enemies have to be.");
            SpecialUnitFixes = c.Bind("26. Duels, Medics & Special Units", "SpecialUnitFixes", true,
                "Units built from several bodies or vehicles (Viking Longship, Dragon, Bank Robbers...) are left to the game's own steering and attacks (no mod steering, shot-holding, flinching or stagger that made them bounce and loop), and they get help turning to face their target.");
            // Each key string matches its field name, so entries in the config file map directly
            // onto this class. The section strings are repeated literally in every call, so a typo
            // in one would put that entry in a section of its own.
            SpecialUnitNames = c.Bind("26. Duels, Medics & Special Units", "SpecialUnitNames", "longship,dragon,robber,bank,chariot,ship,boat,cart,wagon",
                "Unit names treated as special multi-body units (comma separated, part of the name is enough).");
        }
    }
}
