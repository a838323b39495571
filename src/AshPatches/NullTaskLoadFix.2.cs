using System;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using HarmonyLib;

namespace AshPatches;

/// <summary>
/// An agent can be saved with no active task, and the load that follows dereferences that null.
///
/// THE FIX. A postfix on <c>SaveData.RecordReadPostProcess</c> gives every agent on the active map
/// that has no task an idle one.
/// </summary>
internal static class NullTaskLoadFix
{
    /// <summary>
    /// Writes the private activeTask field directly.
    /// </summary>
    private static readonly AccessTools.FieldRef<Agent, Task> ActiveTaskField =
        AccessTools.FieldRefAccess<Agent, Task>("activeTask");

    internal static void Apply(Harmony harmony)
    {
        var hook = AccessTools.Method(typeof(SaveData), "RecordReadPostProcess");
        var agentType = typeof(Agent);
        var idleCtor = AccessTools.Constructor(typeof(TaskIdle), new[] { typeof(Agent) });
        var actField = AccessTools.Field(agentType, "activeTask");

        // Nothing is patched unless the hook, the TaskIdle(Agent) constructor and the activeTask
        // field all exist.
        if (hook == null || idleCtor == null || actField == null)
        {
            PatchesMod.Log("null task load fix: ✗ NOT applied — the game code it depends on has changed.");
            return;
        }
        harmony.Patch(hook, postfix: new HarmonyMethod(typeof(NullTaskLoadFix), nameof(AfterPostProcess)));
        PatchesMod.Log("null task load fix: applied");
    }

    /// <summary>
    /// Runs after the save's records have been read, and gives every agent on the active map that
    /// has no task an idle one.
    /// </summary>
    private static void AfterPostProcess()
    {
        try
        {
            // Only the active map is covered; agents on other maps are left as they are.
            var map = Ascent.Worlds.World.Active?.ActiveMap;
            if (map == null) return;
            int filled = 0;

            foreach (var ag in map.GetSpawnedEntities<Agent>())
            {
                // Agents that already have a task keep it.
                if (ag.ActiveTask != null) continue;
                ActiveTaskField(ag) = new TaskIdle(ag);
                filled++;
                // One line per filled agent, naming its faction or "no faction".
                PatchesMod.Log("null task load fix: "
                    + $"{ag.ShortNameOrLabel} ({ag.Faction?.DecName ?? "no faction"}) "
                    + "was saved with no task; given an idle task so the load can finish");
            }
            // A summary line is logged even when nothing was filled.
            PatchesMod.Log(filled == 0
                ? "null task load fix: every agent has a task ✓"
                : $"null task load fix: filled {filled} missing task(s)");
        }
        catch (Exception e) { PatchesMod.Log("null task load fix: ✗ failed: " + e); }
    }
}
