using System;
using HarmonyLib;

namespace AshPatches;

/// <summary>
/// The terrain preview can render black when it is opened while no world is loaded.
///
/// Fix: before the preview's `_Ready` runs with no world loaded, the lighting parameters are
/// initialised from the game's own lighting and fog settings.
/// </summary>
internal static class BlackPreviewFix
{
    /// <summary>
    /// Counts lighting initialisations so that only the first one is logged.
    /// </summary>
    private static int _applied;

    internal static void Apply(Harmony harmony)
    {
        var ready = AccessTools.Method(typeof(Ascent.UI.RenderPreview), "_Ready");
        var lighting = AccessTools.Method(typeof(Godot.RenderingServer), "AscentSetLightingParameters");
        // Both must resolve, so the prefix is only installed when the lighting call it makes
        // exists.
        if (ready == null || lighting == null)
        {
            PatchesMod.Log("black preview fix: ✗ NOT applied — the game code it depends on has changed.");
            return;
        }
        harmony.Patch(ready, prefix: new HarmonyMethod(typeof(BlackPreviewFix), nameof(BeforeReady)));
        PatchesMod.Log("black preview fix: applied");
    }

    private static void BeforeReady()
    {
        // With a world loaded, the game's own lighting is left untouched.
        if (Ascent.Worlds.World.Active != null) return;   // the normal case, in-game

        // A failure is logged and swallowed, so the preview's own _Ready still runs.
        try
        {
            Godot.RenderingServer.AscentSetLightingParameters(
                Godot.Vector3.One,
                Ascent.Maps.Lighting.Setting_LightGridIntensity,
                Ascent.Maps.Lighting.Setting_CelestialIntensity,
                Ascent.Maps.Lighting.Setting_GodotLightingIntensity,
                Ascent.Maps.Lighting.Setting_XZGridSharpness,
                Ascent.Maps.Lighting.Setting_YGridSharpness,
                Ascent.Maps.Lighting.Setting_YGridOffset,
                Ascent.Maps.FogOfWar.Setting_HiddenFogIntensity,
                Ascent.Maps.FogOfWar.Setting_HiddenFogHeight);

            // Post-increment: only the first call sees 0, so this logs once per session.
            if (_applied++ == 0)
                PatchesMod.Log("black preview fix: lighting initialised for the preview (no world loaded yet)");
        }
        catch (Exception e) { PatchesMod.Log("black preview fix: ✗ could not initialise lighting: " + e.Message); }
    }
}
