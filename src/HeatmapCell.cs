/*
 * Per-area heat state: kills raise HeatPercent and elapsed time lowers it, with the value clamped
 * between 0 and 100. The other fields hold escalation, warning, boss and chain-timing state. The
 * boss tier comes from a stamped base tier, or else from a GS hint mapped through a fixed
 * threshold table.
 */
namespace ZalriRen
{
    internal sealed class HeatmapCell
    {
        internal float HeatPercent;
        internal float LastDecayTime         = -1f;
        internal float LastKillTime          = -1f;
        internal int   EscalationLevel;
        internal int   BaseBossTier;
        internal int   LastWarningSentAtLevel = -1;
        internal int   ActiveBossEntityId    = -1;
        /// <summary>
        /// Starts at float.MinValue, so the elapsed time in IsChainCooldownActive is huge and no
        /// cooldown reports as active until a chain start is recorded.
        /// </summary>
        internal float LastChainStartTime    = float.MinValue;
        internal int   LastKillerEntityId    = -1;

        internal void AddKillHeat() { AddKillHeat(1); }

        internal void AddKillHeat(int onlinePlayersDivisor)
        {
            // A zero or negative player count is treated as 1. With the default 0.5 gain and 2
            // players, a kill adds 0.25 points, capped at 100.
            int divisor = System.Math.Max(1, onlinePlayersDivisor);
            HeatPercent = System.Math.Min(100f, HeatPercent + (HeatmapConfig.KillHeatGainPercent / divisor));
        }

        internal void ApplyDecay(float dt) { ApplyDecay(dt, 1); }

        internal void ApplyDecay(float dt, int onlinePlayersDivisor)
        {
            // At the default of 1 point per minute, a dt of 30 seconds removes 0.5 points, floored
            // at 0.
            float decayAmount = HeatmapConfig.HeatDecayPerMinute / 60f * dt;
            HeatPercent = System.Math.Max(0f, HeatPercent - decayAmount);
        }

        internal bool IsChainCooldownActive()
        {
            return UnityEngine.Time.realtimeSinceStartup - LastChainStartTime < HeatmapConfig.CooldownSeconds;
        }

        /// <summary>
        /// Returns the absolute boss-tier the next boss would spawn at, given the biome's current
        /// escalation level and baseline; 0 when there is no escalation or no baseline.
        /// </summary>
        internal int GetNextBossAbsoluteTier(int gsHint = 0)
        {
            // Determine baseline: stamped hazard tier takes priority; otherwise infer from GS hint
            int baseTier = BaseBossTier > 0 ? BaseBossTier : TierFromGs(gsHint);

            // Escalation only activates if there's a meaningful baseline + escalation requested.
            if (EscalationLevel == 0 || baseTier == 0) return 0;

            // Example: with BaseBossTier 0 and gsHint 6000 the base is 9, and at escalation level
            // 2 the result is 11.
            return baseTier + EscalationLevel;
        }

        internal static int BossTierFromHazardLevel(int hazardLevel)
        {
            // The level is clamped to the range 1 to 5, so the result is always 3, 6, 9, 12 or 15.
            hazardLevel = System.Math.Max(1, System.Math.Min(5, hazardLevel));
            return hazardLevel * 3;
        }

        internal static int TierFromGs(int gs)
        {
            // Thresholds are checked from highest down, so the first match wins. Below 600 the
            // result is 0, which GetNextBossAbsoluteTier treats as no baseline.
            if (gs >= 25000) return 15;
            if (gs >= 22000) return 14;
            if (gs >= 18000) return 13;
            if (gs >= 14000) return 12;
            if (gs >= 10500) return 11;
            if (gs >= 7500)  return 10;
            if (gs >= 5000)  return 9;
            if (gs >= 3200)  return 8;
            if (gs >= 2000)  return 7;
            if (gs >= 1200)  return 6;
            if (gs >= 600)   return 5;
            return 0;
        }
    }
}
