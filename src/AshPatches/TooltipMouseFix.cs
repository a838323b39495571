/*
 * After Tooltip.OpenTooltip runs, sets the private tooltip panel and every control below it to
 * ignore the mouse.
 */
using System.Reflection;
using Ascent.UI;
using Godot;
using HarmonyLib;

namespace AshPatches;

/// <summary>
/// Once a tooltip is open, its panel and every control under it ignore the
/// mouse, so the tooltip doesn't catch the pointer meant for what lies under it.
/// </summary>
internal static class TooltipMouseFix
{
	private static FieldInfo _panel;
	internal static void Apply(Harmony harmony)
	{
		var open = AccessTools.Method(typeof(Tooltip), nameof(Tooltip.OpenTooltip));
		_panel = AccessTools.Field(typeof(Tooltip), "TooltipPanel");
		if (open == null || _panel == null)
		{
			PatchesMod.Log("tooltip mouse fix: ✗ NOT applied — the game code it depends on has changed.");
			return;
		}
		harmony.Patch(open, postfix: new HarmonyMethod(typeof(TooltipMouseFix), nameof(Postfix)));
		PatchesMod.Log("tooltip mouse fix: applied");
	}
	private static void Postfix(Tooltip __instance)
	{
		try { if (_panel.GetValue(__instance) is Control { } c) IgnoreMouse(c); }
		catch { }
	}
	/// <summary>
	/// Recurses through GetChildren(true), which includes internal children; a child that is not a
	/// Control is not descended into, so controls beneath it keep their filter.
	/// </summary>
	private static void IgnoreMouse(Control c)
	{
		c.MouseFilter = Control.MouseFilterEnum.Ignore;
		foreach (var child in c.GetChildren(true))
			if (child is Control { } cc)
				IgnoreMouse(cc);
	}
}
