namespace Alnonex.Common.Import
{
    /// <summary>
    /// A name/value pair read from a property source
    /// </summary>
    public class PropertyData
    {
        /// <summary>
        /// Matched case-insensitively against index field names, or used as-is as the custom value
        /// name.
        /// </summary>
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
