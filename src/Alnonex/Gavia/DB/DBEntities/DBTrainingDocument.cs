/*
 * Maps stored training documents to the T_TrainingDocuments table and gives static helpers that
 * work on them through a GaviaDBRepository. Reads use untracked LINQ queries that filter by
 * document ID or document type. Writes send raw SQL text whose {0}, {1}, … placeholders are filled
 * from an object array, in the order the values are added. No helper here touches Attachments or
 * Pages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Alnonex.Gavia.DB.DBEntities
{
    /// <summary>
    /// Listing shape for a document, holding only the fields GetDocumentList needs and leaving out
    /// Data and DocumentTypeID.
    /// </summary>
    public class DtoTrainingDocumentInfo
    {
        public Guid ID { get; set; }
        public string Filename { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
    }

    [Table("T_TrainingDocuments")]
    public class DBTrainingDocument // DBEntity
    {
        public const int MaxFilenameLength = 512;

        /// <summary>
        /// Starts both collections empty, so code that adds attachments or pages to a new document
        /// never finds them null.
        /// </summary>
        public DBTrainingDocument()
        {
            this.Attachments = new List<DBTrainingAttachment>();
            this.Pages = new List<DBTrainingPage>();
        }

        [Key] [Required] public Guid ID { get; set; }
        [MaxLength(MaxFilenameLength)] [Required] public string Filename { get; set; }
        [Required] [Index] public int DocumentTypeID { get; set; }
        [Required] public DateTime Created { get; set; }
        [Required] public DateTime Modified { get; set; }
        [Required] public byte[] Data { get; set; }

        public virtual ICollection<DBTrainingAttachment> Attachments { get; set; }
        public virtual ICollection<DBTrainingPage> Pages { get; set; }


        /// <summary>
        /// Filters on the type, copies each match into a DtoTrainingDocumentInfo, then sorts by
        /// filename; if no document has that type, the result is an empty list, not null.
        /// </summary>
        public static IList<DtoTrainingDocumentInfo> GetDocumentList(GaviaDBRepository dbRepo, int documentTypeID)
        {
            return dbRepo.SelectAsNoTracking<DBTrainingDocument>()
                .Where(doc => doc.DocumentTypeID == documentTypeID)
                .Select(doc => new DtoTrainingDocumentInfo()
                    {
                        ID = doc.ID,
                        Filename = doc.Filename,
                        Created = doc.Created,
                        Modified = doc.Modified
                    })
                .OrderBy(dto => dto.Filename)
                .ToList();
        }

        public static byte[] LoadDocumentData(GaviaDBRepository dbRepo, Guid documentGuid)
        {
            DBTrainingDocument document =
                dbRepo.SelectAsNoTracking<DBTrainingDocument>()
                .Where(td => td.ID == documentGuid)
                .FirstOrDefault();

            // Returns null when no row has that ID, so callers must tell a missing document from
            // an empty Data array.
            return (document == null) ? (byte[])null : document.Data;
        }
        public static void DeleteDocument(GaviaDBRepository dbRepo, Guid documentGuid)
        {
            string cmd = "delete from [dbo].T_TrainingDocuments where ID = {0};";
            IList<Object> pars = new List<Object>();
            pars.Add(documentGuid);
            dbRepo.ExecuteSqlCommand(cmd, pars.ToArray());
        }

        public static void ChangeDocumentType(GaviaDBRepository dbRepo, Guid guid, int documentTypeID)
        {
            // Values are added in placeholder order: the new type fills {0} and the ID fills {1},
            // so swapping the Add calls would swap the two.
            string cmd = "update [dbo].T_TrainingDocuments set DocumentTypeID = {0} where ID={1} ;";
            IList<Object> pars = new List<Object>();
            pars.Add(documentTypeID);
            pars.Add(guid);
            dbRepo.ExecuteSqlCommand(cmd, pars.ToArray());
        }

        public static void UpdateDocumentData(GaviaDBRepository dbRepo, Guid documentGuid, byte[] data, DateTime modifiedDate)
        {
            // Replaces Data and sets Modified to the caller's value; Created and Filename stay as
            // they were.
            string cmd = "update [dbo].T_TrainingDocuments set Data={0}, Modified={1} where ID={2} ;";
            IList<Object> pars = new List<Object>();
            pars.Add(data);
            pars.Add(modifiedDate);
            pars.Add(documentGuid);
            dbRepo.ExecuteSqlCommand(cmd, pars.ToArray());
        }

        public static void BulkDelete(GaviaDBRepository dbRepo, int docTypeID)
        {
            // Removes every document of the given type, not a single row.
            string cmd = "delete [dbo].T_TrainingDocuments WHERE DocumentTypeID = {0};";
            IList<Object> pars = new List<Object>();
            pars.Add(docTypeID);
            dbRepo.ExecuteSqlCommand(cmd, pars.ToArray());
        }
    }
}
