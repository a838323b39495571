/*
 * Plain stand-in for the game's Ascent.AI: tasks run as toils with fail conditions, task and
 * order workers found through decs, reservations, orders, crafting and moving. Not the game; only
 * what the mod calls, patches or looks up, and what the host's part needs to run agents.
 */
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Dec;
using Godot;

namespace Ascent.AI;

/// <summary>Checked each tick of a task; false ends the task.</summary>
public abstract class FailCondition
{
    public abstract bool Evaluate();
}

/// <summary>True while the agent can reach the entity.</summary>
public class FailOnEntityUnreachable : FailCondition
{
    private readonly Agent agent;
    private readonly Entity entity;
    private readonly Pathfinder.PathEndBehavior endBehavior;

    public FailOnEntityUnreachable(Agent agent, Entity entity, Pathfinder.PathEndBehavior endBehavior)
    {
        this.agent = agent;
        this.entity = entity;
        this.endBehavior = endBehavior;
    }

    public static long Walks;

    public override bool Evaluate()
    {
        Walks++;
        return agent.PathFinder?.Reachable(agent.PositionWorld.ToMapSpace(), entity.PositionWorld.ToMapSpace(), endBehavior, agent) == true;
    }
}

/// <summary>True while nobody else holds the entity.</summary>
public class FailOnEntityReserved : FailCondition
{
    private readonly Agent agent;
    private readonly Entity entity;

    public FailOnEntityReserved(Agent agent, Entity entity)
    {
        this.agent = agent;
        this.entity = entity;
    }

    public override bool Evaluate() => !ReservationManager.IsReservedBySomeoneElse(entity, agent);
}

public abstract class Task
{
    private readonly List<FailCondition> _failConditions = new();
    private List<Toil> _toils;

    protected Task() { }
    protected Task(Agent agent) => Agent = agent;

    public Agent Agent { get; private set; }
    public virtual string InfoReadoutString => GetType().Name;

    protected virtual void AddPersistentFailConditions() { }
    public virtual void Initialize() { }
    protected abstract IEnumerable<Toil> GetToils();
    public virtual bool IsEquivalent(Task other) => other?.GetType() == GetType();

    public virtual void Record(Recorder recorder)
    {
        var agent = Agent;
        recorder.Record(ref agent, "agent");
        Agent = agent;
    }

    protected void AddFailCondition(FailCondition condition) => _failConditions.Add(condition);

    internal void Start()
    {
        AddPersistentFailConditions();
        Initialize();
        _toils = GetToils().ToList();
    }

    /// <summary>True once the task is over: finished, or failed on a condition.</summary>
    internal bool Tick(double deltaTime)
    {
        if (_toils == null) Start();
        if (_failConditions.Any(c => !c.Evaluate()))
        {
            ReservationManager.CleanReservationsOf(Agent);
            return true;
        }
        if (_toils.Count > 0 && _toils[0].DoWork(deltaTime)) _toils.RemoveAt(0);
        if (_toils.Count > 0) return false;
        ReservationManager.CleanReservationsOf(Agent);
        return true;
    }
}

public class TaskIdle : Task
{
    public TaskIdle(Agent agent) : base(agent) { }
    protected override IEnumerable<Toil> GetToils() => [];
}

public class WalkType { }

public class TaskMove : Task
{
    private readonly Vector3 destination;

    public TaskMove(Agent agent, Vector3 destination, WalkType walk, bool run) : base(agent) => this.destination = destination;

    public Vector3 Destination => destination;
    protected override IEnumerable<Toil> GetToils() => [new ToilMove(Agent, destination, Pathfinder.PathEndBehavior.Destination)];
}

/// <summary>Crafts one bill at a station; the worker holds the bill while it crafts.</summary>
public class TaskCraft : Task
{
    private readonly CraftingStation station;
    private readonly CraftingBill bill;

    public TaskCraft(Human human, CraftingStation station, CraftingBill bill) : base(human)
    {
        this.station = station;
        this.bill = bill;
    }

    public bool CanComplete() => !ReservationManager.IsReservedBySomeoneElse(station, Agent) && (bill.Worker == null || bill.Worker == Agent);

    public override void Initialize()
    {
        ReservationManager.ReserveFor(station, Agent);
        bill.Worker = Agent;
    }

    protected override IEnumerable<Toil> GetToils() => [new ToilMove(Agent, station.PositionWorld, Pathfinder.PathEndBehavior.Adjacent)];
}

public class ActionAnimType { }
public class PostureType { }

public static class ActionAnimTypeOf
{
    public static readonly ActionAnimType Build = new();
}

public static class PostureTypeOf
{
    public static readonly PostureType Standing = new();
}

public class Toil
{
    protected Toil(Agent agent) => Agent = agent;

    public Agent Agent { get; }
    public ActionAnimType AnimType { get; set; }
    public PostureType RequiredPosture { get; set; }
    public bool HasPurpose { get; set; }
    public float Progress { get; set; }
    public float WorkSpeedMult { get; set; } = 1f;
    /// <summary>The agent turns at once.</summary>
    public bool IsFacingAligned => true;

    /// <summary>True when the toil is done.</summary>
    public virtual bool DoWork(double deltaTime) => true;
    public virtual float GetFacingAngle() => 0f;
}

/// <summary>Steps the agent to the nearest cell that ends the path, in one tick, when a route is priced.</summary>
public class ToilMove : Toil
{
    private readonly Vector3 destination;
    private readonly Pathfinder.PathEndBehavior endBehavior;

    public ToilMove(Agent agent, Vector3 destination, Pathfinder.PathEndBehavior endBehavior) : base(agent)
    {
        this.destination = destination;
        this.endBehavior = endBehavior;
    }

    public override bool DoWork(double deltaTime)
    {
        var start = Agent.PositionWorld.ToMapSpace();
        var end = Agent.PathFinder?.PathEnd(start, destination.ToMapSpace(), endBehavior);
        if (end is { } cell && Agent.PathFinder.PathCost(start, cell) < float.MaxValue) Agent.PositionWorld = cell.ToWorldSpace();
        return true;
    }
}

public static class MathUtility
{
    public static float CalculateFacingTo(Vector3 from, Vector3 to) => MathF.Atan2(to.X - from.X, to.Z - from.Z);
}

public class TaskQueue
{
    private List<Task> queue = new();

    public void Enqueue(Task task) => queue.Add(task);

    internal Task Dequeue()
    {
        if (queue.Count == 0) return null;
        var task = queue[0];
        queue.RemoveAt(0);
        return task;
    }
}

public class TaskWorker
{
    public virtual bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;
        return false;
    }

    public virtual IEnumerable<ButtonData> GetContextActionsFor(Agent agent, Entity target) => [];
}

/// <summary>Names a task worker; agents ask the workers in the order the decs were loaded.</summary>
public class TaskWorkerDec : Dec.Dec
{
    public Type workerClass;
    private TaskWorker _worker;

    public TaskWorker Worker => _worker ??= (TaskWorker)Activator.CreateInstance(workerClass);

    public static Task FindTaskFor(Agent agent)
    {
        foreach (var dec in Database<TaskWorkerDec>.List)
            if (dec.Worker.TryGetTaskFor(agent, out var task))
                return task;
        return null;
    }

    /// <summary>The right-click rows every worker offers for the target.</summary>
    public static List<ButtonData> ContextActionsFor(Agent agent, Entity target) =>
        Database<TaskWorkerDec>.List.SelectMany(d => d.Worker.GetContextActionsFor(agent, target)).ToList();
}

/// <summary>Crafts at stations of one skill: the top bill only.</summary>
public abstract class TaskWorker_CraftBase : TaskWorker
{
    protected abstract SkillDec Skill { get; }

    protected bool TryTopBill(Human human, CraftingStation station, out Task task)
    {
        task = null;
        var bill = station.Bills.FirstOrDefault();
        if (bill == null || bill.OutputItem.Recipe.CraftingSkill != Skill || !bill.CanBeCraftedBy(human) || !bill.CanFulfillRecipe(human))
            return false;
        var craft = new TaskCraft(human, station, bill);
        if (!craft.CanComplete()) return false;
        task = craft;
        return true;
    }

    protected bool TryStations(Agent agent, Func<Human, CraftingStation, (bool, Task)> tryStation, out Task task)
    {
        task = null;
        if (agent is not Human human) return false;
        foreach (var station in agent.Map.GetSpawnedEntities<CraftingStation>())
        {
            var (found, t) = tryStation(human, station);
            if (found)
            {
                task = t;
                return true;
            }
        }
        return false;
    }
}

public class TaskWorker_Craft : TaskWorker_CraftBase
{
    protected override SkillDec Skill => SkillDecOf.Mechanics;

    public override bool TryGetTaskFor(Agent agent, out Task task) =>
        TryStations(agent, (h, s) => (TryTopBill(h, s, out var t), t), out task);
}

public class TaskWorker_Cook : TaskWorker_CraftBase
{
    protected override SkillDec Skill => SkillDecOf.Cooking;

    public override bool TryGetTaskFor(Agent agent, out Task task) =>
        TryStations(agent, (h, s) => (TryGetTaskFor(h, s, out var t), t), out task);

    public bool TryGetTaskFor(Human human, CraftingStation station, out Task task) => TryTopBill(human, station, out task);

    public override IEnumerable<ButtonData> GetContextActionsFor(Agent agent, Entity target)
    {
        if (agent is Human h && target is CraftingStation s && TryGetTaskFor(h, s, out var task))
            yield return ContextMenuUtility.GetButtonDataToStartTask("Cook " + s.Bills[0].OutputItem.Recipe.Label, agent, task);
    }
}

public class TaskWorker_Tailor : TaskWorker_CraftBase
{
    protected override SkillDec Skill => SkillDecOf.Tailoring;

    public override bool TryGetTaskFor(Agent agent, out Task task) =>
        TryStations(agent, (h, s) => (TryGetTaskFor(h, s, out var t), t), out task);

    public bool TryGetTaskFor(Human human, CraftingStation station, out Task task) => TryTopBill(human, station, out task);

    public override IEnumerable<ButtonData> GetContextActionsFor(Agent agent, Entity target)
    {
        if (agent is Human h && target is CraftingStation s && TryGetTaskFor(h, s, out var task))
            yield return ContextMenuUtility.GetButtonDataToStartTask("Tailor " + s.Bills[0].OutputItem.Recipe.Label, agent, task);
    }
}

public class OrderWorker
{
    public virtual bool IsValidTarget(Entity entity) => true;
}

public class OrderDec : Dec.Dec
{
    public Type workerClass;
    private OrderWorker _worker;

    public Texture2D Icon { get; set; }
    public OrderWorker Worker => _worker ??= (OrderWorker)Activator.CreateInstance(workerClass);
}

public class OrderManager
{
    private readonly Map _map;

    public OrderManager(Map map) => _map = map;

    /// <summary>The order's worker decides whether the entity takes it.</summary>
    public bool GiveOrder(Entity entity, OrderDec order)
    {
        if (!order.Worker.IsValidTarget(entity)) return false;
        entity.Order = order;
        return true;
    }

    public IEnumerable<Entity> GetEntitiesWith(OrderDec order) => _map.SpawnedEntities.Where(e => e.Order == order);
}

public static class ReservationManager
{
    private static readonly Dictionary<Entity, Dictionary<FactionDec, Agent>> EntityReservations = new();

    public static void ReserveFor(Entity entity, Agent agent)
    {
        if (!EntityReservations.TryGetValue(entity, out var byFaction))
            EntityReservations[entity] = byFaction = new();
        byFaction[agent.Faction] = agent;
    }

    public static bool IsReservedBySomeoneElse(Entity entity, Agent agent) =>
        EntityReservations.TryGetValue(entity, out var byFaction) && byFaction.Values.Any(a => a != agent);

    public static void CleanReservationForAgent(Entity entity, Agent agent)
    {
        if (EntityReservations.TryGetValue(entity, out var byFaction) && byFaction.TryGetValue(agent.Faction, out var holder) && holder == agent)
            byFaction.Remove(agent.Faction);
    }

    public static void CleanReservationsOf(Agent agent)
    {
        foreach (var entity in EntityReservations.Keys.ToList())
            CleanReservationForAgent(entity, agent);
    }
}

public static class TaskUtility
{
    public static bool IsNextTo(Agent agent, Entity entity)
    {
        var a = agent.PositionWorld.ToMapSpace();
        var e = entity.PositionWorld.ToMapSpace();
        return a.Y == e.Y && Math.Abs(a.X - e.X) + Math.Abs(a.Z - e.Z) == 1;
    }

    /// <summary>The nearest entity the agent can reach a cell next to.</summary>
    public static bool TryGetNearestReachableEntity(Agent agent, List<Entity> entities, out Entity nearest)
    {
        var from = agent.PositionWorld.ToMapSpace();
        nearest = entities
            .Where(e => agent.PathFinder.Reachable(from, e.PositionWorld.ToMapSpace(), Pathfinder.PathEndBehavior.Adjacent, agent))
            .OrderBy(e => Distance(from, e.PositionWorld.ToMapSpace()))
            .FirstOrDefault();
        return nearest != null;
    }

    internal static int Distance(Vector3I a, Vector3I b) => Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y) + Math.Abs(a.Z - b.Z);
}

public class Objective
{
    public AabbI Bounds { get; set; }
    public WalkType Walk { get; set; } = new();
}

public class Group
{
    public Objective Objective { get; set; }
}

/// <summary>The game's search for a spot in the group objective's bounds: every cell, in order.</summary>
public class DecisionNode_MoveToArea
{
    public static long CellsSearched;

    public bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;
        var objective = agent.Group?.Objective;
        if (objective == null || agent.PathFinder == null) return false;
        foreach (var cell in objective.Bounds.Cells())
        {
            CellsSearched++;
            if (agent.PathFinder.IsPathReachable(cell.ToWorldSpace()))
            {
                task = new TaskMove(agent, cell.ToWorldSpace(), objective.Walk, false);
                return true;
            }
        }
        return false;
    }
}
