/*
 * Entity for T_Models that stores a named, versioned binary blob with its creation time; Name,
 * Version and Data are marked required.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Alnonex.Gavia.DB.DBEntities
{
    /// <summary>
    /// TINM Model Data
    /// </summary>
    [Table("T_Models")]
    public class DBModel
    {
        public int ID { get; set; }
        [Required]
        public string Name { get; set; }
        public DateTime Created { get; set; }
        [Required]
        public int Version { get; set; }
        [Required]
        public byte[] Data { get; set; }
    }
}
