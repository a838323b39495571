/*
 * Plain stand-in for the game's Ascent.Engine: cell boxes, map/world space, directions, paths, and
 * the mod manager that loads mod folders (assemblies, then Dec XML and PostLoad) the way the game
 * does. Not the game; only what the mod and the host's part use.
 */
using System.Reflection;
using System.Xml.Linq;
using Godot;

namespace Ascent.Engine;

/// <summary>A box of map cells from Position, Size cells wide on each axis.</summary>
public struct AabbI
{
    public AabbI(Vector3I position, Vector3I size)
    {
        Position = position;
        Size = size;
    }

    public Vector3I Position { get; set; }
    public Vector3I Size { get; set; }

    public bool HasPoint(Vector3I p) =>
        p.X >= Position.X && p.X < Position.X + Size.X
        && p.Y >= Position.Y && p.Y < Position.Y + Size.Y
        && p.Z >= Position.Z && p.Z < Position.Z + Size.Z;

    public IEnumerable<Vector3I> Cells()
    {
        for (int y = Position.Y; y < Position.Y + Size.Y; y++)
            for (int x = Position.X; x < Position.X + Size.X; x++)
                for (int z = Position.Z; z < Position.Z + Size.Z; z++)
                    yield return new Vector3I(x, y, z);
    }
}

public enum Direction { North, East, South, West }

/// <summary>One map cell is one world unit.</summary>
public static class SpaceExtensions
{
    public static Vector3I ToMapSpace(this Vector3 world) =>
        new((int)MathF.Floor(world.X), (int)MathF.Floor(world.Y), (int)MathF.Floor(world.Z));

    public static Vector3 ToWorldSpace(this Vector3I cell) => new(cell.X, cell.Y, cell.Z);

    public static Vector3I ToVector3I(this Direction d) => d switch
    {
        Direction.North => new Vector3I(0, 0, -1),
        Direction.East => new Vector3I(1, 0, 0),
        Direction.South => new Vector3I(0, 0, 1),
        _ => new Vector3I(-1, 0, 0),
    };
}

public static class DirectoryUtility
{
    public static string GlobalizePath(string path) => ProjectSettings.GlobalizePath(path);
}

public class ModData
{
    public string Name { get; set; }
}

/// <summary>Keeps the active mod list (written to user://ActiveMods.xml) and loads mod folders.</summary>
public static class ModManager
{
    private static List<string> _active = new();

    public static string ModFolderPath { get; set; }

    private static string ListFile => Path.Combine(DirectoryUtility.GlobalizePath("user://"), "ActiveMods.xml");

    public static List<string> GetActiveMods() => new(_active);

    /// <summary>Every folder in the mods folder.</summary>
    public static List<string> GetAllMods() =>
        Directory.EnumerateDirectories(ModFolderPath).Select(Path.GetFileName).ToList();

    public static void ApplyModList(List<string> allMods, List<string> activeMods)
    {
        _active = activeMods.Where(allMods.Contains).ToList();
        Directory.CreateDirectory(Path.GetDirectoryName(ListFile));
        new XElement("ActiveMods", _active.Select(m => new XElement("li", m))).Save(ListFile);
    }

    /// <summary>The name in the mod's About.xml, else the folder name.</summary>
    public static ModData GetModDataFor(string folder)
    {
        var about = Path.Combine(ModFolderPath, folder, "About.xml");
        return new ModData { Name = File.Exists(about) ? (string)XElement.Load(about).Element("name") : folder };
    }

    /// <summary>
    /// What the game does at start: makes the given folders the active list, then loads each in
    /// order: every Assembly/*.dll, then its Decs (created, registered, PostLoad). An assembly that
    /// fails to load makes the game give up on the whole list, and the list is cleared.
    /// </summary>
    public static void LoadMods(IEnumerable<string> folders)
    {
        ApplyModList(GetAllMods(), folders.ToList());
        foreach (var mod in GetActiveMods())
        {
            var dir = Path.Combine(ModFolderPath, mod, "Assembly");
            try
            {
                if (Directory.Exists(dir))
                    foreach (var dll in Directory.EnumerateFiles(dir, "*.dll").OrderBy(f => f))
                        Assembly.LoadFrom(dll);
            }
            catch (Exception e)
            {
                GD.PushError($"could not load mod {mod}: {e.Message}; mod list cleared");
                File.Delete(ListFile);
                return;
            }
            var decs = Path.Combine(ModFolderPath, mod, "Decs");
            if (Directory.Exists(decs))
                global::Dec.Parser.LoadDirectory(decs, m => GD.PushError($"{mod}: {m}"));
        }
    }
}
