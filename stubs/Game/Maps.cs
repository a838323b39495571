/*
 * Plain stand-in for the game's Ascent.Maps: maps of cells with spawned entities, the traversal
 * cache, regions and their portals, the pathfinder, lighting, line of sight, expeditions, and the
 * save data that writes and reads a world. Not the game; only what the mod calls, patches or
 * looks up, and what the host's part needs to build, save and load a map.
 */
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Worlds;
using Dec;
using Godot;

namespace Ascent.Maps;

public class Tile
{
    public string Footstep = "stone";
}

public class MapData
{
    public AabbI BoundsAabbI { get; set; }
}

public class Map
{
    private bool isTraversalEnabled = true;
    private Tile[,,] grid;
    private readonly List<Entity> spawned = new();
    private List<Entity> toLoad = new();

    public Map(Vector3I size, bool traversalEnabled = true)
    {
        Data = new MapData { BoundsAabbI = new AabbI(Vector3I.Zero, size) };
        grid = new Tile[size.X, size.Y, size.Z];
        foreach (var c in Data.BoundsAabbI.Cells()) grid[c.X, c.Y, c.Z] = new Tile();
        isTraversalEnabled = traversalEnabled;
        MapDataCache = new MapDataCache(this);
        RegionManager = new RegionManager(this);
        ElectricGrid = new ElectricGrid();
        OrderManager = new OrderManager(this);
        RegionManager.RegenerateAll();
    }

    public MapData Data { get; }
    public MapDataCache MapDataCache { get; }
    public RegionManager RegionManager { get; }
    public Lighting Lighting { get; } = new();
    public ElectricGrid ElectricGrid { get; }
    public OrderManager OrderManager { get; }
    public IEnumerable<Entity> SpawnedEntities => spawned;

    public IEnumerable<T> GetSpawnedEntities<T>() => spawned.OfType<T>();

    public Tile GetTileAt(Vector3 position)
    {
        var c = position.ToMapSpace();
        return Data.BoundsAabbI.HasPoint(c) ? grid[c.X, c.Y, c.Z] : null;
    }

    public void Spawn(Entity entity, Vector3I cell)
    {
        entity.PositionWorld = cell.ToWorldSpace();
        SpawnHere(entity);
    }

    private void SpawnHere(Entity entity)
    {
        entity.SetUp();
        entity.Map = this;
        spawned.Add(entity);
        foreach (var c in entity.Components) c.OnSpawn();
        InvalidateTraversal(new AabbI(entity.PositionWorld.ToMapSpace(), new Vector3I(1, 1, 1)));
    }

    public void Despawn(Entity entity)
    {
        foreach (var c in entity.Components) c.OnDespawn();
        spawned.Remove(entity);
        entity.Map = null;
        InvalidateTraversal(new AabbI(entity.PositionWorld.ToMapSpace(), new Vector3I(1, 1, 1)));
    }

    /// <summary>Spawns every entity the save held; each spawn invalidates its footprint.</summary>
    public void LoadSpawnedEntities()
    {
        var loading = toLoad;
        toLoad = new();
        foreach (var entity in loading) SpawnHere(entity);
    }

    /// <summary>Refreshes the traversal cache there and rebuilds the regions.</summary>
    public void InvalidateTraversal(AabbI area)
    {
        if (!isTraversalEnabled) return;
        MapDataCache.InvalidateTraversal(ref area);
        RegionManager.Regenerate(area);
    }

    internal void Record(Recorder recorder)
    {
        var size = Data.BoundsAabbI.Size;
        var traversal = isTraversalEnabled;
        var entities = spawned.Select(e => e.GetType()).ToList();
        recorder.Record(ref size, "size");
        recorder.Record(ref traversal, "traversal");
        recorder.Record(ref entities, "entities");
        for (int i = 0; i < entities.Count; i++)
        {
            var entity = recorder.Mode == Recorder.Direction.Write ? spawned[i] : (Entity)Activator.CreateInstance(entities[i]);
            entity.Record(recorder.Scope("entity" + i));
            if (recorder.Mode == Recorder.Direction.Read) toLoad.Add(entity);
        }
    }

    internal static Map Read(Recorder recorder)
    {
        Vector3I size = default;
        var traversal = true;
        recorder.Record(ref size, "size");
        recorder.Record(ref traversal, "traversal");
        var map = new Map(size, traversal);
        map.Record(recorder);
        return map;
    }
}

public class TraversableTypeDec : Dec.Dec { }

public static class TraversableTypeDecOf
{
    public static readonly TraversableTypeDec Walkable = new() { DecName = "Walkable" };
    public static readonly TraversableTypeDec Blocked = new() { DecName = "Blocked" };
}

public class TraversableTileTypeLayer
{
    private readonly Dictionary<Vector3I, TraversableTypeDec> _types;
    internal TraversableTileTypeLayer(Dictionary<Vector3I, TraversableTypeDec> types) => _types = types;

    /// <summary>Walkable until a refresh found an obstacle there.</summary>
    public TraversableTypeDec GetData(Vector3I cell) => _types.GetValueOrDefault(cell, TraversableTypeDecOf.Walkable);
}

public class TraversableWallLayer
{
    private readonly Map _map;
    internal TraversableWallLayer(Map map) => _map = map;

    /// <summary>A step is open unless it leaves the map (the stand-in has no thin walls).</summary>
    public bool IsTraversable(Vector3I cell, Direction direction) =>
        _map.Data.BoundsAabbI.HasPoint(cell) && _map.Data.BoundsAabbI.HasPoint(cell + direction.ToVector3I());

    /// <summary>A step that is open and ends on a walkable cell.</summary>
    internal bool CanStep(Vector3I cell, Direction direction) =>
        IsTraversable(cell, direction)
        && _map.MapDataCache.GetTraversableTileTypeLayer().GetData(cell + direction.ToVector3I()) == TraversableTypeDecOf.Walkable;
}

public class MapDataCache
{
    private readonly Map _map;
    private readonly Dictionary<Vector3I, TraversableTypeDec> _types = new();

    public MapDataCache(Map map) => _map = map;

    public TraversableTileTypeLayer GetTraversableTileTypeLayer() => new(_types);
    public TraversableWallLayer GetTraversableWallLayer() => new(_map);

    /// <summary>Blocked where a navigation obstacle stands, walkable elsewhere.</summary>
    public void InvalidateTraversal(ref AabbI bounds)
    {
        var blocked = _map.GetSpawnedEntities<StaticEntity>()
            .Where(e => e.StaticEntityDec?.IsNavigationObstacle == true)
            .SelectMany(e => e.GetOccupiedTiles()).ToHashSet();
        foreach (var cell in bounds.Cells())
            _types[cell] = blocked.Contains(cell) ? TraversableTypeDecOf.Blocked : TraversableTypeDecOf.Walkable;
    }
}

public class PortalBehavior
{
    public virtual bool TraversableBy(Agent agent) => true;
}

public class Door : PortalBehavior { }
public class PortalClimb : PortalBehavior { }
public class PortalDropDown : PortalBehavior { }

public class Portal
{
    public PortalBehavior behavior;
    public Vector3I From;
    public Vector3I To;

    public bool TraversableBy(Agent agent) => behavior?.TraversableBy(agent) ?? true;
}

/// <summary>Connected walkable cells of one chunk; portals lead to neighbouring regions.</summary>
public class Region
{
    private float[,] portalPathCosts;
    internal readonly List<Portal> portals = new();

    public Portal[] Portals() => portals.ToArray();

    public float PortalToPortalCost(int lhsIndex, int rhsIndex) => portalPathCosts[lhsIndex, rhsIndex];

    internal void PriceDistances()
    {
        portalPathCosts = new float[portals.Count, portals.Count];
        for (int i = 0; i < portals.Count; i++)
            for (int j = 0; j < portals.Count; j++)
                portalPathCosts[i, j] = TaskUtility.Distance(portals[i].From, portals[j].From);
    }
}

public class RegionManager
{
    /// <summary>Regions span at most this many cells along X and Z.</summary>
    public const int ChunkSize = 8;

    private Map map;
    private Region[,,] regionMap;

    public RegionManager(Map map) => this.map = map;

    /// <summary>Indexed [y, x, z]; null on cells that are not walkable.</summary>
    public Region[,,] RegionMap() => regionMap;

    public void RegenerateAll() => Regenerate(map.Data.BoundsAabbI);

    /// <summary>Rebuilds every region (the area only says that something changed).</summary>
    public void Regenerate(AabbI area)
    {
        var bounds = map.Data.BoundsAabbI;
        var layer = map.MapDataCache.GetTraversableTileTypeLayer();
        var walls = map.MapDataCache.GetTraversableWallLayer();
        var regions = new Region[bounds.Size.Y, bounds.Size.X, bounds.Size.Z];
        foreach (var start in bounds.Cells())
        {
            if (regions[start.Y, start.X, start.Z] != null || layer.GetData(start) != TraversableTypeDecOf.Walkable) continue;
            var region = new Region();
            var open = new Queue<Vector3I>([start]);
            regions[start.Y, start.X, start.Z] = region;
            while (open.Count > 0)
            {
                var cell = open.Dequeue();
                foreach (var d in Enum.GetValues<Direction>())
                {
                    var next = cell + d.ToVector3I();
                    if (walls.CanStep(cell, d) && Chunk(next) == Chunk(start) && regions[next.Y, next.X, next.Z] == null)
                    {
                        regions[next.Y, next.X, next.Z] = region;
                        open.Enqueue(next);
                    }
                }
            }
        }
        foreach (var cell in bounds.Cells())
        {
            var from = regions[cell.Y, cell.X, cell.Z];
            if (from == null) continue;
            foreach (var d in Enum.GetValues<Direction>())
            {
                var next = cell + d.ToVector3I();
                if (walls.CanStep(cell, d) && regions[next.Y, next.X, next.Z] is { } to && to != from
                    && !from.portals.Any(p => regions[p.To.Y, p.To.X, p.To.Z] == to))
                    from.portals.Add(new Portal { From = cell, To = next });
            }
        }
        foreach (var region in regions) region?.PriceDistances();
        regionMap = regions;
    }

    private static (int, int, int) Chunk(Vector3I c) => (c.Y, c.X / ChunkSize, c.Z / ChunkSize);
}

/// <summary>The pathfinder of one agent on one map: a search over walkable cells.</summary>
public class Pathfinder
{
    public enum PathEndBehavior { Destination, DestinationOrAdjacent, Adjacent }

    private Map map;
    private readonly Agent agent;

    public Pathfinder(Map map, Agent agent)
    {
        this.map = map;
        this.agent = agent;
    }

    /// <summary>Cell searches run, by every pathfinder.</summary>
    public static long Searches;

    public bool IsPathReachable(Vector3 destination) =>
        Reachable(agent.PositionWorld.ToMapSpace(), destination.ToMapSpace(), PathEndBehavior.Destination, agent);

    public bool Reachable(Vector3I startMapSpace, Vector3I endMapSpace, PathEndBehavior endBehavior, Agent agent) =>
        PathEnd(startMapSpace, endMapSpace, endBehavior) != null;

    /// <summary>
    /// The cost of the route from start to end through the regions' portals, priced by each
    /// region's portal-to-portal costs; float.MaxValue when no route is found.
    /// </summary>
    public float PathCost(Vector3I start, Vector3I end)
    {
        var regions = map.RegionManager.RegionMap();
        Region At(Vector3I c) => map.Data.BoundsAabbI.HasPoint(c) ? regions[c.Y, c.X, c.Z] : null;
        Region from = At(start), to = At(end);
        if (from == null || to == null) return float.MaxValue;
        if (from == to) return TaskUtility.Distance(start, end);
        var done = new HashSet<Portal>();
        var open = new PriorityQueue<(Region Region, int Index), float>();
        var exits = from.Portals();
        for (int i = 0; i < exits.Length; i++) open.Enqueue((from, i), TaskUtility.Distance(start, exits[i].From) + 1);
        while (open.TryDequeue(out var node, out var cost))
        {
            var portal = node.Region.Portals()[node.Index];
            var next = At(portal.To);
            if (!done.Add(portal) || next == null || !portal.TraversableBy(agent)) continue;
            if (next == to) return cost + TaskUtility.Distance(portal.To, end);
            var nextPortals = next.Portals();
            int entry = Array.FindIndex(nextPortals, p => At(p.To) == node.Region);
            for (int j = 0; j < nextPortals.Length; j++)
                if (j != entry) open.Enqueue((next, j), cost + next.PortalToPortalCost(entry, j) + 1);
        }
        return float.MaxValue;
    }

    /// <summary>The nearest walkable cell, reached from start, that ends the path; null if none.</summary>
    internal Vector3I? PathEnd(Vector3I start, Vector3I end, PathEndBehavior endBehavior)
    {
        Searches++;
        var layer = map.MapDataCache.GetTraversableTileTypeLayer();
        var walls = map.MapDataCache.GetTraversableWallLayer();
        if (!map.Data.BoundsAabbI.HasPoint(start) || layer.GetData(start) != TraversableTypeDecOf.Walkable) return null;
        bool Ends(Vector3I c) =>
            (c == end && endBehavior != PathEndBehavior.Adjacent)
            || (endBehavior != PathEndBehavior.Destination && c.Y == end.Y && Math.Abs(c.X - end.X) + Math.Abs(c.Z - end.Z) == 1);
        var seen = new HashSet<Vector3I> { start };
        var open = new Queue<Vector3I>([start]);
        while (open.Count > 0)
        {
            var cell = open.Dequeue();
            if (Ends(cell)) return cell;
            foreach (var d in Enum.GetValues<Direction>())
                if (walls.CanStep(cell, d) && seen.Add(cell + d.ToVector3I()))
                    open.Enqueue(cell + d.ToVector3I());
        }
        return null;
    }
}

public static class AdjacencyUtility
{
    public struct Adjacency
    {
        public Direction direction;
    }

    public static IEnumerable<Adjacency> ManhattanPlanarAdjacencies =>
        Enum.GetValues<Direction>().Select(d => new Adjacency { direction = d });
}

public class LightingCelestial
{
    private DirectionalLight3D sun;
    private DirectionalLight3D moon;

    public LightingCelestial(DirectionalLight3D sun, DirectionalLight3D moon)
    {
        this.sun = sun;
        this.moon = moon;
    }
}

public class Lighting
{
    public static float Setting_LightGridIntensity => 1.0f;
    public static float Setting_CelestialIntensity => 0.8f;
    public static float Setting_GodotLightingIntensity => 0.6f;
    public static float Setting_XZGridSharpness => 2.0f;
    public static float Setting_YGridSharpness => 4.0f;
    public static float Setting_YGridOffset => 0.5f;

    private LightingCelestial celestial;

    /// <summary>The light on the ground, 0 to 1.</summary>
    public float LightLevel { get; set; } = 1f;

    public void SetCelestial(DirectionalLight3D sun, DirectionalLight3D moon) => celestial = new LightingCelestial(sun, moon);
}

public static class FogOfWar
{
    public static float Setting_HiddenFogIntensity => 0.9f;
    public static float Setting_HiddenFogHeight => 3.0f;
}

public static class LineOfSight
{
    private static List<CollisionObject3D> visibleTargetAreas = new();

    /// <summary>Collects the target's area, then answers whether it stands on the same map.</summary>
    public static bool IsTargetInSightFromPosition(Vector3 position, Entity target)
    {
        visibleTargetAreas.Add(new CollisionObject3D { Name = target.ShortNameOrLabel });
        return target.Map != null && target.Map.GetTileAt(position) != null;
    }

    public static int VisibleTargetAreaCount => visibleTargetAreas.Count;
}

public class DestinationDec : Dec.Dec
{
    public string Label;
}

public class Destination
{
    public Map ExpeditionMap;
    public DestinationDec Dec { get; set; }
}

public class Expedition
{
    public enum ExpeditionState { Travelling, Exploring, Resolving, Returning }

    public Destination Destination { get; set; }
    public ExpeditionState State { get; set; }
}

/// <summary>A saved game: the world written through a recorder, kept in memory.</summary>
public class SaveData
{
    private readonly Dictionary<string, object> store = new();
    private World world;

    public static SaveData Write(World world)
    {
        var save = new SaveData { world = world };
        save.Record(new Recorder(Recorder.Direction.Write, save.store));
        return save;
    }

    /// <summary>Reads the world, spawns its entities, then post-processes the records.</summary>
    public World Read()
    {
        world = null;
        Record(new Recorder(Recorder.Direction.Read, store));
        foreach (var map in world.Maps) map.LoadSpawnedEntities();
        world.RecordReadPostProcess();
        RecordReadPostProcess();
        return world;
    }

    public void Record(Recorder recorder) => world = World.Record(recorder.Scope("world"), world);

    private void RecordReadPostProcess() { }
}
