/*
 * Limits the two switch orders to switchable buildings in the opposite state and turns them into
 * work for humans. The task worker collects buildings carrying either order that no other agent
 * has reserved, then gives the agent the nearest reachable one; the same task is offered as a
 * right-click action. The task reserves the building, walks next to it if needed and runs the
 * toil. The toil builds up work while facing the building, then clears the switch order and calls
 * PowerSwitch.Set. No switch job starts while the game is writing its save.
 */
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.UI;
using Dec;

namespace AshPatches;

/// <summary>The switch-off order: valid on powered buildings that are on.</summary>
public class OrderWorker_AshPowerSwitchOff : OrderWorker
{
    /// <summary>
    /// The two validity checks are exact opposites, so a switchable building is a valid target for
    /// only one of the orders at a time.
    /// </summary>
    public override bool IsValidTarget(Entity entity) => PowerSwitch.IsSwitchable(entity) && !PowerSwitch.IsOff(entity);
}

public class OrderWorker_AshPowerSwitchOn : OrderWorker
{
    public override bool IsValidTarget(Entity entity) => PowerSwitch.IsSwitchable(entity) && PowerSwitch.IsOff(entity);
}

/// <summary>Hands out switch jobs for buildings that carry one of the switch orders.</summary>
public class TaskWorker_AshPowerSwitch : TaskWorker
{
    public override bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;

        // Only Human agents take switch jobs.
        if (agent is not Human)
        {
            return false;
        }

        OrderManager orderManager = agent.Map.OrderManager;
        var candidates = new List<Entity>();

        foreach (OrderDec order in new[] { PowerSwitch.OffOrder, PowerSwitch.OnOrder })
        {
            if (order != null)
            {
                // Buildings reserved by another agent are skipped, so two workers do not go to the
                // same switch.
                candidates.AddRange(orderManager.GetEntitiesWith(order)
                    .Where(e => !ReservationManager.IsReservedBySomeoneElse(e, agent)));
            }
        }

        // Checked after the candidates are gathered, so no job can pick up a building while its
        // order is held out of the save.
        if (candidates.Count == 0 || PowerSwitch.SaveBusy)
        {
            return false;
        }

        if (TaskUtility.TryGetNearestReachableEntity(agent, candidates, out Entity target))
        {
            task = new TaskAshPowerSwitch(agent, target);
            return true;
        }

        return false;
    }

    /// <summary>Right-click action that switches one building by hand.</summary>
    public override IEnumerable<ButtonData> GetContextActionsFor(Agent agent, Entity target)
    {
        // The label follows the current state; no action is offered while the save flag is set.
        if (agent is Human && PowerSwitch.IsSwitchable(target) && !PowerSwitch.SaveBusy)
        {
            yield return ContextMenuUtility.GetButtonDataToStartTask(
                (PowerSwitch.IsOff(target) ? "Switch on " : "Switch off ") + target.ShortNameOrLabel,
                agent, new TaskAshPowerSwitch(agent, target));
        }
    }
}

public class TaskAshPowerSwitch : Task
{
    /// <summary>
    /// Not readonly because Record writes it by reference.
    /// </summary>
    private Entity target;

    internal Entity Target => target;

    /// <summary>
    /// Reads the state on each call, so the text follows the building.
    /// </summary>
    public override string InfoReadoutString => "Switching " + (PowerSwitch.IsOff(target) ? "on " : "off ") + target.ShortNameOrLabel;

    /// <summary>
    /// Parameterless, used when the task is rebuilt from recorded data.
    /// </summary>
    public TaskAshPowerSwitch()
    {
    }

    public TaskAshPowerSwitch(Agent agent, Entity target) : base(agent)
    {
        this.target = target;
    }

    protected override void AddPersistentFailConditions()
    {
        // The task fails when the building cannot be reached at an adjacent cell or is reserved by
        // someone else.
        AddFailCondition(new FailOnEntityUnreachable(Agent, target, Ascent.Maps.Pathfinder.PathEndBehavior.Adjacent));
        AddFailCondition(new FailOnEntityReserved(Agent, target));
    }

    public override void Initialize()
    {
        base.Initialize();
        // This reservation is what IsReservedBySomeoneElse sees for other agents.
        ReservationManager.ReserveFor(target, Agent);
    }

    /// <summary>Moves next to the building, then works the switch.</summary>
    protected override IEnumerable<Toil> GetToils()
    {
        // The move is skipped when the worker is already next to the building.
        if (!TaskUtility.IsNextTo(Agent, target))
        {
            yield return new ToilMove(Agent, target.PositionWorld, Ascent.Maps.Pathfinder.PathEndBehavior.Adjacent)
            {
                HasPurpose = true,
            };
        }

        yield return new ToilAshPowerSwitch(Agent, target);
    }

    /// <summary>
    /// Two switch tasks on the same building count as the same task.
    /// </summary>
    public override bool IsEquivalent(Task other) => other is TaskAshPowerSwitch t && t.target == target;

    public override void Record(Recorder recorder)
    {
        base.Record(recorder);
        // Recorded as a shared reference to the building entity.
        recorder.Shared().Record(ref target, nameof(target));
    }
}

/// <summary>
/// The worker stands at the building and works the switch for a beat. The switch
/// is flipped once the work is done, and the switch order on the building is
/// taken off.
/// </summary>
public class ToilAshPowerSwitch : Toil
{
    private readonly Entity target;

    /// <summary>
    /// Progress needed to finish; at a WorkSpeedMult of 0.5 this takes two seconds.
    /// </summary>
    private const float Work = 1.0f;

    public ToilAshPowerSwitch(Agent agent, Entity target) : base(agent)
    {
        this.target = target;
        AnimType = ActionAnimTypeOf.Build;
        RequiredPosture = PostureTypeOf.Standing;
    }

    public override bool DoWork(double deltaTime)
    {
        // No work until the agent faces the target; work is scaled by WorkSpeedMult.
        if (!IsFacingAligned)
        {
            return false;
        }

        Progress += (float)deltaTime * WorkSpeedMult;

        if (Progress < Work)
        {
            return false;
        }

        // The building's current order decides which way the switch goes.
        OrderDec order = target.Order;
        // The switch-on order turns it on and the switch-off order turns it off. With no switch
        // order, as after a right-click, the building toggles: an off building gives true.
        bool turnOn = order == PowerSwitch.OnOrder
            || (order != PowerSwitch.OffOrder && PowerSwitch.IsOff(target));

        // The order is done with.
        if (order == PowerSwitch.OnOrder || order == PowerSwitch.OffOrder)
        {
            // The order is cleared before Set, so the building no longer shows as carrying it when
            // the state changes.
            target.Order = null;
        }

        PowerSwitch.Set(target, turnOn);
        // Finishes the toil once the switch is worked.
        return true;
    }

    /// <summary>Faces the building.</summary>
    public override float GetFacingAngle() => MathUtility.CalculateFacingTo(Agent.PositionWorld, target.PositionWorld);
}
