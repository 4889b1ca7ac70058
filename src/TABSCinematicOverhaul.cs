/*
 * Holds the settings for the animal, gore size, swimming, water and spreading-out, and bombing,
 * mortar and unit-mind features, one static class per group. Each class's Bind registers BepInEx
 * ConfigEntry fields in the given ConfigFile under numbered section names. The internal properties
 * read those entries again on every access, so a changed value is seen on the next read. They
 * clamp numbers to a fixed range, and while an entry is still null they return a built-in default,
 * so a read before Bind does not fail. Some Cfg59 switches also depend on the IndependentMinds
 * switch, and ExtraWords caches its parsed word list until the raw text changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Entities;
using UnityEngine;

namespace CinematicOverhaul
{
    /// <summary>One job — animals. Settings.</summary>
    internal static class Cfg56
    {
        /// <summary>
        /// Entry handles that Bind fills in. Until then they are null, and the properties below
        /// treat each switch as on and each number as its default.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<bool> AnimalsSilent;
        public static BepInEx.Configuration.ConfigEntry<bool> AnimalsStandFirm;
        /// <summary>
        /// Raw value; read it through Strength, which clamps it.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> AnimalStrength;
        public static BepInEx.Configuration.ConfigEntry<bool> AnimalsNoDust;
        /// <summary>
        /// Raw comma-separated text. It is read through ExtraWords, which splits, trims and
        /// lower-cases it.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<string> ExtraAnimalNames;
        /// <summary>
        /// Declared in the animals class but bound under the gore and aftermath section below, so
        /// it appears in that section of the config file. It has no accessor in this class.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<bool> AftermathWind;

        /// <summary>
        /// The section and key strings are what name each setting in the config file. Changing
        /// either one reads a different entry, so a value the user already set under the old name
        /// is no longer picked up.
        /// </summary>
        public static void Bind(BepInEx.Configuration.ConfigFile c)
        {
            AnimalsSilent = c.Bind("33. Animals", "AnimalsSilent", true, "Animals (raptors, mammoths, wolves, horses...) never say anything: no chatter, callouts or cries over their heads. Their riders still talk.");
            AnimalsStandFirm = c.Bind("33. Animals", "AnimalsStandFirm", true, "Animals carry their own weight: the mod never makes their legs go weak while they are alive (hits, burns, shocks and stumbles only rock them), no extra weight is put on them, and a body that starts to sag is held up at its normal height. The game's own knockdowns (big blasts, giants) still knock them over. Dying and dead animals collapse as usual.");
            AnimalStrength = c.Bind("33. Animals", "AnimalStrength", 1.0f, "How strongly a sagging animal is held up (0 = not at all, 1 = default, 2 = very stiff). Never lifts it above its normal height.");
            AnimalsNoDust = c.Bind("33. Animals", "AnimalsNoDust", true, "Animals don't kick up the mod's dust: no puffs from their steps, charges, falls, landings or bodies hitting the ground, and no bloody boot prints.");
            AftermathWind = c.Bind("32. Gore & Aftermath", "AftermathWind", true, "In the aftermath, slow gusts of wind blow over the empty field.");
            ExtraAnimalNames = c.Bind("33. Animals", "ExtraAnimalNames", "", "Extra words (comma separated) in a unit's name that mark it as an animal, for modded or custom units the mod doesn't recognise.");
        }

        /// <summary>
        /// A null entry means Bind has not run yet. That counts as on, the same as the bound
        /// default of true.
        /// </summary>
        internal static bool Silent => AnimalsSilent == null || AnimalsSilent.Value;
        /// <summary>
        /// Same null-means-on rule as Silent.
        /// </summary>
        internal static bool StandFirm => AnimalsStandFirm == null || AnimalsStandFirm.Value;
        /// <summary>
        /// Same null-means-on rule as Silent.
        /// </summary>
        internal static bool NoDust => AnimalsNoDust == null || AnimalsNoDust.Value;
        /// <summary>
        /// Clamped to 0..2 on every read, so a config value of 5 acts as 2 and -1 acts as 0. Before
        /// Bind it is 1, matching the bound default.
        /// </summary>
        internal static float Strength => AnimalStrength == null ? 1f : Mathf.Clamp(AnimalStrength.Value, 0f, 2f);

        /// <summary>
        /// The raw text the cached array was built from. It starts null while the text read below
        /// is never null, so the first read of ExtraWords always parses.
        /// </summary>
        static string extraSrc;
        /// <summary>
        /// The cached parse result. It is replaced whole rather than edited, so an array handed out
        /// earlier keeps its old contents.
        /// </summary>
        static string[] extraWords = new string[0];
        /// <summary>
        /// Returns the extra animal words trimmed and lower-cased. It parses again only when the
        /// setting's text differs from the last text it parsed.
        /// </summary>
        internal static string[] ExtraWords
        {
            get
            {
                // A missing entry and a null value both become empty text, so Split below is never
                // called on null.
                string s = ExtraAnimalNames != null ? ExtraAnimalNames.Value : "";
                if (s == null) s = "";
                // An ordinary string comparison with the last parsed text, so an unchanged setting
                // costs one comparison per read.
                if (s != extraSrc)
                {
                    extraSrc = s;
                    var list = new System.Collections.Generic.List<string>();
                    // Example: " Yeti, ,DRAGON," splits into four parts and yields {"yeti",
                    // "dragon"}. The blank part and the trailing empty part are dropped by the
                    // length check.
                    foreach (var p in s.Split(','))
                    {
                        // ToLowerInvariant lower-cases the same way on any machine culture, so
                        // these words only match text that is also lower-cased.
                        string t = p.Trim().ToLowerInvariant();
                        if (t.Length > 0) list.Add(t);
                    }
                    // Duplicates are kept: a word listed twice appears twice in the array.
                    extraWords = list.ToArray();
                }
                return extraWords;
            }
        }
    }


    /// <summary>One job — gore sizes. Settings.</summary>
    internal static class Cfg57
    {
        /// <summary>
        /// All four sizes default to a fraction of the older, larger look (0.6, or 0.5 for
        /// stretch), and 1 gives that older look back.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> BoneSizeE;
        public static BepInEx.Configuration.ConfigEntry<float> GoreBitSizeE;
        public static BepInEx.Configuration.ConfigEntry<float> DeformSizeE;
        public static BepInEx.Configuration.ConfigEntry<float> StretchSizeE;

        /// <summary>
        /// All four entries go into section 34. The DeformationSize description says it multiplies
        /// the deformation strength set in section 27.
        /// </summary>
        public static void Bind(BepInEx.Configuration.ConfigFile c)
        {
            BoneSizeE = c.Bind("34. Gore Sizes", "BoneSize", 0.6f, "Size of bone sticking out of stumps and open fractures, and of flying bone shards (1 = the old, bigger size; 0.3 = small slivers).");
            GoreBitSizeE = c.Bind("34. Gore Sizes", "GoreBitSize", 0.6f, "Size of flying meat chunks, torn flesh around open fractures, dangling flesh strips and tissue strands (1 = the old, bigger size).");
            DeformSizeE = c.Bind("34. Gore Sizes", "DeformationSize", 0.6f, "How far bodies dent, cave in, flatten, kink and get bent out of shape by broken bones (1 = the old, stronger amount). Multiplies 27. Body Deformation > DeformStrength.");
            StretchSizeE = c.Bind("34. Gore Sizes", "StretchSize", 0.5f, "How far skin and limbs stretch while a limb tears off, and how far torn tissue strands stretch before they snap (1 = the old, longer stretch).");
        }

        /// <summary>
        /// Shared reader. A null entry gives def; otherwise the value is clamped to 0..max. With
        /// max 1.5, a setting of 3 reads as 1.5 and -0.2 reads as 0.
        /// </summary>
        static float Get(BepInEx.Configuration.ConfigEntry<float> e, float def, float max)
            => e == null ? def : Mathf.Clamp(e.Value, 0f, max);
        /// <summary>
        /// Each reader passes the same default as its Bind call, so the result is the same whether
        /// or not Bind has run. Each caps the value at 1.5 times the old size.
        /// </summary>
        internal static float Bone => Get(BoneSizeE, 0.6f, 1.5f);
        internal static float Bits => Get(GoreBitSizeE, 0.6f, 1.5f);
        internal static float Deform => Get(DeformSizeE, 0.6f, 1.5f);
        /// <summary>
        /// Stretch is the only one of the four that defaults to 0.5.
        /// </summary>
        internal static float Stretch => Get(StretchSizeE, 0.5f, 1.5f);
    }


    /// <summary>One job — swimming. Settings.</summary>
    internal static class Cfg58
    {
        /// <summary>
        /// Swimming switch and its tuning. The Swimming description says it needs RealWater from
        /// section 22, but these accessors do not check that setting themselves.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<bool> SwimmingE;
        public static BepInEx.Configuration.ConfigEntry<float> PlungeTimeE;
        public static BepInEx.Configuration.ConfigEntry<float> SwimStrengthE;
        public static BepInEx.Configuration.ConfigEntry<float> CorpseFloatE;
        public static BepInEx.Configuration.ConfigEntry<bool> BurnLeapsE;

        public static void Bind(BepInEx.Configuration.ConfigFile c)
        {
            SwimmingE = c.Bind("35. Swimming", "Swimming", true, "Units in water too deep to stand in swim instead of walking along the bottom: they go under, kick back up to the surface, tread water with their head out and swim where they're going. Wounded, maimed and armless units struggle to stay up and can go under. Needs 22. Water > RealWater.");
            PlungeTimeE = c.Bind("35. Swimming", "PlungeTime", 1.0f, "How long units sink after going into deep water before they kick back up (1 = about a second, longer after a big fall; 2 = twice as long).");
            SwimStrengthE = c.Bind("35. Swimming", "SwimStrength", 1.0f, "How strongly units swim: how fast they get back to the surface, how well they keep their head out and how fast they swim (0.5 = weak swimmers who often go under).");
            CorpseFloatE = c.Bind("35. Swimming", "CorpseFloat", 1.0f, "How high dead bodies float (1 = back and shoulders at the surface, limbs hanging below; 0.8 = barely afloat).");
            BurnLeapsE = c.Bind("35. Swimming", "BurningUnitsLeapIntoWater", true, "Burning units heading for water jump off ledges and cliffs into it, scramble over walls in the way, and find a way round walls too high to climb.");
        }

        /// <summary>
        /// Null counts as on, like the other switches.
        /// </summary>
        internal static bool Swimming => SwimmingE == null || SwimmingE.Value;
        /// <summary>
        /// The floor of 0.1 keeps the sink time above zero: a setting of 0 reads as 0.1, and 10
        /// reads as 4.
        /// </summary>
        internal static float PlungeTime => PlungeTimeE == null ? 1f : Mathf.Clamp(PlungeTimeE.Value, 0.1f, 4f);
        /// <summary>
        /// Unlike PlungeTime, zero is allowed here. The cap is 3.
        /// </summary>
        internal static float SwimStrength => SwimStrengthE == null ? 1f : Mathf.Clamp(SwimStrengthE.Value, 0f, 3f);
        /// <summary>
        /// Clamped to 0..2, so 0.8 passes through unchanged and 2.5 becomes 2.
        /// </summary>
        internal static float CorpseFloatMul => CorpseFloatE == null ? 1f : Mathf.Clamp(CorpseFloatE.Value, 0f, 2f);
        /// <summary>
        /// Null counts as on.
        /// </summary>
        internal static bool BurnLeaps => BurnLeapsE == null || BurnLeapsE.Value;
    }


    /// <summary>One job — drowning, bubbles and unit spread. Settings.</summary>
    internal static class Cfg581
    {
        /// <summary>
        /// The first two entries are bound into section 22 and the rest into section 36, so this
        /// one class writes into two config sections.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<bool> WaterBodiesE;
        public static BepInEx.Configuration.ConfigEntry<bool> BubblesE;
        public static BepInEx.Configuration.ConfigEntry<bool> OwnWayE;
        public static BepInEx.Configuration.ConfigEntry<float> OwnWayAmountE;
        public static BepInEx.Configuration.ConfigEntry<bool> ScatterApartE;
        public static BepInEx.Configuration.ConfigEntry<bool> PanicScatterE;

        public static void Bind(BepInEx.Configuration.ConfigFile c)
        {
            WaterBodiesE = c.Bind("22. Water", "WaterTakesBodies", true, "Hurt, dying and dead units in water act like they're in water instead of on land: no kneeling, crawling, wall grabs or death throws on the bottom of a lake. Knocked-down units push their heads up for air, the dying thrash and go under, and the dead float.");
            BubblesE = c.Bind("22. Water", "Bubbles", true, "Air bubbles rise from units under water: a burst when they plunge in, streams while they struggle or drown, a last few from the dead.");
            OwnWayE = c.Bind("36. Spreading Out", "GoTheirOwnWay", true, "Every unit picks its own way into the fight: its own angle of approach, its own pace, and sometimes its own route around the side, so armies fan out and arrive from different directions instead of marching in as one blob or a conga line.");
            OwnWayAmountE = c.Bind("36. Spreading Out", "OwnWayAmount", 1.0f, "How far units wander off their straight line to the enemy (0.5 = tighter, 1 = loose, 2 = very spread out). Close to the enemy they always close in directly.");
            ScatterApartE = c.Bind("36. Spreading Out", "ScatterApart", true, "When a group scatters (heavy fire, a blast close by) everyone runs a different way: away from the danger, away from each other, towards their own cover, instead of the whole group drifting off together.");
            PanicScatterE = c.Bind("36. Spreading Out", "PanicScatter", true, "Units that break and run (panic, fleeing, shell shock) scatter in different directions instead of all fleeing down the same line.");
        }

        /// <summary>
        /// Each switch in this class reads as on while its entry is null.
        /// </summary>
        internal static bool WaterBodies => WaterBodiesE == null || WaterBodiesE.Value;
        internal static bool Bubbles => BubblesE == null || BubblesE.Value;
        internal static bool OwnWay => OwnWayE == null || OwnWayE.Value;
        /// <summary>
        /// Clamped to 0..3, which is wider than the 0.5 to 2 range the description names. A 0
        /// passes through unchanged.
        /// </summary>
        internal static float OwnWayAmount => OwnWayAmountE == null ? 1f : Mathf.Clamp(OwnWayAmountE.Value, 0f, 3f);
        internal static bool ScatterApart => ScatterApartE == null || ScatterApartE.Value;
        internal static bool PanicScatter => PanicScatterE == null || PanicScatterE.Value;
    }


    /// <summary>One job — the bombing run. Settings.</summary>
    internal static class Cfg59
    {
        /// <summary>
        /// Entries for the bombing run, mortars, shoulder drag and independent minds. Bind puts
        /// them into sections 13, 37, 38 and 39.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<bool> BombingE;
        /// <summary>
        /// Two key entries declared on one line, with defaults KeyCode.B and KeyCode.N. No accessor
        /// in this class wraps them, so their Value is the only way to read them.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<KeyCode> BombKeyE, BombCancelKeyE;
        /// <summary>
        /// Uses the enum nested at the end of this class. Its default, Units, is that enum's first
        /// member.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<BombTarget> BombTargetE;
        public static BepInEx.Configuration.ConfigEntry<BombTeam> BombTeamE;
        public static BepInEx.Configuration.ConfigEntry<int> BombCountE;
        public static BepInEx.Configuration.ConfigEntry<float> BombSpreadE;
        public static BepInEx.Configuration.ConfigEntry<float> BombIntervalE;
        public static BepInEx.Configuration.ConfigEntry<bool> BombRandomE;
        /// <summary>
        /// Three entries on one line. Only PlaneSpeed and PlaneAltitude get clamped accessors;
        /// PlaneHeading's default of -1 is the value its description gives for choosing a direction
        /// on each run.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> PlaneSpeedE, PlaneAltitudeE, PlaneHeadingE;
        public static BepInEx.Configuration.ConfigEntry<int> PlaneCountE;
        public static BepInEx.Configuration.ConfigEntry<bool> ShowPlaneE;
        /// <summary>
        /// BlastDamage and BlastRadius default to 520 and 5.5, and their descriptions give 0 the
        /// meaning of the game's own value. Only BlastForce gets a clamped accessor here.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> BlastDamageE, BlastRadiusE, BlastForceE;
        public static BepInEx.Configuration.ConfigEntry<float> BombFireChanceE, BombGoreE, BombFireSizeE;
        public static BepInEx.Configuration.ConfigEntry<bool> BombCameraE;
        public static BepInEx.Configuration.ConfigEntry<bool> BombSirenE;
        public static BepInEx.Configuration.ConfigEntry<float> BombVolumeE;
        public static BepInEx.Configuration.ConfigEntry<float> BombCooldownE;
        public static BepInEx.Configuration.ConfigEntry<bool> BombRepeatE;
        public static BepInEx.Configuration.ConfigEntry<int> BombMaxRunsE;
        public static BepInEx.Configuration.ConfigEntry<float> BombSizeE;
        /// <summary>
        /// One comma-separated string of projectile names in order of preference. It is bound last
        /// in Bind below.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<string> BombProjectilesE;
        public static BepInEx.Configuration.ConfigEntry<bool> ShoulderDragE;
        public static BepInEx.Configuration.ConfigEntry<bool> MortarsE;
        public static BepInEx.Configuration.ConfigEntry<KeyCode> MortarKeyE;
        public static BepInEx.Configuration.ConfigEntry<float> MortarRateE, MortarSpreadE, MortarDamageE, MortarRadiusE, MortarForceE;
        public static BepInEx.Configuration.ConfigEntry<bool> MindsE;
        public static BepInEx.Configuration.ConfigEntry<bool> OwnTargetsE;
        public static BepInEx.Configuration.ConfigEntry<float> CrowdLimitE;
        public static BepInEx.Configuration.ConfigEntry<float> RethinkE;
        public static BepInEx.Configuration.ConfigEntry<float> UnpredictE;
        public static BepInEx.Configuration.ConfigEntry<bool> DisengageE;
        public static BepInEx.Configuration.ConfigEntry<bool> DodgeBombsE;
        public static BepInEx.Configuration.ConfigEntry<bool> SurroundE;
        public static BepInEx.Configuration.ConfigEntry<bool> RangedSpacingE;

        /// <summary>
        /// The readers below all cope with a null entry, so the order of the Bind calls here does
        /// not change what they return.
        /// </summary>
        public static void Bind(BepInEx.Configuration.ConfigFile c)
        {
            BombingE = c.Bind("37. Bombing Run", "BombingRuns", true,
                "Press the bomb key during a battle to call in a bomber: it flies over the battlefield and drops a stick of bombs. The bombs are the game's own bomb explosions, so they really hurt, throw, burn and dismember units.");
            BombKeyE = c.Bind("37. Bombing Run", "BombKey", KeyCode.B, "Call in a bombing run (battle only). B is only used by the game in the map editor.");
            BombCancelKeyE = c.Bind("37. Bombing Run", "CancelKey", KeyCode.N,
                "Call off every bomber that's still inbound. Bombs already falling still land.");
            BombTargetE = c.Bind("37. Bombing Run", "Target", BombTarget.Units,
                "Where the bombs go. Units = the bomber picks a crowded part of the fight (never empty ground while there are units around). Cursor = wherever the mouse points (free aim). ScreenCenter = the middle of the screen (cinematic framing).");
            BombTeamE = c.Bind("37. Bombing Run", "TargetTeam", BombTeam.Any, "Which army the bomber goes for when Target is Units. The bombs hurt anyone they land near either way.");
            BombCountE = c.Bind("37. Bombing Run", "BombsPerRun", 8, "How many bombs each run drops (1-40).");
            BombSpreadE = c.Bind("37. Bombing Run", "SpreadRadius", 14f, "How wide the bombs scatter around the target, in metres.");
            BombIntervalE = c.Bind("37. Bombing Run", "TimeBetweenDrops", 0.32f, "Seconds between bombs leaving the plane (each gap is varied a little).");
            BombRandomE = c.Bind("37. Bombing Run", "RandomPattern", true, "Scatter the bombs unpredictably (varied gaps, drift and landing spots, drawn to where the units are). Off = a neat, evenly spaced stick down the bomber's path.");
            PlaneSpeedE = c.Bind("37. Bombing Run", "PlaneSpeed", 46f, "How fast the bomber flies, in metres per second.");
            PlaneAltitudeE = c.Bind("37. Bombing Run", "PlaneAltitude", 55f, "How high above the target the bomber flies, in metres. Higher = longer falls and more time to watch them come down.");
            PlaneHeadingE = c.Bind("37. Bombing Run", "PlaneDirection", -1f, "Compass direction the bomber flies in, in degrees (0-360). -1 = pick one each run (often along the front line).");
            PlaneCountE = c.Bind("37. Bombing Run", "Planes", 1, "Bombers per run (1-3). More planes fly in formation and share the bombs.");
            ShowPlaneE = c.Bind("37. Bombing Run", "ShowPlane", true, "Show the bomber flying over. Off = the bombs just fall out of the sky (you still hear the engines).");
            BlastDamageE = c.Bind("37. Bombing Run", "BlastDamage", 520f,
                "Damage at the centre of each bomb blast (falls off towards the edge like any blast in the game). 0 = the game's own bomb damage.");
            BlastRadiusE = c.Bind("37. Bombing Run", "BlastRadius", 5.5f, "Radius of each bomb blast in metres. 0 = the game's own bomb radius.");
            BlastForceE = c.Bind("37. Bombing Run", "BlastForce", 1.6f, "How hard the blasts throw units and objects (1 = like the game's bomb, 2 = twice as hard).");
            BombGoreE = c.Bind("37. Bombing Run", "Dismemberment", 1.0f,
                "How much the bombs tear units apart: limbs come off the dead near a blast, now and then one off a survivor right next to it (0 = like any other blast, 1 = a bit more, 2 = a lot more). Needs Dismemberment on in '6. Gore'.");
            BombFireChanceE = c.Bind("37. Bombing Run", "FireChance", 0.4f, "Chance a unit right next to a bomb catches fire (falls off with distance). 0 = bombs never set units on fire.");
            BombFireSizeE = c.Bind("37. Bombing Run", "FireIntensity", 0.35f, "Chance a unit set on fire by a bomb gets a full fire instead of a small one that may sputter out (0-1).");
            BombCameraE = c.Bind("37. Bombing Run", "CameraEffects", true, "Camera shake and rumble from the bomber passing overhead and the bombs going off, and the Director camera cutting to the run. Off = the bombs leave the camera alone.");
            BombSirenE = c.Bind("37. Bombing Run", "AirRaidSiren", true, "An air raid siren wails as the bomber comes in.");
            BombVolumeE = c.Bind("37. Bombing Run", "Volume", 1f, "Volume of the bomber's engines, the falling-bomb whistle, the siren and the extra blast rumble (0 = silent, 1 = normal).");
            BombCooldownE = c.Bind("37. Bombing Run", "Cooldown", 5f, "Seconds before you can call in another run.");
            BombRepeatE = c.Bind("37. Bombing Run", "RepeatMode", false, "Let runs overlap: press the key again while a bomber is still inbound to send another (up to MaxRuns). Off = one run at a time.");
            BombMaxRunsE = c.Bind("37. Bombing Run", "MaxRuns", 3, "Most bombing runs in the air at once when RepeatMode is on (1-5).");
            BombSizeE = c.Bind("37. Bombing Run", "BombSize", 1.1f, "How big the falling bombs look, in metres.");
            // Bound into the Combat AI section even though it sits among the bombing settings.
            ShoulderDragE = c.Bind("13. Combat AI", "ShoulderDrag", true, "Units dragging a downed friend put their weapon down and take them by both shoulders (picking the weapon back up after). Off = the old one-handed grab.");
            MortarsE = c.Bind("39. Mortars", "Mortars", true,
                "Press the mortar key and mortar shells start falling at random all through the battle: each whistles down out of the sky with a thin dust trail and bursts on impact (the game's own explosion, smaller than a bomb). Press it again to stop. Pressed before a battle, they start when it does.");
            MortarKeyE = c.Bind("39. Mortars", "MortarKey", KeyCode.M, "Start or stop the mortars. The bombing CancelKey stops them too.");
            MortarRateE = c.Bind("39. Mortars", "ShellsPerMinute", 18f, "Roughly how many shells come down a minute (at random moments, sometimes two or three close together).");
            MortarSpreadE = c.Bind("39. Mortars", "SpreadRadius", 9f, "How far from the units the shells can land, in metres (most land near someone, some in open ground).");
            MortarDamageE = c.Bind("39. Mortars", "BlastDamage", 260f, "Damage at the centre of each shell's blast.");
            MortarRadiusE = c.Bind("39. Mortars", "BlastRadius", 3.5f, "Radius of each shell's blast in metres.");
            MortarForceE = c.Bind("39. Mortars", "BlastForce", 1.2f, "How hard the shells throw units (1 = like the game's bomb).");
            // Master switch for the readers below that are gated on Minds. Turning it off makes
            // ChooseOwnTargets, Disengage, DodgeBombs, SpreadAroundEnemies and RangedSpacing read
            // as off, whatever their own values.
            MindsE = c.Bind("38. Independent Minds", "IndependentMinds", true,
                "Every unit thinks for itself: picks its own enemy, keeps its own distance, gets out from under falling bombs, backs out of fights it's losing and comes back in somewhere better. Each one has its own lasting tendencies (bold or careful, flanker or brawler, team player or loner), so the same battle plays out differently every time. Needs the tactical AI on.");
            OwnTargetsE = c.Bind("38. Independent Minds", "ChooseOwnTargets", true, "Units choose which enemy to fight themselves instead of everyone going for the nearest one: whoever is attacking them, an isolated enemy, a weakened one, shooters behind the line, or whatever isn't already swamped by their friends. Off = the game picks targets.");
            CrowdLimitE = c.Bind("38. Independent Minds", "CrowdLimit", 1f, "How much melee units avoid piling onto an enemy that already has friends on it (0 = they don't care, 1 = 2-3 on one enemy at most, 2 = they spread out a lot).");
            RethinkE = c.Bind("38. Independent Minds", "RethinkSpeed", 1f, "How often units reconsider who to fight (each on its own timer). 0.5 = more stubborn, 2 = change their minds twice as often.");
            UnpredictE = c.Bind("38. Independent Minds", "Unpredictability", 1f, "How differently units of the same kind behave (0 = all alike, 1 = varied, 2 = very individual). Variation only ever picks between sensible choices.");
            DisengageE = c.Bind("38. Independent Minds", "Disengage", true, "Units that are outnumbered or badly hurt can back out of a fight towards their friends, then pick a better one. Bold units rarely do; careful ones more often.");
            DodgeBombsE = c.Bind("38. Independent Minds", "DodgeBombs", true, "Units that notice a bomb coming down on them (the whistle) try to get out from under it, each running its own way.");
            SurroundE = c.Bind("38. Independent Minds", "SpreadAroundEnemies", true, "Melee units on the same enemy come at it from different sides instead of stacking up on one.");
            RangedSpacingE = c.Bind("38. Independent Minds", "RangedSpacing", true, "Archers and gunners shoot from their own distance (not all from the exact edge of their range), step aside when a friend or a wall is in their line of fire, and don't stand shoulder to shoulder.");
            // The default lists seven names. The description says the first one found gives the
            // look and the first with an explosion gives the blast, so the order matters.
            BombProjectilesE = c.Bind("37. Bombing Run", "BombProjectiles", "Bomb Cannonball, Bomb, Pirate Queen's Bomb, Bomb 2, Tank Round, Cannonball 2, Dynamite",
                "The game projectiles the bombs are made from, best first: the first one found gives the falling bomb its look, the first one with an explosion gives the blast. Leave it unless you know the names.");
        }

        /// <summary>
        /// Null counts as on.
        /// </summary>
        internal static bool Bombing => BombingE == null || BombingE.Value;
        /// <summary>
        /// Integer clamp: a setting of 0 reads as 1 bomb and 100 reads as 40.
        /// </summary>
        internal static int BombCount => BombCountE == null ? 8 : Mathf.Clamp(BombCountE.Value, 1, 40);
        /// <summary>
        /// The floor is 2 metres, so a spread of 0 reads as 2 and 200 reads as 80.
        /// </summary>
        internal static float BombSpread => BombSpreadE == null ? 14f : Mathf.Clamp(BombSpreadE.Value, 2f, 80f);
        /// <summary>
        /// Clamped to 0.05..3 seconds, so the gap between drops never reads as zero.
        /// </summary>
        internal static float BombInterval => BombIntervalE == null ? 0.32f : Mathf.Clamp(BombIntervalE.Value, 0.05f, 3f);
        /// <summary>
        /// Clamped to 15..140 m/s.
        /// </summary>
        internal static float PlaneSpeed => PlaneSpeedE == null ? 46f : Mathf.Clamp(PlaneSpeedE.Value, 15f, 140f);
        /// <summary>
        /// Clamped to 18..250 metres above the target.
        /// </summary>
        internal static float PlaneAltitude => PlaneAltitudeE == null ? 55f : Mathf.Clamp(PlaneAltitudeE.Value, 18f, 250f);
        /// <summary>
        /// One to three bombers: a 0 reads as 1 and a 5 reads as 3.
        /// </summary>
        internal static int PlaneCount => PlaneCountE == null ? 1 : Mathf.Clamp(PlaneCountE.Value, 1, 3);
        /// <summary>
        /// Zero is allowed here, and the cap is 6 times the force of the game's bomb.
        /// </summary>
        internal static float BlastForce => BlastForceE == null ? 1.6f : Mathf.Clamp(BlastForceE.Value, 0f, 6f);
        /// <summary>
        /// Clamped to 0..3, so values up to one step past the 2 the description mentions still take
        /// effect.
        /// </summary>
        internal static float BombGore => BombGoreE == null ? 1f : Mathf.Clamp(BombGoreE.Value, 0f, 3f);
        /// <summary>
        /// Clamp01 keeps the chance a probability: 1.5 reads as 1 and -0.1 reads as 0.
        /// </summary>
        internal static float FireChance => BombFireChanceE == null ? 0.4f : Mathf.Clamp01(BombFireChanceE.Value);
        /// <summary>
        /// Same 0..1 clamp as FireChance.
        /// </summary>
        internal static float FireSize => BombFireSizeE == null ? 0.35f : Mathf.Clamp01(BombFireSizeE.Value);
        /// <summary>
        /// Volume may go up to 2, twice the normal level named in its description.
        /// </summary>
        internal static float Volume => BombVolumeE == null ? 1f : Mathf.Clamp(BombVolumeE.Value, 0f, 2f);
        /// <summary>
        /// Zero is allowed, meaning no wait; 300 reads as 120.
        /// </summary>
        internal static float Cooldown => BombCooldownE == null ? 5f : Mathf.Clamp(BombCooldownE.Value, 0f, 120f);
        /// <summary>
        /// One to five runs at once; a 0 reads as 1.
        /// </summary>
        internal static int MaxRuns => BombMaxRunsE == null ? 3 : Mathf.Clamp(BombMaxRunsE.Value, 1, 5);
        internal static float BombSize => BombSizeE == null ? 1.1f : Mathf.Clamp(BombSizeE.Value, 0.3f, 4f);
        /// <summary>
        /// Null counts as on.
        /// </summary>
        internal static bool CameraFx => BombCameraE == null || BombCameraE.Value;
        internal static bool Minds => MindsE == null || MindsE.Value;
        /// <summary>
        /// Example: with Minds on and ChooseOwnTargets off it is false; with Minds off it is false
        /// whatever ChooseOwnTargets holds; with both entries null it is true.
        /// </summary>
        internal static bool OwnTargets => Minds && (OwnTargetsE == null || OwnTargetsE.Value);
        internal static float CrowdLimit => CrowdLimitE == null ? 1f : Mathf.Clamp(CrowdLimitE.Value, 0f, 3f);
        /// <summary>
        /// The floor of 0.2 keeps the rethink rate above zero: 0 reads as 0.2 and 10 reads as 4.
        /// </summary>
        internal static float Rethink => RethinkE == null ? 1f : Mathf.Clamp(RethinkE.Value, 0.2f, 4f);
        internal static float Unpredict => UnpredictE == null ? 1f : Mathf.Clamp(UnpredictE.Value, 0f, 3f);
        /// <summary>
        /// Like OwnTargets, this needs both Minds and its own switch. The next three readers follow
        /// the same rule.
        /// </summary>
        internal static bool Disengage => Minds && (DisengageE == null || DisengageE.Value);
        internal static bool DodgeBombs => Minds && (DodgeBombsE == null || DodgeBombsE.Value);
        internal static bool Surround => Minds && (SurroundE == null || SurroundE.Value);
        internal static bool RangedSpacing => Minds && (RangedSpacingE == null || RangedSpacingE.Value);
        /// <summary>
        /// Not gated on Minds, unlike the readers just above.
        /// </summary>
        internal static bool ShoulderDrag => ShoulderDragE == null || ShoulderDragE.Value;
        internal static bool Mortars => MortarsE == null || MortarsE.Value;
        /// <summary>
        /// At least 1 shell a minute and at most 300, so a 0 reads as 1.
        /// </summary>
        internal static float MortarRate => MortarRateE == null ? 18f : Mathf.Clamp(MortarRateE.Value, 1f, 300f);
        internal static float MortarSpread => MortarSpreadE == null ? 9f : Mathf.Clamp(MortarSpreadE.Value, 0f, 60f);
        /// <summary>
        /// Clamped to 1..5000, so a damage of 0 reads as 1.
        /// </summary>
        internal static float MortarDamage => MortarDamageE == null ? 260f : Mathf.Clamp(MortarDamageE.Value, 1f, 5000f);
        internal static float MortarRadius => MortarRadiusE == null ? 3.5f : Mathf.Clamp(MortarRadiusE.Value, 0.5f, 30f);
        /// <summary>
        /// Same 0..6 range as the bomb BlastForce, but with a default of 1.2.
        /// </summary>
        internal static float MortarForce => MortarForceE == null ? 1.2f : Mathf.Clamp(MortarForceE.Value, 0f, 6f);

        /// <summary>
        /// Where a run aims. It is declared inside Cfg59, so code outside this class names it as
        /// Cfg59.BombTarget.
        /// </summary>
        internal enum BombTarget { Units, Cursor, ScreenCenter }
        /// <summary>
        /// Which army a Units-targeted run goes for. Any, the first member, is the default bound
        /// above.
        /// </summary>
        internal enum BombTeam { Any, Red, Blue }
    }
}
