/*
 * A Harmony prefix on the region's portal-to-portal cost lookup checks both indices against the
 * bounds of the private portalPathCosts table before the original runs. When both are in range,
 * the original answers. Otherwise the result is float.MaxValue, the original is skipped, and a
 * shared counter drives a sparse log. An environment setting can add a post-load hook that shrinks
 * cost tables to provoke the guard, optionally with the guard left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using HarmonyLib;

namespace AshPatches;

/// <summary>
/// Guards <c>Region.PortalToPortalCost</c> against portal indices outside the region's
/// <c>portalPathCosts</c> table. Such a lookup means the loaded map's portal list and its cached
/// table no longer agree; instead of failing, the lookup is answered as impassable and counted.
/// </summary>
internal static class PortalCostGuard
{
    /// <summary>
    /// Read once when the type is initialised, so the mode is fixed for the life of the process.
    /// </summary>
    private static readonly string Control = Environment.GetEnvironmentVariable("RENRIMEX_PATCHES_CONTROL");
    private static readonly AccessTools.FieldRef<Region, float[,]> Costs =
        AccessTools.FieldRefAccess<Region, float[,]>("portalPathCosts");

    private static bool ControlFault => Control == "portal-fault" || Control == "portal-fault-noguard";
    private static long _suppressed;

    internal static void Apply(Harmony harmony)
    {
        var method = AccessTools.Method(typeof(Region), "PortalToPortalCost");
        if (method == null || AccessTools.Field(typeof(Region), "portalPathCosts") == null)
        {
            PatchesMod.Log("portal cost guard: ✗ NOT applied — the game code it depends on has changed.");
            return;
        }
        // This mode leaves the lookup unguarded while still injecting the fault below.
        if (Control == "portal-fault-noguard")
        {
            PatchesMod.Log("portal cost guard: ⚠ CONTROL MODE portal-fault-noguard — guard NOT applied (test only)");
        }
        else
        {
            harmony.Patch(method,
                prefix: new HarmonyMethod(typeof(PortalCostGuard), nameof(CostPrefix)));
            PatchesMod.Log("portal cost guard: applied" + (ControlFault ? " — ⚠ CONTROL MODE portal-fault (test only)" : ""));
        }

        // Test control: after a load, the cost tables are corrupted so the guard can be exercised.
        if (ControlFault)
        {
            var load = AccessTools.Method(typeof(SaveData), "RecordReadPostProcess");
            if (load != null)
                harmony.Patch(load, postfix: new HarmonyMethod(typeof(PortalCostGuard), nameof(InjectFault)));
        }
    }

    private static bool CostPrefix(Region __instance, int lhsIndex, int rhsIndex, ref float __result)
    {
        var costs = Costs(__instance);
        // A null table also counts as out of range.
        if (costs != null && lhsIndex >= 0 && lhsIndex < costs.GetLength(0)
            && rhsIndex >= 0 && rhsIndex < costs.GetLength(1))
            return true;

        var n = ++_suppressed;
        // For example, lookups 1, 100, 1000 and 10000 are logged, while 2, 500 or 1500 are not.
        if (n == 1 || n == 100 || (n >= 1000 && IsPowerOfTen(n)))
            PatchesMod.Log($"portal cost guard: {n} unpriceable portal lookup(s) treated as impassable; latest {lhsIndex},{rhsIndex}");
        __result = float.MaxValue;
        return false;
    }

    /// <summary>
    /// The count is logged only at 1, 100 and each power of ten from 1000 on, so a broken map
    /// cannot flood the log.
    /// </summary>
    private static bool IsPowerOfTen(long n)
    {
        // Strips trailing zeros: 1000 ends at 1 and returns true, while 1500 ends at 15 and
        // returns false. It is only called with n of at least 1000.
        for (; n % 10 == 0; n /= 10) { }
        return n == 1;
    }

    /// <summary>
    /// Test control: replaces the cost table of every region with at least two portals by a
    /// 1 × 1 table.
    /// </summary>
    private static void InjectFault()
    {
        try
        {
            var map = World.Active?.ActiveMap;
            if (map == null) return;

            // The region map holds the same region in many cells; each region is corrupted once.
            var seen = new HashSet<Region>();
            var corrupted = 0;
            foreach (var r in map.RegionManager.RegionMap())
            {
                // Null cells are skipped, and seen.Add returns false for a region already handled.
                if (r == null || !seen.Add(r)) continue;
                if (r.Portals().Length >= 2)
                {
                    // A 1 × 1 table puts every lookup with an index of 1 or more outside it.
                    Costs(r) = new float[1, 1];
                    corrupted++;
                }
            }
            PatchesMod.Log($"portal cost guard: ⚠ CONTROL corrupted {corrupted} of {seen.Count} regions");
        }
        catch (Exception ex) { PatchesMod.Log("portal cost guard: control injection failed: " + ex); }
    }
}
