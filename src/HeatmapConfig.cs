/*
 * Holds mutable static tuning values. HeatmapCell reads the kill gain, the per-minute decay and
 * the chain cooldown from here on each call, so a change takes effect at the next kill, decay or
 * cooldown check.
 */
namespace ZalriRen
{
    /// <summary>Heatmap runtime values.</summary>
    internal static class HeatmapConfig
    {
        internal static float WarnHeatPercent        = 70f;
        internal static float KillHeatGainPercent    = 0.5f;
        /// <summary>
        /// These are percentage points per minute. ApplyDecay divides by 60 and multiplies by the
        /// elapsed seconds.
        /// </summary>
        internal static float HeatDecayPerMinute     = 1f;
        internal static float CooldownSeconds        = 3600f;
        internal static float NotifyRadiusMeters     = 150f;
        internal static float TickIntervalSeconds    = 10f;
        internal static float DecayDelaySeconds      = 300f;
        internal static int   EscortZombieCount      = 4;
        internal static bool  StormEnabled           = false;
        internal static bool  StormHeatmapEnabled    = true;
        internal static int   StormHeatmapEscalationLevel = 0;
    }
}
