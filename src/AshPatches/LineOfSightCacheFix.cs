/*
 * Keeps LineOfSight's static visibleTargetAreas list from growing. Apply captures the list once,
 * and a postfix on IsTargetInSightFromPosition empties it after every call.
 */
using System.Collections.Generic;
using System.Reflection;
using Ascent.Maps;
using Godot;
using HarmonyLib;

namespace AshPatches
{
	/// <summary>
	/// LineOfSight.IsTargetInSightFromPosition only ever ADDS to
	/// LineOfSight.visibleTargetAreas, so the list grows without bound. This clears it
	/// after each call.
	/// </summary>
	internal static class LineOfSightCacheFix
	{
		/// <summary>
		/// This is the same list object the game's static field held when Apply ran, so clearing it
		/// empties the game's list.
		/// </summary>
		private static List<CollisionObject3D> _list;

		internal static void Apply(Harmony harmony)
		{
			MethodInfo inLos = AccessTools.Method(typeof(LineOfSight), "IsTargetInSightFromPosition");
			// GetValue(null) reads a static field. A missing field, or a value of another type,
			// leaves _list null and stops the patch.
			_list = AccessTools.Field(typeof(LineOfSight), "visibleTargetAreas")?.GetValue(null) as List<CollisionObject3D>;
			if (inLos == null || _list == null)
			{
				PatchesMod.Log("line-of-sight cache fix: ✗ NOT applied — the game code it depends on has changed.");
				return;
			}
			harmony.Patch(inLos, postfix: new HarmonyLib.HarmonyMethod(typeof(LineOfSightCacheFix), nameof(Postfix)));
			PatchesMod.Log("line-of-sight cache fix: applied");
		}

		private static void Postfix()
		{
			try
			{
				// The postfix runs only after the original returns, so the list is used within the
				// call and cleared before the next call.
				_list?.Clear();
			}
			catch
			{
			}
		}
	}
}
