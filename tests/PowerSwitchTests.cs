/*
 * Checks the mod's power switch: the AshPowerSwitchOff and AshPowerSwitchOn orders, the
 * right-click action that works it by hand, and what a save keeps. A human carries out the switch
 * within about seventy frames. Switching off takes the building's PoweredComp off the electric
 * grid and shows a marker sign, and the readout says "Switch: off". The save tests check that
 * switched-off buildings and held-back orders come back after a read. They also check that no
 * object of the mod's own types is in a save while the game writes it.
 */
using System.Collections;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Dec;
using Godot;
using Xunit;

namespace Patches.Tests;

public class PowerSwitchTests : GameTest
{
    private static OrderDec Off => Database<OrderDec>.Get("AshPowerSwitchOff");
    private static OrderDec On => Database<OrderDec>.Get("AshPowerSwitchOn");

    /// <summary>
    /// Fills a blank panel with the component's info readout and returns the text of its "Power
    /// Switch" child; a building without that line throws when CurrentText is read.
    /// </summary>
    private static string Readout(Entity building)
    {
        var panel = new Control();
        building.TryGetComponent(out PoweredComp pc);
        pc.MakeInfoReadout(panel);
        return ((DynamicText)panel.GetNodeOrNull("Power Switch")).CurrentText;
    }

    [Fact]
    public void AHumanWorksTheOrderedSwitchOffAndOnAgain()
    {
        var map = Scene.Open();
        map.Spawn(new StaticEntity(Scene.Solar), 7, 7);
        var lamp = map.Spawn(new StaticEntity(Scene.Lamp), 4, 4);
        map.SpawnHuman(0, 0);
        lamp.TryGetComponent(out PoweredComp pc);
        // One frame lets the grid update, so the lamp is powered by the solar panel before any
        // switching.
        Game.Frames(1);
        Assert.True(pc.HasPower);

        Assert.EndsWith("AshPowerSwitchOff.png", Off.Icon.ResourcePath);
        // An On order is refused for a lamp that is already on. Off is accepted and carried out
        // within 70 frames, after which the order is cleared.
        Assert.False(map.OrderManager.GiveOrder(lamp, On));
        Assert.True(map.OrderManager.GiveOrder(lamp, Off));
        Game.Frames(70);

        Assert.Null(lamp.Order);
        Assert.False(map.ElectricGrid.IsRegistered(pc));
        Assert.False(pc.HasPower);
        Assert.Equal("Switch: off", Readout(lamp));
        Assert.True(SpatialUI.HasSpatialControl(lamp, out NoPowerIndicator sign));
        Assert.EndsWith("AshSwitchedOffMarker.png", sign.Texture.ResourcePath);

        // Respawning the switched-off lamp at (1,0,1) must not put it back on the grid.
        map.Despawn(lamp);
        map.Spawn(lamp, new Vector3I(1, 0, 1));
        Game.Frames(1);
        Assert.False(map.ElectricGrid.IsRegistered(pc));
        Assert.False(pc.HasPower);

        Assert.True(map.OrderManager.GiveOrder(lamp, On));
        Game.Frames(70);

        Assert.True(map.ElectricGrid.IsRegistered(pc));
        Assert.True(pc.HasPower);
        Assert.Equal("Switch: on", Readout(lamp));
        Assert.False(SpatialUI.HasSpatialControl(lamp, out NoPowerIndicator _));
    }

    [Fact]
    public void TheRightClickActionSwitchesByHandAndAnUnpoweredBuildingShowsTheSign()
    {
        var map = Scene.Open();
        // There is no power source on this map. After being switched off and on by hand, the lamp
        // is back on the grid yet unpowered. Its sign's texture has no resource path, unlike the
        // switched-off marker.
        var lamp = map.Spawn(new StaticEntity(Scene.Lamp), 4, 4);
        var human = map.SpawnHuman(4, 3);
        var row = TaskWorkerDec.ContextActionsFor(human, lamp).Single();
        Assert.Equal("Switch off lamp", row.Label);
        row.OnPressed();
        Game.Frames(70);
        var row2 = TaskWorkerDec.ContextActionsFor(human, lamp).Single();
        Assert.Equal("Switch on lamp", row2.Label);
        row2.OnPressed();
        Game.Frames(70);

        lamp.TryGetComponent(out PoweredComp pc);
        Assert.True(map.ElectricGrid.IsRegistered(pc));
        Assert.False(pc.HasPower);
        Assert.True(SpatialUI.HasSpatialControl(lamp, out NoPowerIndicator sign));
        Assert.Null(sign.Texture.ResourcePath);
    }

    [Fact]
    public void ASaveKeepsTheSwitchedOffBuildingsAndTheirHeldBackOrders()
    {
        var map = Scene.Open();
        var dark = map.Spawn(new StaticEntity(Scene.Lamp), 2, 2);
        var ordered = map.Spawn(new StaticEntity(Scene.Lamp), 5, 5);
        var human = map.SpawnHuman(4, 3);
        // dark is switched off by hand, while ordered only has an Off order pending when the save
        // starts.
        TaskWorkerDec.ContextActionsFor(human, dark).Single().OnPressed();
        Game.Frames(70);
        map.OrderManager.GiveOrder(ordered, Off);

        SaveMenu.StartSaveToFile("switch");
        // Three frames let the save finish, and the pending Off order is back on the building
        // afterwards.
        Game.Frames(3);
        Assert.Equal(Off, ordered.Order);

        var loaded = SaveMenu.Saves["switch"].Read().HomeMap;
        var lamps = loaded.GetSpawnedEntities<StaticEntity>().OrderBy(e => e.PositionWorld.X).ToList();
        lamps[0].TryGetComponent(out PoweredComp darkComp);
        Assert.False(loaded.ElectricGrid.IsRegistered(darkComp));
        Assert.Equal("Switch: off", Readout(lamps[0]));
        Assert.Equal(Off, lamps[1].Order);
        Assert.Equal("Switch: on", Readout(lamps[1]));

        // Once the world is closed, the loaded lamp's readout no longer reports off.
        World.Close();
        Assert.Equal("Switch: on", Readout(lamps[0]));
    }

    [Fact]
    public void WhileTheGameWritesItsSaveNoSwitchJobOrOrderIsInIt()
    {
        var map = Scene.Open();
        var lamp = map.Spawn(new StaticEntity(Scene.Lamp), 6, 6);
        var human = map.SpawnHuman(0, 0);
        map.OrderManager.GiveOrder(lamp, Off);
        Game.Frames(1);
        Assert.Equal("TaskAshPowerSwitch", human.ActiveTask.GetType().Name);

        // As the save starts, the order is lifted and the save holds no object whose type comes
        // from the mod assembly. One frame later the human has left its switch task. Two frames
        // after that the order is back, and it is then carried out.
        SaveMenu.StartSaveToFile("guard");
        Assert.Null(lamp.Order);
        Assert.DoesNotContain(SavedTypes(SaveMenu.Saves["guard"]), t => t.Assembly == Game.Mod);
        Game.Frames(1);
        Assert.NotEqual("TaskAshPowerSwitch", human.ActiveTask?.GetType().Name);

        Game.Frames(2);
        Assert.Equal(Off, lamp.Order);
        Game.Frames(70);
        Assert.Null(lamp.Order);
        lamp.TryGetComponent(out PoweredComp pc);
        Assert.False(map.ElectricGrid.IsRegistered(pc));
    }

    /// <summary>The type of every object the save holds.</summary>
    private static IEnumerable<Type> SavedTypes(object node) => node switch
    {
        null or string => [],
        SaveData save => SavedTypes(typeof(SaveData).GetField("store", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(save)),
        IDictionary d => d.Values.Cast<object>().SelectMany(SavedTypes),
        IEnumerable e => e.Cast<object>().SelectMany(SavedTypes).Prepend(node.GetType()),
        _ => [node.GetType()],
    };
}
