/*
 * Exercises the mod's changes to agent behaviour: moves into an area, footsteps, line-of-sight
 * bookkeeping, cooking bills and reservations, and cached reachability. Each test opens a fresh
 * map through Scene and spawns entities at grid cells. It then reads running static counters such
 * as CellsSearched, Walks and Searches, or the mod's non-public RegionReachCache fields through
 * reflection. Those counters are never reset, so every check compares against a reading taken
 * earlier in the same test. The comparison proves that work was skipped or repeated.
 */
using System.Reflection;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Godot;
using Xunit;

namespace Patches.Tests;

public class AgentTests : GameTest
{
    /// <summary>
    /// Puts a rock at x=10 on every row z, so a wall runs across the whole map: with the default
    /// 16, cells x 0–9 lie on the agent's side and x 11–15 are cut off.
    /// </summary>
    private static Map Walled(int size = 16)
    {
        var map = Scene.Open(size);
        for (int z = 0; z < size; z++) map.Spawn(new StaticEntity(Scene.Rock), 10, z);
        return map;
    }

    [Fact]
    public void MovingToAnAreaSamplesAReachableCellOrGivesUp()
    {
        var map = Walled();
        var agent = map.SpawnHuman(0, 0);
        var node = new DecisionNode_MoveToArea();
        // Gives the agent a group whose objective box starts at the given corner with the given
        // size, then asks the node for a move task.
        bool Ask(Vector3I at, Vector3I size, out Task task)
        {
            agent.Group = new Group { Objective = new Objective { Bounds = new AabbI(at, size) } };
            return node.TryGetTaskFor(agent, out task);
        }
        var searched = DecisionNode_MoveToArea.CellsSearched;

        // The 3x1x3 box at (4,0,4) is on the agent's side of the wall, so a task is found, and its
        // destination must fall inside that box.
        Assert.True(Ask(new Vector3I(4, 0, 4), new Vector3I(3, 1, 3), out var move));
        Assert.True(new AabbI(new Vector3I(4, 0, 4), new Vector3I(3, 1, 3)).HasPoint(((TaskMove)move).Destination.ToMapSpace()));
        // Neither a box over the agent's own corner nor a zero-size box gives a task, and the
        // counter check right after shows neither case searched a single cell.
        Assert.False(Ask(new Vector3I(0, 0, 0), new Vector3I(2, 1, 2), out _));
        Assert.False(Ask(new Vector3I(4, 0, 4), Vector3I.Zero, out _));
        Assert.Equal(searched, DecisionNode_MoveToArea.CellsSearched);

        // The 65x1x64 box past the wall is refused without searching. The 4x1x4 box at x=11 is
        // searched cell by cell: 4*1*4 = 16 cells, all behind the rocks, so the count rises by
        // exactly 16 and no task results.
        Assert.False(Ask(new Vector3I(11, 0, 0), new Vector3I(65, 1, 64), out _));
        Assert.Equal(searched, DecisionNode_MoveToArea.CellsSearched);
        Assert.False(Ask(new Vector3I(11, 0, 0), new Vector3I(4, 1, 4), out _));
        Assert.Equal(searched + 16, DecisionNode_MoveToArea.CellsSearched);

        // Once despawned, the agent gets no task even for the box that worked before.
        map.Despawn(agent);
        Assert.False(Ask(new Vector3I(4, 0, 4), new Vector3I(3, 1, 3), out _));
    }

    [Fact]
    public void AFootstepNeedsAMapAndATile()
    {
        var map = Scene.Open();
        var agent = new Human(Scene.Person, Scene.Colony);
        // The agent has no map yet, so this footstep must not be counted.
        agent.PlayFootstep();
        map.Spawn(agent, 1, 1);
        agent.PlayFootstep();
        Assert.Equal(1, agent.FootstepsPlayed);
        // At (40,0,40) the test expects no tile under the agent, so the total stays at the one
        // footstep played while spawned.
        agent.PositionWorld = new Vector3(40, 0, 40);
        agent.PlayFootstep();
        Assert.Equal(1, agent.FootstepsPlayed);
    }

    [Fact]
    public void TheLineOfSightTargetListIsEmptiedAfterEachCheck()
    {
        var map = Scene.Open();
        var target = map.Spawn(new StaticEntity(Scene.Lamp), 2, 2);
        Assert.True(LineOfSight.IsTargetInSightFromPosition(new Vector3(1, 0, 1), target));
        // After a second check, the static target-area count must be back to zero, showing nothing
        // is left over between checks.
        LineOfSight.IsTargetInSightFromPosition(new Vector3(1, 0, 1), target);
        Assert.Equal(0, LineOfSight.VisibleTargetAreaCount);
    }

    /// <summary>
    /// Four bills in this order: Feast (cooking, needs 9), Coat (tailoring), Soup and Stew
    /// (cooking, no minimum). The cook at (1,1) has cooking 2 and no tailoring.
    /// </summary>
    private static (Human cook, CraftingStation stove, CraftingBill[] bills) Kitchen()
    {
        var cooking = SkillDecOf.Cooking;
        var tailoring = SkillDecOf.Tailoring;
        ItemDec Dish(string name, SkillDec skill, int minSkill) =>
            new() { DecName = name, Recipe = new RecipeDec { DecName = name, Label = name.ToLower(), CraftingSkill = skill, minSkill = minSkill } };
        var map = Scene.Open();
        var stove = map.Spawn(new CraftingStation(new StaticEntityDec { DecName = "Stove" }), 4, 4);
        CraftingBill[] bills = [new(Dish("Feast", cooking, 9)), new(Dish("Coat", tailoring, 0)), new(Dish("Soup", cooking, 0)), new(Dish("Stew", cooking, 0))];
        stove.Bills.AddRange(bills);
        var cook = map.SpawnHuman(1, 1);
        cook.Skills[cooking] = 2;
        return (cook, stove, bills);
    }

    [Fact]
    public void ACookTakesTheNextBillSheCanMakeWhenTheTopOneFails()
    {
        var (cook, stove, bills) = Kitchen();
        var worker = new TaskWorker_Cook();

        // Feast needs more than skill 2 and Coat needs another skill, so the first bill the cook
        // can make is Soup at index 2. TaskCraft's private bill field is read by reflection to
        // check this.
        Assert.True(worker.TryGetTaskFor(cook, stove, out var task));
        Assert.Same(bills[2], typeof(TaskCraft).GetField("bill", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(task));
        Assert.Equal("soup", worker.GetContextActionsFor(cook, stove).Single().Label);

        // A human of another faction now holds the stove, so the cook is given nothing.
        ReservationManager.ReserveFor(stove, new Human(Scene.Person, new FactionDec { DecName = "Raiders" }));
        Assert.False(worker.TryGetTaskFor(cook, stove, out _));
    }

    [Fact]
    public void StaleBillsAndHoldsAreFreedButRealCraftersKeepThem()
    {
        var (cook, stove, bills) = Kitchen();
        // Removing the first two bills makes Soup the top bill.
        stove.Bills.RemoveRange(0, 2);
        var away = stove.Map.SpawnHuman(6, 6);
        away.Skills[bills[2].OutputItem.Recipe.CraftingSkill] = 2;
        // away is named as Soup's worker without running any task, and idler holds the stove while
        // idle; the cook's request is expected to clear the stale worker link and take the bill.
        bills[2].Worker = away;
        var idler = stove.Map.SpawnHuman(7, 7);
        ReservationManager.ReserveFor(stove, idler);

        Assert.True(new TaskWorker_Cook().TryGetTaskFor(cook, out var task));
        Assert.IsType<TaskCraft>(task);
        Assert.Null(bills[2].Worker);

        // Once away really runs a TaskCraft on the bill, the same request fails, and both the
        // worker link and the stove hold stay.
        away.StartTask(new TaskCraft(away, stove, bills[2]));
        Assert.False(new TaskWorker_Cook().TryGetTaskFor(cook, out _));
        Assert.Same(away, bills[2].Worker);
        Assert.True(ReservationManager.IsReservedBySomeoneElse(stove, cook));
    }

    [Fact]
    public void AFailedReachCheckIsKeptForTwentyFramesWhileNothingMoves()
    {
        var map = Scene.Open();
        var lamp = map.Spawn(new StaticEntity(Scene.Lamp), 5, 5);
        // Rocks on all four sides of the lamp at (5,5) leave no neighbour cell to stand on, so an
        // Adjacent end can't be reached.
        foreach (var (x, z) in new[] { (4, 5), (6, 5), (5, 4), (5, 6) }) map.Spawn(new StaticEntity(Scene.Rock), x, z);
        var agent = map.SpawnHuman(0, 0);
        var check = new FailOnEntityUnreachable(agent, lamp, Pathfinder.PathEndBehavior.Adjacent);
        var walks = FailOnEntityUnreachable.Walks;

        // Two failing checks in one frame cost a single walk, because the second answer comes from
        // the kept failure.
        Assert.False(check.Evaluate());
        Assert.False(check.Evaluate());
        Assert.Equal(walks + 1, FailOnEntityUnreachable.Walks);
        // After twenty frames the kept failure expires, and the next check walks again.
        Game.Frames(20);
        Assert.False(check.Evaluate());
        Assert.Equal(walks + 2, FailOnEntityUnreachable.Walks);

        // Moving the lamp to (2,2) frees it. Both checks succeed and each one walks (walks+2 to
        // walks+4), so a success is not kept the way a failure is.
        lamp.PositionWorld = new Vector3(2, 0, 2);
        Assert.True(check.Evaluate());
        Assert.True(check.Evaluate());
        Assert.Equal(walks + 4, FailOnEntityUnreachable.Walks);
    }

    /// <summary>
    /// The field must hold a long, or the unboxing cast throws.
    /// </summary>
    private static long ReachCount(string name) =>
        (long)Game.Instance.Mod.GetType("AshPatches.RegionReachCache")!.GetField(name, BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;

    [Fact]
    public void ReachabilityIsAnsweredFromRegionWalksAndCheckedEverySixtyFourth()
    {
        var map = Walled();
        var agent = map.SpawnHuman(0, 0);
        var pathfinder = agent.PathFinder;
        bool Reachable(int x, int z, Pathfinder.PathEndBehavior end) =>
            pathfinder.Reachable(new Vector3I(0, 0, 0), new Vector3I(x, 0, z), end, agent);
        var searches = Pathfinder.Searches;
        var walked = ReachCount("Walked");

        // Cell (9,15) is on the agent's side and (12,3) is behind the wall. Cell (10,3) is a rock,
        // reachable only when ending next to it counts. All three answers together add just one
        // region walk.
        Assert.True(Reachable(9, 15, Pathfinder.PathEndBehavior.Destination));
        Assert.False(Reachable(12, 3, Pathfinder.PathEndBehavior.Destination));
        Assert.True(Reachable(10, 3, Pathfinder.PathEndBehavior.DestinationOrAdjacent));
        Assert.Equal(walked + 1, ReachCount("Walked"));
        Assert.False(pathfinder.Reachable(new Vector3I(-1, 0, 0), new Vector3I(1, 0, 1), Pathfinder.PathEndBehavior.Destination, agent));
        Assert.True(Reachable(10, 3, Pathfinder.PathEndBehavior.Adjacent));
        // Only one or two full pathfinder searches run for these five queries; the remainder are
        // answered from the region walk.
        Assert.InRange(Pathfinder.Searches - searches, 1, 2);

        searches = Pathfinder.Searches;
        // Sixty-four identical queries run exactly one full search, the periodic check against the
        // game's own pathfinder.
        for (int i = 0; i < 64; i++) Reachable(3, 3, Pathfinder.PathEndBehavior.Destination);
        Assert.Equal(searches + 1, Pathfinder.Searches);

        // Removing the rock at z=3 opens the wall; the next answer takes a new region walk and now
        // reaches (12,3).
        map.Despawn(map.GetSpawnedEntities<StaticEntity>().First(e => e.PositionWorld.Z == 3));
        Assert.True(Reachable(12, 3, Pathfinder.PathEndBehavior.Destination));
        Assert.Equal(walked + 2, ReachCount("Walked"));
    }

    [Fact]
    public void ACellInARegionWithoutPortalsIsReachableFromThatRegion()
    {
        var map = Scene.Open(8);
        var agent = map.SpawnHuman(1, 1);
        var answered = ReachCount("Answered");

        // Both targets lie on an open map in the agent's area, and Answered must rise, so the
        // cache replied to at least one of them.
        Assert.True(agent.PathFinder.Reachable(new Vector3I(1, 0, 1), new Vector3I(6, 0, 6), Pathfinder.PathEndBehavior.Destination, agent));
        Assert.True(agent.PathFinder.Reachable(new Vector3I(1, 0, 1), new Vector3I(2, 0, 1), Pathfinder.PathEndBehavior.Destination, agent));
        Assert.True(ReachCount("Answered") > answered);
    }

    [Fact]
    public void AWalkThatDiffersFromTheGameIsDropped()
    {
        // Traversal is disabled here, so the rock line at x=4, which cuts (7,7) off, reaches the
        // game only through the explicit InvalidateTraversal over the whole bounds. The walk kept
        // from the first query now disagrees with the game. Within 64 queries the periodic check
        // catches this once, counts one mismatch and logs that kept walks were dropped.
        var map = new Map(new Vector3I(16, 1, 16), traversalEnabled: false);
        new Ascent.Worlds.World(map).Open();
        var agent = map.SpawnHuman(0, 0);
        var pathfinder = agent.PathFinder;
        pathfinder.Reachable(Vector3I.Zero, new Vector3I(7, 0, 7), Pathfinder.PathEndBehavior.Destination, agent);
        for (int z = 0; z < 16; z++) map.Spawn(new StaticEntity(Scene.Rock), 4, z);
        var bounds = map.Data.BoundsAabbI;
        map.MapDataCache.InvalidateTraversal(ref bounds);
        var mismatches = ReachCount("Mismatches");
        var mark = Game.Mark;

        for (int i = 0; i < 64; i++) pathfinder.Reachable(Vector3I.Zero, new Vector3I(7, 0, 7), Pathfinder.PathEndBehavior.Destination, agent);

        Assert.Equal(mismatches + 1, ReachCount("Mismatches"));
        Assert.Contains("kept walks dropped", Game.LogSince(mark));
    }
}
