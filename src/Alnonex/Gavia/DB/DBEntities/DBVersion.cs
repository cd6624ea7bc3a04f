/*
 * Maps rows of T_Versions, each holding a required name and display string, an optional method
 * type and an integer version number, with each string at most 32 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Alnonex.Gavia.DB.DBEntities
{
    [Table("T_Versions")]
    public class DBVersion // DBEntity
    {
        public int ID { get; set; }
        [MaxLength(32)] [Required] public string Name { get; set; }
        [MaxLength(32)] public string MethodType { get; set; }
        public int VersionNumber { get; set; }
        [MaxLength(32)] [Required] public string DisplayVersion { get; set; }
    }
}
