namespace Alnonex.Taldetro
{
    /// <summary>
    /// Supported rotation types
    /// </summary>
    public enum RotationType
    {
        /// <summary>
        /// NoRotation is the zero member, so a default value means no rotation.
        /// </summary>
        NoRotation,
        Clockwise,
        Counterclockwise,
        Upsidedown,
        Unknown
    }
}
