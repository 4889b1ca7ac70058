/*
 * Binds the light, smoke and concussion settings and the gore and aftermath settings into two
 * numbered sections of the ConfigFile. It also provides three readers that stay usable before Bind
 * runs. LightMul and LightBudget clamp the stored numbers into fixed ranges and fall back to the
 * defaults while their entry is null. On treats a missing entry as switched off. Other entries are
 * read raw, with no range applied here.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace CinematicOverhaul
{
    // Settings 5.6: light from blasts, muzzle flashes and fires, fireballs, flying debris, a column of smoke
    // that rises and drifts off, scorch marks, and concussion that muffles the sound.
    internal static class Cfg55
    {
        /// <summary>
        /// Like every entry in this class, these are null until Bind runs. Boolean ones are meant
        /// to be read through On.
        /// </summary>
        public static ConfigEntry<bool> BlastLights, MuzzleFlashes, MuzzleSmoke, FireLight;
        public static ConfigEntry<int> MaxFxLights;
        public static ConfigEntry<bool> BlastFireballs, BlastDebris, SmokeColumns, ScorchMarks, Concussion, SlowMoMuffle;
        /// <summary>
        /// BlastLightStrength is normally read through LightMul, which keeps it inside 0.2 to 3.
        /// </summary>
        public static ConfigEntry<float> BlastLightStrength, ScorchLifetime, ConcussionStrength;
        public static ConfigEntry<bool> DirectorLensBlood, BloodyFootprints, CorpseFlies, Aftermath, AftermathCrows, AftermathCaption, AftermathCamera;
        public static ConfigEntry<float> FootprintLifetime, FliesAfter, AftermathGrade;
        public static ConfigEntry<int> CrowCount;

        public static void Bind(ConfigFile c)
        {
            BlastLights = c.Bind("31. Light, Smoke & Concussion", "BlastLights", true,
                "Explosions light up everything around them: a white-hot flash, then an orange glow that dies away.");
            // The 0.2-3 range in the description is what LightMul clamps to. A stored 5 reads back
            // as 3.
            BlastLightStrength = c.Bind("31. Light, Smoke & Concussion", "BlastLightStrength", 1f,
                "How bright the light from blasts, muzzle flashes and fire is (0.2-3).");
            MuzzleFlashes = c.Bind("31. Light, Smoke & Concussion", "MuzzleFlashes", true,
                "Guns and cannons throw a short flash of light from the muzzle when they fire.");
            MuzzleSmoke = c.Bind("31. Light, Smoke & Concussion", "MuzzleSmoke", true,
                "Guns leave a puff of see-through powder smoke hanging at the muzzle; cannons a big rolling cloud and a ring of dust.");
            FireLight = c.Bind("31. Light, Smoke & Concussion", "FireLight", true,
                "Burning units near the camera cast flickering orange light on the ground and the units around them.");
            // The 2-24 range in the description is enforced only by LightBudget, not by the entry
            // itself.
            MaxFxLights = c.Bind("31. Light, Smoke & Concussion", "MaxFxLights", 10,
                "Most dynamic lights the mod uses at once for blasts, muzzle flashes and fire (2-24). Lower it if big gunfights stutter.");
            BlastFireballs = c.Bind("31. Light, Smoke & Concussion", "BlastFireballs", true,
                "Gunpowder blasts (shells, bombs, kegs, rockets) burst into a rolling fireball. Magic and boulder impacts don't.");
            BlastDebris = c.Bind("31. Light, Smoke & Concussion", "BlastDebris", true,
                "Blasts throw clods of dirt and stones high into the air that rain back down, thudding and kicking up dust where they land.");
            SmokeColumns = c.Bind("31. Light, Smoke & Concussion", "SmokeColumns", true,
                "Big gunpowder blasts leave a column of dark smoke that rises, drifts with the wind and hangs over the field.");
            ScorchMarks = c.Bind("31. Light, Smoke & Concussion", "ScorchMarks", true,
                "Gunpowder blasts leave a blackened, scorched crater on the ground that follows the shape of the terrain.");
            // Read raw here. Applying the "0 = until reset" meaning is left to the code that reads
            // this value.
            ScorchLifetime = c.Bind("31. Light, Smoke & Concussion", "ScorchLifetime", 240f,
                "Seconds a scorch mark stays before fading (0 = until the battle is reset).");
            Concussion = c.Bind("31. Light, Smoke & Concussion", "Concussion", true,
                "A big blast close to the camera (any camera, not just first person) concusses you: the sound goes dull and far away, a high ringing, the colour drains " +
                "and the picture swims out of focus for a moment.");
            ConcussionStrength = c.Bind("31. Light, Smoke & Concussion", "ConcussionStrength", 1f,
                "How strong and how far-reaching the concussion is (0.2-2).");
            SlowMoMuffle = c.Bind("31. Light, Smoke & Concussion", "SlowMoMuffle", true,
                "The sound dulls and deepens while time is slowed down for slow motion and kill cams.");

            // 5.7: blood and gore on the camera lens, footprints, flies, and the aftermath of the battle
            DirectorLensBlood = c.Bind("32. Gore & Aftermath", "DirectorLensBlood", true,
                "With the Director camera on, blood and gore that bursts right next to the camera spatters the lens and runs down it " +
                "until the next cut. Needs LensBlood.");
            BloodyFootprints = c.Bind("32. Gore & Aftermath", "BloodyFootprints", true,
                "Units who walk through blood pools or over the dead track bloody footprints behind them that fade with every step.");
            FootprintLifetime = c.Bind("32. Gore & Aftermath", "FootprintLifetime", 150f,
                "Seconds bloody footprints stay before fading (0 = until the battle is reset).");
            CorpseFlies = c.Bind("32. Gore & Aftermath", "CorpseFlies", true,
                "Flies gather and buzz over bodies that have been lying dead for a while (only near the camera).");
            FliesAfter = c.Bind("32. Gore & Aftermath", "FliesAfter", 10f,
                "Seconds a body has to be dead before the flies find it.");
            Aftermath = c.Bind("32. Gore & Aftermath", "Aftermath", true,
                "Once the last unit falls the battlefield goes quiet: the colour slowly drains out of the picture and the smoke hangs over the dead.");
            AftermathCrows = c.Bind("32. Gore & Aftermath", "AftermathCrows", true,
                "In the aftermath crows circle in, land among the dead and pick at them. They scatter if the camera gets too close.");
            // The 0-16 range in the description is not clamped in this class, so the stored number
            // reaches readers unchanged.
            CrowCount = c.Bind("32. Gore & Aftermath", "CrowCount", 7,
                "How many crows come down in the aftermath (0-16).");
            AftermathCaption = c.Bind("32. Gore & Aftermath", "AftermathCaption", true,
                "A war-film caption fades in over the aftermath with the toll of the battle.");
            AftermathGrade = c.Bind("32. Gore & Aftermath", "AftermathGrade", 1f,
                "How much colour drains out of the picture in the aftermath (0 = none, 1 = default, 2 = nearly black and white).");
            AftermathCamera = c.Bind("32. Gore & Aftermath", "AftermathCamera", true,
                "With the Director camera on, after the final kill the camera drifts slowly and low over the fallen instead of cutting around.");
        }

        /// <summary>
        /// Falls back to 1 before binding. Otherwise it clamps the stored value, so 0.1 becomes
        /// 0.2, 5 becomes 3, and the default 1 passes through.
        /// </summary>
        internal static float LightMul { get { return BlastLightStrength == null ? 1f : Mathf.Clamp(BlastLightStrength.Value, 0.2f, 3f); } }
        /// <summary>
        /// Falls back to 10 before binding, which equals the bound default. Otherwise 30 becomes
        /// 24, 0 becomes 2, and 10 stays 10.
        /// </summary>
        internal static int LightBudget { get { return MaxFxLights == null ? 10 : Mathf.Clamp(MaxFxLights.Value, 2, 24); } }
        /// <summary>
        /// Null-safe switch check, so a flag that has not been bound yet counts as off.
        /// </summary>
        internal static bool On(ConfigEntry<bool> e) { return e != null && e.Value; }
    }
}
