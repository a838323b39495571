/*
 * Plain stand-in for the game's Ascent.Entities: entities and their decs, components, power,
 * agents, items and inventories, crafting stations and bills. Not the game; only what the mod
 * calls, patches or looks up, and what the host's part needs to build a map.
 */
using Ascent.AI;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.UI;
using Dec;
using Godot;

namespace Ascent.Entities;

public class EntityDec : Dec.Dec
{
    public string label;
    public readonly List<ComponentProps> comps = new();

    public bool HasComponentProps<T>() where T : ComponentProps => comps.Any(c => c is T);
}

public class StaticEntityDec : EntityDec
{
    public bool IsNavigationObstacle;
}

public class ComponentProps
{
    public virtual Component MakeComponent() => new Component();
}

public class Component
{
    public Entity Entity;

    public virtual void OnSpawn() { }
    public virtual void OnDespawn() { }
    public virtual void Record(Recorder recorder) { }
}

public class Entity
{
    /// <summary>Null on an entity that was loaded and never set up; componentsToLoad then holds them.</summary>
    public List<Component> Components;
    private List<Component> componentsToLoad;

    /// <summary>For loading: the entity is filled by Record.</summary>
    public Entity() { }

    public Entity(EntityDec dec)
    {
        Dec = dec;
        Components = dec.comps.Select(p => p.MakeComponent()).ToList();
        Components.ForEach(c => c.Entity = this);
    }

    public EntityDec Dec { get; private set; }
    public OrderDec Order { get; set; }
    public bool IsDestroyed { get; }
    public bool IsSpawned => Map != null;
    public Map Map { get; internal set; }
    public Vector3 PositionWorld { get; set; }
    public virtual string ShortNameOrLabel => Dec?.label ?? Dec?.DecName ?? GetType().Name;

    public bool TryGetComponent<T>(out T component) where T : Component
    {
        component = Components?.OfType<T>().FirstOrDefault();
        return component != null;
    }

    /// <summary>Sets up a loaded entity: its loaded components become its components.</summary>
    internal void SetUp()
    {
        if (Components != null) return;
        Components = componentsToLoad ?? new();
        componentsToLoad = null;
        Components.ForEach(c => c.Entity = this);
    }

    public virtual void Record(Recorder recorder)
    {
        var dec = Dec;
        var position = PositionWorld;
        var order = Order;
        recorder.Record(ref dec, "dec");
        recorder.Record(ref position, "position");
        recorder.Record(ref order, "order");
        (Dec, PositionWorld, Order) = (dec, position, order);
        if (recorder.Mode == Recorder.Direction.Write)
        {
            var components = new List<Component>(Components);
            recorder.Record(ref components, "components");
            for (int i = 0; i < components.Count; i++) components[i].Record(recorder.Scope("component" + i));
        }
        else
            recorder.Record(ref componentsToLoad, "components");
    }

    public override string ToString() => $"{ShortNameOrLabel} at {PositionWorld}";
}

public class StaticEntity : Entity
{
    public StaticEntity() { }
    public StaticEntity(StaticEntityDec dec) : base(dec) { }

    public StaticEntityDec StaticEntityDec => Dec as StaticEntityDec;

    /// <summary>One cell: the one it stands on.</summary>
    public IEnumerable<Vector3I> GetOccupiedTiles() => [PositionWorld.ToMapSpace()];
}

public class Wall : StaticEntity
{
    public Wall() { }
    public Wall(StaticEntityDec dec) : base(dec) { }
}

public class PoweredProps : ComponentProps
{
    public int consumption = 1;
    public override Component MakeComponent() => new PoweredComp();
}

/// <summary>A consumer on its map's electric grid.</summary>
public class PoweredComp : Component
{
    public bool HasPower { get; private set; }
    public int Consumption => (Entity.Dec.comps.OfType<PoweredProps>().FirstOrDefault()?.consumption) ?? 1;

    public void SetPowered(bool powered) => HasPower = powered;

    public override void OnSpawn() => Entity.Map.ElectricGrid.RegisterConsumer(this);

    public override void OnDespawn()
    {
        Entity.Map?.ElectricGrid.UnregisterConsumer(this);
        HasPower = false;
    }

    public void MakeInfoReadout(Control parent) =>
        WidgetMaker.MakeText("Power", () => HasPower ? "Powered" : "No power", parent);
}

public class SolarProps : ComponentProps
{
    public int maxOutput = 10;
    public override Component MakeComponent() => new SolarPowerGenerator();
}

/// <summary>Gives its maximum output times the light level of its map.</summary>
public class SolarPowerGenerator : Component
{
    public Map Map => Entity.Map;
    public float LightLevel => Map?.Lighting.LightLevel ?? 0f;

    public int GetOutput() =>
        (int)MathF.Round(LightLevel * Entity.Dec.comps.OfType<SolarProps>().First().maxOutput);

    public void MakeInfoReadout(Control parent)
    {
        var line = new Label { Name = "Light Level" };
        line.AddChild(new DynamicText { TextGen = () => "Light level: " + LightLevel.ToString("P0") });
        parent.AddChild(line);
    }

    public override void OnSpawn() => Map.ElectricGrid.Generators.Add(this);
    public override void OnDespawn() => Map?.ElectricGrid.Generators.Remove(this);
}

/// <summary>Sums its generators' output and powers its consumers in turn while it lasts.</summary>
public class ElectricGrid
{
    internal readonly List<SolarPowerGenerator> Generators = new();
    private readonly List<PoweredComp> _consumers = new();

    public void RegisterConsumer(PoweredComp consumer)
    {
        if (!_consumers.Contains(consumer)) _consumers.Add(consumer);
    }

    public void UnregisterConsumer(PoweredComp consumer) => _consumers.Remove(consumer);

    public bool IsRegistered(PoweredComp consumer) => _consumers.Contains(consumer);

    public void Update(double deltaTime)
    {
        var left = Generators.Sum(g => g.GetOutput());
        foreach (var consumer in _consumers)
        {
            consumer.SetPowered(left >= consumer.Consumption);
            if (consumer.HasPower) left -= consumer.Consumption;
        }
    }
}

public class FactionDec : Dec.Dec { }

public class AgentDec : EntityDec { }

public class Health
{
    public bool IsDead { get; set; }
}

public class Haul
{
    public Entity HauledItem { get; set; }
}

public class Agent : Entity
{
    private Task activeTask;

    public Agent() { }
    public Agent(AgentDec dec, FactionDec faction) : base(dec) => Faction = faction;

    public Task ActiveTask => activeTask;
    public FactionDec Faction { get; set; }
    public AgentDec AgentDec => Dec as AgentDec;
    public Group Group { get; set; }
    public Pathfinder PathFinder => Map == null ? null : new Pathfinder(Map, this);
    public Health Health { get; } = new();
    public Entity Corpse { get; set; }
    public Haul Haul { get; } = new();
    public TaskQueue Tasks { get; } = new();
    public int FootstepsPlayed { get; private set; }

    /// <summary>Plays the footstep sound of the tile the agent stands on.</summary>
    public void PlayFootstep()
    {
        var tile = Map.GetTileAt(PositionWorld);
        FootstepsPlayed += tile.Footstep != null ? 1 : 0;
    }

    /// <summary>Starts the task: its fail conditions, then Initialize.</summary>
    public void StartTask(Task task)
    {
        activeTask = task;
        task.Start();
    }

    public void StopCurrentTask()
    {
        activeTask = null;
        ReservationManager.CleanReservationsOf(this);
    }

    /// <summary>
    /// One tick: with no task, the next queued one or the first task a worker offers; then the
    /// task works. A finished or failed task is dropped.
    /// </summary>
    public void Tick(double deltaTime)
    {
        if (activeTask == null || activeTask is TaskIdle)
        {
            var next = Tasks.Dequeue() ?? TaskWorkerDec.FindTaskFor(this);
            if (next != null) StartTask(next);
        }
        if (activeTask != null && activeTask.Tick(deltaTime))
            activeTask = new TaskIdle(this);
    }

    public override void Record(Recorder recorder)
    {
        base.Record(recorder);
        var faction = Faction;
        recorder.Record(ref faction, "faction");
        recorder.Record(ref activeTask, "activeTask");
        Faction = faction;
    }
}

public class Human : Agent
{
    public Human() { }
    public Human(AgentDec dec, FactionDec faction) : base(dec, faction) { }

    public int SkillLevel(SkillDec skill) => Skills.TryGetValue(skill, out var level) ? level : 0;
    public Dictionary<SkillDec, int> Skills { get; } = new();
    public Inventory Inventory { get; } = new();
}

public class Item : Entity
{
    public Inventory ParentInventory;

    public Item() { }
    public Item(EntityDec dec) : base(dec) { }

    public bool InContainer => StorageContainer != null;
    public Entity StorageContainer { get; set; }

    public override void Record(Recorder recorder)
    {
        base.Record(recorder);
        recorder.Record(ref ParentInventory, "parentInventory");
    }
}

public class Weapon : Item
{
    public Weapon(EntityDec dec) : base(dec) { }
}

public class Apparel : Item
{
    public Apparel(EntityDec dec) : base(dec) { }
}

public class Inventory
{
    public Weapon PrimaryWeapon { get; set; }
    public Weapon SecondaryWeapon { get; set; }
    public List<Apparel> EquippedApparel { get; } = new();
    public List<Item> StoredItems { get; } = new();

    public void Add(Item item)
    {
        StoredItems.Add(item);
        item.ParentInventory = this;
    }

    /// <summary>Takes the item out of the inventory, whichever slot it is in.</summary>
    public bool TryDropItem(Item item, int count, out Item droppedItem, bool forced, bool silent)
    {
        droppedItem = null;
        if (item == PrimaryWeapon) PrimaryWeapon = null;
        else if (item == SecondaryWeapon) SecondaryWeapon = null;
        else if (!(item is Apparel a && EquippedApparel.Remove(a)) && !StoredItems.Remove(item)) return false;
        droppedItem = item;
        return true;
    }
}

public class SkillDec : Dec.Dec { }

public static class SkillDecOf
{
    public static readonly SkillDec Cooking = new() { DecName = "Cooking" };
    public static readonly SkillDec Tailoring = new() { DecName = "Tailoring" };
    public static readonly SkillDec Mechanics = new() { DecName = "Mechanics" };
}

public class RecipeDec : Dec.Dec
{
    public string Label;
    public SkillDec CraftingSkill;
    public int minSkill;
    public EntityDec ingredient;
}

public class ItemDec : EntityDec
{
    public RecipeDec Recipe;
}

public class CraftingBill
{
    public CraftingBill(ItemDec output) => OutputItem = output;

    public ItemDec OutputItem { get; }
    public Agent Worker { get; set; }

    public bool CanBeCraftedBy(Human human) => human.SkillLevel(OutputItem.Recipe.CraftingSkill) >= OutputItem.Recipe.minSkill;

    /// <summary>The ingredient must lie on the human's map.</summary>
    public bool CanFulfillRecipe(Human human) =>
        OutputItem.Recipe.ingredient == null
        || human.Map.SpawnedEntities.Any(e => e.Dec == OutputItem.Recipe.ingredient);
}

public class CraftingStation : StaticEntity
{
    public CraftingStation(StaticEntityDec dec) : base(dec) { }

    public List<CraftingBill> Bills { get; } = new();
}
