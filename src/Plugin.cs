/*
 * The plug-in the mod loader starts. Awake binds the freeze settings, applies them, applies every
 * Harmony patch of this assembly and starts the render part. SaveFreezeConfig writes the live
 * settings back to the config file, so every console setter persists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace PlanetFreeze
{
    [BepInPlugin(GUID, "PlanetFreeze", "1.3.3")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same id names the Harmony instance, and Dyson_Patch.Hooked compares patch owners
        /// against it, so only this plug-in's postfixes set the launch flags.
        /// </summary>
        public const string GUID = "com.github.cybetec.planetfreeze";
        private const string Section = "Freeze";

        /// <summary>
        /// Set in Awake, so static code can reach SaveFreezeConfig on the loaded plug-in.
        /// </summary>
        public static Plugin instance;

        /// <summary>
        /// Each entry is copied into a static setting in Awake and filled back from that setting in
        /// SaveFreezeConfig.
        /// </summary>
        private ConfigEntry<FreezeMode> mode;
        private ConfigEntry<string> planets, exclude, shadowVariants, stateFile;
        private ConfigEntry<bool> shadow, stateIgnoreTick, keepCombatAwake;
        private ConfigEntry<FreezeModel> model;
        private ConfigEntry<int> mineEveryTicks, combatHoldTicks, updatePeriod;
        /// <summary>One entry Freeze&lt;Option&gt; for each FreezeOptions field that FreezeManager.SetOption names: all but Model.</summary>
        private readonly Dictionary<FieldInfo, ConfigEntryBase> options = new Dictionary<FieldInfo, ConfigEntryBase>();

        /// <summary>
        /// Log.Source is set first so the setup can log. Patching comes before MarkHooks, which
        /// checks postfixes that are already installed.
        /// </summary>
        private void Awake()
        {
            instance = this;
            Log.Source = Logger;
            // A fresh FreezeOptions gives each option entry its default, so the file's defaults
            // follow the field initializers.
            var defaults = new FreezeOptions();
            mode = Config.Bind(Section, "FreezeMode", FreezeMode.Off, "Off, Listed (only the planets in FreezePlanets) or Auto (every remote planet that qualifies).");
            planets = Config.Bind(Section, "FreezePlanets", "", "Planet ids frozen in Listed mode, separated by commas.");
            exclude = Config.Bind(Section, "FreezeExcludePlanets", "", "Planets never frozen, by id or name, separated by commas.");
            shadow = Config.Bind(Section, "FreezeShadow", false, "Run the model variants beside the simulation and compare them; the game is not changed.");
            shadowVariants = Config.Bind(Section, "FreezeShadowVariants", "E,G", "The model variants the shadow runs, A to H.");
            stateFile = Config.Bind(Section, "FreezeStateFile", "", "One fixed state file instead of one per galaxy seed and tick; empty for those.");
            stateIgnoreTick = Config.Bind(Section, "FreezeStateIgnoreTick", false, "Restore a state file written at another tick than the save's.");
            model = Config.Bind(Section, "FreezeModel", defaults.Model, "The equilibrium model variant, A to H.");
            // Finds the generic Bind overload that takes section, key, default and a string
            // description; the option entries need it because their types are known only at run
            // time.
            var bind = typeof(ConfigFile).GetMethods().First(m => m.Name == nameof(ConfigFile.Bind) && m.GetParameters().Length == 4
                                                                  && m.GetParameters()[3].ParameterType == typeof(string));
            // Binds one entry, named "Freeze" plus the field name, for each public field except
            // Model, which has its own entry. The generic type is the field's type, so the boxed
            // value can be written straight back into the field.
            foreach (var field in typeof(FreezeOptions).GetFields().Where(f => f.Name != nameof(FreezeOptions.Model)))
                options[field] = (ConfigEntryBase)bind.MakeGenericMethod(field.FieldType)
                    .Invoke(Config, new[] { Section, "Freeze" + field.Name, field.GetValue(defaults), "Freeze option " + field.Name + "." });
            mineEveryTicks = Config.Bind(Section, "MineEveryTicks", FreezeManager.DefaultMineEveryTicks, "Ticks between the PlanetMiner passes over frozen planets, 1 to 60.");
            keepCombatAwake = Config.Bind(Section, "KeepCombatAwake", true, "Keep planets awake while combat touches them.");
            combatHoldTicks = Config.Bind(Section, "CombatHoldTicks", FreezeCombat.HoldTicks, "Ticks a planet stays awake after combat touched it.");
            updatePeriod = Config.Bind(Section, "UpdatePeriod", MainManager.UpdatePeriod, "A normal remote factory is simulated one tick in this many (1 = every tick).");

            // Model comes from its own entry, and every other field is copied from its entry's
            // boxed value.
            var opt = new FreezeOptions { Model = model.Value };
            foreach (var kv in options) kv.Key.SetValue(opt, kv.Value.BoxedValue);
            FreezeManager.Configure(mode.Value, planets.Value, opt);
            FreezeManager.InitShadow(shadow.Value, shadowVariants.Value);
            FreezeManager.SetExclude(exclude.Value);
            FreezeState.StateFile = stateFile.Value;
            FreezeState.IgnoreTick = stateIgnoreTick.Value;
            FreezeCombat.Enabled = keepCombatAwake.Value;
            FreezeCombat.HoldTicks = combatHoldTicks.Value;
            FreezeManager.MineEveryTicks = mineEveryTicks.Value;
            // An UpdatePeriod of 0 or below is stored as 1, which means every tick;
            // SaveFreezeConfig then writes 1 back to the file.
            MainManager.UpdatePeriod = Math.Max(1, updatePeriod.Value);

            var harmony = new Harmony(GUID);
            foreach (var type in AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly()))
            {
                // Each type is patched on its own, so a class that fails to patch is logged and
                // the rest still apply.
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e) { Logger.LogError("PlanetFreeze: patch " + type.Name + " failed: " + e); }
            }
            // If the ejector or silo patch failed above, its flag stays false.
            Dyson_Patch.MarkHooks(harmony);
            Render.RenderModule.Start(Config, Logger);
            Logger.LogInfo("PlanetFreeze: " + FreezeManager.OptionsText());
        }

        /// <summary>Writes the live freeze settings into their entries and saves the file.</summary>
        public void SaveFreezeConfig()
        {
            mode.Value = FreezeManager.Mode;
            planets.Value = FreezeManager.PlanetsText;
            exclude.Value = FreezeManager.ExcludeText;
            shadow.Value = FreezeManager.Shadow;
            // Joined with commas, the same form Awake passes to InitShadow.
            shadowVariants.Value = string.Join(",", FreezeManager.ShadowVariantList);
            stateFile.Value = FreezeState.StateFile;
            stateIgnoreTick.Value = FreezeState.IgnoreTick;
            model.Value = FreezeManager.Options.Model;
            // Each option field's live value goes back into its entry through reflection, the
            // reverse of the copy in Awake.
            foreach (var kv in options) kv.Value.BoxedValue = kv.Key.GetValue(FreezeManager.Options);
            mineEveryTicks.Value = FreezeManager.MineEveryTicks;
            keepCombatAwake.Value = FreezeCombat.Enabled;
            combatHoldTicks.Value = FreezeCombat.HoldTicks;
            updatePeriod.Value = MainManager.UpdatePeriod;
            // Without this call, the new values would live only in the entries and not in the
            // file.
            Config.Save();
        }
    }
}
