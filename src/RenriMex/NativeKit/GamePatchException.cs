/*
 * Signals that a game patch could not be applied, keeping the underlying exception as its inner
 * cause.
 */
using System;

namespace RenriMex.NativeKit
{
	/// <summary>
	/// Thrown when a game patch cannot be applied.
	/// </summary>
	internal sealed class GamePatchException : Exception
	{
		public GamePatchException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}
}
