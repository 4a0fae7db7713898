/*
 * Stand-in for the BepInEx mod loader's plug-in side: the [BepInPlugin] attribute, the plug-in
 * base class with its own config file and log source, the config folder, and the chain loader
 * that creates each plug-in component of an assembly (running its Awake) and lists it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public static class Paths
    {
        /// <summary>The folder of the plug-ins' .cfg files; the host sets it before loading.</summary>
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class PluginInfo { }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
            Logger = new ManualLogSource(meta.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Creates every plug-in of the assembly on its own GameObject, lists it in PluginInfos
        /// and runs its Awake, as the loader does at game start.
        /// </summary>
        public static void LoadPlugins(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes())
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                var plugin = (BaseUnityPlugin)Activator.CreateInstance(type, true);
                plugin.gameObject = new GameObject(meta.Name);
                PluginInfos[meta.GUID] = new PluginInfo();
                type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
            }
        }
    }
}
