/*
 * While Enabled, a Harmony prefix lets the game add a cargo stack only when the targeted cargo
 * already holds the same item with room below maxStack; refused calls add nothing.
 */
using HarmonyLib;

namespace PlanetFreeze
{
    // AddItemStackToCargo is only let through when its target is confirmed:
    // `cargoPool[cargoId].item == itemId && stack < maxStack`. Otherwise the
    // original is skipped.
    public static class BeltStackCheck
    {
        /// <summary>
        /// Volatile so a toggle from another thread is seen on the next call.
        /// </summary>
        public static volatile bool Enabled = true;

        [HarmonyPrefix, HarmonyPatch(typeof(CargoContainer), nameof(CargoContainer.AddItemStackToCargo))]
        private static bool Prefix(CargoContainer __instance, int cargoId, int itemId, int maxStack)
        {
            if (!Enabled) return true;
            var c = __instance.cargoPool[cargoId];
            return c.item == itemId && c.stack < maxStack;
        }
    }
}
