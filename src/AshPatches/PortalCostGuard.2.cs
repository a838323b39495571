using System;
using System.Collections.Generic;
using Ascent.Entities;
using Ascent.Maps;
using HarmonyLib;

namespace AshPatches;

/// <summary>
/// <see cref="Region.PortalToPortalCost"/> indexed <c>portalPathCosts[lhsIndex, rhsIndex]</c>
/// without checking that the cache had been built at that shape. A lookup outside the cache is
/// treated as impassable instead.
/// </summary>
internal static class PortalCostGuard
{
    /// <summary>
    /// Read once. The "portal-fault" and "portal-fault-noguard" values are test controls.
    /// </summary>
    private static readonly string Control = Environment.GetEnvironmentVariable("RENRIMEX_PATCHES_CONTROL");
    private static readonly AccessTools.FieldRef<Region, float[,]> Costs =
        AccessTools.FieldRefAccess<Region, float[,]>("portalPathCosts");
    private static long _suppressed;

    /// <summary>
    /// True in both fault modes; only "portal-fault-noguard" leaves the guard off.
    /// </summary>
    private static bool ControlFault => Control == "portal-fault" || Control == "portal-fault-noguard";

    internal static void Apply(Harmony harmony)
    {
        var target = AccessTools.Method(typeof(Region), nameof(Region.PortalToPortalCost));
        var cache = AccessTools.Field(typeof(Region), "portalPathCosts");
        if (target == null || cache == null)
        {
            PatchesMod.Log("portal cost guard: ✗ NOT applied — the game code it depends on has changed.");
            return;
        }
        // Without the guard the fault is still injected, so the unguarded failure can be watched.
        if (Control == "portal-fault-noguard")
            PatchesMod.Log("portal cost guard: ⚠ CONTROL MODE portal-fault-noguard — guard NOT applied (test only)");
        else
        {
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(PortalCostGuard), nameof(CostPrefix)));
            PatchesMod.Log("portal cost guard: applied"
                + (ControlFault ? " — ⚠ CONTROL MODE portal-fault (test only)" : ""));
        }

        // Fault injection runs in both control modes.
        if (ControlFault)
        {
            // Test-only corruption of each region's cache after a load, so the next pathfind
            // trips the same guard a real stale cache would.
            var inj = AccessTools.Method(typeof(SaveData), "RecordReadPostProcess");
            if (inj != null)
                harmony.Patch(inj, postfix: new HarmonyMethod(typeof(PortalCostGuard), nameof(InjectFault)));
        }
    }

    private static bool CostPrefix(Region __instance, int lhsIndex, int rhsIndex, ref float __result)
    {
        var c = Costs(__instance);
        // The original runs only when the cache exists and both indices are inside its dimensions.
        // A null cache counts as out of range.
        if (c != null && lhsIndex >= 0 && lhsIndex < c.GetLength(0)
            && rhsIndex >= 0 && rhsIndex < c.GetLength(1))
            return true;                                 // normal path, unchanged

        long n = ++_suppressed;
        // Logs at 1, 100, 1000, 10000 and so on. For example, 5000 is not logged.
        if (n == 1 || n == 100 || (n >= 1000 && IsPowerOfTen(n)))
            PatchesMod.Log($"portal cost guard: {n} unpriceable portal lookup(s) "
                + $"treated as impassable; latest {lhsIndex},{rhsIndex}");
        // float.MaxValue as the cost lets the pathfinder treat the pair as unreachable.
        __result = float.MaxValue;                       // impassable: no path found
        return false;
    }

    /// <summary>
    /// n must be positive, because zero never leaves the loop. Examples: 1000 → 1 is true; 1200 →
    /// 12 is false.
    /// </summary>
    private static bool IsPowerOfTen(long n)
    {
        while (n % 10 == 0) n /= 10;
        return n == 1;
    }

    // Corrupts the cache of every region with at least two portals.
    private static void InjectFault()
    {
        try
        {
            var map = Ascent.Worlds.World.Active?.ActiveMap;
            if (map == null) return;
            // A region can fill many cells, so each one is only corrupted and counted once.
            var seen = new HashSet<Region>();
            int hit = 0;
            var m = map.RegionManager.RegionMap();
            // Upper bounds are inclusive, hence the <= in the loops.
            int x0 = m.GetUpperBound(0), y0 = m.GetUpperBound(1), z0 = m.GetUpperBound(2);
            for (int a = m.GetLowerBound(0); a <= x0; a++)
            for (int b = m.GetLowerBound(1); b <= y0; b++)
            for (int c = m.GetLowerBound(2); c <= z0; c++)
            {
                var region = m[a, b, c];
                if (region != null && seen.Add(region) && region.Portals().Length >= 2)
                {
                    // In a 1×1 array any index pair other than 0,0 is out of range, which trips
                    // the guard.
                    Costs(region) = new float[1, 1];
                    hit++;
                }
            }
            // seen.Count is the number of distinct non-null regions, including those with fewer
            // than two portals.
            PatchesMod.Log($"portal cost guard: ⚠ CONTROL corrupted {hit} of {seen.Count} regions");
        }
        catch (Exception e) { PatchesMod.Log("portal cost guard: control injection failed: " + e); }
    }
}
