// Builds small game scenes: a world with a home map and the decs the tests spawn.
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace Patches.Tests;

public static class Scene
{
    public static readonly FactionDec Colony = new() { DecName = "Colony" };
    public static readonly AgentDec Person = new() { DecName = "Person", label = "Ada" };
    public static readonly StaticEntityDec Lamp = new() { DecName = "Lamp", label = "lamp", comps = { new PoweredProps() } };
    public static readonly StaticEntityDec Solar = new() { DecName = "SolarPanel", label = "solar panel", comps = { new SolarProps() } };
    public static readonly StaticEntityDec Rock = new() { DecName = "Rock", label = "rock", IsNavigationObstacle = true };

    /// <summary>Opens a world whose home map is size × 1 × size cells.</summary>
    public static Map Open(int size = 8)
    {
        var map = new Map(new Vector3I(size, 1, size));
        new World(map).Open();
        return map;
    }

    /// <summary>Saves the active world and loads it back; the loaded world is active.</summary>
    public static World Reload() => SaveData.Write(World.Active).Read();

    public static T Spawn<T>(this Map map, T entity, int x, int z) where T : Entity
    {
        map.Spawn(entity, new Vector3I(x, 0, z));
        return entity;
    }

    public static Human SpawnHuman(this Map map, int x, int z) => map.Spawn(new Human(Person, Colony), x, z);
}
