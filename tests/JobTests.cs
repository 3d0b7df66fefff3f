/*
 * Checks each job end to end through the game-host methods the mod patches, all on the one mod
 * instance that the shared "Mod" collection fixture starts. Most tests begin with NewWorld, which
 * gives fresh biome names and an empty log, so heat recorded by earlier tests cannot leak into
 * their assertions. Kills go through EntityAlive.AwardKill, a cooler placement through
 * GameManager.ChangeBlocks and ticks through GameManager.Update, while console commands are called
 * on HeatmapConsoleApi directly. Broadcasts and log lines are read back from the fixture's Out
 * writer.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static ZalriRen.Tests.ModFixture;

namespace ZalriRen.Tests
{
    /// <summary>One test a job, each through the mod as the game host joins it.</summary>
    [Collection("Mod")]
    public class JobTests
    {
        private readonly ModFixture _mod;

        /// <summary>
        /// xUnit hands in the collection's single fixture, built once before the first test of the
        /// collection runs.
        /// </summary>
        public JobTests(ModFixture mod) { _mod = mod; }

        [Fact]
        public void Start_WithSpawner_PatchesTheGameAndCopiesItsSettings()
        {
            // Only method names are compared, not their declaring types.
            var patched = Harmony.GetAllPatchedMethods().Select(m => m.Name).ToList();
            Assert.Contains("AwardKill", patched);
            Assert.Contains("ChangeBlocks", patched);
            Assert.Contains("Update", patched);
            // 10 is the value the fixture put on the spawner's settings before InitMod, so the mod
            // has taken it over at start.
            Assert.Equal(10f, HeatmapConfig.KillHeatGainPercent);
            Assert.Contains("[AEC-Events] Active (Biome Heatmap). gain=10%/kill decay=1%/min", _mod.InitLog);
        }

        [Fact]
        public void Start_WithoutSpawner_DisablesEventsAndPatchesNothing()
        {
            // A separate process is needed because this one already started the mod with the
            // spawner loaded, so the example program's --no-spawner path is run instead.
            var run = Process.Start(new ProcessStartInfo("dotnet", "Example.dll --no-spawner")
            {
                WorkingDirectory = Path.GetDirectoryName(typeof(JobTests).Assembly.Location),
                RedirectStandardOutput = true,
            });
            // The output is read to its end before WaitForExit, so a full pipe cannot stall the
            // child process.
            var output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            Assert.Contains("[AEC-Events] SylanoCustomZombieSpawner NOT found -- heatmap events disabled.", output);
            Assert.Contains("Harmony-patched methods: 0", output);
        }

        [Fact]
        public void AwardKill_ByPlayer_AddsHeatInTheVictimsBiome()
        {
            var world = NewWorld(out var a, out var b);
            var player = Player(world, 50);
            // The killer stands in biome B at x = 50 but the zombie dies in A at x = -50, and with
            // one living player the whole 10 % goes to A.
            Zombie(world, -50).AwardKill(player);
            Assert.Equal(10f, HeatmapGrid.GetBiomeHeatPercent(a));
            Assert.Equal(0f, HeatmapGrid.GetBiomeHeatPercent(b));
        }

        [Fact]
        public void ChangeBlocks_Cooler_LowersHeatByHalfAndTurnsBackToAirOnTheNextTick()
        {
            var world = NewWorld(out var a, out _);
            // Eight kills at 10 % each put biome A at 80 %.
            HeatmapConsoleApi.SetKills(new Vector3(-5, 40, 0), 8);
            var at = new Vector3i(-5, 40, 0);
            GameManager.Instance.ChangeBlocks(null, new List<BlockChangeInfo>
                { new BlockChangeInfo(at, new BlockValue(new Block("aec_heatmap_cooler"))) });
            // 80 % less the cooler's 50 points leaves 30 %.
            Assert.Equal(30f, HeatmapGrid.GetBiomeHeatPercent(a));
            Assert.Equal("aec_heatmap_cooler", world.GetBlock(at).Block.GetBlockName());
            // With a tick interval of 0 every Update is a tick, and this tick puts air back where
            // the cooler stood.
            GameManager.Instance.Update();
            Assert.Equal("air", world.GetBlock(at).Block.GetBlockName());
        }

        [Fact]
        public void Update_AtFullHeat_SpawnsBossAndEscortsAndBroadcastsTheHazardIncrease()
        {
            var world = NewWorld(out var a, out _);
            var player = Player(world, -50);
            // Ten kills by the only player fill biome A to 100 %.
            for (var i = 0; i < 10; i++) Zombie(world, -60).AwardKill(player);
            GameManager.Instance.Update();
            var spawned = world.GetEntities().Select(e => e.entityName).ToList();
            Assert.Contains("zombieBoss", spawned);
            // The fixture asked for two escorts, and their name carries tier 3, the tier of the
            // plain boss rule.
            Assert.Equal(2, spawned.Count(n => n == "zombieEscortT3"));
            // The biome name is shown with underscores turned into spaces.
            Assert.Contains($"[Chat] [FF7A00]Hazard increase[-] in {a.Replace("_", " ")}: survivors have raised the danger level from [FFAA00]0[-] to [FF0000]1[-]", Out.ToString());
            Assert.Contains("escLvl=1", HeatmapConsoleApi.GetStatus(player.position, 3));
        }

        [Fact]
        public void GetStatus_ShowsTheSettingsAndEachBiomeWithHeat()
        {
            NewWorld(out var a, out _);
            var pos = new Vector3(-5, 40, 0);
            HeatmapConsoleApi.SetKills(pos, 5);
            var status = HeatmapConsoleApi.GetStatus(pos, 3);
            Assert.StartsWith("[AEC-BiomeHeatmap] Gain=10%/kill | Decay=1%/min | Warn=70% | Cooldown=60min", status);
            // Five kills at 10 % read as 50.0 %.
            Assert.Contains($"  [{a}] heat=50.0%  escLvl=0  baseTier=0  boss=none  chain=ready", status);
        }

        [Fact]
        public void SetKills_SetsHeatFromTheKillCount_AndRefusesBadInput()
        {
            NewWorld(out var a, out _);
            var pos = new Vector3(-5, 40, 0);
            // 30 kills would be 300 %, but heat stops at 100 %.
            Assert.Equal($"[AEC] Biome '{a}' heat set to 100.0% (30 kills eq).", HeatmapConsoleApi.SetKills(pos, 30));
            Assert.Equal(100f, HeatmapGrid.GetBiomeHeatPercent(a));
            Assert.Equal("[AEC] Kill count must be >= 0.", HeatmapConsoleApi.SetKills(pos, -1));
            // Clearing the world affects only this test, since the next NewWorld installs a new
            // GameManager.
            GameManager.Instance.World = null;
            Assert.Equal("[AEC] World not loaded.", HeatmapConsoleApi.SetKills(pos, 3));
        }

        [Fact]
        public void Reset_ClearsTheBiome_AndReportsABiomeWithoutData()
        {
            NewWorld(out var a, out var b);
            HeatmapConsoleApi.SetKills(new Vector3(-5, 40, 0), 4);
            Assert.Equal($"[AEC] Biome '{a}' fully reset.", HeatmapConsoleApi.Reset(new Vector3(-5, 40, 0)));
            Assert.Equal(0f, HeatmapGrid.GetBiomeHeatPercent(a));
            // x = 5 lies in biome B, which never had any heat.
            Assert.Equal($"[AEC] Biome '{b}' has no data.", HeatmapConsoleApi.Reset(new Vector3(5, 40, 0)));
        }
    }
}
