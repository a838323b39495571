using System;

namespace RenriMex.NativeKit;

/// <summary>
/// Declares that a patch class targets a game member, given by type, member name, optional
/// argument types and kind.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
internal sealed class GamePatchAttribute : Attribute
{
    public Type Type { get; }
    public string Member { get; }
    public Type[] Args { get; }
    public GamePatchKind Kind { get; }

    /// <summary>
    /// Leaves Type, Member and Args null and Kind at its default value.
    /// </summary>
    public GamePatchAttribute() { }

    /// <summary>
    /// Args stays null when no argument types are given; Kind is Method.
    /// </summary>
    public GamePatchAttribute(Type type, string member)
        : this(type, member, null, GamePatchKind.Method) { }

    public GamePatchAttribute(Type type, string member, Type[] args)
        : this(type, member, args, GamePatchKind.Method) { }

    public GamePatchAttribute(Type type, string member, GamePatchKind kind)
        : this(type, member, null, kind) { }

    /// <summary>
    /// Values are stored exactly as given, with no null checks.
    /// </summary>
    public GamePatchAttribute(Type type, string member, Type[] args, GamePatchKind kind)
    {
        Type = type;
        Member = member;
        Args = args;
        Kind = kind;
    }
}

/// <summary>
/// Failure raised when a game patch cannot be applied.
/// </summary>
internal sealed class GamePatchException : Exception
{
    public GamePatchException(string message, Exception inner) : base(message, inner) { }
}
