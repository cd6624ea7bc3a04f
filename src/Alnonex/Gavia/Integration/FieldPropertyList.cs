/*
 * Pairs one field name with the property definitions that apply to that field.
 */
using System.Collections.Generic;

namespace Alnonex.Gavia.Integration
{
    public class FieldPropertyList
    {
        public string Field { get;set; }
        public List<PropertyDefinition> Properties { get; set; }
    }
}
