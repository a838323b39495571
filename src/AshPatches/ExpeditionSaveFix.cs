/*
 * Keeps worlds saveable after loading during an expedition's return. A postfix on
 * World.RecordReadPostProcess looks at the current expedition. When it is Resolving or Returning
 * and its destination map is neither the active map nor the home map, the postfix sets
 * Destination.ExpeditionMap to null. Apply checks every member and enum value the postfix relies
 * on before patching. The grid field is kept so the log can say whether the released map had no
 * grid.
 */
using System;
using System.Reflection;
using Ascent.Maps;
using Ascent.Worlds;
using HarmonyLib;

namespace AshPatches
{
	/// <summary>
	/// Saves made while an expedition is resolving or returning can fail on the expedition map.
	/// After a world record is read, this releases the destination's expedition map when the
	/// expedition is resolving or returning and the world is no longer on that map.
	/// </summary>
	internal static class ExpeditionSaveFix
	{
		/// <summary>
		/// Read only to report whether the released map had a grid.
		/// </summary>
		private static FieldInfo _grid;

		internal static void Apply(Harmony harmony)
		{
			try
			{
				MethodInfo load = AccessTools.Method(typeof(World), "RecordReadPostProcess");
				FieldInfo expeditionMap = AccessTools.Field(typeof(Ascent.Maps.Destination), "ExpeditionMap");
				_grid = AccessTools.Field(typeof(Ascent.Maps.Map), "grid");
				// Checking the names first keeps the comparisons in Postfix from depending on enum
				// members that may not exist.
				bool states = Enum.IsDefined(typeof(Expedition.ExpeditionState), "Resolving") &&
					Enum.IsDefined(typeof(Expedition.ExpeditionState), "Returning");
				if (load == null || expeditionMap == null || _grid == null || !states)
				{
					PatchesMod.Log("ExpeditionSaveFix NOT applied — the game code it fixes has changed shape " +
						"(World.RecordReadPostProcess / Destination.ExpeditionMap / Map.grid / Expedition states).");
					return;
				}
				harmony.Patch(load, postfix: new HarmonyLib.HarmonyMethod(typeof(ExpeditionSaveFix), nameof(Postfix)));
				PatchesMod.Log("ExpeditionSaveFix applied (saves made while an expedition is heading home can be saved again).");
			}
			catch (Exception e)
			{
				PatchesMod.Log("ExpeditionSaveFix failed to apply: " + e.Message);
			}
		}

		/// <summary>
		/// Returns without change when there is no current expedition map, the expedition is in any
		/// other state, or the map is still in use as the active or home map.
		/// </summary>
		private static void Postfix(World __instance)
		{
			try
			{
				var mgr = __instance?.ExpeditionManager;
				var map = mgr?.Current?.Destination?.ExpeditionMap;
				if (map == null)
				{
					return;
				}
				Expedition.ExpeditionState state = mgr.Current.State;
				if (state != Expedition.ExpeditionState.Resolving && state != Expedition.ExpeditionState.Returning)
				{
					return; // include it in the save as normal while the party is still out there
				}
				if (map == __instance.ActiveMap || map == __instance.HomeMap)
				{
					return;
				}
				// A map left without its grid is noted in the log.
				bool halfLoaded = _grid != null && _grid.GetValue(map) == null;
				// Only the destination's reference is dropped; the map object itself is left
				// untouched.
				mgr.Current.Destination.ExpeditionMap = null;
				PatchesMod.Log("ExpeditionSaveFix: released the " + (mgr.Current.Destination.Dec?.Label ?? "expedition") +
					" map of an expedition already " + state.ToString().ToLowerInvariant() +
					(halfLoaded ? " (its grid was missing — this save could not have been saved)." : "."));
			}
			catch (Exception e)
			{
				PatchesMod.Log("ExpeditionSaveFix: postfix failed (non-fatal): " + e.Message);
			}
		}
	}
}
