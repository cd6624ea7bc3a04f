namespace Alnonex.Tenda.Extraction
{
    /// <summary>
    /// Represents a type of field
    /// </summary>
    public enum FieldType
    {
        /// <summary>
        /// Simple field contains only one value. Value is string
        /// See IField.
        /// </summary>
        SimpleField,
        /// <summary>
        /// MultiValueField can contain several values
        /// See IMultiValueField
        /// </summary>
        MultiValueField,
        /// <summary>
        /// Table Can contain any number of columns
        /// See ITableField.
        /// </summary>
        TableField,
    }
}
