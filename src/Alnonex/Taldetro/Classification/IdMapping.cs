namespace Alnonex.Taldetro.Classification {
    /// <summary>
    /// Maps one id to another (current to new)
    /// </summary>
    public class IdMappingItem {
        /// <summary>
        /// The old id
        /// </summary>
        public int FromID { get; set; }
        /// <summary>
        /// The new id
        /// </summary>
        public int ToID { get; set; }
    }
}
