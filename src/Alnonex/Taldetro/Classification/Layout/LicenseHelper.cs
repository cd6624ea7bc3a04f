using System;
using System.Globalization;
using System.Text;
using System.Security.Cryptography;
using Taldetro.Classification.Layout.Properties;

namespace Alnonex.Taldetro.Classification.Layout
{
    /// <summary>
    /// Class helps with license checking.
    /// </summary>
    internal class LicenseHelper
    {
        /// <summary>
        /// Set only by a successful ActivateLicense; a later failed call returns false but leaves
        /// an earlier activation in place.
        /// </summary>
        private bool _hasValidLicense;

        #region Public methods

        /// <summary>
        /// Checks the license validity.
        /// </summary>
        /// <param name="username">Username.</param>
        /// <param name="company">Company.</param>
        /// <param name="expirationDate">Expiration date.</param>
        /// <param name="checksum1">Checksum part 1.</param>
        /// <param name="checksum2">Checksum part 2.</param>
        /// <returns>Return true when the license is valid.</returns>
        public bool ActivateLicense(string username, string company, string expirationDate, string checksum1, string checksum2)
        {
            // The checksum and then the date must both pass; either failure returns false without
            // touching _hasValidLicense.
            if (verifyLicense(username, company, expirationDate, checksum1, checksum2))
            {
                if (!verifyExpirationDate(expirationDate))
                {
                    return false;
                }
                _hasValidLicense = true;
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Verifies if a valid license exists.
        /// </summary>
        public void VerifyLicense()
        {
            if (!_hasValidLicense)
            {
                // Thrown as the base Exception type, so handlers cannot catch this case by a
                // specific type.
                throw new Exception(Resources.LicenseHelper_VerifyLicense_Error);
            }
        }

        public bool HasValidLicense
        {
            get { return _hasValidLicense; }
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Verify expiration date validity.
        /// </summary>
        /// <param name="expirationDate">Expiration date.</param>
        /// <returns>Return true when an expiration date is not set or if it is in the future.</returns>
        private static bool verifyExpirationDate(string expirationDate)
        {
            // If an expiration date is not set, it is not taken into account.
            if (String.IsNullOrEmpty(expirationDate))
            {
                return true;
            }
            DateTime expDate;
            // Only the exact form is accepted, e.g. "2030-01-05"; "2030-1-5" fails to parse and
            // the method returns false.
            string[] expectedFormats = { "yyyy-MM-dd" };
            if (DateTime.TryParseExact(expirationDate, expectedFormats, null, DateTimeStyles.None, out expDate))
            {
                // The parsed date is midnight at the start of that day, compared with local time,
                // so the license stops working on the expiration date itself.
                if (expDate > DateTime.Now)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            return false;
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Check if a combination of variables is correct.
        /// Checksum2 is created by a provider. It is not possible to create it by using just 
        /// checksum1 (also known as appID).
        /// </summary>
        /// <param name="username">Username.</param>
        /// <param name="company">Company.</param>
        /// <param name="expirationDate">Expiration date.</param>
        /// <param name="checksum1">Checksum part 1.</param>
        /// <param name="checksum2">Checksum part 2.</param>
        private bool verifyLicense(string username, string company, string expirationDate, string checksum1, string checksum2)
        {
            // This is an ordinal comparison, and createCheckSum emits lowercase hex, so checksum2
            // must be exactly 40 lowercase hex characters.
            if (createCheckSum(username, company, expirationDate, checksum1) == checksum2)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Creates a checksum.
        /// </summary>
        /// <param name="username">Username.</param>
        /// <param name="company">Company.</param>
        /// <param name="expirationDate">Expiration date.</param>
        /// <param name="checksum1">Checsum part 1.</param>
        /// <returns>Returns a string containing a checksum.</returns>
        private string createCheckSum(string username, string company, string expirationDate, string checksum1)
        {
            // The hashed text is the four fields joined by " : " with _myExtension appended and no
            // separator before it. Null fields become empty, and ASCII encoding turns any
            // non-ASCII character into '?', so such names hash the same as their '?' forms.
            StringBuilder sRetVal = new StringBuilder();

            //create a string
            string sCheck = username + " : " + company + " : " + expirationDate + " : " + checksum1 + _myExtension;

            // convert string to stream of bytes
            Byte[] bytes = ASCIIEncoding.ASCII.GetBytes(sCheck);

            // create hash object
            using (SHA1CryptoServiceProvider sha = new SHA1CryptoServiceProvider())
            {
                // hash bytes
                Byte[] result = sha.ComputeHash(bytes);

                // now convert the result to base 16 or hex
                // loop foreach byte in array
                string t = null;
                for (int i = 0; i < result.Length; i++)
                {
                    t = Convert.ToString(result[i], 16);         // convert to hex
                    // Pads single-digit bytes, e.g. 0x0a gives "a" and becomes "0a". This keeps
                    // the 20 SHA-1 bytes at a fixed 40 characters.
                    if (t.Length == 1)
                        t = "0" + t;          // pad on left zero
                    sRetVal.Append(t);             // add to result	
                };
            };

            //return result
            return sRetVal.ToString();
        }

        #endregion

        #region Private variables

        /// <summary>
        /// Part of every checksum, so changing it invalidates all previously issued checksum2
        /// values.
        /// </summary>
        private string _myExtension = "LICENSE_SALT_PLACEHOLDER";

        #endregion
    }
}
