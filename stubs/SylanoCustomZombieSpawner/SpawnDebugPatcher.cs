// Replacement for the zombie spawner mod, written from the heatmap mod's calls alone: its settings,
// the per-biome level and tier tables, storms, boss and escort spawns into the world, and event texts.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;

namespace SylanoCustomZombieSpawner
{
    public class HeatmapEventSettings
    {
        public float WarnHeatPercent = 70f;
        public float KillHeatGainPercent = 0.5f;
        public float HeatDecayPerMinute = 1f;
        public float CooldownMinutes = 60f;
        public float NotifyRadiusMeters = 150f;
        public float TickIntervalSeconds = 10f;
        public float DecayDelaySeconds = 300f;
        public int EscortZombieCount = 4;
    }

    public class StormEventSettings
    {
        public bool Enabled;
        public bool HeatmapEnabled = true;
        public int HeatmapEscalationLevel;
    }

    public class SpawnerSettings
    {
        public HeatmapEventSettings HeatmapEvents = new HeatmapEventSettings();
        public StormEventSettings StormEvents = new StormEventSettings();
    }

    public static class SpawnDebugPatcher
    {
        public static SpawnerSettings Settings = new SpawnerSettings();

        /// <summary>Hazard level and boss tier of each biome, by biome name.</summary>
        public static readonly ConcurrentDictionary<string, int> BiomeEscalationLevels = new ConcurrentDictionary<string, int>();
        public static readonly ConcurrentDictionary<string, int> BiomeBossTiers = new ConcurrentDictionary<string, int>();

        /// <summary>Boss spawn rules: an entity name and the tier it stands for.</summary>
        public static readonly List<(string Name, int Tier)> BossSpawnRules = new List<(string, int)>
        {
            ("zombieBoss", 3), ("zombieBossFeral", 6), ("zombieBossRadiated", 9),
        };

        /// <summary>Storms now raging: centre and radius in metres.</summary>
        public static readonly List<(Vector3 Center, float Radius)> ActiveStorms = new List<(Vector3, float)>();

        /// <summary>Localized event texts by key; a missing key falls back to the caller's text.</summary>
        public static readonly Dictionary<string, string> EventLocalization = new Dictionary<string, string>();

        public static bool IsStormActive(Vector3 pos)
        {
            foreach (var (c, r) in ActiveStorms)
                if ((pos.x - c.x) * (pos.x - c.x) + (pos.z - c.z) * (pos.z - c.z) <= r * r) return true;
            return false;
        }

        /// <summary>
        /// Spawns the boss of the highest rule tier at or below absTier; false when no rule matches or
        /// no world is loaded.
        /// </summary>
        public static bool TrySpawnEventBossForHeatmap(Vector3 pos, int gs, int absTier,
            out string bossName, out int entityId, out int selectedTier)
        {
            bossName = null; entityId = -1; selectedTier = 0;
            var world = GameManager.Instance?.World;
            if (world == null) return false;
            foreach (var (name, tier) in BossSpawnRules)
                if (tier <= absTier && tier > selectedTier) { bossName = name; selectedTier = tier; }
            if (bossName == null) return false;
            entityId = world.SpawnEntityInWorld(new EntityAlive { entityName = bossName, position = pos });
            return true;
        }

        /// <summary>Spawns count escorts on a 3 m ring around pos.</summary>
        public static void SpawnHeatmapEscortZombies(Vector3 pos, int gs, int tier, int count)
        {
            var world = GameManager.Instance?.World;
            for (var i = 0; world != null && i < count; i++)
            {
                var angle = i * 2 * Math.PI / count;
                var at = new Vector3(pos.x + 3f * (float)Math.Cos(angle), pos.y, pos.z + 3f * (float)Math.Sin(angle));
                world.SpawnEntityInWorld(new EntityAlive { entityName = "zombieEscortT" + tier, position = at });
            }
        }

        public static string PublicGetEventLocalization(string key, string fallback) =>
            EventLocalization.TryGetValue(key, out var text) ? text : fallback;

        /// <summary>The localized text with each {name} filled from the name/value pairs.</summary>
        public static string PublicFormatEventLocalization(string key, string fallback, string[] pairs)
        {
            var text = PublicGetEventLocalization(key, fallback);
            for (var i = 0; i + 1 < pairs.Length; i += 2)
                text = text.Replace("{" + pairs[i] + "}", pairs[i + 1]);
            return text;
        }

        public static string PublicFormatAiEventMessage(string biome, string eventName, string detail, string color) =>
            $"[{color}]{eventName}[-] in {biome}: {detail}";
    }
}
