namespace Alnonex.Taldetro.Classification
{
    #region Using Directives
    
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    using Alnonex.Taldetro.Classification.DocumentDLL.Properties;

    #endregion

    /// <summary>
    /// Class to hold a CSV file.
    /// </summary>
    public class CSVStreamDocumentIdentifier
    {
        /// <summary>
        /// Position of the text in the file.
        /// </summary>
        long _lineOffset;

        /// <summary>
        /// Index of line in the file.
        /// </summary>
        long _lineIndex;

        /// <summary>
        /// CSV file name.
        /// </summary>
        string _CSVFileName;

        /// <summary>
        /// Reference of given document as read in the CSV file.
        /// </summary>
        string _documentReference;

        /// <summary>
        /// Maps a CSV line to its displayed filename.
        /// For this reason, our CSV line indexes are first incremented by one and then stored to a string. 
        /// Line numbers are visible to our user (which might not be aware of zero-based enumerators). 
        /// The parameters have to match our CSVStreamProvider.GetDocumentInputStream, which returns a memory stream containing the contents of a CSV line. 
        /// Therefore the user passes a CSV linenumber and the CSV filename it is contained within, and creates a memory stream containing the contents of exactly this line.
        /// Assuming error-free parsing, reading the contents of this stream should return the file identified by the arguments.
        /// </summary>
        /// <param name="lineIndex">Index, that is 0 when file-content is read, and greater by one for each line.</param>
        /// <param name="CSVFileName">Path to the csv-file to be read.</param>
        /// <returns>Displayed filename of the CSV line.</returns>
        public static string CreateDocumentFileName(long lineIndex, string CSVFileName)
        {
            // The displayed row number is one-based, so lineIndex 0 of "orders.csv" is shown as
            // row 1 of "orders", with the path and extension dropped.
            string csvFilenameOnly = Path.GetFileNameWithoutExtension(CSVFileName);
            return string.Format(Resources.Global_CSVRow_Filename, lineIndex + 1, csvFilenameOnly);
        }

        /// <summary>
        /// Document entry constructor.
        /// </summary>
        /// <param name="lineOffset">The position of a CSV row in a file.</param>
        /// <param name="CSVFileName">CSV filename for the important document.</param>
        /// <param name="documentReference">Document reference found in the given row.</param>
        /// <param name="lineIndex">Zero-based index of the line in the file.</param>
        public CSVStreamDocumentIdentifier(long lineOffset, string CSVFileName, string documentReference, long lineIndex)
        {
            _lineOffset = lineOffset;
            _CSVFileName = CSVFileName;
            _documentReference = documentReference;
            _lineIndex = lineIndex;
        }

        /// <summary>
        /// Property for line offset.
        /// </summary>
        public long LineOffset
        {
            get
            {
                return _lineOffset;
            }
        }

        /// <summary>
        /// Property for line index.
        /// </summary>
        public long LineIndex
        {
            get
            {
                return _lineIndex;
            }
        }

        /// <summary>
        /// Property for CSV file name.
        /// </summary>
        public string CSVFileName
        {
            get
            {
                return _CSVFileName;
            }
        }

        /// <summary>
        /// Property for document reference.
        /// </summary>
        public string DocumentReference
        {
            get
            {
                return _documentReference;
            }
        }
    }

    /// <summary>
    /// Text-Stream container that reads its contents from CSV files.
    /// </summary>
    public class CSVStreamProvider : IDocumentStreamProvider
    {
        /// <summary>
        /// Default delimiter is a semi colon.
        /// </summary>
        const string DEFAULT_DELIMITER = ";";

        /// <summary>
        /// CSV file to be imported.
        /// </summary>
        private string _csvFile;

        /// <summary>
        /// True if the CSV file has a header.
        /// </summary>
        private bool _hasHeader;

        /// <summary>
        /// Encoding to be used when reading the file.
        /// </summary>
        private Encoding _encoding;

        /// <summary>
        /// Delimiter character in the file.
        /// </summary>
        private string _delimiter;

        /// <summary>
        /// Column index of the column with the expected document type.
        /// </summary>
        private int _docTypeColumnIndex;

        /// <summary>
        /// Column indices of the content to use (when there are multiple entries).
        /// </summary>
        private IEnumerable<int> _contentColumnIndices;

        /// <summary>
        /// Dictionary with the document types.
        /// </summary>
        private Dictionary<string, int> _documentTypeDictionary;

        /// <summary>
        /// Built on first use by GetCachedInvalidChars and kept for the lifetime of the process.
        /// </summary>
        private static string[] _allInvalidChars;

        /// <summary>
        /// Gets the document type name.
        /// </summary>
        /// <param name="columns">Columns from the file.</param>
        /// <param name="docTypeColumnIndex">Document type colum index in the file.</param>
        /// <returns>Trimmed document type with invalid characters removed.</returns>
        public static string GetDocumentTypeName(string[] columns, int docTypeColumnIndex)
        {
            if (columns == null)
                throw new ArgumentNullException("columns");
            
            // An index outside the row gives an empty name instead of throwing, so all short rows
            // share the empty-string type.
            if (docTypeColumnIndex < 0 || docTypeColumnIndex >= columns.Length)
                return string.Empty;

            // Trimming happens before invalid characters are removed, and the result is used as
            // the dictionary key in both CreateDocumentTypeDictionary and CreateDocumentFromLine.
            string documentTypeName = columns[docTypeColumnIndex].Trim();
            StringBuilder sanitizedTextBuilder = new StringBuilder(documentTypeName);
            string[] invalidChars = GetCachedInvalidChars();
            foreach (var invalidChar in invalidChars)
            {
                sanitizedTextBuilder.Replace(invalidChar, "");
            }

            return sanitizedTextBuilder.ToString();
        }

        /// <summary>
        /// Retrieves or creates a cached array of invalid characters, most of which are presumably unsupported as valid file name contents.
        /// </summary>
        /// <returns>Array of invalid characters as strings.</returns>
        private static string[] GetCachedInvalidChars()
        {
            if (_allInvalidChars != null)
            {
                return _allInvalidChars;
            }

            char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
            char[] invalidPathChars = Path.GetInvalidPathChars();

            // Union drops characters found in both sets, and each is turned into a string so
            // StringBuilder.Replace can delete it.
            _allInvalidChars = invalidFileNameChars.Union(invalidPathChars).Select(c => c.ToString()).ToArray();

            return _allInvalidChars;
        }

        /// <summary>
        /// Creates a document type dictionary.
        /// </summary>
        /// <param name="csvFile">Path to CSV doc.</param>
        /// <param name="hasHeader">Flag indicating if there is an header or not.</param>
        /// <param name="encoding">Encoding of the text.</param>
        /// <param name="delimiter">Delimiter character in the text.</param>
        /// <param name="docTypeColumnIndex">Document type colum index in the file.</param>
        /// <returns>self-populated dictionary consisting of a mapping between CSV Name strings and int.</returns>
        public static Dictionary<string, int> CreateDocumentTypeDictionary(string csvFile, bool hasHeader, Encoding encoding, string delimiter, int docTypeColumnIndex)
        {
            // An empty path is rejected with ArgumentNullException just like null.
            if (string.IsNullOrEmpty(csvFile))
            {
                throw new ArgumentNullException("csvFile");
            }

            if (!File.Exists(csvFile))
            {
                throw new ArgumentException(string.Format("File not found: {0}", csvFile), "csvFile");
            }

            // There is no upper bound check, so an index past every row maps all rows to the empty
            // type name.
            if (docTypeColumnIndex < 0)
            {
                throw new ArgumentException("docTypeColumnIndex must be greater of equal to zero", "docTypeColumnIndex");
            }

            var documentTypeDictionary = new Dictionary<string, int>();
            int curDesiredDocTypeId = 1;

            using (var csvReader = new TextFileReader(csvFile, encoding))
            {
                string line;
                line = csvReader.ReadLine();
                // The header is skipped only when the file has at least one line.
                if (hasHeader && line != null)
                {
                    line = csvReader.ReadLine();
                }
                while (line != null)
                {
                    string[] columns = GetColumnsFromLine(line, delimiter);
                    string documentTypeName = GetDocumentTypeName(columns, docTypeColumnIndex);
                    
                    // Ids follow the order in which each name first appears, so rows typed B, A, B
                    // give B=1 and A=2. The empty name of short rows also receives an id.
                    if (!documentTypeDictionary.ContainsKey(documentTypeName))
                    {
                        // Autogenerated document ids starting with value 1, so they are all above zero to determine non-null references
                        documentTypeDictionary.Add(documentTypeName, curDesiredDocTypeId);
                        curDesiredDocTypeId++;
                    }

                    line = csvReader.ReadLine();
                }
            }

            return documentTypeDictionary;
        }

		/// <summary>
        /// Loads csv file contents but loads only required lines.
        /// </summary>
        /// <param name="linesCount">Particular lines count.</param>
        /// <param name="csvFile">CSV file to be processed.</param>
        /// <param name="encoding">Encoding of the text.</param>
        /// <returns>Returns only particular lines count.</returns>
        public static IList<string> LoadTopLines(int linesCount, string csvFile, Encoding encoding)
        {
            var lines = new List<string>();
            using (var csvReader = new TextFileReader(csvFile, encoding))
            {
                string line = string.Empty;
                line = csvReader.ReadLine();
                // The header is not skipped here and counts toward linesCount. A count of zero or
                // less returns an empty list.
                for (int i = 0; i < linesCount && line != null; i++)
                {
                    lines.Add(line);
                    line = csvReader.ReadLine();
                }
            }

            return lines;
        }

		/// <summary>
		/// Loads csv file contents but loads only required lines.
		/// </summary>
		/// <param name="csvFile">CSV file to be processed.</param>
		/// <param name="hasHeader">Define if a csv has a header or not. </param>
		/// <param name="encoding">Encoding of the text.</param>
		/// <returns>Returns only particular lines count.</returns>
		public static IList<string> LoadAllLines(string csvFile, bool hasHeader, Encoding encoding)
		{
			var lines = new List<string>();
			using (var csvReader = new TextFileReader(csvFile, encoding))
			{
				string line = csvReader.ReadLine();
				// Unlike LoadTopLines, the header line is left out of the result.
				if (hasHeader && line != null)
				{
					line = csvReader.ReadLine();
				}
				while (line != null)
				{
					lines.Add(line);
					line = csvReader.ReadLine();
				}
			}

			return lines;
		}

		/// <summary>
		/// Parses the given CSV file.
		/// </summary>
		/// <returns>Parsed document set.</returns>
		public DocumentSet LoadDocumentSet()
        {
            DocumentSet documents = new DocumentSet();
            using (var csvFile = new TextFileReader(_csvFile, _encoding))
            {
                string line;
                // The offset is taken before each ReadLine, so it marks the start of the line that
                // is read next. GetDocumentInputStream seeks back to it later.
                long position = csvFile.Position;
                // Counts data rows only. With a header, index 0 is the second physical line.
                long lineIndex = 0;

                line = csvFile.ReadLine();
                if (_hasHeader && line != null)
                {
                    // The offset is moved past the header so the first document points at the
                    // first data row.
                    position = csvFile.Position;
                    line = csvFile.ReadLine();
                }

                while (line != null)
                {
                    Document document = CreateDocumentFromLine(line, position, lineIndex);
                    documents.AddDocument(document);
                    position = csvFile.Position;
                    line = csvFile.ReadLine();
                    lineIndex++;
                }
            }

            return documents;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "The created stream is used (and must be closed) by the caller of this function")]
        public Stream GetDocumentInputStream(object documentIdentifier)
        {
            if (documentIdentifier == null)
            {
                throw new ArgumentNullException("documentIdentifier");
            }

            // The identifier only supplies the offset. The line is always read from this
            // provider's _csvFile, not from documentEntry.CSVFileName.
            CSVStreamDocumentIdentifier documentEntry = documentIdentifier as CSVStreamDocumentIdentifier;
            string line = null;
            using (var csvFile = new TextFileReader(_csvFile, _encoding))
            {
                csvFile.Position = documentEntry.LineOffset;
                line = csvFile.ReadLine();
            }

            // A null line means the stored offset is at or past the end of the file.
            if (line == null)
            {
                throw new ArgumentOutOfRangeException("documentIdentifier", "Specified argument was out of the range of valid values (because end of CSV files was reached).");
            }

            MemoryStream documentStream = new MemoryStream();

            // Encoding.Unicode is UTF-16 LE and matches the StreamFormat given in
            // CreateDocumentFromLine. The writer is not disposed because that would close the
            // stream the caller receives.
            StreamWriter writer = new StreamWriter(documentStream, Encoding.Unicode);
            string content = GetContentFromLine(line);
            writer.Write(content);
            // Make sure all the content was written to the stream
            writer.Flush();
            // Rewind so the caller reads from the start, including the byte order mark the writer
            // emitted.
            documentStream.Position = 0;
            return documentStream;
        }

        /// <summary>
        /// Creates a document entry from a line in the CSV file.
        /// </summary>
        /// <param name="line">Line in the CSV file</param>
        /// <param name="streamOffset">Stream position of the beginning of the line.</param>
        /// <param name="lineIndex">Zero-based index of the line in the file.</param>
        /// <returns>Document for the given line.</returns>
        private Document CreateDocumentFromLine(string line, long streamOffset, long lineIndex)
        {
            string[] columns = GetColumnsFromLine (line, _delimiter);

            string docTypeString = string.Empty;
            // Zero means no document type; ids built by CreateDocumentTypeDictionary start at 1.
            int assignedDocTypeId = 0;
            if (_docTypeColumnIndex >= 0 && _docTypeColumnIndex < columns.Length)
            {
                docTypeString = GetDocumentTypeName(columns, _docTypeColumnIndex);
                if (_documentTypeDictionary != null)
                {
                    // TryGetValue leaves the id at 0 when the name is not in the dictionary.
                    _documentTypeDictionary.TryGetValue(docTypeString, out assignedDocTypeId);
                }
            }

            // docTypeString stays empty when the row has no type column.
            CSVStreamDocumentIdentifier documentIdentifier = new CSVStreamDocumentIdentifier(streamOffset, _csvFile, docTypeString, lineIndex);
            // Always use UTF-16-LE format for splits
            return new Document(documentIdentifier, this, StreamFormat.StreamFormatText_UTF16_LE)
            {
                AssignedDocumentTypeId = assignedDocTypeId
            };
        }

        /// <summary>
        /// Returns all columns within a given line.
        /// </summary>
        /// <param name="line">CSV Content line.</param>
        /// <param name="delimiter">CSV delimiting string.</param>
        /// <returns>String array of columns on this line.</returns>
        public static string[] GetColumnsFromLine(string line, string delimiter)
        {
            if (line == null)
                throw new ArgumentNullException("line");

            // StringSplitOptions.None keeps empty fields, so column indices stay aligned with
            // positions. For example "a;;b" yields three columns. Quotes are not interpreted, so a
            // delimiter inside quotes still splits.
            return line.Split(new string[] { delimiter }, StringSplitOptions.None);
        }

        /// <summary>
        /// Returns the content of given line in the CSV file.
        /// </summary>
        /// <param name="line">Text line in the CSV file.</param>
        /// <returns>Specified columns of given line in the CSV file.</returns>
        private string GetContentFromLine(string line)
        {
            string[] columns = GetColumnsFromLine(line, _delimiter);
            if (_contentColumnIndices == null)
            {
                // Without explicit indices, all non-blank columns are joined by one space: "a; ;b"
                // becomes "a b". Each column keeps its own surrounding whitespace.
                return string.Join(" ", columns.Where(col => !string.IsNullOrWhiteSpace(col)));
            }
            else
            {
                StringBuilder content = new StringBuilder();
                // Columns are appended in the order given, and a repeated index appends its column
                // again.
                foreach (int contentColumnIndex in _contentColumnIndices)
                {
                    // Indices past the end of a short row are skipped.
                    if (contentColumnIndex < columns.Length)
                    {
                        if (!string.IsNullOrWhiteSpace(columns[contentColumnIndex]))
                        {
                            content.Append(columns[contentColumnIndex]);
                            content.Append(" ");
                        }
                    }
                }

                if (content.Length > 0)
                {
                    // Removes the trailing separator: "a " and "b " become "a b". An all-blank
                    // selection stays empty.
                    content.Remove(content.Length - 1, 1);
                }

                return content.ToString();
            }
        }

        /// <summary>
        /// Uses Encoding.Default and the semicolon delimiter.
        /// </summary>
        public CSVStreamProvider(string csvFile, bool hasHeader, int docTypeColumnIndex, IEnumerable<int> contentColumnIndices, Dictionary<string, int> documentTypeDictionary) : this(csvFile, hasHeader, Encoding.Default, DEFAULT_DELIMITER, docTypeColumnIndex, contentColumnIndices, documentTypeDictionary)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="csvFile">The CSV file to read the documents from.</param>
        /// <param name="hasHeader">If true, the first line contains headers.</param>
        /// <param name="encoding">Text encoding to use to read the file.</param>
        /// <param name="delimiter">Delimiter character in the file (default to semicolon).</param>
        /// <param name="docTypeColumnIndex">Column index to read the document type from (zero based).</param>
        /// <param name="contentColumnIndices">Column indices to read the content from or null to use all available columns. If more that one column is specified it is guaranteed that the contents of the columns will be joined with a space inbetween.</param>
        /// <param name="documentTypeDictionary">Mapping of document type names to document type ids, or null.</param>
        public CSVStreamProvider(string csvFile, bool hasHeader, Encoding encoding, string delimiter, int docTypeColumnIndex, IEnumerable<int> contentColumnIndices, Dictionary<string, int> documentTypeDictionary)
        {
            if (string.IsNullOrEmpty(csvFile))
            {
                throw new ArgumentNullException("csvFile");
            }

            // Existence is checked only here. Every later call opens the file again.
            if (!File.Exists(csvFile))
            {
                throw new ArgumentException(string.Format("File not found: {0}", csvFile), "csvFile");
            }

            _csvFile = csvFile;
            _hasHeader = hasHeader;
            _encoding = encoding;
            _delimiter = delimiter;
            _docTypeColumnIndex = docTypeColumnIndex;
            _contentColumnIndices = contentColumnIndices;
            _documentTypeDictionary = documentTypeDictionary;
        }

        /// <summary>
        /// Nothing to release, because the input stream is a memory stream owned by the caller.
        /// </summary>
        public void AfterInputStreamClosed(object documentIdentifier)
        {
        }

        public Stream GetDocumentOutputStream(object documentIdentifier)
        {
            // this is not supported by CSVStreamProvider
            throw new NotImplementedException();
        }

        /// <summary>
        /// Nothing to release.
        /// </summary>
        public void AfterOutputStreamClosed(object documentIdentifier)
        {
        }
    }
}
