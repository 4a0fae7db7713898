/*
 * The plug-in as the loader starts it, once per test run, with a config folder of its own that
 * already holds one changed key; every test then begins a new game on the example's galaxy.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using PlanetFreeze.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlanetFreeze.Tests
{
    public static class Host
    {
        public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "planetfreeze-tests-" + Guid.NewGuid().ToString("N"));
        public static string ConfigFile => Path.Combine(ConfigDir, Plugin.GUID + ".cfg");

        /// <summary>What the plug-in applied at start from the keys changed in the config file.</summary>
        public static readonly int StartWindowTicks, StartUpdatePeriod;

        static Host()
        {
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(ConfigFile, "[Freeze]\nFreezeWindowTicks = 120\nUpdatePeriod = 2\n");
            Paths.ConfigPath = ConfigDir;
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
            StartWindowTicks = FreezeManager.Options.WindowTicks;
            StartUpdatePeriod = MainManager.UpdatePeriod;
            FreezeState.DirectoryOverride = Path.Combine(ConfigDir, "state");
        }

        /// <summary>Begins a game on the demo galaxy with quick measuring windows and every other setting at its default.</summary>
        public static GameData NewGame(FreezeMode mode = FreezeMode.Auto, string planets = "")
        {
            FreezeManager.Configure(mode, planets, new FreezeOptions { WindowTicks = 60, StableWindows = 2 });
            FreezeManager.InitShadow(false, "E,G");
            FreezeManager.SetExclude("");
            FreezeManager.ResetMinerLookup();
            FreezeState.StateFile = "";
            FreezeState.IgnoreTick = false;
            FreezeCombat.Enabled = true;
            FreezeCombat.HoldTicks = 18000;
            LaunchHooks.ReplayBroken = null;
            MainManager.UpdatePeriod = 1;
            return DemoGalaxy.Build();
        }

        public static void Run(int ticks)
        {
            for (int i = 0; i < ticks; i++) GameMain.logic.LogicFrame();
        }

        public static FactoryManager Manager(string planet)
        {
            foreach (var fm in MainManager.Factories)
                if (fm.factory.planet.displayName == planet) return fm;
            throw new ArgumentException(planet);
        }

        public static StationComponent Station(string planet, int id = 1) => Manager(planet).factory.transport.stationPool[id];
    }
}
