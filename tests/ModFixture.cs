using System;
using System.IO;
using SylanoCustomZombieSpawner;
using UnityEngine;
using Xunit;

namespace ZalriRen.Tests
{
    /// <summary>
    /// Starts the mod once for the whole run, as the game host does: the spawner's settings (ticks on
    /// every frame, 10 % heat a kill, two escorts), then InitMod. What the mod logs or broadcasts is
    /// kept in Out.
    /// </summary>
    public sealed class ModFixture
    {
        public static readonly StringWriter Out = new StringWriter();
        public readonly string InitLog;

        public ModFixture()
        {
            var h = SpawnDebugPatcher.Settings.HeatmapEvents;
            h.TickIntervalSeconds = 0f;
            h.KillHeatGainPercent = 10f;
            h.EscortZombieCount = 2;
            Console.SetOut(Out);
            GameManager.Instance = new GameManager { World = new World() };
            new ServerEventsApi().InitMod(new Mod());
            InitLog = Out.ToString();
        }

        private static int _worlds;

        /// <summary>
        /// A new loaded world with two biomes of its own, A (x &lt; 0) and B (x &gt;= 0), so that no
        /// test sees another's heat; the log starts empty.
        /// </summary>
        public static World NewWorld(out string biomeA, out string biomeB)
        {
            var n = ++_worlds;
            biomeA = "a_" + n;
            biomeB = "b_" + n;
            var world = new World();
            world.AddBiome(biomeA, -1000, 0);
            world.AddBiome(biomeB, 0, 1000);
            GameManager.Instance = new GameManager { World = world };
            Out.GetStringBuilder().Clear();
            return world;
        }

        public static EntityPlayer Player(World world, float x, int gameStage = 800)
        {
            var p = new EntityPlayer { entityName = "player", position = new Vector3(x, 40, 0), gameStage = gameStage };
            world.SpawnEntityInWorld(p);
            return p;
        }

        public static EntityAlive Zombie(World world, float x)
        {
            var z = new EntityAlive { entityName = "zombie", position = new Vector3(x, 40, 0) };
            world.SpawnEntityInWorld(z);
            return z;
        }
    }

    [CollectionDefinition("Mod")]
    public class ModCollection : ICollectionFixture<ModFixture>
    {
    }
}
