/*
 * Stand-in for the game's data: the running game (GameMain, GameData, history), the proto tables
 * (LDB) and the planets. Plain data fields as the plug-in reads them; Begin starts a game and
 * FixedUpdate runs one game tick over the factories.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class GameMain
{
    public static GameData data;
    public static bool isRunning, isPaused;
    public static long gameTick;
    public static IconSet iconSet;
    public static Player mainPlayer { get { return data?.mainPlayer; } }
    public static PlanetData localPlanet { get { return data?.localPlanet; } }
    public static GameHistoryData history { get { return data?.history; } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Begin()
    {
        isRunning = data != null;
        isPaused = false;
        gameTick = 0;
    }

    // One game tick: miners produce, and once a second each factory refills the stations whose
    // switches ask for it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void FixedUpdate()
    {
        // Here a tick runs only the miners and, on every 60th tick, the station refill; the game's
        // own tick runs its whole factory and power simulation.
        if (!isRunning || isPaused || data?.factories == null) return;
        gameTick++;
        for (int i = 0; i < data.factoryCount; i++)
        {
            var f = data.factories[i];
            if (f == null) continue;
            f.factorySystem?.GameTick();
            if (gameTick % 60 == 0) f.StationAutoReplenishIfNeeded();
        }
    }
}

public static class DSPGame
{
    public static bool IsMenuDemo;
}

public class GameData
{
    public PlanetFactory[] factories = new PlanetFactory[8];
    public int factoryCount;
    public Player mainPlayer;
    public PlanetData localPlanet;
    public GameHistoryData history = new GameHistoryData();
    public bool guideRunning;
    public TrashSystem trashSystem = new TrashSystem();
    public GalaxyData galaxy = new GalaxyData();
    public GalacticTransport galacticTransport = new GalacticTransport();

    // A planet with its factory, as loading a save makes it.
    public PlanetData AddPlanet(int id, string displayName)
    {
        var planet = new PlanetData { id = id, astroId = id, displayName = displayName };
        planet.factory = new PlanetFactory(this, planet);
        galaxy.planets.Add(planet);
        factories[factoryCount++] = planet.factory;
        return planet;
    }
}

public class GalaxyData
{
    public readonly List<PlanetData> planets = new List<PlanetData>();
    public PlanetData PlanetById(int id) { return planets.FirstOrDefault(p => p.id == id); }
}

public class PlanetData
{
    public int id, astroId;
    public string displayName;
    public int[] gasItems;
    public PlanetFactory factory;
}

public class GalacticTransport
{
    // Interstellar routes are the game's own simulation; the stand-in keeps none.
    public void RefreshTraffic(int gid) { }
}

public class GameHistoryData
{
    public readonly HashSet<int> recipeUnlocked = new HashSet<int>();
    public readonly HashSet<int> itemUnlocked = new HashSet<int>();
    public bool logisticShipWarpDrive;
    public bool RecipeUnlocked(int recipeId) { return recipeUnlocked.Contains(recipeId); }
    public bool ItemUnlocked(int itemId) { return itemUnlocked.Contains(itemId); }
}

public class Proto
{
    public int ID;
    public string name;
}

public enum EItemType { Unknown, Resource, Material, Component, Product, Logistics, Production, Decoration, Turret, Defense, DarkFog, Matrix }

public class ItemProto : Proto
{
    // Fuel item ids by generator fuel mask.
    public static int[][] fuelNeeds;
    public EItemType Type;
    public int StackSize = 100;
    public bool canUpgrade;
    public int Grade;
    public int[] Upgrades;
    public RecipeProto handcraft;
    public int handcraftProductCount;
}

public class RecipeProto : Proto
{
    public int[] Items, ItemCounts, Results, ResultCounts;
    public bool Handcraft = true;
    public int GridIndex;
}

public class PrefabDesc
{
    public EMinerType minerType;
    public Pose[] portPoses;
    public bool geothermal;
    public bool isStellarStation, isCollectStation, isVeinCollector;
    public int stationMaxItemKinds = 5, stationMaxDroneCount = 50, stationMaxShipCount = 10, dispenserMaxCourierCount = 10;
}

public class ModelProto : Proto
{
    public PrefabDesc prefabDesc;
}

public class ProtoSet<T> where T : Proto
{
    public T[] dataArray;
    private readonly Dictionary<int, T> byId = new Dictionary<int, T>();

    public ProtoSet(params T[] protos)
    {
        dataArray = protos;
        foreach (var p in protos) byId[p.ID] = p;
    }

    public T Select(int id) { return byId.TryGetValue(id, out var p) ? p : null; }
}

public static class LDB
{
    public static ProtoSet<ItemProto> items = new ProtoSet<ItemProto>();
    public static ProtoSet<RecipeProto> recipes = new ProtoSet<RecipeProto>();
    public static ProtoSet<ModelProto> models = new ProtoSet<ModelProto>();
}

public class IconSet
{
    public uint[] recipeIconIndex = new uint[0];
}
