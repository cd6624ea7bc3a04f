/*
 * Keeps the current set of IntegrationProperty objects, keyed by PropertyID. Initialize rebuilds
 * that set from general and field definition lists. It carries over values from the previous set
 * and then from stored _PropertyData records, so stored data overrides carried-over values.
 * Lookups go by position or by ID.
 */
using System.Collections.Generic;
using System.Linq;

namespace Alnonex.Gavia.Integration
{
    public class IntegrationPropertyList
    {
        /// <summary>
        /// Null and empty PropertyIDs are never stored as keys.
        /// </summary>
        private Dictionary<string, IntegrationProperty> _properties;

        internal IntegrationPropertyList()
        {
            _properties = new Dictionary<string, IntegrationProperty>();
        }

        internal void Initialize(List<PropertyDefinition> generalPropertyList, 
            List<PropertyDefinition> fieldPropertyList, List<_PropertyData> propertyDataList)
        {
            // Keep all the old values as they are needed to preserve values when schema changes
            // from the GUI without closing the project
            Dictionary<string, IntegrationProperty> oldValues = _properties;
            // The old dictionary is replaced rather than cleared so its entries are still readable
            // by CopyValue below.
            _properties = new Dictionary<string, IntegrationProperty>();

            if(generalPropertyList != null)
            {
                foreach(var propDef in generalPropertyList)
                {
                    var newProperty = new IntegrationProperty(propDef);
                    // The null check is needed because Dictionary.ContainsKey throws on a null
                    // key; an old value is copied first, and a matching data record may then
                    // override it.
                    if (newProperty.PropertyID != null && oldValues.ContainsKey(newProperty.PropertyID))
                        newProperty.CopyValue(oldValues[newProperty.PropertyID]);
                    if (propertyDataList != null)
                    {
                        // A linear search for each definition; only the first record with a
                        // matching ID is used.
                        var propData = propertyDataList.FirstOrDefault(p => { return p.PropertyID == newProperty.PropertyID; });
                        if (propData != null)
                            newProperty.CopyValue(propData);
                    }
                    // On a duplicate ID the first definition wins, and general properties are
                    // added before field properties, so a field property that shares an ID with a
                    // general one is dropped.
                    if (!string.IsNullOrEmpty(newProperty.PropertyID) && !_properties.ContainsKey(newProperty.PropertyID))
                    {
                        _properties.Add(newProperty.PropertyID, newProperty);
                    }
                }
            }
            if(fieldPropertyList != null)
            {
                foreach (var propDef in fieldPropertyList)
                {
                    var newProperty = new IntegrationProperty(propDef);
                    if (newProperty.PropertyID != null && oldValues.ContainsKey(newProperty.PropertyID))
                        newProperty.CopyValue(oldValues[newProperty.PropertyID]);
                    if (propertyDataList != null)
                    {
                        var propData = propertyDataList.FirstOrDefault(p => { return p.PropertyID == newProperty.PropertyID; });
                        if (propData != null)
                            newProperty.CopyValue(propData);
                    }
                    if (!string.IsNullOrEmpty(newProperty.PropertyID) && !_properties.ContainsKey(newProperty.PropertyID))
                    {
                        _properties.Add(newProperty.PropertyID, newProperty);
                    }
                }
            }
        }

        internal void Clear()
        {
            _properties.Clear();
        }

        /// <summary>
        /// The amount of custom properties in this list
        /// </summary>
        public int Count { get { return _properties.Count; } }

        public IntegrationProperty this[int index]
        {
            get
            {
                // Copies all values into a new array on each call; an index outside 0 to Count-1
                // throws IndexOutOfRangeException.
                return _properties.Values.ToArray()[index];
            }
        }

        public IntegrationProperty this[string name]
        {
            get
            {
                // Returns null rather than throwing for an unknown name; a null name throws
                // ArgumentNullException from ContainsKey.
                if (_properties.ContainsKey(name))
                    return _properties[name];
                return null;
            }
        }
    }
}
