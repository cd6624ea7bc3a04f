/*
 * Holds the custom property values of a classification module, keyed by PropertyID. Initialize
 * rebuilds the set from project-level and document-type-level definitions. It carries over values
 * from the previous set and then from the supplied current values, so a later call keeps values
 * set on the earlier one. Lookups go by position through the int indexer or by ID through the
 * string indexer, and both read the dictionary that Initialize last built.
 */
using System.Collections.Generic;
using System.Linq;

namespace Alnonex.Taldetro.Classification.Integration {
    /// <summary>
    /// Data collection for custom values set for classification module
    /// </summary>
    public class IntegrationPropertyList
    {
        /// <summary>
        /// Data storage
        /// </summary>
        private Dictionary<string, IntegrationProperty> _properties;

        /// <summary>
        ///  Internal constructor
        /// </summary>
        internal IntegrationPropertyList()
        {
            // Starts empty, so Count is zero and the string indexer returns null until Initialize
            // runs.
            _properties = new Dictionary<string, IntegrationProperty>();
        }

        /// <summary>
        /// Initializes property list with current module settings
        /// </summary>
        /// <param name="generalPropertyList">Project properties from package manifest</param>
        /// <param name="fieldPropertyList">Document type properties from package manifest</param>
        /// <param name="propertyDataList">Current property values</param>
        internal void Initialize(List<PropertyDefinition> generalPropertyList, List<PropertyDefinition> fieldPropertyList, List<_PropertyData> propertyDataList)
        {
            // The previous dictionary is kept only as a source of values and is replaced as a
            // whole, so IDs missing from the new definitions are dropped.
            var oldProperties = _properties;
            _properties = new Dictionary<string, IntegrationProperty>();

            if(generalPropertyList != null)
            {
                foreach(PropertyDefinition definition in generalPropertyList)
                {

                    IntegrationProperty newProperty = new IntegrationProperty(definition);

                    // A value from the previous set is copied first and a matching entry in
                    // propertyDataList is copied after it, so the supplied data wins when both
                    // exist.
                    if(newProperty.PropertyID != null && oldProperties.ContainsKey(newProperty.PropertyID))
                    {
                        newProperty.CopyValue(oldProperties[newProperty.PropertyID]);
                    }

                    if(propertyDataList != null)
                    {
                        var currentValue = propertyDataList.FirstOrDefault(p => p.PropertyID == newProperty.PropertyID);
                        
                        if(currentValue != null)
                        {
                            newProperty.CopyValue(currentValue);
                        }
                    }

                    // Null or empty IDs are skipped, and the first definition with a given ID
                    // wins. General properties are processed before field properties, so a field
                    // property that shares a general property's ID is discarded.
                    if(!string.IsNullOrEmpty(newProperty.PropertyID) && !_properties.ContainsKey(newProperty.PropertyID))
                    {
                        _properties.Add(newProperty.PropertyID, newProperty);
                    }
                }
            }

            if(fieldPropertyList != null)
            {
                foreach(PropertyDefinition definition in fieldPropertyList)
                {

                    IntegrationProperty newProperty = new IntegrationProperty(definition);

                    // Same carry-over and precedence as in the general list above.
                    if(newProperty.PropertyID != null && oldProperties.ContainsKey(newProperty.PropertyID))
                    {
                        newProperty.CopyValue(oldProperties[newProperty.PropertyID]);
                    }

                    if(propertyDataList != null)
                    {
                        var currentValue = propertyDataList.FirstOrDefault(p => p.PropertyID == newProperty.PropertyID);

                        if(currentValue != null)
                        {
                            newProperty.CopyValue(currentValue);
                        }
                    }

                    if(!string.IsNullOrEmpty(newProperty.PropertyID) && !_properties.ContainsKey(newProperty.PropertyID))
                    {
                        _properties.Add(newProperty.PropertyID, newProperty);
                    }
                }
            }
        }

        /// <summary>
        /// Property count
        /// </summary>
        public int Count
        {
            get { return _properties.Count; }
        }

        /// <summary>
        /// Returns property at index
        /// </summary>
        /// <param name="index">index</param>
        /// <returns>property IntegrationProperty</returns>
        public IntegrationProperty this[int index]
        {
            get
            {
                // Copies all values to a new array on every call. The position follows the
                // dictionary's enumeration order, and an index outside 0..Count-1 throws.
                return _properties.Values.ToArray()[index];
            }
        }

        /// <summary>
        /// Returns property with indicated PropertyID
        /// </summary>
        /// <param name="name">Name/ID of the property</param>
        /// <returns>Property instance or null if not found</returns>
        public IntegrationProperty this[string name]
        {
            get
            {
                // A missing ID yields null rather than an exception.
                if(_properties.ContainsKey(name))
                    return _properties[name];
                return null;
            }
        }
    }
}
