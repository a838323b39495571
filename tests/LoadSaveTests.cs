/*
 * Checks the mod's load and save repairs. Each test builds a map through Scene and saves and reads
 * it back with Scene.Reload. It then asserts on the reloaded world and on the lines the mod logs.
 * Game.Mark is taken just before the reload so LogSince sees only that load's messages. The cases
 * cover a single traversal refresh after load, expedition maps, agents saved without a task,
 * dropped items still tied to an inventory, components of entities loaded but never set up, and
 * portal-cost lookups outside a region's table.
 */
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Dec;
using Godot;
using Xunit;

namespace Patches.Tests;

public class LoadSaveTests : GameTest
{
    private static readonly EntityDec Knife = new() { DecName = "Knife", label = "knife" };

    [Fact]
    public void ALoadRefreshesTraversalOnceAndChecksItsObstacles()
    {
        // Six entities are spawned in all, matching the six skipped per-entity rebuilds the log
        // must report, and the self-check covers four obstacles.
        var map = Scene.Open();
        map.Spawn(new StaticEntity(Scene.Rock), 1, 1);
        map.Spawn(new StaticEntity(Scene.Rock), 2, 5);
        map.Spawn(new Wall(Scene.Rock), 3, 3);
        map.Spawn(new StaticEntity(Scene.Rock), 1, 0);
        map.Spawn(new StaticEntity(Scene.Rock), 0, 1);
        map.SpawnHuman(4, 4);
        var mark = Game.Mark;

        var loaded = Scene.Reload().HomeMap;

        Assert.Contains("mountain load fix: skipped 6 per-entity rebuilds; traversal refreshed once for the whole map", Game.LogSince(mark));
        Assert.Contains("mountain load fix: self-check 4 obstacles / 4 tiles — 0 wrongly walkable ✓", Game.LogSince(mark));
        // The rock cell (2,5) must be blocked and hold no region, while its neighbour (2,4) stays
        // walkable.
        Assert.Same(TraversableTypeDecOf.Blocked, loaded.MapDataCache.GetTraversableTileTypeLayer().GetData(new Vector3I(2, 0, 5)));
        Assert.Same(TraversableTypeDecOf.Walkable, loaded.MapDataCache.GetTraversableTileTypeLayer().GetData(new Vector3I(2, 0, 4)));
        Assert.Null(loaded.RegionManager.RegionMap()[0, 2, 5]);
        var colonist = loaded.GetSpawnedEntities<Human>().Single();
        // Rocks at (1,0), (0,1) and (1,1) close off the origin, so the colonist at (4,4) can't
        // reach it.
        Assert.False(colonist.PathFinder.Reachable(new Vector3I(4, 0, 4), Vector3I.Zero, Pathfinder.PathEndBehavior.Destination, colonist));

        // On a map with traversal disabled the skipped rebuild is still logged, but no refresh is
        // made.
        var still = new Map(new Vector3I(4, 1, 4), traversalEnabled: false);
        new World(still).Open();
        still.Spawn(new StaticEntity(Scene.Rock), 1, 1);
        mark = Game.Mark;
        Scene.Reload();
        Assert.Contains("mountain load fix: skipped 1 per-entity rebuilds; traversal NOT refreshed (traversal disabled on this map)", Game.LogSince(mark));
    }

    [Fact]
    public void AnExpeditionMapIsReleasedOnlyWhenHeadingHomeAndNotInUse()
    {
        // Saves a world whose current expedition is in the given state with a 4x4 site map,
        // optionally making the site the active map. Returns the site map after reload, or null
        // once it was released.
        Map Load(Expedition.ExpeditionState state, bool standOnIt)
        {
            var home = Scene.Open();
            var world = World.Active;
            var site = new Map(new Vector3I(4, 1, 4));
            world.ExpeditionManager.Current = new Expedition
            {
                State = state,
                Destination = new Destination { ExpeditionMap = site, Dec = new DestinationDec { DecName = "Ruins", Label = "ruins" } },
            };
            if (standOnIt) world.ActiveMap = site;
            return Scene.Reload().ExpeditionManager.Current.Destination.ExpeditionMap;
        }

        var mark = Game.Mark;
        // Returning or Resolving with the player elsewhere drops the map. Exploring keeps it, and
        // so does Returning while the site is the active map.
        Assert.Null(Load(Expedition.ExpeditionState.Returning, standOnIt: false));
        Assert.Contains("ExpeditionSaveFix: released the ruins map of an expedition already returning.", Game.LogSince(mark));
        Assert.Null(Load(Expedition.ExpeditionState.Resolving, standOnIt: false));
        Assert.NotNull(Load(Expedition.ExpeditionState.Exploring, standOnIt: false));
        Assert.NotNull(Load(Expedition.ExpeditionState.Returning, standOnIt: true));
    }

    [Fact]
    public void AnAgentSavedWithNoTaskIsGivenAnIdleOne()
    {
        var map = Scene.Open();
        map.SpawnHuman(1, 1);
        var mark = Game.Mark;

        // The freshly spawned human has no active task when saved; after reload it must hold a
        // TaskIdle, and the log names the agent and the total filled.
        var agent = Scene.Reload().ActiveMap.GetSpawnedEntities<Human>().Single();

        Assert.IsType<TaskIdle>(agent.ActiveTask);
        Assert.Contains("null task load fix: Ada (Colony) was saved with no task; given an idle task so the load can finish", Game.LogSince(mark));
        Assert.Contains("null task load fix: filled 1 missing task(s)", Game.LogSince(mark));
    }

    [Fact]
    public void ADroppedItemForgetsTheInventoryItLeft()
    {
        var map = Scene.Open();
        var human = map.SpawnHuman(1, 1);
        var knife = new Item(Knife);
        human.Inventory.Add(knife);

        // A different knife instance of the same kind can't be dropped; only the held instance
        // drops, and it loses its ParentInventory.
        Assert.False(human.Inventory.TryDropItem(new Item(Knife), 1, out _, false, false));
        Assert.True(human.Inventory.TryDropItem(knife, 1, out var dropped, false, false));
        Assert.Same(knife, dropped);
        Assert.Null(knife.ParentInventory);

        var kept = new Item(Knife);
        human.Inventory.Add(kept);
        // A knife lying on the map but still linked to the human's inventory is the stale case the
        // load clears. The knife kept in the inventory keeps its link.
        var stale = map.Spawn(new Item(Knife), 3, 3);
        stale.ParentInventory = human.Inventory;
        var mark = Game.Mark;
        var loaded = Scene.Reload().HomeMap.GetSpawnedEntities<Item>().Single();
        Assert.Null(loaded.ParentInventory);
        Assert.Contains("dropped item owner fix: cleared 1 stale owner link(s) on dropped items", Game.LogSince(mark));
        Assert.Same(human.Inventory, kept.ParentInventory);
    }

    /// <summary>
    /// A component whose saving always throws, used to show that a failed write still leaves
    /// Components untouched.
    /// </summary>
    private sealed class Faulty : Component
    {
        public override void Record(Recorder recorder) => throw new InvalidOperationException("cannot save");
    }

    [Fact]
    public void AnEntityLoadedButNeverSetUpSavesWithItsLoadedComponents()
    {
        var written = new Dictionary<string, object>();
        new StaticEntity(Scene.Lamp).Record(new Recorder(Recorder.Direction.Write, written));
        var loaded = new StaticEntity();
        // A bare StaticEntity reads the lamp's data but is never spawned or set up, so Components
        // stays null.
        loaded.Record(new Recorder(Recorder.Direction.Read, written));
        Assert.Null(loaded.Components);

        var again = new Dictionary<string, object>();
        // Writing it again must still emit the loaded PoweredComp, and Components stays null
        // afterwards.
        loaded.Record(new Recorder(Recorder.Direction.Write, again));
        Assert.IsType<PoweredComp>(((List<Component>)again["components"]).Single());
        Assert.Null(loaded.Components);

        var faulty = new StaticEntity();
        faulty.Record(new Recorder(Recorder.Direction.Read, new Dictionary<string, object> { ["components"] = new List<Component> { new Faulty() } }));
        // Faulty's exception reaches the caller, and Components is still null.
        Assert.Throws<InvalidOperationException>(() => faulty.Record(new Recorder(Recorder.Direction.Write, new())));
        Assert.Null(faulty.Components);
    }

    [Fact]
    public void APortalCostOutsideTheRegionsTableIsImpassable()
    {
        var map = Scene.Open(16);
        // The region at the origin of an open 16-cell map has two portals, and going from portal 0
        // to portal 1 costs 14.
        var region = map.RegionManager.RegionMap()[0, 0, 0];
        var count = region.Portals().Length;
        Assert.Equal(2, count);
        var mark = Game.Mark;

        Assert.Equal(14f, region.PortalToPortalCost(0, 1));
        // An index equal to the portal count lies past the table and yields float.MaxValue plus
        // one logged lookup naming "count,0". Index -1 also yields float.MaxValue but is not the
        // one counted in the log.
        Assert.Equal(float.MaxValue, region.PortalToPortalCost(count, 0));
        Assert.Equal(float.MaxValue, region.PortalToPortalCost(0, -1));
        Assert.Contains($"portal cost guard: 1 unpriceable portal lookup(s) treated as impassable; latest {count},0", Game.LogSince(mark));
        Assert.DoesNotContain("latest 0,-1", Game.LogSince(mark));
    }
}
