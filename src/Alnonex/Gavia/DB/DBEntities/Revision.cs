/*
 * Entity for T_Revisions describing a project revision as an iteration range from StartIteration
 * to EndIteration, with user name (max 128), comment (max 512), creation time and work-in-progress
 * and default flags.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Alnonex.Gavia.DB.DBEntities
{
    [Table("T_Revisions")]
    public class DBRevision
    {
        public int ID { get; set; }
        public int ProjectID { get; set; }
        public int StartIteration { get; set; }
        public int EndIteration { get; set; }
        public DateTime Created { get; set; }
        [MaxLength(128)]
        public string UserName { get; set; }
        [MaxLength(512)]
        public string Comment { get; set; }
        public bool IsWorkInProgress { get; set; }
        public bool IsDefault { get; set; }
    }
}
