/*
 * Harmony patches feed a shared heat grid: a postfix on the kill award records each kill of a
 * non-player entity by a player, a postfix on block changes cools heat around each placed cooler
 * block, and a postfix on the game update runs a throttled periodic tick. ServerEventsApi.InitMod
 * comes first. It looks for the spawner assembly, applies every patch in this assembly only if
 * that assembly is found, and then copies the spawner's settings into HeatmapConfig. Without the
 * spawner assembly, no patch is applied and none of these hooks run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using SylanoCustomZombieSpawner;

namespace ZalriRen
{
    /// <summary>
    /// Resolve EntityAlive.AwardKill by signature (a single EntityAlive parameter).
    /// </summary>
    [HarmonyPatch]
    internal static class Patch_EntityAlive_AwardKill
    {
        /// <summary>
        /// Scans EntityAlive's public and non-public instance methods and returns the first
        /// AwardKill with exactly one parameter that is EntityAlive or a subtype of it. Returns
        /// null if the type or such an overload is not found.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            System.Type t = AccessTools.TypeByName("EntityAlive");
            if (t == null) return null;

            foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (m.Name != "AwardKill") continue;
                ParameterInfo[] pars = m.GetParameters();
                if (pars.Length == 1 && typeof(EntityAlive).IsAssignableFrom(pars[0].ParameterType))
                    return m;
            }
            return null;
        }

        // __instance = the entity that died; __0 = whatever killed it (AwardKill's first argument).
        internal static void Postfix(object __instance, object __0)
        {
            // Any exception is swallowed silently, so a failure here never reaches the code that
            // called AwardKill.
            try
            {
                EntityAlive victim = __instance as EntityAlive;
                // Player deaths are ignored; only non-player victims add heat.
                if (victim == null || victim is EntityPlayer) return;

                EntityAlive killer = __0 as EntityAlive;
                // Only kills made by a player are recorded. The killer is passed on by entityId,
                // not as the object.
                if (killer == null || !(killer is EntityPlayer)) return;

                GameManager gm = GameManager.Instance;
                World world = (gm != null) ? gm.World : null;
                if (world == null) return;

                HeatmapGrid.RecordKill(world, victim.position, killer.entityId);
            }
            catch { }
        }
    }

    /// <summary>
    /// Patch GameManager.ChangeBlocks to detect heatmap-cooler block placements.
    /// Scans for block placements and cools heat around each placed cooler.
    /// </summary>
    [HarmonyPatch]
    internal static class Patch_GameManager_ChangeBlocks
    {
        private const string CoolerBlockName = "aec_heatmap_cooler";

        // Pick the ChangeBlocks overload whose last parameter is a generic type.
        private static MethodBase TargetMethod()
        {
            foreach (var m in typeof(GameManager).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (m.Name != "ChangeBlocks") continue;
                ParameterInfo[] pars = m.GetParameters();
                // Takes the first ChangeBlocks overload found whose final parameter is generic.
                // The postfix then binds that list by the parameter name _blocksToChange.
                if (pars.Length >= 1 && pars[pars.Length - 1].ParameterType.IsGenericType)
                    return m;
            }
            return null;
        }

        // Postfix: scan _blocksToChange for cooler block placements.
        internal static void Postfix(List<BlockChangeInfo> _blocksToChange)
        {
            if (_blocksToChange == null) return;

            // Declared once outside the loop; TryGetBlockPos overwrites it through ref for each
            // entry.
            Vector3i worldPos = default(Vector3i);
            try
            {
                foreach (var blockChangeInfo in _blocksToChange)
                {
                    // Entries whose bChangeBlockValue flag is false are skipped, as are entries
                    // with no Block.
                    if (!blockChangeInfo.bChangeBlockValue) continue;
                    if (blockChangeInfo.blockValue.Block == null) continue;

                    string blockName = blockChangeInfo.blockValue.Block.GetBlockName();
                    // Exact, case-sensitive name comparison.
                    if (blockName != CoolerBlockName) continue;

                    // Get the world position of the placed block
                    if (!blockChangeInfo.blockValueRef.TryGetBlockPos(ref worldPos))
                        continue;

                    // Centres x and z on the block's middle and keeps y at its base. For example,
                    // a block at (10, 40, -3) gives (10.5, 40, -2.5).
                    Vector3 worldCenter = new Vector3(worldPos.x + 0.5f, worldPos.y, worldPos.z + 0.5f);
                    HeatmapGrid.CoolNeighborhood(worldCenter, worldPos, 50f);
                }
            }
            catch (Exception ex)
            {
                // The try wraps the whole loop, so an exception also skips any later entries in
                // the same list.
                Debug.LogWarning("[AEC-Events] ChangeBlocks patch error: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Periodic tick: runs at HeatmapConfig.TickIntervalSeconds intervals to decay and broadcast.
    /// </summary>
    [HarmonyPatch(typeof(GameManager), "Update")]
    internal static class Patch_GameManager_Update
    {
        /// <summary>
        /// Shared across all calls. Starting at 0, the first tick fires once realtimeSinceStartup
        /// reaches the interval.
        /// </summary>
        private static float _lastTick = 0f;

        internal static void Postfix()
        {
            float now = Time.realtimeSinceStartup;
            // With an interval of 5 and _lastTick at 100.0, a call at 103.0 returns early and a
            // call at 105.2 ticks.
            if (now - _lastTick < HeatmapConfig.TickIntervalSeconds)
                return;

            // Set before the world check, so a call made while there is no world still uses up the
            // interval.
            _lastTick = now;

            try
            {
                GameManager gm = GameManager.Instance;
                World world = (gm != null) ? gm.World : null;
                if (world == null) return;

                HeatmapGrid.Tick(world);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[AEC-Events] Tick exception: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Public entry — registers the kill + block + tick patches and syncs config from SpawnDebug settings.
    /// </summary>
    public class ServerEventsApi : IModApi
    {
        public void InitMod(Mod _modInstance)
        {
            Assembly spawner = null;
            // Matches loaded assembly names exactly (ordinal), so the spawner must already be
            // loaded when InitMod runs.
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            { if (string.Equals(a.GetName().Name, "SylanoCustomZombieSpawner", StringComparison.Ordinal)) { spawner = a; break; } }
            if (spawner == null)
            { Debug.Log("[AEC-Events] SylanoCustomZombieSpawner NOT found -- heatmap events disabled."); return; }
            Activate();
        }

        // Kept out of InitMod, so compiling InitMod does not load the spawner assembly that it looks for.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Activate()
        {
            new Harmony("sylano.custom.zombie.events").PatchAll(typeof(ServerEventsApi).Assembly);

            // Mirror settings from SpawnDebug.HeatmapEvents into the runtime config.
            try
            {
                // If reading these settings throws, fields assigned before the failure keep their
                // new values and the rest keep their previous ones.
                var h = SylanoCustomZombieSpawner.SpawnDebugPatcher.Settings.HeatmapEvents;
                HeatmapConfig.WarnHeatPercent = h.WarnHeatPercent;
                HeatmapConfig.KillHeatGainPercent = h.KillHeatGainPercent;
                HeatmapConfig.HeatDecayPerMinute = h.HeatDecayPerMinute;
                // Converts minutes to seconds: 2 minutes becomes 120.
                HeatmapConfig.CooldownSeconds = h.CooldownMinutes * 60f;
                HeatmapConfig.NotifyRadiusMeters = h.NotifyRadiusMeters;
                HeatmapConfig.TickIntervalSeconds = h.TickIntervalSeconds;
                HeatmapConfig.DecayDelaySeconds = h.DecayDelaySeconds;
                HeatmapConfig.EscortZombieCount = h.EscortZombieCount;
            }
            catch { }

            try
            {
                // Kept in its own try so that a failure here leaves the heatmap values already
                // copied.
                var s = SylanoCustomZombieSpawner.SpawnDebugPatcher.Settings.StormEvents;
                HeatmapConfig.StormEnabled = s.Enabled;
                HeatmapConfig.StormHeatmapEnabled = s.HeatmapEnabled;
                HeatmapConfig.StormHeatmapEscalationLevel = s.HeatmapEscalationLevel;
            }
            catch { }

            // The int casts truncate: a 90-second cooldown logs as 1 min, and a 37.9 m radius logs
            // as 37.
            Debug.Log(string.Format(
                "[AEC-Events] Active (Biome Heatmap). gain={0}%/kill decay={1}%/min warn={2}% cooldown={3}min notify={4}m.",
                HeatmapConfig.KillHeatGainPercent, HeatmapConfig.HeatDecayPerMinute,
                HeatmapConfig.WarnHeatPercent,
                (int)(HeatmapConfig.CooldownSeconds / 60f), (int)HeatmapConfig.NotifyRadiusMeters));
        }
    }
}
