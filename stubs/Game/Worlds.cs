/*
 * Plain stand-in for the game's Ascent.Worlds: the open world with its home map, the map the
 * player looks at, and the expedition under way. Not the game; only what the mod uses and what
 * the host's part needs to open, save, load and close a world.
 */
using Ascent.Entities;
using Ascent.Maps;
using Dec;

namespace Ascent.Worlds;

public class ExpeditionManager
{
    public Expedition Current { get; set; }
}

public class World
{
    public static World Active { get; private set; }

    public World(Map home)
    {
        HomeMap = home;
        ActiveMap = home;
    }

    public Map HomeMap { get; private set; }
    public Map ActiveMap { get; set; }
    public ExpeditionManager ExpeditionManager { get; } = new();
    internal IEnumerable<Map> Maps => new[] { HomeMap, ActiveMap, ExpeditionManager.Current?.Destination?.ExpeditionMap }.Where(m => m != null).Distinct();

    /// <summary>Makes this the active world, ticking each frame; the last one is closed.</summary>
    public void Open()
    {
        Close();
        Active = this;
        if (Godot.Engine.GetMainLoop() is Godot.SceneTree tree) tree.ProcessFrame += Tick;
    }

    public static event Action Closed;

    public static void Close()
    {
        if (Active == null) return;
        if (Godot.Engine.GetMainLoop() is Godot.SceneTree tree) tree.ProcessFrame -= Active.Tick;
        Active = null;
        Closed?.Invoke();
    }

    /// <summary>One frame of play: every agent acts, then every grid updates.</summary>
    private void Tick()
    {
        const double delta = 1 / 60.0;
        foreach (var map in Maps.ToList())
        {
            foreach (var agent in map.GetSpawnedEntities<Agent>().ToList()) agent.Tick(delta);
            map.ElectricGrid.Update(delta);
        }
    }

    public void RecordReadPostProcess() { }

    /// <summary>Writes the world, or reads a new one and makes it active.</summary>
    internal static World Record(Recorder recorder, World world)
    {
        var maps = recorder.Mode == Recorder.Direction.Write ? world.Maps.ToList() : null;
        var count = maps?.Count ?? 0;
        int active = maps?.IndexOf(world.ActiveMap) ?? 0, expedition = maps?.IndexOf(world.ExpeditionManager.Current?.Destination?.ExpeditionMap) ?? -1;
        var current = world?.ExpeditionManager.Current;
        var hasExpedition = current != null;
        var destination = current?.Destination?.Dec;
        var state = current?.State ?? default;
        recorder.Record(ref count, "maps");
        recorder.Record(ref active, "activeMap");
        recorder.Record(ref expedition, "expeditionMap");
        recorder.Record(ref hasExpedition, "expedition");
        recorder.Record(ref destination, "destination");
        recorder.Record(ref state, "state");
        if (recorder.Mode == Recorder.Direction.Write)
        {
            for (int i = 0; i < count; i++) maps[i].Record(recorder.Scope("map" + i));
            return world;
        }
        maps = Enumerable.Range(0, count).Select(i => Map.Read(recorder.Scope("map" + i))).ToList();
        world = new World(maps[0]) { ActiveMap = maps[active] };
        if (hasExpedition)
            world.ExpeditionManager.Current = new Expedition
            {
                State = state,
                Destination = new Destination { Dec = destination, ExpeditionMap = expedition >= 0 ? maps[expedition] : null },
            };
        world.Open();
        return world;
    }
}
