/*
 * Rewrites the per-page classification results of a document using an ordered list of pattern
 * rules over neighbouring pages. ValidatePages first builds a PageData snapshot for every page,
 * then walks the pages front to back, and finally writes the recorded replacements into each
 * page's ClassificationResult. For each page, optional combined thresholding may first promote the
 * leading candidate type. Then the first rule whose current, previous and following page patterns
 * match supplies a replacement type; if no rule matches, an optional fallback copies the previous
 * page's type onto an unclassified page. Pattern matching is a recursive backtracking search with
 * wildcards for one page, one or more pages, zero or more pages, and the document start and end.
 * Save and Load persist the rules and settings in a versioned binary layout.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// This class stores all information for validating the classification results for the pages in a document
    /// in which the pages belonging together have to be in a defined sequence and each page has another function.
    /// During the validation, for each page of a document the rule list is iterated and the action of the first
    /// matching rule is executed.
    /// </summary>
    public class PageSequenceValidation
    {
        private ObservableCollection<PageSequenceRule> _pageSequenceRules;
        /// <summary>
        /// Read-only view over _pageSequenceRules, created once in the constructor so it always
        /// reflects the live list and forwards its change notifications.
        /// </summary>
        private ReadOnlyObservableCollection<PageSequenceRule> _readOnlyPageSequenceRules;
        /// <summary>
        /// When set, an unclassified page that no rule matched takes the type of the page before
        /// it.
        /// </summary>
        private bool _replaceUnknownPagesWithPreviousResult;

        /// <summary>
        /// When set, an unclassified page whose combined score reaches _combinedThreshold is
        /// promoted to its leading type before any rule is tried.
        /// </summary>
        private bool _useCombinedThresholding;
        private double _combinedThreshold;
        
        /// <summary>
        /// Owning project; it supplies the default module name, document type lookup and
        /// validation, MaxDocumentTypeID and result redirection.
        /// </summary>
        private Project _project;

        /// <summary>
        /// Storage format version written by Save; Load rejects higher numbers and reads the
        /// combined thresholding fields only from version 2 on.
        /// </summary>
        private const Int32 _version = 2;

        public PageSequenceValidation(Project ownerProject)
        {
            if (ownerProject == null)
            {
                throw new ArgumentNullException("ownerProject");
            }

            _project = ownerProject;

            _pageSequenceRules = new System.Collections.ObjectModel.ObservableCollection<PageSequenceRule>();
            _readOnlyPageSequenceRules = new ReadOnlyObservableCollection<PageSequenceRule>(_pageSequenceRules);

            _replaceUnknownPagesWithPreviousResult = false;

            _useCombinedThresholding = false;
            // Default threshold: a top confidence of 0.5 and a second of 0.2 give a combined score
            // of 0.8, which passes, while 0.4 and 0.3 give 0.5, which does not.
            _combinedThreshold = 0.6;
        }

        public bool ReplaceUnknownPagesWithPreviousResult
        {
            get
            {
                return _replaceUnknownPagesWithPreviousResult;
            }
            set
            {
                _replaceUnknownPagesWithPreviousResult = value;
            }
        }

        public bool UseCombinedThresholding
        {
            get
            {
                return _useCombinedThresholding;
            }
            set
            {
                _useCombinedThresholding = value;
            }
        }

        /// <summary>
        /// The setter accepts any value. The compared score is 2*top - second, e.g. 0.9 for 0.5 and
        /// 0.1, so it is not bounded by a single confidence.
        /// </summary>
        public double CombinedThreshold
        {
            get
            {
                return _combinedThreshold;
            }
            set
            {
                _combinedThreshold = value;
            }
        }

        /// <summary>
        /// Callers can observe but not modify the rules; every change goes through the methods
        /// below, so their null and index checks apply.
        /// </summary>
        public ReadOnlyObservableCollection<PageSequenceRule> PageSequenceRules
        {
            get { return _readOnlyPageSequenceRules; }
        }

        /// <summary>
        /// This method removes all PageSequenceRule objects
        /// </summary>
        public void ClearPageSequenceRules()
        {
            _pageSequenceRules.Clear();
        }

        /// <summary>
        /// Adds the given page sequence rule to the validation.
        /// 
        /// Note: Because page rules are processed in the order they were added, rules that are more specialized
        /// than other rules, have to be added before the less specialized rule!
        /// </summary>
        public void AddPageSequenceRule(PageSequenceRule newRule)
        {
            if (newRule == null)
            {
                throw new ArgumentNullException("newRule");
            }

            _pageSequenceRules.Add(newRule);
        }

        /// <summary>
        /// Inserts the given page sequnece rule at the specified index.
        /// 
        /// Note: Because page rules are processed in the order they were added, rules that are more specialized
        /// than other rules, have to be added before the less specialized rule!
        /// </summary>
        public void InsertPageSequenceRule(Int32 index, PageSequenceRule newRule)
        {
            if (newRule == null)
            {
                throw new ArgumentNullException("newRule");
            }

            // The index may equal Count, which appends the rule at the end.
            if (index < 0 || index > _pageSequenceRules.Count)
            {
                throw new ArgumentOutOfRangeException("index");
            }

            _pageSequenceRules.Insert(index, newRule);
        }

        /// <summary>
        /// This methode removes the element at the given index
        /// </summary>
        public void RemovePageSequenceRuleAt(Int32 index)
        {
            if (index < 0 || index >= _pageSequenceRules.Count)
            {
                throw new ArgumentOutOfRangeException("index");
            }

            _pageSequenceRules.RemoveAt(index);
        }

        /// <summary>
        /// This methode removes the given page rule
        /// </summary>
        /// <param name="rule">the sequence rule to be removed</param>
        public void RemovePageSequenceRule(PageSequenceRule rule)
        {
            if (rule == null)
            {
                throw new ArgumentNullException("rule");
            }

            // A rule that is not in the list is ignored; only the first equal occurrence is
            // removed.
            _pageSequenceRules.Remove(rule);
        }
        
        /// <summary>
        /// This methode moves the element from oldIndex to newIndex
        /// </summary>
        public void MovePageSequenceRule(Int32 oldIndex, Int32 newIndex)
        {
            if (oldIndex < 0 || oldIndex >= _pageSequenceRules.Count)
            {
                throw new ArgumentOutOfRangeException("oldIndex");
            }

            // Unlike InsertPageSequenceRule, newIndex must name an existing position, because Move
            // relocates an item within the current count.
            if (newIndex < 0 || newIndex >= _pageSequenceRules.Count)
            {
                throw new ArgumentOutOfRangeException("newIndex");
            }

            _pageSequenceRules.Move(oldIndex, newIndex);
        }
        
        /// <summary>
        /// Saves the page sequence validationdata to the given binary stream
        /// </summary>
        internal void Save(Stream binaryStream)
        {
            // Disposing the BinaryWriter at the end also closes binaryStream, so the caller cannot
            // write more to it afterwards.
            using (BinaryWriter outStream = new BinaryWriter(binaryStream))
            {
                outStream.Write(_version);

                // Layout is version, rule count, replace-unknown flag, each rule, then the
                // combined thresholding flag and threshold; Load reads the values in exactly this
                // order.
                int ruleCount = _pageSequenceRules.Count;
                outStream.Write(ruleCount);

                outStream.Write(_replaceUnknownPagesWithPreviousResult);

                for (int i = 0; i < _pageSequenceRules.Count; i++)
                {
                    _pageSequenceRules[i].Save(outStream);
                }

                outStream.Write(_useCombinedThresholding);
                outStream.Write(_combinedThreshold);
            }
        }

        /// <summary>
        /// Loads the page sequence validation data from the given binary stream
        /// </summary>
        internal void Load(Stream binaryStream)
        {
            // Disposing the reader at the end closes binaryStream as well.
            using (BinaryReader inStream = new BinaryReader(binaryStream))
            {
                int version = inStream.ReadInt32();

                if (version < 0)
                {
                    throw new InvalidDataException("The storage data for the PageSequenceValidation are in an invalid format");
                }
                
                if (version > PageSequenceValidation._version)
                {
                    throw new InvalidDataException("The PageSequenceValidation element was saved with a newer version and cannot be loaded.");
                }

                int ruleCount = inStream.ReadInt32();

                _replaceUnknownPagesWithPreviousResult = inStream.ReadBoolean();

                // Rules are appended to the existing list, which is not cleared first, so loading
                // into a populated instance keeps the old rules in front.
                for (int i = 0; i < ruleCount; i++)
                {                   
                    // Passing the stored version lets the rule read the layout it was written
                    // with.
                    PageSequenceRule prule = new PageSequenceRule(inStream, version);
                    _pageSequenceRules.Add(prule);
                }
                
                // Data older than version 2 has no combined thresholding fields, so the
                // constructor defaults (off, 0.6) remain.
                if (version >= 2)
                {
                    _useCombinedThresholding = inStream.ReadBoolean();
                    _combinedThreshold = inStream.ReadDouble();
                }
            }
        }

        /// <summary>
        /// Runs the page sequence validation on a complete document. If a PageSequenceRule is applicable,
        /// the page will get a new classification result reflecting the replacement value.
        /// </summary>
        /// <param name="document">the document on which to run the validation</param>
        public void ValidatePages(Document document)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            // Stays empty when the project has no modules; otherwise the last module's results are
            // used for pages without a document result.
            string defaultModuleName = string.Empty;

            if (_project.ClassificationModules.Count > 0)
            {
                defaultModuleName = _project.ClassificationModules.Last().Name;
            }

            int pageCount = document.Pages.Count;

            // All pages are snapshotted first, so the rules for any page can inspect both of its
            // neighbours.
            List<PageData> pageDataList = new List<PageData>(pageCount);

            for (int i = 0; i < pageCount; i++)
            {
                pageDataList.Add(CreatePageData(document.Pages[i], defaultModuleName));
            }

            // Pages are processed front to back. Previous-page conditions for page i can therefore
            // see changes made in this pass for earlier pages, while following pages are still as
            // CreatePageData built them.
            for (int i = 0; i < pageCount; i++)
            {
                ApplyPageSequenceRules(document, pageDataList, i);
            }

            // Rule matches are written back only after every page has been checked, so matching
            // works on the snapshot rather than on partly rewritten results. Combined-threshold
            // promotions are the exception and are written at once.
            for (int i = 0; i < pageCount; i++)
            {
                if (pageDataList[i].WasReplaced)
                {
                    SetPageReplacementResult(document, i, pageDataList[i]);
                }
            }
        }

        private static PageData CreatePageData(Page page, string defaultModuleName)
        {
            // A page's document result takes priority; the default module's result is used only
            // when it is null.
            ClassificationResult rslt = page.DocumentClassificationResult;
            ClassificationResultItem pageAssignRslt = null;

            if (rslt != null)
            {
                pageAssignRslt = rslt.GetFinalResult();
            }
            else
            {
                rslt = page.GetClassificationResult(defaultModuleName);
            }

            // Without a final result the page counts as unclassified; its leading candidate and
            // source result are kept for promotion and for later copying.
            if (pageAssignRslt == null)
            {
                int topUnclassifiedResult = 0;
                double combinedThresholdingResult = 0;
                double topUnclassifiedConfidence = 0;
                double subTopUnclassifiedConfidence = 0;

                if (rslt != null)
                {
                    List<ClassificationResultItem> rsltItems = rslt.GetSortedResults();
                    if (rsltItems.Count > 0)
                    {
                        topUnclassifiedResult = rsltItems[0].DocumentTypeId;
                        topUnclassifiedConfidence = rsltItems[0].Confidence;
                    }

                    if (rsltItems.Count > 1)
                    {
                        subTopUnclassifiedConfidence = rsltItems[1].Confidence;
                    }
                }

                // The combined score is 2*top - second. For example, top 0.7 and second 0.3 give
                // 1.1, a single candidate of 0.4 gives 0.8, and no candidates give 0 with type ID
                // 0.
                combinedThresholdingResult = topUnclassifiedConfidence + (topUnclassifiedConfidence - subTopUnclassifiedConfidence);

                PageData pageData = new PageData()
                {
                    CombinedClassificationConfidence = combinedThresholdingResult,
                    TopUnclassifiedDocTypeID = topUnclassifiedResult,
                    LastPageResult = rslt
                };

                return pageData;
            }
            else
            {
                // A final result makes the page classified with that type; no confidence or source
                // result is kept.
                return new PageData(pageAssignRslt.DocumentTypeId);
            }
        }

        private void ApplyPageSequenceRules(Document document, List<PageData> pageDataList, int pageIndex)
        {
            PageData pageData = pageDataList[pageIndex];

            // Promotion also requires a positive leading type, so pages with no candidates are
            // never promoted.
            if (_useCombinedThresholding &&
                !pageData.IsClassified &&
                pageData.CombinedClassificationConfidence >= _combinedThreshold &&
                pageData.TopUnclassifiedDocTypeID > 0)
            {
                pageData.ReplacementDocTypeID = pageData.TopUnclassifiedDocTypeID;
                pageData.WasReplaced = true;

                SetPageReplacementResult(document, pageIndex, pageDataList[pageIndex]);

                // The entry is swapped for the form CreatePageData builds for pages with a final
                // result, so the rules for this page and for later pages treat it as classified
                // with the promoted type.
                pageDataList[pageIndex] = new PageData(pageData.TopUnclassifiedDocTypeID);
                pageData = pageDataList[pageIndex];
            }

            // The first matching rule wins, so more specific rules must come earlier; a match also
            // skips the previous-page fallback below.
            for (int ruleIndex = 0; ruleIndex < _pageSequenceRules.Count; ruleIndex++)
            {
                PageSequenceRule rule = _pageSequenceRules[ruleIndex];

                // !!! Set / reset pageData!
                bool singleRuleApplied = ApplySinglePageSequenceRule(pageDataList, pageIndex, rule);

                if (singleRuleApplied)
                {
                    return;
                }
            }

            // The fallback applies only to unclassified pages that no rule matched; the first page
            // has no predecessor to copy from.
            if (_replaceUnknownPagesWithPreviousResult && !pageDataList[pageIndex].IsClassified && (pageIndex > 0))
            {
                PageData previousPageData = pageDataList[pageIndex - 1];
                int previousPageDocumentTypeID = 0;

                // Checking WasReplaced first lets a replacement made for the previous page in this
                // pass carry on, so a run of unclassified pages after a page of type 5 can all
                // take type 5.
                if (previousPageData.WasReplaced)
                {
                    previousPageDocumentTypeID = previousPageData.ReplacementDocTypeID;
                }
                else if (previousPageData.IsClassified)
                {
                    previousPageDocumentTypeID = previousPageData.DocumentTypeID;
                }

                // If the previous page is unclassified and was not replaced, the ID stays 0 and
                // this page is left unchanged.
                if (previousPageDocumentTypeID > 0)
                {
                    pageData.ReplacementDocTypeID = previousPageDocumentTypeID;
                    pageData.WasReplaced = true;
                }
            }
        }

        /// <summary>
        /// Returns true and records the rule's ReplacementValue only when the current page test and
        /// both neighbour lists match the page at pageIndex.
        /// </summary>
        private static bool ApplySinglePageSequenceRule(List<PageData> pageDataList, int pageIndex, PageSequenceRule rule)
        {
            PageData currentPageData = pageDataList[pageIndex];
            bool condPageAccepted = false;

            // A CurrentPageValue of 0 accepts only unclassified pages, a positive value only that
            // exact type, and a negative value any page.
            if (rule.CurrentPageValue == 0 && currentPageData.IsClassified ||
                rule.CurrentPageValue > 0 && rule.CurrentPageValue != currentPageData.DocumentTypeID)
            {
                return false;
            }

            if (rule.PreviousPageValues.Count > 0)
            {
                int previousPageIndex = pageIndex - 1;

                // Previous values are matched backwards: the last element against the page just
                // before the current one, then earlier elements against earlier pages.
                condPageAccepted = CanApplyPreviousPageList(pageDataList, previousPageIndex, rule.PreviousPageValues, rule.PreviousPageValues.Count - 1);

                if (!condPageAccepted)
                {
                    return false;
                }
            }

            if (rule.FollowingPageValues.Count > 0)
            {
                int followingPageIndex = pageIndex + 1;

                // Following values are matched forwards, starting with the first element against
                // the next page.
                condPageAccepted = CanApplyFollowingPageList(pageDataList, followingPageIndex, rule.FollowingPageValues, 0);

                if (!condPageAccepted)
                {
                    return false;
                }
            }

            // all conditions are true
            currentPageData.WasReplaced = true;
            currentPageData.ReplacementDocTypeID = rule.ReplacementValue;

            return true;
        }

        /// <summary>
        /// Recursively matches previousPageValues[0..pageValueIndex] with backtracking, ending at
        /// previousPageIndex and moving toward the document start; index -1 stands for the position
        /// before the first page.
        /// </summary>
        private static bool CanApplyPreviousPageList(List<PageData> pageDataList, int previousPageIndex, IList<int> previousPageValues, int pageValueIndex)
        {
            // Before the first page, only DocumentStart matches, or a zero-or-more wildcard that
            // takes no pages and passes the position on to the preceding element. For example, the
            // values [DocumentStart, 7] on page 1 match when page 0 is type 7.
            if (previousPageIndex == -1)
            {
                if (previousPageValues[pageValueIndex] == (int)PageClassificationValue.DocumentStart)
                {
                    return true;
                }
                else if (previousPageValues[pageValueIndex] == (int)PageClassificationValue.AnyResultZeroOrMorePages)
                {
                    return pageValueIndex == 0 || CanApplyPreviousPageList(pageDataList, previousPageIndex, previousPageValues, pageValueIndex - 1);
                }
                else
                {
                    return false;
                }
            }

            bool optional = false;
            bool optionalAtStart = false;

            // A positive value must equal the page's EffectiveDocumentTypeID.
            if (previousPageValues[pageValueIndex] > 0)
            {
                if (pageDataList[previousPageIndex].EffectiveDocumentTypeID != previousPageValues[pageValueIndex])
                {
                    return false;
                }
            }
            else
            {
                // A value of 0 requires an unclassified page. AnyResultSinglePage takes exactly
                // this page, AnyResultMultiplePages takes this page and possibly more, and
                // AnyResultZeroOrMorePages may also take none. Any other non-positive value fails
                // here.
                switch (previousPageValues[pageValueIndex])
                {
                    case 0: // UNCLASSIFIED
                        if (pageDataList[previousPageIndex].IsClassified)
                        {
                            return false;
                        }
                        break;
                    case (int)PageClassificationValue.AnyResultMultiplePages: // ANY_OPTIONAL
                        optional = true;
                        break;
                    case (int)PageClassificationValue.AnyResultZeroOrMorePages: // OPTIONAL_ONCE or ANY_OPTIONAL
                        optionalAtStart = true;
                        optional = true;
                        break;
                    case (int)PageClassificationValue.AnyResultSinglePage: // ANY_ONCE
                        break;
                    default:
                        return false;
                }
            }

            // this is the list end condition
            if (pageValueIndex == 0)
            {
                return true;
            }

            // The next element normally starts one page earlier; for zero-or-more it starts at
            // this same page, which means the wildcard took no page.
            int nextPageIndex = previousPageIndex - 1;

            if (optionalAtStart)
            {
                nextPageIndex = nextPageIndex + 1;
            }

            // For wildcards, each pass lets the wildcard absorb one more page, down to index -1 so
            // DocumentStart can still match. For example, with pages A, B, X, C, current page C
            // and values [A, AnyResultMultiplePages], the wildcard takes X and A fails on B; the
            // wildcard then also takes B, and A matches page 0.
            do
            {
                if (CanApplyPreviousPageList(pageDataList, nextPageIndex, previousPageValues, pageValueIndex - 1))
                {
                    return true;
                }

                nextPageIndex = nextPageIndex - 1;
            }
            while (optional && (nextPageIndex >= -1));

            return false;
        }

        /// <summary>
        /// Mirrors CanApplyPreviousPageList but moves toward the end. A followingPageIndex equal to
        /// the page count stands for the position after the last page, where only DocumentEnd or a
        /// zero-or-more wildcard matches, and the list is complete at its last element.
        /// </summary>
        private static bool CanApplyFollowingPageList(List<PageData> pageDataList, int followingPageIndex, IList<int> followingPageValues, int pageValueIndex)
        {
            if (followingPageIndex == pageDataList.Count)
            {
                if (followingPageValues[pageValueIndex] == (int)PageClassificationValue.DocumentEnd)
                {
                    return true;
                }
                else if (followingPageValues[pageValueIndex] == (int)PageClassificationValue.AnyResultZeroOrMorePages)
                {
                    return pageValueIndex == followingPageValues.Count - 1 || CanApplyFollowingPageList(pageDataList, followingPageIndex, followingPageValues, pageValueIndex + 1);
                }
                else
                {
                    return false;
                }
            }

            bool optional = false;
            bool optionalAtStart = false;

            if (followingPageValues[pageValueIndex] > 0)
            {
                if (pageDataList[followingPageIndex].EffectiveDocumentTypeID != followingPageValues[pageValueIndex])
                {
                    return false;
                }
            }
            else
            {
                switch (followingPageValues[pageValueIndex])
                {
                    case 0: // UNCLASSIFIED
                        if (pageDataList[followingPageIndex].IsClassified)
                        {
                            return false;
                        }
                        break;
                    case (int)PageClassificationValue.AnyResultMultiplePages: // ANY_OPTIONAL
                        optional = true;
                        break;
                    case (int)PageClassificationValue.AnyResultZeroOrMorePages: // OPTIONAL_ONCE or ANY_OPTIONAL
                        optionalAtStart = true;
                        optional = true;
                        break;
                    case (int)PageClassificationValue.AnyResultSinglePage: // ANY_ONCE
                        break;
                    default:
                        return false;
                }
            }

            // this is the list end condition
            if (pageValueIndex == followingPageValues.Count - 1)
            {
                return true;
            }

            // Uses the same stepping as the previous-page case but forwards; the loop runs up to
            // the page count so DocumentEnd can still match.
            int nextPageIndex = followingPageIndex + 1;

            if (optionalAtStart)
            {
                nextPageIndex = nextPageIndex - 1;
            }

            do
            {
                if (CanApplyFollowingPageList(pageDataList, nextPageIndex, followingPageValues, pageValueIndex + 1))
                {
                    return true;
                }

                nextPageIndex = nextPageIndex + 1;
            }
            while (optional && (nextPageIndex <= pageDataList.Count));

            return false;
        }

        /// <summary>
        /// Writes pageData's replacement type into the page's ClassificationResult, then sets the
        /// page's classified type fields from the resulting final item.
        /// </summary>
        private void SetPageReplacementResult(Document document, int pageIndex, PageData pageData)
        {
            Page page = document.Pages[pageIndex];

            ClassificationResult rslt = page.DocumentClassificationResult;

            // A page without a document result gets one attached, copied from the module result
            // kept in PageData or else newly created with MaxDocumentTypeID.
            if (rslt == null)
            {
                if (pageData.LastPageResult != null)
                {
                    rslt = new ClassificationResult(pageData.LastPageResult);
                }
                else
                {
                    rslt = new ClassificationResult(_project.MaxDocumentTypeID);
                }

                page.DocumentClassificationResult = rslt;
            }

            ClassificationResultItem finalResult = rslt.GetFinalResult();

            if (finalResult != null)
            {
                // The old final item is demoted and marked as replaced before the ID check, so it
                // loses the final flag even when the replacement turns out to be invalid.
                finalResult.ClassificationStatus &= ~ClassificationStatus.IsFinalResult;
                finalResult.ClassificationStatus |= ClassificationStatus.ResultWasPageSequenceReplaced;
            }

            int replacementDocTypeID = pageData.ReplacementDocTypeID;

            // For non-positive or unknown IDs nothing more is written, and the page's classified
            // type fields keep their previous values.
            if (replacementDocTypeID <= 0 || !_project.ContainsDocumentTypeID(replacementDocTypeID))
            {
                return;
            }

            // Under this sort mode the indexed list is read with the type ID as position; IDs
            // beyond the list length have no existing item.
            rslt.SortMode = ClsResultSortMode.SortByDocumentTypeId;

            ClassificationResultItem existingResultItem = null;
            List<ClassificationResultItem> rsltList = rslt.GetIndexedResults();

            if (replacementDocTypeID < rsltList.Count)
            {
                existingResultItem = rsltList[replacementDocTypeID];
            }

            double resultConfidence = 0;
            ClassificationStatus resultStatus =
                ClassificationStatus.PageIsPageSequenceReplacement |
                ClassificationStatus.ResultFromSourcePages |
                ClassificationStatus.IsFinalResult;

            // An existing candidate keeps its confidence and flags; a new one gets confidence 0
            // and is marked as coming from source pages.
            if (existingResultItem != null)
            {
                resultConfidence = existingResultItem.Confidence;
                resultStatus =
                    existingResultItem.ClassificationStatus |
                    ClassificationStatus.PageIsPageSequenceReplacement |
                    ClassificationStatus.IsFinalResult;
            }
            
            rslt.SetIndexedResult(replacementDocTypeID, resultConfidence, resultStatus);

            // The page fields below are read from the final result after ApplyRedirection, not
            // taken directly from replacementDocTypeID.
            _project.ApplyRedirection(rslt);

            ClassificationResultItem rslt2 = rslt.GetFinalResult();

            if (rslt2 != null)
            {
                page.ClassifiedDocumentTypeId = rslt2.DocumentTypeId;
                DocumentType assignedPageType = _project.GetDocumentTypeByID(rslt2.DocumentTypeId);
                page.ClassifiedDocumentType = assignedPageType.Name;
                page.IsConfidentDocumentClassificationResult = true;
            }
        }
    }
}
