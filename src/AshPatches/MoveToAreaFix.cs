/*
 * A Harmony prefix on the move-to-area decision node picks a destination by random sampling in
 * place of the game's own search. It reads the agent's group objective bounds and samples up to
 * Tries positions. It builds a move task for the first position the pathfinder reports reachable.
 * Returning false skips the original method, and returning true hands the call back to it.
 */
using System;
using Ascent.AI;
using Ascent.Engine;
using Godot;
using HarmonyLib;
using Ascent.Entities;

namespace AshPatches;

/// <summary>
/// Replaces the search in <see cref="DecisionNode_MoveToArea"/>'s <c>TryGetTaskFor</c>: it tries up
/// to <see cref="Tries"/> random positions inside the group objective's bounds and moves the agent
/// to the first one the agent can reach. An agent already inside the area, an empty area or an
/// agent without a pathfinder gets no task. When no position is found, areas of up to
/// <see cref="SweepAtMost"/> positions are left to the game's own search; larger ones get no task.
/// </summary>
internal static class MoveToAreaFix
{
    /// Areas of at most this many positions fall back to the game's own search.
    internal const int SweepAtMost = 4096;

    /// Random positions tried per call.
    internal const int Tries = 256;

    /// <summary>
    /// Makes the success message for a large area appear once per session.
    /// </summary>
    private static bool _announced;

    internal static void Apply(Harmony harmony)
    {
        var method = AccessTools.Method(typeof(DecisionNode_MoveToArea), "TryGetTaskFor",
            new[] { typeof(Agent), typeof(Task).MakeByRefType() });
        var hasPoint = AccessTools.Method(typeof(AabbI), nameof(AabbI.HasPoint), new[] { typeof(Vector3I) });
        // HasPoint is checked for presence because the prefix calls it.
        if (method == null || hasPoint == null)
        {
            PatchesMod.Log("move-to-area fix: ✗ NOT applied — the game code it depends on has changed.");
            return;
        }
        harmony.Patch(method, prefix: new HarmonyMethod(typeof(MoveToAreaFix), nameof(Prefix)));
        PatchesMod.Log("move-to-area fix: applied");
    }

    private static bool Prefix(Agent agent, ref Task task, ref bool __result)
    {
        try
        {
            var objective = agent.Group?.Objective;
            // Agents without a group objective are left to the original method.
            if (objective == null) return true;
            var bounds = objective.Bounds;

            if (bounds.Size == Vector3I.Zero
                || bounds.HasPoint(agent.PositionWorld.ToMapSpace())
                || agent.PathFinder == null)
            {
                task = null;
                __result = false;
                return false;
            }

            // Computed in long so that large areas cannot overflow int. For example, 64×64×1 gives
            // 4096, which is still left to the game's search on failure, while 65×64×1 gives 4160,
            // which gives up.
            long positions = (long)bounds.Size.X * bounds.Size.Y * bounds.Size.Z;
            for (int tries = 0; tries < Tries; tries++)
            {
                // Godot's integer RandRange includes both ends, so each axis spans Position to
                // Position + Size − 1. With Position.X 10 and Size.X 5, that is 10 to 14.
                var candidate = new Vector3I(
                    bounds.Position.X + GD.RandRange(0, bounds.Size.X - 1),
                    bounds.Position.Y + GD.RandRange(0, bounds.Size.Y - 1),
                    bounds.Position.Z + GD.RandRange(0, bounds.Size.Z - 1));

                if (agent.PathFinder.IsPathReachable(candidate.ToWorldSpace()))
                {
                    task = new TaskMove(agent, candidate.ToWorldSpace(), objective.Walk, false);
                    __result = true;
                    if (!_announced && positions > SweepAtMost)
                    {
                        _announced = true;
                        PatchesMod.Log($"move-to-area fix: ✔ {agent.ShortNameOrLabel} found a spot in a {bounds.Size.X}×{bounds.Size.Y}×{bounds.Size.Z} area ({positions} positions) in {tries + 1} check(s) — first use; not logged again.");
                    }
                    return false;
                }
            }

            // Small areas are left to the game's own search; large ones give up.
            if (positions <= SweepAtMost) return true;

            task = null;
            __result = false;
            return false;
        }
        catch
        {
            // Any exception hands the call back to the original method untouched.
            return true;
        }
    }
}
