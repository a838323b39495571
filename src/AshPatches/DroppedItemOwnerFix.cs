/*
 * Clears an item's ParentInventory when that inventory no longer holds the item. A postfix on
 * Inventory.TryDropItem handles each successful drop. A postfix on SaveData.RecordReadPostProcess
 * sweeps the spawned items of the home and active maps after a load. Both go through Holds to
 * decide membership, and both write the private field through the same field reference.
 */
using System;
using System.Collections.Generic;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using HarmonyLib;

namespace AshPatches
{
	/// <summary>
	/// After Inventory.TryDropItem succeeds, clears the dropped item's ParentInventory when that
	/// inventory no longer holds the item. After a save is read, clears such stale links on the
	/// items spawned on the home and active maps.
	/// </summary>
	internal static class DroppedItemOwnerFix
	{
		/// <summary>
		/// A typed ref accessor to the private field. Assigning through it writes the item's field
		/// directly.
		/// </summary>
		private static readonly AccessTools.FieldRef<Item, Inventory> ParentInventory =
			AccessTools.FieldRefAccess<Item, Inventory>("ParentInventory");

		internal static void Apply(Harmony harmony)
		{
			var drop = AccessTools.Method(typeof(Inventory), nameof(Inventory.TryDropItem),
				new[] { typeof(Item), typeof(int), typeof(Item).MakeByRefType(), typeof(bool), typeof(bool) });
			var load = AccessTools.Method(typeof(SaveData), "RecordReadPostProcess");
			if (drop == null || load == null || AccessTools.Field(typeof(Item), "ParentInventory") == null)
			{
				PatchesMod.Log("dropped item owner fix: ✗ NOT applied — the game code it depends on has changed.");
				return;
			}
			harmony.Patch(drop, postfix: new HarmonyLib.HarmonyMethod(typeof(DroppedItemOwnerFix), nameof(AfterDrop)));
			harmony.Patch(load, postfix: new HarmonyLib.HarmonyMethod(typeof(DroppedItemOwnerFix), nameof(AfterLoad)));
			PatchesMod.Log("dropped item owner fix: applied");
		}

		/// <summary>
		/// An item counts as held if it fills either weapon slot, is among the equipped apparel, or
		/// is in the stored items.
		/// </summary>
		private static bool Holds(Inventory inv, Item item)
		{
			if ((item is Weapon w) && (inv.PrimaryWeapon == w || inv.SecondaryWeapon == w))
			{
				return true;
			}
			return (item is Apparel a && inv.EquippedApparel.Contains(a)) || inv.StoredItems.Contains(item);
		}

		/// <summary>
		/// The link is cleared only when the drop succeeded, the item still names this inventory,
		/// and the inventory no longer holds it.
		/// </summary>
		private static void AfterDrop(Inventory __instance, bool __result, Item droppedItem)
		{
			try
			{
				if (!__result || droppedItem == null)
				{
					return;
				}
				if (ParentInventory(droppedItem) != __instance)
				{
					return; // the item already belongs elsewhere
				}
				if (Holds(__instance, droppedItem))
				{
					return;
				}
				ParentInventory(droppedItem) = null;
			}
			catch (Exception e)
			{
				PatchesMod.Log($"dropped item owner fix: ✗ drop failed: {e}");
			}
		}

		private static void AfterLoad()
		{
			try
			{
				World world = World.Active;
				if (world == null)
				{
					return;
				}
				int cleared = 0;
				// A set, so when the home map is also the active map its items are checked only
				// once.
				var maps = new HashSet<Map>();
				if (world.HomeMap != null)
				{
					maps.Add(world.HomeMap);
				}
				if (world.ActiveMap != null)
				{
					maps.Add(world.ActiveMap);
				}
				foreach (Map map in maps)
				{
					foreach (Item item in map.GetSpawnedEntities<Item>())
					{
						// Unowned items (a null parent) are skipped, and only links to an
						// inventory that does not hold the item are cleared and counted.
						Inventory parent = ParentInventory(item);
						if (parent != null && !Holds(parent, item))
						{
							ParentInventory(item) = null;
							cleared++;
						}
					}
				}
				// Logs on every load, including when nothing was cleared.
				PatchesMod.Log(cleared == 0
					? "dropped item owner fix: no stale owner links in this save ✓"
					: $"dropped item owner fix: cleared {cleared} stale owner link(s) on dropped items");
			}
			catch (Exception e)
			{
				PatchesMod.Log($"dropped item owner fix: ✗ load cleanup failed: {e}");
			}
		}
	}
}
