/*
 * Runs in-game checks for the visible fixes: lighting given to a render preview before any world
 * exists, tooltips that let the mouse through, solar output scaled by the sun's share of sky
 * light, the wall shader's cutaway line, and the guard that rebuilds a wiped mod list. Each test
 * drives real engine objects and reads back engine state, the game log or shown dialogs. Because
 * of this, tests must restore globals such as the mod folder and the main menu flag.
 */
using System.Reflection;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;
using Xunit;

namespace Patches.Tests;

public class ScreenTests : GameTest
{
    [Fact]
    public void ThePreviewGetsTheLightingOnlyWithNoWorldLoaded()
    {
        // Closing first ensures that no world is loaded, so both previews take the no-world path.
        World.Close();
        new RenderPreview()._Ready();
        new RenderPreview()._Ready();
        object[] expected = [Vector3.One, Lighting.Setting_LightGridIntensity, Lighting.Setting_CelestialIntensity,
            Lighting.Setting_GodotLightingIntensity, Lighting.Setting_XZGridSharpness, Lighting.Setting_YGridSharpness,
            Lighting.Setting_YGridOffset, FogOfWar.Setting_HiddenFogIntensity, FogOfWar.Setting_HiddenFogHeight];
        Assert.Equal(expected, RenderingServer.LightingParameters);
        // A split that gives two pieces means the notice appears exactly once in the whole log,
        // even after two previews.
        Assert.Equal(2, Game.Log.Split("black preview fix: lighting initialised for the preview (no world loaded yet)").Length);

        // Keeping this reference lets Assert.Same confirm that readying a preview with a world
        // open leaves the existing parameter array in place rather than assigning a new one.
        var given = RenderingServer.LightingParameters;
        Scene.Open();
        new RenderPreview()._Ready();
        Assert.Same(given, RenderingServer.LightingParameters);
    }

    [Fact]
    public void AnOpenTooltipIgnoresTheMouse()
    {
        var tooltip = new Tooltip();
        tooltip.OpenTooltip("Lamp", "Gives light.");
        // Below yields a control followed by all of its Control descendants, depth first, so the
        // count of 4 covers the panel and everything under it.
        IEnumerable<Control> Below(Control c) => c.GetChildren().OfType<Control>().SelectMany(Below).Prepend(c);
        var panel = (Control)tooltip.GetNodeOrNull("TooltipPanel");
        Assert.Equal(4, Below(panel).Count());
        Assert.All(Below(panel), c => Assert.Equal(Control.MouseFilterEnum.Ignore, c.MouseFilter));
        // Only the panel tree ignores the mouse; the tooltip root itself still stops input.
        Assert.Equal(Control.MouseFilterEnum.Stop, tooltip.MouseFilter);
    }

    [Fact]
    public void SolarPanelsCountOnlyTheSunsShare()
    {
        var map = Scene.Open();
        var panel = map.Spawn(new StaticEntity(Scene.Solar), 1, 1);
        panel.TryGetComponent(out SolarPowerGenerator solar);
        // On a fresh map, the panel gives its full output of 10.
        Assert.Equal(10, solar.GetOutput());

        map.Lighting.SetCelestial(new DirectionalLight3D { LightEnergy = 3 }, new DirectionalLight3D { LightEnergy = 1 });
        map.Lighting.LightLevel = 0.8f;
        // The expected value fits the sun's share of the two energies, 3 / (3 + 1) = 0.75, times
        // the light level 0.8. That gives 0.6, and 0.6 of 10 is 6.
        Assert.Equal(6, solar.GetOutput());
        var readout = new Control();
        solar.MakeInfoReadout(readout);
        var line = (DynamicText)readout.GetNodeOrNull("Light Level").GetChildren().Single();
        // The single DynamicText under the Light Level node shows the same 0.6 as a percentage,
        // formatted with P0 in the current culture.
        Assert.Equal("Sunlight: " + 0.6f.ToString("P0"), line.CurrentText);
    }

    [Fact]
    public void TheWallShaderNoLongerTurnsTheCutawayOff()
    {
        var code = ResourceLoader.Load<ShaderInclude>("res://Textures/Walls/TriplanarDamage.gdshaderinc", null, ResourceLoader.CacheMode.Reuse).Code;
        Assert.Contains("// noCutaway |= int(sampleResult < 0.10); (removed by RenriMex Patches)", code);
        // Splitting on the assignment and skipping the first piece leaves one piece per
        // occurrence. A single piece means the commented-out line checked above is the only
        // occurrence left.
        Assert.Single(code.Split("noCutaway |=").Skip(1));
    }

    [Fact]
    public void AWipedModListIsWrittenBackWithoutTheModThatFailedToLoad()
    {
        var game = ModManager.ModFolderPath;
        var mods = Directory.CreateTempSubdirectory("mods").FullName;
        var list = Path.Combine(DirectoryUtility.GlobalizePath("user://"), "ActiveMods.xml");
        void Install(string mod, string dll, byte[] bytes)
        {
            Directory.CreateDirectory(Path.Combine(mods, mod, "Assembly"));
            File.WriteAllBytes(Path.Combine(mods, mod, "Assembly", dll), bytes);
        }
        // Check is static and non-public, so the test reaches it by reflection through the mod's
        // loaded assembly and runs the guard directly, without waiting for frames.
        void Check() => Game.Mod.GetType("AshPatches.ModListGuard")!.GetMethod("Check", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, null);
        // The patches mod is copied from the game's mod folder so that the guard loads from the
        // temporary folder too.
        foreach (var dll in Directory.GetFiles(Path.Combine(game, "renrimex.patches", "Assembly")))
            Install("renrimex.patches", Path.GetFileName(dll), File.ReadAllBytes(dll));
        // Three bytes are not a .NET assembly, so this mod fails to load. About.xml supplies the
        // display name that the dialog quotes.
        Install("broken", "Broken.dll", [1, 2, 3]);
        // A real assembly keeps this mod loadable, so it stays in the restored list.
        Install("later", "Dec.dll", File.ReadAllBytes(typeof(Dec.Dec).Assembly.Location));
        File.WriteAllText(Path.Combine(mods, "broken", "About.xml"), "<about><name>Broken Mod</name></about>");
        try
        {
            ModManager.ModFolderPath = mods;
            ModManager.ApplyModList(ModManager.GetAllMods(), ["renrimex.patches", "broken", "later"]);
            // Deleting the saved list produces the wiped state that the guard detects. The mark
            // limits the log check to what follows.
            File.Delete(list);
            var mark = Game.Mark;
            MainMenu.IsOpen = true;
            // Two frames with the main menu open give the guard its chance to run.
            Game.Frames(2);

            Assert.Equal(["renrimex.patches", "later"], ModManager.GetActiveMods());
            Assert.True(File.Exists(list));
            Assert.Contains("mod-list guard: the game cleared the mod list after failing to load broken/Assembly/Broken.dll " +
                "(the file is damaged or is not a .NET assembly). Restored the list with broken turned off. Not running this session: later.", Game.LogSince(mark));
            Assert.Equal("A mod could not be loaded", DialogMaker.Shown.Last().Header);
            Assert.Contains("“Broken Mod” could not be loaded", DialogMaker.Shown.Last().Text);

            // After the failure is reported, neither a repeat check nor an empty list with no
            // saved file brings another dialog.
            var shown = DialogMaker.Shown.Count;
            Check();
            ModManager.ApplyModList(ModManager.GetAllMods(), []);
            File.Delete(list);
            Check();
            Assert.Equal(shown, DialogMaker.Shown.Count);

            // A non-empty active list whose file is missing is saved again and reported under a
            // different header.
            ModManager.ApplyModList(ModManager.GetAllMods(), ["renrimex.patches", "later"]);
            File.Delete(list);
            Check();
            Assert.Equal("Your mod list was restored", DialogMaker.Shown.Last().Header);
            Assert.Equal(["renrimex.patches", "later"], ModManager.GetActiveMods());
            Assert.True(File.Exists(list));
        }
        finally
        {
            // Putting these globals back keeps later tests from seeing the temporary mod folder or
            // an open menu.
            MainMenu.IsOpen = false;
            ModManager.ModFolderPath = game;
        }
    }
}
