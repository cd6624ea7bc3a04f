/*
 * Writes and reads a knowledge base as a System.IO.Packaging package made of separate parts:
 * general properties as XML, plus binary parts for method properties, model data, extraction
 * patterns and training snippets. The name-based constructor creates a write-mode instance, and
 * CreateKnowledgeBase asks an IKnowledgeBaseMethod for each part's content, then writes the
 * general properties last so they can hold the counts. The filename and stream constructors create
 * read-mode instances that load the general properties at once and fill the metadata fields. The
 * other parts are loaded on demand through the Load methods. A filename instance reopens the file
 * on each call, while a stream instance needs the stream passed again; each Load method rejects
 * the other kind of instance.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.IO.Packaging;


using Alnonex.Gavia.DB;
using Alnonex.Gavia.DB.DBEntities;
using Alnonex.Gavia.Matching;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Shape of GeneralProperties.xml, written and read with XmlSerializer. It combines the
    /// container's identity fields, the method description and the statistics. The method type is
    /// kept as an int and cast back to KnowledgeBaseMethodType on load.
    /// </summary>
    [Serializable()]
    public struct _GeneralKBData
    {
        public int KBMajorVersion { get; set; }
        public int KBMinorVersion { get; set; }
        public DateTime DateCreated { get; set; }
        public string KBDisplayName { get; set; }
        public int KBVersion { get; set; }
        public Guid KBGuid { get; set; }
        public string KBDescription { get; set; }
        public string MethodName { get; set; }
        public string MethodDisplayName { get; set; }
        public int KnowledgeBaseMethodType { get; set; }
        public bool HasSubfields { get; set; }
        public List<KBSubfield> KBSubfields { get; set; }
        public int ExtractionPatternStorageVersion { get; set; }
        public bool IsTrained { get; set; }
        public int TrainingDocumentCount { get; set; }
        public int TrainingSnippetCount { get; set; }
        public int ExtractionPatternCount { get; set; }
        public int ModelSize { get; set; }
        public double AverageConflictLevel { get; set; }
    }

    public class KnowledgeBaseContainer
    {
        #region private fields
        private DateTime _dateCreated;
        private string _kbDisplayName;
        private int _kbVersion;
        private string _kbDescription;
        private Guid _kbGuid;

        /// <summary>
        /// Set only by LoadKnowledgeBaseStatistics, so it stays null on a write-mode instance.
        /// </summary>
        private KnowledgeBaseStatistics _kbStatistics;

        private bool _hasSubfields;
        /// <summary>
        /// Filled during loading, where a missing list is replaced by an empty one. A write-mode
        /// instance never assigns it.
        /// </summary>
        private List<KBSubfield> _subfields; // may be empty, must not be null

        private KnowledgeBaseMethodType _kbMethodType;
        private string _methodDisplayName;
        private string _methodName;
        /// <summary>
        /// Read from the general properties and handed to kbMethod.LoadExtractionPattern, so
        /// patterns are decoded with the storage version they were saved under.
        /// </summary>
        private int _extractionPatternStorageVersion;

        /// <summary>
        /// True only for the name-based constructor; every Create and Load method checks it before
        /// touching a package.
        /// </summary>
        private bool _isInCreateMode;
        /// <summary>
        /// Null for stream-based and write-mode instances. Its presence decides whether the
        /// filename or the stream Load overloads are allowed.
        /// </summary>
        private string _kbFilename;

        /// <summary>
        /// Built on first use by GetGeneralKBPropertiesSerializer and then shared by every
        /// instance.
        /// </summary>
        private static XmlSerializer _generalKBPropertiesSerializer;
        #endregion

        #region private constants
        /// <summary>
        /// Written into every general properties part; LoadGeneralKBProperties does not read the
        /// major or minor version back.
        /// </summary>
        private const int _kbMajorVersion = 1;
        private const int _kbMinorVersion = 0;
        /// <summary>
        /// Relative part URIs inside the package; the create and load code must use the same
        /// constants for the parts to be found again.
        /// </summary>
        private const string GeneralPropertiesURL = "/GeneralProperties.xml";
        private const string ModelDataURL = "/ModelData.bin";
        private const string ExtractionPatternURL = "/ExtractionPattern.bin";
        private const string TrainingSnippetsURL = "/TrainingSnippets.bin";
        private const string MethodPropertiesURL = "/MethodProperties.bin";
        #endregion

        public const string DefaultFileExtension = "kb";

        #region Constructor
        /// <summary>
        /// Creates a new kb-containerobject
        /// </summary>
        /// <param name="kbDisplayName">The kb's display name</param>
        /// <param name="kbVersion">The kb's version</param>
        /// <param name="kbDescription">The kb's description</param>
        public KnowledgeBaseContainer(string kbDisplayName, int kbVersion, string kbDescription)
        {
            // Local time of construction, stored as the creation date. A new Guid is drawn per
            // instance, so each created knowledge base gets its own identity.
            _dateCreated = DateTime.Now;
            _kbDisplayName = kbDisplayName;
            _kbVersion = kbVersion;
            _kbDescription = kbDescription;
            _kbGuid = Guid.NewGuid();

            _isInCreateMode = true;
        }

        /// <summary>
        /// reads Meta-Data from a Knowledge Base File
        /// </summary>
        /// <param name="kbFilename"></param>
        public KnowledgeBaseContainer(string kbFilename)
        {
            _kbFilename = kbFilename;

            // The package is opened read-only with FileShare.Read and closed right after the
            // metadata is read, so the file is not held open between later Load calls.
            using (Package package = Package.Open(kbFilename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                LoadKnowledgeBaseStatistics(package);
            }

            _isInCreateMode = false;
        }


        /// <summary>
        /// creates a new knowledge base container, 
        /// tries to read the general properties ("GeneralProperties.xml")
        /// </summary>
        /// <param name="stream"></param>
        public KnowledgeBaseContainer(Stream stream)
        {
            // FileMode.Open requires the stream to already contain a package. _kbFilename stays
            // null, which is what enables the stream-based Load overloads.
            using (Package package = Package.Open(stream, FileMode.Open, FileAccess.Read))
            {
                LoadKnowledgeBaseStatistics(package);
            }

            _isInCreateMode = false;
        }
        #endregion

        public string KBDisplayName
        {
            get { return _kbDisplayName; }
        }

        public string KBDescription
        {
            get { return _kbDescription; }
        }

        public int KBVersion
        {
            get { return _kbVersion; }
        }

        public Guid KBGuid
        {
            get { return _kbGuid; }
        }

        public DateTime DateCreated
        {
            get { return _dateCreated; }
        }

        public KnowledgeBaseStatistics KBStatistics
        {
            get { return _kbStatistics; }
        }

        public bool HasSubfields
        {
            get { return _hasSubfields; }
        }

        /// <summary>
        /// On a read-mode instance this is never null, since loading substitutes an empty list.
        /// </summary>
        public List<KBSubfield> Subfields
        {
            get { return _subfields; }
        }

        public KnowledgeBaseMethodType MethodType
        {
            get { return _kbMethodType; }
        }

        public string MethodDisplayName
        {
            get { return _methodDisplayName; }
        }

        public string MethodName
        {
            get { return _methodName; }
        }


        #region Methods
        #region Public Methods
        public void CreateKnowledgeBase(string filename, IKnowledgeBaseMethod kbMethod)
        {
            if (kbMethod == null)
            {
                throw new ArgumentNullException();
            }

            if (!_isInCreateMode)
            {
                throw new InvalidOperationException("This instance was created in read-mode. This function call is not allowed in the current status");
            }

            // FileMode.Create replaces an existing file with a new package.
            using (Package package = Package.Open(filename, FileMode.Create))
            {
                CreateKnowledgeBase(package, kbMethod);
            }
        }

        public void CreateKnowledgeBase(Stream stream, IKnowledgeBaseMethod kbMethod)
        {
            if (kbMethod == null)
            {
                throw new ArgumentNullException("kbMethod");
            }
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            if (!_isInCreateMode)
            {
                throw new InvalidOperationException("This instance was created in read-mode. This function call is not allowed in the current status");
            }

            // The stream receives a freshly created package through FileMode.Create.
            using (Package package = Package.Open(stream, FileMode.Create))
            {
                CreateKnowledgeBase(package, kbMethod);
            }
        }

        /// <summary>
        /// Loads a kb-method from the underlying file
        /// </summary>
        /// <param name="kbMethod">the empty kb-method</param>
        public void LoadMethodProperties(IKnowledgeBaseMethod kbMethod)
        {
            if (kbMethod == null)
            {
                throw new ArgumentNullException("kbMethod");
            }
            if (_isInCreateMode)
            {
                throw new InvalidOperationException("This instance was created in write-mode. This function call is not allowed in the current status.");
            }
            if (string.IsNullOrEmpty(_kbFilename))
            {
                throw new InvalidOperationException("This instance was created with a stream but this function requires a filename. This function call is not allowed in the current status.");
            }

            // Opens the same file again read-only; the stored filename is the only link between
            // the constructor and this call.
            using (Package package = Package.Open(_kbFilename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                LoadMethodProperties(package, kbMethod);
            }
        }


        /// <summary>
        /// Loads a kb-method from an underlying stream
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="kbMethod">the empty kb-method</param>
        public void LoadMethodProperties(Stream stream, IKnowledgeBaseMethod kbMethod)
        {
            if (kbMethod == null)
            {
                throw new ArgumentNullException("kbMethod");
            }
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            if (_isInCreateMode)
            {
                throw new InvalidOperationException("This instance was created in write-mode. This function call is not allowed in the current status.");
            }
            if (!string.IsNullOrEmpty(_kbFilename))
            {
                throw new InvalidOperationException("This instance was created with a filename but this function uses a stream. This function call is not allowed in the current status.");
            }

            using (Package package = Package.Open(stream, FileMode.Open, FileAccess.Read))
            {
                LoadMethodProperties(package, kbMethod);
            }
        }

        /// <summary>
        /// loads the extraction patterns from the knowledge base.
        /// This function creates the extraction patterns using the passed KB Method object.
        /// The extraction patterns are not stored directly in the method, see method LoadTrainingSnippets for the 
        /// training snippets.
        /// </summary>
        /// <param name="kbMethod">the kb-methodobject</param>
        public void LoadExtractionPatterns(IKnowledgeBaseMethod kbMethod, Dictionary<int, int> fieldIDMapping, int kbid)
        {
            if (kbMethod == null)
            {
                throw new ArgumentNullException("kbMethod");
            }
            // Zero is rejected because every loaded pattern is stamped with this id.
            // fieldIDMapping is not checked here and goes straight to MergeExtractionPatterns.
            if(kbid == 0)
            {
                throw new ArgumentException("kbid");
            }
            if (_isInCreateMode)
            {
                throw new InvalidOperationException("This instance was created in write-mode. This function call is not allowed in the current status.");
            }
            if (string.IsNullOrEmpty(_kbFilename))
            {
                throw new InvalidOperationException("This instance was created with a stream but this function requires a filename. This function call is not allowed in the current status.");
            }

            using (Package package = Package.Open(_kbFilename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                LoadExtractionPatterns(package, kbMethod, fieldIDMapping,kbid);
            }
        }


        /// <summary>
        /// loads the extraction patterns from the knowledge base
        /// This function creates the extraction patterns using the passed KB Method object.
        /// The extraction patterns are not stored directly in the method, see method LoadTrainingSnippets for the 
        /// training snippets.
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="kbMethod">the kb-methodobject</param>
        public void LoadExtractionPatterns(Stream stream, IKnowledgeBaseMethod kbMethod, Dictionary<int, int> fieldIDMapping, int kbid)
        {
            if (kbMethod == null)
            {
                throw new ArgumentNullException();
            }
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            if (kbid == 0)
            {
                throw new ArgumentException("kbid");
            }
            if (_isInCreateMode)
            {
                throw new InvalidOperationException("This instance was created in write-mode. This function call is not allowed in the current status.");
            }
            if (!string.IsNullOrEmpty(_kbFilename))
            {
                throw new InvalidOperationException("This instance was created with a filename but this function uses a stream. This function call is not allowed in the current status.");
            }

            using (Package package = Package.Open(stream, FileMode.Open, FileAccess.Read))
            {
                LoadExtractionPatterns(package, kbMethod, fieldIDMapping,kbid);
            }
        }

        /// <summary>
        /// processes the training snippets contained in the knowledge base file
        /// </summary>
        /// <param name="callback"></param>
        public void LoadTrainingSnippets(ImportTrainingSnippetCallback callback)
        {
            if (callback == null)
            {
                throw new ArgumentNullException("callback");
            }
            if (_isInCreateMode)
            {
                throw new InvalidOperationException("This instance was created in write-mode. This function call is not allowed in the current status.");
            }
            if (string.IsNullOrEmpty(_kbFilename))
            {
                throw new InvalidOperationException("This instance was created with a stream but this function requires a filename. This function call is not allowed in the current status.");
            }

            using (Package package = Package.Open(_kbFilename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                LoadTrainingSnippets(package, callback);
            }
        }

        /// <summary>
        /// processes the training snippets contained in the knowledge base file
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="callback"></param>
        public void LoadTrainingSnippets(Stream stream, ImportTrainingSnippetCallback callback)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            if (callback == null)
            {
                throw new ArgumentNullException("callback");
            }
            if (_isInCreateMode)
            {
                throw new InvalidOperationException("This instance was created in write-mode. This function call is not allowed in the current status.");
            }
            if (!string.IsNullOrEmpty(_kbFilename))
            {
                throw new InvalidOperationException("This instance was created with a filename but this function uses a stream. This function call is not allowed in the current status.");
            }

            using (Package package = Package.Open(stream, FileMode.Open, FileAccess.Read))
            {
                LoadTrainingSnippets(package, callback);
            }
        }
        #endregion

        #region Private Methods
        private void LoadTrainingSnippets(Package package, ImportTrainingSnippetCallback callback)
        {
            // A missing snippets part is not an error. CreateKnowledgeBase writes it only when
            // there are snippets, so the callback is simply never invoked.
            PackagePart trainingSnippetsPart = OpenPackagePartFromUrl(package, TrainingSnippetsURL, "application/zip");

            if (trainingSnippetsPart == null)
            {
                return;
            }

            using (Stream trainingSnippetsStream = trainingSnippetsPart.GetStream(FileMode.Open, FileAccess.Read ))
            {
                using (BinaryReader reader = new BinaryReader(trainingSnippetsStream))
                {
                    // Reads the layout written by StoreTrainingSnippets: an Int32 count, then for
                    // each snippet an Int32 length, that many bytes and an Int64 hash. A zero or
                    // negative count runs no iterations.
                    int count = reader.ReadInt32();
                    for (int idx = 0; idx < count; ++idx)
                    {
                        int length = reader.ReadInt32();
                        // A length that is negative, or larger than the bytes remaining on a
                        // seekable stream, is rejected before allocating. On a non-seekable stream
                        // a short read is caught by the length comparison after ReadBytes.
                        if (length < 0 ||
                            (trainingSnippetsStream.CanSeek && length > trainingSnippetsStream.Length - trainingSnippetsStream.Position))
                        {
                            throw new System.IO.InvalidDataException("Invalid training snippet length in knowledge base file");
                        }
                        byte[] trainingSnippet = reader.ReadBytes(length);
                        if (trainingSnippet.Length != length)
                        {
                            throw new System.IO.InvalidDataException("Unexpected end of stream while reading training snippetes");
                        }
                        // The stored hash is handed to the callback as read; it is not recomputed
                        // or compared here.
                        long trainingSnippetHash = reader.ReadInt64();
                        callback(trainingSnippet, trainingSnippetHash);
                    }
                }
            }
        }

        private void LoadExtractionPatterns(System.IO.Packaging.Package package, IKnowledgeBaseMethod kbMethod, Dictionary<int, int> fieldIDMapping, int kbid)
        {
            // Without the part the method returns early, and MergeExtractionPatterns is not called
            // at all.
            PackagePart extractionPatternsPart = OpenPackagePartFromUrl(package, ExtractionPatternURL, "application/zip");

            if(extractionPatternsPart == null)
            {
                return;
            }
            List<IExtractionPattern> extractedpatterns = null;
            using (Stream extractionPatternsStream = extractionPatternsPart.GetStream(FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader reader = new BinaryReader(extractionPatternsStream))
                {
                    int extractionPatternCount = reader.ReadInt32();
                    // A negative count is rejected rather than silently producing an empty list.
                    if (extractionPatternCount < 0)
                    {
                        throw new System.IO.InvalidDataException("Invalid extraction pattern count in knowledge base file");
                    }
                    extractedpatterns = new List<IExtractionPattern>();
                    for (int idx = 0; idx < extractionPatternCount; ++idx)
                    {
                        // kbMethod must consume exactly the bytes pattern.Save wrote, since the
                        // next pattern is read from the reader's position.
                        IExtractionPattern pattern = kbMethod.LoadExtractionPattern(reader, _extractionPatternStorageVersion);

                        // set the KB Id
                        // method in knowledge base method should not care about it and should consider it consumed already.
                        
                        pattern.KBID = kbid;

                        extractedpatterns.Add(pattern);
                    }
                }
            }

            // Merging happens once, after the part stream is closed. If any pattern fails to load,
            // the exception leaves before anything is merged.
            kbMethod.MergeExtractionPatterns(extractedpatterns, fieldIDMapping);
        }

        private void LoadMethodProperties(Package package, IKnowledgeBaseMethod kbMethod)
        {

            // The method properties part is mandatory, so its absence is reported as an invalid
            // knowledge base file.
            PackagePart methodPropertiesPart = OpenPackagePartFromUrl(package, MethodPropertiesURL, "application/zip");
            if (methodPropertiesPart == null)
            {
                throw new System.ArgumentException("The specified file is not a valid knowledge base file.");
            }
            // Model data is optional because CreateKnowledgeBase writes it only when the model is
            // non-empty. In that case ImportFromKnowledgeBase receives a null model stream.
            PackagePart modelDataPart = OpenPackagePartFromUrl(package, ModelDataURL, "application/zip");


            using (Stream methodPropertiesStream = methodPropertiesPart.GetStream(FileMode.Open, FileAccess.Read))
            {
                Stream modelDataStream = null;
                try
                {
                    if(modelDataPart != null)
                    {
                        modelDataStream = modelDataPart.GetStream( FileMode.Open, FileAccess.Read  );
                    }
                    kbMethod.ImportFromKnowledgeBase(methodPropertiesStream, modelDataStream );
                }
                finally
                {
                    // Disposed in finally so the model stream is released even when the import
                    // throws.
                    if (modelDataStream != null)
                    {
                        modelDataStream.Dispose();
                        modelDataStream = null;
                    }
                }
            }
        }

        private void CreateKnowledgeBase(Package package, IKnowledgeBaseMethod kbMethod)
        {
            // We buffer the general knowledge base properties (which require several properties
            // of the other components potentially). Correct initialization is therefore not possible without
            // having the statistics available 
            KnowledgeBaseStatistics kbStatistics = kbMethod.GetKBStatistics();

            // first, we store the knowledge base method (kbMethod consumes several streams - this operation therefore is 
            // blocking and takes kind of a while.)


            StoreKBMethodProperties(package, kbMethod);

            // Each count in kbStatistics is overwritten only when its part is actually written.
            // Otherwise the value from GetKBStatistics remains.
            IList<Document> trainingSnippets = kbMethod.GetTrainingSnippets();
            if (trainingSnippets != null && trainingSnippets.Count > 0)
            {
                StoreTrainingSnippets(package, trainingSnippets);
                kbStatistics.TrainingSnippetCount = trainingSnippets.Count;
            }

            IList<IExtractionPattern> extractionPatterns = kbMethod.GetExtractionPatterns();
            if (extractionPatterns != null && extractionPatterns.Count > 0)
            {
                StoreExtractionPatterns(package, extractionPatterns);
                kbStatistics.ExtractionPatternCount = extractionPatterns.Count;
            }

            // only store model if we have one
            MemoryStream ms = new MemoryStream();
            kbMethod.StoreModelData( ms );
            if (ms.Length > 0)
            {
                byte[] modelBytes = ms.ToArray();

                StoreModelData(package, modelBytes);
                kbStatistics.ModelSize = (int)(ms.Length);
            }

            // statistics must be calculated first
            StoreGeneralKBProperties(package, kbMethod, kbStatistics);
        }

        /// <summary>
        /// store general knowledge base properties, as xml. The PackagePart should be supported by the OPC framework.
        /// </summary>
        /// <param name="package"></param>
        /// <param name="kbMethod"></param>
        /// <param name="kbStatistics"></param>
        private void StoreGeneralKBProperties(Package package, IKnowledgeBaseMethod kbMethod, KnowledgeBaseStatistics kbStatistics)
        {
            // Uses the text/xml content type, unlike the binary parts.
            PackagePart properties = CreatePackagePartFromUrl(package, GeneralPropertiesURL, "text/xml");
            _GeneralKBData kbData = this.CreateKBData(kbMethod, kbStatistics);


            using (Stream partStream = properties.GetStream(FileMode.Create, FileAccess.Write))
            {
                XmlSerializer xmlProperties = this.GetGeneralKBPropertiesSerializer();
                using (StringWriter stringWriter = new StringWriter())
                {
                    // create an xml element containing the kbData and write it to
                    // the stringWriter
                    xmlProperties.Serialize(stringWriter, kbData);

                    // get a string from the stringBuilder that contains the serialized 
                    // information
                    string xmlText = stringWriter.ToString();
                    // UnicodeEncoding gives UTF-16 little-endian bytes without a byte order mark.
                    // ReadXmlFromStream decodes with the same encoding, so both must change
                    // together.
                    UnicodeEncoding encoding = new UnicodeEncoding();

                    // encode the information, get binary stuff back...
                    byte[] encodedBytes = encoding.GetBytes(xmlText);
                    partStream.Write(encodedBytes, 0, encodedBytes.Length);
                }
            }
        }

        private _GeneralKBData CreateKBData(IKnowledgeBaseMethod kbMethod, KnowledgeBaseStatistics kbStatistics)
        {
            _GeneralKBData generalData = new _GeneralKBData();

            // statistics (we pass this as a param)
            generalData.AverageConflictLevel = kbStatistics.AverageConflictLevel;
            generalData.ExtractionPatternCount = kbStatistics.ExtractionPatternCount;
            generalData.IsTrained = kbStatistics.IsTrained;
            generalData.ModelSize = kbStatistics.ModelSize;
            generalData.TrainingDocumentCount = kbStatistics.TrainingDocumentCount;
            generalData.TrainingSnippetCount = kbStatistics.TrainingSnippetCount;

            generalData.DateCreated = _dateCreated;
            // The storage version comes from the method, not the container; loading hands it back
            // to LoadExtractionPattern.
            generalData.ExtractionPatternStorageVersion = kbMethod.ExtractionPatternStorageVersion;
            generalData.KBDescription = _kbDescription;
            generalData.KBDisplayName = _kbDisplayName;

            generalData.KBMajorVersion = _kbMajorVersion;
            generalData.KBMinorVersion = _kbMinorVersion;
            generalData.KBVersion = _kbVersion;
            generalData.KBGuid = _kbGuid;

            generalData.KnowledgeBaseMethodType = (int)kbMethod.MethodType;
            generalData.MethodDisplayName = kbMethod.DisplayName;
            generalData.MethodName = kbMethod.MethodName;

            generalData.HasSubfields = kbMethod.HasSubfields;
            // Stores the method's list reference as is; a null list is replaced by an empty one
            // when loading.
            generalData.KBSubfields = kbMethod.KBSubfields;

            return generalData;
        }

        private PackagePart CreatePackagePartFromUrl(Package package, string packageURL, string contentType)
        {
            Uri partUri = new Uri(packageURL, UriKind.Relative);
            // Package.CreatePart throws if the URI already exists in the package, so each part can
            // be created only once per package.
            return package.CreatePart(partUri, contentType, CompressionOption.Normal);
        }

        /// <summary>
        /// Looks a part up by URI only; the contentType argument is not compared. Returns null when
        /// the part is absent, which each caller treats as optional or as an error.
        /// </summary>
        private PackagePart OpenPackagePartFromUrl(Package package, string packageURL, string contentType)
        {
            Uri partUri = new Uri(packageURL, UriKind.Relative);

            PackagePart result = null;
            
            if (package.PartExists(partUri))
            {
                result = package.GetPart(partUri);
            }

            return result;
        }

        /// <summary>
        /// Same lookup without a content type; used for the general properties part.
        /// </summary>
        private PackagePart OpenPackagePartFromUrl(Package package, string packageURL)
        {
            Uri partUri = new Uri(packageURL, UriKind.Relative);

            if (!package.PartExists(partUri))
            {
                return null;
            }

            return package.GetPart(partUri);
        }

        /// <summary>
        /// storing model data almost like a "transparent" operation - note that no xml is used, no translation workas needed.
        /// </summary>
        /// <param name="package"></param>
        /// <param name="modelBytes"></param>
        private void StoreModelData(Package package, byte[] modelBytes)
        {
            PackagePart modelDataPart = CreatePackagePartFromUrl(package, ModelDataURL, "application/zip");
            using (Stream partStream = modelDataPart.GetStream(FileMode.Create, FileAccess.Write))
            {
                using (BinaryWriter writer = new BinaryWriter(partStream))
                {
                    // BinaryWriter.Write of a byte array writes the raw bytes with no length
                    // prefix, so the part holds exactly what StoreModelData produced.
                    writer.Write(modelBytes);
                }
            }
        }

        private void StoreExtractionPatterns(Package package, IList<IExtractionPattern> extractionPatterns)
        {
            PackagePart extractionPatternPart = CreatePackagePartFromUrl(package, ExtractionPatternURL, "application/zip");

            using (Stream partStream = extractionPatternPart.GetStream(FileMode.Create, FileAccess.Write))
            {
                using (BinaryWriter writer = new BinaryWriter(partStream))
                {
                    // write the number of extraction patterns
                    int extractionPatternCount = extractionPatterns.Count;
                    // The leading count tells LoadExtractionPatterns how many times to call
                    // LoadExtractionPattern.
                    writer.Write(extractionPatternCount);
                    foreach (IExtractionPattern pattern in extractionPatterns)
                    {
                        pattern.Save(writer);
                    }
                }
            }
        }

        private void StoreTrainingSnippets(Package package, IList<Document> trainingSnippets)
        {
            PackagePart trainingSnippetsPart = CreatePackagePartFromUrl(package, TrainingSnippetsURL, "application/zip");
            using (Stream partStream = trainingSnippetsPart.GetStream(FileMode.Create, FileAccess.Write))
            {
                using (System.IO.BinaryWriter writer = new BinaryWriter(partStream))
                {
                    // write number of training snippets
                    int trainingsSnippetCount = trainingSnippets.Count;
                    writer.Write(trainingsSnippetCount);

                    foreach (Document snippet in trainingSnippets)
                    {
                        // Each Document is serialized to memory first so its byte length can be
                        // written before the data. The hash comes from
                        // DBTrainingSnippet.ComputeHash over those same bytes.
                        MemoryStream snippetStream = new MemoryStream();
                        snippet.SaveXML(snippetStream);
                        byte[] binaryData = snippetStream.ToArray();

                        int dataLength = binaryData.Length;

                        writer.Write(dataLength);
                        writer.Write(binaryData);

                        long snippetHash = DBTrainingSnippet.ComputeHash(binaryData);
                        writer.Write(snippetHash);
                    }
                }

            }
        }

        private void StoreKBMethodProperties(Package package, IKnowledgeBaseMethod kbMethod)
        {
            PackagePart methodPropertiesPart = CreatePackagePartFromUrl(package, MethodPropertiesURL, "application/zip");
            using (Stream partStream = methodPropertiesPart.GetStream(FileMode.Create, FileAccess.Write))
            {
                // The method writes its properties straight into the part stream, which is closed
                // when this block ends.
                kbMethod.StoreMethodProperties(partStream);
            }
        }

        private XmlSerializer GetGeneralKBPropertiesSerializer()
        {
            if (_generalKBPropertiesSerializer == null)
            {
                // FromTypes returns one serializer per given type; index 0 is the one for
                // _GeneralKBData.
                _generalKBPropertiesSerializer = XmlSerializer.FromTypes(new Type[] { typeof(_GeneralKBData) })[0];
            }

            return _generalKBPropertiesSerializer;
        }

        private void LoadKnowledgeBaseStatistics(Package package)
        {
            // LoadGeneralKBProperties also fills the private metadata fields as a side effect, so
            // constructing an instance populates every getter.
            _kbStatistics = this.LoadGeneralKBProperties(package);
        }

        private KnowledgeBaseStatistics LoadGeneralKBProperties(Package package)
        {
            _GeneralKBData generalData;
            string xml;

            using (Stream generalPropertiesStream = this.OpenPackagePartFromUrl(package, GeneralPropertiesURL).GetStream(FileMode.Open, FileAccess.Read))
            {
                // The part is read fully into a string and closed before deserializing.
                xml = ReadXmlFromStream(generalPropertiesStream);
            }

            // Stays non-null only if the XmlTextReader constructor fails; in that case the finally
            // block disposes it.
            StringReader reader = null;
            try
            {
                XmlSerializer generalKBPropertiesSerializer = this.GetGeneralKBPropertiesSerializer();
                reader = new StringReader(xml);
                using (XmlTextReader xmlReader = new XmlTextReader(reader))
                {
                    // must not be disposed below, "using" only guarantees Dispose is called even when exception
                    // occurs. Ownership will be transfered to the XmlTextReader
                    reader = null;
                    // DTD processing is prohibited and no resolver is set, so the XML cannot pull
                    // in external content while it is parsed.
                    xmlReader.DtdProcessing = DtdProcessing.Prohibit;
                    xmlReader.XmlResolver = null;
                    generalData = (_GeneralKBData)generalKBPropertiesSerializer.Deserialize(xmlReader);
                }
            }
            finally
            {
                if (reader != null)
                {
                    reader.Dispose();
                    reader = null;
                }
            }
            KnowledgeBaseStatistics statistics = new KnowledgeBaseStatistics();
            statistics.AverageConflictLevel = generalData.AverageConflictLevel;
            statistics.ExtractionPatternCount = generalData.ExtractionPatternCount;
            statistics.IsTrained = generalData.IsTrained;
            statistics.ModelSize = generalData.ModelSize;
            statistics.TrainingDocumentCount = generalData.TrainingDocumentCount;
            statistics.TrainingSnippetCount = generalData.TrainingSnippetCount;

            _dateCreated = generalData.DateCreated;
            _hasSubfields = generalData.HasSubfields;
            _kbDescription = generalData.KBDescription;
            _kbDisplayName = generalData.KBDisplayName;
            _kbGuid = generalData.KBGuid;
            _kbVersion = generalData.KBVersion;
            _extractionPatternStorageVersion = generalData.ExtractionPatternStorageVersion;
            // The stored int is cast back to the enum without a range check.
            _kbMethodType = (KnowledgeBaseMethodType)generalData.KnowledgeBaseMethodType;
            _methodDisplayName = generalData.MethodDisplayName;
            _methodName = generalData.MethodName;

            // The list is null when the XML had no subfield element, for example when the method
            // supplied null at creation.
            if (generalData.KBSubfields != null)
            {
                _subfields = generalData.KBSubfields;
            }
            else
            {
                _subfields = new List<KBSubfield>(); // must never be null
            }

            return statistics;
        }

        /// <summary>
        /// A seekable stream is read for its full Length, which assumes it is positioned at the
        /// start. The BinaryReader is not disposed, so the caller's using block keeps ownership of
        /// the stream. A non-seekable stream is copied through memory instead.
        /// </summary>
        private static string ReadXmlFromStream(Stream stream)
        {
            byte[] content;

            // workaround because some callers pass us a subwrapper which is not seekable...
            if (stream.CanSeek)
            {
                // read in all of the bytes
                content = new BinaryReader(stream).ReadBytes((int)stream.Length);
            }
            else
            {
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    content = memoryStream.ToArray();
                }
            }

            UnicodeEncoding encoding = new UnicodeEncoding();
            return encoding.GetString(content);
        }
        #endregion
        #endregion
    }
}
