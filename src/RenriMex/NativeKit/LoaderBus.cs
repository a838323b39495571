/*
 * Events shared between RenriMex mods and their loader. Each owner keeps one handler per event.
 * The kit raises "WorldClosed" itself when the game's world closes.
 */
using System.Linq;

namespace RenriMex.NativeKit;

internal static class LoaderBus
{
    private static readonly Dictionary<(string Event, string Owner), Action<object>> Handlers = new();
    private static bool _hooked;

    /// <summary>True when a RenriMex loader (its AshHarmony assembly) is loaded in the process.</summary>
    internal static bool Present => AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "AshHarmony");

    internal static void Subscribe(string eventName, string owner, Action<object> handler)
    {
        Handlers[(eventName, owner)] = handler;
        if (!_hooked)
        {
            _hooked = true;
            Ascent.Worlds.World.Closed += () => Raise("WorldClosed", null);
        }
    }

    /// <summary>Calls every handler of the event; one that throws does not stop the others.</summary>
    internal static void Raise(string eventName, object argument)
    {
        foreach (var kv in Handlers.Where(kv => kv.Key.Event == eventName).ToList())
        {
            try { kv.Value(argument); }
            catch (Exception e) { HarmonyHome.Report(kv.Key.Owner, "ashpatches.log", $"{eventName} handler failed: {e.Message}"); }
        }
    }
}
