/*
 * Follows the game's station window: opening it names the factory and station on view, closing it
 * sets both to -1. Record keeps the viewed station's deltas of the last tick and shows them in a
 * tip on the window, so hovering over the window shows them; closing it removes the tip.
 */
using System.Text;
using HarmonyLib;

namespace PlanetFreeze
{
    public static class UIstation
    {
        public static int ViewFactoryIndex = -1;
        public static int ViewStationId = -1;

        /// <summary>The tip on the open station window, or null while none is open.</summary>
        private static UItooltip tooltip;

        public static void Record(StationData data)
        {
            if (tooltip == null) return;
            var sb = new StringBuilder();
            for (int k = 0; k < data.deltaCount.Length; k++)
                sb.Append("store ").Append(k + 1).Append(": ").Append(data.deltaCount[k].ToString("+0;-0;0"))
                  .Append(" items, ").Append(data.deltaInc[k].ToString("+0;-0;0")).Append(" inc\n");
            sb.Append("warpers ").Append(data.deltaWarperCount.ToString("+0;-0;0"));
            if (data.MineralCount != 0) sb.Append(", mined ").Append(data.MineralCount);
            tooltip.Text = sb.ToString();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(UIStationWindow), nameof(UIStationWindow._OnOpen))]
        private static void AfterOpen(UIStationWindow __instance)
        {
            ViewFactoryIndex = __instance.factory?.index ?? -1;
            ViewStationId = __instance.stationId;
            tooltip = __instance.gameObject.GetComponent<UItooltip>() ?? __instance.gameObject.AddComponent<UItooltip>();
            tooltip.Title = "Station " + ViewStationId + ": change made by the factory in the last tick";
            tooltip.Text = "";
        }

        [HarmonyPostfix, HarmonyPatch(typeof(UIStationWindow), nameof(UIStationWindow._OnClose))]
        private static void AfterClose()
        {
            ViewFactoryIndex = -1;
            ViewStationId = -1;
            tooltip?.OnDisable();
            tooltip = null;
        }
    }
}
