/*
 * Keeps the character preview from rendering black before any world has set the lighting
 * parameters. A prefix on RenderPreview._Ready pushes the lighting and fog settings to the
 * rendering server whenever no world is active, and leaves the setup to the world otherwise.
 */
using System;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;
using HarmonyLib;

namespace AshPatches
{
	/// <summary>
	/// The render preview can come out black while no world has set the lighting parameters yet.
	///
	/// Fix: Harmony prefix on RenderPreview._Ready that calls
	/// RenderingServer.AscentSetLightingParameters from the lighting settings
	/// while no world is active.
	/// </summary>
	internal static class BlackPreviewFix
	{
		/// <summary>
		/// Counts successful initialisations, and it is used only to log the first one.
		/// </summary>
		private static int _applied;

		internal static void Apply(Harmony harmony)
		{
			System.Reflection.MethodInfo prepare = AccessTools.Method(
				typeof(RenderPreview), "_Ready");
			System.Reflection.MethodInfo lighting = AccessTools.Method(
				typeof(RenderingServer), "AscentSetLightingParameters");

			if (prepare == null || lighting == null)
			{
				PatchesMod.Log("black preview fix: ✗ NOT applied — the game code it depends on has changed.");
				return;
			}

			harmony.Patch(prepare, prefix: new HarmonyLib.HarmonyMethod(
				typeof(BlackPreviewFix), nameof(BeforeReady)));
			PatchesMod.Log("black preview fix: applied");
		}

		/// <summary>
		/// Runs before every preview's _Ready. Failures are logged and swallowed so that _Ready
		/// still runs.
		/// </summary>
		private static void BeforeReady()
		{
			if (World.Active != null)
			{
				return; // world already set up lighting
			}
			try
			{
				RenderingServer.AscentSetLightingParameters(
					Vector3.One,
					Lighting.Setting_LightGridIntensity,
					Lighting.Setting_CelestialIntensity,
					Lighting.Setting_GodotLightingIntensity,
					Lighting.Setting_XZGridSharpness,
					Lighting.Setting_YGridSharpness,
					Lighting.Setting_YGridOffset,
					FogOfWar.Setting_HiddenFogIntensity,
					FogOfWar.Setting_HiddenFogHeight);
				// The post-increment makes the test true only on the first success.
				if (_applied++ == 0)
				{
					PatchesMod.Log("black preview fix: lighting initialised for the preview (no world loaded yet)");
				}
			}
			catch (Exception e)
			{
				PatchesMod.Log($"black preview fix: ✗ could not initialise lighting: {e.Message}");
			}
		}
	}
}
