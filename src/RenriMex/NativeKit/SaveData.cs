/*
 * Keeps each registered mod's data inside the game's own save, as plain text under the mod's own
 * label, so a save still loads without the mod. When the game writes its save, each blob's save
 * function is asked for its text; after a save's records are read, each blob's load function gets
 * that text, its version and whether the save held it at all.
 */
using HarmonyLib;

namespace RenriMex.NativeKit;

internal static class SaveData
{
    private sealed class Blob
    {
        public string Label;
        public int Version;
        public Func<string> Save;
        public Action<string, int, bool> Load;
        public Action<string> Log;
        /// <summary>The text read from the last save, "version\ndata"; null when it held none.</summary>
        public string Read;
    }

    private static readonly Dictionary<string, Blob> Blobs = new();
    private static bool _hooked;

    internal static void Register(string owner, string key, int version, Func<string> save, Action<string, int, bool> load, Action<string> log)
    {
        string label = "renrimex:" + owner + "/" + key;
        Blobs[label] = new Blob { Label = label, Version = version, Save = save, Load = load, Log = log };
        if (_hooked)
        {
            return;
        }
        try
        {
            var harmony = new Harmony("renrimex.nativekit.savedata");
            harmony.Patch(AccessTools.Method(typeof(Ascent.Maps.SaveData), "Record"),
                postfix: new HarmonyMethod(typeof(SaveData), nameof(AfterRecord)));
            harmony.Patch(AccessTools.Method(typeof(Ascent.Maps.SaveData), "RecordReadPostProcess"),
                postfix: new HarmonyMethod(typeof(SaveData), nameof(AfterRead)));
            _hooked = true;
        }
        catch (Exception e)
        {
            log("save data: ✗ could not hook the game's save: " + e.Message);
        }
    }

    private static void AfterRecord(Dec.Recorder recorder)
    {
        foreach (Blob blob in Blobs.Values)
        {
            try
            {
                bool writing = recorder.Mode == Dec.Recorder.Direction.Write;
                string text = writing ? blob.Version + "\n" + blob.Save() : null;
                recorder.Record(ref text, blob.Label);
                if (!writing)
                {
                    blob.Read = text;
                }
            }
            catch (Exception e)
            {
                blob.Log($"save data: ✗ {blob.Label}: {e.Message}");
            }
        }
    }

    private static void AfterRead()
    {
        foreach (Blob blob in Blobs.Values)
        {
            try
            {
                int split = blob.Read?.IndexOf('\n') ?? -1;
                if (split < 0)
                {
                    blob.Load(null, 0, false);
                }
                else
                {
                    blob.Load(blob.Read[(split + 1)..], int.Parse(blob.Read[..split]), true);
                }
            }
            catch (Exception e)
            {
                blob.Log($"save data: ✗ {blob.Label}: {e.Message}");
            }
            blob.Read = null;
        }
    }
}
