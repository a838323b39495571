/*
 * Edits the wall shader include in place at startup, turning the one line that sets noCutaway from
 * the sampled value into a comment. Loading with CacheMode.Reuse takes the cached resource, so the
 * edit is made on the shared include rather than a separate copy. The include is left untouched
 * when the control variable is set, the include cannot be loaded, or the exact line is absent.
 */
using Godot;

namespace AshPatches;

/// <summary>
/// Removes the line of the wall shader include that turns the cutaway off
/// where the sampled value is below 0.10, so the cutaway also applies there.
///
/// With the control variable set to walls-off the fix is left out, for testing.
/// </summary>
internal static class WallCutawayFix
{
	private const string IncludePath = "res://Textures/Walls/TriplanarDamage.gdshaderinc";
	/// <summary>
	/// Read once when the class is first used; any other value applies the change.
	/// </summary>
	private static readonly bool ControlOff = System.Environment.GetEnvironmentVariable("RENRIMEX_PATCHES_CONTROL") == "walls-off";
	private const string HiddenTileException = "noCutaway |= int(sampleResult < 0.10);";
	private static ShaderInclude _include;
	internal static void Apply()
	{
		if (ControlOff)
		{
			PatchesMod.Log("wall cutaway fix: ⚠ CONTROL MODE walls-off — NOT applied (test only)");
			return;
		}
		try
		{
			var include = ResourceLoader.Load<ShaderInclude>(IncludePath, null, ResourceLoader.CacheMode.Reuse);
			var code = include?.Code;
			if (code == null)
			{
				PatchesMod.Log("wall cutaway fix: ✗ NOT applied — the wall shader was not found.");
				return;
			}
			// Ordinal exact match, so any change in spacing or value leaves the shader untouched.
			if (code.IndexOf(HiddenTileException, System.StringComparison.Ordinal) < 0)
			{
				PatchesMod.Log("wall cutaway fix: ✗ NOT applied — the wall shader has changed.");
				return;
			}
			// Replace edits every occurrence of the line, keeping its text behind a comment
			// marker.
			include.Code = code.Replace(HiddenTileException, "// noCutaway |= int(sampleResult < 0.10); (removed by RenriMex Patches)");
			_include = include; // kept so the edited include stays alive
			PatchesMod.Log("wall cutaway fix: applied");
		}
		catch (System.Exception e)
		{
			PatchesMod.Log("wall cutaway fix: ✗ NOT applied: " + e.Message);
		}
	}
}
