/*
 * Entity for T_ExtractionMethods that identifies an extraction method by a required Guid and has
 * navigation collections to its knowledge bases and ZIP/city/street rows. A static helper resolves
 * the method's database ID from that Guid without change tracking.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Text;
using System.Data;
using System.Data.Entity;
using System.Transactions;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Alnonex.Gavia.DB.DBEntities
{
    [Table("T_ExtractionMethods")]
    public class DBExtractionMethod
    {
        public DBExtractionMethod()
        {
            // KnowledgeBases starts as an empty list, so callers can add to it without a null
            // check; ZIPCityStreetData is not initialized here.
            KnowledgeBases = new List<DBKnowledgeBase>();
        }

        public int ID { get; set; }

        [Required]
        public int DocTypeID { get; set; }

        [Required]
        public string Name { get; set; }

        [Required]
        public string MethodName { get; set; }

        [Required]
        public Guid MethodGuid { get; set; }

        public virtual ICollection<DBKnowledgeBase> KnowledgeBases { get; set; }


        /// <summary>
        /// Relationship to ZIPCityStreet datatable.
        /// </summary>
        public virtual ICollection<DBZIPCityStreet> ZIPCityStreetData { get; set; }




        /// <summary>
        /// Projects only the ID of the first row whose MethodGuid matches; with no match,
        /// FirstOrDefault over an int yields 0 rather than throwing, so callers must treat 0 as not
        /// found.
        /// </summary>
        public static int GetExtractionMethodID(GaviaDBRepository dbRepo, Guid guid)
        {
            return dbRepo
                .SelectAsNoTracking<DBExtractionMethod>()
                .Where(extrMethod => extrMethod.MethodGuid == guid)
                .Select(extrMethod => extrMethod.ID)
                .FirstOrDefault();
        }
    }
}
