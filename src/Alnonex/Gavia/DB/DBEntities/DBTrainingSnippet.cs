/*
 * Maps training snippets to T_TrainingSnippets and offers untracked queries for the snippet IDs
 * and hash codes of one extraction method, plus loading one snippet's bytes by ID. ComputeHash
 * turns a byte array into a 64-bit value from its SHA-1 digest.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Security.Cryptography;

namespace Alnonex.Gavia.DB.DBEntities
{
    [Table("T_TrainingSnippets")]
    public class DBTrainingSnippet // DBEntity
    {
        public int ID { get; set; }
        [Required] public int DBExtractionMethodID { get; set; }
        [Required] public int DBKnowledgeBaseID { get; set; }
        [Required] public byte[] Data { get; set; }
        [Required] public Int64 HashCode { get; set; }

        public virtual DBKnowledgeBase DBKnowledgeBase { get; set; }


        public static IList<int> GetTrainingSnippetIDs(GaviaDBRepository dbRepo, int extractionMethodID)
        {
            return dbRepo.SelectAsNoTracking<DBTrainingSnippet>()
                .Where(snippet => snippet.DBExtractionMethodID == extractionMethodID)
                .Select(snippet => snippet.ID)
                .ToList();
        }

        public static IList<Int64> GetTrainingSnippetHashCodes(GaviaDBRepository dbRepo, int extractionMethodID)
        {
            return dbRepo.SelectAsNoTracking<DBTrainingSnippet>()
                .Where(snippet => snippet.DBExtractionMethodID == extractionMethodID)
                .Select(snippet => snippet.HashCode)
                .ToList();
        }

        public static Int64 ComputeHash(byte[] data)
        {
            // Null and empty input both give 0 without hashing.
            if( (data == null) || (data.Length == 0) ) return 0;

            byte[] hc = SHA1.Create().ComputeHash(data);

            // Folds the 20-byte digest into 8 bytes: output byte i (i from 0 to 3) is
            // hc[i]^hc[i+8]^hc[i+16], and output byte i (i from 4 to 7) is hc[i]^hc[i+8]; byte 0
            // is the most significant, so the result is negative whenever its top bit is set.
            Int64 result = (((((((long)(hc[0] ^ hc[ 8] ^ hc[16]) << 8 | (byte)(hc[ 1] ^ hc[ 9] ^ hc[17])) << 8 | (byte)(hc[ 2] ^ hc[10] ^ hc[18])) << 8 | (byte)(hc[ 3] ^ hc[11] ^ hc[19])) << 8 | (byte)(hc[ 4] ^ hc[12])) << 8 | (byte)(hc[ 5] ^ hc[13])) << 8 | (byte)(hc[ 6] ^ hc[14])) << 8 | (byte)(hc[ 7] ^ hc[15]);

            return result;
        }

        public static byte[] LoadTrainingSnippetData(GaviaDBRepository dbRepo, int snippetID)
        {
            DBTrainingSnippet snippet =
                dbRepo.SelectAsNoTracking<DBTrainingSnippet>()
                .Where(td => td.ID == snippetID)
                .FirstOrDefault();

            // Null when no snippet has that ID.
            return (snippet == null) ? (byte[])null : snippet.Data;
        }
    }
}
