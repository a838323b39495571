/*
 * Keeps a short-lived memory of negative reach answers around the game's unreachable-entity
 * condition. A Harmony prefix can answer from a kept entry, and a postfix records or clears
 * entries. After a real false answer, the postfix stores the current frame, the effective target,
 * the target's cell and the agent's region. The prefix reuses that false only while all three
 * still match and fewer than KeepFrames frames have passed. A true answer removes the entry, and
 * entries sit in a weak table keyed by the condition instance, so they go when the condition does.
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
/// Remembers a failed reach check of <see cref="FailOnEntityUnreachable.Evaluate"/>
/// for a few frames, per condition. While the target is the same, stands on the
/// same cell and the agent is in the same region, the check is answered false
/// from the kept entry instead of being walked again.
/// </summary>
internal static class ReachCheckCache
{
	private const ulong KeepFrames = 20; // ~0.33 s
	private sealed class Entry { public ulong Frame;  public Entity Target; public Vector3I At; public Region From; }
	/// <summary>
	/// Weak keys let a condition be collected without its entry keeping it alive; each condition
	/// owns at most one entry.
	/// </summary>
	private static readonly ConditionalWeakTable<FailOnEntityUnreachable, Entry> Kept = new();
	private static AccessTools.FieldRef<FailOnEntityUnreachable, Agent> _agent;
	private static AccessTools.FieldRef<FailOnEntityUnreachable, Entity> _entity;
	internal static long Asked, Saved;
	/// <summary>
	/// Both private fields must resolve, since prefix and postfix read them; if either the method
	/// or a field is missing, nothing is patched at all.
	/// </summary>
	internal static void Apply(Harmony harmony)
	{
		var evaluate = AccessTools.Method(typeof(FailOnEntityUnreachable), nameof(FailOnEntityUnreachable.Evaluate), System.Type.EmptyTypes);
		try
		{
			_agent = AccessTools.FieldRefAccess<FailOnEntityUnreachable, Agent>("agent");
			_entity = AccessTools.FieldRefAccess<FailOnEntityUnreachable, Entity>("entity");
		}
		catch
		{
			_agent = null;
			_entity = null;
		}
		if (evaluate == null || _agent == null || _entity == null)
		{
			PatchesMod.Log("reach check cache: ✗ NOT applied — the game code it depends on has changed.");
			return;
		}
		PatchesMod.PatchShared(harmony, evaluate,
			prefix:  AccessTools.Method(typeof(ReachCheckCache), nameof(Prefix)),
			postfix: AccessTools.Method(typeof(ReachCheckCache), nameof(Postfix)));
		PatchesMod.Log("reach check cache: applied");
	}
	/// What the reach check is really about — a stored item's container, a dead
	/// agent's corpse, otherwise the entity itself.
	private static Entity Effective(Entity e) =>
		e is Item item && item.InContainer ? item.StorageContainer
		: e is Agent a && a.Health != null && a.Health.IsDead ? a.Corpse
		: e;
	/// <summary>
	/// Null when the agent has no map or stands outside the map bounds; the region array is indexed
	/// Y, X, Z.
	/// </summary>
	private static Region RegionOf(Agent agent)
	{
		var map = agent?.Map;
		if (map == null)
			return null;
		var cell = agent.PositionWorld.ToMapSpace();
		return map.Data.BoundsAabbI.HasPoint(cell) ? map.RegionManager.RegionMap()[cell.Y, cell.X, cell.Z] : null;
	}
	/// <summary>
	/// Returning true lets the game's check run, and returning false skips it with __result already
	/// set; any exception falls back to running the game's check.
	/// </summary>
	private static bool Prefix(FailOnEntityUnreachable __instance, ref bool __result)
	{
		try
		{
			Asked++;
			if (!Kept.TryGetValue(__instance, out var entry))
				return true;
			var agent = _agent(__instance);
			var entity = Effective(_entity(__instance));
			// A target that is not spawned is answered from the entry only while this agent is
			// hauling it; otherwise the game decides.
			if (agent == null || entity == null || entity.IsDestroyed || (!entity.IsSpawned && agent.Haul?.HauledItem != entity))
				return true;
			// Example: an entry made at frame 100 answers through frame 119; at frame 120 the
			// difference is 20 and the walk runs again.
			if (Engine.GetProcessFrames() - entry.Frame >= KeepFrames || entity != entry.Target || entity.PositionWorld.ToMapSpace() != entry.At || RegionOf(agent) != entry.From)
				return true;
			// The game's own walk answered false when this entry was made.
			__result = false;
			Saved++;
			return false;
		}
		catch
		{
			return true;
		}
	}
	/// <summary>
	/// __runOriginal is false when the prefix answered from the entry, so a kept false never
	/// refreshes its own frame and expires on time.
	/// </summary>
	private static void Postfix(FailOnEntityUnreachable __instance, bool __result, bool __runOriginal)
	{
		if (!__runOriginal)
			return;
		try
		{
			if (__result)
			{
				Kept.Remove(__instance);
				return;
			}
			var agent = _agent(__instance);
			var entity = Effective(_entity(__instance));
			if (agent == null || entity == null)
				return;
			var entry = Kept.GetOrCreateValue(__instance);
			entry.Frame = Engine.GetProcessFrames();
			entry.Target = entity;
			entry.At = entity.PositionWorld.ToMapSpace();
			// May be null outside the map; a later null region still counts as a match.
			entry.From = RegionOf(agent);
		}
		catch
		{
		}
	}
}
