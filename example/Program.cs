/*
 * The example host: it plays the game's part. It builds the demo galaxy, loads the plug-in through
 * the loader's stand-in with the config folder it is given, and reads commands from its standard
 * input, one a line (see Help).
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine.EventSystems;

namespace PlanetFreeze.Example
{
    /// <summary>
    /// Entry point and command interpreter of the example host. Main prepares the loader and the
    /// galaxy, then feeds each input line to Execute, which reads the game through GameMain and the
    /// plug-in's public static API; Planet and Call turn command words into game objects and
    /// reflected calls.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed once at start and returned by Execute for any unknown command word, so a typo
        /// shows the command list again.
        /// </summary>
        private const string Help = @"commands:
  run N                      run N game ticks
  save [name]                save the game (the plug-in writes its state file)
  load [name]                begin the game again from the save
  build PLANET [STATION]     build an assembler (ingot -> gear) on a planet's station
  goto PLANET                move the player to a planet
  orbit STAR ORBIT on|off    enable or disable a swarm orbit of a star's Dyson sphere
  stations [PLANET]          print the station stores
  window PLANET STATION      open the station window; 'window close' closes it
  hover                      move the pointer over the station window and print its tip
  attack PLANET [LANCERS]    the Dark Fog hive of the planet's star sends lancers at it (12 by default)
  tech                       finish the research of the current tech
  report | shadow | options | render     print the plug-in's reports
  call CLASS.METHOD ARGS...  call a public static method of FreezeManager or Render.Core (the console)
  quit";

        /// <summary>
        /// The order matters: the plug-in is loaded, and so patched, before DemoGalaxy.Build calls
        /// GameMain.Begin, so the plug-in's game-begin postfix runs for this galaxy. Main always
        /// returns 0.
        /// </summary>
        public static int Main(string[] args)
        {
            // Only the exact form "--config DIR" as the first two arguments sets the folder, for
            // example "--config /tmp/cfg"; otherwise it is BepInEx/config under the working
            // directory.
            var config = args.Length > 1 && args[0] == "--config" ? args[1] : Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            // Set before LoadPlugins, because the plug-in's Awake binds its entries in the config
            // file under this folder.
            Paths.ConfigPath = config;
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
            // "--planetminer" counts anywhere in the arguments; the assembly is loaded by its
            // name, and if it cannot be found the load throws and Main ends.
            if (args.Contains("--planetminer")) Chainloader.LoadPlugins(Assembly.Load("PlanetMiner"));
            DemoGalaxy.Build();
            Console.WriteLine(Help);
            string line;
            // Reads until standard input ends (ReadLine returns null) or a "quit" line.
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines and lines starting with # are skipped without an echo.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                if (line == "quit") break;
                // A failing command prints one error line and the loop goes on; the inner
                // exception is preferred because a reflected call in Call wraps what the method
                // throws.
                try { Console.WriteLine(Execute(line)); }
                catch (Exception e) { Console.WriteLine("error: " + (e.InnerException ?? e).Message); }
            }
            return 0;
        }

        /// <summary>Carries out one command and returns what it prints.</summary>
        public static string Execute(string line)
        {
            // A null separator splits on any whitespace. A missing argument then fails at w[1] or
            // w[2] with an index error, which Main reports.
            var w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var data = GameMain.data;
            switch (w[0])
            {
                case "run":
                    var n = int.Parse(w[1], CultureInfo.InvariantCulture);
                    // Each LogicFrame is one game tick, so every plug-in hook runs once per
                    // iteration; n of 0 or less runs nothing.
                    for (int i = 0; i < n; i++) GameMain.logic.LogicFrame();
                    return "tick " + GameMain.gameTick;
                case "save":
                    return GameSave.SaveCurrentGame(w.Length > 1 ? w[1] : "save") ? "saved at tick " + GameMain.gameTick + "; " + FreezeState.LastWrite : "save failed";
                case "load":
                    return GameSave.LoadCurrentGame(w.Length > 1 ? w[1] : "save") ? "loaded at tick " + GameMain.gameTick : "no such save";
                case "build":
                {
                    var f = Planet(w[1]).factory;
                    // The station id defaults to 1, and the recipe is always ingot to gear in 60
                    // ticks.
                    var id = DemoGalaxy.Build(f, w.Length > 2 ? int.Parse(w[2]) : 1, DemoGalaxy.Recipe(60, (Items.Ingot, 1), (Items.Gear, 1)));
                    return "built entity " + id + " on " + f.planet.displayName;
                }
                case "goto":
                {
                    var p = Planet(w[1]);
                    // Only one planet stays loaded: the previous local planet is unloaded before
                    // the new one and its star become local.
                    if (data.localPlanet != null) data.localPlanet.loaded = false;
                    data.localPlanet = p;
                    data.localStar = p.star;
                    p.loaded = true;
                    return "the player is on " + p.displayName;
                }
                case "orbit":
                {
                    // Matches the star by name or by id text; First throws when nothing matches.
                    // The star's index selects its sphere, the same slot DemoGalaxy.Build filled.
                    var sphere = data.dysonSpheres[data.galaxy.stars.First(s => s.name == w[1] || s.id.ToString() == w[1]).index];
                    // The orbit word is used directly as the index into the swarm's orbit array.
                    sphere.swarm.orbits[int.Parse(w[2])].enabled = w[3] == "on";
                    return "orbit " + w[2] + " of " + sphere.starData.name + " " + w[3] + "; sails " + sphere.swarm.sailCount;
                }
                case "stations":
                    // Only the first factoryCount slots are walked, and null station slots are
                    // skipped. Each line reads like "Aurora station 1: 1001 12/1000", with item
                    // ids, counts and maximums.
                    return string.Join("\n", data.factories.Take(data.factoryCount)
                        .Where(f => w.Length < 2 || f.planet == Planet(w[1]))
                        .SelectMany(f => f.transport.stationPool.Where(s => s != null).Select(s =>
                            f.planet.displayName + " station " + s.id + ": " + string.Join(", ", s.storage.Select(t => t.itemId + " " + t.count + "/" + t.max)))));
                case "window":
                    if (w[1] == "close") { UIRoot.instance.uiGame.stationWindow.Close(); return "window closed"; }
                    UIRoot.instance.uiGame.stationWindow.Open(Planet(w[1]).factory, int.Parse(w[2]));
                    return "window open";
                case "hover":
                {
                    var window = UIRoot.instance.uiGame.stationWindow;
                    // "window PLANET STATION" must come first, or there is nothing to hover.
                    if (!window.active) return "no station window open";
                    var pointer = new PointerEventData();
                    // Clearing the last tip first keeps a tip from an earlier hover from being
                    // reported again.
                    UIButtonTip.last = null;
                    window.gameObject.GetComponent<IPointerEnterHandler>()?.OnPointerEnter(pointer);
                    var tip = UIButtonTip.last;
                    // The exit event follows the enter event, so the tip is read without staying
                    // open.
                    window.gameObject.GetComponent<IPointerExitHandler>()?.OnPointerExit(pointer);
                    return tip == null ? "no tip" : "tip: " + tip.title + "\n" + tip.text;
                }
                case "attack":
                {
                    var p = Planet(w[1]);
                    var lancers = w.Length > 2 ? int.Parse(w[2], CultureInfo.InvariantCulture) : 12;
                    // The star's index selects its hive, matching DemoGalaxy.Build, which made one
                    // hive per star in star order.
                    data.spaceSector.dfHives[p.star.index].LaunchLancerAssault(lancers, p.id);
                    return "the Dark Fog hive of " + p.star.name + " sent " + lancers + " lancers at " + p.displayName;
                }
                case "tech":
                {
                    var tech = GameMain.history.currentTech;
                    // 0 means no tech is in research.
                    if (tech == 0) return "no tech in research";
                    GameMain.history.NotifyTechUnlock(tech);
                    return "tech " + tech + " researched";
                }
                case "report": return FreezeManager.Report();
                case "shadow": return FreezeManager.ShadowReport();
                case "options": return FreezeManager.OptionsText();
                case "render": return string.Join("\n", Render.Core.Read().Select(kv => kv.Key + " = " + kv.Value));
                case "call": return Call(w[1], w.Skip(2).ToArray());
                default: return Help;
            }
        }

        /// <summary>
        /// A word that parses as an integer is always taken as a planet id, so such a word never
        /// matches a planet name. Names match case-insensitively; no match throws.
        /// </summary>
        private static PlanetData Planet(string idOrName)
        {
            var galaxy = GameMain.data.galaxy;
            var p = int.TryParse(idOrName, out var id) ? galaxy.PlanetById(id)
                : galaxy.stars.SelectMany(s => s.planets).FirstOrDefault(q => string.Equals(q.displayName, idOrName, StringComparison.OrdinalIgnoreCase));
            return p ?? throw new ArgumentException("no planet " + idOrName);
        }

        /// <summary>The game's console: a public static method of FreezeManager or Render.Core, its arguments parsed by type.</summary>
        private static string Call(string target, string[] args)
        {
            // The last dot divides class from method, so "Render.Core.Read" becomes "Render.Core"
            // and "Read". Without a dot, dot is -1 and Substring throws.
            var dot = target.LastIndexOf('.');
            var type = target.Substring(0, dot) switch
            {
                "FreezeManager" => typeof(FreezeManager),
                "Core" or "Render.Core" => typeof(Render.Core),
                var other => throw new ArgumentException("no console class " + other),
            };
            var name = target.Substring(dot + 1);
            // Takes the first public static method with that name whose required parameter count
            // is at most the number of words and whose total count is at least that number.
            var method = type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Count(p => !p.IsOptional) <= args.Length && m.GetParameters().Length >= args.Length)
                ?? throw new ArgumentException("no method " + target + " taking " + args.Length + " arguments");
            var ps = method.GetParameters();
            // Converts each word to its parameter's type with the invariant culture and fills the
            // remaining parameters with their defaults. For a method (int a, bool b = false)
            // called with one word "3", the values are 3 and false.
            var values = ps.Select((p, i) => i < args.Length ? Convert.ChangeType(args[i], p.ParameterType, CultureInfo.InvariantCulture) : p.DefaultValue).ToArray();
            var result = method.Invoke(null, values);
            // A dictionary prints as "key = value" lines; a null result, including a void
            // method's, prints "done".
            return result is System.Collections.IDictionary d
                ? string.Join("\n", d.Keys.Cast<object>().Select(k => k + " = " + d[k]))
                : result?.ToString() ?? "done";
        }
    }
}
