/*
 * Maps address records (ZIP, city and optional district, street, state and names) to
 * T_ZIPCityStreet, with each row tied to an extraction method. Its helpers test for, count and
 * delete the records of one method.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Alnonex.Gavia.DB.DBEntities
{
    [Table("T_ZIPCityStreet")]
    public class DBZIPCityStreet // DBEntity
    {
        public int ID { get; set; }
        [Required] public int DBExtractionMethodID { get; set; }
        [Required] public string ZIP { get; set; }
        [Required] public string City { get; set; }
        public string CityDistrict { get; set; }
        public string Street { get; set; }
        public string State { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }


        public static bool HasAddressRecords(GaviaDBRepository dbRepo, int extractionMethodID)
        {
            // Any stops at the first match, which makes it cheaper than GetAddressRecordCount when
            // only existence matters.
            return dbRepo.SelectAsNoTracking<DBZIPCityStreet>()
                .Where(zipCityStreet => zipCityStreet.DBExtractionMethodID == extractionMethodID)
                .Any();
        }

        public static int GetAddressRecordCount(GaviaDBRepository dbRepo, int extractionMethodID)
        {
            return dbRepo.SelectAsNoTracking<DBZIPCityStreet>()
                .Where(zipCityStreet => zipCityStreet.DBExtractionMethodID == extractionMethodID)
                .Count();
        }

        public static int DeleteAddressRecords(GaviaDBRepository dbRepo, int extractionMethodID)
        {
            // Removes every address record of the method; the method returns whatever
            // ExecuteSqlCommand returns.
            string cmd = "delete from [dbo].T_ZIPCityStreet where DBExtractionMethodID = {0};";
            IList<Object> pars = new List<Object>();
            pars.Add(extractionMethodID);
            return dbRepo.ExecuteSqlCommand(cmd, pars.ToArray());
        }
    }
}
