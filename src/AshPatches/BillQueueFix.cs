/*
 * Makes cooking and tailoring workers fall back to a later bill when the game's TryGetTaskFor
 * search fails. Apply adds a postfix to each worker type's TryGetTaskFor and, where it exists, to
 * GetContextActionsFor. Next runs after the original search, and when it picks a bill it records
 * that bill in _chosen. Relabel, running inside the menu postfix, reads and clears _chosen for
 * each row it yields. The two share this static state, so a row is renamed only when Next has
 * recorded a bill since the previous row was handled.
 */
using System;
using System.Collections.Generic;
using Ascent.AI;
using Ascent.Entities;
using Ascent.UI;
using Dec;
using HarmonyLib;

namespace AshPatches
{
	/// <summary>
	/// Cooking and tailoring take a station's bills in order. When the search finds no task for the
	/// top bill, this offers the next bill of the worker's skill that the worker can craft, fulfil
	/// and complete.
	/// </summary>
	internal static class BillQueueFix
	{
		/// <summary>
		/// Shared by both workers for the whole process, so the success message is logged only once
		/// in total.
		/// </summary>
		private static bool _announced;

		// The bill last taken by Next; read and cleared while relabelling menu rows.
		private static CraftingBill _chosen;

		internal static void Apply(Harmony harmony)
		{
			int n = 0;
			// Each worker type is patched separately, so a missing method on one still lets the
			// other be patched.
			foreach ((Type type, string skill) in new[] {
				(typeof(TaskWorker_Cook), "Cooking"),
				(typeof(TaskWorker_Tailor), "Tailoring"),
			})
			{
				System.Reflection.MethodInfo m = AccessTools.Method(type, "TryGetTaskFor",
					new[] { typeof(Human), typeof(CraftingStation), typeof(Task).MakeByRefType() });
				if (m == null)
				{
					PatchesMod.Log($"bill queue fix: ✗ {type.Name} NOT patched — the game code it depends on has changed.");
					continue;
				}
				// The skill string chooses the postfix, and each postfix passes its matching
				// SkillDec to Next.
				harmony.Patch(m, postfix: new HarmonyLib.HarmonyMethod(typeof(BillQueueFix),
					skill == "Cooking" ? nameof(PostfixCook) : nameof(PostfixTailor)));
				n++;

				// The right click menu: relabel its rows to name the bill TryGetTaskFor took.
				System.Reflection.MethodInfo menu = AccessTools.Method(type, "GetContextActionsFor",
					new[] { typeof(Agent), typeof(Entity) });
				if (menu != null)
				{
					harmony.Patch(menu, postfix: new HarmonyLib.HarmonyMethod(typeof(BillQueueFix), nameof(MenuPostfix)));
				}
				else
				{
					PatchesMod.Log($"bill queue fix: {type.Name}.GetContextActionsFor not found — its right-click action may name the top bill.");
				}
			}

			// n counts only the TryGetTaskFor patches, and menu patches do not count toward it.
			if (n > 0)
			{
				PatchesMod.Log($"bill queue fix: applied ({n} of 2 workers)");
			}
		}

		/// <summary>
		/// Renames each cooking or tailoring row to the bill the search actually took.
		/// </summary>
		private static void MenuPostfix(ref IEnumerable<ButtonData> __result)
		{
			__result = Relabel(__result);
		}

		/// <summary>
		/// Relabel is an iterator, so none of its body runs until the caller enumerates. It then
		/// runs one row at a time, interleaved with whatever produces the original rows.
		/// </summary>
		private static IEnumerable<ButtonData> Relabel(IEnumerable<ButtonData> actions)
		{
			if (actions == null)
			{
				yield break;
			}

			// _chosen is cleared before each use so a stale record cannot leak into the next row.
			_chosen = null;
			foreach (ButtonData row in actions)
			{
				ButtonData relabel = row;
				string name = null;
				try
				{
					// A throwing getter in this chain leaves name null, so the row keeps its
					// original label.
					name = _chosen?.OutputItem?.Recipe?.Label;
				}
				catch
				{
				}
				if (!string.IsNullOrEmpty(name))
				{
					relabel.Label = name;
				}
				// Clearing after each row ties a recorded bill to at most one row.
				_chosen = null;
				yield return relabel;
			}
		}

		private static void PostfixCook(Human human, CraftingStation station, ref Task task, ref bool __result)
		{
			Next(human, station, SkillDecOf.Cooking, ref task, ref __result);
		}

		private static void PostfixTailor(Human human, CraftingStation station, ref Task task, ref bool __result)
		{
			Next(human, station, SkillDecOf.Tailoring, ref task, ref __result);
		}

		/// <summary>
		/// Runs only when the original search found nothing (__result false) and the station has at
		/// least two bills. It returns on the first bill that passes every check. If anything
		/// throws, the catch leaves the original result in place.
		/// </summary>
		private static void Next(Human human, CraftingStation station, SkillDec skill, ref Task task, ref bool __result)
		{
			try
			{
				if (__result || station?.Bills == null || station.Bills.Count < 2)
				{
					return;
				}

				// Starts at index 1 because bill 0, the top bill, is the one the original search
				// just failed on. For example, with bills [A, B, C], where A yields no task, B
				// needs another skill and C passes every check, task becomes a TaskCraft for C and
				// the log names bill 3.
				for (int i = 1; i < station.Bills.Count; i++)
				{
					CraftingBill bill = station.Bills[i];
					// A null bill, output or recipe makes the left side compare null with skill,
					// which skips the bill. The cheap skill test runs before the two worker
					// checks.
					if (bill?.OutputItem?.Recipe?.CraftingSkill != skill ||
						!bill.CanBeCraftedBy(human) ||
						!bill.CanFulfillRecipe(human))
					{
						continue;
					}
					var candidate = new TaskCraft(human, station, bill);
					if (candidate.CanComplete())
					{
						task = candidate;
						__result = true;
						_chosen = bill;
						if (!_announced)
						{
							_announced = true;
							PatchesMod.Log($"bill queue fix: ✔ {human.ShortNameOrLabel} took bill {i + 1} ({bill.OutputItem.DecName}) at {station.ShortNameOrLabel} — first use; not logged again.");
						}
						return;
					}
				}
			}
			catch
			{
			}
		}
	}
}
