/*
 * Declares which game member a patch class targets, carrying the declaring type, the member name,
 * optional argument types and a patch kind. Every shorter constructor forwards to the
 * four-argument one, so all four properties are always set in one place.
 */
using System;

namespace RenriMex.NativeKit
{
	/// <summary>
	/// Declares a game method to patch, attached to a patch class.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
	internal sealed class GamePatchAttribute : Attribute
	{
		/// <summary>
		/// Leaves Type, Member and Args null and Kind at the enum's default value.
		/// </summary>
		public GamePatchAttribute()
		{
		}

		public GamePatchAttribute(Type type, string member)
			: this(type, member, null, GamePatchKind.Method)
		{
		}

		/// <summary>
		/// Args picks one overload by its parameter types. The other constructors pass null, which
		/// supplies no argument types at all.
		/// </summary>
		public GamePatchAttribute(Type type, string member, Type[] args)
			: this(type, member, args, GamePatchKind.Method)
		{
		}

		public GamePatchAttribute(Type type, string member, GamePatchKind kind)
			: this(type, member, null, kind)
		{
		}

		public GamePatchAttribute(Type type, string member, Type[] args, GamePatchKind kind)
		{
			Type = type;
			Member = member;
			Args = args;
			Kind = kind;
		}

		public Type Type { get; }
		public string Member { get; }
		public Type[] Args { get; }
		public GamePatchKind Kind { get; }
	}
}
