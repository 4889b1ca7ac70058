/*
 * Declares two setting classes and binds them. Cfg53 binds the Director camera options into
 * section 30, plus two burn vaulting options that it files under section 29. Cfg54 binds the burn
 * run, tackle and smoulder options, also under section 29. It adds accessors that hold each
 * feature off unless the Cfg5.On master check also passes. Because three classes write keys into
 * section 29, a key name must not repeat across them, or both would address the same stored
 * setting.
 */
using BepInEx.Configuration;

namespace CinematicOverhaul
{
    // Settings 5.4 and 5.5: the smart Director camera, and burning units running, tackling and bodies smouldering.
    internal static class Cfg53
    {
        /// <summary>
        /// These entries are null until Bind runs, and this class has no null-safe readers for
        /// them.
        /// </summary>
        public static ConfigEntry<bool> SmartDirector, DirectorAvoidance, DirectorAvoidUnits, DirectorContextShots, DirectorHoldAction, BurnVaulting;
        public static ConfigEntry<float> DirectorSmoothness, BurnVaultBotch;

        public static void Bind(ConfigFile c)
        {
            SmartDirector = c.Bind("30. Director Camera", "SmartDirector", true,
                "The smart Director camera: keeps a clear view of the action, moves smoothly and picks shots from what's " +
                "going on. Off = the simple Director camera.");
            DirectorAvoidance = c.Bind("30. Director Camera", "DirectorAvoidance", true,
                "The Director camera keeps its view clear of terrain, hills, buildings, walls, trees and big props: when " +
                "something gets between it and the action it swings round, rises over it or moves in, and if there's no clear " +
                "view at all it cuts to a new shot instead of staring at a wall.");
            DirectorAvoidUnits = c.Bind("30. Director Camera", "DirectorAvoidUnits", true,
                "The Director camera also works around other units getting in front of the one it's following (rises over the " +
                "crowd or moves round them), and never lets a unit walk right through the lens.");
            // A raw multiplier. The 0.5-2 scale in the description is not clamped here.
            DirectorSmoothness = c.Bind("30. Director Camera", "DirectorSmoothness", 1f,
                "How smooth and floaty the Director camera moves are (0.5 = snappy, 1 = smooth, 2 = very floaty).");
            DirectorContextShots = c.Bind("30. Director Camera", "DirectorContextShots", true,
                "The Director picks shots from what's happening: over-the-shoulder shots of fights and shooters, crane shots " +
                "and wide shots after big blasts, tracking shots of units on the move. Prefers units that are actually fighting or burning.");
            DirectorHoldAction = c.Bind("30. Director Camera", "DirectorHoldAction", true,
                "The Director holds a shot a little longer (instead of cutting away) while the unit it's following is in the " +
                "middle of a fight and in clear view.");
            // This entry belongs to Cfg53 but is bound into the fire section, so the user sees it
            // next to the other burn settings.
            BurnVaulting = c.Bind("29. Fire, Dust & Daze", "BurnVaulting", true,
                "Burning units running in a panic deal with what's in their way: they trip over low things, vault walls, fences, " +
                "rocks and crates (hands slapped on top, legs swung over), stumble and pitch off ledges and drops, and slam into " +
                "walls too high to get over and reel off another way. Crippled burn survivors trip over things too.");
            // A float chance from 0 to 1 that is stored unclamped. The description says burn
            // severity raises it, but that happens outside this method.
            BurnVaultBotch = c.Bind("29. Fire, Dust & Daze", "BurnVaultBotch", 0.35f,
                "Chance a burning unit botches a vault and goes over headfirst (higher the worse they're burnt).");
        }
    }

    internal static class Cfg54
    {
        /// <summary>
        /// Null until Bind runs. The accessors below null-check these before using them.
        /// </summary>
        public static ConfigEntry<bool> BurnRunAround, BurnTackles, DeadBodiesSmoulder;
        public static ConfigEntry<float> BurnRunLength, BurnRunFalls, BurnTackleChance, BurnTackleKnockdown, BurnTackleIgnite, DeadFlameFade, AshAmount;

        public static void Bind(ConfigFile c)
        {
            BurnRunAround = c.Bind("29. Fire, Dust & Daze", "BurnRunAround", true,
                "Burning units really run around in a panic: full sprint, blind and swerving (or straight for water they can see), " +
                "for much longer before their legs go, instead of mostly flailing on the spot.");
            // Read through RunMul, which clamps it to 0.5-5 and ignores it completely while
            // running is switched off.
            BurnRunLength = c.Bind("29. Fire, Dust & Daze", "BurnRunLength", 2.2f,
                "How much longer burning units stay on their feet running before they collapse (1 = short, up to 5). Units running for " +
                "water keep going until they get there or fall.");
            BurnRunFalls = c.Bind("29. Fire, Dust & Daze", "BurnRunFalls", 0.1f,
                "Chance per second a burning unit running in a panic trips or its legs give out and it goes down (on top of tripping " +
                "over things, tackles and the normal collapse). 0 = only the normal collapse.");
            BurnTackles = c.Bind("29. Fire, Dust & Daze", "BurnTackles", true,
                "Burning units running in a panic barrel into and tackle other units (friend or enemy): to get past them to the water, " +
                "or blindly for no reason at all. Sometimes they go down with them.");
            BurnTackleChance = c.Bind("29. Fire, Dust & Daze", "BurnTackleChance", 0.45f,
                "Chance a burning unit running blind tackles a unit that ends up in front of it (0-1). Units in the way of water a " +
                "burning unit is running for nearly always get tackled.");
            BurnTackleKnockdown = c.Bind("29. Fire, Dust & Daze", "BurnTackleKnockdown", 0.7f,
                "Chance a tackle knocks the unit off its feet (bigger, heavier units go down less; small ones more).");
            BurnTackleIgnite = c.Bind("29. Fire, Dust & Daze", "BurnTackleIgnite", 0.4f,
                "Chance a unit tackled by a burning unit catches fire from it (needs FireSpread).");
            DeadBodiesSmoulder = c.Bind("29. Fire, Dust & Daze", "DeadBodiesSmoulder", true,
                "Once a burning unit is dead (really dead, not dying), the game's flames on it die down and stop, and the body just smokes, " +
                "sheds embers and flakes of ash and keeps charring for a while.");
            // A 0 here stands for instant removal, as the description says. No range is enforced
            // in this class.
            DeadFlameFade = c.Bind("29. Fire, Dust & Daze", "DeadFlameFade", 2f,
                "Seconds the game's flames take to die down on a dead body before only smoke and ash are left (0 = at once).");
            AshAmount = c.Bind("29. Fire, Dust & Daze", "AshAmount", 1f,
                "How much ash comes off burnt bodies (0 = none, 1 = normal, 2 = lots).");
        }

        /// <summary>
        /// Cfg5.On is evaluated first, so with that check off, running stays off even if
        /// BurnRunAround is on. A null entry also reads as off.
        /// </summary>
        internal static bool RunOn { get { return Cfg5.On && BurnRunAround != null && BurnRunAround.Value; } }
        /// <summary>
        /// The same gating as RunOn, applied to the tackle switch.
        /// </summary>
        internal static bool TacklesOn { get { return Cfg5.On && BurnTackles != null && BurnTackles.Value; } }
        /// <summary>
        /// The same gating again, applied to the smoulder switch.
        /// </summary>
        internal static bool DeadSmoulderOn { get { return Cfg5.On && DeadBodiesSmoulder != null && DeadBodiesSmoulder.Value; } }
        /// <summary>
        /// Returns a neutral 1 whenever running is off, so callers can multiply by it
        /// unconditionally. Otherwise it clamps the value: 2.2 stays 2.2, 8 becomes 5, and 0.2
        /// becomes 0.5.
        /// </summary>
        internal static float RunMul { get { if (!RunOn || BurnRunLength == null) { return 1f; } return UnityEngine.Mathf.Clamp(BurnRunLength.Value, 0.5f, 5f); } }
        /// <summary>
        /// Unlike the other accessors, this one does not depend on Cfg5.On. It falls back to 1
        /// before binding and clamps to 0-3, so a stored 4 reads back as 3.
        /// </summary>
        internal static float Ash { get { return AshAmount == null ? 1f : UnityEngine.Mathf.Clamp(AshAmount.Value, 0f, 3f); } }
    }
}
