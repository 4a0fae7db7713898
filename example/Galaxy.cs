/*
 * The small galaxy the example host plays: the local planet Home, two remote factory planets
 * Aurora (ore and iron ingots) and Boreas (gears from Aurora's ingots) with steady interstellar
 * supply and demand, a gas giant with an orbital collector, a launcher planet Forge with an
 * EM-rail ejector and a silo (its own star's sphere), the ship-heavy planet Cinder whose vein
 * collector stations keep many ships at work, and Helios with ray receivers on Sol's sphere.
 */
using UnityEngine;

namespace PlanetFreeze.Example
{
    public static class Items
    {
        public const int Ore = 1001, Ingot = 1101, Gear = 1201, Sail = 1501, Rocket = 1503, Matrix = 6001;
    }

    public static class DemoGalaxy
    {
        public const int TechId = 1001;

        /// <summary>Builds the galaxy into a new GameData and begins the game on it.</summary>
        public static GameData Build(int seed = 42)
        {
            var data = new GameData();
            data.gameDesc.galaxySeed = seed;
            GameMain.data = data;
            GameMain.gameTick = 0;
            LDB.techs.Add(TechId, new TechProto { ID = TechId, Items = new[] { Items.Matrix }, ItemPoints = new[] { 1 } });
            data.history.currentTech = TechId;

            var sol = data.galaxy.AddStar("Sol", new VectorLF3(0, 0, 0));
            var vega = data.galaxy.AddStar("Vega", new VectorLF3(4e6, 0, 0));
            var home = data.galaxy.AddPlanet(sol, "Home", EPlanetType.Ocean, new VectorLF3(2e4, 0, 0));
            var aurora = data.galaxy.AddPlanet(sol, "Aurora", EPlanetType.Desert, new VectorLF3(4e4, 0, 0));
            var boreas = data.galaxy.AddPlanet(sol, "Boreas", EPlanetType.Ice, new VectorLF3(6e4, 0, 0));
            var gaia = data.galaxy.AddPlanet(sol, "Gaia", EPlanetType.Gas, new VectorLF3(8e4, 0, 0));
            var forge = data.galaxy.AddPlanet(vega, "Forge", EPlanetType.Vocano, new VectorLF3(3e4, 0, 0));
            var cinder = data.galaxy.AddPlanet(vega, "Cinder", EPlanetType.Desert, new VectorLF3(5e4, 0, 0));
            var helios = data.galaxy.AddPlanet(sol, "Helios", EPlanetType.Desert, new VectorLF3(1e4, 0, 0));
            foreach (var star in data.galaxy.stars)
            {
                var sphere = new DysonSphere(data, star);
                data.dysonSpheres = Grow(data.dysonSpheres, star.index + 1);
                data.dysonSpheres[star.index] = sphere;
                sphere.swarm.NewOrbit(4000f, new Vector3(0, 1, 0));
                var layer = sphere.AddLayer(5000f);
                for (int i = 0; i < 8; i++) sphere.AddNode(layer, 30);
            }
            // Each star has a Dark Fog hive.
            data.spaceSector.dfHives = System.Array.ConvertAll(data.galaxy.stars, s => new EnemyDFHiveSystem { starData = s });

            // Aurora: a miner brings 2 ore each 60 ticks, a smelter makes them into 1 ingot, supplied to the galaxy.
            var a = data.GetOrCreateFactory(aurora);
            var aSt = Station(a, true, (Items.Ore, 1000, ELogisticStorage.None), (Items.Ingot, 1000, ELogisticStorage.Supply));
            a.factorySystem.NewMiner(aSt.id, Items.Ore, 30);
            Build(a, aSt.id, Recipe(60, (Items.Ore, 2), (Items.Ingot, 1)));
            // Boreas: demands ingots, makes 1 gear each 60 ticks and supplies it.
            var b = data.GetOrCreateFactory(boreas);
            var bSt = Station(b, true, (Items.Ingot, 200, ELogisticStorage.Demand), (Items.Gear, 1000, ELogisticStorage.Supply));
            Build(b, bSt.id, Recipe(60, (Items.Ingot, 1), (Items.Gear, 1)));
            // Home, where the player stands: a lab makes gears into matrices, which another lab researches.
            var h = data.GetOrCreateFactory(home);
            var hSt = Station(h, true, (Items.Gear, 100, ELogisticStorage.Demand), (Items.Matrix, 100, ELogisticStorage.None));
            h.factorySystem.NewLab(hSt.id, false, Recipe(60, (Items.Gear, 1), (Items.Matrix, 1)));
            h.factorySystem.NewLab(hSt.id, true, null);
            data.localPlanet = home;
            data.localStar = sol;
            home.loaded = true;
            // Gaia: a gas giant with an orbital collector, never frozen.
            var g = data.GetOrCreateFactory(gaia);
            var gSt = Station(g, true, (Items.Ore, 500, ELogisticStorage.Supply));
            gSt.isVeinCollector = true;
            gSt.collectSpeed = 0.05;
            // Forge: sails and rockets made from the gears its miner brings, launched at its star's sphere.
            var f = data.GetOrCreateFactory(forge);
            var fSt = Station(f, true, (Items.Gear, 200, ELogisticStorage.None), (Items.Sail, 100, ELogisticStorage.None), (Items.Rocket, 100, ELogisticStorage.None));
            f.factorySystem.NewMiner(fSt.id, Items.Gear, 10);
            Build(f, fSt.id, Recipe(30, (Items.Gear, 1), (Items.Sail, 1)));
            Build(f, fSt.id, Recipe(120, (Items.Gear, 1), (Items.Rocket, 1)));
            f.factorySystem.NewEjector(fSt.id, 1, false, 30);
            f.factorySystem.NewSilo(fSt.id, 120);
            // Cinder: four collector stations with many ships at work, supplying ore.
            var c = data.GetOrCreateFactory(cinder);
            for (int i = 0; i < 4; i++)
            {
                var st = i == 0 ? Station(c, true, (Items.Ore, 5000, ELogisticStorage.Supply), (Items.Ingot, 1000, ELogisticStorage.None))
                    : Station(c, true, (Items.Ore, 5000, ELogisticStorage.Supply));
                st.isVeinCollector = true;
                st.collectSpeed = 0.2;
                st.workShipCount = 80;
            }
            Build(c, 1, Recipe(60, (Items.Ore, 1), (Items.Ingot, 1)));
            // Helios: ray receivers draw on Sol's sphere beside a smelter that keeps its ingots.
            var r = data.GetOrCreateFactory(helios);
            var rSt = Station(r, true, (Items.Ore, 1000, ELogisticStorage.None), (Items.Ingot, 1000, ELogisticStorage.None));
            r.factorySystem.NewMiner(rSt.id, Items.Ore, 30);
            Build(r, rSt.id, Recipe(60, (Items.Ore, 2), (Items.Ingot, 1)));
            r.powerSystem.NewReceiver(1000);
            r.powerSystem.NewReceiver(1000);

            GameMain.Begin();
            return data;
        }

        public static StationComponent Station(PlanetFactory factory, bool stellar, params (int item, int max, ELogisticStorage remote)[] stores)
        {
            var st = factory.transport.NewStationComponent(stellar, false, stores.Length);
            for (int i = 0; i < stores.Length; i++)
                factory.transport.SetStationStorage(st.id, i, stores[i].item, stores[i].max, ELogisticStorage.None, stores[i].remote);
            factory.entityCount++;
            return st;
        }

        public static Recipe Recipe(int ticks, (int item, int count) input, (int item, int count) output) => new Recipe
        {
            TimeSpend = ticks,
            Items = new[] { input.item }, ItemCounts = new[] { input.count },
            Results = new[] { output.item }, ResultCounts = new[] { output.count },
        };

        public static int Build(PlanetFactory factory, int stationId, Recipe recipe) =>
            factory.AddEntityDataWithComponents(new EntityData { protoId = 2303, recipe = recipe, stationId = stationId });

        private static DysonSphere[] Grow(DysonSphere[] a, int n)
        {
            if (a.Length >= n) return a;
            System.Array.Resize(ref a, n);
            return a;
        }
    }
}
