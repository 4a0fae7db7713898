/*
 * Throttles Dyson sphere power recalculation per star. A prefix on BeforeGameTick lets the
 * original method run at most once every EveryTicks ticks for a star whose sphere has
 * needRecalculatePower set. Otherwise it skips the original and zeroes the current tick's energy
 * request. The last served tick of each star is stored by star index.
 */
using HarmonyLib;
using System;

namespace PlanetFreeze
{
    /// Dyson-sphere power recalculation throttle: at most once every EveryTicks
    /// per star while the sphere asks for a recalculation.
    public static class SphereRecalc
    {
        /// Minimum ticks between two recalculations of one star.
        public static int EveryTicks = 30;

        public static long Skipped;
        public static long Served;

        // Per star: the tick of its last recalculation.
        private static long[] last = Array.Empty<long>();

        [HarmonyPrefix, HarmonyPatch(typeof(DysonSphere), "BeforeGameTick")]
        static bool BeforeGameTick_Prefix(DysonSphere __instance, long times)
        {
            // A setting of 1 or less disables the throttle.
            if (EveryTicks <= 1 || !__instance.needRecalculatePower)
                return true;

            StarData star = __instance.starData;
            int index = star != null ? star.index : -1;
            if (index < 0)
                return true; // defensive: skip the patch, not the game

            if (index >= last.Length)
            {
                // Grow the array; the new entries are marked as never recalculated.
                var grown = new long[index + 16];
                for (int i = 0; i < grown.Length; i++)
                    grown[i] = long.MinValue;
                Array.Copy(last, grown, last.Length);
                last = grown;
            }

            long prev = last[index];
            // times >= prev sends a backwards tick straight to a recalculation. With EveryTicks 30
            // and prev 100, ticks 101 to 129 are skipped and tick 130 runs.
            if (prev != long.MinValue && times >= prev && times - prev < EveryTicks)
            {
                __instance.energyReqCurrentTick = 0L;
                Skipped++;
                return false;
            }

            last[index] = times;
            Served++;
            return true;
        }
    }
}
