/*
 * Stand-in for the game's galaxy (Assembly-CSharp): stars, planets and their astro positions, the
 * double-precision vector, the random table, and the space sector with its combat statistics and
 * Dark Fog hives. Planet ids are star id * 100 + n, and a star's astro entry is star id * 100.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum EPlanetType { None, Vocano, Ocean, Desert, Ice, Gas }

public class StarData
{
    public int id;
    public int index;
    public string name = "";
    public PlanetData[] planets = new PlanetData[0];
    public VectorLF3 uPosition;
}

public class PlanetData
{
    public int id;
    public int index;
    public string name = "";
    public string overrideName = "";
    public StarData star;
    public EPlanetType type = EPlanetType.Desert;
    public PlanetFactory factory;
    public int factoryIndex = -1;
    public bool loaded;
    public float realRadius = 200f;
    public VectorLF3 uPosition;

    public string displayName => string.IsNullOrEmpty(overrideName) ? name : overrideName;
}

public struct AstroData
{
    public int id;
    public VectorLF3 uPos;
}

public class GalaxyData
{
    public int seed;
    public StarData[] stars = new StarData[0];
    public AstroData[] astrosData = new AstroData[0];

    public StarData AddStar(string name, VectorLF3 position)
    {
        var star = new StarData { id = stars.Length + 1, index = stars.Length, name = name, uPosition = position };
        Array.Resize(ref stars, stars.Length + 1);
        stars[star.index] = star;
        SetAstro(star.id * 100, position);
        return star;
    }

    public PlanetData AddPlanet(StarData star, string name, EPlanetType type, VectorLF3 offset)
    {
        var planet = new PlanetData
        {
            id = star.id * 100 + star.planets.Length + 1, index = star.planets.Length, name = name,
            star = star, type = type, uPosition = star.uPosition + offset,
        };
        Array.Resize(ref star.planets, star.planets.Length + 1);
        star.planets[planet.index] = planet;
        SetAstro(planet.id, planet.uPosition);
        return planet;
    }

    public PlanetData PlanetById(int id)
    {
        foreach (var s in stars)
            foreach (var p in s.planets)
                if (p.id == id) return p;
        return null;
    }

    private void SetAstro(int id, VectorLF3 pos)
    {
        if (astrosData.Length <= id) Array.Resize(ref astrosData, id + 100);
        astrosData[id] = new AstroData { id = id, uPos = pos };
    }
}

public struct VectorLF3
{
    public double x, y, z;
    public VectorLF3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public double magnitude => Math.Sqrt(x * x + y * y + z * z);

    public VectorLF3 normalized
    {
        get { var m = magnitude; return m > 0 ? new VectorLF3(x / m, y / m, z / m) : new VectorLF3(); }
    }

    public static VectorLF3 Cross(VectorLF3 a, VectorLF3 b)
        => new VectorLF3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    public static VectorLF3 operator +(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static VectorLF3 operator -(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static VectorLF3 operator *(VectorLF3 a, double d) => new VectorLF3(a.x * d, a.y * d, a.z * d);
    public static explicit operator VectorLF3(Vector3 v) => new VectorLF3(v.x, v.y, v.z);
    public static explicit operator Vector3(VectorLF3 v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
}

public static class RandomTable
{
    /// <summary>A random vector whose components spread about zero with the given scale; advances the seed three times.</summary>
    public static VectorLF3 SphericNormal(ref uint seed, double scale)
        => new VectorLF3(Next(ref seed) * scale, Next(ref seed) * scale, Next(ref seed) * scale);

    private static double Next(ref uint seed)
    {
        seed = seed * 1664525u + 1013904223u;
        return (seed >> 8) / (double)(1 << 24) * 2.0 - 1.0;
    }
}

public struct CombatStat
{
    public int id;
    public int originAstroId;
    public int hp;
}

public class CombatStatPool
{
    public CombatStat[] buffer = new CombatStat[16];
    public int cursor = 1;

    /// <summary>Adds a unit's hit points to the pool, as the game does for a unit under attack.</summary>
    public int Add(int originAstroId, int hp)
    {
        if (cursor == buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);
        buffer[cursor] = new CombatStat { id = cursor, originAstroId = originAstroId, hp = hp };
        return cursor++;
    }
}

public class SkillSystem
{
    public CombatStatPool combatStats = new CombatStatPool();
}

public class SpaceSector
{
    public SkillSystem skillSystem = new SkillSystem();
    public EnemyDFHiveSystem[] dfHives = new EnemyDFHiveSystem[0];
    public static bool IsPlanetAstro(int astroId) => astroId > 100 && astroId % 100 != 0 && astroId < 1000000;

    /// <summary>
    /// The body is empty in this stub, so the call records no hatred toward the planet and changes
    /// no state that a later assault could read.
    /// </summary>
    public void AddHivePlanetHatred(int starIndex, int planetId, int amount) { }
}

/// <summary>A Dark Fog hive of a star.</summary>
public class EnemyDFHiveSystem
{
    public StarData starData;

    /// <summary>Sends lancers from the hive toward a planet.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LaunchLancerAssault(int lancerCount, int targetAstroId) { }
}
