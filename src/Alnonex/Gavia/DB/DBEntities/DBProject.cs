/*
 * Entity for T_Projects that stores a binary project blob with its SHA-1 hash; ComputeHash
 * refreshes DataHash from Data, and AreEqualHashes compares two hashes byte by byte.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Security.Cryptography;

namespace Alnonex.Gavia.DB.DBEntities
{
    [Table("T_Projects")]
    public class DBProject
    {
        public int ID { get; set; }
        [Required]
        public byte[] Data { get; set; }
        [Required]
        public byte[] DataHash { get; set; }

        public void ComputeHash()
        {
            DataHash = ComputeHash(Data);
        }

        public static byte[] ComputeHash(byte[] data)
        {
            if (data == null || data.Length == 0)
                return new byte[0];

            SHA1 hashAlgorithm = SHA1.Create();
            return hashAlgorithm.ComputeHash(data);
        }

        /// <summary>
        /// A null or empty hash on either side counts as unequal, even when both are empty, so data
        /// that hashed to an empty array never matches anything; otherwise the lengths must match,
        /// then every byte.
        /// </summary>
        public static bool AreEqualHashes(byte[] hash1, byte[] hash2)
        {
            if (hash1 == null || hash1.Length == 0 || hash2 == null || hash2.Length == 0)
                return false;

            if (hash1.Length != hash2.Length)
                return false;

            for (int i = 0; i < hash1.Length; i++)
            {
                if (hash1[i] != hash2[i])
                    return false;
            }

            return true;
        }
    }
}
