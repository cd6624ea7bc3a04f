/*
 * Carries one stored property value by ID, in nullable slots where null means the value is not
 * set.
 */
using System;

namespace Alnonex.Gavia.Integration
{
    public class _PropertyData
    {
        public string PropertyID { get; set; }
        public string StringValue { get; set; }
        public int? IntValue { get; set; }
        public bool? BoolValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
    }
}
