/*
 * Finds named rectangular zones on document pages by recognising each page's layout with a trained
 * layout classifier, then turning that layout's stored zones into content locator matches on the
 * words they cover. Train maps document-type entities and fields to zone names and collects zone
 * rectangles from the training documents. It groups the training pages into layout clusters,
 * trains the classifier, and keeps one LayoutPage per cluster. Extraction classifies each usable
 * page and then looks up the LayoutPage for the classification ID. It scales that page's
 * millimetre zones to pixels and assigns the words of the overlapping text line to each zone. Save
 * and Load write and read the zone definitions, the settings, the layout pages and the serialized
 * classifier, in that order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;

using Alnonex.Taldetro;
using Alnonex.Taldetro.Classification;
using Alnonex.Taldetro.Classification.Layout;

namespace Alnonex.Gavia
{
    /// <summary>
    /// This locator is able to find locations based on zones learned from training documents.
    /// </summary>
    public class ZoneLocator : IContentLocatorMethod, IMethodStorage, IDisposable
    {
        /// <summary>
        /// Starts with no zones, zone registration off and no trained classifier; until Train or
        /// Load creates _clsProject, extraction returns without doing anything.
        /// </summary>
        public ZoneLocator()
        {
            // The editable collection stays private; callers see it only through the read-only
            // wrapper, so zones change only through AddZone, RemoveZone, RenameZone, MoveZone,
            // InitializeSubfields and project change events.
            _zoneDefinitions = new ObservableCollection<ZoneDefinition>();
            _readOnlyZoneDefinitions = new ReadOnlyObservableCollection<ZoneDefinition>(_zoneDefinitions);

            _applyZoneRegistration = false;
            // The minimum classifier confidence a page needs at extraction, and the absolute
            // threshold of the classification module; 0.7 accepts a page classified at 0.72 and
            // rejects one at 0.65.
            _classificationThreshold = 0.7;
            // A stricter confidence used only while training clusters pages in pass 1, so that a
            // page joins an existing cluster only when its layout is very close to that cluster.
            _clusteringThreshold = 0.9;
        }

        /// <summary>
        /// Only the classification project is released here, and only when called from Dispose; a
        /// later Train or Load builds a new one.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && _clsProject != null)
            {
                _clsProject.Dispose();
                _clsProject = null;
            }
        }

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            // Dispose(bool) already frees the classifier, so a finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Public static properties

        /// <summary>
        /// The same name that Register uses for the factory and that each match stores as its
        /// LocatorMethod.
        /// </summary>
        public static string LocatorMethodName
        {
            get { return _zoneLocatorMethodName; }
        }

        #endregion


        #region IContentLocatorMethod and IMethodStorage Interfaces

        public string MethodName
        {
            get { return _zoneLocatorMethodName; }
        }

        public string DisplayName
        {
            get { return _zoneLocatorDisplayName; }
        }


        /// <summary>
        /// The format version written by Save; Load accepts versions 1 to 4 and reads only the
        /// fields that each version contains.
        /// </summary>
        public int StorageVersion
        {
            get { return _version; }
        }

        /// <summary>
        /// The owner setters cast without checks, so passing an object of another type throws
        /// InvalidCastException.
        /// </summary>
        public void SetOwnerProject(object ownerProject)
        {
            _ownerProject = (Project)ownerProject;
        }

        public void SetOwnerDocumentType(object ownerDocumentType)
        {
            _ownerDocumentType = (DocumentType)ownerDocumentType;
        }

        public void SetOwnerContentLocator(object ownerContentLocator)
        {
            _ownerContentLocator = (ContentLocator)ownerContentLocator;
        }


        /// <summary>
        /// With a null subfield the whole page set is extracted; when a single subfield is named,
        /// nothing is extracted.
        /// </summary>
        public void ExtractForTest(Document document, string subfieldToTest)
        {
            if (subfieldToTest == null)
                Extract(document);
        }
        public void Extract(Document document)
        {
            this.InternalExtract(document);
        }


        /// <summary>
        /// Training builds several name maps from the owner document type, collects trained zones
        /// per page, and clusters pages in two classifier passes. It then records conflicts in the
        /// training documents. Each early return names the first step that found nothing or was
        /// cancelled. The owner document type and content locator must be set first, because the
        /// first loop reads both without a null check.
        /// </summary>
        public TrainingResult Train(IList<Document> trainingDocuments, IList<Document> trainingSnippets, TrainingProgressCallback progressCallback)
        {
            // Keys are either plain entity names or "GroupEntity.InputSource" names; values are
            // the zone names that the entities are sourced from.
            var mappedEntities = new Dictionary<string, string>();  // entity name, zone name
            var mappedGroups = new HashSet<string>();
            foreach (EntityType ent in _ownerDocumentType.Entities)
            {
                // An entity counts only when it is not grouped, is sourced from this locator, and
                // names a subfield that is one of this locator's zones; for example an entity
                // sourced from "Zones.Total" maps to zone "Total" when such a zone exists.
                if (!ent.IsGroupedEntity && ent.SourceLocatorName == _ownerContentLocator.Name && !string.IsNullOrEmpty(ent.SourceSubField))
                {
                    if (this.ContainsZoneName(ent.SourceSubField))
                    {
                        // Dictionary.Add throws on a duplicate key, so two entity types with the
                        // same name would stop training here.
                        mappedEntities.Add(ent.Name, ent.SourceSubField);
                    }
                }
            }
            // This second pass needs the first one to be complete, because a group input source
            // maps to a zone only through an entity already in the map.
            foreach (EntityType ent in _ownerDocumentType.Entities)
            {
                if (ent.IsGroupedEntity)
                {
                    foreach (EntityGroupInputSource eg in ent.EntityGroupInputSources)
                    {
                        foreach (FieldResultMapping infragmap in eg.FieldResultMappings)
                        {
                            if (mappedEntities.ContainsKey(infragmap.EntityTypeName))
                            {
                                string zoneName = mappedEntities[infragmap.EntityTypeName];
                                // For group "Lines" whose input source "Amount" reads entity
                                // "AmountEntity" mapped to zone "Amt", this adds "Lines.Amount" →
                                // "Amt".
                                mappedEntities.Add(string.Format("{0}.{1}", ent.Name, eg.Name), zoneName);
                                // mappedGroups records that the group has at least one zone-backed
                                // input, so fields built on that group are treated as block fields
                                // below.
                                mappedGroups.Add(ent.Name);
                            }
                        }
                    }
                }
            }
            // The type has no entity backed by one of this locator's zones, so there is nothing to
            // train.
            if (mappedEntities.Count == 0)
                return TrainingResult.NoEntity;

            // Keys are either a plain field name or "Field.Subfield" for block fields;
            // mappedSubfields holds the names of block fields with at least one mapped subfield.
            var subfieldMappedEntities = new Dictionary<string, string>();  // field/subfield, zone name
            var mappedSubfields = new HashSet<string>();
            foreach (FieldType field in _ownerDocumentType.Fields)
            {
                foreach (FieldResultMapping fieldmap in field.FieldResultMappings)
                {
                    if (mappedEntities.ContainsKey(fieldmap.EntityTypeName))
                    {
                        // A plain field takes the zone of the entity that it maps; Dictionary.Add
                        // throws when one field has two mappings to zone-backed entities.
                        subfieldMappedEntities.Add(field.Name, mappedEntities[fieldmap.EntityTypeName]);
                    }
                    else if (mappedGroups.Contains(fieldmap.EntityTypeName))
                    {
                        // block field
                        foreach (SubfieldType subfield in field.SubFields)
                        {
                            // A subfield of a block field is looked up through the group key built
                            // earlier; for example field "Items" on group "Lines" with subfield
                            // "Amount" checks "Lines.Amount" and stores "Items.Amount".
                            string key = string.Format("{0}.{1}", fieldmap.EntityTypeName, subfield.Name);
                            if (mappedEntities.ContainsKey(key))
                            {
                                subfieldMappedEntities.Add(string.Format("{0}.{1}", field.Name, subfield.Name), mappedEntities[key]);
                                mappedSubfields.Add(field.Name);
                            }
                        }
                    }
                }
            }
            if (subfieldMappedEntities.Count == 0)
                return TrainingResult.NoField;


            // Create trained locations in PageLimitHelper
            var pageHits = this.CreatePagesHits(trainingDocuments, subfieldMappedEntities, mappedSubfields, mappedEntities);
            // Automatic page limits are derived from the pages where trained zones occur;
            // CreatePagesHits returns an empty list unless the locator uses automatic page
            // limitation.
            PageLimitHelper.SetAutomaticPageLimits(_ownerContentLocator, pageHits);
            // Each training document's trained locations are reported against the page limits.
            foreach (Document trainingDoc in trainingDocuments)
            {
                List<EntityLocation> entityLocations = GetTrainedLocationsFromDocument(trainingDoc, subfieldMappedEntities, mappedSubfields, mappedEntities);
                PageLimitHelper.ReportConflictsZoneMode(_ownerContentLocator, trainingDoc, entityLocations);
            }

            // Filled by MergeTrainingZones during cluster merging and read later by
            // CreateConflictInformation, where the details for each training document are looked
            // up by that document's index.
            ZoneConflictInfos zoneConflictInfos = new ZoneConflictInfos();

            // Each trained page holds the zones of one page of one training document, after page
            // limitation has removed zones on the excluded pages.
            var trainedLayoutPages = GetTraininedPages(trainingDocuments, subfieldMappedEntities, mappedSubfields, mappedEntities);
            if (trainedLayoutPages.Count == 0)
            {
                return TrainingResult.NoTrainedWords;
            }

            TrainingResult trainResult;


            // Pass 1 builds a fresh classifier and sorts the pages into clusters using the
            // stricter clustering threshold.
            var clusters1 = this.TrainDocuments_Pass1(trainedLayoutPages, progressCallback, out trainResult);
            if (trainResult != TrainingResult.Ok)
            {
                return trainResult;
            }

            // The clusters are merged using the extraction threshold, and zone conflicts found
            // while merging are recorded for the conflict step.
            FormsRegistration.MergeTrainingZones(clusters1, _classificationThreshold, zoneConflictInfos);

            // Pass 2 replaces the pass 1 classifier with one trained on the merged clusters and
            // fills _layoutPages; the page count is used only for progress reporting.
            trainResult = this.TrainDocuments_Pass2(clusters1, trainedLayoutPages.Count, progressCallback);
            if (trainResult != TrainingResult.Ok)
            {
                return trainResult;
            }


            trainResult = this.CreateConflictInformation(trainingDocuments, zoneConflictInfos, progressCallback);

            if (trainResult != TrainingResult.Ok)
            {
                return trainResult;
            }

            return TrainingResult.Ok;
        }


        /// <summary>
        /// The stream layout is the properties block, then, only when a classifier exists, the
        /// layout pages and a length-prefixed byte block holding the classifier project; Load reads
        /// back in the same order.
        /// </summary>
        public void Save(Stream outputStream)
        {
            if (outputStream == null)
                throw new ArgumentNullException("outputStream");

            // The properties carry the isTrained flag, which tells Load whether the two trained
            // sections follow.
            InternalSaveProperties(outputStream);

            if (_clsProject != null)
            {
                // Save layout consistent pages
                this.InternalSaveLayoutPages(outputStream);

                // Save classification project
                byte[] projectBytes;
                // The classifier is first serialized into memory so its exact length can be
                // written ahead of the bytes, letting Load read exactly that many bytes.
                using (MemoryStream mem = new MemoryStream())
                {
                    _clsProject.Save(mem);
                    projectBytes = mem.ToArray();
                }

                // The writers are created with the leave-open argument set to true, so each
                // section writer can be disposed without closing the caller's stream.
                using (var writer = new NCBinaryWriter(outputStream, Encoding.UTF8, true))
                {
                    // Write Bytes
                    int length = projectBytes.Length;
                    writer.Write(length);
                    writer.Write(projectBytes);
                }
            }
        }

        /// <summary>
        /// The page count is written ahead of the pages; each page writes itself and is read back
        /// by the LayoutPage constructor that takes a reader and a version.
        /// </summary>
        private void InternalSaveLayoutPages(Stream outputStream)
        {
            using (var writer = new NCBinaryWriter(outputStream, Encoding.UTF8, true))
            {
                // Save calls this only when a classifier exists; _layoutPages is created together
                // with the classifier in InitializeClassificationProject, so it is set at that
                // point.
                int count = _layoutPages.Count;
                writer.Write(count);

                foreach (LayoutPage layoutPage in _layoutPages)
                {
                    layoutPage.Save(writer);
                }
            }
        }

        /// <summary>
        /// The fields are written in a fixed order: magic header, version, zone count and zones,
        /// isTrained, zone registration flag, classification threshold, train-with-project flag.
        /// InternalLoadProperties depends on that order.
        /// </summary>
        private void InternalSaveProperties(Stream stream)
        {
            using (var writer = new NCBinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(_magicHeader);
                writer.Write(_version);

                int count = _zoneDefinitions.Count;
                writer.Write(count);
                foreach (ZoneDefinition zd in _zoneDefinitions)
                {
                    zd.Save(writer);
                }

                // Remember if we were trained
                bool isTrained = false;
                // The trained state is not stored separately; it is derived from whether a
                // classifier project exists.
                if (_clsProject != null)
                {
                    isTrained = true;
                }
                writer.Write(isTrained);

                writer.Write(_applyZoneRegistration);
                writer.Write(_classificationThreshold);
                writer.Write(_trainWithProject);
            }
        }

        /// <summary>
        /// Properties are read first; the layout pages and classifier are read only when the stored
        /// flag says the locator was trained. Data of version 1 never has the flag, so it loads as
        /// untrained.
        /// </summary>
        public void Load(Stream inputStream)
        {
            if (inputStream == null)
                throw new ArgumentNullException("inputStream");

            bool isTrained;
            // The version returned from the header is passed on so that each layout page can read
            // the format that matches its version.
            int version = InternalLoadProperties(inputStream, out isTrained);
            if (isTrained)
            {
                InternalLoadLayoutPages(inputStream, version);
                InternalLoadClassifier(inputStream);
            }
        }

        /// <summary>
        /// The list is replaced rather than appended to, so after loading, the indices of
        /// _layoutPages match the stored classification IDs minus one.
        /// </summary>
        private void InternalLoadLayoutPages(Stream inputStream, int version)
        {
            using (var reader = new NCBinaryReader(inputStream, Encoding.UTF8, true))
            {
                int pagesCount = reader.ReadInt32();
                _layoutPages = new List<LayoutPage>(pagesCount);

                for (int i = 0; i < pagesCount; i++)
                {
                    LayoutPage lp = new LayoutPage(reader, version);
                    _layoutPages.Add(lp);
                }
            }
        }

        /// <summary>
        /// A new classifier project replaces any reference held in _clsProject, and the saved bytes
        /// are loaded into it.
        /// </summary>
        private void InternalLoadClassifier(Stream inputStream)
        {
            _clsProject = new Taldetro.Classification.Project();

            byte[] data;
            // The byte block is read as an Int32 length followed by that many bytes, which mirrors
            // what Save writes.
            using (var reader = new NCBinaryReader(inputStream))
            {
                // Bytes
                int length = reader.ReadInt32();
                data = reader.ReadBytes(length);
            }
            using (MemoryStream mem = new MemoryStream(data))
            {
                _clsProject.Load(mem);
            }

            // A loaded project gets the same feature license registration as a newly created one
            // before it is used for classification.
            this.ActiviateClassifierLicense(_clsProject);
        }


        /// <summary>
        /// Reads the fields that Save wrote first. Fields added in later versions are read only
        /// when the stored version has them. Older data keeps the defaults set in the constructor,
        /// for example a threshold of 0.7 for version 2.
        /// </summary>
        private int InternalLoadProperties(Stream stream, out bool isTrained)
        {
            isTrained = false;
            int version;

            using (var reader = new NCBinaryReader(stream, Encoding.UTF8, true))
            {
                // A stream that does not start with this locator's header is rejected before
                // anything else is read.
                uint magicHeader = reader.ReadUInt32();
                if (magicHeader != _magicHeader)
                {
                    throw new InvalidDataException(string.Format("Wrong data header ({0}) for zone locator detected.", magicHeader));
                }

                version = reader.ReadInt32();
                // Only versions 1 to 4 are readable; a version above the current _version of 4 is
                // rejected instead of being misread.
                if (version < 1 || version > 4)
                {
                    throw new InvalidDataException(string.Format("Invalid version ({0}) for zone locator detected.", version));
                }

                // Each zone definition reads itself with the stored version, so older zone records
                // still load.
                int zoneCount = reader.ReadInt32();
                for (int i = 0; i < zoneCount; i++)
                {
                    ZoneDefinition zd = new ZoneDefinition(reader, version);
                    _zoneDefinitions.Add(zd);
                }

                // isTrained stays false for version 1, so Load skips the trained sections.
                if (version > 1)
                {
                    isTrained = reader.ReadBoolean();
                }

                // Versions 3 and later add the zone registration flag and the classification
                // threshold.
                if (version > 2)
                {
                    _applyZoneRegistration = reader.ReadBoolean();
                    _classificationThreshold = reader.ReadDouble();
                }

                // Version 4 adds the train-with-project flag.
                if (version > 3)
                {
                    _trainWithProject = reader.ReadBoolean();
                }
            }
            return version;
        }


        #region Public API for Zone properties UI

        #region Subfields API

        /// <summary>
        /// Builds a new list in zone order on each call, so changing the returned list does not
        /// change the zones.
        /// </summary>
        public List<string> Subfields
        {
            get
            {
                List<string> result = new List<string>();
                foreach (ZoneDefinition zd in _zoneDefinitions)
                {
                    result.Add(zd.Name);
                }
                return result;
            }
        }

        /// <summary>
        /// Replaces all zones with new, untrained definitions in the given order; the names are not
        /// trimmed and duplicates are not checked.
        /// </summary>
        public void InitializeSubfields(IList<string> subfields)
        {
            if (subfields == null)
            {
                throw new ArgumentNullException();
            }

            _zoneDefinitions.Clear();
            foreach (string name in subfields)
            {
                _zoneDefinitions.Add(new ZoneDefinition(name));
            }
        }

        #endregion

        /// <summary>
        /// The locator exposes its zones as subfields, but does not support field groups.
        /// </summary>
        public bool SupportsSubfields
        {
            get { return true; }
        }

        public bool SupportsFieldGroups
        {
            get { return false; }
        }

        public bool SupportFieldGroupsInSubfield(string subfieldName)
        {
            return false;
        }

        public List<string> GetSubfieldFieldGroup(string subfieldName)
        {
            return null;
        }

        public bool SupportsTraining
        {
            get { return true; }
        }


        /// <summary>
        /// The locator keeps no references to other project items by name, so nothing ever needs
        /// removing.
        /// </summary>
        public bool IsProjectItemReferenced(ProjectItemType itemType, string itemName)
        {
            return false;
        }

        public void RemoveReferencedProjectItem(ProjectItemType itemType, string itemName)
        {
        }


        #endregion

        /// <summary>
        /// Applies subfield changes that other code announces, so that this locator's zones stay in
        /// step with the project. Only changes under this locator's name are applied, and changes
        /// whose source is this object are ignored. AddZone, RemoveZone, RenameZone and MoveZone
        /// already changed the collection before they announce the change, so applying them again
        /// would do the work twice.
        /// </summary>
        public void AdjustReferencedProjectItem(ProjectItemType itemType, ProjectItemInformation renameInformation)
        {
            if (itemType == ProjectItemType.ContentLocatorSubfield)
            {
                ContentLocator thisCL = _ownerContentLocator;
                if (renameInformation.ParentName == thisCL.Name && renameInformation.SourceItem != this)
                {
                    switch (renameInformation.ChangeAction)
                    {
                        case ProjectChangeAction.Rename:
                            {
                                // A rename for a zone name that does not exist is ignored.
                                ZoneDefinition zd = _zoneDefinitions.FirstOrDefault(z => z.Name == renameInformation.OldItemName);
                                if (zd != null)
                                {
                                    zd.Name = renameInformation.NewItemName;
                                }
                                break;
                            }

                        // Adding skips the change if a zone of that name already exists.
                        case ProjectChangeAction.Add:
                            if (!ContainsZoneName(renameInformation.NewItemName)) // avoid duplicate Zone names
                            {
                                ZoneDefinition newZD = new ZoneDefinition(renameInformation.NewItemName);
                                _zoneDefinitions.Add(newZD);
                            }
                            break;

                        // A delete for a zone name that does not exist is ignored.
                        case ProjectChangeAction.Delete:
                            {
                                ZoneDefinition zd = _zoneDefinitions.FirstOrDefault(z => z.Name == renameInformation.OldItemName);
                                if (zd != null)
                                {
                                    _zoneDefinitions.Remove(zd);
                                }
                                break;
                            }

                        case ProjectChangeAction.Move:
                            // to prevent other Zone Locators to get wrong indices, we ignore events from the same locator.
                            if (renameInformation.OldIndex >= 0 && renameInformation.OldIndex < _zoneDefinitions.Count
                                && renameInformation.NewIndex >= 0 && renameInformation.NewIndex < _zoneDefinitions.Count)
                            {
                                // Both indices must already be in range; a move announced by a
                                // locator with more zones is silently dropped instead of throwing.
                                _zoneDefinitions.Move(renameInformation.OldIndex, renameInformation.NewIndex);
                            }
                            break;
                    }
                }
            }
        }

        #region Constant value functions

        /// <summary>
        /// The locator runs in the first extraction phase and, unless its owner says otherwise,
        /// does not allow its matches to overlap.
        /// </summary>
        public ContentLocatorExtractionPhase ExtractionPhase
        {
            get { return ContentLocatorExtractionPhase.Phase1; }
        }

        public bool AllowMatchOverlapDefault  // default: false
        {
            get { return false; }
        }

        #endregion

        #endregion


        #region Public static methods

        /// <summary>
        /// Registers the factory under the method name, so projects can create this locator by
        /// name.
        /// </summary>
        public static void Register()
        {
            MethodFactory.RegisterContentLocatorFactory(_zoneLocatorMethodName, _zoneLocatorDisplayName, ZoneLocatorMethodFactory);
        }

        public static IContentLocatorMethod ZoneLocatorMethodFactory()
        {
            return new ZoneLocator();
        }

        #endregion


        #region Private Methods

        /// <summary>
        /// Without a classifier, for example before training or after loading data saved untrained,
        /// extraction does nothing. Pages are skipped when the page limitation excludes them or
        /// when they have no image.
        /// </summary>
        private void InternalExtract(Document document)
        {
            if (_clsProject == null)
            {
                return;
            }

            foreach (Page page in document.Pages)
            {
                if (PageLimitHelper.CanUsePage(_ownerContentLocator, page, document) && page.HasPageImage)
                {
                    this.InternalExtract(page);
                }
            }
        }

        /// <summary>
        /// Each page is handled on its own, as a bitonal image classified at the extraction
        /// threshold. A page that cannot be classified, or whose ID has no layout page, gets no
        /// matches.
        /// </summary>
        private void InternalExtract(Page page)
        {
            Image pageAsMonochrome = page.GetBitonalPageImage();
            if (pageAsMonochrome == null)
            {
                return;
            }

            LayoutPageClsResult clsResult = this.ClassifyPageImage(pageAsMonochrome, _classificationThreshold);
            if (clsResult == null)
            {
                return;
            }

            // ClassifyPageImage already rejects IDs of zero or less, so referenceId is at least 1
            // here.
            int referenceId = clsResult.ClassificationID;
            if (referenceId > _layoutPages.Count)
            {
                return;
            }

            // Classification ID N maps to _layoutPages[N - 1]; ID 3, for example, uses the third
            // layout page.
            var lp = _layoutPages[referenceId - 1];
            this.ApplyZonesFromLayoutPage(page, lp, clsResult.Confidence, clsResult.FormsRegistrationResult);
        }

        /// <summary>
        /// Zones stored in millimetres are converted to pixel rectangles at the page's own
        /// resolution and optionally corrected by forms registration. Each rectangle is then
        /// grouped with the single text line it overlaps most. Each group of zones is then matched
        /// against the words of its line, so that a word in an overlap is given to only one zone.
        /// </summary>
        private void ApplyZonesFromLayoutPage(Page page, LayoutPage layoutPage, double confidence, FormsRegistrationFeatureHighlighting formsRegistrationResult)
        {
            double resolutionX = page.XResolution;
            double resolutionY = page.YResolution;

            // we store to dictionary<textline, list<anchoredzonerectangle>>
            // this allows us to assign a word to only one content locator match, even if the zones overlap (in the corner, for example)
            Dictionary<TextLine, List<AnchoredZoneRectangle>> scaledRectanglesPerTextline = new Dictionary<TextLine, List<AnchoredZoneRectangle>>();

            // zone extraction
            foreach (var zone in layoutPage.LayoutZones)
            {
                // Each zone gets a fresh rectangle, because the rectangles are kept in the
                // per-line lists.
                AnchoredZoneRectangle scaledRect = new AnchoredZoneRectangle();
                scaledRect.Name = zone.ZoneName;
                // Millimetres become pixels through dots per inch divided by 25.4; a 25.4 mm left
                // edge at 300 dpi gives 300 pixels.
                scaledRect.Left = (int)Math.Round(zone.LeftMM * resolutionX / _mmPerInch);
                scaledRect.Top = (int)Math.Round(zone.TopMM * resolutionY / _mmPerInch);
                scaledRect.Width = (int)Math.Round(zone.WidthMM * resolutionX / _mmPerInch);
                scaledRect.Height = (int)Math.Round(zone.HeightMM * resolutionY / _mmPerInch);
                // -1 means the zone has no learned width limit.
                scaledRect.MaxWidth = -1;
                scaledRect.Confidence = confidence;

                // When zone registration is on, the forms registration result from classification
                // can move and resize the zone. The rectangle's confidence is then scaled by the
                // registration score; for example 0.8 × 0.9 gives 0.72. A zone without a
                // registration region keeps its scaled position.
                if (_applyZoneRegistration)
                {
                    var regionResult = FormsRegistration.FindFormsRegistrationZone(formsRegistrationResult, zone.ZoneName,
                                    scaledRect.Left, scaledRect.Top, scaledRect.Left + scaledRect.Width,
                                    scaledRect.Top + scaledRect.Height);

                    if (regionResult != null)
                    {
                        scaledRect.Left = regionResult.CorrectedLeft;
                        scaledRect.Top = regionResult.CorrectedTop;
                        scaledRect.Width = regionResult.CorrectedWidth;
                        scaledRect.Height = regionResult.CorrectedHeight;
                        scaledRect.Confidence = scaledRect.Confidence*regionResult.Score;
                    }
                }

                // A learned width limit of -1 means none; for example 30 mm at 300 dpi gives (30 -
                // 5) × 300 / 25.4 ≈ 295 pixels.
                if (zone.MaxWidthInclWhiteSpaceMM > -1)
                {
                    // Subtract 5 mm (deviation from taldetro layout) for some breathing space.
                    scaledRect.MaxWidth = (int)Math.Round((zone.MaxWidthInclWhiteSpaceMM - 5) * resolutionX / _mmPerInch);
                }

                // A zone that overlaps no text line with positive area produces no match.
                TextLine textline = this.GetOverlappingTextline(page, scaledRect);
                if (textline != null)
                {
                    List<AnchoredZoneRectangle> rects = null;
                    // Zones that share a line are collected in one list, which
                    // MatchZonesInTextline then splits word by word.
                    if (!scaledRectanglesPerTextline.TryGetValue(textline, out rects))
                    {
                        rects = new List<AnchoredZoneRectangle>();
                        scaledRectanglesPerTextline.Add(textline, rects);
                    }
                    rects.Add(scaledRect);
                }
            }

            foreach (var tl in scaledRectanglesPerTextline)
            {
                TextLine textline = tl.Key;
                List<AnchoredZoneRectangle> zonelist = tl.Value;
                this.MatchZonesInTextline(textline, zonelist);
            }
        }

        /// <summary>
        /// Walks the line's words from left to right with a cursor over the zones, which are sorted
        /// by their left edge. Each word goes to the current zone unless the next zone covers more
        /// of it. In that case the current match is closed and the cursor moves on. A word entirely
        /// to the right of the current zone also closes that zone's match. Words left of the
        /// current zone, or not intersecting it, are skipped.
        /// </summary>
        private void MatchZonesInTextline(TextLine textline, List<AnchoredZoneRectangle> zonelist)
        {
            if (zonelist.Count == 0)
            {
                return;
            }

            // Sorting by left edge lets the word loop move through the zones in one left-to-right
            // pass.
            zonelist.Sort((l, r) => l.Left.CompareTo(r.Left));

            // we have two zones to compare: zone and zoneNextIfAny
            int currentZoneOfList = 0;
            // zone is the zone now being filled, and zoneNextIfAny is the next zone to the right,
            // or null when zone is the last.
            AnchoredZoneRectangle zone = zonelist[currentZoneOfList];
            AnchoredZoneRectangle zoneNextIfAny = null;
            List<Word> matchedWords = new List<Word>();    // Current zone end matching

            if (zonelist.Count > 1)
            {
                zoneNextIfAny = zonelist[currentZoneOfList + 1];
            }

            foreach (var textsnippet in textline.Snippets)
            {
                foreach (var word in textsnippet.Words)
                {
                    // Words lying wholly left of the current zone are skipped and belong to no
                    // match.
                    if (word.Right < zone.Left)
                    {
                        // the word is outside the left bounds of the zone
                        continue;
                    }

                    // A loop rather than a single check, because one wide gap between words can
                    // pass several narrow zones; each passed zone is closed with whatever it has
                    // collected, possibly nothing.
                    while (word.Left >= zone.Left + zone.Width)
                    {
                        // the word is outside the right bounds of the zone

                        this.CreateZoneMatch(matchedWords, zone);   // Save last match

                        // A new list is needed because CreateZoneMatch stores the old list in the
                        // match.
                        matchedWords = new List<Word>();            // Create new match
                        // Moving the cursor past the last zone ends the line: the words that
                        // follow cannot fall into any zone.
                        zone = zoneNextIfAny;                       // Create
                        if (zone == null)
                        {
                            return;
                        }

                        zoneNextIfAny = null;
                        currentZoneOfList++;                        // Next overlapped match
                        if (currentZoneOfList + 1 < zonelist.Count)
                        {
                            zoneNextIfAny = zonelist[currentZoneOfList + 1];
                        }
                    }

                    // check if we allow overlap
                    BoundingRectangle nWordBorders = new BoundingRectangle { Left = word.Left, Top = word.Top, Width = word.Width, Height = word.Height };
                    // Intersection areas decide ownership; for a word that covers 40 pixels² of
                    // the current zone and 60 pixels² of the next, the next zone wins.
                    BoundingRectangle r = BoundingRectangle.Intersect(zone, nWordBorders);
                    int currentIntersectArea = r.Width * r.Height;

                    // With no next zone its area stays 0, so any positive overlap with the current
                    // zone keeps the word there.
                    int zoneNextIfAnyArea = 0;
                    if (zoneNextIfAny != null)
                    {
                        BoundingRectangle nr = BoundingRectangle.Intersect(zoneNextIfAny, nWordBorders);
                        zoneNextIfAnyArea = nr.Width * nr.Height;
                    }

                    if (currentIntersectArea > 0)
                    {
                        // A tie goes to the next zone, since only a strictly larger area keeps the
                        // word in the current one.
                        if (currentIntersectArea > zoneNextIfAnyArea)
                        {
                            matchedWords.Add(word);
                        }
                        else
                        {
                            // The word starts the next zone's match, so the current zone is closed
                            // first and the cursor advances before the word is added.
                            this.CreateZoneMatch(matchedWords, zone);   // Save last match

                            matchedWords = new List<Word>();            // Create new match
                            zone = zoneNextIfAny;                       // Create
                            zoneNextIfAny = null;
                            currentZoneOfList++;                        // Next overlapped match
                            if (currentZoneOfList + 1 < zonelist.Count)
                            {
                                zoneNextIfAny = zonelist[currentZoneOfList + 1];
                            }

                            matchedWords.Add(word);
                        }
                    }
                }
            }

            // The last open zone is closed after the line ends; CreateZoneMatch ignores it if it
            // collected no words.
            this.CreateZoneMatch(matchedWords, zone);
        }

        /// <summary>
        /// Removes whitespace words, backwards so that the removal indices stay valid. Then it
        /// attaches a match named "Locator.Zone" to the first remaining word. A list with only
        /// whitespace or nothing produces no match. An equal match already on that word is not
        /// added again, so repeated extraction does not duplicate matches.
        /// </summary>
        private void CreateZoneMatch(List<Word> matchedWords, AnchoredZoneRectangle zone)
        {
            // create locator match for each text snippet
            for (int i = matchedWords.Count - 1; i >= 0; i--) // we just go through entire list instead of looking for the first one found it's faster
            {
                // Only the words that remain after this removal become the match's words and
                // decide its first word.
                if (matchedWords[i].TextType == TextType.WhiteSpace)
                {
                    matchedWords.RemoveAt(i);
                }
            }
            Word startOfMatch = matchedWords.FirstOrDefault();
            if (startOfMatch == null)
            {
                return;
            }
            ContentLocatorMatch newMatch = new ContentLocatorMatch();

            // Confidence for zone placement.
            newMatch.Confidence = zone.Confidence;

            // The list object itself is stored; callers create a new list after each call so that
            // later words do not land in this match.
            newMatch.Words = matchedWords;
            // ContentLocatorName is null without an owner locator, which gives a name starting
            // with a dot.
            newMatch.LocatorName = string.Format("{0}.{1}", ContentLocatorName, zone.Name);
            newMatch.LocatorMethod = _zoneLocatorMethodName;
            newMatch.AllowMatchOverlap = this.AllowMatchOverlap;
            newMatch.MatchOverlapPriority = this.MatchOverlapPriority;
            // The match is stored on its first word only.
            if (!startOfMatch.ContainsEqualContentLocatorMatch(newMatch))
            {
                startOfMatch.AddContentLocatorMatch(newMatch);
            }
        }

        /// <summary>
        /// Returns the line owning the text snippet with the largest overlap area with the zone. It
        /// returns null when no snippet overlaps with positive area.
        /// </summary>
        private TextLine GetOverlappingTextline(Page page, AnchoredZoneRectangle anchoredZoneRect)
        {
            // A first pass collects every line whose bounds intersect the zone, and a second pass
            // picks the best snippet from those lines.
            List<TextLine> overlappingTextLines = new List<TextLine>();

            BoundingRectangle zoneRect = new BoundingRectangle { Left = anchoredZoneRect.Left, Top = anchoredZoneRect.Top, Width = anchoredZoneRect.Width, Height = anchoredZoneRect.Height };
            for (int i = 0; i < page.TextLines.Count; i++)
            {
                TextLine curTextLine = page.TextLines[i];
                // Text lines are assumed to be ordered top to bottom, which is what lets the loop
                // stop early below.
                if (curTextLine.Intersects(zoneRect))
                {
                    overlappingTextLines.Add(curTextLine);
                }

                // In case of de-skewed pages there is a special corner case, where a textline overlapping
                // the right and bottom border of the zone gets included, even though 90% of the textline area is outside of the zone rectangle.
                // This leads to another content locator match for the search area, which can introduce unwanted overlaps in content locator matches.
                // One way to counter this problem would be to support arbitrary rotated rectangles as zones (also see VEXX-10145).
                // A simpler solution is to utilize the fact that all overlapping textlines are sorted top to bottom. If a textline starts below
                // the bottom border, the current and all following textlines can be skipped.
                if (curTextLine.Top > anchoredZoneRect.Top + anchoredZoneRect.Height)
                {
                    break;
                }
            }

            // get the highest intersection area of the snippets.
            TextSnippet maxSnippet = null;
            // Starting at 0 means touching edges with zero area never count as an overlap.
            int maxArea = 0;
            foreach (var line in overlappingTextLines)
            {
                foreach (var snippet in line.Snippets)
                {
                    // Snippets are compared rather than whole lines, so a long line that only
                    // grazes the zone loses to a line whose text lies inside it.
                    BoundingRectangle overlappingRect = BoundingRectangle.Intersect(snippet, zoneRect);
                    int curSnippetArea = overlappingRect.Width * overlappingRect.Height;
                    if (curSnippetArea > maxArea)
                    {
                        maxSnippet = snippet;
                        maxArea = curSnippetArea;
                    }
                }
            }

            // The line is returned instead of the snippet, so that MatchZonesInTextline can cover
            // words across all snippets of the line.
            return maxSnippet != null ? maxSnippet.OwnerTextLine : null;
        }

        /// <summary>
        /// Returns the words of the best-overlapping snippet that fall in the zone's horizontal
        /// range, with an optional limit on whitespace width. With maxWidth -1 every word after the
        /// first match is taken. Otherwise only words that touch [left, left + maxWidth] are taken.
        /// </summary>
        private List<Word> GetOverlappingWordsFromRectangle(Page page, int left, int top, int width, int height, int maxWidth)
        {
            bool includeWhiteSpace = false;
            // -1 stands for no learned limit: the range becomes the zone width, and once the first
            // word is found all following words of the snippet are included.
            if (maxWidth == -1)
            {
                // include all of the white space
                includeWhiteSpace = true;
                maxWidth = width;
            }
            else
            {
                // A learned limit narrower than the zone is widened to the zone width; for example
                // width 400 with maxWidth 300 uses 400.
                if (width > maxWidth)
                {
                    // this case happens, when the zone is advanced with Taldetro training
                    // it can be considered safe to increase the maxWidth of the rectangle
                    // Corner case: the maxwidth affects only the white space, and the payload may only start after the
                    // configured zone width. Currently we dont handle this case.
                    maxWidth = width;
                }
            }

            // We also need possibly overlapping textlines
            // The zone rectangle may be of arbitrary size, so this is a simple ocr approach
            List<Word> matchedWords = new List<Word>();
            List<TextLine> overlappingTextLines = new List<TextLine>();

            // zoneRect picks the snippet; zoneRectIncWhiteSpace is built with the widened width
            // but is not read afterwards.
            BoundingRectangle zoneRect = new BoundingRectangle { Left = left, Top = top, Width = width, Height = height };
            BoundingRectangle zoneRectIncWhiteSpace = new BoundingRectangle { Left = left, Top = top, Width = maxWidth, Height = height };
            for (int i = 0; i < page.TextLines.Count; i++)
            {
                TextLine curTextLine = page.TextLines[i];
                if (curTextLine.Intersects(zoneRect))
                {
                    overlappingTextLines.Add(curTextLine);
                }

                // Note: This statement is optimization to increase performance
                // In case of de-skewed pages there is a special corner case, where a textline overlapping
                // the right and bottom border of the zone gets included, even though 90% of the textline area is outside of the zone rectangle.
                // This leads to another content locator match for the search area, which can introduce unwanted overlaps in content locator matches.
                // One way to counter this problem would be to support arbitrary rotated rectangles as zones (also see VEXX-10145).
                // A simpler solution is to utilize the fact that all overlapping textlines are sorted top to bottom. If a textline starts below
                // the bottom border, the current and all following textlines can be skipped.
                if (curTextLine.Top > top + height)
                {
                    break;
                }
            }

            // get the highest intersection area of the snippets.
            TextSnippet maxSnippet = null;
            int maxArea = 0;
            foreach (var line in overlappingTextLines)
            {
                foreach (var snippet in line.Snippets)
                {
                    BoundingRectangle overlappingRect = BoundingRectangle.Intersect(snippet, zoneRect);
                    int curSnippetArea = overlappingRect.Width * overlappingRect.Height;
                    if (curSnippetArea > maxArea)
                    {
                        maxSnippet = snippet;
                        maxArea = curSnippetArea;
                    }
                }
            }

            // Without any overlapping snippet the result is an empty list.
            if (maxSnippet != null)
            {
                bool foundFirstWord = false;
                foreach (var word in maxSnippet.Words)
                {
                    // A word qualifies when it touches the horizontal range; for left 100 and
                    // maxWidth 200, a word spanning 280 to 320 is taken and one starting at 301 is
                    // not.
                    if ((word.Right >= left && word.Left <= left + maxWidth) || (foundFirstWord && includeWhiteSpace))
                    {
                        matchedWords.Add(word);
                        foundFirstWord = true;
                    }
                }
            }

            return matchedWords;
        }

        /// <summary>
        /// Each training pass starts from an empty classifier and an empty layout page list; the
        /// previous project is disposed first so that it does not stay alive.
        /// </summary>
        private void InitializeClassificationProject()
        {
            _layoutPages = new List<LayoutPage>();

            if (_clsProject != null)
            {
                _clsProject.Dispose();
                _clsProject = null;
            }

            // A newly created project gets its feature license right away, just like a loaded one.
            _clsProject = this.InternalCreateClassificationProject();
            this.ActiviateClassifierLicense(_clsProject);
        }

        /// <summary>
        /// Builds a project with one classification module holding one layout classifier.
        /// Orientation detection is off, forms registration is on, and the document layout is set
        /// to forms. Its forms registration output is what ApplyZonesFromLayoutPage uses for zone
        /// correction.
        /// </summary>
        private Taldetro.Classification.Project InternalCreateClassificationProject()
        {
            var project = new Taldetro.Classification.Project();

            // setup classification module
            var clsMod = project.AddClassificationModule("LayoutClassifier", ClassificationModuleType.SimpleClassificationModule);
            // The absolute threshold copies the current classification threshold; later changes
            // reach it through ApplyLayoutThreshold.
            clsMod.AbsoluteThreshold = _classificationThreshold;
            clsMod.RelativeThreshold = 0;   // Disable this value.

            // behavior of LayoutClassifier 
            var behavior = new Taldetro.Classification.Layout.LayoutClassifier();
            behavior.DetectOrientation = false;
            behavior.EnableFormsRegistration = true;
            behavior.HierarchicPatternMatching = true; // Hierarchic pattern matching has to be enabled.
            behavior.LayoutMode = DocumentLayout.Form;

            // This is the only module, so ApplyLayoutThreshold can use the first module.
            clsMod.AddClassifier(behavior);

            return project;
        }

        /// <summary>
        /// Keeps the trained classifier's module threshold equal to the property. An untrained
        /// locator stores the value and applies it when the next project is created.
        /// </summary>
        private void ApplyLayoutThreshold()
        {
            if (_clsProject == null)
            {
                return;
            }

            var module = _clsProject.ClassificationModules.First();
            module.AbsoluteThreshold = _classificationThreshold;
        }

        /// <summary>
        /// Registers the layout feature license that the classifier uses; nothing happens for a
        /// null project.
        /// </summary>
        private void ActiviateClassifierLicense(Taldetro.Classification.Project clsProject)
        {
            if (clsProject != null)
            {
                clsProject.AddFeatureLicense((int)EFEATURE_LICENSE.FEATURE_LICENSE_LAYOUT, "Gavia Zone Locator", "Alnonex GmbH", "", "YOUR_LICENSE_KEY", "YOUR_LICENSE_SIGNATURE");
            }
        }

        #region Training

        /// <summary>
        /// Makes one page hit for each trained zone, holding its page index and the document's page
        /// count, for automatic page limits. Without an owner locator, or with a limitation other
        /// than Automatic, the list is empty.
        /// </summary>
        private List<PageLimitHelper.PageHit> CreatePagesHits(IList<Document> trainingDocuments, Dictionary<string, string> mappedFields, HashSet<string> mappedGroupFields, Dictionary<string, string> mappedEntityTypeNames)
        {
            List<PageLimitHelper.PageHit> pageHits = new List<PageLimitHelper.PageHit>();
            if (_ownerContentLocator == null || (_ownerContentLocator.PageLimitation != PageLimitation.Automatic))
            {
                return pageHits;
            }

            foreach (var trainingDoc in trainingDocuments)
            {
                // The zones are collected before page limitation is applied, so the hits reflect
                // every page where a trained zone occurs.
                List<TrainingLayoutZone> layoutZones = this.GetTrainedZonesFromDocument(trainingDoc, mappedFields, mappedGroupFields, mappedEntityTypeNames);
                foreach (var layoutZone in layoutZones)
                {
                    var pageHit = new PageLimitHelper.PageHit();
                    pageHit.PageIndex = layoutZone.PageIndex;
                    pageHit.DocumentPagesCount = trainingDoc.Pages.Count;
                    pageHits.Add(pageHit);
                }
            }
            return pageHits;
        }

        /// <summary>
        /// Drops trained zones on pages outside the configured leading and trailing page ranges. It
        /// does nothing when either count is negative or there is no owner locator.
        /// </summary>
        private void ApplyPageLimitation(Document trainingDoc, List<TrainingLayoutZone> layoutZones)
        {
            if (_ownerContentLocator == null)
                return;

            int startPagesCount = _ownerContentLocator.StartPagesCount;
            int endPagesCount = _ownerContentLocator.EndPagesCount;

            // A negative start or end count turns the limitation off for training.
            if (startPagesCount < 0 || endPagesCount < 0)
                return;

            // remove zones from the removed pages
            for (int i = layoutZones.Count - 1; i >= 0; i--)
            {
                TrainingLayoutZone tZone = layoutZones[i];
                int pageIndex = tZone.PageIndex;
                // Zones on the middle pages are removed; with 10 pages, start 2 and end 1, zones
                // on pages 0, 1 and 9 are kept and zones on pages 2 to 8 are removed.
                if (pageIndex >= startPagesCount && pageIndex < trainingDoc.Pages.Count - endPagesCount)
                {
                    layoutZones.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Collects zones per document, limits them by page, and splits them into one training page
        /// per document page that has zones. The document index passed on lets later steps relate a
        /// page back to its training document.
        /// </summary>
        private List<TrainingLayoutPage> GetTraininedPages(IList<Document> trainingDocuments,
            Dictionary<string, string> mappedFields,
            HashSet<string> mappedGroupFields,
            Dictionary<string, string> mappedEntityTypeNames)
        {
            List<TrainingLayoutPage> trainedLayoutPages = new List<TrainingLayoutPage>();
            for (int i = 0; i < trainingDocuments.Count; i++)
            {
                // Iterate through all documents
                Document trainingDoc = trainingDocuments[i];
                List<TrainingLayoutZone> layoutZones = this.GetTrainedZonesFromDocument(trainingDoc, mappedFields, mappedGroupFields, mappedEntityTypeNames);
                this.ApplyPageLimitation(trainingDoc, layoutZones);
                // Create pages based on LayoutZones
                List<TrainingLayoutPage> trainedPages = this.CreateLayoutPages(trainingDoc, i, layoutZones);
                trainedLayoutPages.AddRange(trainedPages);
            }
            return trainedLayoutPages;
        }

        // Trains training on the clsProject, and returns clusters
        private List<TrainingLayoutCluster> TrainDocuments_Pass1(List<TrainingLayoutPage> trainedLayoutPages, TrainingProgressCallback progressCallback, out TrainingResult trainingResult)
        {
            // Pass 1 groups pages in training order, with a classifier trained as it goes. A page
            // that matches an earlier cluster at the clustering threshold joins it. Otherwise it
            // opens a new cluster, numbered 1, 2, 3 and so on, and gets a new document type with
            // the same number. Every page is then trained into its cluster's document type, so
            // later pages can match it.
            this.InitializeClassificationProject();

            // Keyed by the document type ID, which is also the cluster number, so a classification
            // result can be used directly as the key.
            Dictionary<int, TrainingLayoutCluster> clusters2 = new Dictionary<int, TrainingLayoutCluster>();

            trainingResult = TrainingResult.Ok;
            // cdi counts the clusters created so far and is the ID of the newest one.
            int cdi = 0;
            for (int i = 0; i < trainedLayoutPages.Count; i++)
            {
                var page = trainedLayoutPages[i];
                Image monochromeImage = page.Image;
                // The stricter clustering threshold keeps pages with only roughly similar layouts
                // in separate clusters.
                var clsResult = this.ClassifyPageImage(monochromeImage, _clusteringThreshold);

                int tempId;
                if (clsResult != null)
                {
                    tempId = clsResult.ClassificationID;
                    // The ID can only belong to a type added earlier in this loop, and each such
                    // type was added together with its cluster.
                    clusters2[tempId].Pages.Add(page);
                }
                else
                {
                    ++cdi;
                    tempId = cdi;
                    clusters2[tempId] = new TrainingLayoutCluster(tempId, new List<TrainingLayoutPage> { page });

                    // Cluster numbers and document type IDs must stay equal; if the project
                    // returns a different ID, training stops with an exception because every later
                    // lookup depends on that match.
                    if (_clsProject.AddDocumentType(tempId.ToString(), null).DocTypeID != tempId)
                    {
                        throw new System.ApplicationException("ZoneLocator: Invalid document type ID returned");
                    }
                }

                //Train
                var clsDocument = new Taldetro.Classification.Document();
                // Each training page is wrapped as a single-page classification document assigned
                // to its cluster's type.
                var clsPage = new Taldetro.Classification.Page();

                clsDocument.Pages.Add(clsPage);

                clsPage.SetPageImage(page.Image);
                clsDocument.AssignedDocumentTypeId = tempId;
                // Incremental training takes effect right away, so the next page can already be
                // classified against this one.
                _clsProject.IncrementalTrainClassification(clsDocument);

                // A callback that returns true marks the pass as Cancelled in the out parameter,
                // and Train checks it after the pass.
                if (progressCallback != null
                    && progressCallback("Training zones", TrainingProgressStatus.RunFeatureOptimization, i, trainedLayoutPages.Count))
                {
                    trainingResult = TrainingResult.Cancelled;
                }
            }

            return clusters2.Values.ToList();
        }

        /// <summary>
        /// Pass 2 builds the final classifier from the merged clusters. The first page of each
        /// cluster is tagged with its zone rectangles, and all these pages are trained together.
        /// The remaining pages of each cluster are then added one at a time. The first pages also
        /// become the layout pages that extraction reads zones from.
        /// </summary>
        private TrainingResult TrainDocuments_Pass2(List<TrainingLayoutCluster> clusters, int trainPagesCount, TrainingProgressCallback progressCallback)
        {
            this.InitializeClassificationProject();

            // train first document and write back the id.
            int id;
            // The tag set holds one tagged document per cluster, so the batch training step sees
            // every cluster's zones.
            var tagSet = new TaggedTrainingSet();
            // k counts processed pages across both loops; it makes the training document names
            // unique and is the progress value.
            int k = 0;
            foreach (TrainingLayoutCluster cluster in clusters)
            {
                id = cluster.ClassificationID;

                // Pick first item and construct a tag set for it.
                var layoutPage = cluster.Pages[0];
                // The first loop also advances k, so the progress values in the second loop start
                // after the cluster count.
                k++;

                // Layout pages are added in cluster order. Extraction looks up ID N at index N -
                // 1, which assumes the cluster IDs count up from 1 in this order.
                LayoutPage lp = new LayoutPage(id, layoutPage);
                _layoutPages.Add(lp);

                // Document types are added with the cluster IDs, and the same ID check as in pass
                // 1 applies.
                if (_clsProject.AddDocumentType(id.ToString(), null).DocTypeID != id)
                {
                    throw new System.ApplicationException("ZoneLocator: Invalid document type ID returned");
                }

                var document = new Taldetro.Classification.Document();
                var page = new Taldetro.Classification.Page();

                document.Pages.Add(page);

                page.SetPageImage(layoutPage.Image);
                document.AssignedDocumentTypeId = id;

                // name of document must be unique id, so we just create a name based on counter
                var taggedTrainingDocument = new TaggedTrainingDocument(document, string.Format("trainingDoc{0}_{1}", id, k));

                foreach (TrainingLayoutZone tiles in layoutPage.Zones)
                {
                    // Each zone becomes a tag on the single page of this training document,
                    // carrying its rectangle and zone name.
                    var tag = new XmlDocumentTag(id, tiles.Top, tiles.Left, tiles.Width, tiles.Height, 0, 1, tiles.ZoneName); // pageid = 1
                    taggedTrainingDocument.AddTag(tag);
                }

                tagSet.AddTrainingDocument(taggedTrainingDocument);
            }

            // Batch training on the tagged first pages must come before incremental training; the
            // other pages are added to document types that already exist.
            _clsProject.TrainClassification(tagSet);

            // train rest
            foreach (TrainingLayoutCluster cluster in clusters)
            {
                id = cluster.ClassificationID;

                // Pages from index 1 onward are trained without tags, since the zones come only
                // from each cluster's first page.
                for (int pageIndex = 1; pageIndex < cluster.Pages.Count; pageIndex++)
                {
                    var layoutPage = cluster.Pages[pageIndex];
                    k++;

                    var image = layoutPage.Image;

                    var document = new Taldetro.Classification.Document();
                    var page = new Taldetro.Classification.Page();

                    document.Pages.Add(page);

                    page.SetPageImage(layoutPage.Image);
                    document.AssignedDocumentTypeId = id;

                    _clsProject.IncrementalTrainClassification(document);

                    // Cancelling here returns at once; the project is left partly trained.
                    if (progressCallback != null
                        && progressCallback("Training zones", TrainingProgressStatus.RunFeatureOptimization, k, trainPagesCount))
                    {
                        return TrainingResult.Cancelled;
                    }
                }
            }

            return TrainingResult.Ok;
        }

        /// <summary>
        /// Classifies one image as a single-page document and returns the type ID, the confidence
        /// and the forms registration output. It returns null when there is no project or image, or
        /// no result. It also returns null when the ID is 0 or less, or when the confidence is
        /// below the given threshold.
        /// </summary>
        private LayoutPageClsResult ClassifyPageImage(Image image, double threshold)
        {
            if (_clsProject == null || image == null)
            {
                return null;
            }

            var clsDocument = new Taldetro.Classification.Document();
            var clsPage = new Taldetro.Classification.Page();

            clsDocument.Pages.Add(clsPage);

            clsPage.SetPageImage(image);

            // ClassifyDocument stores its result on the document, so it is read back from
            // clsDocument.
            _clsProject.ClassifyDocument(clsDocument);
            var clsResult = clsDocument.ClassificationResult;
            if (clsResult == null)
            {
                return null;
            }

            var result = clsResult.GetFinalResult();
            if (result == null)
            {
                return null;
            }

            // With threshold 0.9, a page classified at 0.85 returns null; in pass 1 that makes it
            // a new cluster.
            if (result.DocumentTypeId <= 0 || result.Confidence < threshold)
            {
                return null;
            }

            LayoutPageClsResult layoutRes = new LayoutPageClsResult();
            layoutRes.ClassificationID = result.DocumentTypeId;
            layoutRes.Confidence = result.Confidence;
            // Forms registration output is taken from the page; the cast gives null when it is
            // missing or of another type.
            layoutRes.FormsRegistrationResult = clsPage.GetFeatureHighlighting("FormsRegistration") as
                FormsRegistrationFeatureHighlighting;

            return layoutRes;
        }

        // create conflict information
        private TrainingResult CreateConflictInformation(IList<Document> trainingDocuments, ZoneConflictInfos zoneConflictInfos, TrainingProgressCallback progressCallback)
        {
            // For each training document, the previous conflicts of this locator that were not
            // ignored are cleared, and new zone conflicts are recorded. Conflicts inside an area
            // the user ignored are skipped. A document whose conflict info ends up empty has it
            // deleted; a changed one is saved. Documents whose conflicts did not change are not
            // written.
            for (int i = 0; i < trainingDocuments.Count; i++)
            {
                // The callback is checked before each document, so cancelling keeps the documents
                // already processed.
                if (progressCallback != null
                    && progressCallback("Detecting training set conflicts", TrainingProgressStatus.RunFeatureOptimization, i, trainingDocuments.Count))
                {
                    return TrainingResult.Cancelled;
                }

                Document trainingDoc = trainingDocuments[i];
                bool saveConflictInfo = false; // remember this, because if we don't do anything for the entire training set, then we can save time to save all documents back to disk.
                bool hadConflictInfo = false;
                var locatorName = this.ContentLocatorName;
                ConflictInfo docConflictInfo = null;
                ConflictGroup docConflictGroup = null;

                // hadConflictInfo records that the document already had conflict info, so that
                // deleting it is considered only in that case.
                docConflictInfo = trainingDoc.LoadConflictInfo();
                if (docConflictInfo != null)
                {
                    docConflictGroup = docConflictInfo.GetGroupByName(locatorName);
                    if (docConflictGroup != null)
                    {
                        // Ignored items are kept, because they mark areas that later conflicts
                        // must not report again.
                        docConflictGroup.CleanNonIgnoredItems();
                        saveConflictInfo = true;
                    }
                    hadConflictInfo = true;
                }

                // The details are looked up by the document's position in the training list,
                // matching the index stored with the training pages.
                List<ZoneConflictDetail> conflictDetails = zoneConflictInfos.GetDetails(i);
                if (conflictDetails != null)
                {
                    // An existing conflict info without a group for this locator gets a new group
                    // before items are added.
                    if (docConflictInfo != null && docConflictGroup == null)
                    {
                        docConflictGroup = new ConflictGroup(locatorName);
                        docConflictInfo.AddGroup(docConflictGroup);
                        hadConflictInfo = true;
                    }
                    foreach (var zc in conflictDetails)
                    {
                        // A conflict inside a zone that the user ignored earlier is not reported
                        // again.
                        if (docConflictGroup == null || !docConflictGroup.ContainsIgnoredZone(zc.Left, zc.Top, zc.Width, zc.Height))
                        {
                            // A document that had no conflict info gets a new one, created only
                            // when there is something to add.
                            if (docConflictInfo == null)
                            {
                                docConflictInfo = new ConflictInfo();
                                docConflictGroup = new ConflictGroup(locatorName);
                                docConflictInfo.AddGroup(docConflictGroup);
                            }
                            var ci = new ConflictItem(zc.Left, zc.Top, zc.Width, zc.Height, zc.Confidence, zc.Description, false);
                            docConflictGroup.AddConflictItem(ci);

                            saveConflictInfo = true;
                        }
                    }
                }

                // When cleaning removed the last items, the file is deleted instead of saving an
                // empty info.
                if (hadConflictInfo && docConflictInfo.IsEmpty())
                {
                    trainingDoc.DeleteConflictInfo();
                }
                else if (saveConflictInfo)
                {
                    trainingDoc.SaveConflictInfo(docConflictInfo);
                }
            }
            return TrainingResult.Ok;
        }

        /// <summary>
        /// Collects the stored locations of every field, block subfield and group field that maps
        /// to a zone. It follows the same three cases as GetTrainedZonesFromDocument, but keeps all
        /// locations rather than only the first.
        /// </summary>
        private List<EntityLocation> GetTrainedLocationsFromDocument(Document trainingDoc, Dictionary<string, string> mappedFields, HashSet<string> mappedGroupFields, Dictionary<string, string> mappedEntityTypeNames)
        {
            List<EntityLocation> entityLocations = new List<EntityLocation>();
            foreach (var fCategory in trainingDoc.FieldCategories)
            {
                if (mappedFields.ContainsKey(fCategory.CategoryName))
                {
                    string zoneName = mappedFields[fCategory.CategoryName];
                    foreach (Field fld in fCategory.Fields)
                    {
                        entityLocations.AddRange(fld.Locations);
                    }
                }
                else if (mappedGroupFields.Contains(fCategory.CategoryName))
                {
                    foreach (Field fld in fCategory.Fields)
                    {
                        // A field with subfields adds only the subfields whose "Category.Subfield"
                        // key maps to a zone.
                        if (fld.HasSubfields)
                        {
                            foreach (Subfield sf in fld.Subfields)
                            {
                                string key = string.Format("{0}.{1}", fCategory.CategoryName, sf.Name);
                                if (mappedFields.ContainsKey(key))
                                {
                                    entityLocations.AddRange(sf.Locations);
                                }
                            }
                        }
                        else if (mappedEntityTypeNames.ContainsKey(fld.SourceEntityType))
                        {
                            // A field without subfields is looked up by its source entity type
                            // instead.
                            string zoneName = mappedEntityTypeNames[fld.SourceEntityType];
                            entityLocations.AddRange(fld.Locations);
                        }
                    }
                }
            }
            return entityLocations;
        }

        /// <summary>
        /// Splits one document's zones into one training page per page index. The zones are sorted
        /// by page first, so each page gets a continuous range of the list. For zones on pages [0,
        /// 0, 2], page 0 gets the range 0 to 2 and page 2 gets the range 2 to 3.
        /// </summary>
        private List<TrainingLayoutPage> CreateLayoutPages(Document trainingDoc, int trainingDocIndex, List<TrainingLayoutZone> layoutZones)
        {
            List<TrainingLayoutPage> trainedPages = new List<TrainingLayoutPage>();
            // A document with no trained zones gives no pages, so the reads of layoutZones[0]
            // below never run on an empty list.
            if (layoutZones.Count == 0)
            {
                return trainedPages;
            }

            // Sorting changes the caller's list, which the training pages are then built from by
            // index range.
            layoutZones.Sort((l, r) => l.PageIndex.CompareTo(r.PageIndex));

            int layoutZonesRangeStart = 0;
            int pageIndex = layoutZones[layoutZonesRangeStart].PageIndex;

            for (int i = 1; i < layoutZones.Count; i++)
            {
                int currentPageIndex = layoutZones[i].PageIndex;
                // Each change of page index closes the range before it; the end index is
                // exclusive.
                if (pageIndex != currentPageIndex)
                {
                    trainedPages.Add(new TrainingLayoutPage(trainingDoc, trainingDocIndex, pageIndex, layoutZones, layoutZonesRangeStart, i));
                    layoutZonesRangeStart = i;
                    pageIndex = currentPageIndex;
                }
            }
            // The last range is closed after the loop.
            trainedPages.Add(new TrainingLayoutPage(trainingDoc, trainingDocIndex, pageIndex, layoutZones, layoutZonesRangeStart, layoutZones.Count));

            return trainedPages;
        }

        /// <summary>
        /// Makes one training zone from the first location of each zone-mapped field, block
        /// subfield or group field. Values whose location is missing or cannot be turned into a
        /// zone are skipped.
        /// </summary>
        private List<TrainingLayoutZone> GetTrainedZonesFromDocument(Document trainingDoc, Dictionary<string, string> mappedFields, HashSet<string> mappedGroupFields, Dictionary<string, string> mappedEntityTypeNames)
        {
            List<TrainingLayoutZone> layoutZones = new List<TrainingLayoutZone>();
            foreach (var fCategory in trainingDoc.FieldCategories)
            {
                if (mappedFields.ContainsKey(fCategory.CategoryName))
                {
                    string zoneName = mappedFields[fCategory.CategoryName];
                    foreach (Field fld in fCategory.Fields)
                    {
                        // Only the first location is used, so a value with several locations
                        // trains only one zone.
                        EntityLocation tfLoc = fld.Locations.FirstOrDefault();
                        TrainingLayoutZone tfLZ = this.CreateLayoutZoneFromField(fld.Text, tfLoc, zoneName);
                        if (tfLZ != null)
                        {
                            layoutZones.Add(tfLZ);
                        }
                    }
                }
                else if (mappedGroupFields.Contains(fCategory.CategoryName))
                {
                    foreach (Field fld in fCategory.Fields)
                    {
                        // Block subfields use their "Category.Subfield" key to find their zone.
                        if (fld.HasSubfields)
                        {
                            foreach (Subfield sf in fld.Subfields)
                            {
                                string key = string.Format("{0}.{1}", fCategory.CategoryName, sf.Name);
                                if (mappedFields.ContainsKey(key))
                                {
                                    string zoneName = mappedFields[key];
                                    EntityLocation tfLoc = sf.Locations.FirstOrDefault();
                                    TrainingLayoutZone tfLZ = this.CreateLayoutZoneFromField(sf.Text, tfLoc, zoneName);
                                    if (tfLZ != null)
                                    {
                                        layoutZones.Add(tfLZ);
                                    }
                                }
                            }
                        }
                        else if (mappedEntityTypeNames.ContainsKey(fld.SourceEntityType))
                        {
                            // Group fields without subfields find their zone through their source
                            // entity type.
                            string zoneName = mappedEntityTypeNames[fld.SourceEntityType];
                            EntityLocation infLoc = fld.Locations.FirstOrDefault();
                            TrainingLayoutZone infLZ = this.CreateLayoutZoneFromField(fld.Text, infLoc, zoneName);
                            if (infLZ != null)
                            {
                                layoutZones.Add(infLZ);
                            }
                        }
                    }
                }
            }
            return layoutZones;
        }

        /// <summary>
        /// Turns one field location into a zone rectangle in page coordinates. A zone-mode location
        /// gives its bounds directly. A text location gives the bounding box of its text items and
        /// a width reaching the next word. It returns null when there is no location, no text item,
        /// or the first item is not a word.
        /// </summary>
        private TrainingLayoutZone CreateLayoutZoneFromField(string fieldText, EntityLocation location, string mappedZoneName)
        {
            // A value with no location gives no zone, and its callers skip it.
            if (location == null)
            {
                return null;
            }
            TrainingLayoutZone layoutZone = new TrainingLayoutZone();
            layoutZone.ZoneName = mappedZoneName;
            // TextLength records the value's length, 0 for null or empty text.
            if (string.IsNullOrEmpty(fieldText))
            {
                layoutZone.TextLength = 0;
            }
            else
            {
                layoutZone.TextLength = fieldText.Length;
            }

            // Zone-mode locations use their own width as the whitespace limit, because there is no
            // word to measure the next word from.
            if (location.IsInZoneMode)
            {
                // PDF Field, Bounds taken from PDF field bounding box
                layoutZone.Left = location.Left;
                layoutZone.Top = location.Top;
                layoutZone.Width = location.Width;
                layoutZone.MaxWidthInclWhiteSpace = location.Width;
                layoutZone.Height = location.Height;
                layoutZone.PageIndex = location.DisplayPageIndex;
            }
            else
            {
                // count as OCR field, Bounds of zone = Text Position
                int tPageIndex;
                // A text location with no items gives no zone.
                var firstTextItem = location.TextItems.FirstOrDefault();
                if (firstTextItem == null)
                {
                    return null;
                }

                // The page index is read through the first word's owner chain, so a first item
                // that is not a word gives no zone.
                var firstWord = firstTextItem as Word;
                if (firstWord == null)
                {
                    // Text Items are expected to be words here - this is a precondition to our training set.
                    return null;
                }

                // The zone is placed on the page that owns the first word.
                tPageIndex = firstWord.OwnerSentence.OwnerParagraph.OwnerPage.PageIndex;
                layoutZone.PageIndex = tPageIndex;
                layoutZone.Top = firstWord.Top;
                layoutZone.Left = firstWord.Left;
                int right = firstWord.Right;
                int bottom = firstWord.Bottom;

                // Starting from the first word, the box grows to include every item; for words
                // spanning 100 to 180 and 200 to 260 in x, the zone has Left 100 and Width 160.
                for (int i = 1; i < location.TextItems.Count; i++)
                {
                    // items inherit from boundingrectangles
                    var tItem = location.TextItems[i];
                    layoutZone.Left = Math.Min(layoutZone.Left, tItem.Left);
                    layoutZone.Top = Math.Min(layoutZone.Top, tItem.Top);
                    right = Math.Max(right, tItem.Right);
                    bottom = Math.Max(bottom, tItem.Bottom);
                }

                // Width and height come from the right and bottom edges collected from all items.
                layoutZone.Width = right - layoutZone.Left;
                layoutZone.Height = bottom - layoutZone.Top;

                // Find level
                var lastWord = location.TextItems.Last() as Word;
                // The whitespace width is measured from the zone's left edge to the word that
                // follows the last item.
                layoutZone.MaxWidthInclWhiteSpace = this.GetMaxWidthIncludingWhiteSpace(layoutZone.Left, lastWord);
            }

            return layoutZone;
        }

        /// <summary>
        /// Measures how far the zone could grow to the right before reaching the next word. It uses
        /// the next word in the same snippet if there is one, or else the first word of the next
        /// snippet in the line. For zoneLeft 100 and a next word starting at 420 it returns 320. If
        /// no word follows, it returns -1, meaning no limit.
        /// </summary>
        private int GetMaxWidthIncludingWhiteSpace(int zoneLeft, Word lastWord)
        {
            var lastSnippet = lastWord.OwnerTextSnippet;
            var textline = lastSnippet.OwnerTextLine;

            // IndexOf returns -1 when the word is not in its snippet, and then the next snippet is
            // tried instead.
            var snippetIndex = lastSnippet.Words.IndexOf(lastWord);
            Word nextWhiteSpaceWord = null;
            if (snippetIndex > -1 && snippetIndex < lastSnippet.Words.Count - 1)
            {
                nextWhiteSpaceWord = lastSnippet.Words[snippetIndex + 1];
            }
            else
            {
                // The last word of a snippet continues with the first word of the following
                // snippet in the same line.
                int textlineIndex = textline.Snippets.IndexOf(lastSnippet);
                if (textlineIndex > -1 && textlineIndex < textline.Snippets.Count - 1)
                {
                    nextWhiteSpaceWord = textline.Snippets[textlineIndex + 1].Words[0];
                }
            }

            // No following word means no learned limit, written as -1 like zones without a limit.
            if (nextWhiteSpaceWord != null)
            {
                return nextWhiteSpaceWord.Left - zoneLeft;
            }

            return -1;
        }

        #endregion

        #endregion


        #region Private Properties

        public DocumentType OwnerDocumentType
        {
            get { return _ownerDocumentType; }
        }

        public ContentLocator OwnerContentLocator
        {
            get { return _ownerContentLocator; }
        }

        /// <summary>
        /// Null without an owner locator, which CreateZoneMatch and conflict handling then use as
        /// the locator name.
        /// </summary>
        internal String ContentLocatorName
        {
            get
            {
                if (_ownerContentLocator != null)
                {
                    return OwnerContentLocator.Name;
                }
                return null;
            }
        }

        /// <summary>
        /// The owner locator's settings take priority; without an owner, overlap is not allowed and
        /// the priority is Normal.
        /// </summary>
        private bool AllowMatchOverlap
        {
            get
            {
                if (_ownerContentLocator != null)
                {
                    return _ownerContentLocator.AllowMatchOverlap;
                }
                else
                {
                    return AllowMatchOverlapDefault;
                }
            }
        }

        private MatchOverlapPriority MatchOverlapPriority
        {
            get
            {
                if (_ownerContentLocator != null)
                {
                    return _ownerContentLocator.MatchOverlapPriority;
                }
                else
                {
                    return MatchOverlapPriority.Normal;
                }
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Read-only view of the zones, which reflects every change made through the zone methods.
        /// </summary>
        public ReadOnlyObservableCollection<ZoneDefinition> ZoneDefinitions
        {
            get { return _readOnlyZoneDefinitions; }
        }

        /// <summary>
        /// Read only during extraction and saved with the properties.
        /// </summary>
        public bool ApplyZoneRegistration
        {
            get { return _applyZoneRegistration; }
            set { _applyZoneRegistration = value; }
        }

        /// <summary>
        /// Also used as the merge threshold and the pass 2 module threshold during training.
        /// </summary>
        public double AbsoluteClassificationThreshold
        {
            get { return _classificationThreshold; }
            set
            {
                _classificationThreshold = value;
                // Pushes the new value into the trained classifier at once, so that Train or Load
                // is not needed for it to take effect.
                this.ApplyLayoutThreshold();
            }
        }

        /// <summary>
        /// Only saved and loaded in this class.
        /// </summary>
        public bool TrainWithProject
        {
            get { return _trainWithProject; }
            set { _trainWithProject = value; }
        }

        #endregion

        #region Zone Management

        /// <summary>
        /// Adds a zone under the trimmed name and announces the addition to the owner document
        /// type. Announcements happen only when both owners are set. Names that are empty, only
        /// whitespace, or already present after trimming are rejected.
        /// </summary>
        public void AddZone(string newName)
        {
            if (string.IsNullOrWhiteSpace(newName))
            {
                throw new ArgumentNullException("newName");
            }
            // Trimming happens before the duplicate check, so " Total " clashes with an existing
            // "Total".
            newName = newName.Trim();
            if (_zoneDefinitions.Any(zd => zd.Name == newName))
            {
                throw new ArgumentException("The specified zone name already exists.");
            }

            _zoneDefinitions.Add(new ZoneDefinition(newName));

            // This locator itself is passed as the source, so its own AdjustReferencedProjectItem
            // ignores the change it already made.
            if (_ownerContentLocator != null && _ownerDocumentType != null)
            {
                var renameInformation = new ProjectItemInformation(null, newName, this.ContentLocatorName, this, ProjectChangeAction.Add);
                OwnerDocumentType.AdjustReferencedProjectItem(ProjectItemType.ContentLocatorSubfield, renameInformation, true);
            }
        }

        /// <summary>
        /// Removes the zone with exactly this name, without trimming, and then tells the owner
        /// document type. Project items referencing "Locator.Zone" are removed before the delete is
        /// announced.
        /// </summary>
        public void RemoveZone(string zoneName)
        {
            if (string.IsNullOrWhiteSpace(zoneName))
            {
                throw new ArgumentNullException("zoneName");
            }
            // An unknown name throws instead of being ignored, unlike the Delete case of
            // AdjustReferencedProjectItem.
            ZoneDefinition zd = _zoneDefinitions.FirstOrDefault(z => z.Name == zoneName);
            if (zd == null)
            {
                throw new ArgumentException("The specified zone name does not exist.");
            }

            _zoneDefinitions.Remove(zd);

            if (_ownerContentLocator != null && _ownerDocumentType != null)
            {
                // The reference key joins the locator and zone names with a dot, which is why
                // RenameZone does not allow dots in zone names.
                OwnerDocumentType.RemoveReferencedProjectItem(ProjectItemType.ContentLocatorSubfield, string.Format("{0}.{1}", this.ContentLocatorName, zoneName), true);

                var renameInformation = new ProjectItemInformation(zoneName, null, this.ContentLocatorName, this, ProjectChangeAction.Delete);
                OwnerDocumentType.AdjustReferencedProjectItem(ProjectItemType.ContentLocatorSubfield, renameInformation, true);
            }
        }

        /// <summary>
        /// Renames a zone after validating the new name. The new name must be non-empty after
        /// trimming and not already used. It must contain no character invalid in paths or file
        /// names, and no dot. Only then is the rename announced with the old name.
        /// </summary>
        public void RenameZone(string oldName, string newName)
        {
            // The old name must match exactly, untrimmed.
            ZoneDefinition zd = _zoneDefinitions.FirstOrDefault(z => z.Name == oldName);
            if (zd == null)
            {
                throw new ArgumentException("The specified old zone name does not exist.");
            }
            if (string.IsNullOrWhiteSpace(newName))
            {
                throw new ArgumentNullException("newName");
            }
            string trimmedNewName = newName.Trim();
            // Renaming a zone to its own trimmed name also throws, because that name already
            // exists.
            if (this.ContainsZoneName(trimmedNewName))
            {
                throw new ArgumentException("The specified new zone name already exists.");
            }
            if (trimmedNewName.Intersect(Path.GetInvalidPathChars()).Any()
                || trimmedNewName.Intersect(Path.GetInvalidFileNameChars()).Any())
            {
                throw new ArgumentException(string.Format("The zone name {0} contains invalid characters.", trimmedNewName));
            }
            // Zone names appear as the second part of "Locator.Zone" keys, so a dot would make the
            // key ambiguous.
            if (trimmedNewName.Contains('.'))
            {
                throw new ArgumentException("Dot is an invalid name character.");
            }

            zd.Name = trimmedNewName;
            if (_ownerContentLocator != null && _ownerDocumentType != null)
            {
                var renameInformation = new ProjectItemInformation(oldName, trimmedNewName, this.ContentLocatorName, this, ProjectChangeAction.Rename);
                OwnerDocumentType.AdjustReferencedProjectItem(ProjectItemType.ContentLocatorSubfield, renameInformation, true);
            }
        }

        /// <summary>
        /// Moves a zone and announces the move by index. Both indices must be within the current
        /// zone count, or an exception is thrown.
        /// </summary>
        public void MoveZone(int oldIndex, int newIndex)
        {
            if (oldIndex < 0 || oldIndex >= _zoneDefinitions.Count)
            {
                throw new ArgumentException("oldIndex");
            }
            if (newIndex < 0 || newIndex >= _zoneDefinitions.Count)
            {
                throw new ArgumentException("newIndex");
            }

            _zoneDefinitions.Move(oldIndex, newIndex);

            if (_ownerContentLocator != null && _ownerDocumentType != null)
            {
                // Move announcements carry only the indices. Other locators apply a move only when
                // both indices fit their own zone count, and this locator ignores its own
                // announcement.
                var renameInformation = new ProjectItemInformation(oldIndex, newIndex, this.ContentLocatorName, this);
                OwnerDocumentType.AdjustReferencedProjectItem(ProjectItemType.ContentLocatorSubfield, renameInformation, true);
            }
        }

        #endregion

        /// <summary>
        /// Uses exact, case-sensitive name comparison; null, empty and whitespace-only names never
        /// match.
        /// </summary>
        public bool ContainsZoneName(string zoneName)
        {
            if (string.IsNullOrWhiteSpace(zoneName) || !_zoneDefinitions.Any(zd => zd.Name == zoneName))
            {
                return false;
            }
            return true;
        }

        #region Fields

        /// <summary>
        /// The owner references are set through the SetOwner methods and may stay null, which most
        /// callers check before use.
        /// </summary>
        private Project _ownerProject;
        private DocumentType _ownerDocumentType;
        private ContentLocator _ownerContentLocator;

        /// <summary>
        /// Zone order is the subfield order shown to the project, which MoveZone and announced
        /// moves change.
        /// </summary>
        private ObservableCollection<ZoneDefinition> _zoneDefinitions;
        private ReadOnlyObservableCollection<ZoneDefinition> _readOnlyZoneDefinitions;

        /// <summary>
        /// The layout page for classification ID N is at index N - 1; the list is filled in pass 2
        /// or by Load.
        /// </summary>
        private List<LayoutPage> _layoutPages;

        /// <summary>
        /// Null means untrained. The project is created in training or loading and released by
        /// Dispose or before being replaced.
        /// </summary>
        private Taldetro.Classification.Project _clsProject;

        private bool _applyZoneRegistration;
        private double _classificationThreshold;
        /// <summary>
        /// Not saved; every instance uses the constructor value.
        /// </summary>
        private double _clusteringThreshold;
        private bool _trainWithProject;
        #endregion

        #region Constant Fields

        /// <summary>
        /// Millimetres per inch, used to turn stored millimetre zones into pixels at the page's
        /// dpi.
        /// </summary>
        private const double _mmPerInch = 25.4;

        static string _zoneLocatorMethodName = "ZoneLocator";
        static string _zoneLocatorDisplayName = "Zone Locator";

        /// <summary>
        /// Save writes this version, and Load accepts it as the newest readable version.
        /// </summary>
        private const int _version = 4;
        /// <summary>
        /// Written first by Save; Load rejects a stream that starts with any other value.
        /// </summary>
        private const uint _magicHeader = 0xB4F6F013;

        #endregion


        #region Private Inner Classes

        /// <summary>
        /// A zone rectangle in page pixels, extended with the zone name, a learned width limit
        /// where -1 means none, and the confidence that the zone's match receives.
        /// </summary>
        private class AnchoredZoneRectangle : BoundingRectangle
        {
            public string Name;
            public int MaxWidth;
            public double Confidence;
        }

        #endregion
    }
}
