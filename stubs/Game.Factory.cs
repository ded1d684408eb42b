/*
 * Stand-in for a planet's factory in the game: the entity pool and the pools of stations,
 * distributors, miners, generators, storages, belts, ruins, prebuilds and enemy bases, with the
 * plain work the plug-in's results rest on: station slots and settings to and from a parameter
 * array, belt insertion, entity connections, ruin removal and a distributor taking its depot's item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct EntityData
{
    public int id, protoId, modelIndex, beltId, inserterId, stationId, dispenserId, minerId, storageId, battleBaseId;
    public Vector3 pos;
}

public struct RuinData
{
    public int id, modelIndex;
    public Vector3 pos;
}

public struct PrebuildData
{
    public int id, modelIndex, ruinId;
    public int[] parameters;
}

public class PlanetFactory
{
    public static PrefabDesc[] PrefabDescByModelIndex;

    public int planetId;
    public PlanetData planet;
    public GameData gameData;
    public EntityData[] entityPool = new EntityData[64];
    public int entityCursor = 1;
    public RuinData[] ruinPool = new RuinData[16];
    public int ruinCursor = 1;
    public PrebuildData[] prebuildPool = new PrebuildData[16];
    public int prebuildCursor = 1;
    public PlanetTransport transport;
    public PowerSystem powerSystem = new PowerSystem();
    public FactorySystem factorySystem;
    public FactoryStorage factoryStorage = new FactoryStorage();
    public CargoTraffic cargoTraffic = new CargoTraffic();
    public EnemyDFGroundSystem enemySystem = new EnemyDFGroundSystem();
    private readonly Dictionary<int, string> extraInfo = new Dictionary<int, string>();
    // Connections by entity and slot: output flag, the entity at the other end and its slot.
    private readonly Dictionary<(int, int), (bool, int, int)> conns = new Dictionary<(int, int), (bool, int, int)>();

    public PlanetFactory(GameData data, PlanetData planet)
    {
        gameData = data;
        this.planet = planet;
        planetId = planet.id;
        transport = new PlanetTransport { factory = this };
        factorySystem = new FactorySystem { factory = this };
    }

    public int AddEntityData(EntityData e)
    {
        e.id = entityCursor++;
        entityPool[e.id] = e;
        return e.id;
    }

    public string ReadExtraInfoOnEntity(int entityId) { return extraInfo.TryGetValue(entityId, out var s) ? s : ""; }
    public void WriteExtraInfoOnEntity(int entityId, string info) { extraInfo[entityId] = info; }

    public void WriteObjectConn(int objId, int slot, bool isOutput, int otherObjId, int otherSlot)
    {
        conns[(objId, slot)] = (isOutput, otherObjId, otherSlot);
        conns[(otherObjId, otherSlot)] = (!isOutput, objId, slot);
    }

    public void ReadObjectConn(int objId, int slot, out bool isOutput, out int otherObjId, out int otherSlot)
    {
        conns.TryGetValue((objId, slot), out var c);
        (isOutput, otherObjId, otherSlot) = c;
    }

    // A building's output reaches the belt on its slot: a miner takes the belt as its insert target.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyInsertTarget(int entityId, int insertTarget, int slotId, int offset)
    {
        int minerId = entityPool[entityId].minerId;
        if (minerId > 0) factorySystem.SetMinerInsertTarget(minerId, insertTarget);
    }

    // The removed entity was on otherEntityId's slot: a miner feeding it stops.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyEntityDisconnection(int otherEntityId, int removingEntityId, int otherSlotId, int removingSlotId)
    {
        conns.Remove((otherEntityId, otherSlotId));
        conns.Remove((removingEntityId, removingSlotId));
        int minerId = entityPool[otherEntityId].minerId;
        if (minerId > 0 && factorySystem.minerPool[minerId].insertTarget == removingEntityId) factorySystem.SetMinerInsertTarget(minerId, 0);
    }

    // Items onto a belt (one item kind at a time) or into a storage; returns how many went in.
    public int InsertInto(int entityId, int offset, int itemId, byte itemCount, byte itemInc, out byte remainInc)
    {
        remainInc = 0;
        var e = entityPool[entityId];
        if (e.beltId > 0)
        {
            var belt = cargoTraffic.beltPool[e.beltId];
            // A belt here holds a single count of one item kind; the game's belts carry mixed
            // items along their length.
            if (belt.itemId != 0 && belt.itemId != itemId) return 0;
            int n = Math.Min(itemCount, belt.capacity - belt.count);
            belt.count += n;
            if (belt.count > 0) belt.itemId = itemId;
            return n;
        }
        return e.storageId > 0 ? factoryStorage.storagePool[e.storageId].AddItem(itemId, itemCount, itemInc, out _) : 0;
    }

    public void RemoveRuinWithComponet(int id) { ruinPool[id] = default(RuinData); }

    // Pastes the game clipboard's settings onto the building, when they fit it.
    public void PasteBuildingSetting(int objectId)
    {
        var clip = BuildingParameters.clipboard;
        if (clip.CanPasteToFactoryObject(objectId, this)) clip.PasteToFactoryObject(objectId, this);
    }

    // A distributor built on a depot with no item of its own takes the first item the depot holds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAddonBuilt(int entityId)
    {
        int id = entityPool[entityId].dispenserId;
        var d = id > 0 ? transport.dispenserPool[id] : null;
        if (d == null || d.filter != 0) return;
        for (var s = d.storage; s != null && d.filter == 0; s = s.previousStorage)
            foreach (var g in s.grids) if (g.itemId > 0 && g.count > 0) { d.filter = g.itemId; break; }
    }

    // The open building's window refills it from the player's package.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EntityAutoReplenishIfNeeded(int entityId)
    {
        transport.Replenish(entityPool[entityId].stationId, entityPool[entityId].dispenserId);
    }

    // Every station and distributor whose switches are on is refilled from the player's package.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StationAutoReplenishIfNeeded()
    {
        for (int i = 1; i < transport.stationCursor; i++) transport.Replenish(i, 0);
        for (int i = 1; i < transport.dispenserCursor; i++) transport.Replenish(0, i);
    }
}

public enum ELogisticStorage { None, Supply, Demand }
public enum ERemoteRoutePriority { Ignore, Prioritize, Designated }
public struct DroneData { }
public struct ShipData { }
public struct CourierData { }

public struct StationStore
{
    public int itemId, count, max;
    public ELogisticStorage localLogic, remoteLogic;
}

public class StationComponent
{
    public int id, gid, entityId;
    public bool isStellar, isCollector, isVeinCollector;
    public StationStore[] storage;
    public DroneData[] workDroneDatas;
    public ShipData[] workShipDatas;
    public int workDroneCount, idleDroneCount, workShipCount, idleShipCount, warperCount, warperMaxCount = 50;
    public bool droneAutoReplenish, shipAutoReplenish;
    public long remoteGroupMask;
    public ERemoteRoutePriority routePriority;
    public double tripRangeDrones = 1.0, tripRangeShips = 240000.0;
    public int deliveryDrones = 100, deliveryShips = 100, pilerCount;
}

public class DispenserComponent
{
    public int id, entityId, filter;
    public StorageComponent storage;
    public CourierData[] workCourierDatas;
    public int idleCourierCount, workCourierCount;
    public bool courierAutoReplenish;
}

public class PlanetTransport
{
    public PlanetFactory factory;
    public StationComponent[] stationPool = new StationComponent[16];
    public int stationCursor = 1;
    public DispenserComponent[] dispenserPool = new DispenserComponent[16];
    public int dispenserCursor = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StationComponent NewStationComponent(int entityId, PrefabDesc desc)
    {
        var s = new StationComponent
        {
            id = stationCursor++, entityId = entityId, isStellar = desc.isStellarStation, isCollector = desc.isCollectStation,
            isVeinCollector = desc.isVeinCollector, storage = new StationStore[desc.stationMaxItemKinds],
            workDroneDatas = new DroneData[desc.stationMaxDroneCount], workShipDatas = new ShipData[desc.stationMaxShipCount],
        };
        s.gid = s.id;
        stationPool[s.id] = s;
        factory.entityPool[entityId].stationId = s.id;
        return s;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int NewDispenserComponent(int entityId, PrefabDesc desc)
    {
        var d = new DispenserComponent { id = dispenserCursor++, entityId = entityId, workCourierDatas = new CourierData[desc.dispenserMaxCourierCount] };
        dispenserPool[d.id] = d;
        factory.entityPool[entityId].dispenserId = d.id;
        return d.id;
    }

    // A planet's stations and distributors as a save holds them: kind, counts and switches.
    public void Export(BinaryWriter w)
    {
        // Only these fields are written here; the game's own station export also holds the slot
        // contents and the rest of each station's state.
        w.Write(stationCursor);
        for (int i = 1; i < stationCursor; i++)
        {
            var s = stationPool[i];
            w.Write(s.entityId); w.Write(s.isStellar); w.Write(s.isCollector); w.Write(s.storage.Length);
            w.Write(s.workDroneDatas.Length); w.Write(s.workShipDatas.Length); w.Write(s.idleDroneCount); w.Write(s.idleShipCount);
            w.Write(s.droneAutoReplenish); w.Write(s.shipAutoReplenish);
        }
        w.Write(dispenserCursor);
        for (int i = 1; i < dispenserCursor; i++)
        {
            var d = dispenserPool[i];
            w.Write(d.entityId); w.Write(d.filter); w.Write(d.workCourierDatas.Length); w.Write(d.idleCourierCount); w.Write(d.courierAutoReplenish);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(BinaryReader r)
    {
        stationCursor = r.ReadInt32();
        for (int i = 1; i < stationCursor; i++)
            stationPool[i] = new StationComponent
            {
                id = i, gid = i, entityId = r.ReadInt32(), isStellar = r.ReadBoolean(), isCollector = r.ReadBoolean(),
                storage = new StationStore[r.ReadInt32()], workDroneDatas = new DroneData[r.ReadInt32()], workShipDatas = new ShipData[r.ReadInt32()],
                idleDroneCount = r.ReadInt32(), idleShipCount = r.ReadInt32(), droneAutoReplenish = r.ReadBoolean(), shipAutoReplenish = r.ReadBoolean(),
            };
        dispenserCursor = r.ReadInt32();
        for (int i = 1; i < dispenserCursor; i++)
            dispenserPool[i] = new DispenserComponent
            {
                id = i, entityId = r.ReadInt32(), filter = r.ReadInt32(), workCourierDatas = new CourierData[r.ReadInt32()],
                idleCourierCount = r.ReadInt32(), courierAutoReplenish = r.ReadBoolean(),
            };
    }

    // Sets a station slot. Items of another item still in the slot go to the player, or are lost
    // without one.
    public void SetStationStorage(int stationId, int storageIdx, int itemId, int itemCountMax, ELogisticStorage localLogic, ELogisticStorage remoteLogic, Player player)
    {
        ref var slot = ref stationPool[stationId].storage[storageIdx];
        if (slot.itemId != itemId)
        {
            if (slot.count > 0 && player != null) player.package.AddItem(slot.itemId, slot.count, 0, out _);
            slot.count = 0;
        }
        slot.itemId = itemId;
        slot.max = itemCountMax;
        slot.localLogic = localLogic;
        slot.remoteLogic = remoteLogic;
    }

    // Local routes are the game's own simulation; the stand-in keeps none.
    public void RefreshStationTraffic(int stationId) { }

    // Drones, vessels and couriers from the player's package up to capacity, for switches that are on.
    internal void Replenish(int stationId, int dispenserId)
    {
        var package = factory.gameData?.mainPlayer?.package;
        if (package == null) return;
        int Take(int item, int want) => want > 0 ? package.TakeItem(item, want, out _) : 0;
        var s = stationId > 0 ? stationPool[stationId] : null;
        if (s != null && !s.isCollector && !s.isVeinCollector)
        {
            if (s.droneAutoReplenish) s.idleDroneCount += Take(5001, s.workDroneDatas.Length - s.idleDroneCount - s.workDroneCount);
            if (s.shipAutoReplenish && s.isStellar) s.idleShipCount += Take(5002, s.workShipDatas.Length - s.idleShipCount - s.workShipCount);
        }
        var d = dispenserId > 0 ? dispenserPool[dispenserId] : null;
        if (d != null && d.courierAutoReplenish) d.idleCourierCount += Take(5003, d.workCourierDatas.Length - d.idleCourierCount - d.workCourierCount);
    }
}

public enum BuildingType { None, Station, Dispenser }

// A building's settings as the game copies and pastes them. A station keeps six values per slot
// (item, local logic, remote logic, max) and its range settings from index 320; a distributor keeps
// its filter.
public struct BuildingParameters
{
    public const int SettingsAt = 320;
    public static BuildingParameters clipboard;
    public BuildingType type;
    public int protoId;
    public int[] parameters;

    public bool CopyFromFactoryObject(int objectId, PlanetFactory factory, bool copyInserters, bool copyFull)
    {
        var e = factory.entityPool[objectId];
        var p = new int[2048];
        if (e.stationId > 0)
        {
            var s = factory.transport.stationPool[e.stationId];
            for (int i = 0; i < s.storage.Length; i++)
            {
                p[i * 6] = s.storage[i].itemId;
                p[i * 6 + 1] = (int)s.storage[i].localLogic;
                p[i * 6 + 2] = (int)s.storage[i].remoteLogic;
                p[i * 6 + 3] = s.storage[i].max;
            }
            p[SettingsAt] = (int)(s.tripRangeDrones * 100);
            p[SettingsAt + 1] = (int)(s.tripRangeShips / 100);
            p[SettingsAt + 2] = s.deliveryDrones;
            p[SettingsAt + 3] = s.deliveryShips;
            p[SettingsAt + 4] = s.pilerCount;
            type = BuildingType.Station;
        }
        else if (e.dispenserId > 0)
        {
            p[0] = factory.transport.dispenserPool[e.dispenserId].filter;
            type = BuildingType.Dispenser;
        }
        else return false;
        protoId = e.protoId;
        parameters = p;
        return true;
    }

    public bool CanPasteToFactoryObject(int objectId, PlanetFactory factory)
    {
        return parameters != null && factory.entityPool[objectId].protoId == protoId;
    }

    // Settings only: a station's slots stay as they are.
    internal void PasteToFactoryObject(int objectId, PlanetFactory factory)
    {
        Apply(factory.entityPool[objectId], parameters, factory, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ApplyPrebuildParametersToEntity(int entityId, int recipeId, int filterId, int[] parameters, string extraInfo, PlanetFactory factory)
    {
        if (extraInfo != null) factory.WriteExtraInfoOnEntity(entityId, extraInfo);
        Apply(factory.entityPool[entityId], parameters, factory, true);
    }

    private static void Apply(EntityData e, int[] p, PlanetFactory factory, bool slots)
    {
        if (e.stationId > 0)
        {
            var s = factory.transport.stationPool[e.stationId];
            if (slots)
                for (int i = 0; i < s.storage.Length; i++)
                    factory.transport.SetStationStorage(s.id, i, p[i * 6], p[i * 6 + 3], (ELogisticStorage)p[i * 6 + 1], (ELogisticStorage)p[i * 6 + 2], null);
            s.tripRangeDrones = p[SettingsAt] / 100.0;
            s.tripRangeShips = p[SettingsAt + 1] * 100.0;
            s.deliveryDrones = p[SettingsAt + 2];
            s.deliveryShips = p[SettingsAt + 3];
            s.pilerCount = p[SettingsAt + 4];
        }
        else if (e.dispenserId > 0) factory.transport.dispenserPool[e.dispenserId].filter = p[0];
    }
}

public enum EMinerType { None, Vein, Water, Oil }

public struct MinerComponent
{
    public int id, entityId, insertTarget, productId, productCount, period, time;
    public EMinerType type;

    // Mining time runs at power times speed; each full period adds one product, and a set insert
    // target takes what it can of them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalUpdate(PlanetFactory factory, float power, float miningSpeed)
    {
        time += (int)(power * miningSpeed * 10000f);
        while (period > 0 && time >= period && productCount < 50) { time -= period; productCount++; }
        if (insertTarget > 0 && productCount > 0)
            productCount -= factory.InsertInto(insertTarget, 0, productId, (byte)Math.Min(productCount, 4), 0, out _);
    }
}

public class FactorySystem
{
    public PlanetFactory factory;
    public MinerComponent[] minerPool = new MinerComponent[16];
    public int minerCursor = 1;
    // Ids of removed miners, given to the next new ones.
    private readonly Stack<int> minerRecycle = new Stack<int>();

    public int NewMinerComponent(int entityId, EMinerType type, int productId, int period)
    {
        int id = minerRecycle.Count > 0 ? minerRecycle.Pop() : minerCursor++;
        minerPool[id] = new MinerComponent { id = id, entityId = entityId, type = type, productId = productId, period = period };
        factory.entityPool[entityId].minerId = id;
        return id;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMinerInsertTarget(int minerId, int insertTarget) { minerPool[minerId].insertTarget = insertTarget; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveMinerComponent(int id)
    {
        factory.entityPool[minerPool[id].entityId].minerId = 0;
        minerPool[id] = default(MinerComponent);
        minerRecycle.Push(id);
    }

    public void GameTick()
    {
        for (int i = 1; i < minerCursor; i++) if (minerPool[i].id == i) minerPool[i].InternalUpdate(factory, 1f, 1f);
    }
}

public class BeltComponent
{
    public int id, entityId, itemId, count, capacity = 8;
}

public class CargoTraffic
{
    public BeltComponent[] beltPool = new BeltComponent[32];
    public int beltCursor = 1;
}

public struct PowerGeneratorComponent
{
    public int id, entityId, fuelId, baseRuinId;
    public short fuelMask, fuelCount, fuelInc;
    public bool wind, photovoltaic, gamma, geothermal;

    public void SetNewFuel(int itemId, short count, short inc)
    {
        fuelId = itemId;
        fuelCount = count;
        fuelInc = inc;
    }
}

public class PowerNetwork
{
    public int id;
    public long energyRequired;
    public double consumerRatio = 1.0;
}

public class PowerSystem
{
    public PowerGeneratorComponent[] genPool = new PowerGeneratorComponent[16];
    public int genCursor = 1;
    public PowerNetwork[] netPool = new PowerNetwork[8];
    public int netCursor = 1;
}

public class FactoryStorage
{
    public StorageComponent[] storagePool = new StorageComponent[16];
    public int storageCursor = 1;
}

public class DataPool<T>
{
    public T[] buffer = new T[8];
    public int cursor = 1;
}

public class DFGBaseComponent
{
    public int id, ruinId, unitCount;
}

public class EnemyDFGroundSystem
{
    public DataPool<DFGBaseComponent> bases = new DataPool<DFGBaseComponent>();

    // Above 0 while the base still has units left: its ruin can't be cleared yet.
    public int CheckBaseCanRemoved(int baseId) { return bases.buffer[baseId].unitCount; }
}
