using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Collections.ObjectModel;

namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// A document with its training tags across revisions. _allTags holds every revision, while
    /// Tags shows only the revision LastRevisionID. Doc type 0 marks the default assignment that
    /// applies to all document types.
    /// </summary>
    public class TaggedTrainingDocument
    {
        // Constants
        internal const string _xmlTag = "doc";
        /// <summary>
        /// Name of the attribute on the doc element that holds the inline page text.
        /// </summary>
        internal const string _XML_INLINE_CONTENT_TAG = "con";

        // Fields
        private bool _storeDocumentInline;

        private Document _originalDocument;
        private ObservableCollection<ITrainingTag> _allTags;
        /// <summary>
        /// Cache of the tags whose RevisionID equals _lastRevisionID. Null means stale, and Tags
        /// rebuilds it through fillLastRevision.
        /// </summary>
        private ObservableCollection<ITrainingTag> _lastRevisionTags;
        /// <summary>
        /// Wraps _lastRevisionTags and is replaced on each rebuild.
        /// </summary>
        private ReadOnlyObservableCollection<ITrainingTag> _lastRevisionTagsReadOnly;
        /// <summary>
        /// Load sets this to -1 until a revision is known.
        /// </summary>
        private int _lastRevisionID;

        /// <summary>
        /// 0 means not yet counted.
        /// </summary>
        private int _pageCount;
        private string _key;

        // Events
        /// <summary>
        /// Event fired when a new training assignment is added.
        /// </summary>
        public event EventHandler<DocTypeAssignmentChangedEventArgs> AssignmentAdded;
        /// <summary>
        /// Event fired when a training assignment no longer exists.
        /// </summary>
        public event EventHandler<DocTypeAssignmentChangedEventArgs> AssignmentRemoved;
        /// <summary>
        /// Event fired when a new revision is touched.
        /// </summary>
        public event EventHandler<RevisionTouchedEventArgs> RevisionTouched;
        /// <summary>
        /// Event fired then the document is moved on the disk/in the training base.
        /// </summary>
        public event EventHandler<TrainingDocumentMovedEventArgs> DocumentMoved;

        /// <summary>
        /// Used by Load; the document and key stay null until Load sets them.
        /// </summary>
        internal TaggedTrainingDocument() 
        {
            _allTags = new ObservableCollection<ITrainingTag>();
            _lastRevisionTags = null;
            _lastRevisionTagsReadOnly = null;
            _lastRevisionID = 0;
        }

        /// <summary>
        /// Constructs a document with more parameters
        /// </summary>
        /// <param name="originalDocument">Parent document object</param>
        /// <param name="key">Arbitrarily chosen key</param>
        /// <param name="storeDocumentInline">Should the tagged document contain the original document when saved
        /// in an xml file..</param>
        public TaggedTrainingDocument(Document originalDocument, string key, bool storeDocumentInline)
            : this()
        {
            if (originalDocument == null)
                throw new ArgumentNullException("originalDocument");
            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException("key");
            _originalDocument = originalDocument;
            // Only one leading separator is stripped.
            if (key.StartsWith("\\") || key.StartsWith("/")) // don't use "\" as the first character for filename
                key = key.Substring(1);
            _key = key;
            // The page count is taken now only if the document is already loaded; otherwise
            // PageCount loads it on first use.
            if (originalDocument.IsLoaded)
                _pageCount = originalDocument.Pages.Count;
            this._storeDocumentInline = storeDocumentInline;
        }
        /// <summary>
        /// Constructor for training documents.
        /// </summary>
        /// <param name="originalDocument">Original 'pure' document that had no classification or
        /// any other data delt with.</param>
        /// <param name="key">Arbitrarily chosen key for the training document. Sould not start with.</param>
        public TaggedTrainingDocument(Document originalDocument, string key) : this(originalDocument, key, false) { }

        /// <summary>
        /// Specifies if current document should store the original document when saved undex the xml format
        /// this is also sets automatically after deserializing the contents of originally serialized
        /// document.
        /// </summary>
        public bool StoreDocumentInline { get { return _storeDocumentInline; } }

        /// <summary>
        /// The original document for which the training data is being entered.
        /// </summary>
        public Document OriginalDocument { get { return _originalDocument; } }
        /// <summary>
        /// The page count of the original document. Document does not need to be loaded.
        /// </summary>
        public int PageCount
        {
            get
            {
                // Zero means the pages have not been counted yet. The document is loaded only for
                // counting and is unloaded again only if this getter loaded it. A document with no
                // pages is counted again on every call.
                if (_pageCount == 0)
                {
                    bool unloadDocument = false;
                    if (!_originalDocument.IsLoaded)
                    {
                        _originalDocument.Load();
                        unloadDocument = true;
                    }
                    _pageCount = _originalDocument.Pages.Count;
                    if (unloadDocument)
                        _originalDocument.Unload();
                }
                return _pageCount;
            }
        }

        /// <summary>
        /// A key associated with this document.
        /// </summary>
        public string Key { get { return _key; } }

        /// <summary>
        /// Replaces the original loaded document in memory, and updates the original document page count in case
        /// it was moved to a different location on disk.
        /// </summary>
        /// <param name="movedDocument">The new document.</param>
        /// <param name="newKey">New document key.</param>
        public void ReplaceDocument(Document movedDocument, string newKey)
        {
            if (movedDocument == null)
                throw new ArgumentNullException("movedDocument");
            if (string.IsNullOrEmpty(newKey))
                throw new ArgumentException("The newKey parameter must not be empty.");
            // The event fires before the fields change, so handlers still see the old document and
            // key on the sender.
            if (DocumentMoved != null)
                DocumentMoved(this, new TrainingDocumentMovedEventArgs(_key, newKey));
            _originalDocument = movedDocument;
            _key = newKey;
            // An unloaded replacement resets the count to 0, so PageCount recounts the moved
            // document instead of keeping the old value.
            if (_originalDocument.IsLoaded)
                _pageCount = _originalDocument.Pages.Count;
            else
                _pageCount = 0;
        }
        /// <summary>
        /// All of the tags that represent different doc types that were assigned to this document. This collection
        /// is set to the document's last revision. Don't use this collection for adding/removing tags to this document
        /// because other function calls need to be performed when a tag is added or removed.
        /// </summary>
        public ReadOnlyObservableCollection<ITrainingTag> Tags
        {
            get
            {
                // If last revision is outdated, it will be updated. Tags fetched from the last revision - that is this collection
                // will hold those values.
                if (_lastRevisionTags == null)
                    fillLastRevision();
                return _lastRevisionTagsReadOnly;
            }
        }
        /// <summary>
        /// Returns tags from a specific revision.
        /// </summary>
        /// <param name="revisionID">The revision that we want tags from.</param>
        /// <returns>All the tags from a particular revision.</returns>
        public ReadOnlyCollection<ITrainingTag> GetTagsFromRevision(int revisionID)
        {
            // Returns a snapshot list that is empty for an unknown revision.
            return _allTags.Where(x => x.RevisionID == revisionID).ToList<ITrainingTag>().AsReadOnly();
        }

        /// <summary>
        /// ID of the last revision that this document had.
        /// </summary>
        public int LastRevisionID { get { return _lastRevisionID; } }

        /// <summary>
        /// Adds a classification tag to the set of available tags in all revisions
        /// for this document.
        /// </summary>
        /// <param name="tag">The new tag.</param>
        /// <remarks>This method will fire an event if
        /// <paramref name="newTag." /> represents a new document type for the
        /// document this tag is being added to.</remarks>
        public void AddTag(ITrainingTag newTag)
        {
            if (newTag == null)
                throw new ArgumentNullException("newTag");

            InternalAddTag(newTag);
        }
        private void InternalAddTag(ITrainingTag newTag)
        {
            if (_allTags.Contains(newTag))
                throw new ArgumentException(DocumentDLL.Properties.Resources.TaggedTrainingDocument_AddTag_TagAlreadyPartOfDocument, "newTag");

            #region Raise events for DocType removal
            // Reading Tags here also builds the last-revision cache when it is null, and the Add
            // at the end of this method depends on that. When the last revision is empty, doc type
            // 0 (the default all-doctype assignment) is reported removed because a real tag now
            // replaces it. When the new tag starts a newer revision, every current type other than
            // the new one is reported removed.
            if (this.Tags.Count == 0)
            {
                if (AssignmentRemoved != null)
                    AssignmentRemoved(this, new DocTypeAssignmentChangedEventArgs(0));
            }
            else if (AssignmentRemoved != null && this.LastRevisionID < newTag.RevisionID)
            {
                foreach (ITrainingTag tag in this.Tags)
                {
                    if (tag.DocumentTypeID != newTag.DocumentTypeID) // Clear all the previous types from the set
                        AssignmentRemoved(this, new DocTypeAssignmentChangedEventArgs(tag.DocumentTypeID));
                }
            }
            #endregion

            _allTags.Add(newTag);

            #region Raise events
            if (AssignmentAdded != null)
                AssignmentAdded(this, new DocTypeAssignmentChangedEventArgs(newTag.DocumentTypeID));
            if (RevisionTouched != null)
                RevisionTouched(this, new RevisionTouchedEventArgs(newTag.RevisionID));
            #endregion

            // Same revision: append to the cache. Newer revision: advance LastRevisionID and drop
            // the cache so Tags is rebuilt from _allTags. Older revision: only _allTags changes.
            // The handlers above run before this step, so Tags read inside them does not yet
            // reflect newTag.
            if (this.LastRevisionID == newTag.RevisionID)
                _lastRevisionTags.Add(newTag);
            else if (newTag.RevisionID > _lastRevisionID)
            {
                _lastRevisionID = newTag.RevisionID;
                _lastRevisionTags = null;
            }
        }

        /// <summary>
        /// Removes a classification tag from the set of available tags for 
        /// the current revision of the document.
        /// </summary>
        /// <param name="tag">The tag that represents the tag to remove.</param>
        public void RemoveTag(ITrainingTag tag)
        {
            if (tag == null)
                throw new ArgumentNullException("tag");

            InternalRemoveTag(tag);
        }
        private void InternalRemoveTag(ITrainingTag tag)
        {
            // Only tags in the last revision can be removed here; older revisions are left alone.
            // The Tags call also guarantees the cache is built before the Remove below.
            if (!Tags.Contains(tag))
                throw new ArgumentException(DocumentDLL.Properties.Resources.TaggedTrainingDocument_RemoveTag_TagDoesntExistForDocument, "tag");

            int origDocTypeID = tag.DocumentTypeID;
            _allTags.Remove(tag);
            _lastRevisionTags.Remove(tag);

            #region Raise events
            // A doc type is reported removed only when no other tag in the last revision still
            // carries it. For example, removing one of two tags of type 5 raises nothing.
            if (AssignmentRemoved != null)
            {
                bool stillExists = false;
                foreach (ITrainingTag currTag in Tags)
                {
                    if (currTag.DocumentTypeID == origDocTypeID)
                    {
                        stillExists = true;
                        break;
                    }
                }
                if (!stillExists)
                    AssignmentRemoved(this, new DocTypeAssignmentChangedEventArgs(tag.DocumentTypeID));
            }
            // An emptied last revision falls back to the default all-doctype assignment, reported
            // as type 0.
            if (_lastRevisionTags.Count == 0 && AssignmentAdded != null)
                AssignmentAdded(this, new DocTypeAssignmentChangedEventArgs(0));
            #endregion
        }

        /// <summary>
        /// Replaces a tag with an altered version of this tag. The new tag must be from the same revision
        /// the old tag is in, otherwise an exception will be thrown.
        /// </summary>
        /// <param name="oldTag">The old tag that is in the document. Must already be a part of this document.</param>
        /// <param name="newTag">The new tag that will be put in place of the old tag. Must be from the same revision
        /// as the old tag.</param>
        public void ReplaceTag(ITrainingTag oldTag, ITrainingTag newTag)
        {
            if (oldTag == null)
                throw new ArgumentNullException("oldTag");

            if (newTag == null)
                throw new ArgumentNullException("newTag");

            if (!_allTags.Contains(oldTag))
                throw new ArgumentException(DocumentDLL.Properties.Resources.TaggedTrainingDocument_RemoveTag_TagDoesntExistForDocument, "oldTag");

            if (_allTags.Contains(newTag))
                throw new ArgumentException(DocumentDLL.Properties.Resources.TaggedTrainingDocument_AddTag_TagAlreadyPartOfDocument, "newTag");

            if (oldTag.RevisionID != newTag.RevisionID)
                throw new ArgumentException(DocumentDLL.Properties.Resources.TaggedTrainingDocument_ReplaceTag_ReplacePossibleInsideSameRevision, "newTag");

            // Unlike RemoveTag, the old tag may come from any revision. Both events are raised
            // even when the two tags share a doc type.
            _allTags.Remove(oldTag);
            _allTags.Add(newTag);

            #region Raise events
            if (AssignmentRemoved != null)
                AssignmentRemoved(this, new DocTypeAssignmentChangedEventArgs(oldTag.DocumentTypeID));
            if (AssignmentAdded != null)
                AssignmentAdded(this, new DocTypeAssignmentChangedEventArgs(newTag.DocumentTypeID));
            #endregion

            if (newTag.RevisionID > _lastRevisionID)
                _lastRevisionID = newTag.RevisionID;
            // The cache is always dropped because the replaced tag may belong to the last
            // revision.
            _lastRevisionTags = null;
        }

        /// <summary>
        /// Removes all the tags in the document and replaces them with a new complete
        /// list of tags. All new tags must have the same revision ID.
        /// </summary>
        /// <param name="newTags">The new tags, all from the same revision.</param>
        public void ReplaceAllTags(IList<ITrainingTag> newTags)
        {
            int newRevisionID = 0;

            if (newTags == null)
                throw new ArgumentNullException("newTags");

            if (newTags.Count == 0)
                throw new ArgumentException("The newTags list must not be empty");

            newRevisionID = newTags.First<ITrainingTag>().RevisionID;
            // make sure all the new tags have the same ID
            foreach (ITrainingTag tag in newTags)
            {
                if (tag.RevisionID != newRevisionID)
                    throw new ArgumentException(DocumentDLL.Properties.Resources.TaggedTrainingDocument_ReplaceAllTags_AllNewTagsSameRevisionID);
            }
            // Copying the current tags into newRevisionID first keeps the old revision intact in
            // history, so the removals below only hit the copies. This throws if newRevisionID is
            // below LastRevisionID. If the two are equal, nothing is copied and the current
            // revision's own tags are removed.
            TouchRevision(newRevisionID);

            // The list is snapshotted because InternalRemoveTag shrinks the cache behind Tags.
            // While the old tags go and the new ones arrive, doc type 0 is briefly reported added
            // (revision empty) and then removed again by the first InternalAddTag.
            List<ITrainingTag> oldTags = new List<ITrainingTag>(this.Tags);
            foreach (ITrainingTag oldTagTmp in oldTags)
            {
                InternalRemoveTag(oldTagTmp);
            }
            foreach (ITrainingTag newTag in newTags)
            {
                InternalAddTag(newTag);
            }
        }

        /// <summary>
        /// Equal IDs return immediately, and a source above the target throws.
        /// </summary>
        internal void CopyRevision(int sourceRevisionID, int targetRevisionID)
        {
            // Source revision ID must not be larger than the target one
            if (sourceRevisionID > targetRevisionID)
                throw new ArgumentException("sourceRevisionID must be smaller than targetRevisionID");
            // We can short-circut this method if the source and target are the same
            else if (sourceRevisionID == targetRevisionID)
                return;

            if (_allTags != null && _allTags.Count > 0)
            {
                // check if there are any tags before (or at the same) the specified revision
                bool before = _allTags.Any(x => x.RevisionID <= sourceRevisionID);
                // check that there are tags in the revisions after the src
                bool after = _allTags.Any(x => x.RevisionID > sourceRevisionID);
                // Nothing is copied unless some tag lies in a revision after the source.
                if (after)
                {
                    int realSrcID;
                    if (before)
                    {
                        // The source is the newest revision at or below sourceRevisionID that has
                        // tags. For example, with tags in revisions 1 and 4, source 3 and target
                        // 5, the revision-1 tags are copied into revision 5.
                        realSrcID = _allTags.Where(x => x.RevisionID <= sourceRevisionID).Max(x => x.RevisionID);
                        List<ITrainingTag> origTags = _allTags.Where<ITrainingTag>(x => x.RevisionID == realSrcID).ToList<ITrainingTag>();
                        foreach (ITrainingTag tag in origTags)
                        {
                            // make a copy with a different revision id
                            ITrainingTag copiedTag = tag.Copy();
                            copiedTag.RevisionID = targetRevisionID;
                            AddTag(copiedTag);
                        }
                    }
                    else
                    {
                        // There were no older tags, so create a default tag for all document types
                        ITrainingTag defaultTagForAllTypes = _allTags.First().CreateDefault(0, targetRevisionID);
                        AddTag(defaultTagForAllTypes);
                    }
                    if (RevisionTouched != null)
                        RevisionTouched(this, new RevisionTouchedEventArgs(targetRevisionID));

                    // LastRevisionID becomes targetRevisionID, and the cache is dropped so Tags
                    // reflects the target revision.
                    _lastRevisionID = targetRevisionID;
                    _lastRevisionTags = null;
                }
            }
        }

        /// <summary>
        /// Makes an empty revision because something has changed (such as a doc type was
        /// removed without assigning a particular doctype to this doc.
        /// </summary>
        /// <param name="targetRevisionID">The doc will be touched with this revision ID no matter what.</param>
        public void TouchRevision(int targetRevisionID)
        {
            // The cache is cleared only after copying, because during the copy it can hold both
            // the previous revision's tags and their copies. With no tags at all,
            // InternalTouchRevision still advances LastRevisionID but returns false.
            if (InternalTouchRevision(targetRevisionID))
                _lastRevisionTags = null;
        }
        private bool InternalTouchRevision(int targetRevisionID)
        {
            int srcID = this.LastRevisionID;
            // Source revision ID must not be larger than the target one
            if (srcID > targetRevisionID)
                throw new ArgumentException("targetRevisionID must be greater or equal LastRevisionID");
            // We can short-circut this method if the source and target are the same
            else if (srcID == targetRevisionID)
                return false;

            // LastRevisionID moves before the copies are added, so each AddTag treats its copy as
            // part of the current revision and raises no per-type removal events. If a cache
            // already existed, the copies are appended to the previous revision's list.
            _lastRevisionID = targetRevisionID;
            if (_allTags != null && _allTags.Count > 0)
            {
                IList<ITrainingTag> origTags = _allTags.Where<ITrainingTag>(x => x.RevisionID == srcID).ToList<ITrainingTag>();
                foreach (ITrainingTag tag in origTags)
                {
                    // make a copy with a different revision id
                    ITrainingTag copiedTag = tag.Copy();
                    copiedTag.RevisionID = targetRevisionID;
                    AddTag(copiedTag);
                }
                if (RevisionTouched != null)
                    RevisionTouched(this, new RevisionTouchedEventArgs(targetRevisionID));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes all the tags from the document, except for the ones in the latest revision.
        /// The tags in the latest revision are also re-ordered so that they start from 0
        /// for the top of our queue.
        /// </summary>
        public void RemoveRevisionHistory()
        {
            if (_allTags != null && _allTags.Count > 0)
            {
                // Find out what the latest revision is
                int lastRevision = _allTags.Max(x => x.RevisionID);
                // When the newest revision is already 0, nothing is removed and only
                // LastRevisionID is reset.
                if (lastRevision > 0)
                {
                    // Walking backwards keeps the indices valid while tags are removed. Tags of
                    // the newest revision are renumbered to 0 in place and all others are dropped.
                    // For example, revisions {0, 2, 3} leave only the former revision-3 tags, now
                    // revision 0. No assignment events are raised.
                    _lastRevisionTags = null;
                    // go from the back because every time you remove a tag, the collection is reordered.
                    for (int i = _allTags.Count - 1; i >= 0; i--)
                    {
                        // Remove(tag) drops the first equal entry. This matches index i because
                        // the add paths reject tags already in _allTags.
                        ITrainingTag tag = _allTags[i];
                        if (tag.RevisionID == lastRevision)
                        {
                            tag.RevisionID = 0;
                        }
                        else
                            _allTags.Remove(tag);
                    }

                }
                _lastRevisionID = 0;
            }
        }

        /// <summary>
        /// A list of unique document IDs that this document has a classification tag for.
        /// </summary>
        /// <returns>An array containing all the doctype ids that this document has assigned tags for in the last revision.</returns>
        public int[] AllDistinctDocumentIDs()
        {
            List<int> docIDs = new List<int>();
            if (this.Tags.Count == 0)
                docIDs.Add(0); // We have to add the default all-doctype tag if this is a new document
            else
            {
                foreach (ITrainingTag tag in this.Tags)
                {
                    if (!docIDs.Contains(tag.DocumentTypeID))
                        docIDs.Add(tag.DocumentTypeID);
                }
            }
            return docIDs.ToArray();
        }

        #region store and restore

        internal void Save(XmlTextWriter writer, string basePath)
        {
            string fileName = string.Empty;
            string fullFileName = OriginalDocument.Filename;

            // Inline documents keep only the bare file name without extension, because their text
            // is written into the attribute below.
            if (_storeDocumentInline)
                fileName = Path.GetFileNameWithoutExtension(fullFileName);
            else
            {
                // Without inline storage, the file attribute is the path relative to basePath: the
                // base length plus one separator is cut off. For example, base "C:\train" and file
                // "C:\train\a\b.tif" give index 9 and "a\b.tif". fullFileName must start with
                // basePath; this is not checked.
                int fileNameIndex = string.IsNullOrEmpty(basePath) ? 0 : basePath.Length; // no base path: keep the full name
                if (fileNameIndex > 0 && !basePath.EndsWith("\\") && !basePath.EndsWith("/"))
                    fileNameIndex++;

                fileName = fullFileName.Substring(fileNameIndex);
            }

            writer.WriteStartElement(_xmlTag);
            writer.WriteAttributeString("file", fileName);
            writer.WriteAttributeString("rev", _lastRevisionID.ToString());
            // pcount is written only when known; otherwise Load leaves the count at 0 and
            // PageCount recounts it.
            if (_pageCount > 0)
                writer.WriteAttributeString("pcount", _pageCount.ToString());

            if (_storeDocumentInline)
            {
                // Page texts are joined with single spaces and the trailing space is removed. Load
                // puts the whole text into one page, so page breaks are not kept; pcount still
                // carries the original count.
                StringBuilder allTextBuilder = new StringBuilder();
                foreach (Page page in _originalDocument.Pages)
                {
                    allTextBuilder.Append(page.GetPageText());
                    allTextBuilder.Append(" ");
                }
                if (allTextBuilder.Length > 0)
                    allTextBuilder.Remove(allTextBuilder.Length - 1, 1);
                writer.WriteAttributeString(_XML_INLINE_CONTENT_TAG, allTextBuilder.ToString());
            }

            // Tags of every revision are written, not only the last one.
            foreach (ITrainingTag tag in _allTags)
            {
                tag.Save(writer);
            }
            writer.WriteEndElement();
        }

        internal void Load<TagType>(XmlTextReader reader, string basePath, FileSystemStreamProvider streamProvider)
            where TagType : class, ITrainingTag, new()
        {
            string fileName = null;
            string filenameAttrib = null;
            // -1 marks that no rev attribute was read. Each tag added through ReadTags raises the
            // value to that tag's revision if it is newer, so it stays -1 only when no tag was
            // read.
            _lastRevisionID = -1;

            bool attribs = reader.MoveToFirstAttribute();
            string inlineContent = null;

            while (attribs)
            {
                switch (reader.Name)
                {
                    case "file":
                        filenameAttrib = reader.Value;
                        break;
                    case "rev":
                        _lastRevisionID = reader.ReadContentAsInt();
                        break;
                    case "pcount":
                        _pageCount = reader.ReadContentAsInt();
                        break;
                    case _XML_INLINE_CONTENT_TAG:
                        _storeDocumentInline = true;
                        inlineContent = reader.ReadContentAsString();
                        break;
                }
                attribs = reader.MoveToNextAttribute();
            }

            if (filenameAttrib == null)
                throw new InvalidDataException("Missing xml file attribute");

            // provide for "relocateable" bases
            fileName = Path.Combine(basePath ?? string.Empty, filenameAttrib);
            string documentPath = Path.GetDirectoryName(fileName);
            if (_storeDocumentInline)
            {
                // Inline documents get a single in-memory page holding all saved text, and
                // Filename keeps the relative attribute value.
                _originalDocument = new Document();
                Page newPage = new Page();
                newPage.SetPageText(inlineContent);
                _originalDocument.Pages.Add(newPage);
                _storeDocumentInline = true;
                _originalDocument.Filename = filenameAttrib;
            }
            else
                _originalDocument = new Document(fileName, streamProvider, 
                    (new TagType()).DefaultStreamFormat, documentPath);

            // The key becomes the file attribute as stored, not the combined path.
            this._key = filenameAttrib;
            // if this element has nested tags, call for another object to process them
            reader.MoveToElement();
            // An empty element has no tags. This returns before the fallback below, so
            // LastRevisionID keeps the saved value or -1.
            if (reader.IsEmptyElement)
                return;

            ReadTags<TagType>(reader);
            // Only a positive doc type is copied onto the document; 0 leaves the existing
            // assignment.
            int firstDocTypeID = GetFirstAssignedDocTypeID();
            if (firstDocTypeID > 0)
                _originalDocument.AssignedDocumentTypeId = firstDocTypeID;

            // If the revision ID was not saved, compute the last revision from the tags.
            if (_lastRevisionID == -1)
                fillLastRevision();
        }

        /// <summary>
        /// Returns the doc type of the first last-revision tag that is a text, image or xml tag, or
        /// 0 when there is none.
        /// </summary>
        internal int GetFirstAssignedDocTypeID()
        {
            int docTypeID = 0;
            foreach (ITrainingTag tag in Tags)
            {
                TextDocumentTag txtTag = tag as TextDocumentTag;
                ImageDocumentTag imgTag = tag as ImageDocumentTag;
                XmlDocumentTag xmlTag = tag as XmlDocumentTag;
                if (txtTag != null)
                {
                    docTypeID = txtTag.DocumentTypeID;
                    break;
                }
                else if (imgTag != null)
                {
                    docTypeID = imgTag.DocumentTypeID;
                    break;
                }
                else if (xmlTag != null)
                {
                    docTypeID = xmlTag.DocumentTypeID;
                    break;
                }
            }
            return docTypeID;
        }

        private void ReadTags<TagType>(XmlTextReader reader)
            where TagType : class, ITrainingTag, new()
        {
            bool skipRead = false;
            // Reading stops at the closing doc element or at the end of input, and elements other
            // than "tag" are skipped.
            while (skipRead || reader.Read())
            {
                skipRead = false;
                ITrainingTag tag;
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (reader.Name)
                        {
                            case ("tag"):
                                tag = new TagType();
                                tag.Load(reader);
                                // AddTag raises the assignment events for any subscriber already
                                // attached during loading.
                                this.AddTag(tag);
                                break;
                        }
                        break;
                    case (XmlNodeType.EndElement):
                        switch (reader.Name)
                        {
                            case (_xmlTag):
                                return;
                        }
                        break;
                }
            }
        }

        #endregion

        /// <summary>
        /// Fills the tags for the last revision.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Collections.ObjectModel.ObservableCollection`1<Alnonex.Taldetro.Classification.ITrainingTag>.#.ctor(System.Collections.Generic.IEnumerable`1<Alnonex.Taldetro.Classification.ITrainingTag>)")]
        private void fillLastRevision()
        {
            if (_allTags != null && _allTags.Count > 0)
            {
                // -1 comes from Load when no rev attribute was read; the highest revision among
                // the tags is used instead.
                if (this._lastRevisionID == -1)
                {
                    int maxRevision = _allTags.Max(x => x.RevisionID);
                    _lastRevisionID = maxRevision;
                }

                IList<ITrainingTag> origTags = _allTags.Where(x => x.RevisionID == this._lastRevisionID).ToList().AsReadOnly();
                _lastRevisionTags = new ObservableCollection<ITrainingTag>(origTags);
            }
            else
                _lastRevisionTags = new ObservableCollection<ITrainingTag>();

            // A new wrapper is made on every rebuild, so a collection obtained from Tags earlier
            // does not follow changes made after the cache is dropped.
            _lastRevisionTagsReadOnly = new ReadOnlyObservableCollection<ITrainingTag>(_lastRevisionTags);
        }

        internal static string GetFilenameAttribute(XmlTextReader reader)
        {
            string filenameAttrib = null;

            bool attribs = reader.MoveToFirstAttribute();
            while (attribs)
            {
                switch (reader.Name)
                {
                    case "file":
                        filenameAttrib = reader.Value;
                        break;
                }
                attribs = reader.MoveToNextAttribute();
            }
            reader.MoveToElement();
            return filenameAttrib;
        }

        /// <summary>
        /// If there is only one tag in the most recent revision and that tag is
        /// marked with the tagtype "default", or has a tagtype of text with
        /// pageindex set at 0 and a text length of -1, then this document
        /// contains a "default tag".
        /// </summary>
        /// <returns>Whether or not the queue item has a default text tag.</returns>
        public bool HasDefaultTag
        {
            get
            {
                var currentTags = Tags;
                // Only a single XmlDocumentTag in the last revision counts. Its text case needs
                // PageIndex 0, whereas HasDefaultTextTag needs PageIndex -1.
                if (currentTags.Count == 1)
                {
                    XmlDocumentTag firstTag = currentTags[0] as XmlDocumentTag;
                    if (firstTag != null)
                        if (firstTag.TagType == XmlDocumentTagType.Default ||
                            ((firstTag.TagType == XmlDocumentTagType.Text) &&
                                (firstTag.TextLength == -1) &&
                                (firstTag.PageIndex == 0)))
                            return true;
                }
                return false;
            }
        }

        /// <summary>
        /// If the document is showing the image instead of showing the text
        /// contained in the Word file with instructions to open in Word.
        /// </summary>
        public bool HasImageTag
        {
            get
            {
                foreach (ITrainingTag tag in this.Tags)
                {
                    XmlDocumentTag xmlTag = tag as XmlDocumentTag;
                    if (xmlTag != null && xmlTag.TagType == XmlDocumentTagType.Image)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// True if there is any tag which is showing part of the text from the document.
        /// </summary>
        public bool HasAnyTextTag
        {
            get
            {
                foreach (ITrainingTag tag in this.Tags)
                {
                    XmlDocumentTag xmlTag = tag as XmlDocumentTag;
                    if (xmlTag != null && xmlTag.TagType == XmlDocumentTagType.Text)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Does this document have the text tag that shows all the available stuff in the document.
        /// </summary>
        public bool HasDefaultTextTag
        {
            get
            {
                foreach (ITrainingTag tag in this.Tags)
                {
                    XmlDocumentTag xmlTag = tag as XmlDocumentTag;
                    if (xmlTag != null && xmlTag.TagType == XmlDocumentTagType.Text &&
                        xmlTag.PageIndex == -1 && xmlTag.TextLength == -1)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Sets this tagged training document to have the default xml tag type
        /// for the document at hand.
        /// </summary>
        public void SetDefaultTag(int docTypeID, int currentRevision)
        {
            XmlDocumentTag defaultTag = new XmlDocumentTag(docTypeID, currentRevision);
            // ReplaceAllTags first copies the current tags into currentRevision and then swaps
            // them, so earlier revisions stay in history.
            ReplaceAllTags(new List<ITrainingTag>() { defaultTag });
        }

        /// <summary>
        /// Adds a text tag to this document if there is no other default/text tag that exists.
        /// </summary>
        public void AddTextTag(int docTypeID, int currentRevision)
        {
            // TouchRevision throws when currentRevision is below LastRevisionID. Otherwise the
            // text tag is added on top of copies of the previous revision.
            if (!this.HasDefaultTag && !this.HasAnyTextTag)
            {
                this.TouchRevision(currentRevision);
                InternalAddTextTag(docTypeID, currentRevision);
            }
        }
        private void InternalAddTextTag(int docTypeID, int currentRevision)
        {
            XmlDocumentTag tag = new XmlDocumentTag(docTypeID, 0, -1, -1, currentRevision);
            this.AddTag(tag);
        }

        /// <summary>
        /// Adds an image tag to this document if there is no other default/image tag that exists.
        /// </summary>
        public void AddImageTag(int docTypeID, int currentRevision)
        {
            // Same revision rule as AddTextTag.
            if (!this.HasDefaultTag && !this.HasImageTag)
            {
                this.TouchRevision(currentRevision);
                InternalAddImageTag(docTypeID, currentRevision);
            }
        }
        private void InternalAddImageTag(int docTypeID, int currentRevision)
        {
            XmlDocumentTag tag = new XmlDocumentTag(docTypeID, currentRevision);
            tag.TagType = XmlDocumentTagType.Image;
            this.AddTag(tag);
        }

        /// <summary>
        /// Removes all text tags from this document. If a default tag exists, it is replaced by an image tag.
        /// </summary>
        public void RemoveTextTag(int currentRevision)
        {
            if (this.HasDefaultTag)
            {
                this.TouchRevision(currentRevision);
                int docTypeID = Tags[0].DocumentTypeID;
                // Set tag to image to show the reason for classfication, instead of text prev, so no "guessing" is needed.
                this.InternalAddImageTag(docTypeID, currentRevision);
                this.InternalRemoveTag(this.Tags[0]);
            }
            else if (this.HasAnyTextTag)
            {
                this.TouchRevision(currentRevision);
                // remove ALL text tags from current revision
                for (int i = Tags.Count - 1; i >= 0; i--)
                {
                    XmlDocumentTag tmpTag = Tags[i] as XmlDocumentTag;
                    if (tmpTag != null && tmpTag.TagType == XmlDocumentTagType.Text)
                        this.InternalRemoveTag(tmpTag);
                }
            }
        }

        /// <summary>
        /// Removes all image tags from this document. If default tag exists, it is replaced by a text tag.
        /// </summary>
        public void RemoveImageTag(int currentRevision)
        {
            if (this.HasDefaultTag)
            {
                this.TouchRevision(currentRevision);
                int docTypeID = Tags[0].DocumentTypeID;
                // Set tag to text to enable improved  classfication, instead of image (by guessing).
                this.InternalAddTextTag(docTypeID, currentRevision);
                this.InternalRemoveTag(this.Tags[0]);
            }
            else if (this.HasImageTag)
            {
                this.TouchRevision(currentRevision);
                for (int i = Tags.Count - 1; i >= 0; i--)
                {
                    XmlDocumentTag tmpTag = Tags[i] as XmlDocumentTag;
                    if (tmpTag != null && tmpTag.TagType == XmlDocumentTagType.Image)
                        this.InternalRemoveTag(tmpTag);
                }
            }
        }
    }
}
