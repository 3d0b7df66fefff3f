// The game host's part, and no more: loads the spawner, builds a world with players, calls InitMod,
// then drives kills, a cooler placement, Update frames and the console API. Run with --no-spawner
// to start the mod without the spawner loaded.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;
using ZalriRen;

var withSpawner = Array.IndexOf(args, "--no-spawner") < 0;
// LoadSpawner is its own static function, so with the flag no spawner type is touched before
// InitMod.
if (withSpawner) LoadSpawner();

var world = new World();
// Biomes are bands along x: alice and the forest point lie in pine_forest, bob and the desert
// point lie in desert, and x = 1500 lies in snow.
world.AddBiome("pine_forest", -1000, 0);
world.AddBiome("desert", 0, 1000);
world.AddBiome("snow", 1000, 2000);
// This is set before InitMod and before any spawn, because the spawner's helpers reach the world
// through GameManager.Instance.
var gm = GameManager.Instance = new GameManager { World = world };
var alice = new EntityPlayer { entityName = "alice", position = new Vector3(-100, 40, 0), gameStage = 800 };
// Game stage 100 is under the 600 that the rule tests show for a boss target, while alice's 800 is
// over it.
var bob = new EntityPlayer { entityName = "bob", position = new Vector3(100, 40, 0), gameStage = 100 };
world.SpawnEntityInWorld(alice);
world.SpawnEntityInWorld(bob);

new ServerEventsApi().InitMod(new Mod());
// The job tests expect this count to be 0.
if (!withSpawner) { Console.WriteLine($"Harmony-patched methods: {HarmonyLib.Harmony.GetAllPatchedMethods().Count()}"); return; }

var forest = new Vector3(-90, 40, 5);
var desert = new Vector3(90, 40, 5);
Console.WriteLine("== Job 2: eight zombies killed by alice in the pine forest, one by another zombie");
// The 25 % gain is split between two living players, so each kill adds 12.5 % and eight kills
// reach 100 %; the zombie's kill adds nothing.
for (var i = 0; i < 8; i++) Zombie(forest).AwardKill(alice);
Zombie(forest).AwardKill(Zombie(forest));

Console.WriteLine("== Job 4: Update frames until the boss event fires");
Frames(0.3);
foreach (var e in world.GetEntities())
    if (e.entityName.StartsWith("zombieBoss") || e.entityName.StartsWith("zombieEscort"))
        Console.WriteLine($"   in the world: {e.entityName} id={e.entityId} at {e.position}");

Console.WriteLine("== Job 4: four more kills, then heat decays after the delay");
for (var i = 0; i < 4; i++) Zombie(forest).AwardKill(alice);
// Decay starts 1 s after the last kill and then runs at 10 % a second.
Frames(1.5);
Console.WriteLine(HeatmapConsoleApi.GetStatus(forest, 3));

Console.WriteLine("== Job 3: a cooler placed in the pine forest");
var coolerAt = new Vector3i(-95, 40, 2);
gm.ChangeBlocks(null, new List<BlockChangeInfo> { new BlockChangeInfo(coolerAt, new BlockValue(new Block("aec_heatmap_cooler"))) });
Console.WriteLine($"   block after placement: {world.GetBlock(coolerAt).Block.GetBlockName()}");
Console.WriteLine(HeatmapConsoleApi.GetStatus(forest, 3));
Frames(0.2);
Console.WriteLine($"   block after a tick: {world.GetBlock(coolerAt).Block.GetBlockName()}");

Console.WriteLine("== Job 6: the desert set to 100 % by kill count; bob is a newbie, so no boss, then the level drops");
Console.WriteLine(HeatmapConsoleApi.SetKills(desert, 1000));
Console.WriteLine(HeatmapConsoleApi.SetKills(desert, -1));
Frames(0.3);

Console.WriteLine("== Job 5: status");
Console.WriteLine(HeatmapConsoleApi.GetStatus(forest, 3));

Console.WriteLine("== Job 7: reset the pine forest, then the snow, which has no data");
Console.WriteLine(HeatmapConsoleApi.Reset(forest));
Console.WriteLine(HeatmapConsoleApi.Reset(new Vector3(1500, 40, 0)));

Console.WriteLine("== Job 4: the world clock reaches 04:30 on day 0");
// At 1000 ticks an hour, 4500 falls in hour four, which is when the daily reset runs.
world.worldTime = 4500;
Frames(0.2);

EntityAlive Zombie(Vector3 at)
{
    var z = new EntityAlive { entityName = "zombie", position = at };
    world.SpawnEntityInWorld(z);
    return z;
}

void Frames(double seconds)
{
    // Frames run in real time, with about one Update every 20 ms.
    for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(20))
        gm.Update();
}

// The spawner's own settings, as its config would give them: short intervals for a quick run.
static void LoadSpawner()
{
    // These settings give 25 % a kill, decay of 10 % a second, a tick every 0.1 s, a 1 s delay
    // before decay and two escorts.
    var h = SylanoCustomZombieSpawner.SpawnDebugPatcher.Settings.HeatmapEvents;
    h.KillHeatGainPercent = 25f;
    h.HeatDecayPerMinute = 600f;
    h.TickIntervalSeconds = 0.1f;
    h.DecayDelaySeconds = 1f;
    h.EscortZombieCount = 2;
}
