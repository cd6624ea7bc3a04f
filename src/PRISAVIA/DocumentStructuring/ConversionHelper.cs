/*
 * Turns split data and page custom values into splitting decisions. Split data children become
 * SplitDocumentInfo lists, and each distinct page mapping gets a 1-based index stored in a
 * caller-owned dictionary. GetDocumentToMove later reads that dictionary to find the document
 * whose pages move, searching the parent, its children, its siblings and then the whole tree.
 * Separator and document-type rules test a page's custom value by regular expression or against
 * the previous page's value.
 */
using Alnonex.Pellelor.InvoiceSplitting;
using MIVONEX.RT.API.Document;
using MIVONEX.RT.API.Document.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PRISAVIA.DocumentStructuring
{
    internal static class ConversionHelper
    {
        private const Double MANUAL_CONFIDENCE = 1.0;

        /// <summary>
        /// True only when the key exists and its value parses as true, case-insensitively; a
        /// missing key or text such as "yes" gives false, since TryParse sets the out value to
        /// false on failure.
        /// </summary>
        internal static bool GetIsDuplicateCustomValue(MIVONEXPage page, string isDuplicateCustomValueName)
        {
            var custValue = page.CustomValues.Where(customValue => customValue.Key == isDuplicateCustomValueName).FirstOrDefault();
            bool retVal = false;
            if (custValue != null)
                bool.TryParse(custValue.Value, out retVal);

            return retVal;
        }

        /// <summary>
        /// Fills indexToGuidPagesMapping as it goes: a page mapping not yet present gets the next
        /// number from 1, and one already present reuses its key. Mappings are compared by
        /// reference, since SplitDataPageMapping has no equality override. Example: child A with
        /// p1,p2 and child B with p2,p3 give A=[1,2] and B=[2,3].
        /// </summary>
        internal static SplitInfo GetSplitInfoFromJSONSplitData(
            SplitData splitData,
            string splitNameIndexField,
            string totalSumIndexField,
            Dictionary<int, SplitDataPageMapping> indexToGuidPagesMapping)
        {
            List<Alnonex.Pellelor.InvoiceSplitting.SplitDocumentInfo> splitDocumentInfos = new List<Alnonex.Pellelor.InvoiceSplitting.SplitDocumentInfo>();
            int indexNumber = 0;
            foreach (SplitDataChildDocument childDocData in splitData.ChildDocuments)
            {
                List<int> pages = new List<int>();
                foreach (SplitDataPageMapping page in childDocData.Pages)
                {
                    if (!indexToGuidPagesMapping.Values.Contains(page))
                    {
                        indexNumber++;
                        indexToGuidPagesMapping.Add(indexNumber, page);
                        pages.Add(indexNumber);
                    }
                    else
                        pages.Add(indexToGuidPagesMapping.First(kv => kv.Value == page).Key);
                }

                string splitName = GetIndexFieldValue(childDocData, splitNameIndexField);
                string totalSum = GetIndexFieldValue(childDocData, totalSumIndexField);

                Alnonex.Pellelor.InvoiceSplitting.SplitDocumentInfo splitDocumentInfo = new Alnonex.Pellelor.InvoiceSplitting.SplitDocumentInfo(pages, splitName, totalSum, new DocBuilderInfo() { DocumentType = childDocData.DocumentType, SplitDataChildDocument = childDocData });
                splitDocumentInfos.Add(splitDocumentInfo);
            }

            // Zero or one child counts as not split, two or more as split.
            if (splitDocumentInfos.Count <= 1)
                return SplitInfo.NotSplittedResult(splitDocumentInfos, MANUAL_CONFIDENCE);

            return SplitInfo.SplitedResult(splitDocumentInfos, MANUAL_CONFIDENCE);
        }

        /// <param name="page">Target page</param>
        /// <param name="customValue">CustomValue to evaluate</param>
        /// <param name="separatorSet">Contains information abount patten or lookup rule</param>
        internal static string CheckSeparationCondition(MIVONEX.RT.API.Document.MIVONEXPage page, string customValue, SeparatorSet separatorSet)
        {
            // Empty means no separation; an action not handled below leaves it empty.
            string retVal = string.Empty;

            switch (separatorSet.SeparatorAction)
            {
                case SeparatorAction.EqualWithRegEx:

                    if (Regex.IsMatch(customValue, separatorSet.CustomValuePattern))
                        retVal = separatorSet.Sequence;
                    break;

                case SeparatorAction.NotEqualWithRegEx:

                    if (!Regex.IsMatch(customValue, separatorSet.CustomValuePattern))
                        retVal = separatorSet.Sequence;
                    break;

                case SeparatorAction.EqualWithPrevPage:

                    // The previous page is read at PageIndex - 1 in the owner document's Pages, so
                    // the first page never matches.
                    if (page.PageIndex > 0)
                    {
                        var prevPageValues = ConversionHelper.GetCustomValue(page.OwnerDocument.Pages[page.PageIndex - 1], separatorSet.CustomValueName);
                        // A blank previous value never matches, in this case or in the inverse one
                        // below.
                        if (!string.IsNullOrWhiteSpace(prevPageValues) && prevPageValues == customValue)
                            retVal = separatorSet.Sequence;
                    }
                    break;
                case SeparatorAction.NotEqualWithPrevPage:

                    if (page.PageIndex > 0)
                    {
                        var prevPageValues = ConversionHelper.GetCustomValue(page.OwnerDocument.Pages[page.PageIndex - 1], separatorSet.CustomValueName);
                        if (!string.IsNullOrWhiteSpace(prevPageValues) && prevPageValues != customValue)
                            retVal = separatorSet.Sequence;
                    }
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Exact, case-sensitive key match where the first hit wins; a missing key gives an empty
        /// string, the same as a stored empty value.
        /// </summary>
        internal static string GetCustomValue(MIVONEXPage page, string customValueName)
        {
            var custValue = page.CustomValues.Where(customV => customV.Key.Equals(customValueName)).FirstOrDefault();
            if (custValue != null)
                return custValue.Value;
            return string.Empty;
        }

        /// <summary>
        /// Looks up the page it is given, exactly as GetCustomValue does.
        /// </summary>
        internal static string GetCustomValueFromPrevPage(MIVONEXPage page, string customValueName)
        {
            var custValue = page.CustomValues.Where(customV => customV.Key.Equals(customValueName)).FirstOrDefault();
            if (custValue != null)
                return custValue.Value;
            return string.Empty;
        }

        /// <summary>
        /// IsMatch finds the pattern anywhere in the value unless the pattern is anchored; a match
        /// yields the set's document type name, otherwise an empty string.
        /// </summary>
        internal static string CheckDocTypeAssignmentPattern(string customValue, DoucmentTypeSet doucmentTypeSet)
        {


            if (Regex.IsMatch(customValue, doucmentTypeSet.CustomValuePattern))
                return doucmentTypeSet.DocumentTypeName;


            return string.Empty;
        }

        /// <summary>
        /// Null for an empty field name and for a name that no index field carries.
        /// </summary>
        private static string GetIndexFieldValue(SplitDataChildDocument childDocumentData, string indexFieldName)
        {
            if (indexFieldName == string.Empty)
                return null;
            SplitDataIndexField indexField = childDocumentData.IndexFields.Where(field => field.Name == indexFieldName).FirstOrDefault();
            if (indexField == null)
                return null;
            return indexField.Value;
        }

        /// <summary>
        /// Walks the page mappings in dictionary order and returns the first document it can
        /// resolve. On the first pass, if the given document, or parentDocument when none is given,
        /// has the mapping's ParentDocumentId, parentDocument is returned. Otherwise the ID is
        /// sought among parentDocument's children, then among its parent's children. A failed
        /// lookup leaves movedDocument null, so later passes use only that search. An empty mapping
        /// returns the starting document.
        /// </summary>
        internal static MIVONEXDocument GetDocumentToMove(MIVONEXDocument parentDocument, Dictionary<int, SplitDataPageMapping> indexToGuidPagesMapping, MIVONEXDocument movedDocument)
        {
            if (movedDocument == null)
            {
                movedDocument = parentDocument;
            }
            foreach (int index in indexToGuidPagesMapping.Keys)
            {
                if (indexToGuidPagesMapping[index] != null && movedDocument != null &&
                         movedDocument.ID == indexToGuidPagesMapping[index].ParentDocumentId)
                {
                    movedDocument = parentDocument;
                }
                else
                {
                    movedDocument = parentDocument.ChildDocuments.Where(doc => doc.ID == indexToGuidPagesMapping[index].ParentDocumentId).FirstOrDefault();
                    if (movedDocument == null && parentDocument.ParentDocument != null)
                        movedDocument = parentDocument.ParentDocument.ChildDocuments.Where(doc => doc.ID == indexToGuidPagesMapping[index].ParentDocumentId).FirstOrDefault();
                }

                if (movedDocument != null)
                    return movedDocument;
            }

            // When nothing resolves, the lowest-numbered page's ParentDocumentId is searched under
            // the level-1 node from GetParentNodeFromLevel, which can still give null.
            if (movedDocument == null)
                movedDocument = GetDocumentFromGuid(GetParentNode(parentDocument), indexToGuidPagesMapping[indexToGuidPagesMapping.Keys.Min()].ParentDocumentId);

            return movedDocument;
        }

        /// <summary>
        /// Depth-first, parent before children; null when no document in the subtree has the ID.
        /// </summary>
        public static MIVONEXDocument GetDocumentFromGuid(MIVONEXDocument document, Guid id)
        {
            if (document.ID == id)
                return document;
            foreach (MIVONEXDocument doc in document.ChildDocuments)
            {
                MIVONEXDocument retVal = GetDocumentFromGuid(doc, id);
                if (retVal != null)
                    return retVal;
            }
            return null;
        }

        private static MIVONEXDocument GetParentNode(MIVONEXDocument currentDocument)
        {
            return OLDSTGHelper.GetParentNodeFromLevel(currentDocument, 1);
        }
    }
}
