/*
 * Describes one custom property: its ID, display text, default Value as a string, input type and
 * the control used to edit it. Validate checks that the control suits the input type and replaces
 * a Default control with a concrete one. It therefore changes the object while checking it, and a
 * second call sees the substituted control.
 */
using System;
using System.Collections.Generic;

namespace Alnonex.Gavia.Integration
{
    public class PropertyDefinition
    {
        /// <summary>
        /// Unique identifier of the property (required)
        /// </summary>
        public string PropertyID { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Raw text that IntegrationProperty parses according to InputType; text that fails to
        /// parse gives that type's default value.
        /// </summary>
        public string Value { get; set; }
        public string Groupbox { get; set; }
        public PropertyControl Control { get; set; }
        public PropertyInputType InputType { get; set; }
        /// <summary>
        /// The range of a numeric value. This is only valid for InputType = Numerical
        /// </summary>
        public PropertyRange Range { get; set; }
        /// <summary>
        /// This field is only valid for ComboBox or RadioButton control with a string input type
        /// </summary>
        public List<string> Choices { get; set; }

        /// <summary>
        /// This method will validate and eventually automatically set the appropriate Control based on
        /// an InputType
        /// </summary>
        /// <returns>An error message, if the validation fails</returns>
        public string Validate()
        {
            // Returns at the first problem found, so at most one message is reported per
            // definition.
            switch (InputType)
            {
                case PropertyInputType.String:
                    switch (Control)
                    {
                        // Default becomes ComboBox when Choices has entries and TextBox otherwise;
                        // for example, three choices give ComboBox, and null or an empty list
                        // gives TextBox.
                        case PropertyControl.Default:
                            if (Choices == null || Choices.Count == 0)
                                Control = PropertyControl.TextBox;
                            else
                                Control = PropertyControl.ComboBox;
                            break;
                        case PropertyControl.ComboBox:
                            if (Choices == null || Choices.Count == 0)
                                return "ComboxBox control type requires Choices element.";
                            break;
                        case PropertyControl.CheckBox:
                            return "CheckBox control type is invalid for String input type.";
                        case PropertyControl.RadioButton:
                            if (Choices == null || Choices.Count == 0)
                                return "RadioButton control type requires Choices element.";
                            break;
                        case PropertyControl.NumericUpDown:
                            return "NumericUpDown control type is invalid for String input type.";
                        case PropertyControl.DatePicker:
                            return "DatePicker control type is invalid for String input type.";
                    }
                    // TextBox and GroupBox controls pass for String input without any check.
                    break;
                case PropertyInputType.Numeric:
                    // Numeric, Boolean and DateTime each accept exactly one control, which is also
                    // put in place of Default.
                    if (Control == PropertyControl.Default)
                        Control = PropertyControl.NumericUpDown;
                    else if (Control != PropertyControl.NumericUpDown)
                        return "The Numeric input type requires a NumericUpDown Control";
                    break;
                case PropertyInputType.Boolean:
                    if (Control == PropertyControl.Default)
                        Control = PropertyControl.CheckBox;
                    else if (Control != PropertyControl.CheckBox)
                        return "The Boolean input type requires a Checkbox Control";
                    break;
                case PropertyInputType.DateTime:
                    if (Control == PropertyControl.Default)
                        Control = PropertyControl.DatePicker;
                    else if (Control != PropertyControl.DatePicker)
                        return "The DateTime input type requires a DatePicker Control";
                    break;
            }
            // Null means valid; an input type outside the four enum values also returns null, and
            // Control is left unchanged.
            return null;
        }
    }
}
