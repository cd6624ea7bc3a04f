/*
 * Collects, for documents in a tree, a dictionary that maps each target document description to
 * the pages it should receive. RetrieveDocumentsForStructuring and DocumentBuilderFromAllDocuments
 * walk the tree and merge per-document results from DocumentBuilderDictionary. That method picks
 * one page-separation strategy from the configuration and feeds the document's pages to a fresh
 * PageSeparation. CreateSplitInfo then turns a merged dictionary into a SplitInfo and records
 * every page mapping by its page index.
 */
using MIVONEX.RT.API.Document;

using System;
using System.Collections.Generic;
using Alnonex.Pellelor.InvoiceSplitting;

using System.Linq;

namespace PRISAVIA.DocumentStructuring
{
    class DocumenBuilderHelper
    {
        DocumentStructuringConfig _DocumentStructuringConfig;
        private ActivityDebugLogger _ActivityDebugLogger;

        public DocumenBuilderHelper(DocumentStructuringConfig activutyConfiguration, ActivityDebugLogger activityDebugLogger)
        {
            this._DocumentStructuringConfig = activutyConfiguration;
            this._ActivityDebugLogger = activityDebugLogger;
        }

        /// <summary>
        /// Visits the document, then its descendants depth-first. Only documents whose level equals
        /// the configured InputDocLevel, or every document under EachLevels, add entries, but
        /// children are visited either way.
        /// </summary>
        private void IterateAllChildDocs(MIVONEXDocument documentToProcess, Dictionary<DocBuilderInfo, List<MIVONEXPage>> dictDocBuilder)
        {
            int level = OLDSTGHelper.GetLevel(documentToProcess);
            bool WorkWithDocument = false;
            if ((int)_DocumentStructuringConfig.InputDocLevel == level ||
                 _DocumentStructuringConfig.InputDocLevel == InputDocLevel.EachLevels)
            {
                WorkWithDocument = true;
            }

            dictDocBuilder = AddDocumentForProcessing(documentToProcess, dictDocBuilder, level, WorkWithDocument);

            foreach (MIVONEXDocument childDocument in documentToProcess.ChildDocuments)
                IterateAllChildDocs(childDocument, dictDocBuilder);
        }

        /// <summary>
        /// The root itself is never processed, only its descendants; the result is empty when none
        /// of them qualifies.
        /// </summary>
        public Dictionary<DocBuilderInfo, List<MIVONEXPage>> RetrieveDocumentsForStructuring(MIVONEXDocument documentToProcess)
        {
            Dictionary<DocBuilderInfo, List<MIVONEXPage>> dictDocBuilder = new Dictionary<DocBuilderInfo, List<MIVONEXPage>>();

            foreach (MIVONEXDocument childDocument in documentToProcess.ChildDocuments)
                IterateAllChildDocs(childDocument, dictDocBuilder);

            return dictDocBuilder;
        }

        /// <summary>
        /// Each entry is stamped with the level of the document it came from before being merged.
        /// Keys compare by reference, and Add throws on an instance already present.
        /// </summary>
        private Dictionary<DocBuilderInfo, List<MIVONEXPage>> AddDocumentForProcessing(MIVONEXDocument documentToProcess, Dictionary<DocBuilderInfo, List<MIVONEXPage>> dictDocBuilder, int levelFromCurrentDocument, bool WorkWithDocument)
        {
            if (WorkWithDocument)
            {
                var dictTemp = DocumentBuilderDictionary(documentToProcess);
                if (dictTemp.Count > 0)
                {
                    if (dictDocBuilder == null)
                        dictDocBuilder = new Dictionary<DocBuilderInfo, List<MIVONEXPage>>();

                    foreach (var entry in dictTemp)
                    {
                        entry.Key.SourceDocumentLevel = levelFromCurrentDocument;
                        dictDocBuilder.Add(entry.Key, entry.Value);
                    }
                }
            }

            return dictDocBuilder;
        }

        /// <summary>
        /// Unlike RetrieveDocumentsForStructuring, this includes the document itself and neither
        /// filters by level nor sets SourceDocumentLevel. With ResetExistingStructure off and
        /// InputDocLevel EachLevels, only the top document is read; otherwise the whole subtree is,
        /// parent before children.
        /// </summary>
        public void DocumentBuilderFromAllDocuments(MIVONEXDocument documentToProcess, Dictionary<DocBuilderInfo, List<MIVONEXPage>> dictDocBuilder)
        {
            var dictOld = DocumentBuilderDictionary(documentToProcess);
            foreach (var doc in dictOld)
            {
                dictDocBuilder.Add(doc.Key, doc.Value);
            }

            if (_DocumentStructuringConfig.ResetExistingStructure == false && _DocumentStructuringConfig.InputDocLevel == InputDocLevel.EachLevels)
                return;
            foreach (MIVONEXDocument doc in documentToProcess.ChildDocuments)
                DocumentBuilderFromAllDocuments(doc, dictDocBuilder);
        }

        /// <summary>
        /// Strategies are exclusive and checked in this order: hierarchy only, changed custom
        /// value, one document per page, then by custom value as the default. An earlier flag
        /// therefore overrides the later ones.
        /// </summary>
        public Dictionary<DocBuilderInfo, List<MIVONEXPage>> DocumentBuilderDictionary(MIVONEXDocument documentToProcess)
        {
            DurationTimer durationTimer = new DurationTimer();
            Dictionary<DocBuilderInfo, List<MIVONEXPage>> dictDocBuilder = null;
            if (_DocumentStructuringConfig.CreateDocumentHierarchyOnly)
                dictDocBuilder = DocBuilderByDocumentHierarchyOnly(documentToProcess);
            else if (_DocumentStructuringConfig.AdvancedSettings.CreateStructureByChangedCustomValue)
                dictDocBuilder = DocBuilderInfoByChangedCustomValue(documentToProcess);
            else if (_DocumentStructuringConfig.AdvancedSettings.CreateStructureOneDocumentPerPage)
                dictDocBuilder = DocBuilderInfoByDocumentPerPageNumber(documentToProcess);
            else
                dictDocBuilder = DocBuilderInfoByCustomValue(documentToProcess);

            return dictDocBuilder;
        }

        /// <summary>
        /// Each entry becomes one SplitDocumentInfo with the entry's page indices, no name or total
        /// sum, and the DocBuilderInfo as builder info. Mappings are keyed by their PageIndex, so
        /// the same index in two entries makes Add throw. The result is always split with
        /// confidence 0, even for a single entry, and the out values come back as an empty string
        /// and null.
        /// </summary>
        public SplitInfo CreateSplitInfo(Dictionary<int, SplitDataPageMapping> indexToGuidPagesMapping, out string splitDataString, out SplitData JSONSplitData, Dictionary<DocBuilderInfo, List<MIVONEXPage>> dictDocBuilder)
        {
            SplitDocumentInfo spDocInfo = null;
            List<SplitDocumentInfo> spDocInfoLIst = new List<SplitDocumentInfo>();

            foreach (var kv in dictDocBuilder)
            {
                List<int> pages = new List<int>();
                foreach (var page in kv.Value)
                {
                    pages.Add(page.PageIndex);
                }
                spDocInfo = new SplitDocumentInfo(pages, null, null, kv.Key);
                spDocInfoLIst.Add(spDocInfo);

                foreach (SplitDataPageMapping mapping in kv.Key.SplitDataPageMappingList)
                    indexToGuidPagesMapping.Add(mapping.PageIndex, mapping);
            }

            splitDataString = string.Empty;
            JSONSplitData = null;

            return SplitInfo.SplitedResult(spDocInfoLIst, 0);
        }

        private Dictionary<DocBuilderInfo, List<MIVONEXPage>> DocBuilderByDocumentHierarchyOnly(MIVONEXDocument documentToProcess)
        {
            // One PageSeparation per document holds state across pages, which are fed in Pages
            // order; GetDocbuilder returns what it gathered.
            PageSeparation pageSeparation = new PageSeparation(documentToProcess, _DocumentStructuringConfig);

            Int32 pageIndexTemp = 0;

            foreach (MIVONEXPage page in documentToProcess.Pages)
            {
                // When IgnoreHiddenPages is set, hidden pages take no part in separation or
                // numbering.
                if (_DocumentStructuringConfig.IgnoreHiddenPages && !page.IsVisibile)
                    continue;

                // Counts only pages that pass the hidden-page filter, starting at 1: a visible, a
                // hidden and a visible page get 1 and 2.
                pageIndexTemp++;
                pageSeparation.CreateDocumentHierarchyOnly(page, pageIndexTemp);
            }
            return pageSeparation.GetDocbuilder();
        }

        private Dictionary<DocBuilderInfo, List<MIVONEXPage>> DocBuilderInfoByChangedCustomValue(MIVONEXDocument documentToProcess)
        {
            PageSeparation pageSeparation = new PageSeparation(documentToProcess, _DocumentStructuringConfig);

            foreach (MIVONEXPage page in documentToProcess.Pages)
            {
                if (_DocumentStructuringConfig.IgnoreHiddenPages && !page.IsVisibile)
                    continue;

                pageSeparation.SeparationDetectorByChangedCustomValue(page);
            }
            return pageSeparation.GetDocbuilder();
        }

        private Dictionary<DocBuilderInfo, List<MIVONEXPage>> DocBuilderInfoByDocumentPerPageNumber(MIVONEXDocument documentToProcess)
        {
            PageSeparation pageSeparation = new PageSeparation(documentToProcess, _DocumentStructuringConfig);

            foreach (MIVONEXPage page in documentToProcess.Pages)
            {
                if (_DocumentStructuringConfig.IgnoreHiddenPages && !page.IsVisibile)
                    continue;
                pageSeparation.SeparationDetectorByPageNumber(page);
            }
            return pageSeparation.GetDocbuilder();
        }

        private Dictionary<DocBuilderInfo, List<MIVONEXPage>> DocBuilderInfoByCustomValue(MIVONEXDocument documentToProcess)
        {

            PageSeparation pageSeparation = new PageSeparation(documentToProcess, _DocumentStructuringConfig);
            // Once SeparationDetectorByPageCustomValue returns true, every later page that passes
            // the hidden filter is appended with the "CONTINUE" separator and is no longer
            // evaluated.
            bool useFirstPageAsBase = false;
            foreach (MIVONEXPage page in documentToProcess.Pages)
            {
                // Dont use hidden pages
                if (_DocumentStructuringConfig.IgnoreHiddenPages && !page.IsVisibile)
                    continue;

                if (useFirstPageAsBase)
                {
                    pageSeparation.AddPageInfoToDocBuilder(page, "CONTINUE", false, true);
                }
                else
                {
                    useFirstPageAsBase = pageSeparation.SeparationDetectorByPageCustomValue(page);
                }
            }
            return pageSeparation.GetDocbuilder();
        }
    }
}
