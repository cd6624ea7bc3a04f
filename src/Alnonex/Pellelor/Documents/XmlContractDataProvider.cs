/*
 * Reads and writes a document's contract data as a small XML file of named Field elements under
 * Document/Fields. CreateXMLFile writes a ContractData with its dates as UTC invariant-culture
 * text. GetContractData finds the XML beside the original document by swapping its extension, then
 * fills each value it recognises and keeps the NOT_FOUND defaults for anything absent or
 * unparsable. IsFieldNameContractData lets callers tell these reserved field names apart from
 * extracted ones.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml;
using Alnonex.Taldetro;
using System.Xml.Linq;
using System.Globalization;

namespace Alnonex.Pellelor.Documents
{
    public class XmlContractDataProvider : IContractDataProvider
    {
        /// <summary>
        /// Every Name value the reader and writer use; this static initialiser may refer to the
        /// consts declared below because consts are compile-time values.
        /// </summary>
        private static readonly String[] ALL_CONTACT_FIELD_NAMES = new string[] { XML_ATTRIBUTE_VALUE_CONTRACT_ID, XML_ATTRIBUTE_VALUE_BUSINESS_UNIT_ID, XML_ATTRIBUTE_VALUE_DOCUMENT_DATE, XML_ATTRIBUTE_VALUE_CAPTURED_DATE, XML_ATTRIBUTE_VALUE_BUSINESS_UNIT_NAME };

        private const string XML_DOC_ROOT_NODE = "Document";
        private const string XML_DOC_FIELDS_NODE = "Fields";
        private const string XML_DOC_FIELD_NODE = "Field";
        private const string XML_ATTRIBUTE_NAME = "Name";
        private const string XML_ATTRIBUTE_VALUE_CONTRACT_ID = "CD_cId";
        private const string XML_ATTRIBUTE_VALUE_BUSINESS_UNIT_ID = "CD_buId";
        private const string XML_ATTRIBUTE_VALUE_BUSINESS_UNIT_NAME = "CD_buName";
        private const string XML_ATTRIBUTE_VALUE_DOCUMENT_DATE = "CD_docDate";
        private const string XML_ATTRIBUTE_VALUE_CAPTURED_DATE = "CD_capDate";


        /// <summary>
        /// Exact, case-sensitive match against the five reserved names; for example "CD_cId" gives
        /// true, while "cd_cid" and null give false.
        /// </summary>
        public static bool IsFieldNameContractData(string name)
        {
            return ALL_CONTACT_FIELD_NAMES.Contains(name);
        }

        public static void CreateXMLFile(string fileName, ContractData contractData)
        {
            // Both dates are checked against null below, so a missing date is written as an empty
            // element rather than left out.
            var docDate = contractData.DocumentDate;
            var capDate = contractData.CapturedDate;

            var docDateString = "";
            var capDateString = "";

            if (docDate != null)
            {
                // Converted to UTC and formatted with the invariant culture as month/day/year
                // hour:minute:second; the text carries no zone marker, so TryToGetDateTimeValue
                // reads it back as UTC.
                docDateString = ((DateTime)docDate).ToUniversalTime().ToString(CultureInfo.InvariantCulture);
            }

            if (capDate != null)
            {
                capDateString = ((DateTime)capDate).ToUniversalTime().ToString(CultureInfo.InvariantCulture);
            }

            // Builds Document, then Fields, then five Field elements, each with a Name attribute
            // naming the value and the value itself as element text; a null string gives an empty
            // element.
            XDocument doc = new XDocument(
                new XElement(XML_DOC_ROOT_NODE,
                    new XElement(XML_DOC_FIELDS_NODE,
                        new XElement(XML_DOC_FIELD_NODE, new XAttribute(XML_ATTRIBUTE_NAME, XML_ATTRIBUTE_VALUE_CONTRACT_ID), contractData.ExternalContractId),
                        new XElement(XML_DOC_FIELD_NODE, new XAttribute(XML_ATTRIBUTE_NAME, XML_ATTRIBUTE_VALUE_BUSINESS_UNIT_ID), contractData.ExternalBusinessUnitId),
                        new XElement(XML_DOC_FIELD_NODE, new XAttribute(XML_ATTRIBUTE_NAME, XML_ATTRIBUTE_VALUE_BUSINESS_UNIT_NAME), contractData.BusinessUnitName),
                        new XElement(XML_DOC_FIELD_NODE, new XAttribute(XML_ATTRIBUTE_NAME, XML_ATTRIBUTE_VALUE_DOCUMENT_DATE), docDateString),
                        new XElement(XML_DOC_FIELD_NODE, new XAttribute(XML_ATTRIBUTE_NAME, XML_ATTRIBUTE_VALUE_CAPTURED_DATE), capDateString))));

            // FileMode.Create replaces any existing file of that name, so each call rewrites the
            // whole contract record.
            using (FileStream data = new FileStream(fileName, FileMode.Create))
            {
                doc.Save(data);
            }
        }


        #region IContractDataProvider Members

        public ContractData GetContractData(Document pellelorDocument)
        {
            var originalFileName = pellelorDocument.OriginalDocumentFileName;
            // The contract file sits beside the source document with the same base name, for
            // example scan.pdf is paired with scan.xml in the same folder.
            var xmlFilename = Path.ChangeExtension(originalFileName, ".xml");

            // No file means no contract data; callers get NotFoundData rather than null.
            if (!File.Exists(xmlFilename))
            {
                return ContractData.NotFoundData();
            }

            // Contract data variables..
            string externalContractId = ContractData.NOT_FOUND_ID;
            // These defaults stay in place for any name the XML lacks, so a partial file still
            // yields a ContractData.
            string externalBusinessUnitId = ContractData.NOT_FOUND_ID;
            string externalBusinessUnitName = String.Empty;
            DateTime? capturedDate = ContractData.NOT_FOUND_DATE_TIME;
            DateTime? documentDate = ContractData.NOT_FOUND_DATE_TIME;


            XDocument doc;
            // With these settings the reader throws on any DTD and, having no resolver, does not
            // fetch external resources.
            var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var reader = XmlReader.Create(xmlFilename, readerSettings))
            {
                doc = XDocument.Load(reader);
            }
            // Expects a root named Document with a Fields child; Element returns null when the
            // names differ.
            XElement xmlRootElement = doc.Element(XML_DOC_ROOT_NODE);

            XElement fieldsElement = xmlRootElement.Element(XML_DOC_FIELDS_NODE);

            foreach (var fieldElement in fieldsElement.Elements(XML_DOC_FIELD_NODE))
            {
                var attributeName = fieldElement.Attribute(XML_ATTRIBUTE_NAME);
                // Field elements without a Name are skipped, and names not listed in the switch
                // fall through and are ignored.
                if (attributeName == null)
                    continue;

                // If a name appears twice, the later element wins, because each case simply
                // overwrites the variable.
                switch (attributeName.Value)
                {
                    case XML_ATTRIBUTE_VALUE_CONTRACT_ID:
                        externalContractId = fieldElement.Value;
                        break;
                    case XML_ATTRIBUTE_VALUE_BUSINESS_UNIT_ID:
                        externalBusinessUnitId = fieldElement.Value;
                        break;
                    case XML_ATTRIBUTE_VALUE_BUSINESS_UNIT_NAME:
                        externalBusinessUnitName = fieldElement.Value;
                        break;
                    case XML_ATTRIBUTE_VALUE_DOCUMENT_DATE:
                        // Going through TryToGetDateTimeValue means an empty or unparsable string,
                        // as CreateXMLFile writes for a null date, keeps NOT_FOUND_DATE_TIME.
                        TryToGetDateTimeValue(fieldElement.Value, ref documentDate);
                        break;
                    case XML_ATTRIBUTE_VALUE_CAPTURED_DATE:
                        TryToGetDateTimeValue(fieldElement.Value, ref capturedDate);
                        break;
                }
            }

            return new ContractData(externalContractId, externalBusinessUnitId, externalBusinessUnitName, documentDate, capturedDate);
        }
        #endregion


        /// <summary>
        /// Changes outputValue only when parsing succeeds; under AssumeUniversal, text without a
        /// zone is read as UTC, matching how CreateXMLFile writes dates.
        /// </summary>
        private void TryToGetDateTimeValue(string value, ref DateTime? outputValue)
        {
            DateTime outval;
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out outval))
            {
                outputValue = outval;
            }
        }

        /// <summary>
        /// Same pattern for integers: outputValue keeps its earlier value when the text is not an
        /// integer, so "12a" leaves it unchanged.
        /// </summary>
        private void TryToGetIntValue(string value, ref int outputValue)
        {
            int outval;
            if (int.TryParse(value, out outval))
            {
                outputValue = outval;
            }
        }






    }
}
