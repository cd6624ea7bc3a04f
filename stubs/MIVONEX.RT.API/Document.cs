// Stand-in for the MIVONEX RT platform's document model (MIVONEX.RT.API.Document): documents, child documents,
// pages, media, custom values, extensions (kept as JSON), index fields, tables and document types, all in memory.
// Written from the callers in this tree only.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using MIVONEX.Common.DTO;
using MIVONEX.Common.DTO.Document;
using Newtonsoft.Json;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("MIVONEX.RT.Host")]

namespace MIVONEX.RT.API.Document
{
    /// <summary>Base of the extension records that documents and pages carry.</summary>
    public class MIVONEXExtensionBase
    {
    }

    public class MIVONEXCustomValue
    {
        internal MIVONEXCustomValue(string key, string value) { Key = key; Value = value; }
        public string Key { get; }
        public string Value { get; internal set; }
    }

    /// <summary>What documents and pages share: custom values and extensions (one per type, stored as JSON).</summary>
    public abstract class MIVONEXCustomValueHolder
    {
        private readonly List<MIVONEXCustomValue> _customValues = new List<MIVONEXCustomValue>();
        internal readonly Dictionary<string, string> Extensions = new Dictionary<string, string>();

        /// <summary>Given by the platform; the host sets the stored one when it loads a document.</summary>
        public Guid ID { get; internal set; } = Guid.NewGuid();

        public IEnumerable<MIVONEXCustomValue> CustomValues => _customValues.AsReadOnly();

        public void AddCustomValue(string key, string value) { AddCustomValue(key, value, false); }

        /// <param name="isSystemValue">Kept by the platform for its own use; the stand-in stores every value alike.</param>
        public void AddCustomValue(string key, string value, bool isSystemValue)
        {
            var existing = _customValues.FirstOrDefault(cv => cv.Key == key);
            if (existing != null) existing.Value = value;
            else _customValues.Add(new MIVONEXCustomValue(key, value));
        }

        public string LoadCustomValue(string key) => _customValues.FirstOrDefault(cv => cv.Key == key)?.Value;

        public void RemoveCustomValue(string key) { _customValues.RemoveAll(cv => cv.Key == key); }

        public bool HasExtensionData<T>() where T : MIVONEXExtensionBase => Extensions.ContainsKey(typeof(T).FullName);

        public T GetExtensionData<T>() where T : MIVONEXExtensionBase
        {
            string json;
            return Extensions.TryGetValue(typeof(T).FullName, out json) ? JsonConvert.DeserializeObject<T>(json) : null;
        }

        public void SetExtensionData<T>(T extension) where T : MIVONEXExtensionBase
        {
            Extensions[typeof(T).FullName] = JsonConvert.SerializeObject(extension);
        }

        internal void CopyValuesTo(MIVONEXCustomValueHolder target)
        {
            foreach (var cv in _customValues) target.AddCustomValue(cv.Key, cv.Value);
            foreach (var ext in Extensions) target.Extensions[ext.Key] = ext.Value;
        }
    }

    public class MIVONEXDocument : MIVONEXCustomValueHolder
    {
        private readonly List<MIVONEXDocument> _children = new List<MIVONEXDocument>();
        private readonly List<MIVONEXPage> _pages = new List<MIVONEXPage>();
        private readonly List<MIVONEXMedia> _media = new List<MIVONEXMedia>();
        private readonly List<MIVONEXField> _indexFields = new List<MIVONEXField>();
        private readonly List<MIVONEXTable> _tables = new List<MIVONEXTable>();

        /// <summary>Where <see cref="Save"/> keeps documents: one JSON file per document.</summary>
        public static string StorageFolder { get; set; } = Path.Combine(Path.GetTempPath(), "MIVONEX.RT.Store");

        public MIVONEXDocument() { }

        /// <summary>The root document of a work item.</summary>
        public MIVONEXDocument(DtoWorkItemData workItem) { WorkItem = workItem; }

        public string Name { get; set; }
        public string DocumentType { get; private set; }
        public DtoWorkItemData WorkItem { get; }
        public MIVONEXDocument ParentDocument { get; private set; }
        public IList<MIVONEXDocument> ChildDocuments => _children.AsReadOnly();
        public IList<MIVONEXPage> Pages => _pages.AsReadOnly();
        public IEnumerable<MIVONEXMedia> Media => _media.AsReadOnly();
        public IEnumerable<MIVONEXField> IndexFields => _indexFields.AsReadOnly();
        public IEnumerable<MIVONEXTable> Tables => _tables.AsReadOnly();

        public MIVONEXDocument AppendChild(MIVONEXDocument child)
        {
            InsertChildDocument(child, _children.Count);
            return child;
        }

        public void InsertChildDocument(MIVONEXDocument child, int index)
        {
            child.ParentDocument?._children.Remove(child);
            child.ParentDocument = this;
            _children.Insert(Math.Max(0, Math.Min(index, _children.Count)), child);
        }

        public void DeleteChildDocument(MIVONEXDocument child)
        {
            if (_children.Remove(child)) child.ParentDocument = null;
        }

        public void AppendPage(MIVONEXPage page) { page.MoveTo(this, _pages.Count); }

        internal void InsertPage(MIVONEXPage page, int index) { _pages.Insert(Math.Max(0, Math.Min(index, _pages.Count)), page); }

        internal void RemovePage(MIVONEXPage page) { _pages.Remove(page); }

        public void AppendMedia(MIVONEXMedia media)
        {
            if (!_media.Contains(media)) _media.Add(media);
        }

        /// <summary>Gives the document the type's index fields and tables.</summary>
        public void Initialize(MIVONEXDocumentType documentType)
        {
            DocumentType = documentType.Name;
            _indexFields.Clear();
            _indexFields.AddRange(documentType.Fields.Select(f => new MIVONEXField(f.Key, f.Value)));
            _tables.Clear();
            _tables.AddRange(documentType.Tables.Select(t => new MIVONEXTable(t.Key, t.Value)));
        }

        public void Initialize(string documentTypeName) { Initialize(MIVONEXDocumentType.Load(documentTypeName, 0)); }

        /// <param name="keepValues">Fields of the same name in the new type keep their values.</param>
        public void ChangeDocumentType(string documentTypeName, bool keepValues)
        {
            var oldFields = _indexFields.ToList();
            Initialize(documentTypeName);
            if (!keepValues) return;
            foreach (var field in _indexFields)
            {
                var old = oldFields.FirstOrDefault(f => f.FieldName == field.FieldName);
                if (old == null) continue;
                field.FieldValue.SetText(old.FieldValue.GetText());
                field.Confidence = old.Confidence;
                field.IsValid = old.IsValid;
            }
        }

        /// <summary>The current field values become the values the capture delivered.</summary>
        public void AssignFieldValueAsCapturedValue()
        {
            foreach (var field in _indexFields) field.SetCapturedValue(field.FieldValue.GetText());
        }

        /// <summary>Keeps the document (with its child documents) as JSON in <see cref="StorageFolder"/>.</summary>
        public void Save()
        {
            Directory.CreateDirectory(StorageFolder);
            File.WriteAllText(Path.Combine(StorageFolder, ID + ".json"), MIVONEX.RT.API.Utils.DocumentJsonWriter.Write(this));
        }
    }

    public class MIVONEXPage : MIVONEXCustomValueHolder
    {
        private readonly List<MIVONEXMedia> _media = new List<MIVONEXMedia>();
        private readonly Dictionary<Guid, MIVONEXPageLocation> _locations = new Dictionary<Guid, MIVONEXPageLocation>();

        public int PageIndex => OwnerDocument == null ? -1 : OwnerDocument.Pages.IndexOf(this);
        public bool IsVisibile { get; set; } = true;
        public DtoPageFlags PageFlags { get; set; }
        public MIVONEXDocument OwnerDocument { get; private set; }
        public MIVONEXMedia DefaultMedia { get; private set; }
        public ICollection<MIVONEXMedia> Media => _media.AsReadOnly();

        public void AppendMedia(MIVONEXMedia media, MIVONEXImageBasedPageLocation location, bool isPrimary)
        {
            _media.Add(media);
            location.Media = media;
            _locations[media.ID] = location;
            if (isPrimary || DefaultMedia == null) DefaultMedia = media;
        }

        public MIVONEXPageLocation GetMediaLocation(MIVONEXMedia media)
        {
            MIVONEXPageLocation location;
            return media != null && _locations.TryGetValue(media.ID, out location) ? location : null;
        }

        public MIVONEXPageLocation GetMediaLocationByName(string mediaName) => GetMediaLocation(_media.FirstOrDefault(m => m.Name == mediaName));

        /// <summary>A new page, not yet in a document, with the same values and extensions.</summary>
        /// <param name="withMedia">The copy shows the same media at the same locations.</param>
        public MIVONEXPage Copy(bool withMedia)
        {
            var copy = new MIVONEXPage { IsVisibile = IsVisibile, PageFlags = PageFlags };
            CopyValuesTo(copy);
            if (withMedia)
            {
                foreach (var media in _media)
                {
                    var location = (MIVONEXImageBasedPageLocation)_locations[media.ID];
                    copy.AppendMedia(media, new MIVONEXImageBasedPageLocation(media.ID, location.MediaFrameIndex, location.XRes, location.YRes, location.Width, location.Height), media == DefaultMedia);
                }
            }
            return copy;
        }

        public MIVONEXPage MoveTo(MIVONEXDocument targetDocument, int index)
        {
            OwnerDocument?.RemovePage(this);
            OwnerDocument = targetDocument;
            targetDocument.InsertPage(this, index);
            return this;
        }
    }

    public class MIVONEXMedia
    {
        private byte[] _content;
        private Stream _source;

        private MIVONEXMedia(string name, string extension, DtoMediaType mediaType)
        {
            Name = name;
            Extension = extension;
            MediaType = mediaType;
        }

        public Guid ID { get; } = Guid.NewGuid();
        public string Name { get; }
        public string Extension { get; }
        public DtoMediaType MediaType { get; }

        /// <summary>The content, read from its start.</summary>
        public Stream MediaStream
        {
            get
            {
                if (_source == null) return new MemoryStream(_content, false);
                _source.Position = 0;
                return _source;
            }
        }

        /// <summary>The media types the platform knows.</summary>
        public static IEnumerable<DtoMediaType> AvailableMediaTypes { get; } = new[]
        {
            new DtoMediaType { MediaTypeID = 1, MediaTypeName = "Tiff", MediaTypeMimeType = "image/tiff", IsSystemMediaType = true },
            new DtoMediaType { MediaTypeID = 2, MediaTypeName = "PDF", MediaTypeMimeType = "application/pdf", IsSystemMediaType = true },
            new DtoMediaType { MediaTypeID = 3, MediaTypeName = "Jpg", MediaTypeMimeType = "image/jpeg", IsSystemMediaType = true },
            new DtoMediaType { MediaTypeID = 4, MediaTypeName = "Text", MediaTypeMimeType = "text/plain", IsSystemMediaType = true },
            new DtoMediaType { MediaTypeID = 5, MediaTypeName = "UnknownBinaryFile", MediaTypeMimeType = "application/octet-stream", IsSystemMediaType = true },
        };

        /// <summary>A media holding a copy of the file.</summary>
        /// <param name="isReference">Callers all pass false; the stand-in always copies the file.</param>
        public static MIVONEXMedia Initialize(string name, DtoMediaType mediaType, string filePath, bool isReference)
        {
            return new MIVONEXMedia(name, Path.GetExtension(filePath), mediaType) { _content = File.ReadAllBytes(filePath) };
        }

        /// <summary>A media holding a copy of the stream from its current position.</summary>
        public static MIVONEXMedia Initialize(string name, string extension, DtoMediaType mediaType, Stream content)
        {
            var copy = new MemoryStream();
            content.CopyTo(copy);
            return new MIVONEXMedia(name, extension, mediaType) { _content = copy.ToArray() };
        }

        internal static MIVONEXMedia FromStream(string name, string extension, DtoMediaType mediaType, Stream source, bool copy)
        {
            if (!copy) return new MIVONEXMedia(name, extension, mediaType) { _source = source };
            source.Position = 0;
            return Initialize(name, extension, mediaType, source);
        }
    }

    /// <summary>Builds a media step by step.</summary>
    public class MIVONEXMediaBuilder
    {
        private string _name, _extension;
        private DtoMediaType _mediaType;
        private Stream _stream;
        private bool _copy;

        public MIVONEXMediaBuilder CreateMedia(string name, string extension, DtoMediaType mediaType)
        {
            _name = name;
            _extension = extension;
            _mediaType = mediaType;
            return this;
        }

        public MIVONEXMediaBuilder WithStream(Stream stream) { _stream = stream; return this; }

        /// <summary>The media keeps a copy of the stream instead of the stream itself.</summary>
        public MIVONEXMediaBuilder UseCopyOfStream() { _copy = true; return this; }

        public MIVONEXMedia Finish() => MIVONEXMedia.FromStream(_name, _extension, _mediaType, _stream, _copy);
    }

    /// <summary>Where a page is found in one of its media.</summary>
    public class MIVONEXPageLocation
    {
        protected MIVONEXPageLocation(Guid mediaId) { MediaId = mediaId; }
        public Guid MediaId { get; }
        public MIVONEXMedia Media { get; internal set; }
    }

    /// <summary>A page that is one frame of an image media.</summary>
    public class MIVONEXImageBasedPageLocation : MIVONEXPageLocation
    {
        public MIVONEXImageBasedPageLocation(Guid mediaId, int frameIndex, double dpiX, double dpiY, int width, int height) : base(mediaId)
        {
            MediaFrameIndex = frameIndex;
            XRes = dpiX;
            YRes = dpiY;
            Width = width;
            Height = height;
        }

        public int MediaFrameIndex { get; }
        public double XRes { get; set; }
        public double YRes { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class MIVONEXRectangle
    {
        public int Left { get; private set; }
        public int Top { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }

        public static MIVONEXRectangle Create(int left, int top, int width, int height) => new MIVONEXRectangle { Left = left, Top = top, Width = width, Height = height };
    }

    /// <summary>An area on a frame of a media (where a field value was read).</summary>
    public class MIVONEXImageBasedLocation
    {
        public MIVONEXImageBasedLocation(Guid mediaId, int frameIndex, MIVONEXRectangle area)
        {
            MediaId = mediaId;
            MediaFrameIndex = frameIndex;
            Area = area;
        }

        public Guid MediaId { get; }
        public int MediaFrameIndex { get; }
        public MIVONEXRectangle Area { get; }
    }

    /// <summary>A typed value with its text: set as text (converted where it can be) or as a value.</summary>
    public class MIVONEXValue
    {
        private object _value;

        internal MIVONEXValue(DtoMIVONEXDataType dataType) { DataType = dataType; }

        internal DtoMIVONEXDataType DataType { get; }
        public bool IsConverted { get; private set; }

        public string GetText() => Text;
        public object Get() => _value;
        internal string Text { get; private set; }

        public void SetText(string text)
        {
            Text = text;
            _value = Convert(text, DataType);
            IsConverted = _value != null;
        }

        public void Set(double value) { Set(value, value.ToString(CultureInfo.CurrentCulture)); }
        public void Set(decimal value) { Set(value, value.ToString(CultureInfo.CurrentCulture)); }

        public void Set<T>(T value, string text)
        {
            _value = value;
            Text = text;
            IsConverted = true;
        }

        private static object Convert(string text, DtoMIVONEXDataType dataType)
        {
            if (text == null) return null;
            var culture = CultureInfo.InvariantCulture;
            try
            {
                switch (dataType)
                {
                    case DtoMIVONEXDataType.String: return text;
                    case DtoMIVONEXDataType.Boolean: return bool.Parse(text);
                    case DtoMIVONEXDataType.Char: return char.Parse(text);
                    case DtoMIVONEXDataType.DateTime: return DateTime.Parse(text, culture);
                    case DtoMIVONEXDataType.Decimal: return decimal.Parse(text, NumberStyles.Number, culture);
                    case DtoMIVONEXDataType.Double:
                    case DtoMIVONEXDataType.Number: return double.Parse(text, NumberStyles.Float | NumberStyles.AllowThousands, culture);
                    case DtoMIVONEXDataType.Integer: return int.Parse(text, culture);
                    case DtoMIVONEXDataType.Long: return long.Parse(text, culture);
                    case DtoMIVONEXDataType.Short: return short.Parse(text, culture);
                }
            }
            catch (FormatException) { }
            catch (OverflowException) { }
            return null;
        }
    }

    public class MIVONEXField
    {
        private string _capturedValue;

        internal MIVONEXField(string fieldName, DtoMIVONEXDataType fieldType)
        {
            FieldName = fieldName;
            FieldType = fieldType;
            FieldValue = new MIVONEXValue(fieldType);
        }

        public string FieldName { get; }
        public DtoMIVONEXDataType FieldType { get; }
        public MIVONEXValue FieldValue { get; }
        public bool IsValid { get; set; }
        public double Confidence { get; set; }
        public MIVONEXImageBasedLocation Location { get; set; }

        public string GetCapturedValue() => _capturedValue;
        public void SetCapturedValue(string capturedValue) { _capturedValue = capturedValue; }
    }

    public class MIVONEXCell
    {
        private string _capturedValue;

        internal MIVONEXCell(string columnName, DtoMIVONEXDataType cellType)
        {
            ColumnName = columnName;
            CellType = cellType;
            CellValue = new MIVONEXValue(cellType);
        }

        public string ColumnName { get; }
        public DtoMIVONEXDataType CellType { get; }
        public MIVONEXValue CellValue { get; }
        public bool IsValid { get; set; }
        public double Confidence { get; set; }

        public string GetCapturedValue() => _capturedValue;
        public void SetCapturedValue(string capturedValue) { _capturedValue = capturedValue; }
    }

    public class MIVONEXRow
    {
        internal MIVONEXRow(IEnumerable<MIVONEXCell> cells) { Cells = cells.ToList().AsReadOnly(); }
        public IEnumerable<MIVONEXCell> Cells { get; }
    }

    public class MIVONEXTable
    {
        private readonly List<MIVONEXRow> _rows = new List<MIVONEXRow>();
        private readonly IDictionary<string, DtoMIVONEXDataType> _columns;

        internal MIVONEXTable(string tableName, IDictionary<string, DtoMIVONEXDataType> columns)
        {
            TableName = tableName;
            _columns = columns;
        }

        public string TableName { get; }
        public IEnumerable<MIVONEXRow> Rows => _rows.AsReadOnly();

        /// <param name="index">Where the row goes; -1 appends it.</param>
        public MIVONEXRow InsertNewRow(int index)
        {
            var row = new MIVONEXRow(_columns.Select(c => new MIVONEXCell(c.Key, c.Value)));
            _rows.Insert(index < 0 || index > _rows.Count ? _rows.Count : index, row);
            return row;
        }
    }

    /// <summary>A document type of a process: its index fields and tables.</summary>
    public class MIVONEXDocumentType
    {
        private static readonly Dictionary<string, MIVONEXDocumentType> Registry = new Dictionary<string, MIVONEXDocumentType>();

        public MIVONEXDocumentType(string name, IDictionary<string, DtoMIVONEXDataType> fields, IDictionary<string, IDictionary<string, DtoMIVONEXDataType>> tables)
        {
            Name = name;
            Fields = new ReadOnlyDictionary<string, DtoMIVONEXDataType>(fields);
            Tables = new ReadOnlyDictionary<string, IDictionary<string, DtoMIVONEXDataType>>(tables);
        }

        public string Name { get; }
        public IReadOnlyDictionary<string, DtoMIVONEXDataType> Fields { get; }
        public IReadOnlyDictionary<string, IDictionary<string, DtoMIVONEXDataType>> Tables { get; }

        /// <summary>Makes the type known to the platform (the host does this from its configuration).</summary>
        public static void Register(MIVONEXDocumentType documentType) { lock (Registry) Registry[documentType.Name] = documentType; }

        public static MIVONEXDocumentType Load(string name, int processId)
        {
            MIVONEXDocumentType documentType = null;
            lock (Registry) if (name != null) Registry.TryGetValue(name, out documentType);
            if (documentType == null)
                throw new ArgumentException(string.Format("The document type '{0}' does not exist in process {1}.", name, processId));
            return documentType;
        }
    }
}
