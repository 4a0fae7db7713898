/*
 * Binds the render options to the BepInEx config file and copies their current values into static
 * fields on Core, which is where the rest of the render code reads them. Bind must run once before
 * anything reads these entries. It attaches one shared handler to every entry's SettingChanged
 * event and ends with a call to Apply, so Core holds the saved values from the start. After that,
 * any change, including one made while the game runs, re-runs Apply, which copies all ten values
 * at once rather than only the one that changed.
 */
using System;
using BepInEx.Configuration;

namespace PlanetFreeze.Render
{
    /// <summary>Player options for the render part. Off = everything drawn exactly as the game does.</summary>
    public static class Options
    {
        /// <summary>
        /// These entries stay null until Bind assigns them. Apply reads .Value on every one, so
        /// calling Apply before Bind throws a NullReferenceException.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> ShipShadows;     // false (game: true)
        public static ConfigEntry<bool> CargoShadows;    // false (game: true) - items on belts
        public static ConfigEntry<bool> BeltShadows;     // false (game: true)
        public static ConfigEntry<bool> DroneShadows;    // false (game: true)
        public static ConfigEntry<bool> TrimUploads;
        public static ConfigEntry<bool> LazySphereUpload;
        public static ConfigEntry<bool> SwarmDrawnOnly;
        public static ConfigEntry<ShipMode> Mode;            // View
        public static ConfigEntry<float> NearDistance;           // 20000 = 0.5 AU

        /// <summary>
        /// Every key sits in the "Render" section. If the config file already holds a key, Bind
        /// returns an entry carrying that saved value, and the default given here applies only when
        /// the key is missing.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Render", "Enabled", true,
                "Render part of Make FPS Great Again (was the mod Render Trim). Off = everything drawn exactly as the game does. Presentation only: nothing here changes the simulation or the save. Every option can be switched while the game runs.");
            Mode = config.Bind("Render", "ShipMode", ShipMode.View,
                "View (1.1.0): ships in flight (sailing or warping, whose bright trails are seen from far away) are drawn at any distance when they are in the camera's view and not behind the planet you are on; ships parked at their stations only within NearDistance. Near: draw only interstellar logistics ships within NearDistance of the camera. All: the game's way, every ship of every station in the galaxy (parked ones too) is drawn every frame, wherever it is. The starmap's ship icons are a separate renderer and stay as they are.");
            NearDistance = config.Bind("Render", "NearDistance", 20000f,
                "Metres from the camera (game units; 1 AU = 40000). Default 20000 = 0.5 AU: the planet you stand on, the ships arriving and leaving it, and close neighbours (moons of a gas giant). Farther than this a ship is smaller than a pixel even at 2560x1600, so it is never seen.");
            ShipShadows = config.Bind("Render", "ShipShadows", false,
                "Interstellar logistics ships cast shadows (the game: yes, into every shadow cascade, for every ship drawn).");
            CargoShadows = config.Bind("Render", "CargoShadows", false,
                "Items on belts cast shadows (the game: yes). Buildings keep their shadows.");
            BeltShadows = config.Bind("Render", "BeltShadows", false,
                "Belts cast shadows (the game: yes). Buildings keep their shadows.");
            DroneShadows = config.Bind("Render", "DroneShadows", false,
                "Logistics drones and couriers cast shadows (the game: yes).");
            TrimUploads = config.Bind("Render", "TrimUploads", true,
                "Upload the local planet's building / vein / enemy animation pools only up to their used length (the game: the whole arrays, which grow in powers of two, every frame).");
            LazySphereUpload = config.Bind("Render", "LazySphereUpload", true,
                "Every Dyson sphere of the galaxy updates its nodes' drawing data and sends it to the graphics card every logic tick (the game: yes, all of them, on the main thread). Here only the sphere being drawn (your star's; the one the starmap or the Dyson sphere editor shows) does; another sphere's is brought up to date when it is next drawn or saved. Its layers, nodes, shells, sail absorption and power are computed as before.");
            SwarmDrawnOnly = config.Bind("Render", "SwarmDrawnOnly", true,
                "The solar sails of every Dyson swarm of the galaxy are moved on the graphics card every logic tick (the game: yes, two passes over every sail of every star; 43 million sails in the test save kept a 4090 busy). Here only the swarm being drawn (your star's; the one the starmap or the Dyson sphere editor shows) is moved; the sails of the others hold still until that swarm is drawn again, then carry on. Sail lifetime, absorption into the shell, power and the sail count are counted by the game as before (they do not use these positions).");

            // Apply on change, including while the game runs.
            EventHandler apply = (s, e) => Apply();
            // The same delegate is attached to all ten entries. It ignores the sender, so
            // whichever entry changes, Apply copies every value again.
            Enabled.SettingChanged += apply;
            Mode.SettingChanged += apply;
            NearDistance.SettingChanged += apply;
            ShipShadows.SettingChanged += apply;
            CargoShadows.SettingChanged += apply;
            BeltShadows.SettingChanged += apply;
            DroneShadows.SettingChanged += apply;
            TrimUploads.SettingChanged += apply;
            LazySphereUpload.SettingChanged += apply;
            SwarmDrawnOnly.SettingChanged += apply;
            // Loading the saved values does not raise SettingChanged, so without this call Core
            // would keep its own initial values until the player first changed a setting.
            Apply();
        }

        /// <summary>
        /// Apply is the only place that writes these Core fields from the config. Core never reads
        /// the entries directly, so a value set on an entry without going through Apply would not
        /// take effect.
        /// </summary>
        public static void Apply()
        {
            Core.Enabled = Enabled.Value;
            Core.Mode = Mode.Value;
            // A negative distance from the config file is raised to 0, while any non-negative
            // value passes unchanged. For example, -500 becomes 0 and 30000 stays 30000. The entry
            // itself keeps the value as written.
            Core.NearDistance = Math.Max(0f, NearDistance.Value);
            Core.ShipShadows = ShipShadows.Value;
            Core.CargoShadows = CargoShadows.Value;
            Core.BeltShadows = BeltShadows.Value;
            Core.DroneShadows = DroneShadows.Value;
            Core.TrimUploads = TrimUploads.Value;
            Core.LazySphereUpload = LazySphereUpload.Value;
            Core.SwarmDrawnOnly = SwarmDrawnOnly.Value;
        }
    }
}
