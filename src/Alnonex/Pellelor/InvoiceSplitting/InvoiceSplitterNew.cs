/*
 * Splits a classified multi-page document into parts. First each page gets a total amount from the
 * Tenda project. Then runs of offer-classified pages are closed into splits at the pages that end
 * them, and each split gets a confidence. CreateDocumentSplits drives the sequence:
 * BuildSplitInfos forms the offer splits, cover letter and email pages get their own splits, the
 * list is ordered by first page, and leftover image pages and remaining pages are then added or
 * merged. The pageClassifications list is shared state: TotalAmount is written into it before
 * IsEndOfSplit reads it back, so extraction must run first.
 */
using Alnonex.Pellelor.Documents;
using Alnonex.Tenda.Extraction;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alnonex.Pellelor.InvoiceSplitting
{
    /// <summary>
    /// Holds the classification names that steer splitting; the methods below only read these
    /// fields.
    /// </summary>
    public class InvoiceSplitterNew : IInvoiceSplitter
    {
        private string _allOthersClassificationName;
        /// <summary>
        /// Classifications whose pages can form offer splits: only such pages can end a split, any
        /// other page stops the backward walk, and only splits of these types, cover letters or
        /// emails take in leftover pages when merging.
        /// </summary>
        private List<string> _invoiceOfferClassificationResults;
        private List<string> _noTaxClassifications;
        /// <summary>
        /// Marks a page that ends a split; a split that would end just before such a page with no
        /// total amount has its end moved onto that page.
        /// </summary>
        private string _endSplitPageClassificationName;
        private string _coverLetterPageClassification;
        private string _emailPageClassification;
        private string _imagePageClassification;
        /// <summary>
        /// Maps classification names to the document class names put into the result; names without
        /// an entry pass through unchanged.
        /// </summary>
        private Dictionary<string, string> _classificationMappings;
        private Project _tendaProject;

        /// <summary>
        /// Initializes the invoice splitter.
        /// </summary>
        /// <param name="noTaxClassifications">List of names of document classifications which are tax forms.</param>
        /// <param name="allOthersClassificationName">Name of the "other" document classification for split parts without any classification.</param>
        /// <param name="invoiceOfferClassificationResults">Document classification names which result in splits.</param>
        /// <param name="endSplitPageClassificationName">Name of "end split" page classification.</param>
        /// <param name="classificationMappings">Dictionary which maps classifications to document classes.</param>
        /// <param name="coverLetterPageClassification">Document type name for cover letter pages.</param>
        /// <param name="emailPageClassification">Document type name for email pages.</param>
        /// <param name="imagePageClassificaiton">Document type name for image pages.</param>
        /// <param name="tableExtractionProject">Table Extraction Project for extracting table with total amounts.</param>
        public InvoiceSplitterNew(List<string> noTaxClassifications, string allOthersClassificationName, List<string> invoiceOfferClassificationResults, string endSplitPageClassificationName, Dictionary<string, string> classificationMappings, string coverLetterPageClassification, string emailPageClassification, string imagePageClassificaiton, Project tableExtractionProject)
        {
            // The lists and dictionary are kept as references, not copies, so later changes by the
            // caller take effect here.
            _noTaxClassifications = noTaxClassifications;
            _allOthersClassificationName = allOthersClassificationName;
            _invoiceOfferClassificationResults = invoiceOfferClassificationResults;
            _classificationMappings = classificationMappings;
            _endSplitPageClassificationName = endSplitPageClassificationName;
            _coverLetterPageClassification = coverLetterPageClassification;
            _emailPageClassification = emailPageClassification;
            _imagePageClassification = imagePageClassificaiton;
            _tendaProject = tableExtractionProject;
        }

        /// <summary>
        /// Creates the document splits.
        /// Main entry point for the InvoiceSplitter Application.
        /// </summary>
        /// <param name="documentToSplit">The document to create splits for.</param>
        /// <param name="pageClassifications">The functional classifications of the documents pages.</param>
        /// <param name="separateSonstiges">Define if unclassified pages should be merged into the first or last split or if they should be separated to its own split.</param>
        /// <param name="confidenceOfferNotInSplit">Confidence for an offer which is not part of any split (=cover letters and emails).</param>
        /// <param name="confidenceOfferWithoutTaxes">Confidence per splitted document part for an offer which does not contain taxes</param>
        /// <param name="confidenceOfferWithTaxes">Confidence per splitted document part for an offer which contains taxes</param>
        /// <returns></returns>
        public SplitInfo CreateDocumentSplits(Documents.BaseDocument documentToSplit, IList<PageClassificationData> pageClassifications, bool separateSonstiges, double confidenceOfferNotInSplit, double confidenceOfferWithoutTaxes, double confidenceOfferWithTaxes)
        {
            // Must run before BuildSplitInfos, because IsEndOfSplit reads the TotalAmount written
            // into each PageClassificationData here.
            IList<string> pageTotalAmounts = SetTotalAmpoutToPageClassificationData(documentToSplit, pageClassifications);

            IList<IntermediateSplitInfo> splitInfos = BuildSplitInfos(pageClassifications, pageTotalAmounts, confidenceOfferNotInSplit, confidenceOfferWithoutTaxes, confidenceOfferWithTaxes);

            // With no offer split found, the given confidence for offers not in a split stays the
            // result confidence.
            double confidenceNotInSplit = confidenceOfferNotInSplit;

            if (splitInfos.Count > 0)
            {
                // Taken as the lowest offer split confidence, before the cover letter, email,
                // image and other splits with confidence 1 are added; e.g. splits at 0.72 and 0.48
                // give 0.48.
                confidenceNotInSplit = splitInfos.Min(isi => isi.SplitConfidence);
            }

            // Cover letter and email pages are gathered by classification over the whole document,
            // so non-adjacent pages of one kind end up in one split.
            AddCommonPagesToSplitInfos(splitInfos, pageClassifications);

            // Orders splits by their first page; Min needs a nonempty list, which holds because
            // every split is added with at least one page. Image and other splits are added after
            // this, so they stay at the end of the list.
            splitInfos = splitInfos.OrderBy(sim => sim.PageIndices.Min()).ToList();

            // Image pages are taken only from pages outside every split, so this must follow the
            // steps above and precede the leftover handling, which would otherwise absorb them.
            AddImagesSplitToSplitInfos(splitInfos, pageClassifications);

            // Chooses between one extra split holding every leftover page and attaching leftovers
            // to neighbouring offer, cover letter or email splits.
            if (separateSonstiges)
            {
                AddUnclassifiedToSplitInfos(splitInfos, pageClassifications.Count);
            }
            else
            {
                MergeUnclassifiedToSplitInfos(splitInfos, pageClassifications);
            }

            List<SplitDocumentInfo> splitDocumentInfos = new List<SplitDocumentInfo>();

            foreach (IntermediateSplitInfo splitInfo in splitInfos)
            {
                // Names are mapped only here, so all checks above compare the unmapped
                // classification names.
                var mappedClassName = MapSplitName(splitInfo.ClassifiedDocTypeName);
                splitDocumentInfos.Add(new SplitDocumentInfo(splitInfo.PageIndices, mappedClassName, splitInfo.TotalAmount, null));
            }

            // More than one split counts as split; a single split, or none when there are no
            // pages, gives a not-split result with the same parts and confidence.
            SplitInfo splitResult = splitDocumentInfos.Count > 1 ? SplitInfo.SplitedResult(splitDocumentInfos, confidenceNotInSplit)
                : SplitInfo.NotSplittedResult(splitDocumentInfos, confidenceNotInSplit);
            return splitResult;
        }

        /// <summary>
        /// Call the <see cref="TotalAmountsHelper.ExtractTotalAmounts(BaseDocument, Alnonex.Tenda.Extraction.Project)"/> and
        /// sets the found total amounts into the <see cref="PageClassificationData"/>s of the <paramref name="pageClassifications"/>.
        /// </summary>
        /// <param name="documentToSplit">The instance representing the source document.</param>
        /// <param name="pageClassifications">The pages' classification information.</param>
        /// <returns>
        /// An <see cref="IList{string}" /> with the extracted total amounts. For every page an element exists.
        /// The elements may be empty, if no total amount could be determined for a page.
        /// </returns>
        private IList<string> SetTotalAmpoutToPageClassificationData(BaseDocument documentToSplit, IList<PageClassificationData> pageClassifications)
        {
            // Holds one entry per document page; indexing it by pageClassifications assumes that
            // list has no more entries than the document has pages, otherwise the loop throws.
            IList<string> pageTotalAmounts = TotalAmountsHelper.ExtractTotalAmounts(documentToSplit, _tendaProject);
            for (int i = 0; i < pageClassifications.Count; i++)
            {
                pageClassifications[i].TotalAmount = pageTotalAmounts[i];
            }
            return pageTotalAmounts;
        }

        /// <summary>
        /// Returns, in ascending order, the indices from 0 to pagesCount minus one that no split
        /// contains; e.g. splits {1,2} and {4} with 6 pages give {0,3,5}.
        /// </summary>
        internal static List<int> GetPageIndicesNotInAnySplit(IList<IntermediateSplitInfo> splitInfos, int pagesCount)
        {
            List<int> pageIndicesInSomeSplit = new List<int>();
            foreach (var splitInfo in splitInfos)
            {
                pageIndicesInSomeSplit.AddRange(splitInfo.PageIndices);
            }

            var pageIndicesNotInSomeSplit = Enumerable.Range(0, pagesCount).ToList();
            pageIndicesNotInSomeSplit.RemoveAll(pi => pageIndicesInSomeSplit.Contains(pi));
            return pageIndicesNotInSomeSplit;
        }

        private void AddImagesSplitToSplitInfos(IList<IntermediateSplitInfo> splitInfos, IList<PageClassificationData> pageClassifications)
        {
            List<int> pageIndicesForImageSplit = new List<int>();

            // Only pages outside every split are checked, so an image page already in another
            // split stays there.
            List<int> leftOverPageIndices = GetPageIndicesNotInAnySplit(splitInfos, pageClassifications.Count);

            foreach (int pageIndex in leftOverPageIndices)
            {
                if (pageClassifications[pageIndex].DocumentTypeName == _imagePageClassification)
                {
                    pageIndicesForImageSplit.Add(pageIndex);
                }
            }
            if (pageIndicesForImageSplit.Count > 0)
            {
                // All leftover image pages form one split with confidence 1 and no total amount,
                // even when they are not adjacent.
                splitInfos.Add(new IntermediateSplitInfo(pageIndicesForImageSplit, _imagePageClassification, null, 1));
            }
        }

        /// <summary>
        /// Adds one split with confidence 1 for all cover letter pages and one for all email pages,
        /// without checking whether those pages already sit in an offer split.
        /// </summary>
        private void AddCommonPagesToSplitInfos(IList<IntermediateSplitInfo> splitInfos, IList<PageClassificationData> pageClassifications)
        {
            IntermediateSplitInfo newSplitInfo;

            var coverLetterPageIndices = GetPageIndicesForClassification(pageClassifications, _coverLetterPageClassification);

            if (coverLetterPageIndices.Count > 0)
            {
                newSplitInfo = new IntermediateSplitInfo(coverLetterPageIndices, _coverLetterPageClassification, null, 1);
                splitInfos.Add(newSplitInfo);
            }

            var emailPageIndices = GetPageIndicesForClassification(pageClassifications, _emailPageClassification);

            if (emailPageIndices.Count > 0)
            {
                newSplitInfo = new IntermediateSplitInfo(emailPageIndices, _emailPageClassification, null, 1);
                splitInfos.Add(newSplitInfo);
            }
        }

        /// <summary>
        /// Returns the indices of all pages with exactly this classification in ascending order, or
        /// an empty list when none match.
        /// </summary>
        private List<int> GetPageIndicesForClassification(IList<PageClassificationData> pageClassifications, string classificationName)
        {
            List<int> pageIndicesForImageSplit = new List<int>();
            for (int pageIndex = 0; pageIndex < pageClassifications.Count; pageIndex++)
            {
                if (pageClassifications[pageIndex].DocumentTypeName == classificationName)
                {
                    pageIndicesForImageSplit.Add(pageIndex);
                }
            }
            return pageIndicesForImageSplit;
        }

        private void AddUnclassifiedToSplitInfos(IList<IntermediateSplitInfo> splitInfos, int pagesCount)
        {
            // Every page still outside a split goes into a single all-others split with confidence
            // 1.
            var pageIndicesNotInSomeSplit = GetPageIndicesNotInAnySplit(splitInfos, pagesCount).OrderBy(pi => pi).ToList();

            if (pageIndicesNotInSomeSplit.Count > 0)
            {
                IntermediateSplitInfo newSplitInfo = new IntermediateSplitInfo(pageIndicesNotInSomeSplit, _allOthersClassificationName, null, 1);
                splitInfos.Add(newSplitInfo);
            }
        }

        private void MergeUnclassifiedToSplitInfos(IList<IntermediateSplitInfo> splitInfos, IList<PageClassificationData> pageClassifications)
        {
            var pageIndicesNotInSomeSplit = GetPageIndicesNotInAnySplit(splitInfos, pageClassifications.Count).OrderBy(pi => pi).ToList();

            // Links each page to the split that held it before merging; pages attached below are
            // not added, so each leftover page is placed using the splits' original pages only.
            var pageIndexSplitInfoMapping = new List<Tuple<int, IntermediateSplitInfo>>();

            foreach (var splitInfo in splitInfos)
            {
                foreach (var pageIndex in splitInfo.PageIndices)
                {
                    pageIndexSplitInfoMapping.Add(new Tuple<int, IntermediateSplitInfo>(pageIndex, splitInfo));
                }
            }

            // pages after a split
            foreach (var pageIndex in pageIndicesNotInSomeSplit)
            {
                // Picks the split holding the closest earlier page, among offer, cover letter and
                // email splits; e.g. with splits A {2,3} and B {6}, leftover pages 4 and 5 both
                // join A.
                var firstPossibleSplitInfoLeft = pageIndexSplitInfoMapping.Where(pism => (_invoiceOfferClassificationResults.Contains(pism.Item2.ClassifiedDocTypeName) || _coverLetterPageClassification == pism.Item2.ClassifiedDocTypeName
                    || _emailPageClassification == pism.Item2.ClassifiedDocTypeName) && pism.Item1 < pageIndex).OrderByDescending(pism => pism.Item1).Select(pism => pism.Item2).FirstOrDefault();

                if (firstPossibleSplitInfoLeft != null)
                {
                    firstPossibleSplitInfoLeft.PageIndices.Add(pageIndex);
                    // Re-sorted after each addition because pages can join out of order.
                    firstPossibleSplitInfoLeft.PageIndices.Sort();
                }
            }

            // Recomputed so the next pass handles only pages with no eligible split before them,
            // such as leading pages.
            pageIndicesNotInSomeSplit = GetPageIndicesNotInAnySplit(splitInfos, pageClassifications.Count).OrderBy(pi => pi).ToList();

            // pages left
            foreach (var pageIndex in pageIndicesNotInSomeSplit)
            {
                // Those pages join the split holding the closest later page; e.g. with A {2,3},
                // leftover pages 0 and 1 join A, giving {0,1,2,3}.
                var firstPossibleSplitInfoRight = pageIndexSplitInfoMapping.Where(pism => (_invoiceOfferClassificationResults.Contains(pism.Item2.ClassifiedDocTypeName) || _coverLetterPageClassification == pism.Item2.ClassifiedDocTypeName
                    || _emailPageClassification == pism.Item2.ClassifiedDocTypeName) && pism.Item1 > pageIndex).OrderBy(pism => pism.Item1).Select(pism => pism.Item2).FirstOrDefault();

                if (firstPossibleSplitInfoRight != null)
                {
                    firstPossibleSplitInfoRight.PageIndices.Add(pageIndex);
                    firstPossibleSplitInfoRight.PageIndices.Sort();
                }
            }

            // Pages still left have no eligible split on either side, for example when the only
            // splits are image splits, so they form an all-others split.
            var thisPageIndicesNotInSomeSplit = GetPageIndicesNotInAnySplit(splitInfos, pageClassifications.Count).OrderBy(pi => pi).ToList();

            if (thisPageIndicesNotInSomeSplit.Count > 0)
            {
                IntermediateSplitInfo newSplitInfo = new IntermediateSplitInfo(thisPageIndicesNotInSomeSplit, _allOthersClassificationName, null, 1);
                splitInfos.Add(newSplitInfo);
            }
        }

        /// <summary>
        /// Builds offer splits attachment by attachment. Each page that ends a split closes the run
        /// of offer-classified pages back to the last non-offer page or the last page already in a
        /// split, and the split takes the end page's classification.
        /// </summary>
        private List<IntermediateSplitInfo> BuildSplitInfos(IList<PageClassificationData> pageClassifications, IList<string> pageTotalAmounts, double confidenceOfferNotInSplit, double confidenceOfferWithoutTaxes, double confidenceOfferWithTaxes)
        {
            List<IntermediateSplitInfo> intermediateSplitInfos = new List<IntermediateSplitInfo>();
            // GroupBy keeps the order in which attachment indices first appear; a split never
            // spans two attachments, because the backward walk stays inside the current group.
            var pageClassificationsByAttachmentIndex = pageClassifications.GroupBy(pc => pc.AttachmentIndex).ToList();

            bool splitRangeOpen = false;
            List<int> pageIndicesInSplitInfo = new List<int>();
            // Running count over all groups, used as the page's index in the whole document; it
            // matches positions in pageClassifications when each attachment's pages lie together.
            int pageIndex = 0;
            foreach (var pageClassificationsOfAttachment in pageClassificationsByAttachmentIndex)
            {
                var pageClassificationsOfCurrentAttachment = pageClassificationsOfAttachment.ToList();
                for (int pageIndexInAttachment = 0; pageIndexInAttachment < pageClassificationsOfCurrentAttachment.Count; pageIndexInAttachment++)
                {
                    string classifiedDocTypeName = pageClassificationsOfCurrentAttachment[pageIndexInAttachment].DocumentTypeName;
                    // Gets the index within the attachment, because IsEndOfSplit looks at the next
                    // page of the same attachment.
                    if (IsEndOfSplit(classifiedDocTypeName, pageIndexInAttachment, pageClassificationsOfCurrentAttachment))
                    {
                        splitRangeOpen = true;

                        // Walks backward in step: pageIndexCloserToSplitStart indexes the
                        // attachment list and pageIndexToAdd the whole document.
                        int pageIndexToAdd = pageIndex;
                        for (int pageIndexCloserToSplitStart = pageIndexInAttachment; pageIndexCloserToSplitStart >= 0; pageIndexCloserToSplitStart--)
                        {
                            string classifiedDocTypeNameOfPageCloserToSplitStart = pageClassificationsOfCurrentAttachment[pageIndexCloserToSplitStart].DocumentTypeName;
                            // Stops at the first page that is not offer-classified or that lies at
                            // or before the last page of an earlier split; that page is not added.
                            if (IsStartOfSplit(classifiedDocTypeNameOfPageCloserToSplitStart, splitRangeOpen, intermediateSplitInfos, pageIndexToAdd))
                            {
                                splitRangeOpen = false;
                                break;
                            }

                            if (splitRangeOpen)
                            {
                                // Indices are gathered from the end page backwards, so they stay
                                // in descending order until the final sort.
                                pageIndicesInSplitInfo.Add(pageIndexToAdd);
                            }

                            pageIndexToAdd--;
                        }

                        if (pageIndicesInSplitInfo.Count > 0)
                        {
                            // Looks at no more than the last three pages of the split for a total
                            // amount and takes the latest one found.
                            string totalAmount = TotalAmountsHelper.FindTotalAmountInSplit(pageIndicesInSplitInfo, pageClassificationsOfCurrentAttachment, pageTotalAmounts);
                            // E.g. with 0.6 without taxes, 0.9 with taxes and an end page
                            // classified at 0.8, a split with a total amount gets 0.9 × 0.8 = 0.72
                            // and one without gets 0.48.
                            double confidence = confidenceOfferWithoutTaxes;
                            if (!string.IsNullOrWhiteSpace(totalAmount))
                            {
                                confidence = confidenceOfferWithTaxes;
                            }

                            //End of document should get max confidence
                            if (pageIndexInAttachment == pageClassificationsOfCurrentAttachment.Count - 1)
                            {
                                confidence = confidenceOfferWithTaxes;
                            }

                            // Scaled by the end page's classification confidence, so a weakly
                            // classified end page lowers the split's confidence.
                            confidence *= pageClassificationsOfCurrentAttachment[pageIndexInAttachment].Confidence;

                            intermediateSplitInfos.Add(new IntermediateSplitInfo(pageIndicesInSplitInfo, classifiedDocTypeName, totalAmount, confidence));
                        }

                        // Starts a new list for the next split instead of clearing the one just
                        // handed to the split.
                        pageIndicesInSplitInfo = new List<int>();
                    }

                    pageIndex++;
                }
            }

            foreach (IntermediateSplitInfo splitInfo in intermediateSplitInfos)
            {
                // Sorts each split's pages ascending, since they were collected from the end page
                // backwards.
                splitInfo.PageIndices = splitInfo.PageIndices.OrderBy(pi => pi).ToList();
            }
            return intermediateSplitInfos;
        }

        /// <summary>
        /// Returns true when the backward walk must stop before this page: the page is not
        /// offer-classified, or its document index is at or before the highest page already in a
        /// split; e.g. with earlier splits ending at page 3, page 3 stops the walk and page 4 does
        /// not.
        /// </summary>
        private bool IsStartOfSplit(string classifiedDocTypeName, bool splitRangeOpen, List<IntermediateSplitInfo> intermediateSplitInfos, int pageIndex)
        {
            if (!_invoiceOfferClassificationResults.Contains(classifiedDocTypeName))
            {
                return true;
            }

            var alreadyAssignedPageIndices = intermediateSplitInfos.SelectMany(isi => isi.PageIndices);
            if (alreadyAssignedPageIndices.Count() > 0)
            {
                int lastPageIndex = alreadyAssignedPageIndices.Max();
                return pageIndex <= lastPageIndex;
            }
            // With no split built yet, any offer-classified page continues the walk.
            return false;
        }

        /// <summary>
        /// Decides, by the index within one attachment's list, whether an offer-classified page
        /// closes a split. End-split pages, no-tax pages, pages with a total amount and the
        /// attachment's last page all do, unless the next page is an end-split page without a total
        /// amount.
        /// </summary>
        private bool IsEndOfSplit(string classifiedDocTypeName, int pageIndex, IList<PageClassificationData> pageClassifications)
        {
            if (!_invoiceOfferClassificationResults.Contains(classifiedDocTypeName))
            {
                return false;
            }
            bool isEnd = false;

            string totalAmount = pageClassifications[pageIndex].TotalAmount;

            if (classifiedDocTypeName == _endSplitPageClassificationName)
            {
                isEnd = true;
            }
            else if (_noTaxClassifications.Contains(classifiedDocTypeName))
            {
                isEnd = true;
            }
            else if (TotalAmountsHelper.PageHasTotalAmount(totalAmount))
            {
                isEnd = true;
            }

            // The attachment's last offer page always ends a split, so trailing offer pages are
            // not left out of every split.
            if (_invoiceOfferClassificationResults.Contains(classifiedDocTypeName) && pageIndex == pageClassifications.Count - 1)
            {
                isEnd = true;
            }

            // E.g. a page with a total amount followed by an end-split page without one does not
            // end here; the end-split page then ends the split, if it is an offer classification,
            // and both pages fall into it.
            if (isEnd && pageClassifications.Count > pageIndex + 1)
            {
                string nextClassValue = pageClassifications[pageIndex + 1].DocumentTypeName;
                string nextTotalAmount = pageClassifications[pageIndex + 1].TotalAmount;
                if (nextClassValue == _endSplitPageClassificationName && !TotalAmountsHelper.PageHasTotalAmount(nextTotalAmount))
                {
                    isEnd = false;
                }
            }
            return isEnd;
        }

        /// <summary>
        /// Returns the mapped document class name, or the classification name itself when the
        /// dictionary has no entry for it.
        /// </summary>
        public string MapSplitName(string classificationName)
        {
            if (_classificationMappings.ContainsKey(classificationName))
            {
                return _classificationMappings[classificationName];
            }
            else
            {
                return classificationName;
            }
        }
    }
}
