/*
 * Starts the render part at plugin load. It binds its settings first, then stays off if a plugin
 * with OldGuid is loaded. Otherwise it hands a Harmony instance to Core, and it records and logs
 * whether the game code check passed.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PlanetFreeze.Render
{
    public static class RenderModule
    {
        // The standalone mod this code became, so it can defer to it if both are installed.
        public const string OldGuid = "com.github.cybetec.rendertrim";

        /// <summary>
        /// Only true when the patches were installed and the game code check passed; it stays false
        /// when deferring to the standalone plugin.
        /// </summary>
        public static bool Active;

        public static void Start(ConfigFile config, ManualLogSource log)
        {
            // Settings are bound before the check, so they stay in the config file even while this
            // copy is off.
            Options.Bind(config);
            if (Chainloader.PluginInfos.ContainsKey(OldGuid))
            {
                log.LogWarning("Render: the separate Render Trim plugin is installed; Make FPS Great Again's own copy stays off. Remove Render Trim (it is part of Make FPS Great Again now).");
                return;
            }
            Core.Install(new Harmony("com.github.cybetec.planetfreeze.render"), log);
            Active = Core.GuardOk;
            log.LogInfo("Render: " + Core.Describe() + "; game code check " + (Core.GuardOk ? "ok" : "FAILED, render part inactive") + " (" + Core.GuardInfo + ")" + (Core.LastError.Length > 0 ? "; " + Core.LastError : ""));
        }
    }
}
