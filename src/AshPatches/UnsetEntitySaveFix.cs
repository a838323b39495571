/*
 * While an entity is being written, a null Components list is temporarily set to componentsToLoad,
 * or an empty list when that is null too. The finalizer sets it back to null once Record ends. The
 * __state flag carries whether the prefix made that swap, so only swapped entities are restored,
 * and reading or entities that already have components are left alone.
 */
using Ascent.Entities;
using Dec;
using HarmonyLib;

namespace AshPatches;

/// <summary>
/// An entity that was loaded but never set up has no <i>Components</i> list,
/// and saving it fails. While such an entity is saved, its <i>Components</i>
/// are pointed at the components it was loaded with (<i>componentsToLoad</i>),
/// and set back to null once its <c>Record</c> is done.
/// </summary>
internal static class UnsetEntitySaveFix
{
	private static int _written;
	private static readonly AccessTools.FieldRef<Entity, List<Component>> Components = AccessTools.FieldRefAccess<Entity, List<Component>>("Components");
	private static readonly AccessTools.FieldRef<Entity, List<Component>> ComponentsToLoad = AccessTools.FieldRefAccess<Entity, List<Component>>("componentsToLoad");
	internal static void Apply(Harmony harmony)
	{
		var record = AccessTools.Method(typeof(Entity), "Record", [typeof(Dec.Recorder)]);
		if (record == null || AccessTools.Field(typeof(Entity), "Components") == null || AccessTools.Field(typeof(Entity), "componentsToLoad") == null)
		{
			PatchesMod.Log("unset entity save fix: ✗ NOT applied — the game code it depends on has changed.");
			return;
		}
		harmony.Patch(record,
			prefix: new HarmonyMethod(typeof(UnsetEntitySaveFix), nameof(Prefix)),
			finalizer: new HarmonyMethod(typeof(UnsetEntitySaveFix), nameof(Finalizer)));
		PatchesMod.Log("unset entity save fix: applied");
	}
	private static void Prefix(Entity __instance, Dec.Recorder recorder, out bool __state)
	{
		__state = false;
		// Reading is untouched, and so is any entity whose Components already exist.
		if (recorder.Mode != Dec.Recorder.Direction.Write || Components(__instance) != null)
			return;
		Components(__instance) = ComponentsToLoad(__instance) ?? [];
		__state = true;
		// Only the first five swaps are logged.
		if (_written++ < 5)
			PatchesMod.Log($"unset entity save fix: saved {__instance} with its loaded components (never set up after load)");
	}
	/// <summary>
	/// A finalizer runs whether Record returned or threw, so the null is restored either way;
	/// returning __exception passes any exception on unchanged.
	/// </summary>
	private static Exception Finalizer(Entity __instance, bool __state, Exception __exception)
	{
		if (__state)
			Components(__instance) = null;
		return __exception;
	}
}
