/*
 * Declares the body deformation, duel standoff and fire, dust and daze settings as static BepInEx
 * config entries and binds each one into the given ConfigFile under its numbered section. Every
 * entry stays null until Bind runs, so readers such as DeformOn check for null first. After
 * binding, Bind calls Migrate. Migrate compares a few float entries against lists of old defaults
 * and raises exact matches to the current default. It then writes SettingsVersion so that later
 * loads skip the check.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace CinematicOverhaul
{
    // Settings 5.2-5.3: body deformation, the duel standoff, and burning that actually sears, builds and sets real fire.
    internal static class Cfg52
    {
        /// <summary>
        /// All of these stay null until Bind has run, so any code that can run before Bind has to
        /// null-check them, as DeformOn does.
        /// </summary>
        public static ConfigEntry<bool> Deformation, Crushing, SkullTrauma, LimbBends, BladeClefts, ColliderSquash, TearingSevers, Sinews, CrushingBlows, DuelFreeze, AnyUnitDuels, BurnDropWeapon, BurnPhases, BurnSurvivors;
        public static ConfigEntry<float> DeformStrength, CrushSensitivity, CrushingBlowSpeed, DuelStandoffSeconds, DuelCameraChance, FireLength, FireVisualLength, BurnDropChance, BurnViolence, DustOpacity, DazeRange, SmokeOpacity, SmoulderTime, BurnSurvivorDecay,
            GunpowderFireChance, FireSpreadChance;
        public static ConfigEntry<bool> GunpowderFires, FireSpread;
        public static ConfigEntry<int> MaxDeformedUnits, DeformsPerFrame;
        public static ConfigEntry<KeyCode> DuelKey;
        /// <summary>
        /// The two name lists are free-form comma-separated text that the user types.
        /// SettingsVersion is written only by Migrate and acts as its marker that migration has
        /// already run.
        /// </summary>
        public static ConfigEntry<string> GunpowderNames, NotGunpowderNames, SettingsVersion;
        public static ConfigEntry<bool> KeepUnitFireAlive;
        public static ConfigEntry<float> UnitFireLinger;

        /// <summary>
        /// True only when both this class's Deformation switch and the separate Cfg.GoreEnabled
        /// switch are on. Each entry is null-checked, so before binding it reads false instead of
        /// throwing.
        /// </summary>
        public static bool DeformOn { get { return Deformation != null && Deformation.Value && Cfg.GoreEnabled != null && Cfg.GoreEnabled.Value; } }

        public static void Bind(ConfigFile c)
        {
            // BepInEx identifies a stored value by its section and key strings. Renaming either
            // one makes the user's saved value unreachable, and the entry starts again from the
            // default given here.
            Deformation = c.Bind("27. Body Deformation", "Deformation", true,
                "Bodies physically deform where they're hit: blunt blows and heavy objects leave dents, limbs crushed under weight " +
                "flatten and buckle, severe head blows cave the skull in or open it, broken limbs bend mid-bone. The damage stays for " +
                "the rest of the battle (alive and dead) and builds up hit after hit. Works on the unit's real meshes and clothes.");
            // The default of 1 here is the "realistic" point on the scale the description gives.
            DeformStrength = c.Bind("27. Body Deformation", "DeformStrength", 1f,
                "How deep dents and crushing go (0.5 = subtle, 1 = realistic, 1.5 = brutal). Depth is always " +
                "capped by how thick the body part actually is, so parts never fold through themselves.");
            Crushing = c.Bind("27. Body Deformation", "Crushing", true,
                "Body parts pinned under or squeezed by something heavy (boulders, cannonballs, giants, wreckage) flatten " +
                "progressively while the pressure lasts.");
            CrushSensitivity = c.Bind("27. Body Deformation", "CrushSensitivity", 1f,
                "How much pressure it takes to crush a body part (2 = crushes under half the weight, 0.5 = needs twice the weight).");
            SkullTrauma = c.Bind("27. Body Deformation", "SkullTrauma", true,
                "Severe head impacts cave the skull in; a fatal, extreme impact (cannonball, boulder, giant's club) can break it open. " +
                "Never happens to a unit that survives the hit.");
            LimbBends = c.Bind("27. Body Deformation", "LimbBends", true,
                "A broken arm or leg also kinks in the middle of the bone towards the direction it was hit, instead of only flopping at the joints.");
            BladeClefts = c.Bind("27. Body Deformation", "BladeClefts", true,
                "Heavy blades (axes, greatswords, halberds) cut a narrow cleft into the body along the edge, not a round dent.");
            ColliderSquash = c.Bind("27. Body Deformation", "ColliderSquash", true,
                "Badly crushed parts also get thinner physically, so a flattened limb lies flat and other things rest on it properly.");
            TearingSevers = c.Bind("27. Body Deformation", "TearingSevers", true,
                "Limbs torn off by blunt force, blasts or big guns stretch and tear over a split second (the joint gives, the skin pulls) " +
                "before they come away. Clean blade cuts still separate at once.");
            Sinews = c.Bind("27. Body Deformation", "Sinews", true,
                "Torn-off limbs stay connected by a few strands of tissue that stretch, thin out and snap.");
            // An int entry. The description's cap on bodies and its oldest-first behaviour are not
            // applied here, only stored.
            MaxDeformedUnits = c.Bind("27. Body Deformation", "MaxDeformedUnits", 80,
                "Most bodies that can carry deformation at once (each needs its own copy of its meshes). The oldest ones stop taking new damage, they keep what they have.");
            CrushingBlows = c.Bind("27. Body Deformation", "CrushingBlows", true,
                "Huge blunt things hitting at high speed (catapult and trebuchet boulders, cannonballs, a giant's tree or club, a mammoth's tusks...) crush bone: the struck limb is always broken and flattened, ribs cave in, nearby limbs in the way break too, and the bone can splinter out. Very big units (giants) resist it.");
            CrushingBlowSpeed = c.Bind("27. Body Deformation", "CrushingBlowSpeed", 7f,
                "How fast (m/s) a huge blunt weapon or projectile has to be moving for its hit to crush bone. Lower = more crushing.");
            DeformsPerFrame = c.Bind("27. Body Deformation", "DeformsPerFrame", 6,
                "Most deformation updates done per frame across all units. Extra ones wait a frame, so huge blasts don't stutter.");

            DuelFreeze = c.Bind("28. Duel Standoff", "DuelFreeze", true,
                "During the Director duel standoff both fighters are held completely still (body and weapon), like a frozen frame, " +
                "while only the camera moves. They're released the moment the standoff ends or anything hits them.");
            // A different key from DuelStandoffTime, so a value the user saved under that key is
            // not carried over into this entry.
            DuelStandoffSeconds = c.Bind("28. Duel Standoff", "DuelStandoffSeconds", 8f,
                "How long the standoff lasts (seconds, 3-16). Replaces DuelStandoffTime.");
            AnyUnitDuels = c.Bind("28. Duel Standoff", "AnyUnitDuels", true,
                "Any two units can duel, not just melee humans: archers and gunners (a quick-draw standoff, then they fire the " +
                "instant it ends), animals, giants and riders. Multi-body vehicles (longships, dragons...) only duel through DuelKey.");
            DuelCameraChance = c.Bind("28. Duel Standoff", "DuelCameraChance", 0.6f,
                "Chance the Director camera gives a one-on-one fight the duel standoff when it isn't one of the last few fighters " +
                "or a strong unit (those always get it). DuelIntroCooldown still applies.");
            DuelKey = c.Bind("28. Duel Standoff", "DuelKey", KeyCode.F11,
                "Start a duel standoff right now: the unit nearest the middle of the screen (or under the mouse) squares off against " +
                "its target or the nearest enemy. Works on any unit; turns the Director camera on if it's off.");

            // The default 5.5 is the same number Migrate passes to Bump as the target for
            // FireLength. If one changes without the other, upgraded configs end up with a
            // different value than fresh ones.
            FireLength = c.Bind("29. Fire, Dust & Daze", "FireLength", 5.5f,
                "Extra multiplier on how long fire burns, on top of BurnDuration (1 = standard, up to 8). The game's own 3D flames on a burning unit stay on for the whole burn. How much damage the whole burn does is BurnDamage.");
            // The default 5 here also appears as Migrate's target for FireVisualLength, so both
            // have to change together.
            FireVisualLength = c.Bind("29. Fire, Dust & Daze", "FireVisualLength", 5f,
                "How much longer fire left on the ground, burning projectiles and fire effects keep burning (1 = vanilla, up to 6). Flames on burning units also get fuller, longer-lived flames (capped so they don't turn into tall columns) and keep going for the whole burn (KeepUnitFireAlive).");
            BurnDropWeapon = c.Bind("29. Fire, Dust & Daze", "BurnDropWeapon", true,
                "Burning units can let go of their weapons while they panic.");
            BurnDropChance = c.Bind("29. Fire, Dust & Daze", "BurnDropChance", 0.55f,
                "Chance a burning unit drops what it's holding during a burn (checked a few times per burn).");
            // The default 2.4 matches the BurnViolence target in Migrate.
            BurnViolence = c.Bind("29. Fire, Dust & Daze", "BurnViolence", 2.4f,
                "How violent the burning panic is on top of BurnFlail: harder thrashing, faster beating at the flames, staying on their feet longer and thrashing on the ground when they do fall (1 = standard).");
            DustOpacity = c.Bind("29. Fire, Dust & Daze", "DustOpacity", 0.35f,
                "How opaque dust and dirt clouds are (0 = invisible, 1 = solid). They're blended see-through.");
            DazeRange = c.Bind("29. Fire, Dust & Daze", "DazeRange", 0.45f,
                "Multiplier on how far away blasts and shots can still daze, shell-shock or make units duck for cover (1 = far, 0.45 = only close calls). Damage is unchanged.");
            SmokeOpacity = c.Bind("29. Fire, Dust & Daze", "SmokeOpacity", 0.4f,
                "How opaque the game's own smoke and dust clouds are (gun smoke, the smoke off burning bodies and fires, blast dust). They're redrawn see-through instead of as solid dark blobs (0 = invisible, 1 = solid like vanilla).");
            BurnPhases = c.Bind("29. Fire, Dust & Daze", "BurnPhases", true,
                "Burning units go through a real struggle instead of one canned flail: they try to run, collapse, thrash on the ground flailing their arms and kicking, try to crawl or heave themselves back up, and start over while the fire keeps burning.");
            SmoulderTime = c.Bind("29. Fire, Dust & Daze", "SmoulderTime", 30f,
                "Seconds a body keeps smoking and shedding embers after its fire goes out (longer the more it burned). 0 = off.");
            BurnSurvivors = c.Bind("29. Fire, Dust & Daze", "BurnSurvivors", true,
                "Units that survive a bad burn are crippled: they struggle to get up and stay up, move slowly, can't sprint, and won't go back for a weapon they dropped while burning.");
            BurnSurvivorDecay = c.Bind("29. Fire, Dust & Daze", "BurnSurvivorDecay", 1f,
                "How fast badly burnt survivors die from their burns afterwards (1 = a badly burnt unit dies within about a minute, 0 = they never die from it, 2 = twice as fast). Light burns don't kill.");
            GunpowderFires = c.Bind("29. Fire, Dust & Daze", "GunpowderFires", true,
                "Gunpowder blasts (tank shells, cannon shells, bombs, grenades, mortars, powder kegs, rockets) can set units near the blast on fire with a small fire. Catapult/boulder dust impacts and magic blasts never do.");
            GunpowderFireChance = c.Bind("29. Fire, Dust & Daze", "GunpowderFireChance", 0.22f,
                "Chance a unit right next to a gunpowder blast catches fire (falls off with distance).");
            FireSpread = c.Bind("29. Fire, Dust & Daze", "FireSpread", true,
                "A small fire on a unit can flare up and grow, or sputter out on its own; and burning units can set units they touch or lie against on fire.");
            FireSpreadChance = c.Bind("29. Fire, Dust & Daze", "FireSpreadChance", 0.3f,
                "Chance per second that a burning unit sets a unit it is touching on fire.");
            // The default is an empty list. With nothing typed in, only words recognised elsewhere
            // mark a blast as gunpowder.
            GunpowderNames = c.Bind("29. Fire, Dust & Daze", "GunpowderNames", "",
                "Extra words (comma separated) in an explosion's name that mark it as a gunpowder blast that can start fires. Turn on LogHitTypes to see explosion names in the log.");
            NotGunpowderNames = c.Bind("29. Fire, Dust & Daze", "NotGunpowderNames", "",
                "Extra words (comma separated) in an explosion's name that mean it never starts fires.");
            KeepUnitFireAlive = c.Bind("29. Fire, Dust & Daze", "KeepUnitFireAlive", true,
                "The game's own 3D flames on a burning unit keep going for the whole (longer) burn instead of dying out after a couple of seconds while the unit is still burning.");
            // The default 25 matches the UnitFireLinger target in Migrate.
            UnitFireLinger = c.Bind("29. Fire, Dust & Daze", "UnitFireLinger", 25f,
                "Seconds the game's own flames on a unit keep burning down after the burn itself is over (they shrink away instead of vanishing). 0 = stop with the burn.");

            // Filed under "99. Internal" and defaults to an empty string, so a new config file
            // always goes through Migrate once. In that case every value is already a current
            // default, none matches an old value, and the only change is writing the version.
            SettingsVersion = c.Bind("99. Internal", "SettingsVersion", "",
                "Written by the mod. Leave it alone.");
            // Has to come after every Bind above, because Migrate reads and writes these entries
            // and SettingsVersion.
            Migrate();
        }

        // The 5.9.1 defaults are bigger than the older ones (longer, more violent burns, more burn damage, longer
        // water reach...). If a config still holds an old value nobody changed, move it up to the new default; anything
        // set to its own number stays as it is and we remember not to ask again
        private static void Migrate()
        {
            // The null-coalesce makes a missing stored string count as empty, which sends it down
            // the migration path. Once the marker holds "5.9.1", later loads return here, so a
            // value the user changes back to an old number is left alone.
            if ((SettingsVersion.Value ?? "") == "5.9.1") { return; }
            // Each call lists the old defaults for one entry. For example, a FireLength still at 3
            // matches the third old value and becomes 5.5, while 3.2 matches nothing and stays.
            Bump(FireLength, 5.5f, 1.8f, 2.2f, 3f, 4f);
            Bump(FireVisualLength, 5f, 1.8f, 2.5f, 4f);
            Bump(BurnViolence, 2.4f, 1.8f);
            Bump(UnitFireLinger, 25f, 8f, 15f);
            // These two entries belong to Cfg5. If Cfg5 has not been bound before this runs, Bump
            // sees null and skips them. The version marker is still written below, so they are
            // never looked at again.
            Bump(Cfg5.BurnDamage, 1f, 0.4f, 0.55f, 0.8f, 0.6f);
            Bump(Cfg5.BurnWaterRange, 45f, 22f);
            // Written whether or not any Bump changed a value, so migration runs at most once per
            // config file.
            SettingsVersion.Value = "5.9.1";
        }

        /// <summary>
        /// Replaces the entry's value with the new default only if the value currently equals one
        /// of the listed old defaults. It stops at the first match, and a null entry is ignored.
        /// </summary>
        private static void Bump(ConfigEntry<float> e, float to, params float[] olds)
        {
            if (e == null) { return; }
            for (int i = 0; i < olds.Length; i++)
            {
                // Uses a tolerance instead of == because floats read back from the text file may
                // not equal the literals exactly. A value of 1.8000001 still counts as the old
                // 1.8.
                if (Mathf.Abs(e.Value - olds[i]) < 0.001f)
                {
                    // Logs the key with its old and new values, so the user can see in the log
                    // which settings were raised.
                    Plugin.Log.LogInfo("Settings: " + e.Definition.Key + " " + e.Value + " -> " + to + " (new default in 5.9.1)");
                    e.Value = to;
                    return;
                }
            }
        }
    }
}
