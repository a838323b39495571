/*
 * Answers the pathfinder's reachability question from a breadth-first walk over region portals,
 * kept per map in a weak table and keyed by start region and agent kind. The prefix finds the
 * start region and gets or builds its reachable set. It then tests the end cell against that set,
 * or for DestinationOrAdjacent also the end cell's traversable planar neighbours. A prefix on
 * region regeneration drops the map's sets. Every CheckEvery-th question is passed to the game
 * with the kept answer held in static fields, and the postfix drops the map's sets if the two
 * differ.
 */
using System.Runtime.CompilerServices;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Godot;
using HarmonyLib;

namespace AshPatches;

/// <summary>
/// Keeps a region's reachable-region set between rebuilds of the regions map.
/// <see cref="Pathfinder.Reachable"/> is answered from the set of regions that
/// can be reached from the start region, per kind of agent; the set does not
/// depend on the end point. A rebuild of the regions drops the kept sets.
/// Every 64th question is still asked for real and the two answers compared;
/// a difference drops the kept sets of that map.
/// </summary>
internal static class RegionReachCache
{
	private sealed class Walks
	{
		/// <summary>
		/// Key is the start region plus the agent's dec, which is null when there is no agent; the
		/// value is every region the walk reached.
		/// </summary>
		public readonly Dictionary<(Region, AgentDec), HashSet<Region>> From = new();
	}
	private static readonly ConditionalWeakTable<Map, Walks> Kept = new();
	private static AccessTools.FieldRef<Pathfinder, Map> _pathfinderMap;
	private static AccessTools.FieldRef<RegionManager, Map> _regionsMap;
	/// <summary>
	/// Set in Apply; prefix and postfix do nothing on any other thread, because Frontier, Spare,
	/// _checking and _expected are unsynchronised statics.
	/// </summary>
	private static int _mainThread;
	internal static long Asked, Answered, Walked, Checked, Mismatches;
	internal static string Describe() => $"region reach cache: asked {Asked}, answered {Answered}, walks {Walked}, checked {Checked}, differences {Mismatches}";
	internal static void Apply(Harmony harmony)
	{
		var reachable = AccessTools.Method(typeof(Pathfinder), "Reachable",
			[typeof(Vector3I), typeof(Vector3I), typeof(Pathfinder.PathEndBehavior), typeof(Agent)]);
		var regenerate = AccessTools.Method(typeof(RegionManager), nameof(RegionManager.Regenerate), [typeof(AabbI)]);
		try
		{
			_pathfinderMap = AccessTools.FieldRefAccess<Pathfinder, Map>("map");
			_regionsMap = AccessTools.FieldRefAccess<RegionManager, Map>("map");
		}
		catch
		{
			_pathfinderMap = null;
			_regionsMap = null;
		}
		if (reachable == null || regenerate == null || _pathfinderMap == null || _regionsMap == null)
		{
			PatchesMod.Log("region reach cache: ✗ NOT applied — the game code it depends on has changed.");
			return;
		}
		_mainThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
		PatchesMod.PatchShared(harmony, regenerate, prefix: AccessTools.Method(typeof(RegionReachCache), nameof(Forget)));
		PatchesMod.PatchShared(harmony, reachable,
			prefix:  AccessTools.Method(typeof(RegionReachCache), nameof(Prefix)),
			postfix: AccessTools.Method(typeof(RegionReachCache), nameof(Postfix)));
		PatchesMod.Log("region reach cache: applied");
	}
	/// <summary>
	/// Runs before the game rebuilds regions, so a later question walks the new regions instead of
	/// reusing sets built from the old ones.
	/// </summary>
	private static void Forget(RegionManager __instance)
	{
		try
		{
			var map = _regionsMap(__instance);
			if (map != null && Kept.TryGetValue(map, out var w))
				Drop(w);
		}
		catch
		{
		}
	}
	/// The inner sets are kept and emptied rather than freed, so a region map
	/// churning region ids does not go back through the allocator every rebuild.
	private static readonly Stack<HashSet<Region>> Spare = new();
	/// <summary>
	/// Every set goes to Spare emptied, and the dictionary itself stays with its Walks for reuse.
	/// </summary>
	private static void Drop(Walks w)
	{
		foreach (var set in w.From.Values)
		{
			set.Clear();
			Spare.Push(set);
		}
		w.From.Clear();
	}
	private const int CheckEvery = 64;
	/// <summary>
	/// When 128 start keys are kept, all of them are dropped before the next walk, which bounds
	/// memory per map.
	/// </summary>
	private const int MaxWalks = 128;
	private static readonly Queue<Region> Frontier = new();
	/// Set when the current question is a check: the game answers it and the
	/// postfix compares that answer with the kept one.
	private static bool _checking;
	private static bool _expected;
	/// <summary>
	/// Only Destination and DestinationOrAdjacent are answered here, and other end behaviors go to
	/// the game. A start outside the bounds or in no region is answered false at once.
	/// </summary>
	private static bool Prefix(Pathfinder __instance, Vector3I startMapSpace, Vector3I endMapSpace, Pathfinder.PathEndBehavior endBehavior, Agent agent, ref bool __result)
	{
		if (System.Threading.Thread.CurrentThread.ManagedThreadId != _mainThread)
			return true;
		// Cleared first so every early return leaves the postfix nothing to compare.
		_checking = false;
		try
		{
			Asked++;
			if (endBehavior != Pathfinder.PathEndBehavior.Destination && endBehavior != Pathfinder.PathEndBehavior.DestinationOrAdjacent)
				return true;
			var map = _pathfinderMap(__instance);
			var regions = map?.RegionManager;
			if (regions == null)
				return true;
			var bounds = map.Data.BoundsAabbI;
			if (!bounds.HasPoint(startMapSpace))
			{
				__result = false;
				Answered++;
				return false;
			}
			var regionMap = regions.RegionMap();
			var from = regionMap[startMapSpace.Y, startMapSpace.X, startMapSpace.Z];
			if (from == null)
			{
				__result = false;
				Answered++;
				return false;
			}
			var reach = ReachFrom(map, regionMap, from, agent);
			if (reach == null)
				return true;
			var found = In(reach, regionMap, bounds, endMapSpace);
			// A neighbour counts only if the wall layer allows the step from the end cell in that
			// direction and the neighbour's region is in the set.
			if (!found && endBehavior == Pathfinder.PathEndBehavior.DestinationOrAdjacent)
			{
				var traversable = map.MapDataCache.GetTraversableWallLayer();
				foreach (var step in AdjacencyUtility.ManhattanPlanarAdjacencies)
				{
					if (!traversable.IsTraversable(endMapSpace, step.direction))
						continue;
					if (In(reach, regionMap, bounds, endMapSpace + step.direction.ToVector3I()))
					{
						found = true;
						break;
					}
				}
			}
			// Asked counts every question, including early returns, so a check happens only when a
			// multiple of 64 reaches this point; if that question returned earlier, no check is
			// made in that round.
			if (Asked % CheckEvery == 0)
			{
				_checking = true;
				_expected = found;
				return true;
			}
			__result = found;
			Answered++;
			return false;
		}
		catch
		{
			return true;
		}
	}
	private static void Postfix(Pathfinder __instance, bool __result, Vector3I startMapSpace, Vector3I endMapSpace, Pathfinder.PathEndBehavior endBehavior, Agent agent)
	{
		if (!_checking || System.Threading.Thread.CurrentThread.ManagedThreadId != _mainThread)
			return;
		_checking = false;
		Checked++;
		// Logs the counters every 200 checks.
		if (Checked % 200 == 0)
			PatchesMod.Log(Describe());
		if (__result == _expected)
			return;
		// The post-increment returns the old count, so seen is 0 for the first difference and only
		// differences 0 to 4 are logged.
		var seen = Mismatches++;
		// Only the first few differences are logged.
		if (seen < 5)
			PatchesMod.Log($"region reach cache: ⚠ differed from the game ({startMapSpace} → {endMapSpace} {endBehavior}, {agent?.AgentDec?.DecName ?? "no agent"}: game {__result}, kept {_expected}); kept walks dropped");
		try
		{
			var map = _pathfinderMap(__instance);
			if (map != null && Kept.TryGetValue(map, out var w))
				Drop(w);
		}
		catch
		{
		}
	}
	/// <summary>
	/// Points outside the bounds or in no region are never counted as reached.
	/// </summary>
	private static bool In(HashSet<Region> reach, Region[,,] regionMap, AabbI bounds, Vector3I p) =>
		bounds.HasPoint(p) && regionMap[p.Y, p.X, p.Z] is { } r && reach.Contains(r);
	/// Regions reachable from <paramref name="start"/> through the portals the
	/// agent can traverse. Null when, for an agent, a portal has a behavior other
	/// than a door, a climb or a drop-down — then the game answers itself.
	private static HashSet<Region> ReachFrom(Map map, Region[,,] regionMap, Region start, Agent agent)
	{
		var walks = Kept.GetOrCreateValue(map);
		var key = (start, agent?.AgentDec);
		if (walks.From.TryGetValue(key, out var kept))
			return kept;
		// Walks that reach MaxWalks are cleared as a whole rather than one at a time.
		if (walks.From.Count >= MaxWalks)
			Drop(walks);
		var reach = Spare.Count > 0 ? Spare.Pop() : new HashSet<Region>();
		Frontier.Clear();
		reach.Add(start);
		Frontier.Enqueue(start);
		while (Frontier.Count > 0)
		{
			foreach (var portal in Frontier.Dequeue().Portals())
			{
				// Any other portal behavior ends the walk: the half-built set goes back to Spare,
				// and null makes the prefix hand the question to the game. With no agent,
				// behaviors are not inspected and TraversableBy alone decides.
				if (agent != null && portal.behavior != null && portal.behavior is not Door and not PortalClimb and not PortalDropDown)
				{
					reach.Clear();
					Spare.Push(reach);
					Frontier.Clear();
					return null;
				}
				if (!portal.TraversableBy(agent))
					continue;
				var next = regionMap[portal.To.Y, portal.To.X, portal.To.Z];
				// Add returns false for a region already in the set, so each region is enqueued at
				// most once and the walk ends.
				if (next != null && reach.Add(next))
					Frontier.Enqueue(next);
			}
		}
		Walked++;
		walks.From[key] = reach;
		return reach;
	}
}
