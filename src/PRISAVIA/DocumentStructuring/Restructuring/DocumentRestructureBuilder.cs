/*
 * Turns configuration into a list of pending restructure actions by walking the document tree
 * recursively. The caller gives the starting level and each child is one level deeper.
 * DoProcessLevel decides per level whether a document's pages are examined, but children are
 * descended into either way. One pass splits pages into new child documents using START
 * separators, another assigns at most one document type per document, and a third assigns index
 * fields from page custom values. Each public method returns a fresh DocumentRestructurer whose
 * actions take effect only when its DoRestructure runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using PRISAVIA.DocumentStructuring.Restructuring.Actions;
using PRISAVIA.DocumentStructuring.Restructuring.Actions.Document;
using PRISAVIA.DocumentStructuring.Restructuring.Actions.Page;
using MIVONEX.RT.API.Document;

namespace PRISAVIA.DocumentStructuring.Restructuring
{
    public class DocumentRestructureBuilder
    {
        /// <summary>
        /// Only separators whose Sequence is exactly "START" can open a new child document; other
        /// values are ignored by the split pass.
        /// </summary>
        private const string START_SEQUENCE = "START";

        private DocumentStructuringConfig _activityConfiguration;

        public DocumentRestructureBuilder(DocumentStructuringConfig activityConfiguration)
        {
            _activityConfiguration = activityConfiguration;
        }

        /// <summary>
        /// startingDocumentLevel is the level number given to documentToRestructure itself. With
        /// EachLevels and CreateStructureOnlyAtSameLevel set, passing 0 leaves that document's own
        /// pages without actions.
        /// </summary>
        public DocumentRestructurer BuildRestructureActions(MIVONEXDocument documentToRestructure, int startingDocumentLevel)
        {
            var restructureDefinition = new DocumentRestructurer();

            this.InternalBuildRestructureActions(documentToRestructure, startingDocumentLevel, ref restructureDefinition);

            return restructureDefinition;
        }

        /// <summary>
        /// Pages whose IDs are in skippedPagesGuids are left out of the type search; the
        /// index-field pass below uses the list the same way.
        /// </summary>
        public DocumentRestructurer BuildActionsForDocumentTypes(MIVONEXDocument documentToRestructure, int startingDocumentLevel, List<Guid> skippedPagesGuids)
        {
            var restructureDefinition = new DocumentRestructurer();

            this.InternalBuildActionsForDocumentTypes(documentToRestructure, startingDocumentLevel, skippedPagesGuids, ref restructureDefinition);

            return restructureDefinition;
        }

        public DocumentRestructurer BuildActionsForIndexFields(MIVONEXDocument documentToRestructure, int startingDocumentLevel, List<Guid> skippedPagesGuids)
        {
            var restructureDefinition = new DocumentRestructurer();

            this.InternalBuildActionsForIndexFields(documentToRestructure, startingDocumentLevel, skippedPagesGuids, ref restructureDefinition);

            return restructureDefinition;
        }

        private void InternalBuildActionsForIndexFields(MIVONEXDocument documentToRestructure, int documentLevel, List<Guid> skippedPagesGuids, ref DocumentRestructurer restructureDefinition)
        {
            var processLevel = DoProcessLevel(documentLevel);
            if (processLevel)
            {
                // Field names already assigned for this document; the list starts empty for every
                // document, so a child can receive the same field again.
                var index_fields_already_added = new List<string>();
                for (int i = 0; i < documentToRestructure.Pages.Count; i++)
                {
                    var page = documentToRestructure.Pages[i];

                    if (skippedPagesGuids.Contains(page.ID))
                    {
                        continue;
                    }

                    foreach (var indexFieldInfo in _activityConfiguration.AdvancedSettings.DoucmentIndexDataSetList)
                    {
                        // The check is by index field name, so the first page that supplies a
                        // field wins, e.g. a field found on page 1 is not assigned again from page
                        // 3.
                        if (index_fields_already_added.Contains(indexFieldInfo.IndexFieldName)) // pagew with multiple customValues over indexFieldsPart should only create on index field.
                        { continue; }

                        // look if any custom value matches one of the index field lookups
                        var foundCustomValue = page.CustomValues.Where(cv => cv.Key == indexFieldInfo.CustomValueName).FirstOrDefault();
                        // Only the first custom value with the configured key on a page is used,
                        // and its raw text goes into the action unchanged.
                        if (foundCustomValue != null)
                        {
                            restructureDefinition.AddAction(new AssignIndexField(documentToRestructure, indexFieldInfo.IndexFieldName, foundCustomValue.Value));
                            // restrict count of index fields which will be created from same page
                            index_fields_already_added.Add(indexFieldInfo.IndexFieldName);
                        }
                    }
                }
            }
            // Children are visited whether or not this level was processed, each one level deeper.
            foreach (var child in documentToRestructure.ChildDocuments)
            {
                this.InternalBuildActionsForIndexFields(child, documentLevel + 1, skippedPagesGuids, ref restructureDefinition);
            }
        }

        private void InternalBuildActionsForDocumentTypes(MIVONEXDocument documentToRestructure, int documentLevel, List<Guid> skippedPagesGuids, ref DocumentRestructurer restructureDefinition)
        {
            var processLevel = DoProcessLevel(documentLevel);
            if (processLevel)
            {
                // Once a type is found, no further pages are scanned, so each document gets at
                // most one AssignDocumentType action.
                bool froundValue = false;
                for (int i = 0; i < documentToRestructure.Pages.Count && !froundValue; i++)
                {
                    var page = documentToRestructure.Pages[i];

                    if (skippedPagesGuids.Contains(page.ID))
                    {
                        continue;
                    }

                    // Within a page the configured entries are tried in order, so an earlier entry
                    // takes precedence; a key that is present but fails its pattern moves on to
                    // the next entry.
                    foreach (var documentTypeInfo in _activityConfiguration.AdvancedSettings.DoucmentTypeSetList)
                    {
                        // search only for the first matching custom value - can only be one, because only one page can determine the child document type
                        var foundCustomValue = page.CustomValues.Where(cv => cv.Key == documentTypeInfo.CustomValueName).FirstOrDefault();
                        if (foundCustomValue != null)
                        {
                            // Set documenttype only if the pattern matches
                            var regExSearch = new Regex(documentTypeInfo.CustomValuePattern);

                            // IsMatch is unanchored, so the pattern "INV" matches "XINV01". An
                            // invalid pattern makes the Regex constructor above throw
                            // ArgumentException.
                            if (regExSearch.IsMatch(foundCustomValue.Value))
                            {
                                restructureDefinition.AddAction(new AssignDocumentType(documentToRestructure, documentTypeInfo.DocumentTypeName));
                                froundValue = true;
                                break;
                            }
                        }
                    }
                }
            }

            foreach(var child in documentToRestructure.ChildDocuments)
            {
                InternalBuildActionsForDocumentTypes(child, documentLevel + 1, skippedPagesGuids, ref restructureDefinition);
            }
        }

        /// <summary>
        /// EachLevels processes every level, Rootlevel only level 0, LevelN only level N, and any
        /// other setting none. CreateStructureOnlyAtSameLevel removes level 0 from EachLevels and
        /// leaves Rootlevel with no level at all.
        /// </summary>
        private bool DoProcessLevel(int documentLevel)
        {
            switch(_activityConfiguration.InputDocLevel)
            {
                case InputDocLevel.EachLevels:

                    if (documentLevel == 0 && _activityConfiguration.AdvancedSettings.CreateStructureOnlyAtSameLevel)
                    {
                        return false;
                    }
                    return true;
                case InputDocLevel.Rootlevel:
                    if(documentLevel == 0 && _activityConfiguration.AdvancedSettings.CreateStructureOnlyAtSameLevel)
                    {
                        return false;
                    }
                    return documentLevel == 0;
                case InputDocLevel.Level1:
                    return documentLevel == 1;

                case InputDocLevel.Level2:
                    return documentLevel == 2;

                case InputDocLevel.Level3:
                    return documentLevel == 3;

                case InputDocLevel.Level4:
                    return documentLevel == 4;

                case InputDocLevel.Level5:
                    return documentLevel == 5;

                case InputDocLevel.Level6:
                    return documentLevel == 6;

                case InputDocLevel.Level7:
                    return documentLevel == 7;

                case InputDocLevel.Level8:
                    return documentLevel == 8;

                case InputDocLevel.Level9:
                    return documentLevel == 9;

                default:
                    return false;                
            }
        }
        private bool DoSkipPage(MIVONEXPage page)
        {
            // Hidden pages are skipped only when IgnoreHiddenPages is set.
            if (_activityConfiguration.IgnoreHiddenPages && !page.IsVisibile)
            {
                return true;
            }

            // With StartPageIndex 3, pages with PageIndex 0 and 1 are skipped and PageIndex 2
            // onward is kept.
            if (page.PageIndex < (_activityConfiguration.StartPageIndex - 1))
            {
                return true;
            }

            return false;
        }

        private void InternalBuildRestructureActions(MIVONEXDocument documentToRestructure, int documentLevel, ref DocumentRestructurer restructureDefinition)
        {
            var processLevel = DoProcessLevel(documentLevel);
            if (processLevel)
            {
                MIVONEXDocument currentDocument = documentToRestructure;
                // Pages before the first separator are produced by DuplicateActionOnSameDocument
                // of this NOPPage, so they follow its kind of action.
                BasePageAction currentPageActionPart = new NOPPage(null, documentToRestructure);
                // Position of the next page inside currentDocument; it restarts at 0 whenever a
                // new child document begins.
                int currentPageIndex = 0;

                for (int i = 0; i < documentToRestructure.Pages.Count; i++)
                {
                    var page = documentToRestructure.Pages[i];
                    if (DoSkipPage(page))
                    {
                        // A skipped page still gets a SkipPage action, and it does not advance
                        // currentPageIndex.
                        var skipAction = new SkipPage(page, documentToRestructure);
                        restructureDefinition.AddAction(skipAction);
                        continue;
                    }

                    bool startNewChildDocument = false;
                    // Every separator is checked; one match is enough, and further matches change
                    // nothing.
                    foreach (var separator in _activityConfiguration.AdvancedSettings.SeparatorsetList)
                    {
                        var foundCustomValue = page.CustomValues.Where(cv => cv.Key == separator.CustomValueName).FirstOrDefault();
                        if (foundCustomValue != null)
                        {
                            if (separator.Sequence == START_SEQUENCE)
                            {
                                switch (separator.SeparatorAction)
                                {
                                    // EqualWithRegEx starts a document when the value matches the
                                    // pattern, NotEqualWithRegEx when it does not; other separator
                                    // actions never start one.
                                    case SeparatorAction.EqualWithRegEx:
                                        if (Regex.IsMatch(foundCustomValue.Value, separator.CustomValuePattern))
                                        {
                                            startNewChildDocument = true;
                                        }
                                        break;
                                    case SeparatorAction.NotEqualWithRegEx:
                                        if (!Regex.IsMatch(foundCustomValue.Value, separator.CustomValuePattern))
                                        {
                                            startNewChildDocument = true;
                                        }
                                        break;
                                }
                            }
                        }
                    }

                    // i counts every page in the loop, skipped ones included. A separator on the
                    // very first page never splits, while one on the second page does even if the
                    // first page was skipped.
                    if (startNewChildDocument && i > 0)
                    {
                        // The new document object is handed to CloneDocument together with
                        // currentDocument, and to the MovePage action, so the following pages of
                        // this run target it.
                        var targetDocument = new MIVONEXDocument();
                        restructureDefinition.AddAction(new CloneDocument(documentToRestructure, currentDocument, targetDocument));

                        // Example: with a separator on page 2 of five, pages 0 and 1 get indexes 0
                        // and 1, page 2 moves to the new document at index 0, and pages 3 and 4
                        // follow at 1 and 2.
                        currentPageIndex = 0;
                        var pageActionPart = new MovePage(page, documentToRestructure, targetDocument, currentPageIndex);
                        restructureDefinition.AddAction(pageActionPart);

                        currentPageActionPart = pageActionPart;
                        currentDocument = targetDocument;
                    }
                    else
                    {
                        // A page without a separator continues the last page action on its target
                        // at the next index.
                        var pageActionPart = currentPageActionPart.DuplicateActionOnSameDocument(page, currentPageIndex);
                        restructureDefinition.AddAction(pageActionPart);

                        currentPageActionPart = pageActionPart;
                    }

                    currentPageIndex++;

                }
            }

            // Children are handled after this document's pages, so a parent's actions are listed,
            // and later run, before those of its children.
            foreach (var child in documentToRestructure.ChildDocuments)
            {
                InternalBuildRestructureActions(child, documentLevel + 1, ref restructureDefinition);
            }
        }
    }
}
