/*
 * Carries identifiers, a business unit name and two optional dates for a contract, with sentinel
 * values marking what was not found; every member can be changed after construction.
 */
using System;

namespace Alnonex.Pellelor.Documents {
    public class ContractData {
        string _businessUnitName;
        DateTime? _documentDate, _capturedDate;


        /// <summary>
        /// Sentinel for an id that was not found; each read returns the string "-1", which compares
        /// equal by string value.
        /// </summary>
        public static string NOT_FOUND_ID {
            get {
                return "-1";
            }
        }

        /// <summary>
        /// Missing dates are plain null, so a date marked not found cannot be told apart from one
        /// that was never set.
        /// </summary>
        public static DateTime? NOT_FOUND_DATE_TIME {
            get {
                return null;
            }
        }


        string _externalContractId = NOT_FOUND_ID;
        string _externalBusinessUnitId = NOT_FOUND_ID;

        public ContractData(string externalContractId, string externalBusinessUnitId,
            string businessUnitName, DateTime? documentDate, DateTime? capturedDate) {
            _externalContractId = externalContractId;
            _externalBusinessUnitId = externalBusinessUnitId;
            _documentDate = documentDate;
            _capturedDate = capturedDate;
            _businessUnitName = businessUnitName;
        }


        /// <summary>
        /// Builds the placeholder for an unmatched contract: both ids "-1", an empty business unit
        /// name and both dates null. Each call returns a new instance, so changing one does not
        /// affect another.
        /// </summary>
        public static ContractData NotFoundData() {
            return new ContractData(ContractData.NOT_FOUND_ID, ContractData.NOT_FOUND_ID, "", NOT_FOUND_DATE_TIME, NOT_FOUND_DATE_TIME);
        }


        public string ExternalContractId {
            get {
                return _externalContractId;
            }
            set {
                _externalContractId = value;
            }
        }


        public string ExternalBusinessUnitId {
            get {
                return _externalBusinessUnitId;
            }
            set {
                _externalBusinessUnitId = value;
            }
        }


        public string BusinessUnitName {
            get {
                return _businessUnitName;
            }
            set {
                _businessUnitName = value;
            }
        }


        public DateTime? DocumentDate {
            get {
                return _documentDate;
            }
            set {
                _documentDate = value;
            }
        }


        public DateTime? CapturedDate {
            get {
                return _capturedDate;
            }
            set {
                _capturedDate = value;
            }
        }
    }
}
