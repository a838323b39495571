using System;
using System.IO;
using HarmonyLib;

namespace AshPatches;

/// <summary>
/// Entry point that applies every patch once per process. An older copy of Patches that is
/// already loaded, or a copy that already applied them, makes this copy stand down.
/// </summary>
public static class PatchesMod
{
    /// <summary>
    /// AppDomain data is process-wide, so every copy of this code sees the same entry. Its value is
    /// the route that applied the patches.
    /// </summary>
    private const string AppliedKey = "renrimex.patches.applied";
    private static readonly object Gate = new object();
    private static readonly string[] OlderAssemblies = { "AshPatches" };

    public static void ApplyAll(string route)
    {
        lock (Gate)
        {
            var prior = AppDomain.CurrentDomain.GetData(AppliedKey) as string;
            if (prior != null)
            {
                // A repeat call through the same route returns silently.
                if (prior != route)
                    Log($"already applied through the {prior}; the copy loaded through the {route} stands down.");
                return;
            }
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var name = assembly.GetName().Name;
                if (Array.IndexOf(OlderAssemblies, name) >= 0)
                {
                    Log($"an older copy of Patches ({name}, {assembly.GetName().Version}) is already running, most likely installed "
                        + "through the RenriMex Hub; this copy stands down. "
                        + "Update Patches in the Hub, or remove one copy.");
                    // Recorded as applied, so later calls stand down without scanning the
                    // assemblies again.
                    AppDomain.CurrentDomain.SetData(AppliedKey, "older copy (" + name + ")");
                    return;
                }
            }
            // Set before patching, so a failed Apply is not retried.
            AppDomain.CurrentDomain.SetData(AppliedKey, route);
        }
        try
        {
            var harmony = new Harmony("renrimex.patches");
            // An exception from one Apply skips every Apply after it; the catch below logs it.
            MountainLoadFix.Apply(harmony);
            BlackPreviewFix.Apply(harmony);
            ExpeditionSaveFix.Apply(harmony);
            NullTaskLoadFix.Apply(harmony);
            PortalCostGuard.Apply(harmony);
            Log($"Patches initialised through the {route}.");
        }
        catch (Exception error) { Log("Init failed: " + error); }
    }

    internal static void Log(string m)
    {
        // Both sinks swallow their own errors, so logging never throws. The temp-dir file is
        // appended to across sessions.
        try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "ashpatches.log"), DateTime.Now.ToString("HH:mm:ss") + "  " + m + Environment.NewLine); } catch { }
        try { Godot.GD.Print("[Patches] " + m); } catch { }
    }
}
