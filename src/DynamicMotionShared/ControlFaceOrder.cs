namespace DynamicMotionShared
{
    /// <summary>
    /// Sorting orders of the parts drawn on a control face: the text goes in front of the face.
    /// </summary>
    internal static class ControlFaceOrder
    {
        internal static int For(string part) => part == "Text" ? 1 : 0;
    }
}
