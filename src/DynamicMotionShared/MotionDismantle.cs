namespace DynamicMotionShared
{
    internal static class MotionDismantle
    {
        /// <summary>
        /// A piece the game marks as not removable stays, and so does its whole assembly.
        /// </summary>
        internal static bool CanRemove(Piece piece) => piece && piece.CanBeRemoved();
    }
}
