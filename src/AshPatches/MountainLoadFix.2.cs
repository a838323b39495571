using System;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;
using HarmonyLib;

namespace AshPatches;

/// <summary>
/// Loading a save is slow on large mountain maps, because every spawned entity invalidates
/// the traversal data of its footprint.
///
/// THE FIX. For the duration of Map.LoadSpawnedEntities, Harmony skips the per-spawn
/// Map.InvalidateTraversal call, and a finalizer then refreshes traversal once over the whole
/// map bounds — but only if traversal is enabled on that map — and runs a pathing self-check.
/// </summary>
internal static class MountainLoadFix
{
    /// <summary>
    /// Per thread, so InvalidateTraversal calls made on other threads during a load are not
    /// skipped.
    /// </summary>
    [ThreadStatic] private static bool _inLoad;
    /// <summary>
    /// Read once. "skip-refresh" is a test control that skips the final refresh and leaves
    /// traversal stale.
    /// </summary>
    private static readonly bool ControlSkipRefresh =
        Environment.GetEnvironmentVariable("RENRIMEX_PATCHES_CONTROL") == "skip-refresh";
    private static readonly AccessTools.FieldRef<Map, bool> IsTraversalEnabled =
        AccessTools.FieldRefAccess<Map, bool>("isTraversalEnabled");
    /// <summary>
    /// Skipped calls in the current load. Reset by LoadPrefix; zero makes the finalizer do nothing.
    /// </summary>
    private static int _skipped;

    internal static void Apply(Harmony harmony)
    {
        var load = AccessTools.Method(typeof(Map), nameof(Map.LoadSpawnedEntities));
        // Only the AabbI overload is patched, since that is the per-spawn call.
        var inv = AccessTools.Method(typeof(Map), nameof(Map.InvalidateTraversal),
                                     new[] { typeof(AabbI) });
        var regen = AccessTools.Method(typeof(RegionManager), nameof(RegionManager.RegenerateAll));
        var invTile = AccessTools.Method(typeof(MapDataCache), nameof(MapDataCache.InvalidateTraversal));
        // All must resolve. The finalizer calls MapDataCache.InvalidateTraversal itself.
        if (load == null || inv == null || regen == null || invTile == null)
        {
            PatchesMod.Log("mountain load fix: "
                + "✗ NOT applied — the game code it depends on has changed. "
                + "Loads are unchanged (slow on mountain maps), nothing is broken.");
            return;
        }
        // A finalizer rather than a postfix runs even when the load throws, so _inLoad is always
        // cleared.
        harmony.Patch(load,
            prefix: new HarmonyMethod(typeof(MountainLoadFix), nameof(LoadPrefix)),
            finalizer: new HarmonyMethod(typeof(MountainLoadFix), nameof(LoadFinalizer)));
        harmony.Patch(inv, prefix: new HarmonyMethod(typeof(MountainLoadFix), nameof(InvalidatePrefix)));
        PatchesMod.Log("mountain load fix: applied"
            + (ControlSkipRefresh ? " — ⚠ CONTROL MODE skip-refresh (test only)" : ""));
    }

    /// <summary>
    /// Each load starts its own count.
    /// </summary>
    private static void LoadPrefix() { _inLoad = true; _skipped = 0; }

    // Harmony calls the prefix on the thread that is loading, so this only ever affects that load.
    private static bool InvalidatePrefix()
    {
        if (!_inLoad) return true;     // normal play: spawn/despawn still invalidates immediately
        _skipped++;
        // Returning false skips the original invalidation.
        return false;
    }

    private static Exception LoadFinalizer(Map __instance, Exception __exception)
    {
        // Cleared first, so invalidation works normally again even if the refresh below throws.
        _inLoad = false;
        // With nothing skipped there is no refresh and no self-check. The load's exception, or
        // null, passes through.
        if (_skipped == 0) return __exception;
        try
        {
            // One refresh over the whole map bounds instead of one per spawned entity.
            bool refreshed = false;
            // Maps with traversal disabled are not refreshed.
            if (!ControlSkipRefresh && IsTraversalEnabled(__instance))
            {
                // Copied to a local because InvalidateTraversal takes it by ref.
                var bounds = __instance.Data.BoundsAabbI;
                __instance.MapDataCache.InvalidateTraversal(ref bounds);
                refreshed = true;
            }
            PatchesMod.Log($"mountain load fix: skipped {_skipped} per-entity rebuilds; "
                + (refreshed ? "traversal refreshed once for the whole map"
                             : "traversal NOT refreshed (" + (ControlSkipRefresh ? "control mode" : "traversal disabled on this map") + ")"));
            // Also runs when the refresh was skipped, so control mode shows its effect.
            SelfCheck(__instance);
        }
        catch (Exception e)
        {
            // A refresh failure is reported but never replaces the load's own exception.
            PatchesMod.Log("mountain load fix: ✗ traversal refresh failed: " + e);
            GD.PushError("[AshPatches] mountain load fix: traversal refresh failed: " + e.Message);
        }
        // Returning __exception keeps Harmony's rule: null means the load succeeded, anything else
        // is rethrown.
        return __exception;
    }

    // Post-load check: counts the tiles of every navigation obstacle (walls excluded) that the
    // traversal layer still reports as walkable.
    private static void SelfCheck(Map map)
    {
        var layer = map.MapDataCache.GetTraversableTileTypeLayer();
        int obstacles = 0, tiles = 0, wrong = 0;
        foreach (var e in map.GetSpawnedEntities<StaticEntity>())
        {
            // Walls are excluded from the check.
            if (!e.StaticEntityDec.IsNavigationObstacle || e is Wall) continue;
            obstacles++;
            foreach (var p in e.GetOccupiedTiles())
            {
                // Tiles are counted per obstacle, so a tile shared by two obstacles counts twice.
                tiles++;
                if (layer.GetData(p) == TraversableTypeDecOf.Walkable) wrong++;
            }
        }
        if (obstacles == 0) { PatchesMod.Log("mountain load fix: self-check had nothing to check (no obstacles on this map)"); return; }
        var line = $"mountain load fix: self-check {obstacles} obstacles / {tiles} tiles — {wrong} wrongly walkable";
        PatchesMod.Log(wrong == 0 ? line + " ✓" : line + " ✗ PATHING IS WRONG ON THIS LOAD");
        // Only a failed check reaches Godot's error output.
        if (wrong > 0) GD.PushError("[AshPatches] " + line);
    }
}
