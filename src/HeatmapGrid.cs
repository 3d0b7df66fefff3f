/*
 * Tracks a heat percentage and a hazard level for each biome and turns sustained zombie kills into
 * boss spawns. RecordKill resolves the kill position to a biome name and adds heat to that biome's
 * HeatmapCell. Tick then runs, in order, the daily reset, queued cooler block removals, storm
 * escalation, heat decay and hazard downgrades, and queues boss events. Those events fire after
 * the lock is released, and ActiveBossEntityId is set to int.MinValue in the meantime as a
 * "spawning" marker. Level and tier changes are copied into SpawnDebugPatcher's dictionaries and
 * announced in world chat through reflection. The _sync lock guards the biome dictionary and every
 * cell field.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using SylanoCustomZombieSpawner;
using UnityEngine;

namespace ZalriRen
{
    // ── BiomeHeatmap = global per-biome escalation controller ───────────────
    internal static class HeatmapGrid
    {
        /// <summary>
        /// Real seconds without a kill before a biome at 0% heat may drop one hazard level.
        /// </summary>
        private const float HazardDowngradeNoKillWindowSeconds = 300f;
        /// <summary>
        /// Only players with at least this game stage are chosen as boss targets. When no player in
        /// the biome qualifies, the level still rises but no boss spawns.
        /// </summary>
        private const int MinPlayerGameStageForBossTarget = 600;
        /// <summary>
        /// World time counts 24000 ticks per day, which is 1000 ticks per hour, so the reset window
        /// below runs from 04:00 to 05:00.
        /// </summary>
        private const ulong WorldTicksPerDay = 24000UL;
        /// <summary>
        /// The reset window is the half-open range [4000, 5000) of each day. For example, worldTime
        /// 52500 gives day 2 and timeOfDay 4500, which falls inside the window.
        /// </summary>
        private const ulong DailyResetHourStart = 4000UL;
        private const ulong DailyResetHourEnd = 5000UL;

        // biome name → live heat cell (plain Dictionary, always accessed inside lock)
        private static readonly Dictionary<string, HeatmapCell> _biomes =
            new Dictionary<string, HeatmapCell>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every read or write of _biomes and of any HeatmapCell field must hold this lock.
        /// </summary>
        private static readonly object _sync = new object();

        // Coolers
        private static readonly ConcurrentQueue<Vector3i> _pendingCoolerRemovals =
            new ConcurrentQueue<Vector3i>();

        // Daily reset tracking
        private static long _lastDailyResetDay = -1;

        /// <summary>
        /// Stored so that loading a different World clears _lastDailyResetDay, which lets the new
        /// world reset on its own day count.
        /// </summary>
        private static World _lastDailyResetWorld;

        /// <summary>
        /// Used only for the random angle and distance of boss spawn positions.
        /// </summary>
        private static readonly System.Random _rng = new System.Random(Environment.TickCount);

        // ── Biome lookup via reflection ───────────────────────────────────────
        private static string GetBiomeNameAt(World world, int x, int z)
        {
            // Calls the world's GetBiome(int, int) through reflection on every call, without
            // caching. It returns the first non-empty name member, lowercased, or the biome's
            // ToString text. Any missing method, null biome or exception gives "unknown", so all
            // unresolved positions share one "unknown" cell.
            try
            {
                var getBiome = world.GetType().GetMethod(
                    "GetBiome",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { typeof(int), typeof(int) }, null);
                if (getBiome == null) return "unknown";
                var biome = getBiome.Invoke(world, new object[] { x, z });
                if (biome == null) return "unknown";
                const string fieldName = "m_sBiomeName";
                var biomeType = biome.GetType();
                // The names are tried in this order, with the field checked before the property
                // for each name, and the first non-empty string wins.
                foreach (var memberName in new[] { fieldName, "biomeName", "BiomeName", "name", "Name" })
                {
                    var field = biomeType.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (field != null)
                    {
                        var val = field.GetValue(biome) as string;
                        if (!string.IsNullOrEmpty(val)) return val.ToLowerInvariant();
                    }
                    var prop = biomeType.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (prop != null)
                    {
                        var val = prop.GetValue(biome) as string;
                        if (!string.IsNullOrEmpty(val)) return val.ToLowerInvariant();
                    }
                }
                var txt = biome.ToString();
                // The default ToString returns the type's full name, which would give every biome
                // the same name, so that text is rejected.
                if (!string.IsNullOrEmpty(txt) && txt != biome.GetType().FullName) return txt.ToLowerInvariant();
            }
            catch { }
            return "unknown";
        }

        // Must be called while _sync is held
        private static HeatmapCell GetOrCreate(string biomeName)
        {
            // Caller must already hold _sync. A biome seen for the first time gets a fresh
            // HeatmapCell with its default values.
            HeatmapCell cell;
            if (!_biomes.TryGetValue(biomeName, out cell))
                _biomes[biomeName] = cell = new HeatmapCell();
            return cell;
        }

        /// <summary>
        /// Counts living, non-spectating players and never returns less than 1, including for a
        /// null world, an empty list or an exception. For example, 3 players with one dead gives 2,
        /// and all dead gives 1.
        /// </summary>
        private static int GetOnlinePlayersCount(World world)
        {
            try
            {
                if (world == null) return 1;
                var players = world.GetPlayers();
                if (players == null || players.Count == 0) return 1;
                var count = 0;
                for (var i = 0; i < players.Count; i++)
                {
                    var ep = players[i];
                    if (ep == null || ep.IsDead() || ep.IsSpectator) continue;
                    count++;
                }

                return Math.Max(1, count);
            }
            catch { return 1; }
        }

        /// <summary>
        /// Biomes with no cell report 0%. The lookup ignores case because of the dictionary's
        /// comparer.
        /// </summary>
        internal static float GetBiomeHeatPercent(string biomeName)
        {
            lock (_sync)
            {
                HeatmapCell cell;
                return _biomes.TryGetValue(biomeName, out cell) ? cell.HeatPercent : 0f;
            }
        }

        // ── Core kill recorder ────────────────────────────────────────────────
        internal static void RecordKill(World world, Vector3 worldPos, int killerEntityId = -1)
        {
            // The biome name and player count come from reflection and world calls made before
            // taking the lock, so the lock covers only the cell update.
            var biomeName = GetBiomeNameAt(world, (int)worldPos.x, (int)worldPos.z);
            var onlinePlayers = GetOnlinePlayersCount(world);
            float newHeat;
            lock (_sync)
            {
                var cell = GetOrCreate(biomeName);
                cell.AddKillHeat(onlinePlayers);
                // Real-time seconds, not world time. Tick compares this value with
                // DecayDelaySeconds and with the 300-second downgrade window.
                cell.LastKillTime = Time.realtimeSinceStartup;
                // Only positive ids overwrite the stored killer, so a kill reported without a
                // killer keeps the previous one as the preferred boss target.
                if (killerEntityId > 0) cell.LastKillerEntityId = killerEntityId;
                newHeat = cell.HeatPercent;
            }
            Debug.Log($"[AEC-Events] Kill recorded: biome={biomeName} heat={newHeat:0.0}% killer={killerEntityId} players={onlinePlayers}");
        }

        /// <summary>
        /// Collects living players whose position resolves to the given biome name, compared
        /// without regard to case. Spectators are not filtered out here. An exception returns
        /// whatever was collected before it.
        /// </summary>
        private static List<EntityAlive> GetPlayersInBiome(World world, string biomeName)
        {
            var result = new List<EntityAlive>();
            try
            {
                var allPlayers = world.GetPlayers();
                if (allPlayers == null) return result;
                for (var i = 0; i < allPlayers.Count; i++)
                {
                    EntityAlive ea = allPlayers[i];
                    if (ea == null || ea.IsDead()) continue;
                    var pos = ea.position;
                    var b = GetBiomeNameAt(world, (int)pos.x, (int)pos.z);
                    if (string.Equals(b, biomeName, StringComparison.OrdinalIgnoreCase))
                        result.Add(ea);
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Maps each entity runtime type to its game-stage field or property. A type with no such
        /// member is stored as null so the search is not repeated.
        /// </summary>
        private static readonly Dictionary<Type, MemberInfo> _gsMemberCache =
            new Dictionary<Type, MemberInfo>();

        /// <summary>
        /// Looks for "gameStage" and then "GameStage", checking the field before the property for
        /// each name. The value is unboxed as int, so a member of another type throws, and that is
        /// caught and reported as false.
        /// </summary>
        private static bool TryGetGS(EntityAlive entity, out int gs)
        {
            gs = 0;
            try
            {
                var t = entity.GetType();
                if (!_gsMemberCache.TryGetValue(t, out var member))
                {
                    member = null;
                    foreach (var n in new[] { "gameStage", "GameStage" })
                    {
                        var f = t.GetField(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (f != null) { member = f; break; }
                        var p = t.GetProperty(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (p != null) { member = p; break; }
                    }
                    _gsMemberCache[t] = member;
                }
                if (member is FieldInfo fi) { gs = (int)fi.GetValue(entity); return true; }
                if (member is PropertyInfo pi) { gs = (int)pi.GetValue(entity); return true; }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// True only for a living, non-spectating EntityPlayer whose game stage is readable and at
        /// least 600. For example, a stage of 599 returns false.
        /// </summary>
        private static bool IsEligibleBossTarget(EntityAlive entity, out int gs)
        {
            gs = 0;
            if (entity == null || entity.IsDead()) return false;
            var player = entity as EntityPlayer;
            if (player == null || player.IsSpectator) return false;
            if (!TryGetGS(entity, out gs)) return false;
            return gs >= MinPlayerGameStageForBossTarget;
        }

        /// <summary>
        /// Returns true at most once per world day, on the first call inside the 04:00–05:00
        /// window. If no Tick lands inside the window that day, no reset happens.
        /// </summary>
        private static bool TryResetAllBiomesAtFourAm(World world)
        {
            if (!ReferenceEquals(_lastDailyResetWorld, world))
            {
                _lastDailyResetWorld = world;
                _lastDailyResetDay = -1;
            }

            var worldTime = world.GetWorldTime();
            // With worldTime 100500: day = 4 and timeOfDay = 4500, so the reset runs unless day 4
            // was already recorded.
            var day = (long)(worldTime / WorldTicksPerDay);
            var timeOfDay = worldTime % WorldTicksPerDay;
            if (timeOfDay < DailyResetHourStart || timeOfDay >= DailyResetHourEnd) return false;
            if (day == _lastDailyResetDay) return false;
            // The day is recorded before the cells are cleared, so later ticks in the same hour
            // return false at the check above.
            _lastDailyResetDay = day;

            // The cells stay in the dictionary and only their values are cleared.
            // ActiveBossEntityId is left unchanged, so a boss still alive remains tracked.
            var now = Time.realtimeSinceStartup;
            int resetCount;
            lock (_sync)
            {
                resetCount = _biomes.Count;
                foreach (var cell in _biomes.Values)
                {
                    cell.HeatPercent = 0f;
                    // Setting the decay clock to now makes the next decay measure from the reset
                    // rather than from before it.
                    cell.LastDecayTime = now;
                    cell.LastKillTime = -1f;
                    cell.LastWarningSentAtLevel = -1;
                    cell.EscalationLevel = 0;
                    cell.BaseBossTier = 0;
                    // float.MinValue puts the last chain start as far in the past as a float
                    // allows.
                    cell.LastChainStartTime = float.MinValue;
                    cell.LastKillerEntityId = -1;
                }
                // The mirrored levels and tiers are cleared under the same lock so they cannot
                // disagree with the zeroed cells.
                SpawnDebugPatcher.BiomeEscalationLevels.Clear();
                SpawnDebugPatcher.BiomeBossTiers.Clear();
            }

            Debug.Log($"[AEC-Events] Daily 04:00 reset: day={day} biomes={resetCount}; all heat percentages and hazard levels returned to 0.");
            return true;
        }

        // ── Per-tick decay + warnings ─────────────────────────────────────────
        internal static void Tick(World world)
        {
            if (world == null) return;
            // On the reset tick nothing else runs. Queued cooler removals wait in the queue until
            // the next Tick.
            if (TryResetAllBiomesAtFourAm(world)) return;
            var onlinePlayers = GetOnlinePlayersCount(world);

            // Process queued cooler removals
            Vector3i toRemove;
            // CoolNeighborhood only enqueues block positions. Each one is replaced with air here,
            // and a failed write is logged without stopping the rest of the queue.
            while (_pendingCoolerRemovals.TryDequeue(out toRemove))
            {
                try { world.SetBlock(toRemove, BlockValue.Air, bNotify: true, bUpdateLight: false); }
                catch (Exception e) { Debug.LogWarning("[AEC-Events] CoolBlock remove error: " + e.Message); }
            }

            // Storm heat: refresh escalation only when none is active
            if (HeatmapConfig.StormEnabled && HeatmapConfig.StormHeatmapEnabled)
            {
                try
                {
                    // Each player standing in an active storm escalates the biome at their
                    // position. Several players in the same biome repeat the call, which changes
                    // nothing further once the level and heat have been set.
                    var players = world.GetPlayers();
                    if (players != null)
                    {
                        for (var i = 0; i < players.Count; i++)
                        {
                            var player = players[i];
                            if (player == null || player.IsDead()) continue;
                            if (!SpawnDebugPatcher.IsStormActive(player.position)) continue;
                            var pBiome = GetBiomeNameAt(world, (int)player.position.x, (int)player.position.z);
                            lock (_sync) { ApplyStormEscalation(GetOrCreate(pBiome), pBiome); }
                        }
                    }
                }
                catch { }
            }

            // Decay loop
            List<(string biome, HeatmapCell cell, int escLevelForBoss)> bossEvents = null;
            // Boss events are gathered under the lock and fired after it is released.
            // FireBossEvent calls world and spawn code and takes _sync on its own for each cell
            // update.
            var now = Time.realtimeSinceStartup;
            lock (_sync)
            {
                foreach (var kvp in _biomes)
                {
                    var biome = kvp.Key;
                    var cell = kvp.Value;

                    // Validate boss alive
                    if (cell.ActiveBossEntityId > 0)
                    {
                        try
                        {
                            // A boss that is gone, not an EntityAlive, or dead frees the biome for
                            // the next boss. The int.MinValue spawning marker is not greater than
                            // 0, so it skips this check.
                            var ent = world.GetEntity(cell.ActiveBossEntityId);
                            if (ent == null || !(ent is EntityAlive ea) || ea.IsDead())
                                cell.ActiveBossEntityId = -1;
                        }
                        catch { cell.ActiveBossEntityId = -1; }
                    }

                    // Decay
                    var elapsed = cell.LastDecayTime < 0f ? 0f : now - cell.LastDecayTime;
                    // The decay clock advances on every tick, even while decay is blocked. Once
                    // the kill delay has passed, only the time since the previous tick is decayed,
                    // not the whole blocked period. The first tick for a new cell, with
                    // LastDecayTime at -1, decays nothing.
                    cell.LastDecayTime = now;
                    // A cell at 100% is never decayed, so it stays full until the boss check below
                    // consumes it.
                    if (elapsed > 0f && cell.HeatPercent < 100f)
                    {
                        // Decay is allowed when the biome has no kill on record or when
                        // DecayDelaySeconds have passed since the last kill.
                        var canDecay = cell.LastKillTime < 0f ||
                                       (now - cell.LastKillTime) >= HeatmapConfig.DecayDelaySeconds;
                        if (canDecay)
                            cell.ApplyDecay(elapsed, onlinePlayers);
                    }

                    // No sustained kills: downgrade one hazard level at a time by
                    // starting anew at the previous level with 99% heat.
                    var noSustainedKills = cell.LastKillTime < 0f ||
                                           (now - cell.LastKillTime) >= HazardDowngradeNoKillWindowSeconds;
                    // Example: level 3, heat 0, no boss, last kill 400 s ago. The level drops to
                    // 2, the tier is recomputed for level 2, and heat restarts at 99%. That heat
                    // must decay back to 0 before level 1 is reached, so each step down takes a
                    // full decay from 99%.
                    if (cell.ActiveBossEntityId == -1 &&
                        cell.EscalationLevel > 0 &&
                        cell.HeatPercent <= 0f &&
                        noSustainedKills)
                    {
                        var fromLevel = cell.EscalationLevel;
                        var toLevel = Math.Max(0, fromLevel - 1);
                        var toBossTier = toLevel > 0
                            ? HeatmapCell.BossTierFromHazardLevel(toLevel)
                            : 0;
                        cell.EscalationLevel = toLevel;
                        cell.BaseBossTier = toBossTier;
                        cell.HeatPercent = toLevel > 0 ? 99f : 0f;
                        cell.LastDecayTime = now;
                        // Capping the last warning level at the new level lets warnings for the
                        // lower levels be sent again.
                        cell.LastWarningSentAtLevel = Math.Min(cell.LastWarningSentAtLevel, toLevel);
                        // Mirrored level is updated even when it reaches 0. The tier entry is
                        // removed at level 0 instead of being stored as 0.
                        SpawnDebugPatcher.BiomeEscalationLevels[biome] = toLevel;
                        if (toBossTier > 0)
                            SpawnDebugPatcher.BiomeBossTiers[biome] = toBossTier;
                        else
                            SpawnDebugPatcher.BiomeBossTiers.TryRemove(biome, out _);

                        Debug.Log($"[AEC-Events] Biome '{biome}' hazard decayed {fromLevel}->{toLevel} at 0% heat.");
                        BroadcastHazardDecrease(biome, fromLevel, toLevel);
                    }

                    // Cells at 0% heat cannot trigger a boss, so they skip the check below.
                    if (cell.HeatPercent <= 0f) continue;

                    // Boss event: fire when heat hits 100% and no active boss
                    if (cell.ActiveBossEntityId == -1 &&
                        (cell.EscalationLevel != 0 || !cell.IsChainCooldownActive()) &&
                        cell.HeatPercent >= 100f)
                    {
                        // At level 0 a boss needs the chain cooldown to be inactive, while higher
                        // levels ignore the cooldown. LastChainStartTime is set only when a chain
                        // starts from level 0.
                        if (bossEvents == null) bossEvents = new List<(string, HeatmapCell, int)>();
                        bossEvents.Add((biome, cell, cell.EscalationLevel));
                        // Setting int.MinValue blocks a second event for this biome until
                        // FireBossEvent replaces the marker with an entity id or -1.
                        // GetLocalStatus shows this value as "spawning...".
                        cell.ActiveBossEntityId = int.MinValue;
                        cell.HeatPercent = 0f;
                        cell.LastDecayTime = now;
                        if (cell.EscalationLevel == 0)
                            cell.LastChainStartTime = now;
                        cell.LastWarningSentAtLevel = cell.EscalationLevel;
                    }
                }
            }

            if (bossEvents == null) return;
            // Each event uses the level captured when it was queued, not the cell's current level.
            foreach (var (biome, cell, levelToFire) in bossEvents)
                FireBossEvent(world, biome, cell, levelToFire);
        }

        // ── Storm escalation ──────────────────────────────────────────────────
        private static void ApplyStormEscalation(HeatmapCell cell, string biomeName)
        {
            // Skips biomes with a live boss or a pending spawn (int.MinValue), biomes already
            // above the storm level, and level-0 biomes in chain cooldown. After these checks the
            // cell's level equals the target level, which is also mirrored.
            if (cell.ActiveBossEntityId != -1) return;
            var prevLevel = cell.EscalationLevel;

            var targetLevel = HeatmapConfig.StormHeatmapEscalationLevel;
            if (cell.EscalationLevel > targetLevel) return;
            if (cell.EscalationLevel == 0 && cell.IsChainCooldownActive()) return;

            if (targetLevel > 0 && cell.EscalationLevel < targetLevel)
                cell.EscalationLevel = targetLevel;
            SpawnDebugPatcher.BiomeEscalationLevels[biomeName] = targetLevel;

            if (cell.HeatPercent < 100f)
            {
                // Storm handling runs before the decay loop in Tick, so 100% heat here queues a
                // boss event in the same Tick.
                cell.HeatPercent = 100f;
                Debug.Log($"[AEC-Events] Storm: biome '{biomeName}' escalated to level {targetLevel}, heat 100%");
            }

            // Announced only when the storm actually raises the level.
            if (targetLevel > prevLevel)
                BroadcastHazardIncrease(biomeName, prevLevel, targetLevel);
        }

        // ── Fire real vanilla boss event ──────────────────────────────────────
        private static void FireBossEvent(World world, string biomeName, HeatmapCell cell, int levelToFire)
        {
            // Chooses a target player in the biome, spawns a boss 25–50 m away, and raises the
            // hazard level by one. If no player is present, it hands the event back by setting
            // heat to 99% and clearing the marker. If there is no eligible target or the spawn
            // fails, the level rises with no boss. Any exception clears the spawning marker.
            try
            {
                // Find a player in this biome RIGHT NOW
                var playersInBiome = GetPlayersInBiome(world, biomeName);

                // Heat at 99% sits below the 100% threshold, so another event waits for heat to
                // reach 100% again while decay may lower it. The marker is cleared only if it is
                // still int.MinValue.
                if (playersInBiome.Count == 0)
                {
                    // No players in biome—restore 99% and retry next tick
                    lock (_sync)
                    {
                        if (cell.ActiveBossEntityId == int.MinValue)
                        { cell.ActiveBossEntityId = -1; cell.HeatPercent = 99f; }
                    }
                    Debug.Log($"[AEC-Events] Biome '{biomeName}' at 100% but no players present -- holding at 99% until arrival.");
                    return;
                }

                // Prefer the last player who made a kill in this biome
                EntityAlive target = null;
                // The last killer is chosen only if still alive, eligible by game stage, and
                // standing in this biome. A living killer below the stage threshold is only
                // logged.
                if (cell.LastKillerEntityId > 0)
                {
                    try
                    {
                        var killer = world.GetEntity(cell.LastKillerEntityId) as EntityAlive;
                        if (killer != null && !killer.IsDead() &&
                            IsEligibleBossTarget(killer, out _) &&
                            string.Equals(GetBiomeNameAt(world, (int)killer.position.x, (int)killer.position.z),
                                          biomeName, StringComparison.OrdinalIgnoreCase))
                        {
                            target = killer;
                            Debug.Log($"[AEC-Events] Boss target: last killer entityId={cell.LastKillerEntityId} biome='{biomeName}'");
                        }
                        else if (killer != null && !killer.IsDead() && TryGetGS(killer, out var killerGs) && killerGs < MinPlayerGameStageForBossTarget)
                        {
                            Debug.Log($"[AEC-Events] Boss target skipped: last killer entityId={cell.LastKillerEntityId} gs={killerGs} < {MinPlayerGameStageForBossTarget}");
                        }
                    }
                    catch { }
                }
                // Fallback: highest GS player in biome
                if (target == null)
                {
                    // Keeps the eligible player with the highest game stage. On equal stages the
                    // earlier player in the list stays.
                    foreach (var p in playersInBiome)
                    {
                        if (!IsEligibleBossTarget(p, out var pGs)) continue;
                        TryGetGS(target, out var targetGs);
                        if (target == null || pGs > targetGs) target = p;
                    }
                    if (target == null)
                    {
                        // Newbie protection: the level still rises by one, up to 5, and heat
                        // restarts at 0% without a boss. At level 5 the new level is also 5, so
                        // the broadcast below returns without announcing.
                        var skippedLevel = Math.Min(levelToFire + 1, 5);
                        lock (_sync)
                        {
                            cell.ActiveBossEntityId = -1;
                            cell.EscalationLevel = skippedLevel;
                            cell.HeatPercent = 0f;
                            cell.LastDecayTime = Time.realtimeSinceStartup;
                        }

                        // Mirrors are written outside the lock. A tier of 0 leaves the existing
                        // tier entry untouched.
                        SpawnDebugPatcher.BiomeEscalationLevels[biomeName] = skippedLevel;
                        var skippedTier = HeatmapCell.BossTierFromHazardLevel(skippedLevel);
                        if (skippedTier > 0)
                            SpawnDebugPatcher.BiomeBossTiers[biomeName] = skippedTier;

                        BroadcastHazardIncrease(biomeName, levelToFire, skippedLevel);
                        Debug.Log($"[AEC-Events] Biome boss skipped for newbie protection: biome='{biomeName}' escLvl={levelToFire}->{skippedLevel} no player GS>={MinPlayerGameStageForBossTarget} present.");
                        return;
                    }
                }

                // Resolve GS
                var gs = 0;
                // A game stage that is unreadable or below 1 is replaced by 500 for boss
                // selection.
                if (!TryGetGS(target, out gs) || gs < 1) gs = 500;

                // Spawn position: random angle, 25–50m from player's feet
                var angle = (float)(_rng.NextDouble() * Math.PI * 2.0);
                // Polar offset around the target: an angle in [0, 2π) and a distance in [25, 50).
                // For example, angle 0 and distance 30 places the boss 30 m along +x.
                var dist = 25f + (float)(_rng.NextDouble() * 25f);
                var spawnX = target.position.x + (float)Math.Cos(angle) * dist;
                var spawnZ = target.position.z + (float)Math.Sin(angle) * dist;
                // Start 1.5m above the terrain height at (x,z).
                float terrainY;
                // Terrain height is read at the truncated spawn coordinates. On failure the
                // target's own height is used instead.
                try { terrainY = world.GetTerrainHeight((int)spawnX, (int)spawnZ); }
                catch { terrainY = target.position.y; }
                var spawnPos = new Vector3(spawnX, terrainY + 1.5f, spawnZ);

                // The boss tier is the one for the next hazard level, capped at level 5.
                var absTier = HeatmapCell.BossTierFromHazardLevel(Math.Min(levelToFire + 1, 5));

                // Call SpawnDebugPatcher to select a real zombie by spawn-rule distribution.
                if (!SpawnDebugPatcher.TrySpawnEventBossForHeatmap(
                        spawnPos, gs, absTier, out var bossName, out var entityId, out var selectedTier))
                {
                    // Spawn failed (no matching rules, or spawn error).
                    // Advance the hazard level without a boss and restart at 0% heat.
                    var fallbackLevel = Math.Min(levelToFire + 1, 5);
                    // Same outcome as the newbie-protection path: the level rises up to 5, heat
                    // restarts at 0%, and no boss is tracked.
                    lock (_sync)
                    {
                        cell.ActiveBossEntityId = -1;
                        cell.EscalationLevel = fallbackLevel;
                        cell.HeatPercent = 0f;
                        cell.LastDecayTime = Time.realtimeSinceStartup;
                    }
                    SpawnDebugPatcher.BiomeEscalationLevels[biomeName] = fallbackLevel;
                    var fallbackTier = HeatmapCell.BossTierFromHazardLevel(fallbackLevel);
                    if (fallbackTier > 0)
                        SpawnDebugPatcher.BiomeBossTiers[biomeName] = fallbackTier;
                    BroadcastHazardIncrease(biomeName, levelToFire, fallbackLevel);
                    Debug.LogWarning($"[AEC-Events] Biome boss FAILED (no spawn_rules match) biome='{biomeName}' escLvl={levelToFire}->{fallbackLevel} absTier={absTier} gs={gs} — hazard level advanced without boss");
                    return;
                }

                // Boss spawned successfully; the level rises by one, up to 5.
                var spawnedLevel = Math.Min(levelToFire + 1, 5);
                lock (_sync)
                {
                    // The spawned entity id replaces the marker, so Tick's alive check decides
                    // when the next boss may come.
                    cell.ActiveBossEntityId = entityId;
                    cell.EscalationLevel = spawnedLevel;
                    cell.BaseBossTier = absTier;
                }

                SpawnDebugPatcher.BiomeEscalationLevels[biomeName] = spawnedLevel;
                // The mirror holds the tier the spawner actually chose, while BaseBossTier keeps
                // the requested tier.
                SpawnDebugPatcher.BiomeBossTiers[biomeName] = selectedTier;

                BroadcastHazardIncrease(biomeName, levelToFire, spawnedLevel);


                // Escorts spawn around the boss position, not around the player.
                if (HeatmapConfig.EscortZombieCount > 0)
                    SpawnDebugPatcher.SpawnHeatmapEscortZombies(spawnPos, gs, selectedTier, HeatmapConfig.EscortZombieCount);

                Debug.Log($"[AEC-Events] ★ Biome boss spawned! biome='{biomeName}' escLvl={levelToFire} boss={bossName} tier={selectedTier} gs={gs} entityId={entityId} playerAt=({target.position.x:0},{target.position.z:0}) bossAt=({spawnPos.x:0},{spawnPos.z:0})");
            }
            catch (Exception e)
            {
                // Only a still-pending marker is cleared, so a boss id already stored before the
                // exception stays tracked.
                lock (_sync) { if (cell.ActiveBossEntityId == int.MinValue) cell.ActiveBossEntityId = -1; }
                Debug.LogWarning("[AEC-Events] FireBossEvent error: " + e.Message);
            }
        }

        // ── Status display ────────────────────────────────────────────────────
        internal static string GetLocalStatus(Vector3 playerPos, int radiusCells = 3)
        {
            // Builds one line of config values plus one line per biome with heat, a level, a tier
            // or a boss. Mirrored level and tier values from SpawnDebugPatcher take priority over
            // the cell's own fields.
            var sb = new StringBuilder();
            sb.AppendLine($"[AEC-BiomeHeatmap] Gain={HeatmapConfig.KillHeatGainPercent}%/kill | Decay={HeatmapConfig.HeatDecayPerMinute}%/min | Warn={HeatmapConfig.WarnHeatPercent}% | Cooldown={(int)(HeatmapConfig.CooldownSeconds / 60f)}min");

            var shown = 0;
            lock (_sync)
            {
                foreach (var kvp in _biomes)
                {
                    var biome = kvp.Key;
                    var cell = kvp.Value;
                    if (!SpawnDebugPatcher.BiomeEscalationLevels.TryGetValue(biome, out var escLvl))
                        escLvl = cell.EscalationLevel;
                    if (!SpawnDebugPatcher.BiomeBossTiers.TryGetValue(biome, out var bossTier))
                        bossTier = cell.BaseBossTier;
                    if (cell.HeatPercent <= 0f && escLvl == 0 && bossTier == 0 && cell.ActiveBossEntityId == -1)
                        continue;

                    var bossStatus = cell.ActiveBossEntityId == -1 ? "none" :
                                     cell.ActiveBossEntityId == int.MinValue ? "spawning..." :
                                     "alive (id=" + cell.ActiveBossEntityId + ")";
                    // Shows remaining cooldown seconds. For example, with CooldownSeconds 600 and
                    // a chain started 450 s ago, it shows "cd 150s".
                    var chainStatus = cell.IsChainCooldownActive() ? $"cd {(int)(HeatmapConfig.CooldownSeconds - (Time.realtimeSinceStartup - cell.LastChainStartTime))}s" : "ready";
                    sb.AppendLine($"  [{biome}] heat={cell.HeatPercent:0.0}%  escLvl={escLvl}  baseTier={bossTier}  boss={bossStatus}  chain={chainStatus}");
                    shown++;
                }
            }
            if (shown == 0)
                sb.AppendLine("  (no active biome data)");
            return sb.ToString().TrimEnd();
        }

        // ── Set biome heat to match a kill count ──────────────────────────────
        internal static string ForceSetBiomeKills(World world, Vector3 playerPos, int killCount)
        {
            // Sets heat to killCount × KillHeatGainPercent, capped at 100%. For example, a gain of
            // 5 with 30 kills gives 150, so heat becomes 100. LastKillTime is not touched, so
            // decay is not delayed.
            if (killCount < 0) return "[AEC] Kill count must be >= 0.";
            var biome = GetBiomeNameAt(world, (int)playerPos.x, (int)playerPos.z);
            float heat;
            lock (_sync)
            {
                var cell = GetOrCreate(biome);
                heat = cell.HeatPercent = Math.Min(100f, killCount * HeatmapConfig.KillHeatGainPercent);
            }
            return $"[AEC] Biome '{biome}' heat set to {heat:0.0}% ({killCount} kills eq).";
        }

        internal static string ForceSetCellKills(Vector3 worldPos, int killCount)
        {
            // Uses the current GameManager world and returns a message instead of throwing when no
            // world is loaded.
            var gm = GameManager.Instance; var world = gm != null ? gm.World : null;
            if (world == null) return "[AEC] World not loaded.";
            return ForceSetBiomeKills(world, worldPos, killCount);
        }

        // ── Biome reset (heat + escalation) ───────────────────────────────────
        internal static string ResetBiome(World world, Vector3 playerPos)
        {
            // Clears heat, boss, level, tier, chain and warning state for the biome at the
            // position. LastKillTime and LastKillerEntityId are kept, and a decay clock of -1
            // makes the next Tick decay nothing.
            var biome = GetBiomeNameAt(world, (int)playerPos.x, (int)playerPos.z);
            lock (_sync)
            {
                if (!_biomes.TryGetValue(biome, out var cell))
                    return $"[AEC] Biome '{biome}' has no data.";
                cell.HeatPercent = 0f;
                cell.LastDecayTime = -1f;
                cell.ActiveBossEntityId = -1;
                cell.EscalationLevel = 0;
                cell.BaseBossTier = 0;
                cell.LastChainStartTime = float.MinValue;
                cell.LastWarningSentAtLevel = -1;
            }
            // Mirrored entries are removed rather than set to 0, so GetLocalStatus falls back to
            // the cell's zeroed values.
            SpawnDebugPatcher.BiomeEscalationLevels.TryRemove(biome, out _);
            SpawnDebugPatcher.BiomeBossTiers.TryRemove(biome, out _);
            return $"[AEC] Biome '{biome}' fully reset.";
        }

        internal static string ResetCell(Vector3 worldPos)
        {
            var gm = GameManager.Instance; var world = gm != null ? gm.World : null;
            if (world == null) return "[AEC] World not loaded.";
            return ResetBiome(world, worldPos);
        }

        // ── Cooler actions ────────────────────────────────────────────────────
        internal static void CoolNeighborhood(Vector3 worldPos, Vector3i blockPos, float reductionPercent = 50f)
        {
            // Heat drops by the given percent, floored at 0, only for a biome that already has a
            // cell. The block position is queued for removal by Tick in every case. Without a
            // world the biome name is "unknown".
            var gm = GameManager.Instance; var world = gm != null ? gm.World : null;
            var biome = world != null ? GetBiomeNameAt(world, (int)worldPos.x, (int)worldPos.z) : "unknown";
            lock (_sync)
            {
                if (_biomes.TryGetValue(biome, out var cell))
                    cell.HeatPercent = Math.Max(0f, cell.HeatPercent - reductionPercent);
            }
            _pendingCoolerRemovals.Enqueue(blockPos);
            Debug.Log($"[AEC-Events] Cooler placed at {blockPos} => biome '{biome}' heat -{reductionPercent}%.");
        }


        /// <summary>
        /// Replaces underscores with spaces. Null or blank input gives "Unknown".
        /// </summary>
        private static string FormatBiomeLabel(string biome)
        {
            if (string.IsNullOrWhiteSpace(biome)) return "Unknown";
            return biome.Replace("_", " ");
        }

        // Centralized broadcast for hazard level increase.
        private static void BroadcastHazardIncrease(string biome, int fromLevel, int toLevel)
        {
            // Announces only rises. An equal or lower level returns without sending.
            if (toLevel <= fromLevel) return;

            // Localized name and detail come from SpawnDebugPatcher with English fallbacks. The
            // array lists placeholder names and values in pairs, and the bracketed color tags
            // color the two level numbers.
            var eventName = SpawnDebugPatcher.PublicGetEventLocalization("event_name.hazard_increase", "Hazard increase");
            var eventDetail = SpawnDebugPatcher.PublicFormatEventLocalization(
                "event_detail.hazard_increase",
                "survivors have raised the danger level from [FFAA00]{fromLevel}[-] to [FF0000]{toLevel}[-] by making too much noise. The area is unstable; waiting for danger to drop is the safest choice for everyone.",
                new[] { "fromLevel", fromLevel.ToString(), "toLevel", toLevel.ToString() });

            BroadcastWorldChat(SpawnDebugPatcher.PublicFormatAiEventMessage(FormatBiomeLabel(biome), eventName, eventDetail, "FF7A00"));
        }

        // Centralized broadcast for hazard level decrease.
        private static void BroadcastHazardDecrease(string biome, int fromLevel, int toLevel)
        {
            // Announces only drops. An equal or higher level returns without sending.
            if (toLevel >= fromLevel) return;

            var eventName = SpawnDebugPatcher.PublicGetEventLocalization("event_name.hazard_decrease", "Hazard decrease");
            var eventDetail = SpawnDebugPatcher.PublicFormatEventLocalization(
                "event_detail.hazard_decrease",
                "danger has decreased from [FFAA00]{fromLevel}[-] to [A5D6A7]{toLevel}[-]. The most dangerous zombies are leaving the area.",
                new[] { "fromLevel", fromLevel.ToString(), "toLevel", toLevel.ToString() });

            BroadcastWorldChat(SpawnDebugPatcher.PublicFormatAiEventMessage(FormatBiomeLabel(biome), eventName, eventDetail, "4FC3F7"));
        }

        // Global chat broadcast
        private static void BroadcastWorldChat(string message)
        {
            // The console "say" command is used only when no matching GameManager chat method was
            // found or invoking it threw.
            if (!TryBroadcastViaGameManager(message))
                TryBroadcastViaConsoleSay(message);
        }

        /// <summary>
        /// Calls the first instance method named GameMessageServer or ChatMessageServer whose last
        /// parameter is a string, passing the message there. The other parameters get an empty
        /// string, -1 for int, false for bool, the default for other value types, or null. Returns
        /// true after that single call.
        /// </summary>
        private static bool TryBroadcastViaGameManager(string message)
        {
            try
            {
                var gm = GameManager.Instance;
                if (gm == null) return false;
                var methods = gm.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                foreach (var m in methods)
                {
                    if (!string.Equals(m.Name, "GameMessageServer", StringComparison.Ordinal) &&
                        !string.Equals(m.Name, "ChatMessageServer", StringComparison.Ordinal))
                        continue;
                    var ps = m.GetParameters();
                    if (ps.Length == 0 || ps[ps.Length - 1].ParameterType != typeof(string)) continue;
                    var args = new object[ps.Length];
                    for (var i = 0; i < ps.Length; i++)
                    {
                        var pt = ps[i].ParameterType;
                        if (i == ps.Length - 1) args[i] = message;
                        else if (pt == typeof(string)) args[i] = string.Empty;
                        else if (pt == typeof(int)) args[i] = -1;
                        else if (pt == typeof(bool)) args[i] = false;
                        else if (pt.IsValueType) args[i] = Activator.CreateInstance(pt);
                        else args[i] = null;
                    }
                    m.Invoke(gm, args);
                    return true;
                }
            }
            catch { }
            return false;
        }

        private static bool TryBroadcastViaConsoleSay(string message)
        {
            try
            {
                object sdtd = SdtdConsole.Instance;
                if (sdtd == null) return false;
                // Double quotes in the message become apostrophes so the whole text stays one
                // quoted argument of "say".
                var cmd = "say \"" + message.Replace("\"", "'") + "\"";
                var methods = sdtd.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                foreach (var m in methods)
                {
                    if (!string.Equals(m.Name, "ExecuteSync", StringComparison.Ordinal) &&
                        !string.Equals(m.Name, "ExecuteCommand", StringComparison.Ordinal))
                        continue;
                    var ps = m.GetParameters();
                    // The first parameter must be a string because it receives the command text.
                    // The remaining parameters get false, default values or null.
                    if (ps.Length == 0 || ps[0].ParameterType != typeof(string)) continue;
                    var args = new object[ps.Length];
                    args[0] = cmd;
                    for (var i = 1; i < ps.Length; i++)
                    {
                        var pt = ps[i].ParameterType;
                        if (pt == typeof(bool)) args[i] = false;
                        else if (pt.IsValueType) args[i] = Activator.CreateInstance(pt);
                        else args[i] = null;
                    }
                    m.Invoke(sdtd, args);
                    return true;
                }
            }
            catch { }
            return false;
        }
    }
}
