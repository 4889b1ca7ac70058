// Stand-in for the mod loader's Harmony build: its Patch overload that also takes an IL manipulator.
using System;
using System.Reflection;

namespace HarmonyLib
{
    public static class LoaderHarmonyExtensions
    {
        /// <summary>
        /// The loader's Patch(…, ilmanipulator). Lib.Harmony has no IL manipulators, so a non-null one is
        /// refused; the rest is handed on to Lib.Harmony's Patch.
        /// </summary>
        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix = null, HarmonyMethod postfix = null,
            HarmonyMethod transpiler = null, HarmonyMethod finalizer = null, HarmonyMethod ilmanipulator = null)
        {
            if (ilmanipulator != null) throw new NotSupportedException("IL manipulators are not supported by this Harmony.");
            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }
    }
}
