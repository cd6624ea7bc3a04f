/*
 * Key/value row in T_GlobalProperties: a required Key with one nullable column for each value kind
 * (string, int, bool, double, date), so a row can carry its value in the matching column.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Alnonex.Gavia.DB.DBEntities
{
    [Table("T_GlobalProperties")]
    public class DBGlobalProperty
    {
        public int ID { get; set; }
        [Required]
        public string Key { get; set; }

        public string StringValue { get; set; }
        public int? IntValue { get; set; }
        public bool? BoolValue { get; set; }
        public double? DoubleValue { get; set; }
        public DateTime? DateValue { get; set; }
    }
}
