using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Packaging;
using System.Linq;
using System.Collections.ObjectModel;
using System.Xml;
using System.IO;
using System.Windows;
using Alnonex.Taldetro;
using Alnonex.Taldetro.PDF;
using Alnonex.Gavia.DB;
using Alnonex.Gavia.DB.DBEntities;
using Alnonex.Taldetro.LineAnalysis;
using System.Text;
using System.Xml.Serialization;

namespace Alnonex.Gavia
{
	/// <summary>
	/// Represents a single geneirc document
	/// </summary>
	public class Document : IImageProvider
	{
		/// <summary>
		/// Part paths inside the package. {0} is the zero-based position in the collection, and
		/// loading rebuilds the same paths from the counts in the document entry, so saving and
		/// loading must use identical patterns.
		/// </summary>
		const string DocumentEntryURL = "/DocumentMain.xml";
		internal const string PageBasePathURL = "/Pages/Page{0}/";
		const string EntityCategoryBasePathURL = "/Categories/Category{0}/";
		const string FieldCategoryBasePathURL = "/FieldCategories/Category{0}/";
		const string AdditionalFieldsBasePathURL = "/AdditionalFields/";

		const string XML_ELEMENT_DOCUMENT = "Document";
		const string XML_ATTRIBUTE_VERSION = "version";
		const string XML_ATTRIBUTE_ANALYZED = "analyzed";
		const string XML_ATTRIBUTE_CONFIRMED = "confirmed";
		const string XML_ATTRIBUTE_PAGECOUNT = "PageCount";
		const string XML_ATTRIBUTE_CATEGORYCOUNT = "CategoryCount";
		const string XML_ATTRIBUTE_FIELDCATEGORYCOUNT = "FieldCategoryCount";
		const string XML_ATTRIBUTE_HASADDITIONALFIELDS = "HasAdditionalFields";
		const string XML_ATTRIBUTE_IMAGEFILENAME = "ImageFilename";
		const string XML_ATTRIBUTE_PDFFILENAME = "PDFFilename";
		const string XML_ATTRIBUTE_PDFXRES = "PdfXRes";
		const string XML_ATTRIBUTE_PDFYRES = "PdfYRes";
		const string XML_ATTRIBUTE_DOCTYPE = "DocType";

		internal const string XML_ELEMENT_ENTITYCATEGORIES = "Categories";
		internal const string XML_ELEMENT_FIELDCATEGORIES = "FieldCategories";
		internal const string XML_ELEMENT_ADDITIONALFIELDS = "AdditionalFields";
		const string XML_ELEMENT_PAGES = "Pages";

		/// <summary>
		/// internalLoadXml rejects any document whose version attribute differs from this value, so
		/// changing it makes previously saved files unreadable.
		/// </summary>
		public const int XML_VERSION_CURRENT = 1;

		string _filename;
		string _displayFilename;
		bool _isConfirmed; // flag to indicate whether document is confirmed for further analysis
		bool _isAnalyzed; // flag to indicate whether document is analyzed. This does not include performFieldDetection
		Guid _documentGuid; // associated document if loaded from SQL
		Connection _connection; // the connection that is used by this document or null, if this is not a training document
		bool _isDatabaseMode; // flag that indicates, that this document is a SQL trainig document, means loaded from SQL
		bool _isChangeTrackingMode;
		ObservableCollection<Page> _pages; // the pages the document is made of
		ReadOnlyObservableCollection<Page> _readOnlyPages;
		ObservableCollection<EntityCategory> _entityCategories;
		ReadOnlyObservableCollection<EntityCategory> _readOnlyEntityCategories;
		ObservableCollection<FieldCategory> _fieldCategories;
		ReadOnlyObservableCollection<FieldCategory> _readOnlyFieldCategories;
		FieldCategory _additionalTrainedFields;
		string _documentTypeName;
		string _documentBaseFolder;
		string _imageFilename;
		string _pdfFilename;
		double _defaultPdfXResolution;
		double _defaultPdfYResolution;
		bool _isFlatXmlSource; // flag that indicates, that _filename refers to a flat xml file rather than a package

		/// <summary>
		/// Constructs a new document instance
		/// </summary>
		public Document()
		{
			_isConfirmed = false;
			_isAnalyzed = false;
			_pages = new ObservableCollection<Page>();
			// The read-only wrappers are bound to one collection instance; whenever a backing
			// collection is replaced, its wrapper must be created again.
			_readOnlyPages = new ReadOnlyObservableCollection<Page>( _pages );
			_entityCategories = new ObservableCollection<EntityCategory>();
			_readOnlyEntityCategories = new ReadOnlyObservableCollection<EntityCategory>( _entityCategories );
			_fieldCategories = new ObservableCollection<FieldCategory>();
			_readOnlyFieldCategories = new ReadOnlyObservableCollection<FieldCategory>( _fieldCategories );
			_isDatabaseMode = false;
			_isChangeTrackingMode = false;

			_additionalTrainedFields = new FieldCategory();
			_additionalTrainedFields.OwnerDocument = this;
		}

		/// <summary>
		/// Constructs a new document instance and also adds multiple specified pages. This document takes ownership of all pages, to which "OwnerDocument" is assigned to this document object.
		/// </summary>
		/// <param name="pages">Enumerable of pages to add</param>
		/// <param name="filename">Initial filename for this document</param>
		public Document( IList<Page> pages, string filename )
			: this()
		{
			if( pages == null )
				throw new ArgumentNullException( "pages" );


			this._filename = filename;
			// Assign pages
			this._pages = new ObservableCollection<Page>( pages );
			// Replaces the wrapper made by this() because _pages was just replaced.
			this._readOnlyPages = new ReadOnlyObservableCollection<Page>( _pages );

			for( int i = 0; i < _pages.Count; ++i ) {
				_pages[i].OwnerDocument = this;
				// PageNumber is the zero-based position in _pages; AddPage, RemovePage and
				// MovePage keep it in step.
				_pages[i].PageNumber = i;
			}
		}

		/// <summary>
		/// Constructs a new document instance and also adds multiple specified pages. This document takes ownership of all pages, to which "OwnerDocument" is assigned to this document object.
		/// </summary>
		/// <param name="pages">Enumerable of pages to add</param>
		public Document( IList<Page> pages )
			: this( pages, null )
		{
		}

		/// <summary>
		/// Set this document into SQL Document mode
		/// </summary>
		/// <param name="id"></param>
		/// <param name="connection"></param>
		void SetDBMode( Guid guid, Connection connection )
		{
			this._documentGuid = guid;
			this._connection = connection;
			this._isDatabaseMode = true;
		}

		/// <summary>
		/// Imports a document from a vector based PDF source file using the current system display resultion
		/// </summary>
		/// <param name="filename"></param>
		/// <returns></returns>
		public static Document LoadFromPDF( string filename )
		{
			// Uses a fixed 200 x 200 resolution.
			return Document.LoadFromPDF( filename, 200, 200 );
		}

		/// <summary>
		/// Imports a document from a vector based PDF source file using the specified display resolution
		/// </summary>
		/// <param name="filename"></param>
		/// <param name="XResolution"></param>
		/// <param name="YResolution"></param>
		/// <returns></returns>
		public static Document LoadFromPDF( string filename, double XResolution, double YResolution )
		{
			if( string.IsNullOrEmpty( filename ) )
				throw new ArgumentException( "The filename parameter must not be empty" );
			if( File.Exists( filename ) == false )
				throw new ArgumentException( String.Format( "The specified PDF file '{0}' doesn't exist.", filename ) );
			if( XResolution <= 0 || YResolution <= 0 )
				throw new ArgumentException( "Invalid value for x or y resolution." );

			using( PDFDocument pdfDoc = new PDFDocument( filename ) ) {
				// Create a new document instance
				Document document = new Document();
				document.SetPDFFilename( filename, XResolution, YResolution );

				for( int i = 0; i < pdfDoc.PageCount; ++i ) {
					// Create a new page instance and add the textlines from the pdf page
					Page page = new Page( SentenceParser.GetTextItemsFromPDFPage( pdfDoc.Pages[i], XResolution, YResolution ), i );
					page.HasLayoutInformation = true; // indicate that this page has layout information included
					page.SetImageProvider( document, i, filename ); // indicate that the regarding page image can be obtained from the same pdf document
					page.XResolution = XResolution; // remember creation resolution for rendering
					page.YResolution = YResolution;
					// Page sizes are divided by 25.4, so Width and Height are taken as
					// millimetres; 210 mm at 200 dpi gives 210 * 200 / 25.4 = 1653.5, truncated to
					// 1653 pixels.
					page.PageWidth = (int)( pdfDoc.Pages[i].Width * XResolution / 25.4 );
					page.PageHeight = (int)( pdfDoc.Pages[i].Height * YResolution / 25.4 );

					// Add the page to the document
					document.AddPage( page );
				}


				// Return the new document
				return document;
			}
		}

		/// <summary>
		/// Imports a document from an image file
		/// </summary>
		/// <param name="filename">The filename of the image to import</returns>
		public static Document LoadFromImageFile( string filename )
		{
			if( string.IsNullOrEmpty( filename ) )
				throw new ArgumentException( "The filename parameter must not be empty" );
			if( File.Exists( filename ) == false )
				throw new ArgumentException( String.Format( "The specified image file '{0}' doesn't exist.", filename ) );

			Document document = new Document();
			using( ImageDecoder decoder = new ImageDecoder( filename ) ) {
				// Add all frames to the document as own pages
				int frameCount = decoder.FrameCount;
				// Every frame becomes its own page, so a multi-frame image yields a multi-page
				// document.
				for( int i = 0; i < frameCount; ++i ) {
					Page newPage = new Page();
					newPage.SetPageImage( filename, i );
					newPage.HasLayoutInformation = false;
					document.AddPage( newPage );
				}
			}
			// Clears any PDF filename; image and PDF sources are mutually exclusive.
			document.SetImageFilename( filename );

			return document;
		}

		/// <summary>
		/// Create a new document from a plain text file by parsing its content into pages, paragraphs and sentences.
		/// </summary>
		/// <param name="filename"></param>
		/// <returns></returns>
		public static Document LoadFromTextfile( string filename )
		{
			return Document.LoadFromTextfile( filename, Encoding.Default );
		}

		/// <summary>
		/// Create a new document from a plain text file by parsing its content into pages, paragraphs and sentences.
		/// </summary>
		/// <param name="filename"></param>
		/// <returns></returns>
		public static Document LoadFromTextfile( string filename, Encoding encoding )
		{
			string text = File.ReadAllText( filename, encoding );
			return SentenceParser.ParsePlainTextIntoDocument( filename, text );
		}

		/// <summary>
		/// Reload this document using the same source that has been used
		/// to load it with. This only supports Document.Load and DocumentDB instances
		/// </summary>
		public void Reload()
		{
			// Everything is cleared before loading, so if loading throws the document is left
			// empty. A fresh additional-fields instance keeps old fields from mixing with the
			// loaded ones.
			_fieldCategories.Clear();
			_entityCategories.Clear();
			_pages.Clear();
			_additionalTrainedFields = new FieldCategory();
			_additionalTrainedFields.OwnerDocument = this;

			if( _isDatabaseMode ) {
				MemoryStream packageStream = null;
				using( GaviaDBRepository dbRepo = _connection.Connect() ) {
					// The data is copied into memory so the database connection is closed before
					// the package is parsed.
					packageStream = new MemoryStream( DBTrainingDocument.LoadDocumentData( dbRepo, _documentGuid ) );
				}
				using( Package package = Package.Open( packageStream, FileMode.Open, FileAccess.Read ) ) {
					LoadFromPackageFormat( package );
				}
			}
			else if( !string.IsNullOrEmpty( _filename ) ) {
				using( Package package = Package.Open( _filename, FileMode.Open, FileAccess.Read, FileShare.Read ) ) {
					LoadFromPackageFormat( package );
				}
			}
			else {
				throw new NotSupportedException( "document not initialized" );
			}
		}

		/// <summary>
		/// Opens a document from the specifed filename
		/// </summary>
		/// <param name="filename">Name of the document</param>
		public static Document Load( string filename )
		{
			Document document = new Document();
			string directory = System.IO.Path.GetDirectoryName( filename );
			// The base folder is set before loading so pages resolve relative image paths against
			// the file's folder.
			document._documentBaseFolder = directory;
			using( Package package = Package.Open( filename, FileMode.Open, FileAccess.Read, FileShare.Read ) ) {
				document.LoadFromPackageFormat( package );
			}
			// _filename is set only after a successful load; LoadOCRWords and Reload open the
			// package again through it.
			document._filename = filename;

			return document;
		}

		/// <summary>
		/// Loads a document from a serialized stream
		/// </summary>
		/// <param name="stream"></param>
		/// <returns></returns>
		public static Document Load( Stream stream )
		{
			return Document.Load( stream, null );
		}

		/// <summary>
		/// loads a serialized data packet from the specified stream instance
		/// </summary>
		/// <param name="stream"></param>
		/// <param name="documentBasePath"></param>
		/// <returns></returns>
		public static Document Load( Stream stream, string documentBasePath )
		{
			if( stream == null )
				throw new ArgumentNullException( "stream" );

			Document document = new Document();
			// With a null base path, relative image paths stay relative, and without a filename
			// LoadOCRWords finds no source.
			document._documentBaseFolder = documentBasePath;
			using( Package package = Package.Open( stream ) ) {
				document.LoadFromPackageFormat( package );
			}
			return document;
		}

		/// <summary>
		/// Load a document from its flat xml representation. This only
		/// loads the reference data form the file and does not provide any
		/// page image information
		/// </summary>
		/// <param name="stream"></param>
		/// <returns></returns>
		public static Document LoadFromXml( Stream stream )
		{
			if( stream == null )
				throw new ArgumentNullException( "stream" );

			// No base folder or filename is set, so image paths stay as stored and OCR words
			// cannot be loaded later.
			Document document = new Document();
			using( XmlTextReader reader = new XmlTextReader( stream ) ) {
				document.internalLoadXml( reader );
			}
			return document;
		}

		/// <summary>
		/// loads a xml data packet from the specified filename
		/// </summary>
		/// <param name="fileName"></param>
		/// <returns></returns>
		public static Document LoadFromXml( string filename )
		{
			if( string.IsNullOrEmpty( filename ) )
				throw new ArgumentNullException( "filename" );

			Document document = new Document();
			document._documentBaseFolder = System.IO.Path.GetDirectoryName( filename );
			document._filename = filename;
			// Marks _filename as a flat XML file so LoadOCRWords and SaveOCRWords never try to
			// open it as a package.
			document._isFlatXmlSource = true;
			using( XmlTextReader reader = new XmlTextReader( filename ) ) {
				document.internalLoadXml( reader );
			}
			return document;
		}

		/// <summary>
		/// Verify whether a pdf file is corect and change it to a relative path if applicable
		/// </summary>
		/// <param name="filename">Name of the document</param>
		public bool VerifyPDFFile( string filename )
		{
			// first check filenames using path, as defined in XML, both absolute AND relative
			if( string.IsNullOrEmpty( _pdfFilename ) || string.IsNullOrEmpty( _documentBaseFolder ) ) {
				// Returns false both when nothing can be checked and when the stored path still
				// exists; true only when the path was repaired.
				return false;
			}
			string fullpath = MakeAbsoluteImagePath( this._pdfFilename, this._documentBaseFolder );
			if( File.Exists( fullpath ) ) {
				return false;
			}

			// we know, that the original path, as stored in XML, is wrong; now try the correct filename
			string wantedFilename = Path.GetFileName( filename );
			fullpath = MakeAbsoluteImagePath( wantedFilename, this._documentBaseFolder );
			if( File.Exists( fullpath ) ) {
				// got it; change the possibly broken values in this Alnonex.Gavia document
				_pdfFilename = wantedFilename;
				// Rebinds every page to the found PDF, which assumes all pages come from that
				// single file.
				for( int i = 0; i < this._pages.Count; ++i ) {
					this._pages[i].SetImageProvider( this, i, fullpath );
				}

				return true;
			}
			return false;
		}

		/// <summary>
		/// Gets the filename of this document or null, if the document isn't loaded from a file
		/// </summary>
		public string Filename
		{
			get { return _filename; }
		}

		/// <summary>
		/// Get or set a friendly display name for this document. If the
		/// value isn't set and the document has a filename, the display name will
		/// be the filename
		/// </summary>
		public string DisplayFilename
		{
			get {
				if( !String.IsNullOrEmpty( _displayFilename ) )
					return _displayFilename;
				if( !String.IsNullOrEmpty( _filename ) )
					return System.IO.Path.GetFileName( _filename );
				return null;
			}
			set { _displayFilename = value; }
		}

		/// <summary>
		/// Returns an enumerator that can be used to enumerate all pages in this document
		/// </summary>
		public ReadOnlyObservableCollection<Page> Pages
		{
			get { return _readOnlyPages; }
		}

		/// <summary>
		/// Returns an enumerator that can be used to enumerate all content categories in this document
		/// </summary>
		public ReadOnlyObservableCollection<EntityCategory> Categories
		{
			get { return _readOnlyEntityCategories; }
		}

		/// <summary>
		/// Returns an enumerator that can be used to enumerate all field categories in this document
		/// </summary>
		public ReadOnlyObservableCollection<FieldCategory> FieldCategories
		{
			get { return _readOnlyFieldCategories; }
		}

		/// <summary>
		/// Return the top level additional trained fields category. It is always existing. If no external
		/// category fields have been assigned, it's just empty.
		/// </summary>
		public FieldCategory AdditionalTrainedFields
		{
			get { return _additionalTrainedFields; }
		}

		/// <summary>
		/// Gets or sets the document type as a friendly string
		/// </summary>
		public string DocumentTypeName
		{
			get { return this._documentTypeName; }
			set { this._documentTypeName = value; }
		}

		/// <summary>
		/// Gets or sets a flag whether this document is confirmed for further analysis. This
		/// flag is indepentent from IsAnalyzed.
		/// </summary>
		public bool IsConfirmed
		{
			get { return this._isConfirmed; }
			set { this._isConfirmed = value; }
		}

		/// <summary>
		/// Gets or sets a flag whether this document has been analyzed by the taldetro system. This
		/// flag doesn't mean if PerformFieldDetection has been enabled or not.
		/// </summary>
		public bool IsAnalyzed
		{
			get { return this._isAnalyzed; }
			set { this._isAnalyzed = value; }
		}

		/// <summary>
		/// Gets or sets a value inidcating whetever this document is optimized for
		/// tracing all changes rather then loading and saving very fastly. Actually this only
		/// does only make sense for documents loaded from SQL
		/// </summary>
		public bool ChangeTrackingMode
		{
			get { return this._isChangeTrackingMode; }
			set { this._isChangeTrackingMode = value; }
		}

		/// <summary>
		/// Return the entire document as words. This includes whitespaces.
		/// </summary>
		public List<TextItem> DocumentWords
		{
			get {
				List<TextItem> wordItems = new List<TextItem>();
				foreach( Page page in _pages ) {
					foreach( Paragraph paragraph in page.Paragraphs ) {
						foreach( Sentence sentence in paragraph.Sentences ) {
							foreach( Word word in sentence.Words ) {
								wordItems.Add( word );
								// Each word is followed by its whitespace items, keeping document
								// order; words inside phrases are not expanded.
								wordItems.AddRange( word.FollowingWhitespaces );
							}
						}
					}
				}
				return wordItems;
			}
		}

		/// <summary>
		/// Save the document with the specified filename
		/// </summary>
		/// <param name="filename">The filename of the document</param>
		/// <remarks>
		/// If the document already exists, the document will be overwritten, otherwise
		/// a new document will be created
		/// </remarks>
		public void Save( string path )
		{
			if( String.IsNullOrEmpty( path ) )
				throw new ArgumentNullException( "path" );


			// The base folder moves to the target folder first so image paths are written relative
			// to the new location.
			this._documentBaseFolder = System.IO.Path.GetDirectoryName( path );

			// Update all document base path's
			foreach( Page page in _pages ) {
				page.SetDocumentBasePath( _documentBaseFolder );
			}

			// save document into zip file structure
			using( Package package = Package.Open( path, FileMode.OpenOrCreate ) ) {
				SaveIntoPackage( package );
			}
			// Only after a successful save does the document point to the new package, which is no
			// longer a flat XML source.
			_filename = path;
			_isFlatXmlSource = false;
		}

		/// <summary>
		/// Save the document into the specified stream immediatly
		/// </summary>
		/// <param name="stream">The destination stream instance</param>
		public void Save( Stream stream )
		{
			if( stream == null )
				throw new ArgumentNullException( "stream" );


			// save document into zip file structure
			using( Package package = Package.Open( stream, FileMode.Create ) ) {
				SaveIntoPackage( package );
			}
		}

		/// <summary>
		/// Save the document immediatly using a flat document structure with all informaiton in a single
		/// xml file. 
		/// </summary>
		/// <param name="writer"></param>
		public void SaveXML( string path )
		{
			if( String.IsNullOrEmpty( path ) )
				throw new ArgumentNullException( "path" );


			// Unlike Save(string), _filename and the flat XML flag stay unchanged.
			this._documentBaseFolder = System.IO.Path.GetDirectoryName( path );

			// Update all document base path's
			foreach( Page page in _pages ) {
				page.SetDocumentBasePath( _documentBaseFolder );
			}

			using( XmlTextWriter writer = new XmlTextWriter( path, Encoding.UTF8 ) ) {
				internalSaveFlatXml( writer );
			}
		}

		/// <summary>
		/// Save the document into the specified stream immediatly using a flat document structure with all informaiton 
		/// in a single xml file. 
		/// </summary>
		/// <param name="stream">The destination stream instance</param>
		public void SaveXML( Stream stream )
		{
			if( stream == null )
				throw new ArgumentNullException( "stream" );


			using( XmlTextWriter writer = new XmlTextWriter( stream, Encoding.UTF8 ) ) {
				internalSaveFlatXml( writer );
			}
		}

		/// <summary>
		/// Inserts the current document as a new instance into the database
		/// </summary>
		/// <param name="dbConnection"></param>
		public void InsertIntoDB( Connection dbConnection, int documentTypeID )
		{
			InsertIntoDB( dbConnection, documentTypeID, null );
		}

		/// <summary>
		/// Inserts the current document as a new instance into the database
		/// </summary>
		/// <param name="dbConnection"></param>
		/// <param name="documentTypeID"></param>
		/// <param name="binarizationImageCallback">Optional callback function that will be triggered
		/// for all page images to create a binary version which should be saved as preview</param>
		public void InsertIntoDB( Connection dbConnection, int documentTypeID, Func<Alnonex.Taldetro.Image, Alnonex.Taldetro.Image> binarizationImageCallback )
		{
			using( GaviaDBRepository dbRepo = dbConnection.Connect() ) {

				DBTrainingDocument doc = new DBTrainingDocument();
				doc.ID = Guid.NewGuid();
				doc.Created = DateTime.Now;
				doc.Modified = DateTime.Now;
				doc.DocumentTypeID = documentTypeID;

				// find out, what to use as filename in the database! don't take the full path, but just the name of the file
				if( !String.IsNullOrEmpty( this._imageFilename ) ) {
					doc.Filename = System.IO.Path.GetFileName( this._imageFilename );
				}
				else if( !String.IsNullOrEmpty( this._pdfFilename ) ) {
					doc.Filename = System.IO.Path.GetFileName( this._pdfFilename );
				}
				else if( !String.IsNullOrEmpty( this._filename ) ) {
					doc.Filename = System.IO.Path.GetFileName( this._filename );
				}


				// Save rotation type information
				List<RotationType> rotationTypes = new List<RotationType>( _pages.Count);
				// Rotation is reset to NoRotation so the stored package holds unrotated pages; the
				// values are restored after the insert.
				foreach( Page page in _pages ) {
					rotationTypes.Add( page.RotationType );
					page.RotationType = RotationType.NoRotation;
				}

				// Prepare document data
				MemoryStream msDocumentData = new MemoryStream();
				using( Package package = Package.Open( msDocumentData, FileMode.Create ) ) {
					SaveIntoPackage( package );
				}
				doc.Data = msDocumentData.ToArray();

				// Save the document record into database to obtain a valid record ID in any case, so page entries
				// can reference this document ID.
				dbRepo.Insert( doc );

				// Restore rotation types
				for( int i = 0; i < _pages.Count; ++i ) {
					_pages[i].RotationType = rotationTypes[i];
				}

				// Save pages individually into table
				for( int i = 0; i < _pages.Count; ++i ) {
					// Prepare page data
					DBTrainingPage pageData = _pages[i].GetDBTrainingPageImage( binarizationImageCallback );
					pageData.Document = doc;
					doc.Pages.Add( pageData );

					// Insert page record into database.
					dbRepo.Insert( pageData );
				}

				// insert ocroutput into the data base as attachment, if present
				this.LoadOCRWords();
				this.SaveOCRWordsIntoDB( dbRepo, doc.ID );
			}
		}

		/// <summary>
		/// Save changes in this document istance into the database. This assumes,
		/// that the source instance (current instance) always resides updated
		/// in memory.
		/// </summary>
		/// <param name="dbConnection"></param>
		public void Update( Connection dbConnection )
		{
			// The package is built before connecting, so the connection is only held for the
			// write. Only the package data is replaced; page images and OCR attachments are left
			// as they are.
			MemoryStream msDocumentData = new MemoryStream();
			using( Package package = Package.Open( msDocumentData, FileMode.Create ) ) {
				SaveIntoPackage( package );
			}

			DateTime modifyDate = DateTime.Now;

			using( GaviaDBRepository dbRepo = dbConnection.Connect() ) {
				// Writes to the record named by _documentGuid, which only SetDBMode assigns.
				DBTrainingDocument.UpdateDocumentData( dbRepo, _documentGuid, msDocumentData.ToArray(), modifyDate );
			}
		}

		/// <summary>
		/// Loads a document using the specified document id
		/// </summary>
		/// <param name="documentGuid"></param>
		/// <returns></returns>
		public static Document Load( Connection dbConnection, Guid documentGuid, string filename )
		{
			Document document = new Document();

			MemoryStream msDocumentData = null;
			using( GaviaDBRepository dbRepo = dbConnection.Connect() ) {
				msDocumentData = new MemoryStream( DBTrainingDocument.LoadDocumentData( dbRepo, documentGuid ) );
			}

			// Database mode must be set before the package is loaded: the page loop checks
			// _isDatabaseMode to give each page a database image provider.
			document.SetDBMode( documentGuid, dbConnection );
			using( Package package = Package.Open( msDocumentData, FileMode.Open, FileAccess.Read ) ) {
				document.LoadFromPackageFormat( package );
			}
			// The name is only for display; _filename stays unset, so file-based OCR and benchmark
			// lookups do not apply.
			document.DisplayFilename = filename;

			return document;
		}

		/// <summary>
		/// Remove the specified category from this document. All fields detected via this category
		/// are removed as well!
		/// </summary>
		/// <param name="category"></param>
		public void RemoveEntityCategory( EntityCategory category )
		{
			if( _entityCategories.Contains( category ) ) {
				_entityCategories.Remove( category );
			}
		}

		/// <summary>
		/// Change the expected order of categories in this document. All fields detected via this category are
		/// removed as well!
		/// </summary>
		public void MoveEntityCategory( int oldIndex, int newIndex )
		{
			// Both indexes must name existing positions; newIndex is the final position after the
			// move.
			if( oldIndex < 0 || oldIndex >= _entityCategories.Count )
				throw new ArgumentOutOfRangeException( "oldIndex" );
			if( newIndex < 0 || newIndex >= _entityCategories.Count )
				throw new ArgumentOutOfRangeException( "newIndex" );


			_entityCategories.Move( oldIndex, newIndex );
		}

		/// <summary>
		/// Removes the specifed category from this document
		/// </summary>
		/// <param name="category"></param>
		public void AddEntityCategory( EntityCategory category )
		{
			// Adding a category that is already present does nothing. Unlike AddFieldCategory, no
			// owner is assigned.
			if( !_entityCategories.Contains( category ) ) {
				_entityCategories.Add( category );
			}
		}

		/// <summary>
		/// Remove the specified category from this document. All fields detected via this category
		/// are removed as well!
		/// </summary>
		/// <param name="category"></param>
		public void RemoveFieldCategory( FieldCategory category )
		{
			if( _fieldCategories.Contains( category ) ) {
				_fieldCategories.Remove( category );
			}
		}

		/// <summary>
		/// Change the expected order of fields in this document. All fields detected via this category are
		/// removed as well!
		/// </summary>
		public void MoveFieldCategory( int oldIndex, int newIndex )
		{
			if( oldIndex < 0 || oldIndex >= _fieldCategories.Count )
				throw new ArgumentOutOfRangeException( "oldIndex" );
			if( newIndex < 0 || newIndex >= _fieldCategories.Count )
				throw new ArgumentOutOfRangeException( "newIndex" );


			_fieldCategories.Move( oldIndex, newIndex );
		}

		/// <summary>
		/// Removes the specifed category from this document
		/// </summary>
		/// <param name="category"></param>
		public void AddFieldCategory( FieldCategory category )
		{
			if( !_fieldCategories.Contains( category ) ) {
				// The owner is assigned only when the category is actually added.
				category.OwnerDocument = this;
				_fieldCategories.Add( category );
			}
		}

		/// <summary>
		/// Removes all entity and field categories. The additional fields instance is kept and only
		/// emptied, because AdditionalTrainedFields must never be null.
		/// </summary>
		public void ClearAllCategories()
		{
			_fieldCategories.Clear();
			_entityCategories.Clear();
			_additionalTrainedFields.ClearFields();
		}

		/// <summary>
		/// Reset the internal layout of paragraphs/sentences/lines of all pages that have TextItem type Word or Paragraph
		/// </summary>
		public void ResetPageLayout()
		{
			// OCR words are loaded before the pages reset their layout because the reset needs
			// them.
			LoadOCRWords(); // OcrWords are neccessary for some calcualtions
			foreach( Page page in this.Pages ) {
				page.ResetPageLayout();
			}
		}

		/// <summary>
		/// Reset the internal layout of paragraphs/sentences/lines of all pages that have TextItem type Word or Paragraph
		/// </summary>
		public void ClearPageLayout()
		{
			foreach( Page page in this.Pages ) {
				page.ClearPageLayout();
			}
		}

		/// <summary>
		/// Returns the TextItem with the specified id. Text items that are part of this Document can be assumend to have unique reference id's.
		/// </summary>
		/// <param name="id"></param>
		public TextItem GetTextItem( int id )
		{
			// Linear search over words, their trailing whitespace and the words inside phrases;
			// returns null when no item has the ID.
			foreach( Page page in this._pages ) {
				foreach( Paragraph paragraph in page.Paragraphs ) {
					foreach( Sentence sentence in paragraph.Sentences ) {
						foreach( Word word in sentence.Words ) {
							if( word.ID == id )
								return word;
							foreach( TextItem ws in word.FollowingWhitespaces ) {
								if( ws.ID == id )
									return ws;
							}

							if( word.TextType == TextType.Phrase ) {
								Phrase phrase = word as Phrase;
								if( phrase != null ) {
									foreach( Word phraseWord in phrase.Words ) {
										if( phraseWord.ID == id )
											return phraseWord;
									}
								}
							}
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Add a new page to thisk document instance
		/// </summary>
		/// <returns></returns>
		public void AddPage( Page newPage )
		{
			if( newPage == null )
				throw new ArgumentNullException( "newPage" );

			// A page belongs to at most one document; it must be detached with RemovePage before
			// adding it elsewhere.
			if( newPage.OwnerDocument != null )
				throw new ArgumentException( "The specified page cannot be added. The page is already stored in a different document." );

			// Add the new page and assign owner document to this instance
			_pages.Add( newPage );
			newPage.PageNumber = _pages.Count - 1;
			newPage.OwnerDocument = this;
		}

		/// <summary>
		/// Removes the page with the specified page index
		/// </summary>
		/// <returns></returns>
		public void RemovePage( int pageIndex )
		{
			if( pageIndex < 0 || pageIndex >= _pages.Count )
				throw new ArgumentOutOfRangeException( "pageIndex" );

			// Detach the page and set owner document to null
			_pages[pageIndex].OwnerDocument = null;
			_pages.RemoveAt( pageIndex );
			// Only pages after the removed one change position, so only they are renumbered.
			for( int i = pageIndex; i < _pages.Count; ++i )
				_pages[i].PageNumber = i;
		}

		/// <summary>
		/// Changes the order of pages in this instance by moving page from one position to another without detaching
		/// </summary>
		/// <param name="fromIndex">Index of the page that should be moved to the new position</param>
		/// <param name="toIndex">Index of the new position</param>
		public void MovePage( int fromIndex, int toIndex )
		{
			if( fromIndex < 0 || fromIndex >= _pages.Count )
				throw new ArgumentOutOfRangeException( "fromIndex" );
			if( toIndex < 0 || toIndex >= _pages.Count )
				throw new ArgumentOutOfRangeException( "toIndex" );

			if( fromIndex == toIndex )
				return; // nothing todo

			Page page = _pages[fromIndex];
			_pages.RemoveAt( fromIndex );
			_pages.Insert( toIndex, page );

			// Only positions between the two indexes shift; moving page 1 to 3 renumbers pages 1,
			// 2 and 3.
			int minIndex = Math.Min( fromIndex, toIndex );
			int maxIndex = Math.Max( fromIndex, toIndex );
			for( int i = minIndex; i <= maxIndex; ++i )
				_pages[i].PageNumber = i;
		}

		/// <summary>
		/// Create a new document instance that starts from the specified page.
		/// </summary>
		public Document CreateDocumentFromPage( int pageIndex )
		{
			if( pageIndex < 0 || pageIndex >= _pages.Count )
				throw new IndexOutOfRangeException();

			// Create a new document instance
			Document document = new Document();

			// Get the page
			Page sourcePage = _pages[pageIndex];
			// The page is copied by writing it to XML and reading it back, so the copy shares no
			// objects with the source. Text item IDs restart at 0, and only the page is copied,
			// not categories or source filenames.
			MemoryStream memStream = new MemoryStream();
			using( var xmlWriter = new XmlTextWriter( memStream, Encoding.Unicode ) ) {
				int textItemID = 0;
				sourcePage.internalSaveXML( xmlWriter, ref textItemID );
			}

			// If the XML holds no Page element, the returned document has no pages.
			using( var xmlReader = new XmlTextReader( new MemoryStream( memStream.ToArray() ) ) ) {
				while( xmlReader.Read() ) {
					if( xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "Page" ) {
						Page newPage = new Page( xmlReader );
						document.AddPage( newPage );
						break;
					}
					else if( xmlReader.NodeType == XmlNodeType.None ) {
						throw new InvalidDataException( "Invalid xml data detected" );
					}
				}
			}

			return document;
		}

		/// <summary>
		/// Create a new document instance that only contains the specified paragraph.
		/// </summary>
		public Document CreateDocumentFromParagraph( Paragraph paragraphToCopy )
		{
			if( paragraphToCopy == null )
				throw new ArgumentNullException( "paragraphToCopy" );

			// The paragraph's page must belong to this document, since its PageNumber indexes this
			// document's pages.
			Page ownerPage = paragraphToCopy.OwnerPage;

			int paragraphIndex = ownerPage.Paragraphs.IndexOf( paragraphToCopy );
			if( paragraphIndex == -1 )
				throw new ArgumentException( "Invalid paragraph" );

			Document newDocument = this.CreateDocumentFromPage( ownerPage.PageNumber );
			Page newPage = newDocument.Pages[0];

			List<Paragraph> paragraphs = new List<Paragraph>();
			// This relies on the XML copy keeping the paragraph order, so the same index finds the
			// copied paragraph.
			paragraphs.Add( newPage.Paragraphs[paragraphIndex] );
			newPage.ReplaceParagraphs( paragraphs, newPage.LayoutAnalysisVersion );

			// Text lines are rebuilt from the kept paragraph so the copy drops lines of the
			// removed paragraphs.
			List<TextLine> textLines = this.GetTextlinesFromParagraph( newPage, paragraphs[0] );
			newPage.ReplaceTextLines( textLines );

			return newDocument;
		}

		List<TextLine> GetTextlinesFromParagraph( Page copiedPage, Paragraph paragraph )
		{
			List<TextLine> returnItems = new List<TextLine>();
			TextLine currTextLine = null;
			TextSnippet currTextSnippet = null;
			List<TextSnippet> newTextLineSnippets = new List<TextSnippet>();
			foreach( Sentence sent in paragraph.Sentences ) {
				foreach( Word word in sent.Words ) {
					TextSnippet wordSnippet = word.OwnerTextSnippet;
					if( wordSnippet != null ) {
						if( currTextLine == null ) {
							// special case is first word in text line
							currTextLine = wordSnippet.OwnerTextLine;
							currTextSnippet = wordSnippet;
							newTextLineSnippets.Add( wordSnippet );
						}
						else {
							if( currTextSnippet != wordSnippet ) {
								currTextSnippet = wordSnippet;
								if( currTextLine != currTextSnippet.OwnerTextLine ) {
									// Create new textline instance
									TextLine newTextLine = new TextLine( newTextLineSnippets );
									returnItems.Add( newTextLine );

									// Begin a new textline
									currTextLine = currTextSnippet.OwnerTextLine;
									newTextLineSnippets.Clear();
								}
								newTextLineSnippets.Add( currTextSnippet );
							}
						}
					}
				}
			}

			// The last collected line has no following line change to close it.
			if( newTextLineSnippets.Count > 0 ) { //last textline
				TextLine newTextLine = new TextLine( newTextLineSnippets );
				returnItems.Add( newTextLine );
			}
			return returnItems;
		}

		/// <summary>
		/// Changes the internal document information about pdf source. The data
		/// will be used to address vector based images stored within the document
		/// on saving
		/// </summary>
		/// <param name="filename"></param>
		public void SetPDFFilename( string filename, double defaultXResolution, double defaultYResolution )
		{
			this._pdfFilename = filename;
			// The base folder follows the PDF so its path can be stored relative to it; any image
			// filename is cleared.
			this._documentBaseFolder = Path.GetDirectoryName( filename );
			this._defaultPdfXResolution = defaultXResolution;
			this._defaultPdfYResolution = defaultYResolution;
			this._imageFilename = null;
		}

		/// <summary>
		/// Changes the internal document information about image source. The data
		/// will be used to address raster based images stored within the document
		/// on saving
		/// </summary>
		/// <param name="filename"></param>
		public void SetImageFilename( string filename )
		{
			// Clears any PDF filename; image and PDF sources are mutually exclusive.
			this._documentBaseFolder = Path.GetDirectoryName( filename );
			this._imageFilename = filename;
			this._pdfFilename = null;
		}

		/// <summary>
		/// Save the contents of this document into the specified package file
		/// </summary>
		/// <param name="package">The package instance to use</param>
		void SaveIntoPackage( Package package )
		{
			// Save document entry
			Uri mainDocumentUri = new Uri( DocumentEntryURL, UriKind.Relative );
			package.DeletePart( mainDocumentUri );
			// The part was deleted just before because CreatePart fails on an existing part when
			// saving over an existing file; deleting a missing part does nothing.
			PackagePart packagePartDocumentEntry = package.CreatePart( mainDocumentUri, "text/xml", CompressionOption.Normal );
			InternalSaveDocumentEntry( packagePartDocumentEntry );

			// Save pages aka base images and the associated document data
			int i, textItemID = 0;
			// textItemID runs across all pages so text item IDs are unique in the whole document.
			for( i = 0; i < _pages.Count; ++i ) {
				Page page = _pages[i];
				string basePath = String.Format( PageBasePathURL, i );
				page.Save( package, basePath, ref textItemID );
			}

			// Save entity categories aka content categories
			for( i = 0; i < _entityCategories.Count; ++i ) {
				EntityCategory category = _entityCategories[i];
				string basePath = String.Format( EntityCategoryBasePathURL, i );
				category.Save( package, basePath );
			}

			// Save field categories
			for( i = 0; i < _fieldCategories.Count; ++i ) {
				FieldCategory category = _fieldCategories[i];
				string basePath = String.Format( FieldCategoryBasePathURL, i );
				category.Save( package, basePath );
			}

			// Save trained fields if existing
			if( _additionalTrainedFields.Fields.Count > 0 ) {
				string destinationPath = AdditionalFieldsBasePathURL;
				_additionalTrainedFields.Save( package, destinationPath );
			}
		}

		/// <summary>
		/// Load the contents of this document from the specified package file
		/// </summary>
		/// <param name="package">The package instance to use</param>
		void LoadFromPackageFormat( Package package )
		{
			// Load mail document entry
			Uri mainDocumentEntry = new Uri( DocumentEntryURL, UriKind.Relative );
			PackagePart packagePartDocumentEntry = package.GetPart( mainDocumentEntry );
			// The counts in the document entry decide how many page and category parts are read;
			// other parts are ignored.
			_DocumentEntryData extraDocumentData = InternalLoadDocumentEntry( packagePartDocumentEntry );

			// Load content pages aka base images along with document information
			for( int i = 0; i < extraDocumentData.PageCount; ++i ) {
				Page page = new Page();
				string basePath = String.Format( PageBasePathURL, i );
				page.Load( package, basePath );
				// The base path is set before the image provider so page images resolve against
				// the document folder.
				page.SetDocumentBasePath( _documentBaseFolder );
				page.OwnerDocument = this;
				// Database pages pass no tag so LoadPageImage reads from the database; PDF pages
				// pass the absolute PDF path. Otherwise no image provider is set here.
				if( _isDatabaseMode ) {
					page.SetImageProvider( this, i, null );
				}
				else if( !string.IsNullOrEmpty( this._pdfFilename ) ) {
					page.SetImageProvider( this, i, MakeAbsoluteImagePath( this._pdfFilename, this._documentBaseFolder ) );
				}

				this._pages.Add( page );
			}

			// Load entity categories aka content categories
			for( int i = 0; i < extraDocumentData.EntityCategoryCount; ++i ) {
				EntityCategory category = new EntityCategory();
				string basePath = String.Format( EntityCategoryBasePathURL, i );
				category.Load( package, basePath, this );
				this._entityCategories.Add( category );
			}

			// Load field categories
			for( int i = 0; i < extraDocumentData.FieldCategoryCount; ++i ) {
				FieldCategory category = new FieldCategory();
				string basePath = String.Format( FieldCategoryBasePathURL, i );
				category.Load( package, basePath, this );
				this._fieldCategories.Add( category );
			}

			// Load trained fields if existing
			if( extraDocumentData.HasAdditionalFields ) {
				string sourcePath = AdditionalFieldsBasePathURL;
				// Loads into the existing instance; Reload replaces it beforehand so fields are
				// not added twice.
				_additionalTrainedFields.Load( package, sourcePath, this );
			}
		}

		/// <summary>
		/// Load the document entry from the specfified part data container
		/// </summary>
		/// <param name="packagePartDocumentEntry">Document entry part instance</param>
		/// <returns>Returns additional information about container files for the document</returns>
		_DocumentEntryData InternalLoadDocumentEntry( PackagePart packagePartDocumentEntry )
		{
			_DocumentEntryData extraData;

			Stream stream = null;
			try {
				stream = packagePartDocumentEntry.GetStream( FileMode.Open, FileAccess.Read );
				using( XmlTextReader reader = new XmlTextReader( stream ) ) {
					// The reader now owns the stream and closes it; the finally block only
					// disposes it if creating the reader threw.
					stream = null;

					reader.WhitespaceHandling = WhitespaceHandling.None;
					extraData = internalLoadXml( reader );
				}
			}
			finally {
				if( stream != null )
					stream.Dispose();
			}

			return extraData;
		}

		/// <summary>
		/// Save the document entry into the specfified part data container
		/// </summary>
		/// <param name="packagePartDocumentEntry">Document entry part instance</param>
		void InternalSaveDocumentEntry( PackagePart packagePartDocumentEntry )
		{
			int nextElementID = 0;
			using( Stream stream = packagePartDocumentEntry.GetStream( FileMode.Create, FileAccess.Write ) ) {
				// The writer is not disposed, so the Flush below is required before the stream is
				// closed or output is lost.
				XmlTextWriter writer = new XmlTextWriter( stream, Encoding.Unicode );
				writer.Formatting = Formatting.None; // Don't use readable format to optimize storage space
				writer.WriteStartDocument();
				// In package form pages are saved as separate parts, so this call assigns no text
				// item IDs.
				this.StoreDocumentXmlProperties( writer, false, ref nextElementID );
				writer.WriteEndDocument();
				writer.Flush();
			}
		}

		/// <summary>
		/// Helper that stores all document xml properties at the current position into the stream
		/// </summary>
		/// <param name="stream"></param>
		void StoreDocumentXmlProperties( XmlTextWriter writer, bool useFlatXmlStructure, ref int currentTextItemID )
		{
			writer.WriteStartElement( XML_ELEMENT_DOCUMENT );
			writer.WriteAttributeString( XML_ATTRIBUTE_VERSION, XML_VERSION_CURRENT.ToString() );
			// Booleans are written as "1" and "0", which ReadContentAsBoolean accepts when
			// loading.
			writer.WriteAttributeString( XML_ATTRIBUTE_ANALYZED, _isAnalyzed ? "1" : "0" );
			writer.WriteAttributeString( XML_ATTRIBUTE_CONFIRMED, _isConfirmed ? "1" : "0" );
			if( !string.IsNullOrEmpty( this._documentTypeName ) ) {
				writer.WriteAttributeString( XML_ATTRIBUTE_DOCTYPE, this._documentTypeName );
			}
			if( !String.IsNullOrEmpty( _imageFilename ) ) {
				// Paths are stored relative to the base folder so the document can move together
				// with its source file.
				string relPath = MakeRelativeFileName( _imageFilename, _documentBaseFolder );
				writer.WriteAttributeString( XML_ATTRIBUTE_IMAGEFILENAME, relPath );
			}
			if( !String.IsNullOrEmpty( _pdfFilename ) ) {
				string relPath = MakeRelativeFileName( _pdfFilename, _documentBaseFolder );
				writer.WriteAttributeString( XML_ATTRIBUTE_PDFFILENAME, relPath );
				// Four decimals in the invariant culture, e.g. 200 becomes "200.0000", so
				// ReadContentAsDouble parses it in any locale.
				writer.WriteAttributeString( XML_ATTRIBUTE_PDFXRES, _defaultPdfXResolution.ToString( "F4", System.Globalization.CultureInfo.InvariantCulture ) );
				writer.WriteAttributeString( XML_ATTRIBUTE_PDFYRES, _defaultPdfYResolution.ToString( "F4", System.Globalization.CultureInfo.InvariantCulture ) );
			}

			// Package form writes counts that tell the loader how many parts to read; flat form
			// nests all content instead and writes no counts.
			if( !useFlatXmlStructure ) {
				writer.WriteAttributeString( XML_ATTRIBUTE_PAGECOUNT, this._pages.Count.ToString() );
				writer.WriteAttributeString( XML_ATTRIBUTE_CATEGORYCOUNT, this._entityCategories.Count.ToString() );
				writer.WriteAttributeString( XML_ATTRIBUTE_FIELDCATEGORYCOUNT, this._fieldCategories.Count.ToString() );
				// Written as the field count; the loader treats any value above 0 as true.
				writer.WriteAttributeString( XML_ATTRIBUTE_HASADDITIONALFIELDS, this._additionalTrainedFields.Fields.Count.ToString() );
			}
			else {
				// Store all document pages in an own element
				if( _pages.Count > 0 ) {
					writer.WriteStartElement( XML_ELEMENT_PAGES );
					foreach( var page in _pages ) {
						page.internalSaveXML( writer, ref currentTextItemID );
					}
					writer.WriteEndElement();
				}

				// Save all entity categories elements in a flat structure
				if( _entityCategories.Count > 0 ) {
					writer.WriteStartElement( XML_ELEMENT_ENTITYCATEGORIES );
					foreach( var entityCat in _entityCategories ) {
						entityCat.internalSaveXml( writer );
					}
					writer.WriteEndElement();
				}

				// Save all field category elements in a flat structure
				if( _fieldCategories.Count > 0 ) {
					writer.WriteStartElement( XML_ELEMENT_FIELDCATEGORIES );
					foreach( var fieldCat in _fieldCategories ) {
						fieldCat.internalSaveXml( writer );
					}
					writer.WriteEndElement();
				}

				// Save all additional trained fields
				if( this._additionalTrainedFields.Fields.Count > 0 ) {
					writer.WriteStartElement( XML_ELEMENT_ADDITIONALFIELDS );
					_additionalTrainedFields.internalSaveXml( writer );
					writer.WriteEndElement();
				}
			}

			writer.WriteEndElement();
		}

		/// <summary>
		/// Saves the xml document information into the specified stream file during serialization progress using 
		/// a flat structure control including all informations into a single xml document.
		/// </summary>
		/// <param name="writer"></param>
		internal void internalSaveFlatXml( XmlTextWriter writer )
		{
			int currentTextItemID = 0;
			writer.Formatting = Formatting.Indented;
			writer.WriteStartDocument();
			this.StoreDocumentXmlProperties( writer, true, ref currentTextItemID );
			writer.WriteEndDocument();
			writer.Flush();
		}

		/// <summary>
		/// Loads additional information about child document folders from the current stream position
		/// and loads the associated child documents (pages)
		/// </summary>
		/// <param name="reader">The stream to read from</param>
		/// <returns>A list of page folder urls that should be imported</returns>
		internal _DocumentEntryData internalLoadXml( XmlTextReader reader )
		{
			_DocumentEntryData extraData = new _DocumentEntryData();


			// The reader visits elements only. List elements are consumed by their helpers and
			// continue skips the version check; unknown elements are skipped.
			reader.WhitespaceHandling = WhitespaceHandling.None;
			bool moveAttribute = false;
			while( reader.Read() ) {
				if( reader.NodeType == XmlNodeType.Element ) {
					switch( reader.Name ) {
						case XML_ELEMENT_DOCUMENT:
							moveAttribute = reader.MoveToFirstAttribute();
							break;
						case XML_ELEMENT_PAGES:
							this.internalLoadPageList( this._pages, reader );
							continue;
						case XML_ELEMENT_ENTITYCATEGORIES:
							internalLoadEntityCategoryList( this._entityCategories, reader, this );
							continue;
						case XML_ELEMENT_FIELDCATEGORIES:
							internalLoadFieldCategoryList( this._fieldCategories, reader, this );
							continue;
						case XML_ELEMENT_ADDITIONALFIELDS:
							List<FieldCategory> fieldCategoryList = new List<FieldCategory>(); // Load additional fields with temporary instance
							Document.internalLoadFieldCategoryList( fieldCategoryList, reader, this );
							if( fieldCategoryList.Count > 0 ) { //copy secondary data
								// Only the first field category inside the element is used, and it
								// replaces the current additional fields instance.
								this._additionalTrainedFields = fieldCategoryList[0];
							}
							continue;
						default:
							continue;
					}


					// Firts get all attributes of this element
					while( moveAttribute ) {
						switch( reader.Name ) {
							case XML_ATTRIBUTE_VERSION:
								extraData.XmlVersion = reader.ReadContentAsInt();
								break;
							case XML_ATTRIBUTE_ANALYZED:
								this._isAnalyzed = reader.ReadContentAsBoolean();
								break;
							case XML_ATTRIBUTE_CONFIRMED:
								this._isConfirmed = reader.ReadContentAsBoolean();
								break;
							case XML_ATTRIBUTE_DOCTYPE:
								this._documentTypeName = reader.ReadContentAsString();
								break;
							case XML_ATTRIBUTE_PAGECOUNT:
								extraData.PageCount = reader.ReadContentAsInt();
								break;
							case XML_ATTRIBUTE_CATEGORYCOUNT:
								extraData.EntityCategoryCount = reader.ReadContentAsInt();
								break;
							case XML_ATTRIBUTE_FIELDCATEGORYCOUNT:
								extraData.FieldCategoryCount = reader.ReadContentAsInt();
								break;
							case XML_ATTRIBUTE_HASADDITIONALFIELDS:
								extraData.HasAdditionalFields = reader.ReadContentAsInt() > 0;
								break;
							case XML_ATTRIBUTE_IMAGEFILENAME:
								this._imageFilename = reader.ReadContentAsString();
								break;
							case XML_ATTRIBUTE_PDFFILENAME:
								this._pdfFilename = reader.ReadContentAsString();
								break;
							case XML_ATTRIBUTE_PDFXRES:
								this._defaultPdfXResolution = reader.ReadContentAsDouble();
								break;
							case XML_ATTRIBUTE_PDFYRES:
								this._defaultPdfYResolution = reader.ReadContentAsDouble();
								break;
						}

						// Move to the next attribute
						moveAttribute = reader.MoveToNextAttribute();
					}

					// Check version
					if( extraData.XmlVersion != XML_VERSION_CURRENT ) {
						throw new InvalidDataException( "Incorrect document version in XML!" );
					}
				}
			}
			return extraData;
		}

		/// <summary>
		/// Loads a list of categories from the specified xml reader
		/// </summary>
		/// <param name="reader"></param>
		static void internalLoadEntityCategoryList( ObservableCollection<EntityCategory> categories, XmlTextReader reader, Document ownerDocument )
		{
			// The reader must be on the list's start element. Reading stops at its matching end
			// element; an empty element adds nothing, and reaching the end of input first throws.
			string elementName = reader.Name;
			if( !reader.IsEmptyElement ) {
				while( reader.Read() ) {
					switch( reader.NodeType ) {
						case XmlNodeType.Element:
							// Save path of child document
							switch( reader.Name ) {
								case "Category":
									// Create a new instance
									EntityCategory newCategory = new EntityCategory( reader, ownerDocument );
									categories.Add( newCategory );
									break;
							}
							break;
						case XmlNodeType.EndElement:
							// Check if we reached the end of our own xmlnode
							if( reader.Name == elementName )
								return;
							break;
					}
				}

				throw new XmlException( String.Format( "Missing XML end node for node '{0}'", elementName ) );
			}
		}

		/// <summary>
		/// Loads a list of categories from the specified xml reader
		/// </summary>
		/// <param name="reader"></param>
		static void internalLoadFieldCategoryList( IList<FieldCategory> categories, XmlTextReader reader, Document ownerDocument )
		{
			// Same contract as internalLoadEntityCategoryList, for FieldCategory children.
			string elementName = reader.Name;
			if( !reader.IsEmptyElement ) {
				while( reader.Read() ) {
					switch( reader.NodeType ) {
						case XmlNodeType.Element:
							// Save path of child document
							switch( reader.Name ) {
								case "FieldCategory":
									// Create a new instance
									FieldCategory newCategory = new FieldCategory( reader, ownerDocument );
									categories.Add( newCategory );
									break;
							}
							break;
						case XmlNodeType.EndElement:
							// Check if we reached the end of our own xmlnode
							if( reader.Name == elementName )
								return;
							break;
					}
				}

				throw new XmlException( String.Format( "Missing XML end node for node '{0}'", elementName ) );
			}
		}

		/// <summary>
		/// Loads a list of categories from the specified xml reader
		/// </summary>
		/// <param name="reader"></param>
		internal void internalLoadPageList( ObservableCollection<Page> pages, XmlTextReader reader )
		{
			// Same contract as the category list loaders; each page also gets the base folder and
			// this owner.
			string elementName = reader.Name;
			if( !reader.IsEmptyElement ) {
				while( reader.Read() ) {
					switch( reader.NodeType ) {
						case XmlNodeType.Element:
							// Save path of child document
							switch( reader.Name ) {
								case "Page":
									// Create a new instance
									Page newPage = new Page( reader );
									newPage.SetDocumentBasePath( _documentBaseFolder );
									newPage.OwnerDocument = this;
									pages.Add( newPage );
									break;
							}
							break;
						case XmlNodeType.EndElement:
							// Check if we reached the end of our own xmlnode
							if( reader.Name == elementName )
								return;
							break;
					}
				}

				throw new XmlException( String.Format( "Missing XML end node for node '{0}'", elementName ) );
			}
		}

		/// <summary>
		/// Makes the specified absolute path beeing relative to the document working directory
		/// </summary>
		/// <param name="file"></param>
		/// <param name="folder"></param>
		/// <returns></returns>
		static string MakeRelativeFileName( string file, string folder )
		{
			// A bare file name is returned unchanged, as are relative paths and paths without a
			// folder.
			if( !file.Contains( '\\' ) && !file.Contains( '/' ) ) {
				return file;
			}
			if( !Path.IsPathRooted( file ) || String.IsNullOrEmpty( folder ) )
				return file;
			// The trailing separator is needed because MakeRelativeUri treats a last segment
			// without one as a file. C:\docs\img\a.tif against C:\docs gives img\a.tif.
			if( !folder.EndsWith( Path.DirectorySeparatorChar.ToString() ) )
				folder += Path.DirectorySeparatorChar;
			Uri fullPath = new Uri( file );
			Uri relPath = new Uri( folder ).MakeRelativeUri( fullPath );
			// MakeRelativeUri escapes characters such as spaces, so the result is unescaped and
			// turned back into platform separators.
			return Uri.UnescapeDataString( relPath.OriginalString ).Replace( '/', Path.DirectorySeparatorChar );
		}

		/// <summary>
		/// Combines a child folder with a base folder url to obtain the absolute path for
		/// the passed child folder
		/// </summary>
		/// <param name="relFilePath"></param>
		/// <param name="baseFolder"></param>
		/// <returns></returns>
		string MakeAbsoluteImagePath( string relFilePath, string baseFolder )
		{
			// Rooted paths, or paths with no base folder, are returned unchanged.
			if( !Path.IsPathRooted( relFilePath ) && !String.IsNullOrEmpty( baseFolder ) ) {
				return Path.Combine( baseFolder, relFilePath );
			}
			return relFilePath;
		}

		#region IImageProvider

		/// <summary>
		/// Database mode takes precedence over the tag; otherwise the tag is the PDF path. Returns
		/// null when neither gives an image or the database holds no data for the page.
		/// </summary>
		Image IImageProvider.LoadPageImage( int pageIndex, string documentTag, double xres, double yres )
		{
			if( _isDatabaseMode ) {
				// Load the corresponding image from the database
				MemoryStream imageDataStream = null;
				using( GaviaDBRepository dbRepo = _connection.Connect() ) {
					byte[] imageData = DBTrainingPage.LoadPageData( dbRepo, _documentGuid, pageIndex );
					if( imageData == null ) {
						return null;
					}
					// A publicly visible buffer lets the image read the bytes without another
					// copy.
					imageDataStream = new MemoryStream( imageData, 0, imageData.Length, false, true );
				}
				Image pageImage = new Image( imageDataStream );

				return pageImage;
			}
			else if( !String.IsNullOrEmpty( documentTag ) ) {
				// Load vector based image from file
				using( PDFDocument pdfFile = new PDFDocument( documentTag ) ) {
					double actXRes = _defaultPdfXResolution;
					double actYRes = _defaultPdfYResolution;
					// A resolution of 0 or less falls back to the document's default PDF
					// resolution.
					if( xres > 0.0 )
						actXRes = xres;
					if( yres > 0.0 )
						actYRes = yres;

					//Render the page image
					PDFImage pdfImage = pdfFile.Pages[pageIndex].CreatePageImage( actXRes, actYRes );

					// Copy the image
					return new Image( pdfImage.Pixels, pdfImage.Width, pdfImage.Height, pdfImage.DpiX,
						pdfImage.DpiY, pdfImage.Stride, ImagePixelFormats.Bgra32 );
				}
			}

			// No image provider available for this page
			return null;
		}

		/// <summary>
		/// Reads OCR words from the database attachments or from the saved package on disk, not
		/// from unsaved changes. Pages without stored data are left untouched, and documents loaded
		/// from a stream or flat XML load nothing.
		/// </summary>
		internal void LoadOCRWords()
		{
			if( _isDatabaseMode ) {
				using( GaviaDBRepository dbRepo = _connection.Connect() ) {
					for( int i = 0; i < _readOnlyPages.Count; ++i ) {
						byte[] data = DBTrainingAttachment.LoadData( dbRepo, _documentGuid, OCRWord.DBAttachmentType, i );
						if( data != null ) {
							using( MemoryStream ms = new MemoryStream( data ) ) {
								using( var gzStream = new GZipStream( ms, CompressionMode.Decompress ) ) {
									_readOnlyPages[i].internalLoadOcrWords( gzStream );
								}
							}
						}
					}
				}
			}
			else if( !String.IsNullOrEmpty( _filename ) && !_isFlatXmlSource ) {
				using( Package package = Package.Open( _filename, FileMode.Open, FileAccess.Read, FileShare.Read ) ) {
					foreach( Page page in _readOnlyPages ) {
						page.internalLoadOcrWords( package );
					}
					return;
				}
			}
		}

		/// <summary>
		/// Stores each page's OCR words as a gzip-compressed attachment keyed by page index,
		/// replacing any existing one.
		/// </summary>
		internal void SaveOCRWordsIntoDB( GaviaDBRepository dbRepo, Guid documentGuid )
		{
			for( int i = 0; i < _readOnlyPages.Count; ++i ) {
				using( MemoryStream ms = new MemoryStream() ) {
					_readOnlyPages[i].InternalSaveOCRWords( ms );

					// remeber bytes uncompressed
					byte[] byteArray = ms.ToArray();

					using( MemoryStream gzipStream = new MemoryStream() ) {
						// Write data
						using( var gzOut = new BufferedStream( new GZipStream( gzipStream, CompressionMode.Compress ), 32768 ) ) {
							gzOut.Write( byteArray, 0, byteArray.Length );
						}

						DBTrainingAttachment.InsertOrReplaceData( dbRepo, documentGuid, OCRWord.DBAttachmentType, i, gzipStream.ToArray() );
					}
				}
			}
		}

		/// <summary>
		/// Writes OCR words back to the document's source. The package is opened with
		/// FileMode.Open, so the file must already exist; stream-loaded and flat XML documents
		/// write nothing.
		/// </summary>
		public void SaveOCRWords()
		{
			if( _isDatabaseMode ) {
				using( GaviaDBRepository dbRepo = _connection.Connect() ) {
					SaveOCRWordsIntoDB( dbRepo, this._documentGuid );
				}
			}
			else if( !String.IsNullOrEmpty( _filename ) && !_isFlatXmlSource ) {
				using( Package package = Package.Open( _filename, FileMode.Open ) ) {
					foreach( Page page in _readOnlyPages ) {
						page.InternalSaveOCRWords( package );
					}
					return;
				}
			}
		}

		/// <summary>
		/// Both documents must have the same page count. Pages without OCR words are skipped, and
		/// the destination saves the words to its own source.
		/// </summary>
		public void CopyOCRWords( Document destination )
		{
			if( destination == null )
				throw new ArgumentNullException( "destination" );

			// check compatibility
			if( destination.Pages.Count != this.Pages.Count )
				throw new ArgumentException( "incompatible destination" );


			// copy all words
			Document source = this;
			source.LoadOCRWords();
			for( int i = 0; i < _readOnlyPages.Count; ++i ) {
				List<OCRWord> words = source.Pages[i].OCRWords;
				if( words != null ) {
					destination.Pages[i].SetOCRWords( words );
				}
			}
			destination.SaveOCRWords();
		}

		/// <summary>
		/// Loads optional, attached benchmark information. The information is part of the document or
		/// in the database either. So this method will return null for an empty container.
		/// </summary>
		/// <returns></returns>
		public BenchmarkInfo LoadBenchmarkReferenceInfo()
		{
			// _connection is only set together with database mode. Without a filename,
			// ChangeExtension returns null and File.Exists is false, so the result is null.
			if( this._connection != null ) {
				using( GaviaDBRepository dbRepo = _connection.Connect() ) {
					byte[] data = DBTrainingAttachment.LoadData( dbRepo, _documentGuid, BenchmarkInfo.DefaultAttachmentType, null );
					if( data == null )
						return null;

					return new BenchmarkInfo( new MemoryStream( data ) );
				}
			}
			else {
				BenchmarkInfo info = null;
				string filename = Path.ChangeExtension( this.Filename, BenchmarkInfo.DefaultFileExtension );
				if( File.Exists( filename ) ) {
					info = new BenchmarkInfo( filename );
				}
				return info;
			}
		}

		/// <summary>
		/// Saves optional benchmark information into storage
		/// </summary>
		/// <returns></returns>
		public void SaveBenchmarkReferenceInfo( BenchmarkInfo benchmarkInfo )
		{
			if( benchmarkInfo == null )
				throw new ArgumentNullException( "benchmarkInfo" );

			if( this._connection != null ) {
				MemoryStream ms = new MemoryStream();
				benchmarkInfo.SaveXML( ms );
				using( GaviaDBRepository dbRepo = _connection.Connect() ) {
					DBTrainingAttachment.InsertOrReplaceData( dbRepo, _documentGuid, BenchmarkInfo.DefaultAttachmentType, null, ms.ToArray() );
				}
			}
			else {
				string filename = Path.ChangeExtension( this.Filename, BenchmarkInfo.DefaultFileExtension );
				benchmarkInfo.SaveXML( filename );
			}
		}

		/// <summary>
		/// Checks, wether a certain document has a conflict marker
		/// </summary>
		/// <param name="guid"></param>
		/// <returns></returns>
		public static ConflictInfo LoadConflictInfo( GaviaDBRepository dbRepo, Guid guid )
		{
			byte[] data = DBTrainingAttachment.LoadData( dbRepo, guid, ConflictInfo.DefaultAttachmentType, null );
			// Returns null when the document has no conflict attachment.
			if( data == null )
				return null;

			return new ConflictInfo( new MemoryStream( data ) );
		}

		/// <summary>
		/// Loads optional, attached conflict information. The information is part of the document or
		/// in the database either. So this method will return null for an empty container.
		/// </summary>
		/// <returns></returns>
		public ConflictInfo LoadConflictInfo()
		{
			if( this._connection != null ) {
				using( GaviaDBRepository dbRepo = _connection.Connect() ) {
					return LoadConflictInfo( dbRepo, _documentGuid );
				}
			}
			else {
				ConflictInfo info = null;
				string filename = Path.ChangeExtension( this.Filename, ConflictInfo.DefaultFileExtension );
				if( File.Exists( filename ) ) {
					info = new ConflictInfo( filename );
				}
				return info;
			}
		}

		/// <summary>
		/// Deletes optional, attached conflict information. The information is part of the document or
		/// in the database either.
		/// </summary>
		/// <returns></returns>
		public void DeleteConflictInfo()
		{
			if( this._connection != null ) {
				using( GaviaDBRepository dbRepo = _connection.Connect() ) {
					DBTrainingAttachment.DeleteAttachment( dbRepo, _documentGuid, ConflictInfo.DefaultAttachmentType, null );
				}
			}
			else {
				string filename = Path.ChangeExtension( this.Filename, ConflictInfo.DefaultFileExtension );
				if( File.Exists( filename ) ) {
					File.Delete( filename );
				}
			}
		}

		/// <summary>
		/// Saves optional conflict information into storage
		/// </summary>
		/// <returns></returns>
		public void SaveConflictInfo( ConflictInfo conflictInfo )
		{
			if( conflictInfo == null )
				throw new ArgumentNullException( "conflictInfo" );

			if( this._connection != null ) {
				MemoryStream ms = new MemoryStream();
				conflictInfo.SaveXML( ms );
				using( GaviaDBRepository dbRepo = _connection.Connect() ) {
					DBTrainingAttachment.InsertOrReplaceData( dbRepo, _documentGuid, ConflictInfo.DefaultAttachmentType, null, ms.ToArray() );
				}
			}
			else {
				string filename = Path.ChangeExtension( this.Filename, ConflictInfo.DefaultFileExtension );
				// Without a filename ChangeExtension returns null, so nothing is written.
				// Exceptions from writing are caught and discarded.
				if( filename != null ) {
					try {
						conflictInfo.SaveXML( filename );
					}
					catch( Exception ) {
					}
				}
			}
		}

		/// <summary>
		/// Creates a copy by saving into memory and loading that package back. The source, flat XML
		/// flag and database binding are copied over; the display name only when there is no
		/// filename, since DisplayFilename otherwise falls back to it.
		/// </summary>
		public Document Clone()
		{
			Document clone = null;

			using( MemoryStream ms = new MemoryStream() ) {
				this.Save( ms );
				// The stream must be rewound, or loading would start at the end of the written
				// data.
				ms.Position = 0;
				clone = Document.Load( ms, this._documentBaseFolder );
			}
			clone._filename = this._filename;
			clone._isFlatXmlSource = this._isFlatXmlSource;
			if( String.IsNullOrEmpty( this._filename ) ) {
				clone._displayFilename = this._displayFilename;
			}

			if( this._isDatabaseMode ) {
				clone.SetDBMode( this._documentGuid, this._connection );
			}
			return clone;
		}
		#endregion
	} // class Document

} // namespace Alnonex.Gavia
