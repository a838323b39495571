/*
 * Before each craft, cook or tailor worker looks for a task, frees bills and station reservations
 * held by other agents who are not crafting at that station. Release scans every spawned station
 * on the agent's map that has a bill for the worker's skill. CraftingAt decides what counts as
 * crafting there by reading the private station and bill fields of the holder's active TaskCraft.
 * The reservation table is a static field read by reflection and indexed by station, then by
 * faction.
 */
using System.Collections;
using System.Reflection;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Worlds;
using HarmonyLib;

namespace AshPatches;

/// <summary>
/// A craft bill's <see cref="CraftingBill.Worker"/> and a station's reservation
/// can outlive the worker's attention, and then nobody else takes them.
///
/// Before a crafting worker looks for a task, every station with a bill of that
/// worker's skill is checked: a bill worked by another agent who is not crafting
/// it there is freed, and a hold on the station by another agent of the same
/// faction who is not crafting there is released.
///
/// Patched: <c>TryGetTaskFor(Agent, out Task)</c> of the craft, cook and tailor
/// workers.
/// </summary>
internal static class StaleHoldFix
{
	private static FieldInfo _reservations;
	private static FieldInfo _craftStation;
	private static FieldInfo _craftBill;
	private static bool _announced;
	internal static void Apply(Harmony harmony)
	{
		// EntityReservations is read as a static field; Release passes null as the instance.
		_reservations = AccessTools.Field(typeof(ReservationManager), "EntityReservations");
		_craftStation = AccessTools.Field(typeof(TaskCraft), "station");
		_craftBill = AccessTools.Field(typeof(TaskCraft), "bill");
		if (_reservations == null || _craftStation == null || _craftBill == null)
		{
			PatchesMod.Log("stale hold fix: ✗ NOT applied — the game code it depends on has changed.");
			return;
		}
		var patched = 0;
		foreach (var (type, prefixMethod) in new (System.Type, string)[]
		{
			(typeof(TaskWorker_Craft), nameof(PrefixCraft)),
			(typeof(TaskWorker_Cook), nameof(PrefixCook)),
			(typeof(TaskWorker_Tailor), nameof(PrefixTailor))
		})
		{
			// Each worker type is looked up on its own, so a missing one skips only that worker;
			// the out Task parameter is matched as a by-ref type.
			var tryGetTask = AccessTools.Method(type, nameof(TaskWorker_Craft.TryGetTaskFor), [typeof(Agent), typeof(Ascent.AI.Task).MakeByRefType()]);
			if (tryGetTask == null)
			{
				PatchesMod.Log($"stale hold fix: ✗ {type.Name} NOT patched — the game code it depends on has changed.");
				continue;
			}
			// The prefixes return void, so the game's task search always runs after the release.
			harmony.Patch(tryGetTask, prefix: new HarmonyMethod(typeof(StaleHoldFix), prefixMethod));
			patched++;
		}
		if (patched > 0)
			PatchesMod.Log($"stale hold fix: applied ({patched} of 3 workers)");
	}
	private static void PrefixCraft(Agent agent) => Release(agent, SkillDecOf.Mechanics);
	private static void PrefixCook(Agent agent) => Release(agent, SkillDecOf.Cooking);
	private static void PrefixTailor(Agent agent) => Release(agent, SkillDecOf.Tailoring);
	/// <summary>
	/// With no bill given, any craft task at the station counts; with a bill, the task must also be
	/// working that bill. An agent with no task or another kind of task is never crafting.
	/// </summary>
	private static bool CraftingAt(Agent who, CraftingStation station, CraftingBill bill = null) =>
		who?.ActiveTask is TaskCraft t && _craftStation.GetValue(t) == station && (bill == null || _craftBill.GetValue(t) == bill);
	private static void Release(Agent agent, SkillDec skill)
	{
		try
		{
			if (agent?.Map == null || agent.Faction == null)
				return;
			IDictionary holds = _reservations.GetValue(null) as IDictionary;
			foreach (var station in agent.Map.GetSpawnedEntities<CraftingStation>())
			{
				if (station?.Bills == null || !station.Bills.Exists(b => b?.OutputItem?.Recipe?.CraftingSkill == skill))
					continue;
				string found = null;
				foreach (var b in station.Bills)
				{
					// The asking agent's own bills are kept; every other stale worker on the
					// station is cleared, and found keeps the last one named.
					if (b?.Worker != null && b.Worker != agent && !CraftingAt(b.Worker, station, b))
					{
						found = b.Worker.ShortNameOrLabel + "'s bill";
						b.Worker = null;
					}
				}
				// Only the hold of the asking agent's faction is examined; holds of other factions
				// stay.
				if (holds != null && holds[station] is Dictionary<FactionDec, Agent> { } byFaction && byFaction.TryGetValue(agent.Faction, out var holder)
					&& holder != null && holder != agent && !CraftingAt(holder, station))
				{
					found = holder.ShortNameOrLabel + "'s hold on the station";
					ReservationManager.CleanReservationForAgent(station, holder);
				}
				// _announced is never reset, so only the first release is ever logged.
				if (found != null && !_announced)
				{
					_announced = true;
					PatchesMod.Log($"stale hold fix: ✔ released {found} at {station.ShortNameOrLabel} (not working there) — first use; not logged again.");
				}
			}
		}
		catch
		{
		}
	}
}
