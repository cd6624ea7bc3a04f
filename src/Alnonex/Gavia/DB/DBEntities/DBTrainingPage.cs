/*
 * Maps one stored page of a training document and loads a single page's bytes by document and page
 * index.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Alnonex.Gavia.DB.DBEntities
{
    [Table("T_TrainingPages")]
    public class DBTrainingPage // DBEntity
    {
        /// <summary>
        /// DocumentID and PageIndex together form the key, in that column order, so each document
        /// holds at most one page per index.
        /// </summary>
        [Required] [Key] [Column(Order = 0)] public Guid DocumentID { get; set; }
        [Required] [Key] [Column(Order = 1)] public int PageIndex { get; set; }
        [Required] public byte[] Data { get; set; }

        public virtual DBTrainingDocument Document { get; set; }


        public static byte[] LoadPageData(GaviaDBRepository dbRepo, Guid documentGuid, int pageIndex)
        {
            DBTrainingPage page =
                dbRepo.SelectAsNoTracking<DBTrainingPage>()
                .Where(p => (p.DocumentID == documentGuid) && (p.PageIndex == pageIndex))
                .FirstOrDefault();

            // Gives null when the document has no page at that index.
            return (page == null) ? (byte[])null : page.Data;
        }
    }
}
