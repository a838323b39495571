/*
 * Reduces solar panel output and its light readout by the sun's fraction of the combined sun and
 * moon light energy, which is read by reflection from the map's lighting. The output postfix
 * multiplies GetOutput's result by that fraction and rounds it. The readout postfix replaces the
 * text generator under the readout's "Light Level" label, so the fraction is recomputed whenever
 * that text is generated. The readout part is optional and is skipped with a log line when its
 * methods are missing.
 */
using System.Reflection;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using HarmonyLib;

namespace AshPatches;

/// <summary>
/// Solar panel output counts only the sun's share of the celestial light.
/// <see cref="SolarPowerGenerator.GetOutput"/> is scaled by the sun's share of
/// the sun's and the moon's light energy, and the panel's light readout shows
/// the light level scaled by the same share.
/// </summary>
internal static class SolarMoonFix
{
	private static FieldInfo _celestial;
	private static FieldInfo _sun;
	private static FieldInfo _moon;
	private static MethodInfo _lightLevel;
	internal static void Apply(Harmony harmony)
	{
		var getOutput = AccessTools.Method(typeof(SolarPowerGenerator), nameof(SolarPowerGenerator.GetOutput));
		_celestial = AccessTools.Field(typeof(Lighting), "celestial");
		_sun = AccessTools.Field(typeof(LightingCelestial), "sun");
		_moon = AccessTools.Field(typeof(LightingCelestial), "moon");
		if (getOutput == null || _celestial == null || _sun == null || _moon == null)
		{
			PatchesMod.Log("solar moon fix: ✗ NOT applied — the game code it depends on has changed.");
			return;
		}
		PatchesMod.PatchShared(harmony, getOutput, postfix: AccessTools.Method(typeof(SolarMoonFix), nameof(Postfix)));
		// The panel's readout shows the light level too; it is scaled by the same share.
		_lightLevel = AccessTools.PropertyGetter(typeof(SolarPowerGenerator), nameof(SolarPowerGenerator.LightLevel));
		var readout = AccessTools.Method(typeof(SolarPowerGenerator), nameof(SolarPowerGenerator.MakeInfoReadout), [typeof(Godot.Control)]);
		if (_lightLevel != null && readout != null)
			PatchesMod.PatchShared(harmony, readout, postfix: AccessTools.Method(typeof(SolarMoonFix), nameof(ReadoutPostfix)));
		else
			PatchesMod.Log("solar moon fix: the panel's light readout was not found — it still counts moonlight");
		PatchesMod.Log("solar moon fix: applied");
	}
	/// The sun's share of this planet's total celestial light; 1 when neither
	/// light gives any energy or the lights can't be read.
	internal static float SunShare(Map map, out string why)
	{
		try
		{
			// A missing light, or one that is not a DirectionalLight3D, counts as zero energy; why
			// only describes what was read.
			var celestial = _celestial.GetValue(map.Lighting);
			var sun = _sun.GetValue(celestial);
			var moon = _moon.GetValue(celestial);
			var s = (sun as Godot.DirectionalLight3D)?.LightEnergy ?? 0f;
			var m = (moon as Godot.DirectionalLight3D)?.LightEnergy ?? 0f;
			why = $"celestial {(celestial == null ? "null" : "ok")}, sun {(sun == null ? "null" : s.ToString("0.00"))}, moon {(moon == null ? "null" : m.ToString("0.00"))}";
			// Example: sun energy 3 and moon energy 1 give 0.75; a moon at 0 gives 1, and both at
			// 0 also give 1.
			return s + m <= 0f ? 1f : s / (s + m);
		}
		catch (System.Exception e)
		{
			why = "unreadable: " + e.Message;
			return 1f;
		}
	}
	private static void ReadoutPostfix(SolarPowerGenerator __instance, Godot.Control parent)
	{
		// The light level line's text is replaced by the sunlight the panel gets.
		try
		{
			var owner = parent?.GetNodeOrNull("Light Level") as Godot.Label;
			if (owner == null)
				return;
			// The generator captures the panel and reads LightLevel and the share on every call;
			// any exception yields an empty line.
			foreach (Godot.Node child in owner.GetChildren())
				if (child is Ascent.UI.DynamicText { } t)
					t.TextGen = () =>
					{
						// Example: light level 0.8 at share 0.75 shows about 60 percent.
						try { var level = (float)_lightLevel.Invoke(__instance, null); return "Sunlight: " + (level * SunShare(__instance.Map, out _)).ToString("P0"); }
						catch { return ""; }
					};
		}
		catch
		{
		}
	}
	private static void Postfix(SolarPowerGenerator __instance, ref int __result)
	{
		// Zero or negative output and panels without a map are left unchanged.
		if (__result <= 0 || __instance?.Map == null)
			return;
		var share = SunShare(__instance.Map, out _);
		// Example: output 10 at share 0.75 becomes 7.5, rounded to 8; a share of exactly 1 skips
		// the multiply.
		if (share < 1f)
			__result = Godot.Mathf.RoundToInt(__result * share);
	}
}
