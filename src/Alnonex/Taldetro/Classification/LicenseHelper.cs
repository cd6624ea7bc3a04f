using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

using Alnonex.Taldetro.Classification.ProjectDLL.Properties;

namespace Alnonex.Taldetro.Classification {
    /// <summary>
    /// Used to store a simple data structure with license and customer data
    /// </summary>
    class EndCustomerLicenseData {
        public string partnername;
        public string endusername;
        public string expirationdate;
        public string softwareversion;
        // Checksum from original partner license (verifies that it is modified or not)
        public string checksum1;
        // Checksum from this file manually added-in by partner (checksum1,username)
        public string checksum2;
    }

    /// <summary>
    /// Some helper methods implemented for licensing rule matching in various modules.
    /// </summary>
    internal static class LicenseHelper {

        /// <summary>
        /// Parse the license file. Verify partner and end-customer checksums.
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="partnerName"></param>
        /// <param name="partnerChecksum1"></param>
        /// <param name="endUserName"></param>
        /// <param name="expirationDate"></param>
        /// <returns></returns>
        static internal bool ParseLicenseFile(string filename, string partnerName, string partnerChecksum1, out string endUserName, out DateTime expirationDate) {
            // The outputs are set before any check, so every false return leaves an empty name and
            // DateTime.MinValue.
            endUserName = "";
            expirationDate = DateTime.MinValue;
            // Null means the file could not be opened or could not be read as XML.
            EndCustomerLicenseData licData = LoadLicenseFile(filename);
            if (licData == null)
                return false;

            // Checksum2 covers every field, so a file edited after delivery fails here before the
            // partner name and checksum1 are compared.
            if (!VerifyLicenseDataCheckSum(licData)) {
                return false;
            }

            // Security check - do we trust the info in the license file
            if (partnerName != licData.partnername || partnerChecksum1 != licData.checksum1) {
                return false;
            }

            int major; int minor;
            // The version must be at least 2.1. For example "1.9" and "2.0" are rejected, while
            // "2.1" and "3.0" pass. Text that is not exactly major.minor parses as 0.0 and is
            // rejected.
            LicenseHelper.ParseSoftwareVersion(licData.softwareversion, out major, out minor);
            if (major < 2) {
                return false;
            }
            if (major == 2 && minor < 1) {
                return false;
            }
            endUserName = licData.endusername;
            // MaxValue stands for a license without expiry. It is kept when the expiration element
            // is missing or empty.
            expirationDate = DateTime.MaxValue;
            // An empty expiration date means unlimited license as well
            if (!string.IsNullOrEmpty(licData.expirationdate)) {
                DateTime dt;
                // Only the exact yyyy-MM-dd layout is accepted. Any other layout makes the whole
                // license invalid rather than unlimited.
                string[] format = new string[] { "yyyy-MM-dd" };
                if (!DateTime.TryParseExact(licData.expirationdate, format, null, System.Globalization.DateTimeStyles.None, out dt)) {
                    return false;
                }
                expirationDate = dt;
            }
            return true;
        }

        /// <summary>
        /// Parses the software version numbers.
        /// </summary>
        /// <param name="softwareVersion"></param>
        /// <param name="major"></param>
        /// <param name="minor"></param>
        private static void ParseSoftwareVersion(string softwareVersion, out int major, out int minor) {
            major = 0;
            minor = 0;
            string[] parts = softwareVersion.Split('.');
            // Any other number of parts, such as "2" or "2.1.0", leaves 0.0. Parts that are not
            // integers throw instead.
            if (parts.Length != 2)
                return;

            major = int.Parse(parts[0]);
            minor = int.Parse(parts[1]);
        }


        /// <summary>
        /// Calculates the checksum over all the data fields in the license and compare it with the stored checksum2 (verifing that the license hasn't be tampered with)
        /// </summary>
        /// <param name="licData"></param>
        /// <returns></returns>
        private static bool VerifyLicenseDataCheckSum(EndCustomerLicenseData licData) {
            string hash = string.Empty;
            string plainText;
            // This is an internal string that both strings must share
            // It will prevent tampering after the license has been delivered from partner
            const string salt = "<LICENSE_CHECKSUM_SALT>";

            // The field order and separators are part of the checksum: the first three are " : "
            // with spaces and the last two are ":" without. Changing either makes every issued
            // license fail. Null fields join as empty text.
            plainText = licData.partnername + " : " + licData.checksum1 + " : " + licData.endusername + " : "
                + licData.expirationdate + ":" + licData.softwareversion
                + ":" + salt;

            using (SHA1CryptoServiceProvider sha1Provider = new SHA1CryptoServiceProvider()) {
                // Convert the input string to a byte array and compute the hash.
                Byte[] data = System.Text.Encoding.ASCII.GetBytes(plainText);
                String hex = null;
                foreach (Byte b in sha1Provider.ComputeHash(data)) {
                    // Build the final string by converting each byte
                    // into hex and appending it.
                    hex = System.Convert.ToString(b, 16);
                    // Each byte becomes two lowercase hex digits, for example 0x0a gives "0a", so
                    // 20 SHA-1 bytes give 40 characters. The comparison is case-sensitive, so
                    // checksum2 must be stored in lowercase.
                    if (hex.Length == 1) {
                        hex = "0" + hex;
                    }

                    hash += hex;
                }
            }
            if (hash == licData.checksum2) {
                return true;
            }

            // Delay it a little to pace password smashing
            Thread.Sleep(100);
            return false;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static EndCustomerLicenseData LoadLicenseFile(string filename) {
            EndCustomerLicenseData licdata = new EndCustomerLicenseData();
            Stream oStream = null;
            try {
                oStream = File.OpenRead(filename);

                using (XmlTextReader txtReader = new XmlTextReader(oStream)) {
                    // Once the reader owns the stream, disposing the reader closes it. Clearing
                    // oStream stops finally from disposing the stream a second time. If the reader
                    // constructor throws, finally still closes the stream.
                    oStream = null;
                    // With no resolver, external DTDs and entities are not fetched while the file
                    // is read.
                    txtReader.XmlResolver = null;
                    txtReader.WhitespaceHandling = WhitespaceHandling.None;

                    bool skipRead = false;
                    // ReadElementContentAsString already moves past the end tag, so the next Read
                    // is skipped. Without this, the node now under the cursor would be stepped
                    // over.
                    while (skipRead || txtReader.Read()) {
                        skipRead = false;
                        switch (txtReader.NodeType) {
                            case XmlNodeType.Element:
                                // Names must match exactly. Unknown elements are ignored, missing
                                // ones leave their field null, and a repeated element overwrites
                                // the earlier value.
                                switch (txtReader.Name) {
                                    case "PartnerName":
                                        licdata.partnername = txtReader.ReadElementContentAsString();
                                        skipRead = true;
                                        break;
                                    case "EndUserName":
                                        licdata.endusername = txtReader.ReadElementContentAsString();
                                        skipRead = true;
                                        break;
                                    case "SoftwareVersion":
                                        licdata.softwareversion = txtReader.ReadElementContentAsString();
                                        skipRead = true;
                                        break;
                                    case "ExpirationDate":
                                        licdata.expirationdate = txtReader.ReadElementContentAsString();
                                        skipRead = true;
                                        break;
                                    case "Checksum1":
                                        licdata.checksum1 = txtReader.ReadElementContentAsString();
                                        skipRead = true;
                                        break;
                                    case "Checksum2":
                                        licdata.checksum2 = txtReader.ReadElementContentAsString();
                                        skipRead = true;
                                        break;
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            catch (Exception) {
                // Any failure, such as a missing file or malformed XML, is reported as null
                // instead of an exception.
                return null;
            }
            finally {
                if (oStream != null)
                    oStream.Dispose();
            }
            return licdata;
        }
    }
}
