namespace Alnonex.Gavia.Integration
{
    public enum PropertyControl
    {
        /// <summary>
        /// Default lets PropertyDefinition.Validate pick the control from the InputType.
        /// </summary>
        Default = 0,
        TextBox, //used to edit strings
        ComboBox, //used to edit strings
        CheckBox, //for booleans
        RadioButton, //for booleans
        NumericUpDown, //for numeric values
        DatePicker, //for datetime fields
        GroupBox //for grouping
    }
}
