/*
 * A Harmony postfix on the save's record post-processing walks every agent spawned on the active
 * map. Where an agent's task is null, it writes a new idle task straight into the agent's private
 * activeTask field through a field reference. Each filled agent is logged, then a total. Any
 * exception is logged and swallowed, so the load goes on.
 */
using System;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using HarmonyLib;

namespace AshPatches;

/// <summary>
/// Some saves hold agents with no task, which the game does not expect once the load has
/// finished. After a save's records are post-processed, every agent on the active map that has
/// no task is given an idle task.
/// </summary>
internal static class NullTaskLoadFix
{
    private static readonly AccessTools.FieldRef<Agent, Task> ActiveTask =
        AccessTools.FieldRefAccess<Agent, Task>("activeTask");

    internal static void Apply(Harmony harmony)
    {
        var afterLoad = AccessTools.Method(typeof(SaveData), "RecordReadPostProcess");
        var idleConstructor = AccessTools.Constructor(typeof(TaskIdle), new[] { typeof(Agent) });
        // The private field is checked here because the postfix writes it; without it nothing is
        // patched.
        if (afterLoad == null || idleConstructor == null ||
            AccessTools.Field(typeof(Agent), "activeTask") == null)
        {
            PatchesMod.Log("null task load fix: ✗ NOT applied — the game code it depends on has changed.");
            return;
        }
        harmony.Patch(afterLoad,
            postfix: new HarmonyMethod(typeof(NullTaskLoadFix), nameof(AfterPostProcess)));
        PatchesMod.Log("null task load fix: applied");
    }

    private static void AfterPostProcess()
    {
        try
        {
            var map = World.Active?.ActiveMap;
            // Nothing is done when no world or map is active.
            if (map == null) return;
            var filled = 0;
            foreach (var agent in map.GetSpawnedEntities<Agent>())
            {
                if (agent.ActiveTask != null) continue;
                // The field is assigned directly, so no property logic on Agent runs.
                ActiveTask(agent) = new TaskIdle(agent);
                filled++;
                PatchesMod.Log($"null task load fix: {agent.ShortNameOrLabel} ({agent.Faction?.DecName ?? "no faction"}) " +
                               "was saved with no task; given an idle task so the load can finish");
            }
            PatchesMod.Log(filled == 0 ? "null task load fix: every agent has a task ✓"
                                       : $"null task load fix: filled {filled} missing task(s)");
        }
        catch (Exception ex)
        {
            PatchesMod.Log("null task load fix: ✗ failed: " + ex);
        }
    }
}
