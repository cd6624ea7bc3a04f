/*
 * Entity for T_KnowledgeBases: a named, versioned knowledge base identified by KBGuid and tied to
 * its DBExtractionMethod, with insert and creation dates, a description and a training snippet
 * count; every scalar column except ID is marked required.
 */
using System;
using System.Data.Entity;
using System.Transactions;
using System.ComponentModel.DataAnnotations; //[Required], [MinLength()], [MaxLength()]
using System.ComponentModel.DataAnnotations.Schema;
using Alnonex.Gavia.DB.DBEntities;

namespace Alnonex.Gavia.DB.DBEntities
{
    [Table("T_KnowledgeBases")]
    public class DBKnowledgeBase
    {
        public int ID { get; set; }
        [Required]
        public int ExtractionMethodID { get; set; }
        public virtual DBExtractionMethod ExtractionMethod { get; set; }

        [Required]
        public int DocTypeID { get; set; }

        [Required]
        public string Name { get; set; }

        [Required]
        public int Version { get; set; }

        [Required]
        public Guid KBGuid { get; set; }

        [Required]
        public DateTime DateInserted { get; set; }

        [Required]
        public DateTime DateCreated { get; set; }

        [Required]
        public string Description { get; set; }

        [Required]
        public int TrainingSnippetCount { get; set; }
    }
}
