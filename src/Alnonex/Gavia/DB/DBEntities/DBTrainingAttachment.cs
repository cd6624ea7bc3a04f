/*
 * Entity for T_TrainingAttachments keyed by document Guid, attachment type and page index, with
 * static helpers that read, upsert and delete one attachment's bytes through GaviaDBRepository.
 * Each helper turns a null page index into 0, so an attachment without a page shares its row with
 * page 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;

namespace Alnonex.Gavia.DB.DBEntities
{
	[Table("T_TrainingAttachments")]
    public class DBTrainingAttachment
    {
        /// <summary>
        /// The three [Key] columns form a composite primary key ordered DocumentID, AttachmentType
        /// (at most 32 characters), PageIndex.
        /// </summary>
        [Required]
        [Key]
        [Column(Order = 0)]
        public Guid DocumentID { get; set; }
        [Required]
        [MaxLength(32)]
        [Key]
        [Column(Order = 1)]
        public string AttachmentType { get; set; }
        [Key]
        [Column(Order = 2)]
        public int PageIndex { get; set; }

        [Required]
        public byte[] Data { get; set; }

        public virtual DBTrainingDocument Document { get; set; }


        /// <summary>
        /// Reads without change tracking and returns the stored bytes, or null when no row matches
        /// all three key values.
        /// </summary>
        public static byte[] LoadData(GaviaDBRepository dbRepo, Guid documentGuid, string attachmentType, int? pageIndex)
        {
            if (!pageIndex.HasValue)
                pageIndex = 0;

            var attachment = dbRepo
                .SelectAsNoTracking<DBTrainingAttachment>()
                .Where(a => a.DocumentID == documentGuid && a.AttachmentType == attachmentType && a.PageIndex == pageIndex)
                .FirstOrDefault();

            if (attachment != null)
                return attachment.Data;

            return null;
        }

        public static void InsertOrReplaceData(GaviaDBRepository dbRepo, Guid documentGuid, string attachmentType, int? pageIndex, byte[] data)
        {
            if (!pageIndex.HasValue)
                pageIndex = 0;

            // One batch: the UPDATE runs first, and the INSERT runs only when it touched no row;
            // EF turns {0} to {3} into command parameters, so values are never spliced into the
            // SQL text.
            const string commandText =
                "UPDATE [dbo].T_TrainingAttachments SET Data={3} WHERE DocumentID={0} AND AttachmentType={1} AND PageIndex={2}; \n" +
                "IF @@ROWCOUNT = 0\n" +
                "INSERT INTO [dbo].T_TrainingAttachments (DocumentID, AttachmentType, PageIndex, Data) VALUES ({0}, {1}, {2}, {3})";


            // The order must match the placeholders: documentGuid {0}, attachmentType {1}, page
            // {2}, data {3}.
            var pars = new List<object> { documentGuid, attachmentType, pageIndex.Value, data };
            dbRepo.ExecuteSqlCommand(commandText, pars.ToArray());
        }


        /// <summary>
        /// Deletes straight in SQL, bypassing the context's change tracker, so DBTrainingAttachment
        /// instances already tracked are not updated; a missing row causes no error.
        /// </summary>
        public static void DeleteAttachment(GaviaDBRepository dbRepo, Guid documentGuid, string attachmentType, int? pageIndex)
        {

            if (!pageIndex.HasValue)
                pageIndex = 0;

            const string commandText =
                "DELETE FROM [dbo].T_TrainingAttachments WHERE DocumentID = {0} AND AttachmentType = {1} AND PageIndex = {2}";

            var pars = new List<object> { documentGuid, attachmentType, pageIndex.Value };
            dbRepo.ExecuteSqlCommand(commandText, pars.ToArray());
        }
    }
}
