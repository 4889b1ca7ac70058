/*
 * Holds public counters that other code increments. Tick, called repeatedly, writes them as one
 * summary line every 20 seconds of unscaled time and then zeroes them. While debug logging is off,
 * nothing is logged or reset, so counts keep accumulating.
 */
using UnityEngine;

namespace CinematicOverhaul
{
    // Counters for physics and AI events, summarised to the log every 20 seconds
    // when debug logging is on.
    static class Diag
    {
        public static int Hits, Reactions, Knockdowns, Deaths, DyingActs, MortalActs, LimpDeaths,
            Grips, Severs, Stains, Pools, Crawls, Fractures, Downed, Heroics, DeathThrows, Moods,
            Crouches, Paths, Swerves, Relocations, Prones, ShellShocks, Disarms, Slams,
            SupportFrames, Heals, Pickups, Climbs, NoGroundFrames, WallCatches, Clutches;

        static float next;

        public static void Tick()
        {
            // Unscaled time keeps the window steady when the game is slowed or paused.
            if (!Cfg.DebugLog.Value || Time.unscaledTime < next) return;
            next = Time.unscaledTime + 20f;
            // A window with no hits, deaths or pools skips both the log line and the reset, so the
            // other counters carry over.
            if (Hits + Deaths + Pools == 0) return;
            // Placeholders are not in argument order: {12} is Downed, and {25} is Nav.CachedCells,
            // which is shown but not reset here.
            Plugin.Log.LogInfo(string.Format(
                "Physics (last 20s): {0} hits, {1} reactions, {2} knockdowns | {3} deaths: {4} dying acts on their feet, {5} without one | {12} downed, {6} crawls, {13} heroics, {14} wall catches, {15} injuries clutched, {7} grabs, {8} limbs severed, {11} bones broken, {9} wounds, {10} pools | {16} death throws, {17} body slams | {18} emotional moments, {19} shell-shocked, {20} weapons lost | {21} crouches, {22} hit the dirt | {23} routes planned, {24} repositions, {25} nav cells known, {26} swerves around obstacles | {27} patch-ups, {28} weapons picked up, {29} climbs, {30} watchdog kicks ({31} spins)",
                Hits, Reactions, Knockdowns, Deaths, MortalActs, LimpDeaths, Crawls, Grips, Severs, Stains, Pools, Fractures, Downed, Heroics, WallCatches, Clutches, DeathThrows, Slams, Moods, ShellShocks, Disarms, Crouches, Prones, Paths, Relocations, Nav.CachedCells, Swerves, Heals, Pickups, Climbs, OverhaulUnit.WatchdogKicks, OverhaulUnit.SpinFixes));
            // DyingActs, SupportFrames and NoGroundFrames are zeroed without ever being printed.
            Hits = Reactions = Knockdowns = Deaths = DyingActs = LimpDeaths = Grips = Severs = Stains =
                Pools = SupportFrames = NoGroundFrames = MortalActs = Crawls = Fractures = Downed =
                Heroics = WallCatches = Clutches = DeathThrows = Slams = Moods = ShellShocks = Disarms =
                Crouches = Prones = Paths = Relocations = Swerves = Heals = Pickups = Climbs = 0;
            OverhaulUnit.WatchdogKicks = OverhaulUnit.SpinFixes = 0;
        }
    }
}
