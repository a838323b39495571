/*
 * Skips Agent.PlayFootstep when the agent has no map or no tile lies under its world position. A
 * prefix returns false in those cases so the original never runs.
 */
using System;
using System.Reflection;
using Ascent.Entities;
using Godot;
using HarmonyLib;

namespace AshPatches
{
	/// <summary>
	/// Agent.PlayFootstep looks up the tile under the agent. Prefix: play nothing when the agent
	/// has no map or there is no tile at its position.
	/// </summary>
	internal static class FootstepFix
	{
		internal static void Apply(Harmony harmony)
		{
			MethodInfo play = AccessTools.Method(typeof(Agent), "PlayFootstep", Type.EmptyTypes);
			if (play == null)
			{
				PatchesMod.Log("footstep fix: ✗ NOT applied — the game code it depends on has changed.");
				return;
			}
			harmony.Patch(play, prefix: new HarmonyLib.HarmonyMethod(typeof(FootstepFix), nameof(Prefix)));
			PatchesMod.Log("footstep fix: applied");
		}

		/// <summary>Lets the footstep play only when the agent stands on a tile of a map.</summary>
		private static bool Prefix(Agent __instance)
		{
			try
			{
				Ascent.Maps.Map map = __instance.Map;
				return map != null && map.GetTileAt(__instance.PositionWorld) != null;
			}
			catch
			{
				return false;
			}
		}
	}
}
