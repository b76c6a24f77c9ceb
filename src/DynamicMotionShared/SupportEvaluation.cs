using UnityEngine;

namespace DynamicMotionShared
{
    /// <summary>
    /// Marks a support evaluation in progress and whether the piece being evaluated belongs to a
    /// moving assembly. Assembly pieces give support only to their own kind.
    /// </summary>
    internal static class SupportEvaluation
    {
        internal readonly struct State
        {
            internal readonly bool Active, Moving;
            internal State(bool active, bool moving) { Active = active; Moving = moving; }
        }

        internal static bool Active { get; private set; }
        internal static bool MovingAssembly { get; private set; }

        /// <summary>
        /// Returns the outer state so a nested evaluation restores it on Exit.
        /// </summary>
        internal static State Enter(Object assembly)
        {
            State outer = new State(Active, MovingAssembly);
            Active = true;
            MovingAssembly = assembly;
            return outer;
        }

        internal static void Exit(State outer)
        {
            Active = outer.Active;
            MovingAssembly = outer.Moving;
        }
    }
}
