/*
 * Groups the pages of a document into target documents for restructuring. The caller passes pages
 * one at a time to a detector method. Each detector derives a sequence marker (START, END,
 * CONTINUE, CANCEL or empty) from the configuration and the page's custom values.
 * AssignDetectedSequenceToDocBuilderInfo then uses that marker to close the current group, open a
 * new one or append the page. The open group lives in _DocBuilderInfo and
 * _PageListInDocBuilderInfo, and finished groups are collected in _DictDocBuilder. GetDocbuilder
 * must be called after the last page so that the group still open is added to the result.
 */
using MIVONEX.RT.API.Document;
using MIVONEX.RT.API.Document.Helper;
using MIVONEX.Common.DTO.Document;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PRISAVIA.DocumentStructuring
{
    public class PageSeparation
    {
        public const string START_SEQUENCE = "START";
        public const string END_SEQUENCE = "END";
        public const string CONTINUE_SEQUENCE = "CONTINUE";
        public const string CANCEL_SEQUENCE = "CANCEL";

        private MIVONEXDocument _DocumentToProcess = null;
        /// <summary>
        /// Finished groups: each key holds the target metadata and page mappings, each value the
        /// pages in the order they were added.
        /// </summary>
        private Dictionary<DocBuilderInfo, List<MIVONEXPage>> _DictDocBuilder = null;
        private DocumentStructuringConfig _ActivityConfiguration = null;
        private List<MIVONEXPage> _PageListInDocBuilderInfo = null;
        /// <summary>
        /// Set after an END page, so the next page that does not start a group becomes the first
        /// page of the fresh group and receives its metadata.
        /// </summary>
        private bool _EndPositionDetected = false;
        private OLDSTGHelper _mivoNexHelper = null;
        private DocBuilderInfo _DocBuilderInfo = null;
        /// <summary>
        /// The last non-empty value seen by CheckPageCustomValue; pages with empty values do not
        /// reset it.
        /// </summary>
        private string _lastCustomValue;

        public PageSeparation(MIVONEXDocument documentToProcess, DocumentStructuringConfig activityConfiguration)
        {
            _DocumentToProcess = documentToProcess;
            _ActivityConfiguration = activityConfiguration;
            _DictDocBuilder = new Dictionary<DocBuilderInfo, List<MIVONEXPage>>();
            _mivoNexHelper = new OLDSTGHelper(_ActivityConfiguration);
            _EndPositionDetected = false;
            _lastCustomValue = string.Empty;
        }

        /// <summary>
        /// fills the current DocBuildnf with pages
        /// </summary>
        /// <param name="page"></param>
        /// <param name="pageCounter"></param>
        public void CreateDocumentHierarchyOnly(MIVONEXPage page, int pageCounter)
        {
            bool visible = true;
            if (_ActivityConfiguration.CreateDocumentHierarchyOnly)
            {
                // Page index 0 or the first counted page opens a new group; every other page is
                // appended to the current one.
                if (page.PageIndex == 0 || pageCounter == 1)
                {
                    _DocBuilderInfo = new DocBuilderInfo();
                    _PageListInDocBuilderInfo = new List<MIVONEXPage>();
                    AddPageInfoToDocBuilder(page, START_SEQUENCE, true, visible);
                }
                else
                {
                    AddPageInfoToDocBuilder(page, CONTINUE_SEQUENCE, false, visible);
                }
            }
        }

        public void SeparationDetectorByChangedCustomValue(MIVONEXPage page)
        {
            var detectedSequence = string.Empty;
            if (_ActivityConfiguration.AdvancedSettings.CreateStructureByChangedCustomValue)
            {
                detectedSequence = CheckPageCustomValue(page);
            }
            AssignDetectedSequenceToDocBuilderInfo(page, detectedSequence);
        }

        public bool SeparationDetectorByPageCustomValue(MIVONEXPage page)
        {
            bool visible = true;
            var detectedSequence = string.Empty;
            if (_ActivityConfiguration.AdvancedSettings.CreateStructureByCustomValue)
            {
                // visible becomes false only when the separator set that produced the marker is
                // marked Hidden.
                detectedSequence = CheckSeparator(page, out visible);
            }
            // Returns true only for a CANCEL page.
            return AssignDetectedSequenceToDocBuilderInfo(page, detectedSequence, visible);
        }

        public void SeparationDetectorByPageNumber(MIVONEXPage page)
        {
            var detectedSequence = string.Empty;
            if (_ActivityConfiguration.AdvancedSettings.CreateStructureOneDocumentPerPage)
            {
                // The current group is passed in so that its page count decides whether this page
                // starts a new one.
                detectedSequence = CheckPageAndSetSequenceart(page, _DocBuilderInfo);
            }
            AssignDetectedSequenceToDocBuilderInfo(page, detectedSequence);
        }
        public Dictionary<DocBuilderInfo, List<MIVONEXPage>> GetDocbuilder()
        {
            // Adds the open group if it has pages; ContainsKey keeps a repeated call from adding
            // it twice.
            if (_DocBuilderInfo != null && _PageListInDocBuilderInfo.Count > 0 && !_DictDocBuilder.ContainsKey(_DocBuilderInfo))
            {
                _DictDocBuilder.Add(_DocBuilderInfo, _PageListInDocBuilderInfo);
            }

            return _DictDocBuilder;
        }
        public void AddPageInfoToDocBuilder(MIVONEXPage page, string sequenceArt, bool firstpage, bool visible)
        {
            // Without a current group, as before the first START, the page is not recorded in any
            // group.
            if (_DocBuilderInfo != null)
            {
                if (firstpage)
                {
                    // Only a group's first page sets its document type, index fields and target
                    // level. The type must be set before AssignDocumentLevelFromHierarchySet,
                    // which compares level sets against it.
                    string docType = _mivoNexHelper.CheckDocTypeAssignment(page);
                    _DocBuilderInfo.DocumentType = string.IsNullOrWhiteSpace(docType) ? page.OwnerDocument.DocumentType : docType;
                    _DocBuilderInfo.SplitDataIndexFieldList = AssignCustomValuesToIndexFields(page);
                    _DocBuilderInfo.TargetDocumentLevel = AssignDocumentLevelFromHierarchySet(page);
                }
                // Rotation takes the first set flag in the order 90, 180, 270, and 0 when none is
                // set; the marker is stored as the page's separator.
                _DocBuilderInfo.SplitDataPageMappingList.Add(new SplitDataPageMapping()
                {
                    PageId = page.ID,
                    ParentDocumentId = page.OwnerDocument.ID,
                    Seperator = sequenceArt,
                    PageIndex = page.PageIndex,
                    Rotation = page.PageFlags.HasFlag(DtoPageFlags.Rotate90) ? 90 : page.PageFlags.HasFlag(DtoPageFlags.Rotate180) ? 180 : page.PageFlags.HasFlag(DtoPageFlags.Rotate270) ? 270 : 0,
                    Visible = visible,
                });

                _PageListInDocBuilderInfo.Add(page);
            }
        }

        private string CheckPageCustomValue(MIVONEXPage page)
        {
            var detectedSequence = string.Empty;
            var startPage = _ActivityConfiguration.StartPageIndex;
            // StartPageIndex is one-based while PageIndex is zero-based, and values of 0 or less
            // mean the first page. For example, StartPageIndex 3 checks pages from PageIndex 2 on;
            // earlier pages yield an empty marker and stay in the current group.
            startPage = startPage <= 0 ? 1 : startPage;
            if (page.PageIndex >= startPage - 1)
            {
                var customValueString = ConversionHelper.GetCustomValue(page, _ActivityConfiguration.AdvancedSettings.CustomValueForDocStructure);

                // A new group starts whenever a non-empty value differs from the last one. For
                // values A, A, B, empty, B, groups start at the first and third page only, because
                // the empty page and the repeated B continue the group.
                if (!String.IsNullOrWhiteSpace(customValueString) && !customValueString.Equals(_lastCustomValue))
                {
                    detectedSequence = START_SEQUENCE;
                    _lastCustomValue = customValueString;
                }
            }

            return detectedSequence;
        }

        private string CheckPageAndSetSequenceart(MIVONEXPage page, DocBuilderInfo DocBuilderInfo)
        {
            var sequenceArt = string.Empty;

            // Skipped hidden pages still join the current group through the default branch, so
            // they count toward PageNumberPerDocument.
            if (_ActivityConfiguration.IgnoreHiddenPages && !page.IsVisibile)
            {
                return sequenceArt;
            }

            var startPage = _ActivityConfiguration.StartPageIndex;
            startPage = startPage <= 0 ? 1 : startPage;
            if (page.PageIndex >= startPage - 1)
            {
                // With PageNumberPerDocument 2, pages 0 and 1 fill the first group, and page 2
                // starts the next because the group already holds two mappings. A value of 0 or
                // less makes every checked page start a group.
                if (DocBuilderInfo == null || DocBuilderInfo.SplitDataPageMappingList.Count >= _ActivityConfiguration.AdvancedSettings.PageNumberPerDocument)
                {
                    if (!string.IsNullOrWhiteSpace(_ActivityConfiguration.AdvancedSettings.SequenceCustomValue))
                    {
                        page.AddCustomValue(_ActivityConfiguration.AdvancedSettings.SequenceCustomValue, _ActivityConfiguration.AdvancedSettings.SequenceStaticValue, false);
                    }
                    sequenceArt = START_SEQUENCE;
                }
            }

            return sequenceArt;
        }

        private bool AssignDetectedSequenceToDocBuilderInfo(MIVONEXPage page, string sequenceArt, bool visible = true)
        {
            bool cancelPageFound = false;
            // ToUpper lets lowercase markers such as "start" match; an empty marker falls through
            // to the default branch.
            switch (sequenceArt.ToUpper())
            {
                case START_SEQUENCE:
                    StartNewSequence(page, sequenceArt, visible);
                    break;

                case END_SEQUENCE:
                    //letzte Albumseite -> diese noch ergänzen, anchliessend Docbuilder fertig & zur Liste zufügen
                    AddPageInfoToDocBuilder(page, sequenceArt, false, visible);
                    // The group is closed including this page, and the new group stays empty until
                    // the next page, which the flag makes its first page.
                    if (_DocBuilderInfo != null)
                    {
                        _DictDocBuilder.Add(_DocBuilderInfo, _PageListInDocBuilderInfo);
                    }
                    _DocBuilderInfo = new DocBuilderInfo();
                    _PageListInDocBuilderInfo = new List<MIVONEXPage>();
                    _EndPositionDetected = true;
                    break;

                case CONTINUE_SEQUENCE:
                    //Albumseite 2... 
                    CreateNewDocBuilderInfoForCurrentPage(page, sequenceArt, visible);
                    break;

                case CANCEL_SEQUENCE:
                    //neuer Docbuilder, weil Separatorseite
                    StartNewSequence(page, sequenceArt, visible);
                    // Unlike START, CANCEL also reports the page to the caller through the return
                    // value.
                    cancelPageFound = true;
                    break;

                default:
                    //weder top noch sub Erkennung war erfolgreich, dann ist es weiterhin Albumseite 2...
                    CreateNewDocBuilderInfoForCurrentPage(page, sequenceArt, visible);
                    break;
            }
            return cancelPageFound;
        }

        private void StartNewSequence(MIVONEXPage page, string sequenceArt, bool visible)
        {
            //neue Kapsel -> neuer Docbuilder
            if (_DocBuilderInfo != null && _PageListInDocBuilderInfo.Count > 0)
            {
                _DictDocBuilder.Add(_DocBuilderInfo, _PageListInDocBuilderInfo);
            }
            _EndPositionDetected = false;
            _DocBuilderInfo = new DocBuilderInfo();
            _PageListInDocBuilderInfo = new List<MIVONEXPage>();
            AddPageInfoToDocBuilder(page, sequenceArt, true, visible);
        }

        private void CreateNewDocBuilderInfoForCurrentPage(MIVONEXPage page, string sequenceArt, bool visible)
        {
            if (_EndPositionDetected)
            {
                _EndPositionDetected = false;
                AddPageInfoToDocBuilder(page, sequenceArt, true, visible);
            }
            else
            {
                AddPageInfoToDocBuilder(page, sequenceArt, false, visible);
            }
        }

        /// <summary>
        /// erkennt ob die aktuelle Seite als Seperator dient
        /// </summary>
        /// <param name="page"></param>
        /// <returns></returns>
        private string CheckSeparator(MIVONEXPage page, out bool visible)
        {
            var sequenceArt = string.Empty;
            //Startseite suchen
            var startPage = _ActivityConfiguration.StartPageIndex;
            startPage = startPage <= 0 ? 1 : startPage;
            visible = true;

            if (page.PageIndex >= startPage - 1)
            {
                // Separator sets are tried in their configured order. The first set whose custom
                // value is non-empty and whose condition yields a marker wins, and later sets are
                // not checked.
                foreach (SeparatorSet separatorSet in _ActivityConfiguration.AdvancedSettings.SeparatorsetList)
                {
                    var customValueString = ConversionHelper.GetCustomValue(page, separatorSet.CustomValueName);

                    if (!string.IsNullOrWhiteSpace(customValueString))
                    {
                        var sequence = ConversionHelper.CheckSeparationCondition(page, customValueString, separatorSet);
                        sequenceArt = string.IsNullOrWhiteSpace(sequenceArt) ? sequence : sequenceArt;

                        // A set whose value is non-empty but yields no marker leaves visible true,
                        // so only the winning set's Hidden flag counts.
                        visible = separatorSet.Hidden && !string.IsNullOrWhiteSpace(sequenceArt) ? false : true;
                        if (!string.IsNullOrWhiteSpace(sequenceArt))
                        {
                            break;
                        }
                    }
                }
            }

            return sequenceArt;
        }

        private int AssignDocumentLevelFromHierarchySet(MIVONEXPage page)
        {
            // Outside hierarchy-only mode the default target is one level below the source, so an
            // owner at level 2 gives 3. Each matching level set then overrides this, and the last
            // match in list order wins; a matching set with level 1 makes the result 1.
            var sourceDocumentLevel = OLDSTGHelper.GetLevel(page.OwnerDocument);
            if (!_ActivityConfiguration.CreateDocumentHierarchyOnly)
            {
                _DocBuilderInfo.SourceDocumentLevel = sourceDocumentLevel;
                sourceDocumentLevel++; //eine Ebene tiefer legen, da wir neu sortieren wollen.
            }

            foreach (HierarchicalLevel level in _ActivityConfiguration.AdvancedSettings.HierarchicalLevelSetList)
            {
                if (_ActivityConfiguration.AdvancedSettings.HierarchyWithDocType)
                {
                    if (level.DocumentTypeName.Equals(_DocBuilderInfo.DocumentType))
                    {
                        _DocBuilderInfo.TargetDocumentLevel = (int)level.DocumentLevel;
                        sourceDocumentLevel = (int)level.DocumentLevel;
                    }
                }
                else
                {
                    var customValueString = ConversionHelper.GetCustomValue(page, level.CustomValueName);
                    // Regex.IsMatch is unanchored, so the pattern matches anywhere in the value
                    // unless it has its own anchors.
                    if (!string.IsNullOrWhiteSpace(customValueString) && Regex.IsMatch(customValueString, level.CustomValuePattern))
                    {
                        _DocBuilderInfo.TargetDocumentLevel = (int)level.DocumentLevel;
                        sourceDocumentLevel = (int)level.DocumentLevel;
                    }
                }
            }

            return sourceDocumentLevel;
        }

        private List<SplitDataIndexField> AssignCustomValuesToIndexFields(MIVONEXPage page)
        {
            var splitDataIndexFieldList = new List<SplitDataIndexField>();
            // Adds one index field per configured set whose custom value is present on the page;
            // sets with empty values add nothing, so the list may be empty.
            foreach (DoucmentIndexDataSet documentIndexDataSet in _ActivityConfiguration.AdvancedSettings.DoucmentIndexDataSetList)
            {
                var customValueString = ConversionHelper.GetCustomValue(page, documentIndexDataSet.CustomValueName);
                if (!string.IsNullOrWhiteSpace(customValueString))
                {
                    var confidence = _mivoNexHelper.checkCustomValueWithConfidenceSuffix(page, documentIndexDataSet.CustomValueName);
                    splitDataIndexFieldList.Add(new SplitDataIndexField() { Name = documentIndexDataSet.IndexFieldName, Value = customValueString, Confidence = confidence });
                }
            }

            return splitDataIndexFieldList;
        }
    }
}
