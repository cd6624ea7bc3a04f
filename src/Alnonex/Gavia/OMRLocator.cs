using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;

using Alnonex.Gavia.Matching;
using Alnonex.Taldetro.Classification;
using Alnonex.Taldetro.Classification.Layout;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Optical mark recognition: finds the check boxes of its OMR zones on form pages and reports whether they are checked.
    /// In layout mode it learns the check box positions per form layout from the training documents, like the ZoneLocator
    /// (forms registration with the Taldetro layout classifier); in label mode it looks for a check box beside the label
    /// texts of its zones, at the position learned from the training documents.
    /// A simple zone gives "1" (checked) or "0"; a zone of several check boxes gives one subfield per check box and the
    /// names of the checked ones as its text.
    /// </summary>
    public class OMRLocator : IContentLocatorMethod, IMethodStorage, IDisposable
    {
        public OMRLocator()
        {
            _zoneDefinitions = new ObservableCollection<OMRZoneDefinition>();
            _readOnlyZoneDefinitions = new ReadOnlyObservableCollection<OMRZoneDefinition>(_zoneDefinitions);
            _layoutPages = new List<LayoutOMRPage>();

            // New locators start in layout mode, with 0.7 for extraction and 0.9 for clustering
            // training pages.
            _locatorMode = OMRLocatorMode.Layout;
            _classificationThreshold = 0.7;
            _clusteringThreshold = 0.9;
        }

        public void Dispose()
        {
            // The field is set to null, so a second call does nothing.
            if (_clsProject != null)
            {
                _clsProject.Dispose();
                _clsProject = null;
            }
            GC.SuppressFinalize(this);
        }

        #region IContentLocatorMethod and IMethodStorage Interfaces

        public static string LocatorMethodName
        {
            get { return _omrLocatorMethodName; }
        }

        public string MethodName
        {
            get { return _omrLocatorMethodName; }
        }

        public string DisplayName
        {
            get { return _omrLocatorDisplayName; }
        }

        public int StorageVersion
        {
            get { return _version; }
        }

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

        public void ExtractForTest(Document document, string subfieldToTest)
        {
            // A test of a single subfield extracts nothing.
            if (subfieldToTest == null)
                Extract(document);
        }

        public void Extract(Document document)
        {
            foreach (Page page in document.Pages)
            {
                if (!PageLimitHelper.CanUsePage(_ownerContentLocator, page, document) || !page.HasPageImage)
                    continue;

                Taldetro.Image image = page.GetBitonalPageImage();
                if (image == null)
                    continue;

                // Kept per page: a zone found on one page is still searched on the next.
                HashSet<string> foundZones = new HashSet<string>();
                // Layout runs before labels so that, in LayoutAndLabels mode, a zone already found
                // by layout is not searched again by label.
                if (_locatorMode != OMRLocatorMode.Labels)
                    ExtractLayoutZones(page, image, foundZones);
                if (_locatorMode != OMRLocatorMode.Layout)
                    ExtractLabelZones(page, image, foundZones);
            }
        }

        public TrainingResult Train(IList<Document> trainingDocuments, IList<Document> trainingSnippets, TrainingProgressCallback progressCallback)
        {
            // field (or field.subfield) name -> zone name
            Dictionary<string, string> mappedFields = GetMappedFields();
            if (mappedFields == null)
                return TrainingResult.NoEntity;
            if (mappedFields.Count == 0)
                return TrainingResult.NoField;

            List<TrainingLayoutOMRPage> trainedPages = new List<TrainingLayoutOMRPage>();
            for (int i = 0; i < trainingDocuments.Count; i++)
            {
                List<TrainingLayoutOMRZone> zones = GetTrainedZonesFromDocument(trainingDocuments[i], mappedFields);
                trainedPages.AddRange(CreateLayoutPages(trainingDocuments[i], i, zones));
            }
            // No training document has a mapped field with all of its check boxes tagged.
            if (trainedPages.Count == 0)
                return TrainingResult.NoTrainedWords;

            // Label mode trains no classification project. The trained pages serve only to locate
            // the tagged check boxes beside the labels.
            if (_locatorMode == OMRLocatorMode.Labels)
            {
                TrainLabels(trainingDocuments, trainedPages);
                return TrainingResult.Ok;
            }

            TrainingResult trainResult;
            List<TrainingLayoutOMRCluster> clusters = TrainDocuments_Pass1(trainedPages, progressCallback, out trainResult);
            if (trainResult != TrainingResult.Ok)
                return trainResult;

            OmrZoneConflictInfos conflictInfos = new OmrZoneConflictInfos();
            FormsRegistrationOMR.MergeTrainingZones(clusters, _classificationThreshold, conflictInfos);

            // Pass 2 builds a new project from the merged clusters, discarding the one used for
            // clustering.
            trainResult = TrainDocuments_Pass2(clusters, trainedPages.Count, progressCallback);
            if (trainResult != TrainingResult.Ok)
                return trainResult;

            // LayoutAndLabels: the labels only after the layout pass, so that a refused layout licence leaves the locator untrained
            if (_locatorMode != OMRLocatorMode.Layout)
                TrainLabels(trainingDocuments, trainedPages);

            return CreateConflictInformation(trainingDocuments, conflictInfos, progressCallback);
        }

        public void Save(Stream outputStream)
        {
            if (outputStream == null)
                throw new ArgumentNullException("outputStream");

            using (var writer = new NCBinaryWriter(outputStream, Encoding.UTF8, true))
            {
                writer.Write(_magicHeader);
                writer.Write(_version);

                writer.Write(_zoneDefinitions.Count);
                foreach (OMRZoneDefinition zd in _zoneDefinitions)
                    zd.Save(writer);

                writer.Write((int)_locatorMode);
                writer.Write(_classificationThreshold);
                // The flag says whether a classification project exists. Load reads the layout
                // pages and the project only when it is set, so both sides must keep this order.
                writer.Write(_clsProject != null);

                if (_clsProject != null)
                {
                    writer.Write(_layoutPages.Count);
                    foreach (LayoutOMRPage layoutPage in _layoutPages)
                        layoutPage.Save(writer);

                    byte[] projectBytes;
                    using (MemoryStream mem = new MemoryStream())
                    {
                        _clsProject.Save(mem);
                        projectBytes = mem.ToArray();
                    }
                    // The length prefix lets Load read exactly the project's bytes from the shared
                    // stream.
                    writer.Write(projectBytes.Length);
                    writer.Write(projectBytes);
                }
            }
        }

        public void Load(Stream inputStream)
        {
            if (inputStream == null)
                throw new ArgumentNullException("inputStream");

            using (var reader = new NCBinaryReader(inputStream, Encoding.UTF8, true))
            {
                uint magicHeader = reader.ReadUInt32();
                if (magicHeader != _magicHeader)
                    throw new InvalidDataException(string.Format("Wrong data header ({0}) for OMR locator detected.", magicHeader));

                int version = reader.ReadInt32();
                // Versions 1 to _version are read. The version is passed on to the zone
                // definitions and layout pages, which read the fields of older formats.
                if (version < 1 || version > _version)
                    throw new InvalidDataException(string.Format("Invalid version ({0}) for OMR locator detected.", version));

                _zoneDefinitions.Clear();
                int zoneCount = reader.ReadInt32();
                for (int i = 0; i < zoneCount; i++)
                    _zoneDefinitions.Add(new OMRZoneDefinition(this, reader, version));

                _locatorMode = (OMRLocatorMode)reader.ReadInt32();
                // The clustering threshold is not stored and keeps its constructor value.
                _classificationThreshold = reader.ReadDouble();
                bool isTrained = reader.ReadBoolean();

                _layoutPages = new List<LayoutOMRPage>();
                if (isTrained)
                {
                    int pagesCount = reader.ReadInt32();
                    for (int i = 0; i < pagesCount; i++)
                        _layoutPages.Add(new LayoutOMRPage(reader, version));

                    int length = reader.ReadInt32();
                    _clsProject = new Taldetro.Classification.Project();
                    using (MemoryStream mem = new MemoryStream(reader.ReadBytes(length)))
                        _clsProject.Load(mem);
                    // The feature licence is activated on every loaded project, as on each new one
                    // in InitializeClassificationProject.
                    ActivateClassifierLicense(_clsProject);
                }
            }
            // The loaded zones may carry other label texts, so the cached dictionary is rebuilt on
            // next use.
            ClearDictionaries();
        }

        public List<string> Subfields
        {
            get { return _zoneDefinitions.Select(zd => zd.Name).ToList(); }
        }

        public void InitializeSubfields(IList<string> subfields)
        {
            if (subfields == null)
                throw new ArgumentNullException();

            // Replaces all zones; the label dictionary is dropped with them.
            _zoneDefinitions.Clear();
            foreach (string name in subfields)
                _zoneDefinitions.Add(new OMRZoneDefinition(this, name));
            ClearDictionaries();
        }

        public bool SupportsSubfields
        {
            get { return true; }
        }

        public bool SupportsFieldGroups
        {
            get { return true; }
        }

        /// <summary>
        /// A zone of several check boxes has one subfield per check box.
        /// </summary>
        public bool SupportFieldGroupsInSubfield(string subfieldName)
        {
            OMRZoneDefinition zd = GetZoneDefinition(subfieldName);
            return zd != null && !zd.IsSimpleOMRZone;
        }

        public List<string> GetSubfieldFieldGroup(string subfieldName)
        {
            OMRZoneDefinition zd = GetZoneDefinition(subfieldName);
            if (zd == null || zd.IsSimpleOMRZone)
                return null;
            return zd.SubfieldDefinitions.Select(sd => sd.Name).ToList();
        }

        public bool SupportsTraining
        {
            get { return true; }
        }

        public bool IsProjectItemReferenced(ProjectItemType itemType, string itemName)
        {
            return false;
        }

        public void RemoveReferencedProjectItem(ProjectItemType itemType, string itemName)
        {
        }

        public void AdjustReferencedProjectItem(ProjectItemType itemType, ProjectItemInformation renameInformation)
        {
            // Changes this locator sent itself (AddZone through NotifyZoneChange) are ignored, so
            // the zone is not added twice.
            if (itemType != ProjectItemType.ContentLocatorSubfield || _ownerContentLocator == null
                || renameInformation.ParentName != _ownerContentLocator.Name || renameInformation.SourceItem == this)
                return;

            OMRZoneDefinition zd = GetZoneDefinition(renameInformation.OldItemName);
            switch (renameInformation.ChangeAction)
            {
                case ProjectChangeAction.Rename:
                    if (zd != null)
                        zd.Name = renameInformation.NewItemName;
                    break;
                case ProjectChangeAction.Add:
                    // An Add for a name that already has a zone is ignored.
                    if (GetZoneDefinition(renameInformation.NewItemName) == null)
                        _zoneDefinitions.Add(new OMRZoneDefinition(this, renameInformation.NewItemName));
                    break;
                case ProjectChangeAction.Delete:
                    if (zd != null)
                        _zoneDefinitions.Remove(zd);
                    break;
                case ProjectChangeAction.Move:
                    // A move is done only when both indices lie within the zone list.
                    if (renameInformation.OldIndex >= 0 && renameInformation.OldIndex < _zoneDefinitions.Count
                        && renameInformation.NewIndex >= 0 && renameInformation.NewIndex < _zoneDefinitions.Count)
                        _zoneDefinitions.Move(renameInformation.OldIndex, renameInformation.NewIndex);
                    break;
            }
        }

        public ContentLocatorExtractionPhase ExtractionPhase
        {
            get { return ContentLocatorExtractionPhase.Phase1; }
        }

        public bool AllowMatchOverlapDefault
        {
            get { return false; }
        }

        #endregion

        #region Public static methods

        public static void Register()
        {
            MethodFactory.RegisterContentLocatorFactory(_omrLocatorMethodName, _omrLocatorDisplayName, OMRLocatorMethodFactory);
        }

        public static IContentLocatorMethod OMRLocatorMethodFactory()
        {
            return new OMRLocator();
        }

        #endregion

        #region Public Properties

        public DocumentType OwnerDocumentType
        {
            get { return _ownerDocumentType; }
        }

        public ContentLocator OwnerContentLocator
        {
            get { return _ownerContentLocator; }
        }

        internal string ContentLocatorName
        {
            get { return _ownerContentLocator != null ? _ownerContentLocator.Name : null; }
        }

        public ReadOnlyObservableCollection<OMRZoneDefinition> ZoneDefinitions
        {
            get { return _readOnlyZoneDefinitions; }
        }

        public OMRLocatorMode LocatorMode
        {
            get { return _locatorMode; }
            set { _locatorMode = value; }
        }

        #endregion

        #region Zone Management

        public OMRZoneDefinition AddZone(string newName)
        {
            // A blank or whitespace name also gives ArgumentNullException.
            if (string.IsNullOrWhiteSpace(newName))
                throw new ArgumentNullException("newName");
            // The name is trimmed before the duplicate check, so " A " and "A" collide. The
            // comparison is case-sensitive.
            newName = newName.Trim();
            if (GetZoneDefinition(newName) != null)
                throw new ArgumentException("The specified zone name already exists.");

            OMRZoneDefinition zd = new OMRZoneDefinition(this, newName);
            _zoneDefinitions.Add(zd);
            NotifyZoneChange(new ProjectItemInformation(null, newName, ContentLocatorName, this, ProjectChangeAction.Add));
            return zd;
        }

        private void NotifyZoneChange(ProjectItemInformation itemInformation)
        {
            if (_ownerContentLocator != null && _ownerDocumentType != null)
                _ownerDocumentType.AdjustReferencedProjectItem(ProjectItemType.ContentLocatorSubfield, itemInformation, true);
        }

        public OMRZoneDefinition GetZoneDefinition(string zoneName)
        {
            return _zoneDefinitions.FirstOrDefault(zd => zd.Name == zoneName);
        }

        /// <summary>
        /// Drops the label dictionary; it is built again from the label definitions when next needed.
        /// </summary>
        public void ClearDictionaries()
        {
            _labelDictionary = null;
        }

        #endregion

        #region Extraction

        private void ExtractLayoutZones(Page page, Taldetro.Image image, HashSet<string> foundZones)
        {
            LayoutPageClsResult clsResult = ClassifyPageImage(image, _classificationThreshold);
            // ClassifyPageImage never returns an ID below 1, so only the upper bound needs
            // checking. An ID without a layout page leaves the page to the label search.
            if (clsResult == null || clsResult.ClassificationID > _layoutPages.Count)
                return;

            // Document type IDs start at 1, and TrainDocuments_Pass2 adds them in the order of
            // _layoutPages, checking each returned ID. So type n belongs to _layoutPages[n - 1].
            LayoutOMRPage layoutPage = _layoutPages[clsResult.ClassificationID - 1];
            foreach (LayoutOMRZone layoutZone in layoutPage.LayoutZones)
            {
                OMRZoneDefinition zd = GetZoneDefinition(layoutZone.ZoneName);
                if (zd == null)
                    continue;

                List<BoundingRectangle> checkboxes = new List<BoundingRectangle>();
                for (int i = 0; i < layoutZone.ZoneRectangles.Count; i++)
                {
                    LayoutOMRRectangle rect = layoutZone.ZoneRectangles[i];
                    // Trained rectangles are kept in millimetres and scaled by this page's
                    // resolution. E.g. 10 mm at 300 dpi gives 10 * 300 / 25.4 = 118.1, rounded to
                    // 118 px.
                    BoundingRectangle checkbox = new BoundingRectangle
                    {
                        Left = (int)Math.Round(rect.LeftMM * page.XResolution / _mmPerInch),
                        Top = (int)Math.Round(rect.TopMM * page.YResolution / _mmPerInch),
                        Width = (int)Math.Round(rect.WidthMM * page.XResolution / _mmPerInch),
                        Height = (int)Math.Round(rect.HeightMM * page.YResolution / _mmPerInch)
                    };

                    // the check box as forms registration found it on this page (its training tag name carries the checked state)
                    string tagName = string.Format("{0}.{1}", zd.Name, zd.IsSimpleOMRZone ? "" : zd.SubfieldDefinitions[i].Name);
                    // The reference page was tagged with its checked state, which is unknown here,
                    // so both tag names are tried. A simple zone's tag is the zone name with a
                    // trailing dot, as in TrainDocuments_Pass2.
                    FormsRegistrationFeature registered =
                        FormsRegistration.FindFormsRegistrationZone(clsResult.FormsRegistrationResult, tagName + ",1", checkbox.Left, checkbox.Top, checkbox.Right, checkbox.Bottom)
                        ?? FormsRegistration.FindFormsRegistrationZone(clsResult.FormsRegistrationResult, tagName + ",0", checkbox.Left, checkbox.Top, checkbox.Right, checkbox.Bottom);
                    // When forms registration found the box, its corrected position replaces the
                    // one scaled from the trained millimetres. Otherwise the scaled rectangle is
                    // used as is.
                    if (registered != null)
                        checkbox = new BoundingRectangle { Left = registered.CorrectedLeft, Top = registered.CorrectedTop, Width = registered.CorrectedWidth, Height = registered.CorrectedHeight };
                    checkboxes.Add(checkbox);
                }

                if (AddZoneMatch(page, image, zd, checkboxes, clsResult.Confidence))
                    foundZones.Add(zd.Name);
            }
        }

        private void ExtractLabelZones(Page page, Taldetro.Image image, HashSet<string> foundZones)
        {
            foreach (OMRZoneDefinition zd in _zoneDefinitions)
            {
                if (foundZones.Contains(zd.Name))
                    continue;

                int checkboxCount = zd.IsSimpleOMRZone ? 1 : zd.SubfieldDefinitions.Count;
                BoundingRectangle[] checkboxes = new BoundingRectangle[checkboxCount];
                foreach (OMRLabelDefinition label in zd.LabelDefinitions.Where(l => l.IsTrained && !l.IsExcluded))
                {
                    // A label whose subfield name no longer exists gives -1 and is skipped. For a
                    // simple zone, every label fills the single box.
                    int index = zd.IsSimpleOMRZone ? 0 : zd.SubfieldDefinitions.ToList().FindIndex(sd => sd.Name == label.SubfieldName);
                    // The first trained label that finds its text fills a check box. Later labels
                    // for the same box are skipped.
                    if (index < 0 || checkboxes[index] != null)
                        continue;

                    // Only the first occurrence of the text, in sentence and word order, is used.
                    BoundingRectangle labelRect = FindLabels(page, label.LabelText).FirstOrDefault();
                    if (labelRect != null)
                        checkboxes[index] = GetCheckboxArea(labelRect, label, page.XResolution, page.YResolution);
                }

                // A zone is matched only when every check box got an area. The confidence is fixed
                // at 1.0, as no classification is involved.
                if (checkboxes.All(c => c != null))
                    AddZoneMatch(page, image, zd, checkboxes.ToList(), 1.0);
            }
        }

        /// <summary>
        /// Creates the zone match of an OMR zone from the check box areas of its subfields.
        /// </summary>
        private bool AddZoneMatch(Page page, Taldetro.Image image, OMRZoneDefinition zd, List<BoundingRectangle> checkboxes, double confidence)
        {
            int checkboxCount = zd.IsSimpleOMRZone ? 1 : zd.SubfieldDefinitions.Count;
            // Rectangles and subfields can differ in number when subfields change after training.
            // The zone is then not matched, and in LayoutAndLabels mode it is left to the label
            // search.
            if (checkboxes.Count != checkboxCount)
                return false;

            // A simple zone gets no subfields; its result is only the match text.
            ZoneMatch zoneMatch = new ZoneMatch(zd.IsSimpleOMRZone ? 0 : checkboxCount);
            zoneMatch.LocatorMethod = _omrLocatorMethodName;
            zoneMatch.LocatorName = string.Format("{0}.{1}", ContentLocatorName, zd.Name);
            zoneMatch.Confidence = confidence;
            zoneMatch.Left = checkboxes.Min(c => c.Left);
            zoneMatch.Top = checkboxes.Min(c => c.Top);
            zoneMatch.Width = checkboxes.Max(c => c.Right) - zoneMatch.Left;
            zoneMatch.Height = checkboxes.Max(c => c.Bottom) - zoneMatch.Top;

            List<string> checkedNames = new List<string>();
            for (int i = 0; i < checkboxCount; i++)
            {
                bool isChecked = IsChecked(image, checkboxes[i]);
                if (zd.IsSimpleOMRZone)
                {
                    zoneMatch.Text = isChecked ? "1" : "0";
                    continue;
                }

                ZoneMatchSubfield subfield = zoneMatch.Subfields[i];
                subfield.SubfieldName = zd.SubfieldDefinitions[i].Name;
                subfield.Confidence = confidence;
                subfield.Left = checkboxes[i].Left;
                subfield.Top = checkboxes[i].Top;
                subfield.Width = checkboxes[i].Width;
                subfield.Height = checkboxes[i].Height;
                subfield.Text = isChecked ? "1" : "0";
                if (isChecked)
                    checkedNames.Add(subfield.SubfieldName);
            }
            // E.g. boxes A, B, C with A and C checked give "A, C"; nothing checked gives an empty
            // text.
            if (!zd.IsSimpleOMRZone)
                zoneMatch.Text = string.Join(", ", checkedNames);

            page.AddZoneMatch(zoneMatch);
            return true;
        }

        /// <summary>
        /// A check box is checked when the inside of the box (without its frame) has enough black pixels.
        /// </summary>
        private static bool IsChecked(Taldetro.Image image, BoundingRectangle checkbox)
        {
            // A fifth is cut off each side to leave out the frame. E.g. a 50 px box at Left 100 is
            // inspected from 110 to 140. The area is clamped to the image, and an empty area
            // counts as unchecked.
            int left = Math.Max(0, checkbox.Left + checkbox.Width / 5);
            int top = Math.Max(0, checkbox.Top + checkbox.Height / 5);
            int right = Math.Min(image.Width, checkbox.Right - checkbox.Width / 5);
            int bottom = Math.Min(image.Height, checkbox.Bottom - checkbox.Height / 5);
            if (right <= left || bottom <= top)
                return false;

            return image.CalculateBlackness(left, top, right - left, bottom - top) >= _checkedBlackness;
        }

        /// <summary>
        /// The check box area beside a label, as trained: the label is left of, right of, above or below the check box.
        /// </summary>
        private static BoundingRectangle GetCheckboxArea(BoundingRectangle label, OMRLabelDefinition labelDef, double xResolution, double yResolution)
        {
            // Trained sizes are in mm. E.g. a distance of 2 mm at 300 dpi gives 2 * 300 / 25.4 =
            // 23.6, rounded to 24 px.
            int width = (int)Math.Round(labelDef.CheckboxAreaWidth * xResolution / _mmPerInch);
            int height = (int)Math.Round(labelDef.CheckboxAreaHeight * yResolution / _mmPerInch);
            int distanceX = (int)Math.Round(labelDef.LabelDistance * xResolution / _mmPerInch);
            int distanceY = (int)Math.Round(labelDef.LabelDistance * yResolution / _mmPerInch);
            // These offsets align the box's middle with the label's middle on the other axis.
            int centerX = label.Left + label.Width / 2 - width / 2;
            int centerY = label.Top + label.Height / 2 - height / 2;

            // LabelPosition is the side of the box the label is on, as GetLabelPosition sets it.
            // E.g. for a label on the left, the box starts right of the label's right edge. Right
            // is the default case.
            switch (labelDef.LabelPosition)
            {
                case OMRLabelPosition.Left:
                    return new BoundingRectangle { Left = label.Right + distanceX, Top = centerY, Width = width, Height = height };
                case OMRLabelPosition.Above:
                    return new BoundingRectangle { Left = centerX, Top = label.Bottom + distanceY, Width = width, Height = height };
                case OMRLabelPosition.Below:
                    return new BoundingRectangle { Left = centerX, Top = label.Top - distanceY - height, Width = width, Height = height };
                default:
                    return new BoundingRectangle { Left = label.Left - distanceX - width, Top = centerY, Width = width, Height = height };
            }
        }

        /// <summary>
        /// Finds the occurrences of a label text on the page, with the label dictionary of all zones.
        /// </summary>
        private IEnumerable<BoundingRectangle> FindLabels(Page page, string labelText)
        {
            // Built lazily from the distinct non-blank label texts of all zones, ignoring case,
            // and kept until ClearDictionaries. The method is an iterator, so this runs on first
            // enumeration, not on the call.
            if (_labelDictionary == null)
            {
                _labelDictionary = new PhraseDictionary();
                _labelDictionary.SetIgnoreCase(true);
                foreach (string text in _zoneDefinitions.SelectMany(zd => zd.LabelDefinitions).Select(l => l.LabelText).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct())
                    _labelDictionary.AddPhrase(DictionaryDefinition.SplitPhrase(text), text);
            }

            foreach (Sentence sentence in page.Paragraphs.SelectMany(p => p.Sentences))
            {
                List<string> words = sentence.Words.Select(w => w.Text).ToList();
                for (int i = 0; i < words.Count; i++)
                {
                    // Each phrase is added with its own text as ID, so this keeps only matches of
                    // the requested label. Searches start at every word of a sentence, so a label
                    // never spans sentences.
                    foreach (PhraseSearchResultItem item in _labelDictionary.SearchPhrase(words, null, i).ResultItems.Where(r => r.ExternalPhraseID == labelText))
                    {
                        List<Word> labelWords = sentence.Words.Skip(i).Take(item.WordCount).ToList();
                        int left = labelWords.Min(w => w.Left), top = labelWords.Min(w => w.Top);
                        yield return new BoundingRectangle { Left = left, Top = top, Width = labelWords.Max(w => w.Right) - left, Height = labelWords.Max(w => w.Bottom) - top };
                    }
                }
            }
        }

        #endregion

        #region Training

        /// <summary>
        /// Maps the fields (and block field subfields) filled from this locator's zones to the zone names;
        /// null if no entity type takes this locator as its source.
        /// </summary>
        private Dictionary<string, string> GetMappedFields()
        {
            Dictionary<string, string> mappedEntities = new Dictionary<string, string>();
            // Needs the owner document type and content locator to be set.
            foreach (EntityType ent in _ownerDocumentType.Entities)
            {
                if (ent.SourceLocatorName == _ownerContentLocator.Name && GetZoneDefinition(ent.SourceSubField) != null)
                    mappedEntities.Add(ent.Name, ent.SourceSubField);
            }
            // Null means no entity takes this locator as its source (NoEntity). An empty result
            // later means entities exist but no field maps to them (NoField).
            if (mappedEntities.Count == 0)
                return null;

            Dictionary<string, string> mappedFields = new Dictionary<string, string>();
            foreach (FieldType field in _ownerDocumentType.Fields)
            {
                // Only the first mapping of a field onto one of these entities counts.
                FieldResultMapping mapping = field.FieldResultMappings.FirstOrDefault(m => mappedEntities.ContainsKey(m.EntityTypeName));
                if (mapping != null)
                    mappedFields.Add(field.Name, mappedEntities[mapping.EntityTypeName]);
            }
            return mappedFields;
        }

        /// <summary>
        /// The tagged check boxes of a training document: a simple zone's field has the check box as its zone location
        /// and "1" as text when checked; a zone of several check boxes has one such subfield per check box.
        /// </summary>
        private List<TrainingLayoutOMRZone> GetTrainedZonesFromDocument(Document trainingDoc, Dictionary<string, string> mappedFields)
        {
            List<TrainingLayoutOMRZone> zones = new List<TrainingLayoutOMRZone>();
            foreach (FieldCategory fCategory in trainingDoc.FieldCategories)
            {
                string zoneName;
                if (!mappedFields.TryGetValue(fCategory.CategoryName, out zoneName))
                    continue;

                OMRZoneDefinition zd = GetZoneDefinition(zoneName);
                foreach (Field fld in fCategory.Fields)
                {
                    // A simple zone has one rectangle with subfield name "", which gives the tag
                    // name "zone." in training and extraction.
                    List<string> subfieldNames = zd.IsSimpleOMRZone ? new List<string> { "" } : zd.SubfieldDefinitions.Select(sd => sd.Name).ToList();
                    TrainingLayoutOMRZone zone = new TrainingLayoutOMRZone(subfieldNames.Count) { ZoneName = zoneName };
                    bool complete = true;
                    for (int i = 0; i < subfieldNames.Count && complete; i++)
                    {
                        Subfield subfield = zd.IsSimpleOMRZone ? null : fld.GetSubfieldByName(subfieldNames[i]);
                        EntityLocation location = zd.IsSimpleOMRZone ? fld.Locations.FirstOrDefault() : subfield?.Locations.FirstOrDefault();
                        // A field is used only when every check box has a zone-mode location. One
                        // missing box drops the whole field.
                        complete = location != null && location.IsInZoneMode;
                        if (!complete)
                            break;

                        ZoneRectangle rect = zone.ZoneRectangles[i];
                        rect.Left = location.Left;
                        rect.Top = location.Top;
                        rect.Width = location.Width;
                        rect.Height = location.Height;
                        rect.Subfield = subfieldNames[i];
                        // Only the exact text "1" counts as checked.
                        rect.IsChecked = (zd.IsSimpleOMRZone ? fld.Text : subfield.Text) == "1";
                        // The zone's page comes from its locations; the last box read sets it.
                        zone.PageIndex = location.DisplayPageIndex;
                    }
                    if (complete)
                        zones.Add(zone);
                }
            }
            return zones;
        }

        private List<TrainingLayoutOMRPage> CreateLayoutPages(Document trainingDoc, int trainingDocIndex, List<TrainingLayoutOMRZone> zones)
        {
            List<TrainingLayoutOMRPage> pages = new List<TrainingLayoutOMRPage>();
            // This sorts the caller's list in place to group the zones by page. E.g. page indices
            // 0, 0, 2 give two pages with zone ranges [0, 2) and [2, 3). No zones give no pages.
            zones.Sort((l, r) => l.PageIndex.CompareTo(r.PageIndex));
            int start = 0;
            for (int i = 1; i <= zones.Count; i++)
            {
                if (i == zones.Count || zones[i].PageIndex != zones[start].PageIndex)
                {
                    pages.Add(new TrainingLayoutOMRPage(trainingDoc, trainingDocIndex, zones[start].PageIndex, zones, start, i));
                    start = i;
                }
            }
            return pages;
        }

        /// <summary>
        /// Learns where each label stands relative to its check box: the nearest occurrence of the label text on the
        /// trained pages gives the position, the distance and the check box size (in mm, averaged over all pages).
        /// </summary>
        private void TrainLabels(IList<Document> trainingDocuments, List<TrainingLayoutOMRPage> trainedPages)
        {
            foreach (OMRZoneDefinition zd in _zoneDefinitions)
            {
                foreach (OMRLabelDefinition label in zd.LabelDefinitions.Where(l => !l.IsExcluded))
                {
                    double distance = 0, width = 0, height = 0;
                    int count = 0;
                    List<string> sources = new List<string>();
                    foreach (TrainingLayoutOMRPage trainedPage in trainedPages)
                    {
                        Page page = trainingDocuments[trainedPage.DocumentIndex].Pages[trainedPage.PageIndex];
                        List<BoundingRectangle> labels = FindLabels(page, label.LabelText).ToList();
                        foreach (ZoneRectangle checkbox in trainedPage.Zones.Where(z => z.ZoneName == zd.Name).SelectMany(z => z.ZoneRectangles)
                            .Where(r => zd.IsSimpleOMRZone || r.Subfield == label.SubfieldName))
                        {
                            // Nearest means the smallest sum of the x and y distances between the
                            // centres.
                            BoundingRectangle nearest = labels.OrderBy(l => Math.Abs(l.Left + l.Width / 2 - checkbox.Left - checkbox.Width / 2)
                                + Math.Abs(l.Top + l.Height / 2 - checkbox.Top - checkbox.Height / 2)).FirstOrDefault();
                            if (nearest == null)
                                continue;

                            double gapX, gapY;
                            // Each occurrence sets the position again, so the last one found
                            // stays, while distance and size are averaged.
                            label.LabelPosition = GetLabelPosition(nearest, checkbox, out gapX, out gapY);
                            bool horizontal = label.LabelPosition == OMRLabelPosition.Left || label.LabelPosition == OMRLabelPosition.Right;
                            // Pixels are converted back to mm. E.g. 118 px at 300 dpi is 118 *
                            // 25.4 / 300 = 9.99 mm.
                            distance += horizontal ? gapX * _mmPerInch / page.XResolution : gapY * _mmPerInch / page.YResolution;
                            width += checkbox.Width * _mmPerInch / page.XResolution;
                            height += checkbox.Height * _mmPerInch / page.YResolution;
                            count++;
                            sources.Add(trainedPage.DocumentDescription);
                        }
                    }

                    // A label with no occurrence is marked untrained and skipped at extraction.
                    // Its earlier distance and size are left unchanged.
                    label.IsTrained = count > 0;
                    label.TrainingReferenceCount = count;
                    label.Sources = sources;
                    if (count > 0)
                    {
                        label.LabelDistance = distance / count;
                        label.CheckboxAreaWidth = width / count;
                        label.CheckboxAreaHeight = height / count;
                    }
                }
            }
        }

        private static OMRLabelPosition GetLabelPosition(BoundingRectangle label, BoundingRectangle checkbox, out double gapX, out double gapY)
        {
            // A negative gap means the rectangles overlap on that axis. E.g. a label 20 px right
            // of the box and overlapping it vertically gives gapX = 20 and gapY < 0, so Right.
            // Ties count as horizontal.
            gapX = Math.Max(label.Left - checkbox.Right, checkbox.Left - label.Right);
            gapY = Math.Max(label.Top - checkbox.Bottom, checkbox.Top - label.Bottom);
            if (gapX >= gapY)
                return label.Left >= checkbox.Right ? OMRLabelPosition.Right : OMRLabelPosition.Left;
            return label.Top >= checkbox.Bottom ? OMRLabelPosition.Below : OMRLabelPosition.Above;
        }

        // Trains the training pages into a new classification project, which gives the clusters of pages of the same layout
        private List<TrainingLayoutOMRCluster> TrainDocuments_Pass1(List<TrainingLayoutOMRPage> trainedPages, TrainingProgressCallback progressCallback, out TrainingResult trainingResult)
        {
            InitializeClassificationProject();

            Dictionary<int, TrainingLayoutOMRCluster> clusters = new Dictionary<int, TrainingLayoutOMRCluster>();
            trainingResult = TrainingResult.Ok;
            for (int i = 0; i < trainedPages.Count; i++)
            {
                TrainingLayoutOMRPage page = trainedPages[i];
                // The clustering threshold (0.9, against 0.7 for extraction) joins a page to a
                // cluster only when it is very close to it. Otherwise the page starts a new
                // cluster.
                LayoutPageClsResult clsResult = ClassifyPageImage(page.Image, _clusteringThreshold);

                int clusterId;
                if (clsResult != null)
                {
                    clusterId = clsResult.ClassificationID;
                    // The ID names a document type added here for an earlier cluster, so the entry
                    // exists.
                    clusters[clusterId].Pages.Add(page);
                }
                else
                {
                    // The project hands out document type IDs 1, 2, 3... in the order they are
                    // added, so the next cluster ID is the count plus one. The check below throws
                    // if that ever differs.
                    clusterId = clusters.Count + 1;
                    clusters[clusterId] = new TrainingLayoutOMRCluster(clusterId, new List<TrainingLayoutOMRPage> { page });
                    if (_clsProject.AddDocumentType(clusterId.ToString(), null).DocTypeID != clusterId)
                        throw new ApplicationException("OMRLocator: Invalid document type ID returned");
                }

                // Training right after each page lets the following pages be compared against it.
                _clsProject.IncrementalTrainClassification(CreateClassificationDocument(page.Image, clusterId));

                if (progressCallback != null && progressCallback("Training OMR zones", TrainingProgressStatus.RunFeatureOptimization, i, trainedPages.Count))
                {
                    trainingResult = TrainingResult.Cancelled;
                    break;
                }
            }
            return clusters.Values.ToList();
        }

        // Trains the first page of each cluster with its check boxes tagged for forms registration, then the others
        private TrainingResult TrainDocuments_Pass2(List<TrainingLayoutOMRCluster> clusters, int trainPagesCount, TrainingProgressCallback progressCallback)
        {
            // Starts again from an empty project, which also empties _layoutPages. Only the merged
            // clusters and their reference pages are trained.
            InitializeClassificationProject();

            TaggedTrainingSet tagSet = new TaggedTrainingSet();
            foreach (TrainingLayoutOMRCluster cluster in clusters)
            {
                int id = cluster.ClassificationID;
                // Only this first page carries the tagged check boxes. The other pages of the
                // cluster are trained untagged further down.
                TrainingLayoutOMRPage refPage = cluster.Pages[0];
                _layoutPages.Add(new LayoutOMRPage(id, refPage));
                if (_clsProject.AddDocumentType(id.ToString(), null).DocTypeID != id)
                    throw new ApplicationException("OMRLocator: Invalid document type ID returned");

                var taggedDocument = new TaggedTrainingDocument(CreateClassificationDocument(refPage.Image, id), string.Format("trainingDoc{0}", id));
                foreach (TrainingLayoutOMRZone zone in refPage.Zones)
                {
                    foreach (ZoneRectangle rect in zone.ZoneRectangles)
                    {
                        // The tag name is "zone.subfield,1" or "zone.subfield,0".
                        // ExtractLayoutZones builds the same names to find the box, so both must
                        // change together.
                        string tagName = string.Format("{0}.{1},{2}", zone.ZoneName, rect.Subfield, rect.IsChecked ? "1" : "0");
                        taggedDocument.AddTag(new XmlDocumentTag(id, rect.Top, rect.Left, rect.Width, rect.Height, 0, 1, tagName));
                    }
                }
                tagSet.AddTrainingDocument(taggedDocument);
            }
            _clsProject.TrainClassification(tagSet);

            // The reference pages count as done, so progress goes on from the cluster count up to
            // trainPagesCount.
            int k = clusters.Count;
            foreach (TrainingLayoutOMRCluster cluster in clusters)
            {
                for (int i = 1; i < cluster.Pages.Count; i++)
                {
                    _clsProject.IncrementalTrainClassification(CreateClassificationDocument(cluster.Pages[i].Image, cluster.ClassificationID));
                    if (progressCallback != null && progressCallback("Training OMR zones", TrainingProgressStatus.RunFeatureOptimization, ++k, trainPagesCount))
                        return TrainingResult.Cancelled;
                }
            }
            return TrainingResult.Ok;
        }

        // Stores the zone conflicts found while merging the clusters in the conflict information of the training documents
        private TrainingResult CreateConflictInformation(IList<Document> trainingDocuments, OmrZoneConflictInfos conflictInfos, TrainingProgressCallback progressCallback)
        {
            for (int i = 0; i < trainingDocuments.Count; i++)
            {
                if (progressCallback != null && progressCallback("Detecting training set conflicts", TrainingProgressStatus.RunFeatureOptimization, i, trainingDocuments.Count))
                    return TrainingResult.Cancelled;

                Document trainingDoc = trainingDocuments[i];
                // Details are kept per index of the document in trainingDocuments.
                List<OmrZoneConflictDetail> details = conflictInfos.GetDetails(i);
                ConflictInfo docConflictInfo = trainingDoc.LoadConflictInfo();
                ConflictGroup docConflictGroup = docConflictInfo?.GetGroupByName(ContentLocatorName);
                if (docConflictGroup != null)
                    docConflictGroup.CleanNonIgnoredItems();
                // A group is created only when there are conflicts. An existing group loses its
                // non-ignored items, so conflicts that are gone disappear, while ignored ones
                // stay.
                if (docConflictGroup == null && details != null)
                {
                    docConflictInfo = docConflictInfo ?? new ConflictInfo();
                    docConflictGroup = new ConflictGroup(ContentLocatorName);
                    docConflictInfo.AddGroup(docConflictGroup);
                }

                foreach (OmrZoneConflictDetail detail in details ?? new List<OmrZoneConflictDetail>())
                {
                    // Conflicts inside an ignored zone are not added again.
                    if (!docConflictGroup.ContainsIgnoredZone(detail.Left, detail.Top, detail.Width, detail.Height))
                        docConflictGroup.AddConflictItem(new ConflictItem(detail.Left, detail.Top, detail.Width, detail.Height, detail.Confidence, detail.Description, false));
                }

                // A conflict info left empty is deleted from the document rather than saved.
                if (docConflictInfo != null && docConflictInfo.IsEmpty())
                    trainingDoc.DeleteConflictInfo();
                else if (docConflictInfo != null)
                    trainingDoc.SaveConflictInfo(docConflictInfo);
            }
            return TrainingResult.Ok;
        }

        #endregion

        #region Classification

        private void InitializeClassificationProject()
        {
            // Also drops the layout pages, which belong to the project they were trained with.
            _layoutPages = new List<LayoutOMRPage>();
            if (_clsProject != null)
                _clsProject.Dispose();

            _clsProject = new Taldetro.Classification.Project();
            var clsMod = _clsProject.AddClassificationModule("LayoutClassifier", ClassificationModuleType.SimpleClassificationModule);
            clsMod.AbsoluteThreshold = _classificationThreshold;
            clsMod.RelativeThreshold = 0;

            var layoutClassifier = new LayoutClassifier();
            layoutClassifier.DetectOrientation = false;
            // Forms registration provides the corrected check box positions used in
            // ExtractLayoutZones.
            layoutClassifier.EnableFormsRegistration = true;
            layoutClassifier.HierarchicPatternMatching = true;
            layoutClassifier.LayoutMode = DocumentLayout.Form;
            clsMod.AddClassifier(layoutClassifier);

            ActivateClassifierLicense(_clsProject);
        }

        private static void ActivateClassifierLicense(Taldetro.Classification.Project clsProject)
        {
            clsProject.AddFeatureLicense((int)EFEATURE_LICENSE.FEATURE_LICENSE_LAYOUT, "Gavia Zone Locator", "Alnonex GmbH", "", "YOUR_LICENSE_KEY", "YOUR_LICENSE_SIGNATURE");
        }

        private static Taldetro.Classification.Document CreateClassificationDocument(Taldetro.Image image, int docTypeId)
        {
            var document = new Taldetro.Classification.Document();
            var page = new Taldetro.Classification.Page();
            document.Pages.Add(page);
            page.SetPageImage(image);
            document.AssignedDocumentTypeId = docTypeId;
            return document;
        }

        private LayoutPageClsResult ClassifyPageImage(Taldetro.Image image, double threshold)
        {
            if (_clsProject == null || image == null)
                return null;

            // Type 0 leaves the page unassigned; trained types start at 1.
            var clsDocument = CreateClassificationDocument(image, 0);
            _clsProject.ClassifyDocument(clsDocument);
            ClassificationResultItem result = clsDocument.ClassificationResult == null ? null : clsDocument.ClassificationResult.GetFinalResult();
            // No result, no type, or a confidence below the given threshold all give null.
            if (result == null || result.DocumentTypeId <= 0 || result.Confidence < threshold)
                return null;

            return new LayoutPageClsResult
            {
                ClassificationID = result.DocumentTypeId,
                Confidence = result.Confidence,
                FormsRegistrationResult = clsDocument.Pages[0].GetFeatureHighlighting("FormsRegistration") as FormsRegistrationFeatureHighlighting
            };
        }

        #endregion

        #region Fields

        private Project _ownerProject;
        private DocumentType _ownerDocumentType;
        private ContentLocator _ownerContentLocator;

        private ObservableCollection<OMRZoneDefinition> _zoneDefinitions;
        private ReadOnlyObservableCollection<OMRZoneDefinition> _readOnlyZoneDefinitions;
        private List<LayoutOMRPage> _layoutPages;
        private Taldetro.Classification.Project _clsProject;
        private PhraseDictionary _labelDictionary;

        private OMRLocatorMode _locatorMode;
        private double _classificationThreshold;
        private double _clusteringThreshold;

        private const double _mmPerInch = 25.4;
        private const double _checkedBlackness = 0.1;

        /// <summary>
        /// The method name is the key under which Register adds the factory.
        /// </summary>
        static string _omrLocatorMethodName = "OMRLocator";
        static string _omrLocatorDisplayName = "OMR Locator";

        /// <summary>
        /// Raise when the stored format changes. Load accepts every version up to this one.
        /// </summary>
        private const int _version = 7;
        private const uint _magicHeader = 0xB4F6F0A7;

        #endregion
    }
}
