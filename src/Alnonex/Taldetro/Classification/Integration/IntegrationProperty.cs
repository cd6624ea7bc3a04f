/*
 * IntegrationProperty holds one typed value, chosen by InputType, for a PropertyDefinition. The
 * internal constructor parses the definition's string Value into the slot that matches that type.
 * Values can then move between properties of the same type, or to and from the nullable
 * _PropertyData record. Only the slot that matches InputType is ever read or written; the other
 * slots keep their defaults.
 */
using System;

namespace Alnonex.Taldetro.Classification.Integration
{
    /// <summary>
    /// Every value field is nullable, so null means "not supplied". CopyValue(_PropertyData) skips
    /// null fields, and GetPropertyData leaves all but one field null.
    /// </summary>
    [CLSCompliant(false)]
    public class _PropertyData
    {
        public string PropertyID { get; set; }

        public string StringValue { get; set; }

        public Int32? IntValue { get; set; }

        public Boolean? BoolValue { get; set; }

        public DateTime? DateTimeValue { get; set; }
    }

    public class IntegrationProperty
    {
        internal IntegrationProperty(PropertyDefinition propertyDef)
        {
            PropertyID = propertyDef.PropertyID;
            InputType = propertyDef.InputType;
            Definition = propertyDef;
            Groupbox = propertyDef.Groupbox;
            // An empty Value or a failed parse leaves the slot at its default. For example, a
            // Numeric Value of "12a" fails int.TryParse, so IntValue stays 0.
            switch(InputType)
            {
                case PropertyInputType.String:
                    // String input is stored as given, so a null Value stays null.
                    StringValue = propertyDef.Value;
                    break;
                case PropertyInputType.Numeric:
                    int valInt;
                    if (!String.IsNullOrEmpty(propertyDef.Value) && 
                         int.TryParse(propertyDef.Value, out valInt))
                    {
                        IntValue = valInt;
                    }
                    break;
                case PropertyInputType.Boolean:
                    bool valBool;
                    if (!String.IsNullOrEmpty(propertyDef.Value) &&
                         bool.TryParse(propertyDef.Value, out valBool))
                    {
                        BoolValue = valBool;
                    }
                    break;
                case PropertyInputType.DateTime:
                    DateTime valDateTime;
                    // This TryParse overload reads the text with the current culture's date
                    // format.
                    if (!String.IsNullOrEmpty(propertyDef.Value) &&
                         DateTime.TryParse(propertyDef.Value, out valDateTime))
                    {
                        DateTimeValue = valDateTime;
                    }
                    break;
            }
        }

        internal void CopyValue(IntegrationProperty integrationProperty)
        {
            // When the input types differ, the method returns without a change or an error, so the
            // caller cannot tell that nothing was copied.
            if (InputType != integrationProperty.InputType)
            {
                return;
            }

            switch (InputType)
            {
                case PropertyInputType.String:
                    StringValue = integrationProperty.StringValue;
                    break;
                case PropertyInputType.Numeric:
                    IntValue = integrationProperty.IntValue;
                    break;
                case PropertyInputType.Boolean:
                    BoolValue = integrationProperty.BoolValue;
                    break;
                case PropertyInputType.DateTime:
                    DateTimeValue = integrationProperty.DateTimeValue;
                    break;
            }
        }

        internal void CopyValue(_PropertyData propData)
        {
            // Only non-null fields overwrite the current value. For example, a Numeric property
            // with IntValue 5 keeps 5 if propData.IntValue is null.
            switch (InputType)
            {
                case PropertyInputType.String:
                    if (propData.StringValue!=null)
                    {
                        StringValue = propData.StringValue;
                    }
                    break;
                case PropertyInputType.Numeric:
                    if (propData.IntValue != null)
                    {
                        IntValue = (int)propData.IntValue;
                    }
                    break;
                case PropertyInputType.Boolean:
                    if (propData.BoolValue != null)
                    {
                        BoolValue = (bool)propData.BoolValue;
                    }
                    break;
                case PropertyInputType.DateTime:
                    if (propData.DateTimeValue != null)
                    {
                        DateTimeValue = (DateTime)propData.DateTimeValue;
                    }
                    break;
            }
        }

        internal _PropertyData GetPropertyData()
        {
            // Only the field that matches InputType is filled. A round trip through
            // CopyValue(_PropertyData) therefore restores just that one slot.
            _PropertyData propData = new _PropertyData();
            propData.PropertyID = PropertyID;
            switch (InputType)
            {
                case PropertyInputType.String:
                    propData.StringValue = StringValue;
                    break;
                case PropertyInputType.Numeric:
                    propData.IntValue = IntValue;
                    break;
                case PropertyInputType.Boolean:
                    propData.BoolValue = BoolValue;
                    break;
                case PropertyInputType.DateTime:
                    propData.DateTimeValue = DateTimeValue;
                    break;
            }
            return propData;
        }

        public string PropertyID { get; private set; }

        public PropertyInputType InputType { get; private set; }

        public string Groupbox { get; private set; }

        public string StringValue { get; set; }

        /// <summary>
        /// These slots cannot be null, so "no value" shows as the default: 0, false or
        /// DateTime.MinValue.
        /// </summary>
        public Int32 IntValue { get; set; }

        public Boolean BoolValue { get; set; }

        public DateTime DateTimeValue { get; set; }

        public PropertyDefinition Definition { get; private set; }
    }
}
