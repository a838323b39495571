/*
 * Defines four patch kinds, each fixed to an explicit integer.
 */
namespace RenriMex.NativeKit
{
    internal enum GamePatchKind
    {
        /// <summary>
        /// Being zero, Method is this enum's default value.
        /// </summary>
        Method = 0,
        Getter = 1,
        Setter = 2,
        Constructor = 3,
    }
}
