namespace Alnonex.Tenda.Extraction
{
    ///<summary>Defines the structure of fileds</summary>
    public interface IField
    {
        /// <summary>
        /// Gets the name of the field.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Gets the type of the field - see FieldType enum.
        /// </summary>
        FieldType Type { get;}

        /// <summary>
        /// Indicated that the field has valid potential value
        /// </summary>
        bool IsValid { get; set; }

        /// <summary>
        /// Numeric identifier of the field; the interface places no range or uniqueness rule on it.
        /// </summary>
        int ID { get; set; }

    }
}
