/*
 * Harmony hooks wrap the map's entity-restore step. A prefix sets a thread-static flag and zeroes
 * a counter. While that flag is set, a prefix on the map's per-area traversal invalidation returns
 * false and counts each skipped call. A finalizer clears the flag and, if anything was skipped,
 * invalidates the map data cache's traversal once over the whole map bounds and rebuilds the
 * regions once. SelfCheck then scans navigation-blocking entities for walkable tiles and logs the
 * result.
 */
using System;
using HarmonyLib;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;

namespace AshPatches;

/// <summary>
/// Makes loading a map with many entities fast.
///
/// While <c>Map.LoadSpawnedEntities</c> restores entities, each restored entity invalidates the
/// map's traversal data again. This skips those per-entity rebuilds for the duration of the load,
/// refreshes traversal once for the whole map afterwards, and then checks that no navigation
/// obstacle was left walkable.
/// </summary>
internal static class MountainLoadFix
{
    /// Measurement control: RENRIMEX_PATCHES_CONTROL=skip-refresh turns the refresh after the load off.
    private static readonly bool ControlSkipRefresh =
        Environment.GetEnvironmentVariable("RENRIMEX_PATCHES_CONTROL") == "skip-refresh";

    /// <summary>
    /// Reads the map's private traversal flag; when it is off, the finalizer leaves traversal
    /// alone.
    /// </summary>
    private static readonly AccessTools.FieldRef<Map, bool> IsTraversalEnabled =
        AccessTools.FieldRefAccess<Map, bool>("isTraversalEnabled");

    /// <summary>
    /// _inLoad is per thread, so only invalidations raised on the loading thread are skipped.
    /// _skipped is reset by LoadPrefix at the start of each load.
    /// </summary>
    [ThreadStatic] private static bool _inLoad;
    private static int _skipped;

    internal static void Apply(Harmony harmony)
    {
        var load = AccessTools.Method(typeof(Map), "LoadSpawnedEntities");
        // The map's per-area invalidation is suppressed during the load; the refresh in
        // LoadFinalizer produces one rebuild for the whole map.
        var invalidateMap = AccessTools.Method(typeof(Map), "InvalidateTraversal",
            new[] { typeof(AabbI) });
        var regenerateAll = AccessTools.Method(typeof(RegionManager), "RegenerateAll");
        var invalidateCache = AccessTools.Method(typeof(MapDataCache), nameof(MapDataCache.InvalidateTraversal));
        // All four methods must exist or nothing is patched, leaving loads as the game does them.
        if (load == null || invalidateMap == null || regenerateAll == null || invalidateCache == null)
        {
            PatchesMod.Log("mountain load fix: ✗ NOT applied — the game code it depends on has changed. Loads are unchanged (slow on mountain maps), nothing is broken.");
            return;
        }
        harmony.Patch(load,
            prefix: new HarmonyMethod(typeof(MountainLoadFix), nameof(LoadPrefix)),
            finalizer: new HarmonyMethod(typeof(MountainLoadFix), nameof(LoadFinalizer)));
        harmony.Patch(invalidateMap,
            prefix: new HarmonyMethod(typeof(MountainLoadFix), nameof(InvalidatePrefix)));
        PatchesMod.Log("mountain load fix: applied" + (ControlSkipRefresh ? " — ⚠ CONTROL MODE skip-refresh (test only)" : ""));
    }

    private static void LoadPrefix()
    {
        _inLoad = true;
        _skipped = 0;
    }

    /// <summary>
    /// Runs before <see cref="Map"/>'s per-area traversal invalidation. While entities are being
    /// restored it skips the rebuild and counts it; <see cref="LoadFinalizer"/> produces one
    /// rebuild afterwards.
    /// </summary>
    private static bool InvalidatePrefix()
    {
        if (!_inLoad) return true;
        _skipped++;
        // Returning false stops Harmony from running the original invalidation.
        return false;
    }

    private static Exception LoadFinalizer(Map __instance, Exception __exception)
    {
        _inLoad = false;
        // Nothing skipped means traversal was never left stale, so neither the refresh nor the
        // self-check runs.
        if (_skipped == 0) return __exception;
        try
        {
            var refreshed = false;
            if (!ControlSkipRefresh && IsTraversalEnabled(__instance))
            {
                // The bounds are copied into a local because the cache takes them by ref.
                var bounds = __instance.Data.BoundsAabbI;
                __instance.MapDataCache.InvalidateTraversal(ref bounds);
                __instance.RegionManager.RegenerateAll();
                refreshed = true;
            }
            PatchesMod.Log($"mountain load fix: skipped {_skipped} per-entity rebuilds; " +
                           (refreshed ? "traversal refreshed once for the whole map"
                                      : "traversal NOT refreshed (" + (ControlSkipRefresh ? "control mode" : "traversal disabled on this map") + ")"));
            SelfCheck(__instance);
        }
        catch (Exception ex)
        {
            // A failed refresh is logged and pushed to Godot's error output but not thrown, so it
            // does not replace the load's own outcome.
            PatchesMod.Log("mountain load fix: ✗ traversal refresh failed: " + ex);
            Godot.GD.PushError("[AshPatches] mountain load fix: traversal refresh failed: " + ex.Message);
        }
        // Harmony rethrows whatever the finalizer returns. Handing back __exception unchanged
        // keeps the load's original failure, or its success when __exception is null.
        return __exception;
    }

    /// <summary>
    /// Checks the result instead of trusting it: for every entity that blocks navigation (walls
    /// excepted), no tile it occupies may be walkable. Logs either way, so a wrong result on some
    /// map is reported rather than silently tolerated.
    /// </summary>
    private static void SelfCheck(Map map)
    {
        var layer = map.MapDataCache.GetTraversableTileTypeLayer();
        int obstacles = 0, occupied = 0, wrongly = 0;
        foreach (var entity in map.GetSpawnedEntities<StaticEntity>())
        {
            // Walls are excluded from the check. For example, 3 obstacles covering 10 tiles with
            // none walkable logs "3 obstacles / 10 tiles — 0 wrongly walkable ✓".
            if (!entity.StaticEntityDec.IsNavigationObstacle || entity is Wall) continue;
            obstacles++;
            foreach (var tile in entity.GetOccupiedTiles())
            {
                occupied++;
                // Walkable is tested by reference against the shared walkable type object.
                if (ReferenceEquals(layer.GetData(tile), TraversableTypeDecOf.Walkable)) wrongly++;
            }
        }
        if (obstacles == 0)
        {
            PatchesMod.Log("mountain load fix: self-check had nothing to check (no obstacles on this map)");
            return;
        }
        var line = $"mountain load fix: self-check {obstacles} obstacles / {occupied} tiles — {wrongly} wrongly walkable";
        PatchesMod.Log(wrongly == 0 ? line + " ✓" : line + " ✗ PATHING IS WRONG ON THIS LOAD");
        if (wrongly > 0) Godot.GD.PushError("[AshPatches] " + line);
    }
}
