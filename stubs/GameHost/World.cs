// Stand-in for the game host's world and entities: biomes, entities, players, blocks and a world
// clock; not the game (no rendering, no network, no AI).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BiomeDefinition
{
    public string m_sBiomeName;
}

public class EntityAlive
{
    public int entityId;
    public string entityName;
    public Vector3 position;
    private bool _dead;

    public bool IsDead() => _dead;

    /// <summary>The game calls this on the entity that died, with whatever killed it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AwardKill(EntityAlive _killer) { _dead = true; }
}

public class EntityPlayer : EntityAlive
{
    public bool IsSpectator;
    public int gameStage;
}

public class World
{
    private readonly List<(int FromX, int ToX, BiomeDefinition Biome)> _biomes = new List<(int, int, BiomeDefinition)>();
    private readonly Dictionary<int, EntityAlive> _entities = new Dictionary<int, EntityAlive>();
    private readonly Dictionary<Vector3i, BlockValue> _blocks = new Dictionary<Vector3i, BlockValue>();
    private int _nextEntityId = 1;
    public ulong worldTime;
    public float terrainHeight = 40f;

    /// <summary>Biomes are bands along x: [fromX, toX) belongs to the named biome.</summary>
    public void AddBiome(string name, int fromX, int toX) =>
        _biomes.Add((fromX, toX, new BiomeDefinition { m_sBiomeName = name }));

    public BiomeDefinition GetBiome(int x, int z)
    {
        foreach (var b in _biomes)
            if (x >= b.FromX && x < b.ToX) return b.Biome;
        return null;
    }

    /// <summary>Puts an entity into the world and returns the id it gets.</summary>
    public int SpawnEntityInWorld(EntityAlive entity)
    {
        lock (_entities)
        {
            entity.entityId = _nextEntityId++;
            _entities[entity.entityId] = entity;
            return entity.entityId;
        }
    }

    public EntityAlive GetEntity(int id)
    {
        lock (_entities) return _entities.TryGetValue(id, out var e) ? e : null;
    }

    public List<EntityAlive> GetEntities()
    {
        lock (_entities) return new List<EntityAlive>(_entities.Values);
    }

    public List<EntityPlayer> GetPlayers()
    {
        var players = new List<EntityPlayer>();
        foreach (var e in GetEntities())
            if (e is EntityPlayer p) players.Add(p);
        return players;
    }

    public ulong GetWorldTime() => worldTime;

    public float GetTerrainHeight(int x, int z) => terrainHeight;

    public BlockValue GetBlock(Vector3i pos)
    {
        lock (_blocks) return _blocks.TryGetValue(pos, out var v) ? v : BlockValue.Air;
    }

    public void SetBlock(Vector3i _blockPos, BlockValue _blockValue, bool bNotify, bool bUpdateLight)
    {
        lock (_blocks) _blocks[_blockPos] = _blockValue;
    }
}
