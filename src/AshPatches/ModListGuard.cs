/*
 * Detects, once per session, that the game wiped the saved active-mod list during startup, and
 * writes the list back. Arm hooks the scene tree's per-frame event, and the first frame with the
 * main menu open unhooks it and runs Check exactly once. Check treats a missing ActiveMods.xml
 * alongside a non-empty in-memory list as the wipe. It then asks WhyNotLoaded whether each active
 * mod's Assembly DLLs are in the game's load context. The first mod with an unloaded DLL is
 * dropped from the rewritten list and reported in a dialog and the log.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Runtime.Loader;
using Ascent.Engine;
using Ascent.UI;
using Godot;

namespace AshPatches;

/// When the game's mod-list reader hits a single assembly it cannot load, it gives up on the whole list
/// and the player's active mods are cleared.
///
/// Once the main menu is open, this checks whether that happened. If it did, it finds the active mod
/// whose code did not load, writes the list back with that mod turned off and tells the player.
/// If every active mod's code loaded, the list is written back unchanged.
internal static class ModListGuard
{
    /// <summary>
    /// _armed makes Arm idempotent. _done keeps Check to at most one run even if a frame event
    /// arrives after unhooking. _tree is kept so OnFrame can unhook itself.
    /// </summary>
    private static bool _armed;
    private static bool _done;
    private static SceneTree _tree;

    internal static void Arm()
    {
        if (_armed) return;
        _armed = true;
        _tree = Engine.GetMainLoop() as SceneTree;
        // Without a SceneTree main loop there is no frame event to wait on, so the guard stays off
        // for the session.
        if (_tree == null) { PatchesMod.Log("mod-list guard: no scene tree — not armed."); return; }
        _tree.ProcessFrame += OnFrame;
        PatchesMod.Log("mod-list guard: armed.");
    }

    private static void OnFrame()
    {
        // The flag is set before Check runs, so a check that throws is never retried.
        if (_done || !MainMenu.IsOpen) return;
        _done = true;
        _tree.ProcessFrame -= OnFrame;
        try { Check(); }
        catch (System.Exception ex) { PatchesMod.Log("mod-list guard: check failed — " + ex); }
    }

    private static void Check()
    {
        // The wipe is recognised by this file being gone while ModManager still holds active mods;
        // if the file exists, the list was not cleared.
        var activeModsPath = Path.Combine(DirectoryUtility.GlobalizePath("user://"), "ActiveMods.xml");
        var activeMods = ModManager.GetActiveMods();

        // An empty list is also what a player gets by unchecking everything. That is not this bug,
        // and reading a wiped game as a wiped list would be the worst thing this could do.
        if (File.Exists(activeModsPath) || activeMods.Count == 0) return;

        // Mod code is looked up in the same context that holds ModManager's assembly, falling back
        // to the default context.
        var ctx = AssemblyLoadContext.GetLoadContext(typeof(ModManager).Assembly) ?? AssemblyLoadContext.Default;
        string culprit = null, badDll = null, reason = null;
        var notRunning = new List<string>();
        // Mods are walked in list order, and mods without an Assembly folder have no code to
        // check. Once a culprit is found, each later mod with code is only collected into
        // notRunning for the message, and its DLLs are not checked.
        foreach (var folder in activeMods)
        {
            var dir = Path.Combine(ModManager.ModFolderPath, folder, "Assembly");
            if (!Directory.Exists(dir)) continue;
            if (culprit != null) { notRunning.Add(folder); continue; }
            foreach (var dll in Directory.EnumerateFiles(dir, "*.dll"))
            {
                var why = WhyNotLoaded(ctx, dll);
                if (why != null) { culprit = folder; badDll = Path.GetFileName(dll); reason = why; break; }
            }
        }

        if (culprit == null)
        {
            // No culprit means the wipe had some other cause, so the original list is written back
            // as it was.
            ModManager.ApplyModList(ModManager.GetAllMods(), activeMods);
            PatchesMod.Log("mod-list guard: the game cleared the mod list this session but every active mod's code loaded; restored the list unchanged. See the game log for the error that caused it.");
            Show("Your mod list was restored", "While starting, the game hit an error loading mods and cleared your mod list. Patches has put it back, so your mods will still be enabled next time.\n\nThe game's log (godot.log) has the details of the error.");
            return;
        }

        // Drops every entry matching the culprit, ignoring case, and keeps the rest in their
        // order.
        var kept = activeMods.Where(m => !string.Equals(m, culprit, System.StringComparison.OrdinalIgnoreCase)).ToList();
        ModManager.ApplyModList(ModManager.GetAllMods(), kept);

        var display = DisplayName(culprit);
        PatchesMod.Log($"mod-list guard: the game cleared the mod list after failing to load {culprit}/Assembly/{badDll} ({reason}). " +
                       $"Restored the list with {culprit} turned off. Not running this " +
                       $"session: {(notRunning.Count == 0 ? "none" : string.Join(", ", notRunning))}.");

        var text =
            $"“{display}” could not be loaded ({badDll}: {reason}). When this happens the game stops " +
            "loading mods and clears your mod list.\n\n" +
            "Patches has restored your mod list with “" + display + "” turned off, so your other mods will load normally the next time you start the game.";
        if (notRunning.Count > 0)
            text += "\n\nUntil you restart, these mods are not running: " +
                    string.Join(", ", notRunning.Select(DisplayName)) +
                    ". Avoid saving before you restart — a save made now can lose what those mods keep in it.";
        text += "\n\nTo use “" + display + "” again, update or reinstall it, then turn it back on in the Mods menu.";
        Show("A mod could not be loaded", text);
    }

    /// Reports why this file was not loaded into the context, or null if it was.
    private static string WhyNotLoaded(AssemblyLoadContext ctx, string dll)
    {
        // Reading the assembly name only parses the file's metadata. A file that is not an
        // assembly or cannot be opened is reported as the failure itself.
        AssemblyName name;
        try { name = AssemblyName.GetAssemblyName(dll); }
        catch (System.BadImageFormatException) { return "the file is damaged or is not a .NET assembly"; }
        catch (System.Exception ex) { return "the file could not be read (" + ex.GetType().Name + ")"; }

        // Matches by simple name, ignoring case; the version and key carried in the name are not
        // compared.
        var loaded = ctx.Assemblies.FirstOrDefault(a =>
            string.Equals(a.GetName().Name, name.Name, System.StringComparison.OrdinalIgnoreCase));
        if (loaded == null) return "it was never loaded";

        // SafeLocation gives an empty string for an assembly with no file location. That never
        // equals a full path, so such assemblies fall through to the MVID comparison.
        if (string.Equals(SafeLocation(loaded), Path.GetFullPath(dll), System.StringComparison.OrdinalIgnoreCase))
            return null;

        // Loaded from somewhere else. The same build in another place has the same MVID,
        // read here from the file, and counts as loaded.
        var diskMvid = Mvid(dll);
        // Mvid signals an unreadable file with Guid.Empty, which is excluded here so a failed read
        // can never pass as a match.
        if (diskMvid != System.Guid.Empty && diskMvid == loaded.ManifestModule.ModuleVersionId)
            return null;

        return "a different " + name.Name + ".dll was already loaded by another mod";
    }

    private static System.Guid Mvid(string dll)
    {
        try
        {
            using var fs = File.OpenRead(dll);
            using var pe = new System.Reflection.PortableExecutable.PEReader(fs);
            var md = pe.GetMetadataReader();
            return md.GetGuid(md.GetModuleDefinition().Mvid);
        }
        catch { return System.Guid.Empty; }
    }

    private static string SafeLocation(Assembly a)
    {
        try { return string.IsNullOrEmpty(a.Location) ? "" : Path.GetFullPath(a.Location); }
        catch { return ""; }
    }

    private static string DisplayName(string folder)
    {
        try
        {
            var n = ModManager.GetModDataFor(folder).Name;
            return string.IsNullOrWhiteSpace(n) ? folder : n;
        }
        catch { return folder; }
    }

    private static void Show(string header, string text)
    {
        // The dialog's confirm action does nothing. The same text also goes to Godot's warning
        // output on one line, so it is recorded even if the dialog fails.
        try { DialogMaker.MakeTextBoxWithConfirm(header, text, () => { }); }
        catch (System.Exception ex) { PatchesMod.Log("mod-list guard: could not show the message — " + ex.Message); }
        try { GD.PushWarning("[Patches] " + header + ": " + text.Replace("\n", " ")); } catch { }
    }
}
