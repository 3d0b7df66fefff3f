/*
 * Checks the rules behind the jobs on the same shared fixture: which kills count and how their
 * heat is split, when decay begins, how the boss target and newbie protection are chosen, how a
 * storm lifts a biome, and when the daily reset runs. Tests that change HeatmapConfig or
 * ActiveStorms set them back in finally blocks, because every test in the collection shares the
 * one mod instance and its settings. The timings rely on the fixture's zero tick interval, under
 * which each Update is a tick.
 */
using System;
using System.Linq;
using System.Threading;
using SylanoCustomZombieSpawner;
using UnityEngine;
using Xunit;
using static ZalriRen.Tests.ModFixture;

namespace ZalriRen.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    [Collection("Mod")]
    public class RuleTests
    {
        [Fact]
        public void Kills_CountOnlyPlayersKillingNonPlayers_DividedByLivingNonSpectatorPlayers()
        {
            var world = NewWorld(out var a, out _);
            var killer = Player(world, -50);
            Player(world, 50);
            // This player dies, so it stops counting as living, and since its killer is a player
            // the kill itself adds no heat.
            Player(world, 60).AwardKill(killer);
            // A spectator is left out of the divisor.
            Player(world, 70).IsSpectator = true;
            Zombie(world, -40).AwardKill(killer);
            // Only the killer and the player at x = 50 are living non-spectators, so the zombie
            // kill gives 10 % / 2 = 5 %.
            Assert.Equal(5f, HeatmapGrid.GetBiomeHeatPercent(a));

            Player(world, -30).AwardKill(killer);
            // Neither a second player kill nor a kill by a zombie adds heat, so the level stays at
            // 5 %.
            Zombie(world, -20).AwardKill(Zombie(world, -10));
            Assert.Equal(5f, HeatmapGrid.GetBiomeHeatPercent(a));
        }

        [Fact]
        public void Decay_StartsOnlyOnceTheDelayAfterTheLastKillHasPassed()
        {
            var world = NewWorld(out var a, out _);
            // The mod's own copy is changed directly: a 0.3 s delay, and 600 % a minute, which is
            // 10 % a second.
            HeatmapConfig.DecayDelaySeconds = 0.3f;
            HeatmapConfig.HeatDecayPerMinute = 600f;
            try
            {
                Zombie(world, -40).AwardKill(Player(world, -50));
                GameManager.Instance.Update();
                Thread.Sleep(100);
                GameManager.Instance.Update();
                // About 0.1 s after the kill is still inside the 0.3 s delay, so nothing has
                // decayed yet.
                Assert.Equal(10f, HeatmapGrid.GetBiomeHeatPercent(a));
                Thread.Sleep(300);
                GameManager.Instance.Update();
                // Past the delay, heat must have fallen by at least 2 points, and the range allows
                // for timing.
                Assert.InRange(HeatmapGrid.GetBiomeHeatPercent(a), 0f, 8f);
            }
            finally
            {
                // These are the spawner's default values, put back so that later tests in the
                // shared fixture see them.
                HeatmapConfig.DecayDelaySeconds = 300f;
                HeatmapConfig.HeatDecayPerMinute = 1f;
            }
        }

        [Fact]
        public void BossTarget_SkipsNewbies_AndAHazardLevelWithoutBossOrKillsDropsAgain()
        {
            var world = NewWorld(out var a, out var b);
            var newbie = Player(world, -50, gameStage: 100);
            var veteran = Player(world, -60, gameStage: 900);
            Player(world, 50, gameStage: 599);
            Zombie(world, -40).AwardKill(newbie);
            // Both biomes are set to 100 %, so both level up on the same tick.
            HeatmapConsoleApi.SetKills(new Vector3(-5, 40, 0), 100);
            HeatmapConsoleApi.SetKills(new Vector3(5, 40, 0), 100);
            GameManager.Instance.Update();

            var boss = world.GetEntities().Single(e => e.entityName == "zombieBoss");
            var distance = Math.Sqrt(Math.Pow(boss.position.x - veteran.position.x, 2) + Math.Pow(boss.position.z - veteran.position.z, 2));
            // The newbie killer is skipped, and the boss lands 25 to 50 m from the veteran on the
            // ground plane.
            Assert.InRange(distance, 25, 50);
            Assert.Contains($"Boss target skipped: last killer entityId={newbie.entityId} gs=100 < 600", Out.ToString());
            // Biome B's only player has game stage 599, under the 600 limit, so B rises a level
            // without a boss.
            Assert.Contains($"newbie protection: biome='{b}' escLvl=0->1", Out.ToString());
            Assert.Equal(1, SpawnDebugPatcher.BiomeEscalationLevels[b]);

            // A further tick with no boss and no kills in B takes B back to 0, while A keeps its
            // level.
            GameManager.Instance.Update();
            Assert.Equal(0, SpawnDebugPatcher.BiomeEscalationLevels[b]);
            Assert.Contains($"[Chat] [4FC3F7]Hazard decrease[-] in {b.Replace("_", " ")}: danger has decreased from [FFAA00]1[-] to [A5D6A7]0[-].", Out.ToString());
            Assert.Equal(1, SpawnDebugPatcher.BiomeEscalationLevels[a]);
        }

        [Fact]
        public void Storm_RaisesTheBiomeToItsLevelAndFillsHeat_SoABossOfTheNextLevelComes()
        {
            var world = NewWorld(out var a, out var b);
            Player(world, -50);
            HeatmapConfig.StormEnabled = true;
            HeatmapConfig.StormHeatmapEscalationLevel = 2;
            // A 20 m storm centred at x = -50 covers the player in biome A.
            SpawnDebugPatcher.ActiveStorms.Add((new Vector3(-50, 40, 0), 20f));
            try { GameManager.Instance.Update(); }
            finally { HeatmapConfig.StormEnabled = false; SpawnDebugPatcher.ActiveStorms.Clear(); }

            Assert.Contains($"Storm: biome '{a}' escalated to level 2, heat 100%", Out.ToString());
            // zombieBossRadiated is the tier 9 rule, the highest in BossSpawnRules, so the tier
            // reached is at least 9.
            Assert.Contains("zombieBossRadiated", world.GetEntities().Select(e => e.entityName));
            // The boss spawn lifts the storm's level 2 by one more, to 3.
            Assert.Equal(3, SpawnDebugPatcher.BiomeEscalationLevels[a]);

            // A boss at the top level keeps the level at 5.
            Player(world, 50);
            HeatmapConfig.StormEnabled = true;
            HeatmapConfig.StormHeatmapEscalationLevel = 5;
            SpawnDebugPatcher.ActiveStorms.Add((new Vector3(50, 40, 0), 20f));
            try { GameManager.Instance.Update(); }
            finally { HeatmapConfig.StormEnabled = false; SpawnDebugPatcher.ActiveStorms.Clear(); }
            Assert.Equal(5, SpawnDebugPatcher.BiomeEscalationLevels[b]);
        }

        [Fact]
        public void DailyReset_RunsOncePerDayBetweenFourAndFive()
        {
            var world = NewWorld(out var a, out _);
            var pos = new Vector3(-5, 40, 0);
            // Each case first puts the heat back at 50 % with five kills, then sets the clock and
            // ticks once. 3999 is just before 04:00, 4000 resets, and 4999 is still inside the
            // window but that day's reset has already run. 28500 is 24000 past 4500, which is
            // 04:30 of the following day.
            foreach (var (time, heatAfter) in new[] { (3999UL, 50f), (4000UL, 0f), (4999UL, 50f), (28500UL, 0f) })
            {
                HeatmapConsoleApi.SetKills(pos, 5);
                world.worldTime = time;
                GameManager.Instance.Update();
                Assert.Equal(heatAfter, HeatmapGrid.GetBiomeHeatPercent(a), 0.1f);
            }
        }
    }
}
