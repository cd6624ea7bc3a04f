/*
 * Entity for T_Dictionaries that stores a named, versioned binary blob with its creation time and
 * a format number; Name, Version and Data are marked required.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Alnonex.Gavia.DB.DBEntities
{
    [Table("T_Dictionaries")]
    public class DBDictionary
    {
        public int ID { get; set; }
        [Required]
        public string Name { get; set; }
        public DateTime Created { get; set; }
        [Required]
        public int Version { get; set; }
        public int DataFormat { get; set; }
        [Required]
        public byte[] Data { get; set; }
    }
}
