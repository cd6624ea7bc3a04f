using System.Collections.Generic;
namespace Alnonex.Taldetro.Classification.Integration {
    /// <summary>
    /// This object hold single property attributes and value.
    /// </summary>
    public class PropertyDefinition
    {
        /// <summary>
        /// ID of the property - property name
        /// </summary>
        public string PropertyID { get; set; }

        /// <summary>
        /// Display suitable name of the property label
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// Value description that will be shown as tooltip
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Default or type of value
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Name of the Group box from which the property was read
        /// </summary>
        public string Groupbox { get; set; }

        /// <summary>
        /// Property input UI control type
        /// </summary>
        public PropertyControl Control { get; set; }

        /// <summary>
        /// Declared property value type
        /// </summary>
        public PropertyInputType InputType { get; set; }

        /// <summary>
        /// Allowed range (numeric, text length, ...)
        /// </summary>
        public PropertyRange Range { get; set; }

        /// <summary>
        /// Allowed value(s) in ComboBox, RadioButton or individual values in TextBox
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists")]
        public List<string> Choices { get; set; }

        /// <summary>
        /// Validates property definition consistency.
        /// </summary>
        /// <returns>Returns validation or error message</returns>
        public string Validate()
        {
            // Validate also normalizes: a Default control is replaced by the control that the
            // InputType implies, so calling it can change Control. It returns only the first
            // problem it finds, or null when the definition is consistent. An InputType outside
            // the four cases skips every check and leaves Control unchanged.
            switch(this.InputType)
            {
                case PropertyInputType.String:
                    switch(this.Control)
                    {
                        // For String with Default, a null Choices and an empty list are treated
                        // alike. Either gives TextBox, and one or more choices give ComboBox.
                        case PropertyControl.Default:
                            if(this.Choices == null || this.Choices.Count == 0)
                                this.Control = PropertyControl.TextBox;
                            else
                                this.Control = PropertyControl.ComboBox;
                            break;
                        // ComboBox and RadioButton need at least one choice, and both a null and
                        // an empty Choices are rejected. TextBox and GroupBox reach the end with
                        // no check at all.
                        case PropertyControl.ComboBox:
                            if(this.Choices == null || this.Choices.Count == 0)
                                return "ComboxBox control type requires Choices element.";
                            break;
                        case PropertyControl.CheckBox:
                            return "CheckBox control type is invalid for String input type.";
                        case PropertyControl.RadioButton:
                            if(this.Choices == null || this.Choices.Count == 0)
                                return "RadioButton control type requires Choices element.";
                            break;
                        case PropertyControl.NumericUpDown:
                            return "NumericUpDown control type is invalid for String input type.";
                        case PropertyControl.DatePicker:
                            return "DatePicker control type is invalid for String input type.";
                    }
                    break;
                // Numeric, Boolean and DateTime each accept exactly one control. Default is turned
                // into that control and any other control is an error. Choices and Range are not
                // examined for these types.
                case PropertyInputType.Numeric:
                    if(this.Control == PropertyControl.Default)
                        this.Control = PropertyControl.NumericUpDown;
                    else if(this.Control != PropertyControl.NumericUpDown)
                        return "The Numeric input type requires a NumericUpDown Control";
                    break;
                case PropertyInputType.Boolean:
                    if(this.Control == PropertyControl.Default)
                        this.Control = PropertyControl.CheckBox;
                    else if(this.Control != PropertyControl.CheckBox)
                        return "The Boolean input type requires a Checkbox Control";
                    break;
                case PropertyInputType.DateTime:
                    if(this.Control == PropertyControl.Default)
                        this.Control = PropertyControl.DatePicker;
                    else if(this.Control != PropertyControl.DatePicker)
                        return "The DateTime input type requires a DatePicker Control";
                    break;
            }

            // After a successful call with one of the four input types, Control is no longer
            // Default.
            return null;
        }
    }

    /// <summary>
    /// Allows customizable classification modules to specify types of input controls that are used for editing module properties.
    /// </summary>
    public enum PropertyControl
    {
        /// <summary>
        /// Control type not specified. Based on input type UI will use appropriate control 
        /// (for example String type without available choices is edited in TextBox)
        /// </summary>
        Default,
        /// <summary>
        /// Simple text box capable for input of single line text (limited by range)
        /// </summary>
        TextBox,
        /// <summary>
        /// Combo box capable for input of single line text (limited by range) or selecting item from list
        /// </summary>
        ComboBox,
        /// <summary>
        /// Check box used for true/false or yes/no like inputs
        /// </summary>
        CheckBox,
        /// <summary>
        /// Used for yes/no like selecting of an option
        /// </summary>
        RadioButton,
        /// <summary>
        /// Up/down control for entering numeric values with continuos step limited by range
        /// </summary>
        NumericUpDown,
        /// <summary>
        /// Combination of field with standard date format followed by date picker with calendar behaviour
        /// </summary>
        DatePicker,
        /// <summary>
        /// UI element is not the input control but rather container for grouping other inputs
        /// </summary>
        GroupBox
    }
}
