using System.IO;
using Alnonex.Tenda.Common;
using Alnonex.Tenda.Extraction.Util;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Alnonex.Taldetro;
using Alnonex.Tenda.Common.Model;
using Alnonex.Taldetro.PDF;
using System;
using Alnonex.Tenda.Extraction.DebugOnly.Types;

namespace Alnonex.Tenda.Extraction
{
    /// <summary>
    /// The Document represents the result of scanning a series of images.
    /// It has a series of pages, a sequence of actions that-were applied to the document and
    /// a list of fields and tables extracted from those pages.
    /// </summary>
    public class Document : ModelObject, IModifieable, IImageProvider
    {
        /// <summary>
        /// Resolution used to extract PDF words when pages are created, and to render a page image
        /// when the caller passes no positive resolution, so words extracted at creation and
        /// default renders use the same 200 by 200 setting.
        /// </summary>
        private const double DEFAULT_X_RESOLUTION = 200;
        private const double DEFAULT_Y_RESOLUTION = 200;
        /// <summary>
        /// Version written by Save(string) and given to new documents; a document read with a
        /// missing or lower version goes through UpgradeDocumentToVersion3 after deserialization.
        /// </summary>
        private const int LATEST_DOCUMENT_VERSION = 3;

        [SuppressMessage(
            "Microsoft.Performance",
            "CA1823:AvoidUnusedPrivateFields",
            Justification = "This is used by DocumentDebugExtensions (using reflection) only for debug. So it needs to be declared, but not available outside Document class.")]
        private List<DebugAlternative> _debugAlternatives = new List<DebugAlternative>();

        /// <summary>
        /// The pages collection the current read-only wrapper was built around; Pages compares it
        /// by reference with InternalPages to decide whether the wrapper must be rebuilt.
        /// </summary>
        private ObservableCollection<Page> _readOnlyPagesBuiltOn = null;
        private ReadOnlyObservableCollection<Page> _readOnlyPages = null;
        /// <summary>
        /// Same reference-check pair as for pages, here for the intermediate results dictionary and
        /// its read-only view.
        /// </summary>
        private OrderedDictionary _readOnlyIntermediateResultsBuiltOn = null;
        private ReadOnlyOrderedDictionary<string, IntermediateResult> _readOnlyIntermediateResults = null;
        /// <summary>
        /// Same reference-check pair for the fields dictionary and its read-only view.
        /// </summary>
        private OrderedDictionary _readOnlyFieldsBuiltOn = null;
        private ReadOnlyOrderedDictionary<string, IField> _readOnlyFields = null;
        /// <summary>
        /// Folder that page image names and PdfFileName are made relative to; while it is null,
        /// file names are stored and returned exactly as given.
        /// </summary>
        private string _documentFolder;
        /// <summary>
        /// PDF bytes kept by LoadFromPDFByteArray and, through it, LoadFromPDFStream; when set,
        /// they are rendered in preference to PdfFileName and on their own make IsPdfDocument true.
        /// </summary>
        private byte[] _pdfData;

        protected override string GetStorageTag()
        {
            return "Document";
        }

        /// <summary>
        /// True if this document is a PDF.
        /// 
        /// Documents that have a PDF data set via the LoadFromPDFXXX methods
        /// with a blank PdfFileName will return True from this method.
        /// Documents that have no PDF data but that have a PdfFileName will also return True.
        /// 
        /// Documents that have no PDF Data and don't have a PdfFileName set will return False.
        /// </summary>
        public bool IsPdfDocument
        {
            // Example: with no PDF bytes and a PdfFileName made only of spaces, both tests fail
            // and the result is false.
            get { return _pdfData != null || !string.IsNullOrWhiteSpace(PdfFileName); }
        }

        public string PdfFileName
        {
            get
            {
                string fileName = GetValue<string>();

                // A rooted stored name is returned relative to _documentFolder through
                // Page.MakeRelativeFileName, so callers see the relative form whether the value
                // was stored before or after the folder was known.
                if (_documentFolder != null && Path.IsPathRooted(fileName))
                {
                    // Return the relative filename when making the document path absolute.
                    fileName = Page.MakeRelativeFileName(fileName, _documentFolder);
                }
                return fileName;
            }
            set
            {
                // The setter applies the same conversion, so once the folder is known a rooted
                // name is stored in its relative form; relative names, and all names set while the
                // folder is null, are stored unchanged.
                if (_documentFolder != null && Path.IsPathRooted(value))
                {
                    // Make the filename relative when making the document path absolute.
                    value = Page.MakeRelativeFileName(value, _documentFolder);
                }
                SetValue(value);
            }
        }

        /// <summary>
        /// Fields stores a dictionary of fields. The key is the name of the field and the value is the field itself.
        /// </summary>        
        public ReadOnlyOrderedDictionary<string, IField> Fields
        {
            get
            {
                // Rebuilds only when InternalFields now refers to a different dictionary instance,
                // so repeated reads return the same wrapper; when the dictionary is null the
                // result is null.
                if (_readOnlyFieldsBuiltOn != InternalFields)
                {
                    RebuildReadOnlyFields(InternalFields);
                }
                return _readOnlyFields;
            }
        }
        
        protected internal OrderedDictionary InternalFields
        {
            get
            {
                return GetValue<OrderedDictionary>();
            }

            private set
            {
                // Tracking is removed from the old values before SetValue replaces the dictionary,
                // because DetachFieldListeners reads InternalFields and would otherwise see the
                // new one; afterwards tracking is attached to the values of whatever dictionary is
                // now stored.
                DetachFieldListeners();

                // The wrapper is rebuilt only when SetValue reports that the stored value actually
                // changed.
                if (SetValue(value))
                {
                    RebuildReadOnlyFields(value);
                }

                AttachFieldListeners();
            }
        }

        private void RebuildReadOnlyFields(OrderedDictionary value)
        {
            if (value == null)
            {
                _readOnlyFields = null;
            }
            else
            {
                // The wrapper is built over the dictionary itself, and that instance is remembered
                // so the Fields getter can detect a later swap.
                _readOnlyFields = new ReadOnlyOrderedDictionary<string, IField>(value);
                _readOnlyFieldsBuiltOn = value;
            }
        }

        /// <summary>
        /// Pages stores the list of pages for this document. Each Page represents an image and every page has a list of words.
        /// </summary>
        public ReadOnlyObservableCollection<Page> Pages
        {
            get
            {
                // Same lazy rebuild as Fields; because ReadOnlyObservableCollection wraps the live
                // collection, adds, removals and moves on InternalPages are seen through the
                // existing wrapper without a rebuild.
                if (_readOnlyPagesBuiltOn != InternalPages)
                {
                    RebuildReadOnlyPages(InternalPages);
                }
                return _readOnlyPages;
            }
        }

        protected internal ObservableCollection<Page> InternalPages
        {
            get
            {
                return GetValue<ObservableCollection<Page>>();
            }

            private set
            {
                // Order matters as in InternalFields: detach from the old pages before SetValue,
                // attach to the new ones after it.
                DetachPageListeners();
                if (SetValue(value))
                {
                    RebuildReadOnlyPages(value);
                }
                AttachPageListeners();
            }
        }

        private void RebuildReadOnlyPages(ObservableCollection<Page> value)
        {
            if (value == null)
            {
                _readOnlyPages = null;
            }
            else
            {
                _readOnlyPages = new ReadOnlyObservableCollection<Page>(value);
                _readOnlyPagesBuiltOn = value;
            }
        }

        /// <summary>
        /// IntermediateResults stores the list of intermediate results of a document.
        /// 
        /// Some optional actions may store intermediate results of their work here.
        /// </summary>        
        public ReadOnlyOrderedDictionary<string, IntermediateResult> IntermediateResults
        {
            get
            {
                // Same lazy rebuild as Fields, keyed on the identity of the intermediate results
                // dictionary.
                if (_readOnlyIntermediateResultsBuiltOn != InternalIntermediateResults)
                {
                    RebuildReadOnlyIntermediateResults(InternalIntermediateResults);
                }
                return _readOnlyIntermediateResults;
            }
        }

        /// <summary>
        /// IsValid is false when one of the actions stopped the workorder via its result object.
        /// 
        /// This means that following actions will not be run. This value will also always be true if
        /// the workorder stop condition "WorkorderPassedValidation" was not requested.
        /// </summary>
        public bool IsValid
        {
            get
            {
                // Plain stored flag; the constructor sets it to true and nothing in this class
                // sets it to false.
                return GetValue<bool>();
            }

            set
            {
                SetValue(value);
            }
        }

        internal OrderedDictionary InternalIntermediateResults
        {
            get
            {
                return GetValue<OrderedDictionary>();
            }

            private set
            {
                // Same detach, replace, rebuild and attach sequence as InternalFields.
                DetachIntermediateResultListeners();

                if (SetValue(value))
                {
                    RebuildReadOnlyIntermediateResults(value);
                }

                AttachIntermediateResultListeners();
            }
        }
        
        private void RebuildReadOnlyIntermediateResults(OrderedDictionary value)
        {
            if (value == null)
            {
                _readOnlyIntermediateResults = null;
            }
            else
            {
                _readOnlyIntermediateResults = new ReadOnlyOrderedDictionary<string, IntermediateResult>(value);
                _readOnlyIntermediateResultsBuiltOn = value;
            }
        }

        public string DocumentFolder 
        {
            get { return _documentFolder; } 
            internal set 
            {
                // a relative PdfFileName is rebased to the new folder, as the page image file names are
                string pdfFileName = _documentFolder != null && !string.IsNullOrEmpty(PdfFileName) && !Path.IsPathRooted(PdfFileName) ? Path.Combine(_documentFolder, PdfFileName) : null;
                // The absolute PDF path is built from the old folder before the field changes,
                // since PdfFileName is read relative to _documentFolder; reassigning it afterwards
                // lets the setter store it relative to the new folder. Example: old folder C:\a
                // and PdfFileName "x.pdf" give "C:\a\x.pdf", which is then stored relative to the
                // new folder. With no old folder, or an empty or rooted name, PdfFileName is left
                // as stored.
                _documentFolder = value;
                // Page file names are updated after the field is set, so they are made relative to
                // the new value.
                UpdateDocumentFolderForPageFilenames();
                if (pdfFileName != null)
                    PdfFileName = pdfFileName;
            }
        }

        private void UpdateDocumentFolderForPageFilenames()
        {
            // Update all the pages to use the new document folder
            foreach (var page in Pages)
            {
                // Pages without an image file name, such as PDF pages whose name has been cleared,
                // are skipped; the others are made relative by Page.MakeRelative using the new
                // folder.
                if (!string.IsNullOrEmpty(page.ImageFilename))
                {
                    page.MakeRelative(_documentFolder);
                }
            }
        }

        /// <summary>
        /// Appends the field under its Name; OrderedDictionary.Add throws ArgumentException when a
        /// field with that name is already present.
        /// </summary>
        public void AddField(IField field)
        {
            if (field == null)
            {
                throw new ArgumentNullException("field", "Field cannot be null");
            }
            if (string.IsNullOrEmpty(field.Name))
            {
                throw new InvalidOperationException("Field must have a name already set");
            }
            TrackModifications(field as IModificationSubject);

            InternalFields.Add(field.Name, field);

            // Reports the change under the public property name Fields rather than InternalFields.
            NotifyModification(this, "Fields");
        }

        public void InsertField(int index, IField field)
        {
            if (field == null)
            {
                throw new ArgumentNullException("field", "Field must not be null");
            }
            if (string.IsNullOrEmpty(field.Name))
            {
                throw new InvalidOperationException("Field must have a name already set");
            }
            // The index may equal Count, which appends: with three fields, 0 through 3 are
            // accepted and 4 throws.
            if (index < 0 || index > InternalFields.Count)
            {
                throw new InvalidOperationException("Field index out of bounds");
            }

            TrackModifications(field as IModificationSubject);

            InternalFields.Insert(index, field.Name, field);

            NotifyModification(this, "Fields");
        }

        /// <summary>
        /// Removal is by name, so whatever is stored under that name is removed;
        /// OrderedDictionary.Remove does nothing for an absent name, and the notice is still
        /// raised.
        /// </summary>
        public void RemoveField(IField field)
        {
            if (field == null)
            {
                throw new ArgumentNullException("field", "Field must not be null");
            }
            if (string.IsNullOrEmpty(field.Name))
            {
                throw new InvalidOperationException("Field must have a name already set");
            }

            StopTrackingModifications(field as IModificationSubject);

            InternalFields.Remove(field.Name);

            NotifyModification(this, "Fields");
        }

        public void RemoveFieldAt(int index)
        {
            // Only 0 through Count - 1 are valid, so on an empty collection every index throws.
            if (index < 0 || index > InternalFields.Count - 1)
            {
                throw new InvalidOperationException("Field index out of bounds");
            }

            // The integer indexer of OrderedDictionary returns the stored value at that position,
            // here the field.
            var field = InternalFields[index];
            StopTrackingModifications(field as IModificationSubject);

            InternalFields.RemoveAt(index);

            NotifyModification(this, "Fields");
        }

        public void ClearFields()
        {
            // Tracking is removed while the values are still in the dictionary; after Clear there
            // would be nothing left to enumerate.
            DetachFieldListeners();

            InternalFields.Clear();

            NotifyModification(this, "Fields");
        }

        /// <summary>
        /// Adds a page to the end of the pages collection
        /// </summary>
        /// <returns>The newly created page</returns>
        public Page AddPage()
        {
            // The returned page is the same instance now stored and tracked by this document.
            Page page = new Page();
            TrackModifications(page);
            InternalPages.Add(page);

            NotifyModification(this, "Pages");
            return page;
        }

        /// <summary>
        /// Adds a page to the end of the pages collection
        /// </summary>
        /// <param name="page">A existing page</param>
        public void AddPage(Page page)
        {
            if (page == null)
            {
                throw new ArgumentNullException("page", "Page must not be null");
            }
            TrackModifications(page);
            InternalPages.Add(page);

            NotifyModification(this, "Pages");
        }

        public void InsertPage(int index, Page page)
        {
            if (page == null)
            {
                throw new ArgumentNullException("page", "Page must not be null");
            }
            // As for fields, the index may equal Count to append at the end.
            if (index < 0 || index > InternalPages.Count)
            {
                throw new InvalidOperationException("Page index out of bounds");
            }

            TrackModifications(page);
            InternalPages.Insert(index, page);

            NotifyModification(this, "Pages");
        }

        /// <summary>
        /// Collection&lt;T&gt;.Remove returns false for a page that is not present, without
        /// throwing; the modification notice is raised either way.
        /// </summary>
        public void RemovePage(Page page)
        {
            if (page == null)
            {
                throw new ArgumentNullException("page", "Page must not be null");
            }

            StopTrackingModifications(page);

            InternalPages.Remove(page);

            NotifyModification(this, "Pages");
        }

        public void RemovePageAt(int index)
        {
            if (index < 0 || index > InternalPages.Count - 1)
            {
                throw new InvalidOperationException("Page index out of bounds");
            }

            var page = InternalPages[index];
            StopTrackingModifications(page);

            InternalPages.RemoveAt(index);

            NotifyModification(this, "Pages");
        }

        /// <summary>
        /// Detaches tracking from every page before clearing; unlike ClearFields, it raises no
        /// modification notice itself.
        /// </summary>
        public void ClearPages()
        {
            DetachPageListeners();

            InternalPages.Clear();
        }

        /// <summary>
        /// Moves an already existing page to a new position. Does not load or unload the actual image!
        /// </summary>
        /// <param name="page">A page that belongs to this document</param>
        /// <param name="newIndex">The index in the pages collection that the page should be moved to.</param>
        public void MovePage(Page page, int newIndex)
        {
            // newIndex must name an existing slot, because ObservableCollection.Move removes the
            // page and reinserts it at that index: with pages A, B, C, moving A to 2 gives B, C,
            // A. A page not in this collection gives -1 from IndexOf and throws. The page is not
            // retracked, since it was tracked when added.
            if (page == null)
            {
                throw new ArgumentNullException("page", "Page must not be null");
            }
            if (newIndex < 0 || newIndex > InternalPages.Count - 1)
            {
                throw new ArgumentOutOfRangeException("newIndex", "Page index (newIndex) out of bounds");
            }

            var oldIndex = InternalPages.IndexOf(page);
            if (oldIndex < 0)
            {
                throw new ArgumentOutOfRangeException("page", "Page must be part of this document!");
            }

            InternalPages.Move(oldIndex, newIndex);

            NotifyModification(this, "Pages"); 
        }

        /// <summary>
        /// Moves an already existing page to a new position. Does not load or unload the actual image!
        /// </summary>
        /// <param name="fromIndex">The original index of the page to move</param>
        /// <param name="toIndex">The index in the pages collection that the page should be moved to.</param>
        public void MovePage(int fromIndex, int toIndex)
        {
            // Both indexes must be existing positions; moving to the same index still raises the
            // notice.
            if (fromIndex < 0 || fromIndex > InternalPages.Count - 1)
            {
                throw new ArgumentOutOfRangeException("fromIndex", "Page index (fromIndex) out of bounds");
            }
            if (toIndex < 0 || toIndex > InternalPages.Count - 1)
            {
                throw new ArgumentOutOfRangeException("toIndex", "Page index (toIndex) out of bounds");
            }

            InternalPages.Move(fromIndex, toIndex);

            NotifyModification(this, "Pages");
        }

        public bool LoadPageImages()
        {
            IStreamProvider provider = null;
            // KeepAlive is set on the serializer's stream provider, if there is one, for the
            // duration of the loop; the finally block resets it and closes the provider even when
            // a page load throws.
            if (Serializer != null && Serializer.StreamProvider != null)
            {
                provider = Serializer.StreamProvider;
            }

            if (provider != null)
            {
                provider.KeepAlive = true;
            }

            int pagesLoaded = 0;
            try
            {
                // Each page's LoadImageFromFile result is counted when it is not null.
                foreach (var page in InternalPages as IEnumerable<Page>)
                {
                    var image = page.LoadImageFromFile();
                    if (image != null)
                    {
                        pagesLoaded++;
                    }
                }
            }
            finally
            {
                if (provider != null)
                {
                    provider.KeepAlive = false;
                    provider.Close();
                }
            }

            // True only when every page produced an image; a document with no pages returns true
            // because 0 equals 0.
            return (pagesLoaded == InternalPages.Count);
        }

        /// <summary>
        /// Creates a new empty IntermediateResult and attaches it to the document
        /// </summary>
        /// <param name="name">The name (or indentifier) of the result.</param>
        /// <returns>The newly created result.</returns>
        public IntermediateResult AddIntermediateResult(string name)
        {
            // The name is not checked here: a null name makes OrderedDictionary.Add throw
            // ArgumentNullException, and a duplicate name throws ArgumentException.
            IntermediateResult result = new IntermediateResult();
            result.Name = name;
            TrackModifications(result);
            InternalIntermediateResults.Add(name, result);

            NotifyModification(this, "IntermediateResults");
            return result;
        }

        /// <summary>
        /// Adds an already existing item
        /// </summary>
        /// <param name="intermediateResult">The IntermediateResult instance to be added</param>
        public void AddIntermediateResult(IntermediateResult intermediateResult)
        {
            if (intermediateResult == null)
            {
                throw new ArgumentNullException("intermediateResult", "IntermediateResult must not be null");
            }
            // Only null names are rejected; an empty name is accepted, unlike fields, which
            // require a non-empty name.
            if (intermediateResult.Name == null)
            {
                throw new InvalidOperationException("IntermediateResult must have a name");
            }
            TrackModifications(intermediateResult);
            InternalIntermediateResults.Add(intermediateResult.Name, intermediateResult);

            NotifyModification(this, "IntermediateResults");
        }

        public void InsertIntermediateResult(int index, IntermediateResult intermediateResult)
        {
            if (intermediateResult == null)
            {
                throw new ArgumentNullException("intermediateResult", "IntermediateResult must not be null");
            }
            if (intermediateResult.Name == null)
            {
                throw new InvalidOperationException("IntermediateResult must have a name");
            }
            // The index may equal Count to append at the end.
            if (index < 0 || index > InternalIntermediateResults.Count)
            {
                throw new InvalidOperationException("IntermediateResult index out of bounds");
            }
            TrackModifications(intermediateResult);
            InternalIntermediateResults.Insert(index, intermediateResult.Name, intermediateResult);

            NotifyModification(this, "IntermediateResults");
        }

        public void RemoveIntermediateResult(IntermediateResult intermediateResult)
        {
            if (intermediateResult == null)
            {
                throw new ArgumentNullException("intermediateResult", "IntermediateResult must not be null");
            }

            // Removal is by the result's Name; a null Name makes OrderedDictionary.Remove throw
            // ArgumentNullException, and an absent name removes nothing.
            StopTrackingModifications(intermediateResult);

            InternalIntermediateResults.Remove(intermediateResult.Name);

            NotifyModification(this, "IntermediateResults");
        }

        public void RemoveIntermediateResultAt(int index)
        {
            if (index < 0 || index > InternalIntermediateResults.Count - 1)
            {
                throw new ArgumentOutOfRangeException("index", "IntermediateResult index out of bounds");
            }

            // The cast throws InvalidCastException if the value stored at that position is not an
            // IntermediateResult.
            var intermediateResult = (IntermediateResult)InternalIntermediateResults[index];

            StopTrackingModifications(intermediateResult);

            InternalIntermediateResults.RemoveAt(index);

            NotifyModification(this, "IntermediateResults");
        }

        public void ClearIntermediateResults()
        {
            // Like ClearPages, this detaches tracking first and raises no modification notice.
            DetachIntermediateResultListeners();

            InternalIntermediateResults.Clear();
        }

        #region Constructors
        public Document()
        {
            // A new document starts with IsValid set to true.
            IsValid = true;

            // The storage converters are attached by property name string before the dictionaries
            // are assigned, so renaming InternalIntermediateResults or InternalFields must be
            // matched in these strings.
            SetAttributeForProperty("InternalIntermediateResults", new StorageConverterAttribute(typeof(OrderedDictionaryModelObjectStorageConverter)) { IsBinary = false, IsDelayed = true });
            SetAttributeForProperty("InternalFields", new StorageConverterAttribute(typeof(OrderedDictionaryModelObjectStorageConverter)) { IsBinary = false, IsDelayed = true });

            // Each assignment goes through the private setter, which detaches from the previous
            // (null) collection, stores the new one, builds its read-only wrapper and attaches
            // tracking.
            InternalPages = new ObservableCollection<Page>();
            InternalFields = new OrderedDictionary();
            InternalIntermediateResults = new OrderedDictionary();

            // Clears any modification flag recorded by the assignments above, so a new document
            // starts unmodified.
            IsModified = false;

            this.Version = LATEST_DOCUMENT_VERSION;
        }
        #endregion

        #region Save / Load methods

        /// <summary>
        /// Loads a document from a .document file
        /// </summary>
        /// <param name="fileName">The path + filename for the document to load</param>
        /// <returns>The completely loaded Document object.</returns>
        /// <remarks>Check the IsValid property of the resulting Document object to see if the load was successful.</remarks>
        public static Document Load(string fileName)
        {
            // The out overload leaves the serializer's stream provider open for its caller; this
            // overload closes it once loading is done.
            IModelObjectSerializer serializer;
            var result = Document.Load(fileName, out serializer);
            serializer.StreamProvider.Close();
            return result;
        }

        /// <summary>
        /// Loads a document using the given serializer
        /// </summary>
        /// <param name="serializer">The serializer with a open storage to the document</param>
        /// <returns>The completely loaded Document object.</returns>
        /// <remarks>Check the IsValid property of the resulting Document object to see if the load was successful.</remarks>
        public static Document Load(IModelObjectSerializer serializer)
        {
            // Unlike the file name overloads, this sets neither DocumentFolder nor IsModified, so
            // file names stay as stored until a folder is assigned.
            return Load<Document>(serializer);
        }

        /// <summary>
        /// Loads a document from a .document file
        /// </summary>
        /// <param name="fileName">The path + filename for the document to load</param>
        /// <param name="serializer">Returns the serializer object used to load the document</param>
        /// <returns>The completely loaded Document object.</returns>
        /// <remarks>Check the IsValid property of the resulting Document object to see if the load was successful.</remarks>
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "1#", Justification = "The method must return a document, other objects would be confusing")]
        public static Document Load(string fileName, out IModelObjectSerializer serializer)
        {
            var result = Load<Document>(fileName, out serializer);

            // Setting the folder rewrites page and PDF file names relative to the loaded file's
            // folder, which can mark the document modified; IsModified is cleared afterwards so a
            // freshly loaded document reads as unchanged.
            result.DocumentFolder = GetDocumentFolder(fileName);
            result.IsModified = false;
            return result;
        }

        protected override IEnumerable<KeyValuePair<string, Type>> PreloadTypes()
        {
            // Pairs storage tag names with types, with this class's entries ahead of the base
            // class's.
            var preloadTypes = new List<KeyValuePair<string, Type>>();

            preloadTypes.Add(new KeyValuePair<string, Type>("Image", typeof(Alnonex.Taldetro.Image)));
            preloadTypes.Add(new KeyValuePair<string, Type>("Page", typeof(Page)));
            preloadTypes.Add(new KeyValuePair<string, Type>("PageOCR", typeof(PageOCRData)));
            preloadTypes.Add(new KeyValuePair<string, Type>("Pages", typeof(ObservableCollection<Page>)));
            preloadTypes.Add(new KeyValuePair<string, Type>("FieldType", typeof(FieldType)));
            preloadTypes.Add(new KeyValuePair<string, Type>("Result", typeof(IntermediateResult)));
            preloadTypes.Add(new KeyValuePair<string, Type>("FieldList", typeof(List<IField>)));
            preloadTypes.Add(new KeyValuePair<string, Type>("Table", typeof(TableField)));
            preloadTypes.Add(new KeyValuePair<string, Type>("RowList", typeof(List<TableRow>)));
            preloadTypes.Add(new KeyValuePair<string, Type>("Row", typeof(TableRow)));
            preloadTypes.Add(new KeyValuePair<string, Type>("CellList", typeof(List<TableCell>)));
            preloadTypes.Add(new KeyValuePair<string, Type>("Cell", typeof(TableCell)));
            preloadTypes.Add(new KeyValuePair<string, Type>("Column", typeof(TableColumn)));
            preloadTypes.Add(new KeyValuePair<string, Type>("ColumnList", typeof(List<TableColumn>)));

            foreach (var item in base.PreloadTypes())
            {
                preloadTypes.Add(item);
            }

            return preloadTypes;
        }

        public void Save(string fileName)
        {
            // Always writes the newest document version.
            Save(fileName, LATEST_DOCUMENT_VERSION);
        }

        internal void Save(string fileName, int version)
        {
            // The folder is set before serializing, so page and PDF file names are written
            // relative to the target file's folder.
            this.DocumentFolder = GetDocumentFolder(fileName);

            // True when the current serializer already writes to this same package file; only then
            // is IsUpdating set to true, otherwise a new serializer has just been created.
            bool isUpdating = UpdateSerializerIfNeeded(fileName);
            try
            {
                var serializer = this.Serializer;

                serializer.XmlVersion = version;
                // Both the serializer's XML version and the document's own Version take the
                // requested value.
                this.Version = version;

                serializer.IsUpdating = isUpdating;
                this.Serializer = serializer;
                
                SaveWithSerializer(serializer);
            }
            finally
            {
                // IsUpdating is reset even when saving throws, so a later save does not inherit
                // the flag.
                this.Serializer.IsUpdating = false;
            }            
        }
        #endregion

        internal static string GetDocumentFolder(string fileName)
        {
            // Example: "C:\docs\a.document" gives "C:\docs"; a bare "a.document" gives an empty
            // string, and the current directory is used instead.
            string result = Path.GetDirectoryName(fileName);

            if (string.IsNullOrEmpty(result))
            {
                result = Environment.CurrentDirectory;
            }
            return result;
        }

        private bool UpdateSerializerIfNeeded(string fileName)
        {
            // A new serializer is needed when there is none, when it has no stream provider, when
            // the provider is not a package, or when the package was opened for a different file
            // name. The name comparison is an exact string match, so the same file given with
            // different casing or as a relative path also counts as different.
            if (Serializer == null || Serializer.StreamProvider == null ||
                !(Serializer.StreamProvider is PackageStreamProvider) ||
                ((Serializer.StreamProvider as PackageStreamProvider).StorageIdentifier != fileName))
            {
                using (var provider = new PackageStreamProvider(fileName, true))
                {
                    Serializer = new ModelObjectSerializer<Document>(provider);
                }
                return false;
            }

            return true;
        }

        #region IModifieable members
        public bool IsModified
        {
            get
            {
                // The flag lives in the base class's HasModifications; reading and writing go
                // straight through to it.
                return this.HasModifications;
            }
            set
            {
                this.HasModifications = value;
            }
        }

        public ReadOnlyDictionary<string, List<IModificationSubject>> Modifications 
        {
            get { return this.ModificationReasons; }
        }
        #endregion

        #region Listeners
        private void AttachFieldListeners()
        {
            // Each value must implement IModificationSubject; Cast throws InvalidCastException for
            // one that does not when the sequence is enumerated.
            if (InternalFields != null)
            {
                this.TrackModifications(InternalFields.Values.Cast<IModificationSubject>());
            }
        }

        private void DetachFieldListeners()
        {
            if (InternalFields != null)
            {
                this.StopTrackingModifications(InternalFields.Values.Cast<IModificationSubject>());
            }
        }

        private void AttachPageListeners()
        {
            // The null check lets the constructor's first assignment call detach while no
            // collection is stored yet.
            if (InternalPages != null)
            {
                this.TrackModifications(InternalPages.Cast<IModificationSubject>());
            }
        }

        private void DetachPageListeners()
        {
            if (InternalPages != null)
            {
                this.StopTrackingModifications(InternalPages.Cast<IModificationSubject>());
            }
        }

        private void AttachIntermediateResultListeners()
        {
            if (InternalIntermediateResults != null)
            {
                this.TrackModifications(InternalIntermediateResults.Values.Cast<IModificationSubject>());
            }
        }

        private void DetachIntermediateResultListeners()
        {
            if (InternalIntermediateResults != null)
            {
                this.StopTrackingModifications(InternalIntermediateResults.Values.Cast<IModificationSubject>());
            }
        }
        #endregion

        #region Upgrade Methods
        /// <summary>
        /// This method converts a document that has any page that is based on a PDF image file and upgrades it to Version3.
        /// </summary>
        private void UpgradeDocumentToVersion3()
        {
            // Runs only for documents with no version or a version below 3, then sets Version to
            // 3, so a second call does nothing.
            if (!Version.HasValue || Version < 3)
            {
                // If any page has an image filename that is a PDF, set the pdfData and clear that page's imagefilename
                foreach (Page page in this.Pages)
                {
                    if (!string.IsNullOrWhiteSpace(page.ImageFilename))
                    {
                        var fileInfo = new FileInfo(page.ImageFilename);
                        // The extension test is case-insensitive, so "scan.PDF" also matches;
                        // FileInfo is used only for its extension.
                        if (fileInfo.Extension.ToLowerInvariant() == ".pdf")
                        {
                            // Only the first PDF name found becomes PdfFileName, and only when
                            // none is set yet; every matching page has its image file name cleared
                            // regardless.
                            if (this.PdfFileName == null)
                            {
                                this.PdfFileName = page.ImageFilename;
                            }
                            page.ImageFilename = null;

                            // Pages whose X or Y resolution lies within 0.01 of 4.16 get both
                            // resolutions set to 300; all other resolutions are kept.
                            if ((Math.Abs(page.XResolution - 4.16) <= 0.01 || Math.Abs(page.YResolution - 4.16) <= 0.01))
                            {
                                page.XResolution = 300;
                                page.YResolution = 300;
                            }
                        }
                    }
                }

                Version = 3;
            }
        }

        /// <summary>
        /// Add an imageprovider any page objects.
        /// </summary>
        private void AddImageProviderToPages()
        {
            // Applies only when IsPdfDocument is true; page i is bound to PDF page i with the
            // current PdfFileName, and its image file name is cleared.
            if (IsPdfDocument)
            {
                for (int i = 0; i < this.Pages.Count; i++)
                {
                    this.Pages[i].SetImageProvider(this, i, this.PdfFileName);
                    this.Pages[i].ImageFilename = null;
                }
            }
        }
        #endregion

        #region Events


        protected override void AfterSerialization()
        {
            // A completed save leaves the document reading as unmodified.
            IsModified = false;            
        }

        protected override void AfterDeserialization()
        {
            // The upgrade runs first so that PdfFileName is filled from legacy page names before
            // AddImageProviderToPages checks IsPdfDocument; tracking is then attached to every
            // loaded page, field and intermediate result.
            UpgradeDocumentToVersion3();

            AttachPageListeners();
            AttachFieldListeners();
            AttachIntermediateResultListeners();

            AddImageProviderToPages();
        }

        #endregion

        public void LoadFromPDFFile(string fileName)
        {
            // An empty name throws ArgumentNullException just as null does; a missing file throws
            // ArgumentException.
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName");
            }
            if (!File.Exists(fileName))
            {
                throw new ArgumentException("The specified pdf filename doesn't exist.");
            }

            // Folder and name are set before reading, so PdfFileName is stored relative to the
            // PDF's own folder; this method does not set _pdfData, so unless bytes were loaded
            // earlier, page images are later read from this file.
            DocumentFolder = GetDocumentFolder(fileName);
            PdfFileName = fileName;

            // Pages are appended to any already in the document; the file stream is closed once
            // pages and words have been created.
            using (var stream = File.OpenRead(fileName))
            {
                CreateFromPdfStream(stream);
            }
        }

        public void LoadFromPDFStream(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            // The whole stream is copied from its current position into memory; the stream is not
            // closed here and stays with the caller.
            var buffer = new byte[0];
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                buffer = memoryStream.ToArray();
            }

            LoadFromPDFByteArray(buffer);
        }

        public void LoadFromPDFByteArray(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            // The array reference itself is kept, not a copy, so later changes to the caller's
            // array affect page rendering; PdfFileName is not set, and IsPdfDocument becomes true
            // through _pdfData.
            _pdfData = data;

            using (MemoryStream memStream = new MemoryStream(data))
            {
                CreateFromPdfStream(memStream);
            }
        }

        private void CreateFromPdfStream(Stream pdfStream)
        {
            // Each PDF page becomes one appended Page, bound to this document as its image
            // provider at the same index and carrying the words found on it.
            using (PDFDocument doc = new PDFDocument(pdfStream))
            {
                if (doc.Pages.Count() > 0)
                {
                    for (int pageIndex = 0; pageIndex < doc.PageCount; pageIndex++)
                    {
                        var page = AddPage();
                        page.SetImageProvider(this, pageIndex, PdfFileName);

                        PDFPage pdfPage = doc.Pages[pageIndex];
                        // Words are taken at the default 200 by 200 resolution, the same values
                        // LoadPageImage falls back to; their text and positions are copied into
                        // Word unchanged.
                        List<PDFWord> text = pdfPage.GetPageText(DEFAULT_X_RESOLUTION, DEFAULT_Y_RESOLUTION);
                        var words = new List<Word>();
                        foreach (PDFWord pdfWord in text)
                        {
                            words.Add(new Word(pdfWord.Text, pdfWord.Left, pdfWord.Top, pdfWord.Width, pdfWord.Height));
                        }

                        // Pages with no text get no SetWords call and keep the word list a new
                        // Page has.
                        if (words.Count > 0)
                        {
                            page.SetWords(words);
                        }
                    }
                }
            }
        }

        Image IImageProvider.LoadPageImage(int pageIndex, string documentTag)
        {
            // The document tag is not used; the default resolution is passed on explicitly.
            return LoadPageImage(pageIndex, documentTag, DEFAULT_X_RESOLUTION, DEFAULT_Y_RESOLUTION);
        }

        Image IImageProvider.LoadPageImage(int pageIndex, string documentTag, double xResolution, double yResolution)
        {
            return LoadPageImage(pageIndex, documentTag, xResolution, yResolution);
        }

        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "Objects are not disposed mutiple time, and this works ok.")]
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "documentTag", Justification = "Paramter is not used, but is needed to correctly implement the interface.")]
        protected Image LoadPageImage(int pageIndex, string documentTag, double xResolution, double yResolution)
        {
            // Each call opens a new stream and PDFDocument and disposes both before returning, so
            // nothing stays open between page renders; pageIndex indexes the PDF's pages and is
            // not range-checked here.
            using (var stream = GetDocumentPDFInputStream(PdfFileName))
            {
                using (var document = new PDFDocument(stream))
                {
                    var page = document.Pages[pageIndex];
                    // Each axis falls back on its own: xResolution 0 and yResolution 300 render at
                    // 200 by 300.
                    double xRes = (xResolution > 0) ? xResolution : DEFAULT_X_RESOLUTION;
                    double yRes = (yResolution > 0) ? yResolution : DEFAULT_Y_RESOLUTION;
                    var image = page.CreatePageImage(xRes, yRes);

                    // The rendered pixels are wrapped in a Taldetro Image with the width, height,
                    // DPI and stride reported by the PDF page image, labelled Bgra32.
                    var result = new Image(image.Pixels, image.Width, image.Height, image.DpiX, image.DpiY, image.Stride, ImagePixelFormats.Bgra32);
                    return result;
                }
            }
        }

        private Stream GetDocumentPDFInputStream(string pdfFileName)
        {
            // In-memory bytes take precedence over the file name; each call wraps them in a new
            // MemoryStream.
            if (_pdfData != null)
            {
                return new MemoryStream(_pdfData);
            }
            else
            {
                if (_documentFolder != null)
                {
                    // A relative name is resolved against the document folder, while Path.Combine
                    // returns a rooted pdfFileName unchanged; the caller owns and disposes the
                    // returned stream.
                    pdfFileName = Path.Combine(_documentFolder, pdfFileName);
                }

                return File.OpenRead(pdfFileName);
            }
        }
    }
}
