/*
 * Entity for T_OCRSettings that stores a named binary settings blob with its creation time and a
 * required hash of that blob, plus a static SHA-1 helper for computing such hashes.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Security.Cryptography;

namespace Alnonex.Gavia.DB.DBEntities
{

    /// <summary>
    /// OCR Settings
    /// </summary>
    [Table("T_OCRSettings")]
    public class DBOCRSettings
    {

        public int ID { get; set; }
        [Required]
        public string Name { get; set; }
        public DateTime Created { get; set; }
        [Required]
        public byte[] Data { get; set; }
        [Required]
        public byte[] DataHash { get; set; }

        /// <summary>
        /// Returns the 20-byte SHA-1 digest of data; null or empty input yields an empty array, not
        /// the digest of zero bytes.
        /// </summary>
        public static byte[] ComputeHash(byte[] data)
        {
            if (data == null || data.Length == 0)
                return new byte[0];

            SHA1 hashAlgorithm = SHA1.Create();
            return hashAlgorithm.ComputeHash(data);
        }
    }
}
