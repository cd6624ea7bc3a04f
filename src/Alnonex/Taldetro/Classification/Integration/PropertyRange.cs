namespace Alnonex.Taldetro.Classification.Integration {
    /// <summary>
    /// Holds property value allowed range
    /// </summary>
    public class PropertyRange
    {
        /// <summary>
        /// Minimum value
        /// </summary>
        public int Min { get; set; }

        /// <summary>
        /// Maximum value
        /// </summary>
        public int Max { get; set; }
    }
}
