using System;
using System.Reflection;
using Ascent.Maps;
using Ascent.Worlds;
using HarmonyLib;

namespace AshPatches;

/// <summary>
/// Saving while an expedition is heading home stopped working.
///
/// An expedition that is still `Resolving` or already `Returning` keeps its destination map
/// loaded after a load. A `Postfix` on `World.RecordReadPostProcess` finds such an expedition
/// whose map is neither the active map nor the home map, and releases that map.
/// </summary>
internal static class ExpeditionSaveFix
{
    /// <summary>
    /// Set by Apply and only read by the postfix, to report whether the grid was missing.
    /// </summary>
    private static FieldInfo _grid;    // Map.grid — private, read only

    internal static void Apply(Harmony harmony)
    {
        // Failures are logged rather than thrown, so the fixes applied after this one in ApplyAll
        // still run.
        try
        {
            var hook = AccessTools.Method(typeof(World), "RecordReadPostProcess");
            var destMap = AccessTools.Field(typeof(Destination), "ExpeditionMap");
            _grid = AccessTools.Field(typeof(Map), "grid");
            // Checked by name, because the postfix compares against both states.
            bool statesPresent = Enum.IsDefined(typeof(Expedition.ExpeditionState), "Resolving")
                              && Enum.IsDefined(typeof(Expedition.ExpeditionState), "Returning");

            // All four must hold, or nothing is patched.
            if (hook == null || destMap == null || _grid == null || !statesPresent)
            {
                PatchesMod.Log("ExpeditionSaveFix NOT applied — the game code it fixes has changed shape "
                    + "(World.RecordReadPostProcess / Destination.ExpeditionMap / Map.grid / Expedition states).");
                return;
            }
            harmony.Patch(hook, postfix: new HarmonyMethod(typeof(ExpeditionSaveFix), nameof(Postfix)));
            PatchesMod.Log("ExpeditionSaveFix applied (saves made while an expedition is heading home can be saved again).");
        }
        catch (Exception e) { PatchesMod.Log("ExpeditionSaveFix failed to apply: " + e.Message); }
    }

    private static void Postfix(World __instance)
    {
        try
        {
            // With no world, manager or current expedition, the chain yields null and the postfix
            // returns unchanged.
            var expedition = __instance?.ExpeditionManager?.Current;
            var map = expedition?.Destination?.ExpeditionMap;
            if (map == null) return;                                      // nothing loaded for this site

            var st = expedition.State;
            // Only expeditions that are resolving or returning are handled.
            if (st != Expedition.ExpeditionState.Resolving && st != Expedition.ExpeditionState.Returning) return;

            // This map is what the world is standing on, or the home map. Don't touch either.
            if (ReferenceEquals(map, __instance.ActiveMap) || ReferenceEquals(map, __instance.HomeMap)) return;

            // Read before the release, because afterwards the map is no longer reachable from the
            // destination.
            bool gridWasNull = _grid != null && _grid.GetValue(map) == null;

            // Let go of it.
            expedition.Destination.ExpeditionMap = null;

            // Destination is known to be non-null here. With no Dec, the label falls back to
            // "expedition".
            PatchesMod.Log("ExpeditionSaveFix: released the "
                + (expedition.Destination.Dec?.Label ?? "expedition") + " map of an expedition already "
                + st.ToString().ToLowerInvariant() + (gridWasNull ? " (its grid was missing — this save could not have been saved)." : "."));
        }
        catch (Exception e)
        {
            // Swallowed, so the load carries on with the map left in place.
            PatchesMod.Log("ExpeditionSaveFix: postfix failed (non-fatal): " + e.Message);
        }
    }
}
