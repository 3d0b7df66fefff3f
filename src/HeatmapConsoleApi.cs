/*
 * Console-facing wrappers that pass a world position to HeatmapGrid and hand back the message
 * string it returns, so command code only has to print the result.
 */
using UnityEngine;

namespace ZalriRen
{
    /// <summary>
    /// Public API for presenting and changing heatmap data from console commands.
    /// </summary>
    public static class HeatmapConsoleApi
    {
        /// <summary>Returns a status string for the area around <paramref name="pos"/>.</summary>
        public static string GetStatus(Vector3 pos, int radiusCells)
        {
            // Unlike the other two methods, this one does not check for a loaded world before it
            // queries the grid.
            return HeatmapGrid.GetLocalStatus(pos, radiusCells);
        }

        /// <summary>Sets kill count for the biome containing <paramref name="pos"/>.</summary>
        public static string SetKills(Vector3 pos, int kills)
        {
            GameManager gm = GameManager.Instance;
            // The manager and its World can each be null. In either case the error string is
            // returned and the grid is never called.
            World world = gm != null ? gm.World : null;
            if (world == null) return "[AEC] World not loaded.";
            return HeatmapGrid.ForceSetBiomeKills(world, pos, kills);
        }

        /// <summary>Resets heat data for the biome containing <paramref name="pos"/>.</summary>
        public static string Reset(Vector3 pos)
        {
            GameManager gm = GameManager.Instance;
            World world = gm != null ? gm.World : null;
            if (world == null) return "[AEC] World not loaded.";
            return HeatmapGrid.ResetBiome(world, pos);
        }
    }
}
