// Starts the game once for every test, the way the example does (the built mod folder, its Dec
// XML, PostLoad), and keeps what the mod logs. Patches are process-wide, so tests run one at a time.
using System.Reflection;
using System.Text;
using Ascent.Engine;
using Godot;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Patches.Tests;

/// <summary>Every test class derives from this, so the game is started before its first test.</summary>
public abstract class GameTest
{
    protected static readonly Game Game = Game.Instance;

    static GameTest() { }
}

public sealed class Game
{
    public static readonly Game Instance = new();

    private readonly StringBuilder _log = new();

    private Game()
    {
        var folder = typeof(Game).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "GameFolder").Value;
        ProjectSettings.ResRoot = folder;
        ProjectSettings.UserRoot = Directory.CreateTempSubdirectory("godot-user").FullName;
        ModManager.ModFolderPath = folder;
        Console.SetOut(new StringWriter(_log));
        Tree = new SceneTree();
        Engine.MainLoop = Tree;
        ModManager.LoadMods(["renrimex.patches"]);
        Mod = AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "RenriMex.Patches");
    }

    public SceneTree Tree { get; }
    public Assembly Mod { get; }
    public string Log => _log.ToString();
    public int Mark => _log.Length;

    public string LogSince(int mark) => _log.ToString(mark, _log.Length - mark);

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++) Tree.Step();
    }

    /// <summary>Calls a static member of the mod by name.</summary>
    public object CallMod(string type, string method, params object[] args) =>
        Mod.GetType(type, true)!.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!.Invoke(null, args);
}
