using Alnonex.Pellelor.Documents;
using Alnonex.Tenda.Extraction;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alnonex.Pellelor.InvoiceSplitting
{
    internal class TotalAmountsHelper
    {
        /// <summary>
        /// Only this many trailing pages of a split are searched. For pages {2, 5, 7, 9}, pages 9,
        /// 7 and 5 are checked and page 2 is not.
        /// </summary>
        private const int LAST_SPLIT_PAGES_TO_SEARCH_TOTAL_AMOUNT = 3;

        internal static string FindTotalAmountInSplit(IList<int> pageIndicesInSplitInfo, IList<PageClassificationData> pageClassifications, IList<string> pageTotalAmounts)
        {
            // Sorting descending makes the search start at the highest page index, whatever order
            // the caller supplied. Duplicate indices each count toward the limit.
            List<int> reversePageIndices = pageIndicesInSplitInfo.OrderByDescending(pi => pi).ToList();
            int numberOfPagesSearched = 0;
            foreach (int pageIndex in reversePageIndices)
            {
                // Each page index must be within pageTotalAmounts, otherwise the indexer throws.
                string totalAmount = pageTotalAmounts[pageIndex];
                if (PageHasTotalAmount(totalAmount))
                {
                    return totalAmount;
                }

                numberOfPagesSearched++;

                if (numberOfPagesSearched >= LAST_SPLIT_PAGES_TO_SEARCH_TOTAL_AMOUNT)
                {
                    break;
                }
            }
            // Returns null for an empty split or when none of the searched pages has an amount.
            return null;
        }

        internal static bool PageHasTotalAmount(string totalAmount)
        {
            // Whitespace-only text counts as no amount.
            return !string.IsNullOrWhiteSpace(totalAmount);
        }

        /// <summary>
        /// Extracts the total amounts on all pages of a document using a Tenda project.
        /// </summary>
        /// <param name="document">The instance representing the source document.</param>
        /// <param name="tableExtractor">The instance representing the Tenda project with the table extraction project information.</param>
        /// <returns>A <see cref="List{string}"/> containing all the found total amounts. If no total amount could be determined, an element will be a empty string.</returns>
        internal static List<string> ExtractTotalAmounts(BaseDocument document, Project tableExtractor)
        {
            // Each page is pre-filled with an empty string, which means "not found yet" in the
            // loop below.
            List<string> totalAmounts = Enumerable.Repeat(string.Empty, document.Pages.Count).ToList();

            Alnonex.Tenda.Extraction.Document tendaDoc = DocumentConverter.ConvertBaseToTenda(document);

            for (int i = 0; i < document.Pages.Count; i++)
            {
                // Fields and intermediate results are cleared per page so that values from the
                // previous page are not read again.
                tendaDoc.ClearFields();
                tendaDoc.ClearIntermediateResults();

                tableExtractor.Extract(tendaDoc, i, 1);

                foreach (var kvp in tendaDoc.Fields)
                {
                    if (kvp.Value is MultiValueField)
                    {
                        MultiValueField mvf = kvp.Value as MultiValueField;
                        foreach (var subFieldKVP in mvf.SubFields)
                        {
                            // The sub-field's own PageIndex is used, not i. The first value found
                            // for a page wins, and an index outside the page count throws.
                            if (subFieldKVP.Key == "TotalAmount" && totalAmounts[subFieldKVP.Value.PageIndex] == string.Empty)
                            {
                                totalAmounts[subFieldKVP.Value.PageIndex] = subFieldKVP.Value.Text;
                            }
                        }
                    }
                }
            }

            return totalAmounts;
        }
    }
}
