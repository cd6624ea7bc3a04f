/*
 * Holds the live value of one custom property, built from a PropertyDefinition and stored in the
 * typed slot that its input type selects. The constructor parses the definition's string Value
 * into StringValue, IntValue, BoolValue or DateTimeValue, and the other slots keep their defaults.
 * The two CopyValue overloads then lay values from an earlier instance or from a _PropertyData
 * record over that start value. GetPropertyData exports the active slot back out as a
 * _PropertyData.
 */
using System;

namespace Alnonex.Gavia.Integration
{
    public class IntegrationProperty
    {
        internal IntegrationProperty(PropertyDefinition propertyDef)
        {
            PropertyID = propertyDef.PropertyID;
            InputType = propertyDef.InputType;
            Definition = propertyDef;
            Groupbox = propertyDef.Groupbox;
            switch(InputType)
            {
                case PropertyInputType.String:
                    StringValue = propertyDef.Value;
                    break;
                case PropertyInputType.Numeric:
                    int intVal;
                    // Text that is missing or fails to parse leaves IntValue at 0; for example
                    // "12a" fails TryParse and the value stays 0.
                    if (!string.IsNullOrEmpty(propertyDef.Value) && int.TryParse(propertyDef.Value, out intVal))
                        IntValue = intVal;
                    break;
                case PropertyInputType.Boolean:
                    bool boolVal;
                    // Only text that bool.TryParse accepts, such as "true" or "False", sets the
                    // value; anything else leaves false.
                    if (!string.IsNullOrEmpty(propertyDef.Value) && bool.TryParse(propertyDef.Value, out boolVal))
                        BoolValue = boolVal;
                    break;
                case PropertyInputType.DateTime:
                    DateTime dateVal;
                    // The text is parsed with the current culture's formats; on failure
                    // DateTimeValue stays DateTime.MinValue.
                    if (!string.IsNullOrEmpty(propertyDef.Value) && DateTime.TryParse(propertyDef.Value, out dateVal))
                        DateTimeValue = dateVal;
                    break;
                // Any other input type value leaves every slot at its default.
                default:
                    break;
            }
        }

        internal void CopyValue(IntegrationProperty integrationProperty)
        {
            // Values copy only between properties of the same input type, so if a property changed
            // from Numeric to String, the old number is dropped and the new definition's value
            // stays.
            if (InputType != integrationProperty.InputType)
                return;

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
                default:
                    break;
            }
        }

        /// <summary>
        /// Unlike the overload above, there is no type check here: only the nullable field that
        /// matches this property's own input type is read, and a null there keeps the value set
        /// earlier.
        /// </summary>
        internal void CopyValue(_PropertyData propData)
        {
            switch (InputType)
            {
                case PropertyInputType.String:
                    if (propData.StringValue != null)
                        StringValue = propData.StringValue;
                    break;
                case PropertyInputType.Numeric:
                    if (propData.IntValue.HasValue)
                        IntValue = propData.IntValue.Value;
                    break;
                case PropertyInputType.Boolean:
                    if (propData.BoolValue.HasValue)
                        BoolValue = propData.BoolValue.Value;
                    break;
                case PropertyInputType.DateTime:
                    if (propData.DateTimeValue.HasValue)
                        DateTimeValue = propData.DateTimeValue.Value;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Only the field for the current input type is filled; the other nullable fields stay
        /// null, so CopyValue(_PropertyData) skips them when the record is read back.
        /// </summary>
        internal _PropertyData GetPropertyData()
        {
            _PropertyData pData = new _PropertyData();
            pData.PropertyID = PropertyID;

            switch (InputType)
            {
                case PropertyInputType.String:
                    pData.StringValue = StringValue;
                    break;
                case PropertyInputType.Numeric:
                    pData.IntValue = IntValue;
                    break;
                case PropertyInputType.Boolean:
                    pData.BoolValue = BoolValue;
                    break;
                case PropertyInputType.DateTime:
                    pData.DateTimeValue = DateTimeValue;
                    break;
                default:
                    break;
            }
            return pData;
        }

        public string PropertyID { get; private set; }
        public PropertyInputType InputType { get; private set; }
        public string Groupbox { get; private set; }
        public string StringValue { get; set; }
        public int IntValue { get; set; }
        public bool BoolValue { get; set; }
        public DateTime DateTimeValue { get; set; }

        public PropertyDefinition Definition { get; private set; }
    }
}
