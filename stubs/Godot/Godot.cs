/*
 * Stand-in for the Godot C# API (GodotSharp), which needs the native engine to run, plus the
 * game's engine addition RenderingServer.AscentSetLightingParameters. Only what the mod and the
 * game stand-in use; the host drives frames through SceneTree.Step.
 */
namespace Godot;

public static class GD
{
    public static void Print(string what) => Console.WriteLine(what);
    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
    /// <summary>Both ends included.</summary>
    public static int RandRange(int from, int to) => Random.Shared.Next(from, to + 1);
}

public static class RenderingServer
{
    /// <summary>What the last call was given, in order.</summary>
    public static object[] LightingParameters { get; private set; }

    public static void AscentSetLightingParameters(Vector3 tint, float lightGridIntensity, float celestialIntensity,
        float godotLightingIntensity, float xzGridSharpness, float yGridSharpness, float yGridOffset,
        float hiddenFogIntensity, float hiddenFogHeight) =>
        LightingParameters = [tint, lightGridIntensity, celestialIntensity, godotLightingIntensity, xzGridSharpness,
            yGridSharpness, yGridOffset, hiddenFogIntensity, hiddenFogHeight];
}

public struct Vector3
{
    public float X, Y, Z;
    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
    public static Vector3 One => new(1, 1, 1);
    public override string ToString() => $"({X}, {Y}, {Z})";
}

public struct Vector3I : IEquatable<Vector3I>
{
    public int X, Y, Z;
    public Vector3I(int x, int y, int z) { X = x; Y = y; Z = z; }
    public static Vector3I Zero => default;
    public static Vector3I operator +(Vector3I a, Vector3I b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static bool operator ==(Vector3I a, Vector3I b) => a.Equals(b);
    public static bool operator !=(Vector3I a, Vector3I b) => !a.Equals(b);
    public bool Equals(Vector3I o) => X == o.X && Y == o.Y && Z == o.Z;
    public override bool Equals(object obj) => obj is Vector3I o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => $"({X}, {Y}, {Z})";
}

public static class Mathf
{
    public static int RoundToInt(float s) => (int)Math.Round(s);
}

public class Node
{
    private readonly List<Node> _children = new();
    public string Name { get; set; }

    public void AddChild(Node node) => _children.Add(node);
    /// <summary>
    /// includeInternal is ignored here, whereas Godot also returns internal children when it is
    /// true.
    /// </summary>
    public List<Node> GetChildren(bool includeInternal = false) => new(_children);
    /// <summary>
    /// Only a direct child with exactly this name matches, whereas Godot resolves a full NodePath
    /// such as "a/b" or "..".
    /// </summary>
    public Node GetNodeOrNull(string path) => _children.FirstOrDefault(c => c.Name == path);
    public virtual void _Ready() { }
}

public class Control : Node
{
    public enum MouseFilterEnum { Stop, Pass, Ignore }
    public MouseFilterEnum MouseFilter { get; set; }
}

public class Label : Control
{
    public string Text { get; set; }
}

public class CollisionObject3D : Node { }

public class DirectionalLight3D : Node
{
    public float LightEnergy { get; set; } = 1f;
}

public class Resource
{
    public string ResourcePath { get; set; }
}

public class ShaderInclude : Resource
{
    public string Code { get; set; }
}

public class Texture2D : Resource { }

/// <summary>res:// is the folder ResRoot names; user:// is UserRoot.</summary>
public static class ProjectSettings
{
    public static string ResRoot = AppContext.BaseDirectory;
    public static string UserRoot = Path.Combine(Path.GetTempPath(), "godot-user");

    public static string GlobalizePath(string path) =>
        path.StartsWith("res://") ? Path.Combine(ResRoot, path[6..])
        : path.StartsWith("user://") ? Path.Combine(UserRoot, path[7..])
        : path;
}

public static class ResourceLoader
{
    public enum CacheMode { Ignore, Reuse, Replace }

    private static readonly Dictionary<string, Resource> Cache = new();

    /// <summary>
    /// typeHint is ignored and only the file on disk is checked.
    /// </summary>
    public static bool Exists(string path, string typeHint = "") => File.Exists(ProjectSettings.GlobalizePath(path));

    /// <summary>Text resources load their text; anything else loads as a texture.</summary>
    public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : Resource
    {
        if (cacheMode == CacheMode.Reuse && Cache.TryGetValue(path, out var kept)) return kept as T;
        var file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file)) return null;
        // Any type other than ShaderInclude comes back as an empty Texture2D, whereas Godot loads
        // the file's own resource type.
        Resource loaded = typeof(T) == typeof(ShaderInclude)
            ? new ShaderInclude { Code = File.ReadAllText(file) }
            : new Texture2D();
        loaded.ResourcePath = path;
        if (cacheMode != CacheMode.Ignore) Cache[path] = loaded;
        return loaded as T;
    }
}

public class MainLoop { }

public class SceneTree : MainLoop
{
    public event Action ProcessFrame;

    /// <summary>One frame: ProcessFrame, then the calls deferred to the frame's idle time.</summary>
    public void Step()
    {
        Engine.Frames++;
        ProcessFrame?.Invoke();
        Callable.RunDeferred();
    }
}

public static class Engine
{
    internal static ulong Frames;
    public static MainLoop MainLoop { get; set; }
    public static ulong GetProcessFrames() => Frames;
    public static MainLoop GetMainLoop() => MainLoop;
}

public readonly struct Callable
{
    private static List<Action> _deferred = new();
    private readonly Action _action;
    private Callable(Action action) => _action = action;

    public static Callable From(Action action) => new(action);
    /// <summary>
    /// The args are ignored and the action runs with none, whereas Godot passes them to the
    /// callable.
    /// </summary>
    public void CallDeferred(params object[] args) => _deferred.Add(_action);

    internal static void RunDeferred()
    {
        var due = _deferred;
        _deferred = new();
        foreach (var action in due) action();
    }
}
