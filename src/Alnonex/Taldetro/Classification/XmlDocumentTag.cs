using System;
using System.Xml;
using System.IO;

namespace Alnonex.Taldetro.Classification
{
   /// <summary>
   /// XML document tag for volatile ST3 characterizations
   /// </summary>
   public class XmlDocumentTag : ITrainingTag
   {
      /// <summary>
      /// Attribute names
      /// </summary>
      internal const string _xmlTag = "tag";
      private const string xmlId = "id";
      private const string xmlType = "type";
      private const string xmlOffset = "offset";
      private const string xmlLength = "length";
      private const string xmlPage = "page";
      private const string xmlRevision = "rev";
      private const string xmlTop = "top";
      private const string xmlLeft = "left";
      private const string xmlWidth = "width";
      private const string xmlHeight = "height";
      private const string xmlDescription = "desc";

      /// <summary>
      ///_docTypeID contain the documet type id
      /// </summary>
      private int _docTypeID;
      /// <summary>
      /// _revisionID contain the documet Revision id
      /// </summary>
      private int _revisionID;
      /// <summary>
      /// _startOffset contain the documet StartOffset
      /// </summary>
      private int _startOffset;
      /// <summary>
      /// _textLength contain the documet TextLength
      /// </summary>
      private int _textLength;
      /// <summary>
      /// _pageIndex contain the documet Page Index
      /// </summary>
      private int _pageIndex;
      /// <summary>
      /// _top contain the documet Top
      /// </summary>
      private int _top;
      /// <summary>
      /// _left contain the documet Left
      /// </summary>
      private int _left;
      /// <summary>
      /// _width contain the documet Width
      /// </summary>
      private int _width;
      /// <summary>
      /// _height contain the documet Height
      /// </summary>
      private int _height;
      /// <summary>
      /// _description contain the documet Description
      /// </summary>
      private string _description;
      /// <summary>
      /// _tagType contain the documet Tag Type
      /// </summary>
      private XmlDocumentTagType _tagType;

      /// <summary>
      /// constructor
      /// </summary>
      public XmlDocumentTag()
      {
         // Ids, offsets and coordinates stay 0 and the description null; no range check is made
         // here, so Load can fill in any values.
         _tagType = XmlDocumentTagType.Default;
      }

      /// <summary>
      /// constructor
      /// </summary>
      /// <param name="docTypeID">document type id value</param>
      /// <param name="revisionID">revision id value</param>
      public XmlDocumentTag(int docTypeID, int revisionID)
      {
         // -1 is accepted as a document type id; only values below it are rejected.
         if (docTypeID < -1)
         {
            throw new ArgumentException("invalid value", "docTypeID");
         }
         // Revision ids must be zero or more; the RevisionID setter and Load do not check this.
         if (revisionID < 0)
         {
            throw new ArgumentException("invalid value", "revisionID");
         }
         _docTypeID = docTypeID;
         _revisionID = revisionID;
         _tagType = XmlDocumentTagType.Default;
      }

      /// <summary>
      /// constructor
      /// </summary>
      /// <param name="docTypeID">document type id value</param>
      /// <param name="revisionID">revision id value</param>
      /// <param name="tagType">Tag Type</param>
      public XmlDocumentTag(int docTypeID, int revisionID, XmlDocumentTagType tagType)
         : this(docTypeID, revisionID)
      {
         _tagType = tagType;
      }

      /// <summary>
      /// constructor
      /// </summary>
      /// <param name="docTypeID">document type id value</param>
      /// <param name="startOffset">start off text offset value</param>
      /// <param name="textLength">text length</param>
      /// <param name="pageIndex">index of targeted page</param>
      /// <param name="revisionID">revision id value</param>
      public XmlDocumentTag(int docTypeID, int startOffset, int textLength, int pageIndex, int revisionID)
         : this(docTypeID, revisionID)
      {
         _startOffset = startOffset;
         _textLength = textLength;
         _pageIndex = pageIndex;
         // Offset, length and page are stored without range checks.
         _tagType = XmlDocumentTagType.Text;
      }

      /// <summary>
      /// constructor
      /// </summary>
      /// <param name="docTypeID">document type id value</param>
      /// <param name="top">vertical top coordination</param>
      /// <param name="left">horizontal left coordination</param>
      /// <param name="width">width</param>
      /// <param name="height">height</param>
      /// <param name="pageIndex">index of targeted page</param>
      /// <param name="revisionID">revision id value</param>
      public XmlDocumentTag(int docTypeID, int top, int left, int width, int height, int pageIndex, int revisionID)
         : this(docTypeID, top, left, width, height, pageIndex, revisionID, null)
      {
      }

      /// <summary>
      /// constructor
      /// </summary>
      /// <param name="docTypeID">document type id value</param>
      /// <param name="top">vertical top coordination</param>
      /// <param name="left">horizontal left coordination</param>
      /// <param name="width">width</param>
      /// <param name="height">height</param>
      /// <param name="pageIndex">index of targeted page</param>
      /// <param name="revisionID">revision id value</param>
      /// <param name="description">description</param>
      public XmlDocumentTag(int docTypeID, int top, int left, int width, int height, int pageIndex, int revisionID, string description)
         : this(docTypeID, revisionID)
      {
         _top = top;
         _left = left;
         _width = width;
         _height = height;
         _pageIndex = pageIndex;
         _tagType = XmlDocumentTagType.Image;
         _description = description;
      }

      /// <summary>
      /// Create a copy of this document tag.
      /// </summary>
      /// <returns>new document tag, with same properties as current</returns>
      public ITrainingTag Copy()
      {
         // The default branch also takes tag types cast from undefined integers in Load; such
         // copies keep only the ids and become Default tags.
         switch (_tagType)
         {
            default:
               return new XmlDocumentTag(_docTypeID, RevisionID);
            case XmlDocumentTagType.Text:
               return new XmlDocumentTag(_docTypeID, _startOffset, _textLength, _pageIndex, _revisionID);
            case XmlDocumentTagType.Image:
               // assume that default tags are image tags too
               if (_top == 0 && _left == 0 && _width == 0 && _height == 0)
               {
                  // An image tag with an all-zero box is copied without its page index and
                  // description, matching what Save writes for it.
                  return new XmlDocumentTag(_docTypeID, RevisionID) { TagType = XmlDocumentTagType.Image };
               }
               else
               {
                  return new XmlDocumentTag(_docTypeID, _top, _left, _width, _height, _pageIndex, RevisionID, _description);
               }
         }
      }

      /// <summary>
      /// Create a default XmlDocumentTag, e.g. not image or text based.
      /// </summary>
      /// <param name="documentTypeID">type of document to classify</param>
      /// <param name="revisionID">document revision identifier</param>
      /// <returns>the document tag</returns>
      public ITrainingTag CreateDefault(int documentTypeID, int revisionID)
      {
         // Ignores this instance's state; only the two ids are used.
         return new XmlDocumentTag(documentTypeID, revisionID);
      }

      /// <summary>
      /// Create a copy of this document tag with the given docTypeID and revisionID
      /// </summary>
      /// <returns>new document tag, with same properties as current</returns>
      public XmlDocumentTag Copy(int docTypeID, int revisionID)
      {
         // Same rules as Copy(), but the new ids go through the constructor checks, so a docTypeID
         // below -1 or a negative revisionID throws ArgumentException.
         switch (_tagType)
         {
            default:
               return new XmlDocumentTag(docTypeID, revisionID, XmlDocumentTagType.Default);
            case XmlDocumentTagType.Text:
               return new XmlDocumentTag(docTypeID, _startOffset, _textLength, _pageIndex, revisionID);
            case XmlDocumentTagType.Image:
               // assume that default tags are image tags too
               if (_top == 0 && _left == 0 && _width == 0 && _height == 0)
               {
                  return new XmlDocumentTag(docTypeID, revisionID, XmlDocumentTagType.Image);
               }
               else
               {
                  return new XmlDocumentTag(docTypeID, _top, _left, _width, _height, _pageIndex, revisionID, _description);
               }
         }
      }

      #region Properties

      /// <summary>
      /// ID of document type in tag
      /// </summary>
      public int DocumentTypeID
      {
         get { return _docTypeID; }
      }

      /// <summary>
      /// index of page
      /// </summary>
      public int PageIndex
      {
         get { return _pageIndex; }
      }

      /// <summary>
      /// id of document type revision
      /// </summary>
      public int RevisionID
      {
         get { return _revisionID; }
         // Unlike the constructors, the setter accepts negative values.
         set { _revisionID = value; }
      }

      /// <summary>
      /// start offset for presumably valid text fragment
      /// </summary>
      public int StartOffset
      {
         get { return _startOffset; }
         set { _startOffset = value; }
      }

      /// <summary>
      /// length of presumably valid text fragment
      /// </summary>
      public int TextLength
      {
         get { return _textLength; }
         set { _textLength = value; }
      }

      /// <summary>
      /// vertical top coordination of presumably valid image fragment
      /// </summary>
      public int Top
      {
         get { return _top; }
         set { _top = value; }
      }

      /// <summary>
      /// horizontal left coordination of presumably valid image fragment
      /// </summary>
      public int Left
      {
         get { return _left; }
         set { _left = value; }
      }

      /// <summary>
      /// width of presumably valid image fragment
      /// </summary>
      public int Width
      {
         get { return _width; }
         set { _width = value; }
      }

      /// <summary>
      /// height of presumably valid image fragment
      /// </summary>
      public int Height
      {
         get { return _height; }
         set { _height = value; }
      }

      /// <summary>
      /// description for presumably valid image fragment
      /// </summary>
      public string Description
      {
         get { return _description; }
         set { _description = value; }
      }

      /// <summary>
      /// Type of Document Tag
      /// </summary>
      public XmlDocumentTagType TagType
      {
         get { return _tagType; }
         set { _tagType = value; }
      }

      /// <summary>
      /// Default format for document streams. 
      /// Each document tag and classifier (inlcuding its sub classifiers) should 
      /// choose an appropriate stream type according to the documents it can handle.
      /// </summary>
      public StreamFormat DefaultStreamFormat
      {
         get
         {
            // Always XML for this tag, whatever its TagType.
            return StreamFormat.StreamFormatXML;
         }
      }
      #endregion Properties


      #region IDocumentTag implementation

      /// <summary>
      /// write this instance to XML
      /// </summary>
      /// <param name="writer">The XMLTextWriter to write to</param>
      public void Save(XmlTextWriter writer)
      {
         if (writer == null)
         {
            throw new ArgumentNullException("writer");
         }

         // Writes a single empty element; id comes first and rev last, and all values are
         // attributes.
         writer.WriteStartElement(_xmlTag);
         writer.WriteAttributeString(xmlId, _docTypeID.ToString());
         // Stored as the enum's integer value; Load casts it back without checking it is defined.
         writer.WriteAttributeString(xmlType, ((int)_tagType).ToString());
         // An undefined tag type matches no case, so only id, type and rev are written.
         switch (TagType)
         {
            case XmlDocumentTagType.Text:
               writer.WriteAttributeString(xmlOffset, _startOffset.ToString());
               writer.WriteAttributeString(xmlLength, _textLength.ToString());
               writer.WriteAttributeString(xmlPage, _pageIndex.ToString());
               break;
            // By default we assume image
            case XmlDocumentTagType.Default:
            case XmlDocumentTagType.Image:
               // With an all-zero box no coordinates, page or description are written, so a page
               // index on such a tag is lost when it is loaded again.
               if (_top != 0 || _left != 0 || _width != 0 || _height != 0)
               {
                  writer.WriteAttributeString(xmlTop, _top.ToString());
                  writer.WriteAttributeString(xmlLeft, _left.ToString());
                  writer.WriteAttributeString(xmlWidth, _width.ToString());
                  writer.WriteAttributeString(xmlHeight, _height.ToString());
                  writer.WriteAttributeString(xmlPage, _pageIndex.ToString());

                  // An empty description is omitted, so it comes back as whatever the loading
                  // instance already held (null on a new instance).
                  if (!string.IsNullOrEmpty(_description))
                  {
                     writer.WriteAttributeString(xmlDescription, _description);
                  }
               }
               break;
         }
         writer.WriteAttributeString(xmlRevision, _revisionID.ToString());
         writer.WriteEndElement();
      }

      /// <summary>
      /// read this instance from XML document tag elem
      /// </summary>
      /// <param name="reader">XmlTextReader with xmlPointText element as current element</param>
      public void Load(XmlTextReader reader)
      {
         if (reader == null)
         {
            throw new ArgumentNullException("reader");
         }

         // get document type id
         bool ret;
         int intval;
         bool bTagTypeAvailable = false;
         bool bImageIndicatorFound = false;

         // Unknown attributes are ignored, and fields whose attribute is absent keep their current
         // values, so loading into a used instance can mix old and new data. When attributes
         // exist, the reader is left on the last one, not on the element.
         for (ret = reader.MoveToFirstAttribute();
              ret == true;
              ret = reader.MoveToNextAttribute())
         {
            switch (reader.Name)
            {
               case xmlId:
                  // TryParse sets the field to 0 before the throw, and fields read earlier in the
                  // loop are already assigned, so a failed Load leaves the instance partly
                  // changed.
                  if (!int.TryParse(reader.Value, out _docTypeID))
                  {
                     throw new InvalidDataException("Invalid xml id attribute");
                  }
                  break;
               case xmlType:
                  if (!int.TryParse(reader.Value, out intval))
                  {
                     throw new InvalidDataException("invalid xml type attribute");
                  }
                  // No check against the defined enum values is made here.
                  _tagType = (XmlDocumentTagType)intval;
                  bTagTypeAvailable = true;
                  break;
               case xmlOffset:
                  if (!int.TryParse(reader.Value, out _startOffset))
                  {
                     throw new InvalidDataException("Invalid xml offset attribute");
                  }
                  // Set by the text attributes offset and length; it is used below to infer a text
                  // tag when no type attribute is present.
                  bImageIndicatorFound = true;
                  break;
               case xmlLength:
                  if (!int.TryParse(reader.Value, out _textLength))
                  {
                     throw new InvalidDataException("Invalid xml length attribute");
                  }
                  bImageIndicatorFound = true;
                  break;
               case xmlPage:
                  if (!int.TryParse(reader.Value, out _pageIndex))
                  {
                     throw new InvalidDataException("Invalid xml page attribute");
                  }
                  break;
               case xmlRevision:
                  if (!int.TryParse(reader.Value, out _revisionID))
                  {
                     throw new InvalidDataException("Invalid xml rev attribute");
                  }
                  break;

               // Bad coordinate values fall back to 0 instead of throwing, unlike id, type,
               // offset, length, page and rev.
               case xmlTop:
                  if (!int.TryParse(reader.Value, out _top))
                  {
                     _top = 0;
                  }
                  break;
               case xmlLeft:
                  if (!int.TryParse(reader.Value, out _left))
                  {
                     _left = 0;
                  }
                  break;
               case xmlHeight:
                  if (!int.TryParse(reader.Value, out _height))
                  {
                     _height = 0;
                  }
                  break;
               case xmlWidth:
                  if (!int.TryParse(reader.Value, out _width))
                  {
                     _width = 0;
                  }
                  break;

               case xmlDescription:
                  _description = reader.Value;
                  break;
            }
         }

         // The tag type is inferred only when the type attribute is absent. Example: id="3"
         // offset="10" length="5" rev="1" gives a Text tag. With length="-1", or without offset
         // and length, the type stays as it was before loading (Default on a new instance).
         if (!bTagTypeAvailable)
         {
            if ((bImageIndicatorFound) && (_textLength != -1))
            {
               _tagType = XmlDocumentTagType.Text;
            }
         }
      }

      /// <summary>
      /// Create a document that is adapted to the document tag
      /// </summary>
      /// <param name="originalDocument">The original document</param>
      /// <returns>the training document</returns>
      public Document GetTrainingDocumentFromTag(Document originalDocument)
      {
         // This function is no longer supported
         throw new NotSupportedException();
      }

      #endregion IDocumentTag implementation
   }
}
