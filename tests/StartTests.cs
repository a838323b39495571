/*
 * Checks start-up of the patch mod: loading through the game's mod loader must run every fix, and
 * a second load from another source must back off without patching again. Both tests read the
 * shared game log, and the second also inspects Harmony's patch records.
 */
using System.Reflection;
using Ascent.Maps;
using Xunit;

namespace Patches.Tests;

public class StartTests : GameTest
{

    [Fact]
    public void TheGameModLoaderStartsEveryFix()
    {
        // Entries are matched exactly, so a change in a reported worker count fails the test.
        string[] applied =
        [
            "mountain load fix: applied", "black preview fix: applied", "ExpeditionSaveFix applied", "null task load fix: applied",
            "portal cost guard: applied", "dropped item owner fix: applied", "unset entity save fix: applied",
            "move-to-area fix: applied", "footstep fix: applied", "line-of-sight cache fix: applied",
            "bill queue fix: applied (2 of 2 workers)", "stale hold fix: applied (3 of 3 workers)", "power switch: applied",
            "reach check cache: applied", "region reach cache: applied", "tooltip mouse fix: applied", "solar moon fix: applied",
            "wall cutaway fix: applied", "mod-list guard: armed.", "Patches initialised through the game mod loader.",
        ];
        foreach (var line in applied)
            Assert.Contains("[Patches] " + line, Game.Log);
        Assert.DoesNotContain("NOT applied", Game.Log);
        Assert.DoesNotContain("Init failed", Game.Log);
    }

    [Fact]
    public void ASecondArrivalStandsDownAndPatchesNothingTwice()
    {
        var mark = Game.Mark;
        // The second-source call comes first. The log since the mark must hold only its stand-down
        // line, so the loader-named call adds nothing.
        Game.CallMod("AshPatches.PatchesMod", "ApplyAll", "RenriMex Hub");
        Game.CallMod("AshPatches.PatchesMod", "ApplyAll", "game mod loader");

        Assert.Equal("[Patches] already applied through the game mod loader; the copy loaded through the RenriMex Hub stands down." + Environment.NewLine,
            Game.LogSince(mark));
        var harmony = AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "0Harmony").GetType("HarmonyLib.Harmony")!;
        dynamic info = harmony.GetMethod("GetPatchInfo")!.Invoke(null, [typeof(Map).GetMethod("LoadSpawnedEntities")])!;
        // A single prefix on LoadSpawnedEntities shows that neither call patched that method
        // again.
        Assert.Equal(1, (int)info.Prefixes.Count);
    }
}
