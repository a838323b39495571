/*
 * Applies every fix once per process and provides shared logging and patching helpers. ApplyAll
 * records the route that reached it in process-wide AppDomain data. A second call by any route, or
 * a run alongside an assembly named in OlderAssemblies, therefore stands down instead of patching
 * twice. It then calls each fix's Apply with one Harmony instance and arms the mod-list guard
 * last. PatchShared sends patches through the Harmony of a loaded AshHarmony assembly when there
 * is one, and Log writes every message to a temp file and the Godot console.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Ascent.Maps;
using HarmonyLib;

namespace AshPatches;

public static class PatchesMod
{
    private const string AppliedKey = "renrimex.patches.applied";
    /// What the name used to be. A copy of that build that is already running makes this copy
    /// step aside. Read from the assemblies loaded in the process, not from files.
    private static readonly string[] OlderAssemblies = { "AshPatches" };
    /// <summary>
    /// _shared holds the other assembly's Harmony instance and _sharedMethod its HarmonyMethod
    /// type. Both are found by reflection only once, as guarded by _sharedTried.
    /// </summary>
    private static object _shared;
    private static bool _sharedTried;
    private static Type _sharedMethod;
    private static readonly object Gate = new();

    public static void ApplyAll(string route)
    {
        // Two loaders can arrive in either order in the same process; exactly one of them patches.
        lock (Gate)
        {
            // The AppDomain data slot is shared by every assembly in the process, so a copy loaded
            // by another route sees the first route's name. The same route arriving twice returns
            // without logging.
            var prior = AppDomain.CurrentDomain.GetData(AppliedKey) as string;
            if (prior != null)
            {
                if (prior != route)
                    Log($"already applied through the {prior}; the copy loaded through the {route} stands down.");
                return;
            }
            foreach (var old in AppDomain.CurrentDomain.GetAssemblies())
            {
                var n = old.GetName().Name;
                if (Array.IndexOf(OlderAssemblies, n) >= 0)
                {
                    Log($"an older copy of Patches ({n}, {old.GetName().Version}) is already running, most likely installed " +
                        "through the RenriMex Hub; this copy stands down. Update Patches in the Hub, or remove one copy.");
                    // The key is set here too, so any later arrival also stands down.
                    AppDomain.CurrentDomain.SetData(AppliedKey, "older copy (" + n + ")");
                    return;
                }
            }
            AppDomain.CurrentDomain.SetData(AppliedKey, route);
        }
        // Patching runs outside the lock. Each Apply logs and returns when its targets are
        // missing. An exception from one Apply skips all the later ones and is logged.
        try
        {
            var harmony = new Harmony("renrimex.patches");
            MountainLoadFix.Apply(harmony);
            BlackPreviewFix.Apply(harmony);
            ExpeditionSaveFix.Apply(harmony);
            NullTaskLoadFix.Apply(harmony);
            PortalCostGuard.Apply(harmony);
            DroppedItemOwnerFix.Apply(harmony);
            UnsetEntitySaveFix.Apply(harmony);
            MoveToAreaFix.Apply(harmony);
            FootstepFix.Apply(harmony);
            LineOfSightCacheFix.Apply(harmony);
            BillQueueFix.Apply(harmony);
            StaleHoldFix.Apply(harmony);
            PowerSwitch.Apply(harmony);
            ReachCheckCache.Apply(harmony);
            RegionReachCache.Apply(harmony);
            TooltipMouseFix.Apply(harmony);
            SolarMoonFix.Apply(harmony);
            WallCutawayFix.Apply();
            ModListGuard.Arm();
            Log("Patches initialised through the " + route + ".");
        }
        catch (Exception ex) { Log("Init failed: " + ex); }
    }

    /// <summary>
    /// Patches through the Harmony of a loaded AshHarmony assembly when there is one, so the same
    /// methods are not hooked by a second Harmony instance. Falls back to plain Harmony when no
    /// shared provider is loaded.
    /// </summary>
    internal static void PatchShared(Harmony harmony, MethodBase target, MethodInfo prefix = null, MethodInfo postfix = null)
    {
        if (!_sharedTried)
        {
            _sharedTried = true;
            try
            {
                var provider = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(x => x.GetName().Name == "AshHarmony");
                var hType = provider?.GetType("HarmonyLib.Harmony");
                var mType = provider?.GetType("HarmonyLib.HarmonyMethod");
                // If the provider's Harmony is this assembly's own type, plain Harmony is used
                // instead.
                if (hType != null && mType != null && hType != typeof(Harmony))
                    _shared = Activator.CreateInstance(hType, "renrimex.patches.shared");
                _sharedMethod = mType;
            }
            catch { _shared = null; }
        }
        if (_shared != null)
        {
            // Takes the first Patch overload with at least five parameters whose first parameter
            // is MethodBase. The slots after prefix and postfix stay null.
            var patch = _shared.GetType().GetMethods()
                .First(m => m.Name == "Patch" && m.GetParameters().Length >= 5
                            && m.GetParameters()[0].ParameterType == typeof(MethodBase));
            var p = new object[patch.GetParameters().Length];
            p[0] = target;
            p[1] = prefix == null ? null : Activator.CreateInstance(_sharedMethod, prefix);
            p[2] = postfix == null ? null : Activator.CreateInstance(_sharedMethod, postfix);
            patch.Invoke(_shared, p);
            return;
        }
        harmony.Patch(target,
            prefix: prefix == null ? null : new HarmonyMethod(prefix),
            postfix: postfix == null ? null : new HarmonyMethod(postfix));
    }

    internal static void Log(string m)
    {
        // Each output is tried separately and its failures are swallowed, so logging never throws
        // into the game.
        try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "ashpatches.log"), $"{DateTime.Now:HH:mm:ss}  {m}" + Environment.NewLine); }
        catch { }
        try { Godot.GD.Print("[Patches] " + m); }
        catch { }
    }
}
