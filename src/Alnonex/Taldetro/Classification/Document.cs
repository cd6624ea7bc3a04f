using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Packaging;
using System.Net.Mime;
using System.Text;
using System.Xml;
using Alnonex.Taldetro;
using Alnonex.Taldetro.PDF;
using Alnonex.Taldetro.Classification.DocumentDLL.Properties;
using System.Linq;

namespace Alnonex.Taldetro.Classification
{
   /// <summary>
    /// Represents a document within the Taldetro application.
    /// A document is end entity with the purpose of being classified and indexed with metadata.
    /// A document contains a collection of Pages ( <see cref="Page"/> )
    /// A document can be loaded into memory and then it will contain a collection of pages.
    /// Each page contains text. The document can also contain a collection of classification results.
    /// That is a list of document types that has been identified when the document was classified.
    /// If the document has not been loaded, the pages collection is empty and there is no classification results.
    /// If the pages collection is empty, the entire document is treated as not loaded. Only the document's filename (identifier)
    /// is valid even though the document is seemingly without any pages. 
    /// There is no distinction between and unloaded document and an empty document; an empty document can never be saved.
    /// There is no need to check if a document is loaded since a document is always loaded if the pages collection contains some pages.
    /// A Document may reference into another document. This is useful when working with iterative multi-page classification.
    /// 
    /// The document class can be persisted in a Microsoft Open Package Convention (OPC) zip format, follow the link for further information:
    /// http://en.wikipedia.org/wiki/Open_Packaging_Conventions
    /// Example OPC Packages, http://wiki.openoffice.org/wiki/Framework/Article/OOo_3.0_File_Format_Proposal
    /// Example, PPTX, http://openxmldeveloper.org/media/p/84536.aspx
    /// 
    /// Documents can also be persisted to for example Microsoft Tiff, Image, or Text file format. Also, it is possible to open and create
    /// a Document directly from a OPC document instead of opening the container in an earlier phase.
    /// 
    /// When classifying, the document is only loaded as scoring data during training. During classification, the document is just an end entity
    /// which is categorized according to some evidence rules.
    /// 
    /// The document class is also a placeholder for generic property variables when working with document data. The Document class has
    /// information about:
    /// - the identifier, which could be for instance the filename on a NTFS file system.
    /// - the document type on which the document is assigned into or which the document is categorized into.
    /// - classification results for the document based on the evidence rules.
    /// </summary>
    public class Document : IImageProvider
    {
        #region Constants
        /// <summary>
        /// These part names are fixed in saved packages, and renaming them makes existing files
        /// unreadable. PageBasePathURL takes the zero-based page index, e.g. "/Pages/Page0/".
        /// </summary>
        private const string DocumentEntryURL = "/DocumentMain.xml";
        private const string ClsResultURL = "/ClsResult.xml";
        private const string PageBasePathURL = "/Pages/Page{0}/";

        /// <summary>
        /// LoadFromPackageFormat rejects a package whose major version is above this one. The minor
        /// version is written but never checked.
        /// </summary>
        private const int DocumentMajorVersion = 1;
        private const int DocumentMinorVersion = 0;

        /// <summary>
        /// Element and attribute names of DocumentMain.xml. They must stay equal between
        /// StoreDocumentXmlProperties and ReadDocumentEntryFromXml.
        /// </summary>
        private const string xmlDocument = "document";
        private const string xmlMajorVersion = "MajorVer";
        private const string xmlMinorVersion = "MinorVer";
        private const string xmlAssignedDocType = "assignedDT";
        private const string xmlClassifiedDocType = "classifiedDT";
        private const string xmlIsConfident = "IsConfident";
        private const string xmlDocTypeName = "DTName";
        private const string xmlPageCount = "PageCount";
        private const string xmlHasClassificationResult = "HasClsResult";
        private const string xmlPdfFileName = "PdfFilename";
        private const string xmlReferenceID = "RefID";
        #endregion

        #region Private Member Variables
        private Document _wrappedDocument;
        /// <summary>
        /// The page range into _wrappedDocument, used only when _wrappedDocument is set.
        /// </summary>
        private int _wrappedDocumentPageIndex = 0;
        private int _wrappedDocumentPageCount = 0;
        private ObservableCollection<Page> _pages;
        private ClassificationResult _classificationResult;
        private int _assignedDocumentTypeId = 0;
        private int _classifiedDocumentTypeId = 0;
        private string _classifiedDocumentType;
        private string _documentBasePath;
        private string _referenceID;
        private bool _isConfidentClassification = false;
        /// <summary>
        /// Set by every CollectionChanged on _pages, including Clear and Add during loading. Each
        /// loader resets it to false at its end.
        /// </summary>
        private bool _arePagesModified = false; // Any page inside the page collection has been modified
        /// <summary>
        /// Once set, loading keeps the in-memory classification result and classified fields
        /// instead of the stored ones, and InternalUnload keeps the result.
        /// </summary>
        private bool _isClassificationResultModified = false;
        /// <summary>
        /// True for a document created empty. The stream provider constructors and an unloaded
        /// wrapped document set it to false.
        /// </summary>
        private bool _isLoaded = false;
        private string _pdfFileName = null;
        /// <summary>
        /// The documentIdentifier is an object which is used when the document is to be saved.
        /// it will generally be the filename of the document.
        /// </summary>
        private object _documentIdentifier;
        private IDocumentStreamProvider _streamProvider;
        private StreamFormat _inputStreamFormat;
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the DocumentBasePath of the document.
        /// </summary>
        /// <value>The document base path.</value>
        public string DocumentBasePath
        {
            get
            {
                // An explicit base path wins. Otherwise the directory of the identifier's string
                // form is used, e.g. "C:\docs\a.xml" gives "C:\docs".
                if (_documentBasePath != null)
                    return _documentBasePath;
                if (_documentIdentifier == null)
                    return null;
                string documentDirectory = Path.GetDirectoryName(_documentIdentifier.ToString());
                return documentDirectory;
            }
        }

        /// <summary>
        /// Gets or sets a custom reference ID for the document.
        /// </summary>
        public string ReferenceID
        {
            set
            {
                _referenceID = value;
            }
            get
            {
                return _referenceID;
            }
        }

        /// <summary>
        /// Gets the pages for the document. If the document isn't loaded,
        /// the returned collection will be empty. The pages can be modified and when
        /// the document has been updated it should be persisted into a data store.
        /// </summary>
        public ObservableCollection<Page> Pages
        {
            get { return _pages; }
        }

        /// <summary>
        /// Contains the classification results. If the document hasn't been classified, the value
        /// will be null.
        /// </summary>
        public ClassificationResult ClassificationResult
        {
            get { return _classificationResult; }
            set
            {
                _classificationResult = value;
                // Any assignment, null included, marks the result as modified, so later loads and
                // unloads keep this value.
                _isClassificationResultModified = true;
            }
        }

        public object DocumentIdentifier
        {
            get
            {
                return _documentIdentifier;
            }
        }

        /// <summary>
        /// Gets or sets the assigned document type ID.
        /// </summary>
        /// <exception cref="System.ArgumentException">Value outside allowed range.</exception>
        public int AssignedDocumentTypeId
        {
            get { return _assignedDocumentTypeId; }
            set
            {
                // Accepts 0 to 64000 inclusive. 0 is the default and is read as "not assigned"
                // when the entry is loaded.
                if (value < 0 || value > 64000)
                    throw new ArgumentException(Resources.Global_InvalidDocTypeID);
                _assignedDocumentTypeId = value;
            }
        }

        /// <summary>
        /// Hold the ID of the classified document type.
        /// </summary>
        public int ClassifiedDocumentTypeId
        {
            get { return _classifiedDocumentTypeId; }
            set { _classifiedDocumentTypeId = value; }
        }

        /// <summary>
        /// Hold the document type that the document is classified into.
        /// </summary>
        public string ClassifiedDocumentType
        {
            get { return _classifiedDocumentType; }
            set { _classifiedDocumentType = value; }
        }

        /// <summary>
        /// Is true if the score achieved when classifying the document is
        /// above the defined classification threshold
        /// </summary>
        public bool IsConfidentClassification
        {
            get { return _isConfidentClassification; }
            set { _isConfidentClassification = value; }
        }

        /// <summary>
        /// Returns True if the document is loaded into memory.
        /// </summary>
        public bool IsLoaded
        {
            get {
                // A referencing document counts as loaded only while both it and the wrapped
                // document are loaded.
                if (_wrappedDocument != null)
                    return _wrappedDocument.IsLoaded && _isLoaded;
                else
                    return _isLoaded;
            }
        }

        /// <summary>
        /// Returns true if the document can be immediately changed into an unloaded state.
        /// Generally a document which has is referenced into another document cannot be unloaded.
        /// </summary>
        public bool CanUnload
        {
            get
            {
                // A referencing document defers to the one it wraps. Otherwise unloading needs a
                // provider to reload from, a non-empty identifier, and no page changes that would
                // be lost.
                if (_wrappedDocument != null)
                    return _wrappedDocument.CanUnload;
                else if(_streamProvider != null && !isIdentifierNullOrEmpty() && !_arePagesModified)
                    return true;

                return false;
            }
        }
        
        /// <summary>
        /// Gets the filename of the document.
        /// </summary>
        public string Filename
        {
            get 
            {
                // A referencing document always reports the wrapped document's name, so the setter
                // has no visible effect on it. A non-string identifier yields an empty string.
                if (_wrappedDocument != null)
                    return _wrappedDocument.Filename;
                else if (_documentIdentifier != null && _documentIdentifier is string)
                    return _documentIdentifier as string;

                return string.Empty;
            }
            set { _documentIdentifier = value; }
        }

        #endregion

        /// <summary>
        /// Null, integer 0 and the empty string all count as no identifier. Any other value or type
        /// counts as present.
        /// </summary>
        private bool isIdentifierNullOrEmpty()
        {
            if (_documentIdentifier == null)
                return true;

            if (_documentIdentifier is int)
            {
                if ((int)_documentIdentifier == 0)
                    return true;
            }
            else if (_documentIdentifier is string && string.IsNullOrEmpty((string)_documentIdentifier))
            {
                return true;
            }

            return false;
        }

        #region Construction and Loading

        /// <summary>
        /// Create a new empty document.
        /// </summary>
        public Document()
        {
            // The handler is attached before any page is added, so every change to the collection
            // sets _arePagesModified.
            _pages = new ObservableCollection<Page>();
            _pages.CollectionChanged += new NotifyCollectionChangedEventHandler(_pages_CollectionChanged);

            // An empty document counts as loaded.
            _isLoaded = true; // Fall back to old behavior that it is loaded. Use empty Pages collection to determine if it isn't loaded.
        }

        /// <summary>
        /// Create an unloaded document from an external streamprovider.
        /// </summary>
        public Document(object docIdentifier, IDocumentStreamProvider streamProvider, StreamFormat inputStreamFormat) : this()
        {
            _streamProvider = streamProvider;
            _documentIdentifier = docIdentifier;
            _inputStreamFormat = inputStreamFormat;

            _isLoaded = false;
            // _pdfFileName becomes null when the identifier is not a string.
            if (inputStreamFormat == StreamFormat.StreamFormatPDF)
            {
                // This is an exception for the PDF format;
                // The identifier is the filename and the pdf file can be loaded directly by PDFPage.
                _pdfFileName = docIdentifier as string;
            }
        }

        /// <summary>
        /// Create an unloaded document from an external steamprovider. Where the provider also
        /// contains a document base path which is set on each page when opening a document.
        /// </summary>
        /// <param name="documentBasePath">The base path to documents.</param>
        public Document(object docIdentifier, IDocumentStreamProvider streamProvider, StreamFormat inputStreamFormat, string documentBasePath)
            :this(docIdentifier, streamProvider, inputStreamFormat)
        {
            _documentBasePath = documentBasePath;
        }

        /// <summary>
        /// Create a new document which is a reference from another document.
        /// </summary>
        public Document(Document wrappedDocument, int pageIndex, int pagesCount) : this()
        {
            // pageIndex is not checked against the wrapped page count here. An out-of-range range
            // throws from the Pages indexer when the pages are taken.
            if(wrappedDocument == null)
                throw new ArgumentNullException("wrappedDocument");
            if (pageIndex < 0)
                throw new ArgumentOutOfRangeException("pageIndex");
            if (pagesCount < 1)
                throw new ArgumentOutOfRangeException("pagesCount");

            _documentIdentifier = wrappedDocument.DocumentIdentifier;
            _wrappedDocument = wrappedDocument;
            _wrappedDocumentPageIndex = pageIndex;
            _wrappedDocumentPageCount = pagesCount;

            // If the referenced page contains data, then initialize this document
            if (_wrappedDocument.IsLoaded)
            {
                for (int i = pageIndex; i < pageIndex+pagesCount; i++)
                    _pages.Add(_wrappedDocument.Pages[i]);
                // The Add calls above set the flag through the handler, so it is cleared again
                // here.
                _arePagesModified = false;
                _isLoaded = true;
            }
            else
            {
                _isLoaded = false;
            }
        }

        /// <summary>
        /// Create a new document which is a reference from another document.
        /// </summary>
        public Document(Document wrappedDocument, int pageIndex) : this(wrappedDocument, pageIndex, 1)
        {
        }

        /// <summary>
        /// Open a PDF document. The document is created unloaded.
        /// </summary>
        public static Document LoadFromPDF(String filename)
        {
            return new Document(filename, new FileSystemStreamProvider(), StreamFormat.StreamFormatPDF);
        }

        /// <summary>
        /// Opens a MultiTiff document.
        /// </summary>
        /// <param name="filename">The path and filename of the Tiff document.</param>
        /// <returns>A document representing the Tiff document.</returns>
        public static Document LoadFromMultiTiff(String filename)
        {
            return new Document(filename, new FileSystemStreamProvider(), StreamFormat.StreamFormatImage);
        }

        /// <summary>
        /// Loads a text file from a file which is assumed to be in the Windows Default text format.
        /// </summary>
        /// <param name="filename">A path and filename which for a text file stored on the file system.</param>
        /// <returns>A document which contains the text from a text file.</returns>
        public static Document LoadFromTextfile(String filename)
        {
            return new Document(filename, new FileSystemStreamProvider(), StreamFormat.StreamFormatText);
        }

        /// <summary>
        /// Loads a text file from a file where the format is specified.
        /// </summary>
        /// <param name="filename">A path and filename which for a text file stored on the file system.</param>
        /// <param name="streamFormat">The text file format.</param>
        /// <returns>A document which contains the text from a text file.</returns>
        public static Document LoadFromTextfile(String filename, StreamFormat streamFormat)
        {
            // Only the four text formats are accepted. Any other format throws before a document
            // is created.
            if (  streamFormat != StreamFormat.StreamFormatText &&
                  streamFormat != StreamFormat.StreamFormatText_UTF7 &&
                  streamFormat != StreamFormat.StreamFormatText_UTF8 &&
                  streamFormat != StreamFormat.StreamFormatText_UTF16_LE)
            {
                throw new ArgumentException("Unsupported stream format for text files.");
            }
            return new Document(filename, new FileSystemStreamProvider(), streamFormat);
        }

        /// <summary>
        /// Loads the entire document into memory.
        /// </summary>
        public void Load()
        {
            Load(DocumentLoadOptions.LoadOptionAll);
        }

        /// <summary>
        /// Opens a document stored in the OPC format on the file system.
        /// </summary>
        /// <param name="filename">Path and filename of the document.</param>
        /// <returns>The loaded document.</returns>
        public static Document Load(string filename)
        {
            return Load(filename, DocumentLoadOptions.LoadOptionAll);
        }

        /// <summary>
        /// Opens a document stored in the OPC format on the file system.
        /// </summary>
        /// <param name="filename">Path and filename of the document.</param>
        /// <param name="loadOptions">Specifies which parts of the document are loaded.</param>
        /// <returns>The loaded document.</returns>
        public static Document Load(string filename, DocumentLoadOptions loadOptions)
        {
            Document document = new Document();
            // The base path must be set before LoadFromPackageFormat, which uses it to resolve the
            // PDF path and to set each page's base path.
            string documentBasePath = Path.GetDirectoryName(filename);
            document._documentBasePath = documentBasePath;

            using (Package package = Package.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                document.LoadFromPackageFormat(package, loadOptions);
            }

            return document;
        }

        /// <summary>
        /// Opens a document stored in the OPC format from a stream.
        /// </summary>
        /// <param name="stream">A readable stream.</param>
        /// <returns>The loaded document.</returns>
        public static Document Load(Stream stream)
        {
            return Load(stream, DocumentLoadOptions.LoadOptionAll);
        }

        /// <summary>
        /// Opens a document stored in the OPC format from a stream.
        /// </summary>
        /// <param name="stream">A readable stream.</param>
        /// <param name="loadOptions">Specifies which parts of the document are loaded.</param>
        /// <returns>The loaded document.</returns>
        public static Document Load(Stream stream, DocumentLoadOptions loadOptions)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            // This overload sets no base path, so _documentBasePath stays null during loading.
            Document document = new Document();
            using (Package package = Package.Open(stream))
            {
                document.LoadFromPackageFormat(package, loadOptions);
            }

            return document;
        }

        /// <summary>
        /// Loads the document into memory. A document which references another document
        /// loads the referenced document and takes its pages from it. Otherwise the document
        /// is read from the stream provider in its input format.
        /// </summary>
        /// <param name="loadOptions">Specifies which parts of the document are loaded.</param>
        public void Load(DocumentLoadOptions loadOptions)
        {
            // Loads the wrapped document only if needed, then rebuilds the page range from it. The
            // Clear and Add calls leave _arePagesModified true.
            if (_wrappedDocument != null)
            {
                if (!_wrappedDocument.IsLoaded)
                    _wrappedDocument.Load(loadOptions);

                _pages.Clear();
                for (int i = _wrappedDocumentPageIndex; i < _wrappedDocumentPageIndex + _wrappedDocumentPageCount; i++)
                    _pages.Add(_wrappedDocument.Pages[i]);

                _isLoaded = true;
                return;
            }

            // Without a provider or an identifier nothing happens, and IsLoaded is unchanged.
            if (_streamProvider != null && !isIdentifierNullOrEmpty())
            {
                // Clears the existing pages first so a reload does not append a second copy.
                InternalUnload();

                Stream inputStream = _streamProvider.GetDocumentInputStream(_documentIdentifier);
                try
                {
                    // A format not listed leaves the document empty but still marks it loaded.
                    switch (_inputStreamFormat)
                    {
                        case StreamFormat.StreamFormatXML:
                            LoadFromXmlStream(inputStream, loadOptions);
                            break;
                        case StreamFormat.StreamFormatText:
                            LoadFromTextStream(inputStream, Encoding.Default);
                            break;
                        case StreamFormat.StreamFormatText_UTF7:
                            LoadFromTextStream(inputStream, Encoding.UTF7);
                            break;
                        case StreamFormat.StreamFormatText_UTF8:
                            LoadFromTextStream(inputStream, Encoding.UTF8);
                            break;
                        case StreamFormat.StreamFormatText_UTF16_LE:
                            LoadFromTextStream(inputStream, Encoding.Unicode);
                            break;
                        case StreamFormat.StreamFormatImage:
                            LoadFromImageStream(inputStream);
                            break;
                        case StreamFormat.StreamFormatPDF:
                            LoadFromPDFStream(inputStream, loadOptions);
                            break;
                    }
                }
                finally
                {
                    // The stream is closed even if a loader throws. AfterInputStreamClosed and
                    // _isLoaded are only reached on success.
                    inputStream.Close();
                }

                _streamProvider.AfterInputStreamClosed(_documentIdentifier);
                _isLoaded = true;
            }
        }

        private void _pages_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            _arePagesModified = true;
        } 
        /// <summary>
        /// Builds a temporary inline storage document from the current document. This document has all pages joined into 
        /// one single respresentation. 
        /// </summary>
        /// <param name="fileName">The name, without extension, is used as the filename of the generated document.</param>
        /// <returns>The generated inline storage document</returns>
        public Document BuildInlineStorageDoc(string fileName)
        {
            // Records whether this call did the loading, so only a document loaded here is
            // unloaded again.
            bool documentWasUnloaded = false;

            // Load entire document
            if (!IsLoaded)
            {
                Load();
                documentWasUnloaded = true;
            }

            // Construct text sting representing the document
            StringBuilder sb = new StringBuilder();
            foreach (Page page in Pages)
            {
                sb.Append(page.GetPageText());
                // Pages are joined by single spaces, e.g. pages "a" and "b" give "a b".
                sb.Append(" ");
            }

            // If there was at least one page, there will be a space at the end. Remove it.
            if (sb.Length > 0)
                sb.Remove(sb.Length - 1, 1);

            Document tempDoc = new Document();
            Page tempDocPage = new Page();
            tempDocPage.SetPageText(sb.ToString());
            tempDoc.Pages.Add(tempDocPage);
            // E.g. "C:\x\report.xml" gives "report".
            tempDoc.Filename = Path.GetFileNameWithoutExtension(fileName);

            if (documentWasUnloaded)
            {
                this.Unload();
            }

            return tempDoc;
        }

        public Document CopyTo(string filepath, bool copyImageFiles)
        {
            return CopyTo(filepath, copyImageFiles, null);
        }

        public Document CopyTo(string filepath, bool copyImageFiles, Func<Image, Image> binarizeImageCallback)
        {
            // The target directory must already exist. A bare file name gives an empty directory,
            // which does not exist and so throws.
            string destinationDirectory = Path.GetDirectoryName(filepath);
            if (!Directory.Exists(destinationDirectory))
                throw new ArgumentException(String.Format(Resources.Document_CopyTo_DirectoryDoesntExist, destinationDirectory));

            bool documentWasUnloaded = false;

            if (!IsLoaded)
            {
                this.Load();
                documentWasUnloaded = true;
            }

            // First check if we have any images, if not don't write out tiff
            bool anyImages = _pages.Any(p => p.HasPageImage());

            String sourceImageFilename = null;
            if (copyImageFiles) 
            {
              if(anyImages)
              {

                // Save images as multi-tiff
                sourceImageFilename = Path.ChangeExtension(filepath, "tif");

                // NOTE - The encoder must not be disposed before the images are disposed. Hence the using parenthesis.
                using (ImageEncoder encoder = new ImageEncoder(ImageEncodingType.ImageEncodingTypeTiff))
                {
                    for (int i = 0; i < _pages.Count; i++)
                    {
                        // Pages without an image add no frame, so frame numbers count only pages
                        // with images.
                        if (_pages[i].HasPageImage())
                            AddPageImageToEncoder(binarizeImageCallback, encoder, i);
                    }
                    encoder.Save(sourceImageFilename);
                }
              }
            }

            Document newDocument;
            using (MemoryStream tempStream = new MemoryStream())
            {
                // Save the document in XML format to memory and the reopen it from memory
                Save(tempStream);
                // Rewinds so Load reads the package just written. The copy comes from this round
                // trip through an in-memory package.
                tempStream.Position = 0;
                newDocument = Document.Load(tempStream);
            }

            // The copy may live in another directory: keep the absolute PDF path, Save makes it relative to the copy
            if (!string.IsNullOrEmpty(_pdfFileName))
            {
                newDocument._pdfFileName = _pdfFileName;
                for (int i = 0; i < newDocument.Pages.Count; i++)
                    newDocument.Pages[i].SetImageProvider(newDocument, i, _pdfFileName);
            }

            // Reset state if we loaded document to memory temporaries
            if (documentWasUnloaded)
                this.Unload();

            if (copyImageFiles)
            {
              if(anyImages)
              {
                // Set references to tiff filenames
                int frameIndex = 0;
                // frameIndex advances only on pages with an image, matching the order used when
                // encoding. E.g. images on pages 0 and 2 get frames 0 and 1.
                for (int i = 0; i < newDocument.Pages.Count; i++)
                {
                    Page newDocumentPage = newDocument.Pages[i];
                    if (newDocumentPage.HasPageImage())
                    {
                        newDocumentPage.SetPageImage(sourceImageFilename, frameIndex++);
                    }
                }

                // Force scrubbing pdf path since we don't need it anymore
                newDocument._pdfFileName = null;
              }
            }

            // Now save file to disk
            newDocument.Save(filepath);

            return newDocument;
        }

        /// <summary>
        /// The callback runs only on images that are not black and white. Compression is chosen
        /// after it: Ccitt4 for black and white, Zip for anything else.
        /// </summary>
        private void AddPageImageToEncoder(Func<Image, Image> binarizeImageCallback, ImageEncoder encoder, int pageIndex)
        {
            Image img = _pages[pageIndex].GetPageImage();
            if (binarizeImageCallback != null &&
                img.PixelFormat != ImagePixelFormats.BlackWhite)
            {
                img = binarizeImageCallback(img);
            }

            Dictionary<ImageFilterProperty, int> filterProperties = new Dictionary<ImageFilterProperty, int>();
            if (img.PixelFormat != ImagePixelFormats.BlackWhite)
            {
                filterProperties.Add(ImageFilterProperty.CompressionType, (int)ImageFilterCompressionType.Zip);
            }
            else
            {
                filterProperties.Add(ImageFilterProperty.CompressionType, (int)ImageFilterCompressionType.Ccitt4);
            }

            encoder.AddFrame(img, filterProperties);

            // Remove reference count
            img = null;
        }

        /// <summary>
        /// Save the document to a stream. The document will be serialized
        /// according to the Open Packaging Format (OPC) and thereby generate
        /// an xml serialized file which is compressed into a zip file.
        /// </summary>
        /// <param name="stream">A writeable stream.</param>
        public void Save(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            using (Package package = Package.Open(stream, FileMode.Create))
            {
                SaveIntoPackage(package);
            }
        }

        /// <summary>
        /// Save the document to a filesystem file.
        /// </summary>
        /// <param name="path">Path and filename of the document.</param>
        public void Save(string path)
        {
            // Null and empty paths both throw ArgumentNullException.
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException("path");

            // Make reference to be absolute for other pages which has a document
            // reference to this.
            string documentBasePath1 = Path.GetDirectoryName(path);

            // An unloaded document is loaded so that all pages are written. It stays loaded
            // afterwards.
            if (!IsLoaded)
            {
                Load(DocumentLoadOptions.LoadOptionAll);
            }

            // Make sure pages have the correct base pathname
            foreach (Page page in _pages)
                page.SetDocumentBasePath(documentBasePath1);

            // For a document read from an image file, each page with an image is pointed at a
            // frame of the source file, numbered over those pages only.
            if (_inputStreamFormat == StreamFormat.StreamFormatImage)
            {
            	// Save any filename pages from document to a tiff file
                String sourceImageFilename = Filename;
                int frameIndex = 0;
                for (int i = 0; i < _pages.Count; i++)
                {
                    Page page = _pages[i];
                    if (page.HasPageImage())
                    {
                        page.SetPageImage(sourceImageFilename, frameIndex++);
                    }
                }
            }

            // Must be set before SaveIntoPackage, because StoreDocumentXmlProperties makes the PDF
            // path relative to it.
            _documentBasePath = documentBasePath1;

            using (Package package = Package.Open(path, FileMode.Create))
            {
                SaveIntoPackage(package);
            }

            // Set new filename for document
            Filename = path;
            _inputStreamFormat = StreamFormat.StreamFormatXML;

        }

        /// <summary>
        /// Deletes any associated files on disk.
        /// </summary>
        public void DeleteAllFiles()
        {
            bool documentWasUnloaded = false;

            if (!IsLoaded)
            {
                // Only the pages are needed to find the image paths.
                Load(DocumentLoadOptions.LoadOptionAllPages);
                documentWasUnloaded = true;
            }

            for (int i = 0; i < _pages.Count; i++)
            {
                Page page = _pages[i];

                if (page.HasPageImage())
                {
                    string defaultImagePathname = page.DefaultImagePath;
                    DeleteFile(defaultImagePathname);
                }

                if (page.HasBitonalPageImage())
                {
                    string bitonalImagePathname = page.BitonalImagePath;
                    DeleteFile(bitonalImagePathname);
                }
            }

            // The document file itself is deleted after the page images.
            if(!string.IsNullOrEmpty(Filename))
                DeleteFile(Filename);

            if (documentWasUnloaded)
            {
                Unload();
            }
        }

        /// <summary>
        /// Checks that all image files exist. Will load document if needed. Unloads document if it loaded it.
        /// </summary>
        /// <returns>True only if all Image files references exist.</returns>
        public bool VerifyAllImageFiles()
        {
            bool documentWasUnloaded = false;
            bool allFilesExist = true;

            // Check for images first
            if(!String.IsNullOrEmpty(Filename))
            {
                // A missing document file returns false before anything is loaded.
                if (!File.Exists(Filename))
                    return false;
            }

            // If we have to check page images
            if (!IsLoaded)
            {
                Load(DocumentLoadOptions.LoadOptionAllPages);
                documentWasUnloaded = true;
            }

            // Checking continues after a missing file so that the unload below still runs.
            for (int i = 0; i < _pages.Count; i++)
            {
                Page page = _pages[i];

                if (page.HasPageImage())
                {
                    string defaultImagePathname = page.DefaultImagePath;
                    if (!File.Exists(defaultImagePathname))
                      allFilesExist = false;
                }

                if (page.HasBitonalPageImage())
                {
                    string bitonalImagePathname = page.BitonalImagePath;
                    if (!File.Exists(bitonalImagePathname))
                      allFilesExist = false;
                }
            }

            if (documentWasUnloaded)
            {
                Unload();
            }
            return allFilesExist;
        }

        /// <summary>
        /// A missing file is ignored. The read-only attribute is cleared first because File.Delete
        /// fails on read-only files.
        /// </summary>
        private static void DeleteFile(string fileToDelete)
        {
            if (File.Exists(fileToDelete))
            {
                FileAttributes attributes = File.GetAttributes(fileToDelete);

                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    attributes = attributes & ~FileAttributes.ReadOnly;
                    File.SetAttributes(fileToDelete, attributes);
                }

                File.Delete(fileToDelete);
            }
        }

        #endregion

        #region Opening And Saving To OPC format

        private static void InternalSaveClassificationResult(PackagePart packagePartClsResult, ClassificationResult clsResult)
        {
            // Store the class to the package stream
            using (Stream classificationResultStream = packagePartClsResult.GetStream(FileMode.Create, FileAccess.Write))
            {
                // Writes UTF-16 with no indentation. The writer is flushed inside the using block
                // so all bytes reach the part stream before it is closed.
                XmlTextWriter xmlWriter = new XmlTextWriter(classificationResultStream, Encoding.Unicode);
                xmlWriter.Formatting = Formatting.None;
                xmlWriter.WriteStartDocument();
                clsResult.Save(xmlWriter);
                xmlWriter.WriteEndDocument();
                xmlWriter.Flush();
            }
        }

        private static ClassificationResult InternalLoadClassificationResult(PackagePart packagePartClsResult)
        {
            //  Open the classification result part
            Stream clsResultStream = null;
            try
            {
                clsResultStream = packagePartClsResult.GetStream(FileMode.Open, FileAccess.Read);

                using (XmlTextReader xmlReader = new XmlTextReader(clsResultStream))
                {
                    // From here the reader owns the stream and closes it. Nulling the local keeps
                    // the finally block from disposing it a second time. The finally only disposes
                    // it if the reader constructor threw.
                    clsResultStream = null;
                    // External resources referenced by the XML are not resolved.
                    xmlReader.XmlResolver = null;
                    xmlReader.WhitespaceHandling = WhitespaceHandling.None;

                    // The first ClsResult element is returned. Without one the result is null.
                    while (xmlReader.Read())
                    {
                        switch (xmlReader.NodeType)
                        {
                            case XmlNodeType.Element:
                                switch (xmlReader.Name)
                                {
                                    case "ClsResult":
                                        ClassificationResult clsResult = ClassificationResult.LoadClassificationResult(xmlReader);
                                        return clsResult;
                                }
                                break;
                        }
                    }
                }
            }
            finally
            {
                if (clsResultStream != null) clsResultStream.Dispose();
            }
            return null;
        }

        private void InternalSaveDocumentEntry(PackagePart packagePartDocumentEntry)
        {
            // Open and save the document info part.
            using (Stream documentEntryStream = packagePartDocumentEntry.GetStream(FileMode.Create, FileAccess.Write))
            {
                // Write document to package
                XmlTextWriter xmlWriter = new XmlTextWriter(documentEntryStream, Encoding.Unicode);
                xmlWriter.Formatting = Formatting.None;           
                xmlWriter.WriteStartDocument();
                StoreDocumentXmlProperties(xmlWriter);
                xmlWriter.WriteEndDocument();
                xmlWriter.Flush();
            }
        }

        private _DocumentEntryData InternalLoadDocumentEntry(PackagePart packagePartDocumentEntry)
        {
            Stream documentEntryStream = null;
            try
            {
                documentEntryStream = packagePartDocumentEntry.GetStream(FileMode.Open, FileAccess.Read);

                // As in InternalLoadClassificationResult, the reader takes ownership of the stream
                // and the local is nulled.
                using (XmlTextReader xmlReader = new XmlTextReader(documentEntryStream))
                {
                    documentEntryStream = null;
                    xmlReader.XmlResolver = null;
                    xmlReader.WhitespaceHandling = WhitespaceHandling.None;

                    while (xmlReader.Read())
                    {
                        switch (xmlReader.NodeType)
                        {
                            case XmlNodeType.Element:
                                switch (xmlReader.Name)
                                {
                                    case xmlDocument:
                                        _DocumentEntryData documentEntryData = ReadDocumentEntryFromXml(xmlReader);
                                        return documentEntryData;
                                }
                                break;
                        }
                    }
                }
            }
            finally
            {
                if (documentEntryStream != null) documentEntryStream.Dispose();
            }
            return default(_DocumentEntryData);
        }

        private void SaveIntoPackage(Package package)
        {
            SaveIntoPackage(package, CompressionOption.Normal);
        }

        private void SaveIntoPackage(Package package, CompressionOption compressionOption)
        {
            // Open and write document entry
            Uri mainPartUri = new Uri(DocumentEntryURL, UriKind.Relative);
            // The entry part is written first. The result part exists only when a result does,
            // matching the HasClsResult flag written in the entry.
            PackagePart packagePartDocumentEntry = package.CreatePart(mainPartUri, MediaTypeNames.Text.Xml, compressionOption);
            InternalSaveDocumentEntry(packagePartDocumentEntry);

            // Write classification result
            if (_classificationResult != null)
            {
                // If Classification results exist, set it to the part as well
                Uri clsResultPartUri = new Uri(ClsResultURL, UriKind.Relative);
                PackagePart packagePartClsResult = package.CreatePart(clsResultPartUri, MediaTypeNames.Text.Xml, compressionOption);
                InternalSaveClassificationResult(packagePartClsResult, _classificationResult);
            }

            // Open and save the actual document into a single or multiple streams
            for (int pageIndex = 0; pageIndex < _pages.Count; pageIndex++)
            {
                Page page = _pages[pageIndex];

                // Page parts are stored at zero-based paths; the fourth page goes to
                // "/Pages/Page3/". Loading reads PageCount pages from the same paths.
                string pageBasePath = string.Format(PageBasePathURL, pageIndex);
                page.Save(package, pageBasePath);
            }
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private _DocumentEntryData ReadDocumentEntryFromXml(XmlTextReader reader)
        {
            _DocumentEntryData documentEntryData = new _DocumentEntryData();

            // Read document properties
            for (bool moveToAttribute = reader.MoveToFirstAttribute(); moveToAttribute; moveToAttribute = reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case xmlMajorVersion:
                        int majorVersion;
                        if (!int.TryParse(reader.Value, out majorVersion))
                            continue;
                        documentEntryData.MajorVersion = majorVersion;
                        break;

                    case xmlMinorVersion:
                        int minorVersion;
                        if (!int.TryParse(reader.Value, out minorVersion))
                            continue;
                        documentEntryData.MinorVersion = minorVersion;
                        break;
                }
            }
            // Returns to the element so that IsEmptyElement and Read act on it rather than on an
            // attribute.
            reader.MoveToElement();

            if (reader.IsEmptyElement)
            {
                // Nothing to read
                return documentEntryData;
            }

            // ReadElementContentAs* already advances to the node after the end tag. skipThisRead
            // keeps the loop from calling Read and passing over that node.
            bool skipThisRead = false;
            while (skipThisRead || reader.Read())
            {
                skipThisRead = false;
                XmlNodeType xmlNodeType = reader.NodeType;
                switch (xmlNodeType)
                {
                    case XmlNodeType.Element:
                        switch (reader.Name)
                        {
                            case xmlAssignedDocType:
                                int docTypeId1 = reader.ReadElementContentAsInt();
                                // The stored ID is used only when no ID was set earlier through
                                // the property.
                                if (AssignedDocumentTypeId == 0)    // 0 is invalid
                                {
                                    AssignedDocumentTypeId = docTypeId1; // Don't overwrite new setting have already been done through public property
                                }
                                skipThisRead = true;
                                break;

                            case xmlClassifiedDocType:
                                int docTypeId = reader.ReadElementContentAsInt();
                                // The stored classified fields are ignored once
                                // ClassificationResult has been set in memory.
                                if (!_isClassificationResultModified)
                                {
                                    ClassifiedDocumentTypeId = docTypeId;
                                }
                                skipThisRead = true;
                                break;

                            case xmlIsConfident:
                                bool confidentClassification = IsXmlTrue(reader.ReadElementContentAsString());
                                if (!_isClassificationResultModified)
                                {
                                    IsConfidentClassification = confidentClassification;
                                }
                                skipThisRead = true;
                                break;

                            case xmlDocTypeName:
                                string docTypeName = reader.ReadElementContentAsString();
                                if (!_isClassificationResultModified)
                                {
                                    ClassifiedDocumentType = docTypeName;
                                }
                                skipThisRead = true;
                                break;

                            case xmlPageCount:
                                documentEntryData.PageCount = reader.ReadElementContentAsInt();
                                skipThisRead = true;
                                break;

                            case xmlHasClassificationResult:
                                documentEntryData.HasClsResult = IsXmlTrue(reader.ReadElementContentAsString());
                                skipThisRead = true;
                                break;

                            case xmlPdfFileName:
                                documentEntryData.PDFFilename = reader.ReadElementContentAsString();
                                skipThisRead = true;
                                break;

                            case xmlReferenceID:
                                _referenceID = reader.ReadElementContentAsString();
                                skipThisRead = true;
                                break;

                        }
                        break;

                    case XmlNodeType.EndElement:
                        switch (reader.Name)
                        {
                            // Returns at the closing document element. Unknown elements are passed
                            // over.
                            case xmlDocument:
                                return documentEntryData;
                        }
                        break;
                }
            }

            // Should never reach this branch
            return documentEntryData;
        }

        #endregion

        #region Load and Save XML properties

        internal static bool IsXmlTrue(string xmlString)
        {
            // Only the exact string "1" is true. "true", "0" and empty are false.
            if (xmlString == "1")
                return true;
            else
                return false;
        }

        private void StoreDocumentXmlProperties(XmlTextWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(xmlDocument);
            xmlWriter.WriteAttributeString(xmlMajorVersion, DocumentMajorVersion.ToString());
            xmlWriter.WriteAttributeString(xmlMinorVersion, DocumentMinorVersion.ToString());
            // Both IDs are always written, even when 0, and DTName is written as an empty element
            // when null.
            xmlWriter.WriteElementString(xmlAssignedDocType, _assignedDocumentTypeId.ToString());
            xmlWriter.WriteElementString(xmlClassifiedDocType, _classifiedDocumentTypeId.ToString());
            xmlWriter.WriteElementString(xmlIsConfident, _isConfidentClassification ? "1" : "0");
            xmlWriter.WriteElementString(xmlDocTypeName, _classifiedDocumentType);
            // PageCount decides how many page parts are read back, so it must equal the number of
            // parts written.
            xmlWriter.WriteElementString(xmlPageCount, _pages.Count.ToString());

            xmlWriter.WriteElementString(xmlHasClassificationResult, _classificationResult == null ? "0" : "1");
            if (!string.IsNullOrEmpty(_pdfFileName))
            {
                string pdfFileName = _pdfFileName;

                // If the pdf path have been set, it should be set relative to the documents path.
                // Ie, C:\folder\pdfs\1.pdf should be set to pdfs\1.pdf if the document C:\folder\xmlfile.xml
                if (Path.IsPathRooted(pdfFileName))
                    pdfFileName = Page.MakeRelativeFileName(_pdfFileName, _documentBasePath);

                xmlWriter.WriteElementString(xmlPdfFileName, pdfFileName);
            }
            if (!string.IsNullOrEmpty(_referenceID))
                xmlWriter.WriteElementString(xmlReferenceID, _referenceID);

            xmlWriter.WriteEndElement();
        }

        #endregion Load and Save XML properties


        /// <summary>
        /// Clears all page data and all classification results.
        /// This method is used before reclassifying a document.
        /// </summary>
        public void ClearAllClassificationResults()
        {
            // Goes through the property, so the flag marks the result modified and later loads do
            // not restore the stored result.
            ClassificationResult = null;

            if (_pages != null)
            {
                foreach (Page page in _pages)
                    page.ClearClassificationResults();
            }
        }

        #region Unloading

        /// <summary>
        /// Unloads a document. Only a document loaded from a stream provider, with unmodified pages,
        /// is unloaded; otherwise the call has no effect.
        /// A document which is a reference to another documents can also be unloaded.
        /// </summary>
        public void Unload()
        {
            // References
            if (_wrappedDocument != null)
            {
                // Unloading a referencing document also unloads the wrapped document, which
                // affects every other reference to it.
                _wrappedDocument.Unload();
                InternalUnload();
                _isLoaded = false;
            }
            else if (_streamProvider != null && !isIdentifierNullOrEmpty() && !_arePagesModified)
            {
                InternalUnload();
                _isLoaded = false;
            }
        }

        private void InternalUnload()
        {
            if (_pages != null)
            {
                _pages.Clear();
            }

            // A classification result set in memory survives the unload.
            if (!_isClassificationResultModified)
            {
                _classificationResult = null;
            }
        }

        #endregion
        
        #region Pages and IO

        private void LoadFromImageStream(Stream inputStream)
        {
            using (ImageDecoder decoder = new ImageDecoder(inputStream))
            {
                int numberOfPages = decoder.FrameCount;
                for (int pageIndex = 0; pageIndex < numberOfPages; pageIndex++)
                {
                    Page page = new Page();
                    // Adding pages sets _arePagesModified, which is reset once all frames are
                    // read.
                    _pages.Add(page);
                    page.SetPageImage(decoder.GetImageFromFrame(pageIndex));
                }
            }

            _arePagesModified = false;
        }

        private void LoadFromTextStream(Stream inputStream, Encoding encoding)
        {
            Page page = new Page();
            _pages.Add(page);

            // detectEncodingFromByteOrderMarks is true, so a byte order mark overrides the given
            // encoding. The whole file becomes one page.
            StreamReader sr = new StreamReader(inputStream, encoding, true);
            string text = sr.ReadToEnd();
            page.SetPageText(text);
            sr.Close();

            _arePagesModified = false;

        }

        private void LoadFromXmlStream(Stream inputStream, DocumentLoadOptions loadOptions)
        {
            using (Package package = Package.Open(inputStream))
            {
                LoadFromPackageFormat(package, loadOptions);
            }

            _arePagesModified = false;
        }

        private void LoadFromPDFStream(Stream inputStream, DocumentLoadOptions loadOptions)
        {
            if(inputStream == null)
                throw new ArgumentNullException("inputStream");

            // Load only gets here with a non-empty identifier. Its string form is the tag pages
            // use to render their images on demand.
            string docIdentifier = DocumentIdentifier.ToString();

            if(string.IsNullOrEmpty(docIdentifier))
                return;

            using (PDFDocument pdfDoc = new PDFDocument(inputStream))
            {
                if (pdfDoc.Pages.Count() > 0)
                {
                    for (int pageIndex = 0; pageIndex < pdfDoc.PageCount; pageIndex++)
                    {
                        // We cannot load images from PDF since we currently don't know if all
                        // client will call dispose on all PDFPages all the time. Until Dispose
                        // issues have been taken care of, we avoid images and create pdf pages
                        // on demand.
                            
                        Page newPage = new Page();
                        newPage.SetImageProvider(this, pageIndex, docIdentifier);
                        _pages.Add(newPage);

                        // Text is extracted only with LoadOptionPageText. Otherwise the pages are
                        // created without text.
                        if ((loadOptions & DocumentLoadOptions.LoadOptionPageText) == DocumentLoadOptions.LoadOptionPageText)
                        {
                            PDFPage page = pdfDoc.Pages[pageIndex];
                            // The same 200 x 200 values are passed to SetWords, and LoadPageImage
                            // renders at 200 x 200.
                            List<PDFWord> pdfWords = page.GetPageText(200.0, 200.0);

                            if (pdfWords.Count > 0)
                            {
                                List<Word> words = new List<Word>();
                                foreach (PDFWord pdfWord in pdfWords)
                                {
                                    words.Add(new Word(pdfWord.Text, pdfWord.Left, pdfWord.Top, pdfWord.Width, pdfWord.Height));
                                }
                                newPage.SetWords(words, 200.0, 200.0);
                                newPage.Rotate(RotationType.NoRotation);
                            }
                            else
                            {
                                // A page without words gets its text reset rather than left as it
                                // was.
                                newPage.ResetPageText();
                            }
                        }


                        _arePagesModified = false;
                    }
                }
            }
        }

        Image IImageProvider.LoadPageImage(int pageIndex, string documentTag)
        {
            // Falls back to the file system when the document has no provider, as with one opened
            // from a package.
            IDocumentStreamProvider streamProvider = _streamProvider ?? new FileSystemStreamProvider();
            // An empty tag yields no image.
            if (!string.IsNullOrEmpty(documentTag))
            {
                using (Stream stream = streamProvider.GetDocumentInputStream(documentTag))
                {
                    try
                    {
                        using (PDFDocument pdfDoc = new PDFDocument(stream))
                        {
                            PDFPage page = pdfDoc.Pages[pageIndex];
                            PDFImage image = page.CreatePageImage(200.0, 200.0);
                            Image newimage = new Image(image.Pixels, image.Width, image.Height, image.DpiX, image.DpiY, image.Stride, ImagePixelFormats.Bgra32);
                            return newimage;
                        }
                    }
                    finally
                    {
                        // This runs before the surrounding using block disposes the stream.
                        streamProvider.AfterInputStreamClosed(documentTag);
                    }
                }
            }
            return null;
        }

        #endregion

        private void LoadFromPackageFormat(Package package, DocumentLoadOptions loadOptions)
        {
            // Open and load the document entry
            Uri mainPartUri = new Uri(DocumentEntryURL, UriKind.Relative);
            PackagePart packagePartDocumentEntry = package.GetPart(mainPartUri);
            _DocumentEntryData docEntryData = InternalLoadDocumentEntry(packagePartDocumentEntry);

            // Validate Major and Minor version
            if (docEntryData.MajorVersion > DocumentMajorVersion)
            {
                string msg = string.Format(Resources.Document_LoadFromPackageFormat_FailedLoadDocument, docEntryData.MajorVersion);
                throw new UnsupportedDocumentException(msg);
            }

            // The result is read only when the entry flags one, the option asks for it, and none
            // has been set in memory.
            if (docEntryData.HasClsResult && !_isClassificationResultModified && (loadOptions & DocumentLoadOptions.LoadOptionClsResults) == DocumentLoadOptions.LoadOptionClsResults) 
            {
                Uri clsResultUri = new Uri(ClsResultURL, UriKind.Relative);
                PackagePart packagePartClsResult = package.GetPart(clsResultUri);
                _classificationResult = InternalLoadClassificationResult(packagePartClsResult);
                _isClassificationResultModified = false; // Reset flag
            }

            // Open any associated PDF file and assign it so that pages can load page image on demand.
            if (!string.IsNullOrEmpty(docEntryData.PDFFilename))
                _pdfFileName = Page.MakeAbsolutePath(docEntryData.PDFFilename, _documentBasePath);

            // Open and load the document pages
            for (int pageIndex = 0; pageIndex < docEntryData.PageCount; pageIndex++)
            {
                Page page = new Page();
                string pageBasePath = string.Format(PageBasePathURL, pageIndex);
                page.Load(package, pageBasePath, loadOptions);
                page.SetDocumentBasePath(_documentBasePath);

                // With a PDF, each page image is rendered on demand through this document's
                // LoadPageImage, by page index.
                if(!string.IsNullOrEmpty(_pdfFileName))
                    page.SetImageProvider(this, pageIndex, _pdfFileName);

                _pages.Add(page);
            }
        }
    }
}
