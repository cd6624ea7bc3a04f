using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;


namespace Alnonex.Gavia
{
    /// <summary>
    /// A base class (not abstract because we want to instantiate it in certain scenarios) for representing a single
    /// textual item, which has coordinates in the ORIGINALLY SCANNED DOCUMENT (not in the cleansed image or the preprocessed image)
    /// Note that this means that even if the item is in a vertical document it is considered to be horizontal
    /// </summary>
    public class TextItem
    {
        /// <summary>
        /// These names are shared by the reader and the writers, so renaming one makes files saved
        /// earlier load with that value left at its default.
        /// </summary>
        protected const string XML_ELEMENT_TEXT_ITEM = "Item";
        protected const string XML_ATTRIBUTE_ID      = "id";
        protected const string XML_ATTRIBUTE_TEXT    = "txt";
        protected const string XML_ATTRIBUTE_WORD_OFFSET = "offset";
        protected const string XML_ATTRIBUTE_TEXT_TYPE = "type";
        protected const string XML_ATTRIBUTE_LEFT    = "l";
        protected const string XML_ATTRIBUTE_TOP     = "t";
        protected const string XML_ATTRIBUTE_WIDTH   = "w";
        protected const string XML_ATTRIBUTE_HEIGHT = "h";
        protected const string XML_ATTRIBUTE_TEXT_LINE_INDEX = "index";

        /// <summary>
        /// Stays -1 until internalSave assigns a running ID or a stored "id" attribute is read.
        /// </summary>
        protected int _id = -1;
        protected string _text;
        protected TextType _textType;
        protected int _wordOffset;              // Document level word offset of this item
        protected Sentence _ownerSentence;      // the owner Sentence, this text item is part of
        protected TextSnippet _ownerTextSnippet;            // the owning _textSnippet
        protected int _left;                    // the left of the TextItem after skew correction, relative to the document
        protected int _top;                     // the top of the TextItem after skew correction, relative to the document
        protected int _width;                   // the width  of the TextItem after skew correction, relative to the document
        protected int _height;                  // the height of the TextItem after skew correction, relative to the document
        protected int _textLineIndex;           // the TextLine index, this TextItem belongs to
        protected bool _coveredByFormatMatch;   // flag used by instance method: Page.CoverFieldsByFormatVectorsMatch

        //Instantiate a TextItem (possibly for this client application only)
        public TextItem(string text, TextType textType, int wordOffset)
        {
            _text = text;
            _textType = textType;
            _wordOffset = wordOffset;
            _coveredByFormatMatch = false;
        }

        //Default constructor, only for deserialization
        protected TextItem()
        {
            _left = 0;
            _top = 0;
            _width = 0;
            _height = 0;
            _textLineIndex = 0;
        }

        //Load the TextItem from a DataBase
        //This constructor does not retreive the TextSnippet, to which this TextItem belongs to
        //This is to be done by the caller (parent TextSnippet)!
        internal TextItem(XmlTextReader reader, Sentence ownerSentence)
        {
            // Only the item's own fields are read here; attributes that are absent keep their
            // field defaults (0 for coordinates and line index, null text) and unknown attributes
            // are ignored.
            _ownerSentence = ownerSentence;

            // Assuming the reader points at current TextItem entry
            string OrigName = reader.Name;

            //Iterate through all the attributes               
            bool bContinue = false;
            // Attribute order in the file does not matter, because each attribute sets a separate
            // field.
            for (bContinue = reader.MoveToFirstAttribute();
                bContinue;
                bContinue = reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case XML_ATTRIBUTE_ID:
                        // ReadContentAsInt throws if the attribute is not an integer, so one bad
                        // number aborts loading the whole list.
                        _id = reader.ReadContentAsInt();
                        break;

                    case XML_ATTRIBUTE_TEXT:
                        _text = (string)reader.ReadContentAsString();
                        break;

                    case XML_ATTRIBUTE_WORD_OFFSET:
                        _wordOffset = (int)reader.ReadContentAsInt();
                        break;

                    case XML_ATTRIBUTE_TEXT_TYPE:
                        _textType = (TextType) reader.ReadContentAsInt();
                        break;

                    case XML_ATTRIBUTE_LEFT:
                        _left = reader.ReadContentAsInt();
                        break;

                    case XML_ATTRIBUTE_TOP:
                        _top = reader.ReadContentAsInt();
                        break;

                    case XML_ATTRIBUTE_WIDTH:
                        _width = reader.ReadContentAsInt();
                        break;

                    case XML_ATTRIBUTE_HEIGHT:
                        _height = reader.ReadContentAsInt();
                        break;

                    case XML_ATTRIBUTE_TEXT_LINE_INDEX:
                        _textLineIndex = reader.ReadContentAsInt();
                        break;
                }
            }

            //Hack to get the correct quote type for "
            if (_text == "\"" || _text == "“" || _text == "”") {
                // This runs after every attribute has been read, so these quote characters always
                // end up as TextType.Quote whatever the stored type says.
                _textType = TextType.Quote;
            }

            // Move back to the element node which has the attributes
            reader.MoveToElement();

            // Any text inside this element node? - then we need to endlessly loop through nodes, checking for End element...
            if (!reader.IsEmptyElement)
            {
                // The attribute loop leaves the reader on an attribute, and IsEmptyElement is only
                // meaningful once it is back on the element. Child content is skipped, not parsed.
                while (reader.Read())
                {
                    // Get node type
                    XmlNodeType nType = reader.NodeType;

                    // If we are out and element node then we are done
                    if (nType == XmlNodeType.EndElement && reader.Name == OrigName)
                    {
                        // Returns with the reader on this element's end tag, so the caller's next
                        // Read continues with the following sibling.
                        return;
                    }
                }
                //If we reach this point, then the source XML is corrupt!!!
                throw new XmlException(String.Format("Missing XML end node for node '{0}'", OrigName));
            }
        }

        /// <summary>
        /// This TextItem's ID (used only upon saving)
        /// </summary>
        public int ID { get { return _id; } set { _id = value; } }

        /// <summary>
        /// The (editable) text
        /// </summary>
        virtual public String Text { get { return _text; } }
        
        /// <summary>
        /// Can be used for debugging only!
        /// </summary>
        override public string ToString()
        {
            return _text;
        }

        /// <summary>
        /// The type of TextItem
        /// </summary>
        public TextType TextType { get { return _textType; } }

        /// <summary>
        /// Document level word offset of this item.
        /// Zero indexed
        /// </summary>
        public int WordOffset { 
            get { return _wordOffset; }
            set { _wordOffset = value; }
        }

        /// <summary>
        /// Text line index of this item.
        /// Zero indexed
        /// </summary>
        public int TextLineIndex
        {
            get { return _textLineIndex; }
            set { _textLineIndex = value; }
        }

        /// <summary>
        /// The owner Sentence (in which this TextItem lives)
        /// </summary>
        public Sentence OwnerSentence {
            get { return _ownerSentence; }
            internal set { _ownerSentence = value; } 
        }
        
        /// <summary>
        /// The owner TextSnippet (in which this TextItem lives (usually TextSnippet is referred to as DataInputSnippet))
        /// </summary>
        public TextSnippet OwnerTextSnippet
        {
            get { return _ownerTextSnippet; }
            internal set { _ownerTextSnippet = value; } 
        }
       
        /// <summary>
        /// Internal flag which is used in document processing
        /// Is used by Page::CoverFieldsByFormatVectorsMatch function and helper functions only.
        /// </summary>
		public bool CoveredByFormatMatch {
			get { return _coveredByFormatMatch; }
			set { _coveredByFormatMatch = value;}
		}

        /// <summary>
        /// The left coordinate of the TextItem (after skew correction, relative to the document) (not necessarily in the cleansed image!)
        /// </summary>
        public int Left { 
            get { return _left; }
            set { _left = value; }
        }

        /// <summary>
        /// The top coordinate of the TextItem (after skew correction, relative to the document) (not necessarily in the cleansed image!)
        /// </summary>
        public int Top {
            get { return _top; }
            set { _top = value; }
        }

        /// <summary>
        /// The width of the TextItem (after skew correction, relative to the document) (not necessarily in the cleansed image!)
        /// </summary>
        public int Width {
            get { return _width; }
            set { _width = value; }
        }

        /// <summary>
        /// The height of the TextItem (after skew correction, relative to the document) (not necessarily in the cleansed image!)
        /// </summary>
        public int Height {
            get { return _height; }
            set { _height = value; }
        }
        
        /// <summary>
        /// The absolute bottom of the TextItem (in the original document)
        /// </summary>
        public int Bottom { 
            // Exclusive edge: top 100 and height 20 give 120.
            get { return _height + _top; }
        }
        
        /// <summary>
        /// The absolute right position of the TextItem (in the original document)
        /// </summary>
        public int Right { 
            // Exclusive edge: left 30 and width 50 give 80.
            get { return _left + _width; }
        }

        /// <summary>
        /// Manual replacement of the text (e.g. for hard texts)
        /// </summary>
        /// <param name="newText">The new text</param>
        internal void ReplaceText(string newText)
        {
            _text = newText;
        }

        /// <summary>
        /// Assigns the next running ID before writing: with currentTextItemID at 5 this item gets 5
        /// and the counter becomes 6. Reference lists written later by internalSaveReference carry
        /// _id, so they only match items saved in the same pass.
        /// </summary>
        internal virtual void internalSave(XmlTextWriter writer, ref int currentTextItemID)
        {
            // This is the only index of the TextItems in the XML file
            ID = currentTextItemID++;

            //Start the <Item TextItem> tag (in the <TextItems> tag of the XML DataBase)
            // Write the single node, luckily this has no namespace
            writer.WriteStartElement(XML_ELEMENT_TEXT_ITEM);

            // Write element attributes
            writer.WriteAttributeString(XML_ATTRIBUTE_ID, _id.ToString());
            // Id, text, offset and type are always written; the type is stored as its integer
            // value, so reordering the TextType members changes what old files mean.
            writer.WriteAttributeString(XML_ATTRIBUTE_TEXT, _text);
            writer.WriteAttributeString(XML_ATTRIBUTE_WORD_OFFSET, _wordOffset.ToString());
            writer.WriteAttributeString(XML_ATTRIBUTE_TEXT_TYPE, ((int)_textType).ToString());

            // Zero coordinates are left out, and the loader defaults missing ones to 0, so the
            // round trip keeps the values.
            if (_left != 0)
            {
                writer.WriteAttributeString(XML_ATTRIBUTE_LEFT, _left.ToString());
            }

            if (_top != 0)
            {
                writer.WriteAttributeString(XML_ATTRIBUTE_TOP, _top.ToString());
            }

            if (_width != 0)
            {
                writer.WriteAttributeString(XML_ATTRIBUTE_WIDTH, _width.ToString());
            }
            if (_height != 0)
            {
                writer.WriteAttributeString(XML_ATTRIBUTE_HEIGHT, _height.ToString());
            }
            if (_textLineIndex != 0)
            {
                writer.WriteAttributeString(XML_ATTRIBUTE_TEXT_LINE_INDEX, _textLineIndex.ToString());
            }

            //Close the <Item TextItem> tag
            writer.WriteEndElement();
        }

        // Write element only into 'writer'    
        internal void internalSaveReference(XmlTextWriter writer)
        {
            //Start the <Item TextItem> tag (in the <TextItems> tag of the XML DataBase)
            // Write the single node, luckily this has no namespace
            writer.WriteStartElement(XML_ELEMENT_TEXT_ITEM);

            // Write element attributes
            writer.WriteAttributeString(XML_ATTRIBUTE_ID, _id.ToString());

            //Close the <Item TextItem> tag
            writer.WriteEndElement();
        }

        // Load by reading the reader
        internal static void internalLoadTextitemList(List<TextItem> textItemList, XmlTextReader reader, Sentence ownerSentence)
        {            
            //Parameter check
            if (reader.IsEmptyElement)
            {
                // An empty element has no items; the list is left as it is and the reader stays on
                // the start tag.
                return;
            }

            // Assuming the reader points at element
            string OrigName = reader.Name;

            // Read the element list
            while (reader.Read())
            {
                // Items are appended to the list, which is not cleared. An Item element at any
                // depth below the starting element is loaded, and other elements are passed over.
                switch (reader.NodeType)
                {

                    // If it is the tag with the 'Item' element, we are getting close
                    case XmlNodeType.Element:
                        string name = reader.Name;
                        if (name == XML_ELEMENT_TEXT_ITEM)
                        {
                            TextItem newTextItem = new TextItem(reader, ownerSentence);
                            textItemList.Add(newTextItem);
                        }
                        break;

                    // Exit if we are at this end
                    case XmlNodeType.EndElement:
                        if (reader.Name == OrigName) {
                            return;
                        }
                        break;
                }
            }

            //If we reach this point, then the source XML is corrupt!!!
            throw new XmlException(String.Format("Missing XML end node for node '{0}'", OrigName));
        }

        // Load by reading the reader. Assuming that the list is empty to start with
        internal static void internalLoadTextItemsByID(ObservableCollection<TextItem> textItems, XmlTextReader reader, Document ownerDocument)
        {
            // Record the tag name
            string OrigName = reader.Name;
            // An empty element adds nothing and leaves the reader on the start tag.
            if (!reader.IsEmptyElement)
            {
                // Read the element list
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        // If it is the tag with the 'Item' element, we are getting close
                        case XmlNodeType.Element:
                            string name = reader.Name;
                            if (name == XML_ELEMENT_TEXT_ITEM)
                            {
                                // Only the first attribute is inspected, so the id must be written
                                // first, as internalSaveReference does.
                                if (reader.MoveToFirstAttribute())
                                {
                                    if (reader.Name == XML_ATTRIBUTE_ID)
                                    {
                                        int textItemID = reader.ReadContentAsInt();
                                        // The ID is resolved against items the owner document
                                        // already holds; IDs that give null are dropped without
                                        // error.
                                        TextItem textItem = ownerDocument.GetTextItem(textItemID);
                                        if (textItem != null) {
                                            textItems.Add(textItem);
                                        }
                                    }
                                }
                            }
                            break;

                        // Exit if we are at this end
                        case XmlNodeType.EndElement:
                            if (reader.Name == OrigName) {
                                return;
                            }
                            break;
                    }
                }

                //If we reach this point, then the source XML is corrupt!!!
                throw new XmlException(String.Format("Missing XML end node for node '{0}'", OrigName));
           }
        }
    }

    /// <summary>
    /// A line of snippets on a page, saved as a TextLine element with its snippets nested in a
    /// Snippets element.
    /// </summary>
    public class TextLine : BoundingRectangle
    {

        #region constants

        private const string XML_ELEMENT_TEXTLINE = "TextLine";
        private const string XML_ELEMENT_SNIPPETS = "Snippets";

        private const string XML_ATTRIBUTE_INDEX = "index";
        private const string XML_ATTRIBUTE_LEFT = "l";
        private const string XML_ATTRIBUTE_TOP = "t";
        private const string XML_ATTRIBUTE_WIDTH = "w";
        private const string XML_ATTRIBUTE_HEIGHT = "h";

        #endregion constants

        #region member variables
        private Page _ownerPage;
        
        private ObservableCollection<TextSnippet> _snippets;
        private ReadOnlyObservableCollection<TextSnippet> _readOnlySnippets;
        private int _index;

        #endregion member variables

        #region constructors

        /// <summary>
        /// Creates the collections that the loading constructor chains to, so _snippets exists
        /// before internalLoadSnippetList fills it.
        /// </summary>
        private TextLine()
        {
            _snippets = new ObservableCollection<TextSnippet>();
            _readOnlySnippets = new ReadOnlyObservableCollection<TextSnippet>(_snippets);
        }

        public TextLine(IList<TextSnippet> snippets)
        {
            if (snippets == null)
            {
                throw new ArgumentNullException("snippets");
            }

            // The snippets are copied into a new collection, so later changes to the caller's list
            // are not seen here.
            _snippets = new ObservableCollection<TextSnippet>(snippets);
            attachSnippetsToTextLine();
            // The read-only wrapper is a live view of _snippets, so snippets added while loading
            // show up through Snippets.
            _readOnlySnippets = new ReadOnlyObservableCollection<TextSnippet>(_snippets);
        } // constructor

        #endregion constructors

        #region internal constructors

        internal TextLine(XmlTextReader reader, Page ownerPage, Dictionary<int, Word> pageWords)
            : this()
        {
            //initialize default values
            Left = 0;
            Top = 0;
            Width = 0;
            Height = 0;
            Index = 0;
            
            // Attributes that are absent keep the zero defaults set above; the save side omits
            // zero coordinates, so this matches.
            _ownerPage = ownerPage;

            // Assuming the reader points at textLine element
            bool bContinue;
            string OrigName = reader.Name;

            // Iterate through all the attributes
            for (bContinue = reader.MoveToFirstAttribute();
                bContinue;
                bContinue = reader.MoveToNextAttribute()) {
                switch (reader.Name) {
                    case XML_ATTRIBUTE_TOP:
                        _top = reader.ReadContentAsInt();
                        break;

                    case XML_ATTRIBUTE_LEFT:
                        _left = reader.ReadContentAsInt();
                        break;

                    case XML_ATTRIBUTE_WIDTH:
                        _width = reader.ReadContentAsInt();
                        break;

                    case XML_ATTRIBUTE_HEIGHT:
                        _height = reader.ReadContentAsInt();
                        break;

                    case XML_ATTRIBUTE_INDEX:
                        _index = reader.ReadContentAsInt();
                        break;
                }
            }

            // Move back to the element node which has the attributes
            reader.MoveToElement();

            // Any text inside this element node? - then we need to endlessly loop through nodes, checking for End element...
            if (!reader.IsEmptyElement)
            {
                // Only a Snippets child is parsed; other children are read past. The loop ends at
                // the first end tag carrying this element's name.
                while (reader.Read())
                {
                    // Get node type
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            string name = reader.Name;
                            if (name == XML_ELEMENT_SNIPPETS) {
                                // Loaded snippets get this line as owner directly through the
                                // snippet constructor, and their words are resolved from the
                                // shared page dictionary.
                                TextSnippet.internalLoadSnippetList(_snippets, reader, this, pageWords);
                            }
                            break;

                        // If we are out and element node then we are done
                        case XmlNodeType.EndElement:
                            if (reader.Name == OrigName) {
                                return;
                            }
                            break;
                    }
                }
                //If we reach this point, then the source XML is corrupt!!!
                throw new XmlException(String.Format("Missing XML end node for node '{0}'", OrigName));
            }
        } // constructor

        #endregion internal constructors

        #region public properties

        public ReadOnlyObservableCollection<TextSnippet> Snippets
        {
            get { return _readOnlySnippets; }
        }

        public Page OwnerPage
        {
            get { return _ownerPage; }
            internal set { _ownerPage = value; }
        }
        /// <summary>
        /// Zero indexed index relative to OwnerPage.
        /// </summary>
        public int Index
        {
            get { return _index; }
            set { _index = value; }

        }

        #endregion public properties

        #region internal methods

        /// <summary>
        /// Index is always written; coordinates only when non-zero. The Snippets element is always
        /// written, even when empty, and the loader accepts an empty one.
        /// </summary>
        internal void internalSave(XmlTextWriter writer)
        {
            // Write element
            writer.WriteStartElement(XML_ELEMENT_TEXTLINE);
            // Write node attributes
            writer.WriteAttributeString(XML_ATTRIBUTE_INDEX, _index.ToString());

            if (_left != 0)
            {
                writer.WriteAttributeString(XML_ATTRIBUTE_LEFT, _left.ToString());
            }
            if (_top != 0)
            {
                writer.WriteAttributeString(XML_ATTRIBUTE_TOP, _top.ToString());
            }
            if (_width != 0)
            {
                writer.WriteAttributeString(XML_ATTRIBUTE_WIDTH, _width.ToString());
            }
            if (_height != 0)
            {
                writer.WriteAttributeString(XML_ATTRIBUTE_HEIGHT, _height.ToString());
            }

            // Write nested element
            writer.WriteStartElement(XML_ELEMENT_SNIPPETS);

            // Snippet order here becomes the load order.
            foreach(TextSnippet snippet in _snippets)
            {
                snippet.internalSave(writer);
            }

            // Close nested element
            writer.WriteEndElement();

            // Close element
            writer.WriteEndElement();
        }

        // Load by reading the reader
        internal static void internalLoadTextLineList(ObservableCollection<TextLine> tetxLines, XmlTextReader reader, Page ownerPage)
        {
            // Parameter check
            if (reader.IsEmptyElement) {
                // An empty list element adds no lines and leaves the reader on it.
                return;
            }

            // One dictionary is built per page and passed to every line, so word IDs in all
            // snippets resolve to the same Word instances.
            Dictionary<int, Word> pageWords = ownerPage.GetPageWords();

            // Read the element list
            while (reader.Read())
            {
                // Unlike the other loaders this one does not track the list element's name: it
                // consumes consecutive TextLine elements and stops at the first other node.
                if (reader.NodeType == XmlNodeType.Element && reader.Name == XML_ELEMENT_TEXTLINE)
                {
                    TextLine textLine = new TextLine(reader, ownerPage, pageWords);
                    tetxLines.Add(textLine);
                }
                else if (reader.NodeType != XmlNodeType.EndElement || reader.Name != XML_ELEMENT_TEXTLINE)
                {
                    // The reader is left on the node that stopped the loop, such as the parent's
                    // end tag, for the caller to continue from.
                    break;
                }
            }
        }

        #endregion internal methods

                
        #region private methods
        /// <summary>
        /// Overwrites any previous owner, so a snippet passed in from another line now reports this
        /// one.
        /// </summary>
        private void attachSnippetsToTextLine()
        {
            foreach (TextSnippet snippet in _snippets)
            {
                snippet.OwnerTextLine = this;
            }
        } // attachSnippetsToTextLine

        #endregion private methods

    } // class TextLine

    /// <summary>
    /// A run of words within a TextLine. Its words are stored in the file as ID references, and the
    /// Word objects come from the page's word dictionary.
    /// </summary>
    public class TextSnippet : BoundingRectangle
    {
        #region constants

        private const string XML_ELEMENT_SNIPPET = "Snippet";
        private const string XML_ELEMENT_WORDS = "Words";
        private const string XML_ELEMENT_WORD = "Word";

        private const string XML_ATTRIBUTE_WORDID = "id";
        private const string XML_ATTRIBUTE_LEFT = "l";
        private const string XML_ATTRIBUTE_TOP = "t";
        private const string XML_ATTRIBUTE_WIDTH = "w";
        private const string XML_ATTRIBUTE_HEIGHT = "h";

        #endregion constants

        #region member variables
        TextLine _ownerTextLine;
        ObservableCollection<Word> _words;
        ReadOnlyObservableCollection<Word> _readOnlyWords;

        #endregion member variables

        #region constructors

        /// <summary>
        /// Creates the word collections that the loading constructor chains to.
        /// </summary>
        private TextSnippet()
        {
            _words = new ObservableCollection<Word>();
            _readOnlyWords = new ReadOnlyObservableCollection<Word>(_words);
        }

        public TextSnippet(IList<Word> words)
        {
            if (words == null)
            {
                throw new ArgumentNullException("words");
            }

            // Copies the list and then sets each word's owner to this snippet, including the words
            // inside any Phrase.
            _words = new ObservableCollection<Word>(words);
            attachWordsToTextSnippet();
            _readOnlyWords = new ReadOnlyObservableCollection<Word>(_words);

        } 

        #endregion constructors

        #region internal constructors

        /// <summary>
        /// Private: snippets are read from XML only through internalLoadSnippetList.
        /// </summary>
        private TextSnippet(XmlTextReader reader, TextLine ownerTextLine, Dictionary<int, Word> pageWords)
            : this()
        {
            // Assuming the reader points at snippet element
            _ownerTextLine = ownerTextLine;
            bool bContinue;
            string OrigName = reader.Name;

            // Iterate through all the attributes
            for (bContinue = reader.MoveToFirstAttribute();
                bContinue;
                bContinue = reader.MoveToNextAttribute()) {
                switch (reader.Name) 
                {

                    case XML_ATTRIBUTE_LEFT:
                        _left = reader.ReadContentAsInt();
                        break;

                    case XML_ATTRIBUTE_TOP:
                        _top = reader.ReadContentAsInt();
                        break;

                    case XML_ATTRIBUTE_WIDTH:
                        _width = reader.ReadContentAsInt();
                        break;

                    case XML_ATTRIBUTE_HEIGHT:
                        _height = reader.ReadContentAsInt();
                        break;
                }
            }

            // Move back to the element node which has the attributes
            reader.MoveToElement();

            // Any text inside this element node? - then we need to endlessly loop through nodes, checking for End element...
            if (!reader.IsEmptyElement)
            {
                while (reader.Read()) {
                    // Get node type
                    switch (reader.NodeType) {
                        case XmlNodeType.Element:
                            string name = reader.Name;
                            if (name == XML_ELEMENT_WORDS) {
                                // internalLoadWordList does not know this snippet, so owners are
                                // attached right after the words are added.
                                internalLoadWordList(_words, reader, pageWords);
                                attachWordsToTextSnippet();
                            }
                            break;

                        // If we are out and element node then we are done
                        case XmlNodeType.EndElement:
                            if (reader.Name == OrigName) {
                                return;
                            }
                            break;
                    }
                }
                //If we reach this point, then the source XML is corrupt!!!
                throw new XmlException(String.Format("Missing XML end node for node '{0}'", OrigName));
            }
        }
        #endregion internal constructors

        #region public methods

        /// <summary>
        /// Replaces the phrase's words with the phrase itself at the position of its first word.
        /// Example: words A,B,C,D with phrase words B,C give A,phrase,D.
        /// </summary>
        public void InsertPhrase(Phrase phrase, List<Word> phraseWords) {
            // An empty phrase word list leaves the snippet unchanged.
            Word firstWord = phraseWords.FirstOrDefault();
            if (firstWord == null) return;
            // Walking backwards means each RemoveAt only shifts positions already visited, so the
            // first word's index is still valid when the phrase is inserted.
            for (int wordIndex = _words.Count - 1; wordIndex >= 0; wordIndex--) {
                Word word = _words[wordIndex];
                // The first word is matched by reference, the others through Contains. Phrase
                // words that come before the first word are not reached, because the loop returns
                // here.
                if ((object)word == (object)firstWord) {
                    _words.RemoveAt(wordIndex);
                    _words.Insert(wordIndex, phrase);
                    return;
                }
                else if (phraseWords.Contains(word)) {
                    // If the first word is not in this snippet, the other phrase words are still
                    // removed and no phrase is inserted.
                    _words.RemoveAt(wordIndex);
                }
            }
        }

        #endregion public methods

        #region public properties

        /// <summary>
        /// Gets the TextLine that owns this snippet. If the snippet is not in the TextLine.Snippets collection
        /// then the value is null.
        /// </summary>
        public TextLine OwnerTextLine
        {
            get 
            {
                return _ownerTextLine;
            }
            internal set
            {
                 _ownerTextLine = value;
            }
        }

        public ReadOnlyObservableCollection<Word> Words
        {
            get
            {
                return _readOnlyWords;
            }
        }

        /// <summary>
        /// Creates a hash value for the snippet (based on left, top + trextline index + page number).
        /// This hash value isn't guaranteed to be unique across documents.
        /// </summary>
        public Int64 HashValue
        {
            get
            {
                // Needs OwnerTextLine and its OwnerPage set, or a NullReferenceException is
                // thrown. Example: left 10, top 20, line index 1, page 2: 851, 31877, 1179450,
                // 43639652. Different inputs can give the same value.
                return ((((23L * 37L) +                 // seed
                    this.Left) * 37L +
                    this.Top) * 37L +
                    this.OwnerTextLine.Index) * 37L +
                    this.OwnerTextLine.OwnerPage.PageNumber;
            }
        }

        #endregion public properties

        #region private methods

        /// <summary>
        /// Sets the rectangle to the union of all word rectangles. Example: words at (10,5,w20,h10)
        /// and (40,8,w15,h12) give left 10, top 5, width 45, height 15.
        /// </summary>
        private void UpdateBoundingRectangle()
        {
            // With no words the rectangle stays as it was.
            if (Words.Count == 0) // zero shouldn't really happen, but anyway...
            {
                return;
            }
            
            int left, top, right, bottom;

            // look at first word and take the coordinates
            Word firstWord = Words[0];
            // Only the first word is checked for missing size; later words with zero size still
            // take part in the union.
            if (firstWord.Width == 0 || firstWord.Height == 0)
            {
                // not all bounding rectangle information was parsed, ignore this snippet
                return;
            }
            
            left = firstWord.Left;
            top = firstWord.Top;
            right = firstWord.Right;
            bottom = firstWord.Bottom;
            
            // we have more than one word, look for bounding rectangle
            foreach (Word word in Words)
            {
                // The first word is visited again here, which leaves the result unchanged.
                left = Math.Min(left, word.Left);
                top = Math.Min(top, word.Top);
                right = Math.Max(right, word.Right);
                bottom = Math.Max(bottom, word.Bottom);
            }

            // store the result
            Left = left;
            Top = top;
            // Right and bottom are exclusive edges, so width and height come out by plain
            // subtraction.
            Width = right - left;
            Height = bottom - top;
        }
        
        /// <summary>
        /// Phrase words also point to this snippet. Only one level of nesting is followed.
        /// </summary>
        private void attachWordsToTextSnippet()
        {
            foreach (Word word in _words)
            {
                word.OwnerTextSnippet = this;
                // Words inside a phrase are not in _words themselves, so they are attached here.
                if (word is Phrase) {
                    foreach (Word wordInPhrase in (word as Phrase).Words) {
                        wordInPhrase.OwnerTextSnippet = this;
                    }
                }
            }
        }
        #endregion private methods
        
        #region internal methods

        // Load from any reader
        internal static void internalLoadWordList(IList<Word> words, XmlTextReader reader, Dictionary<int, Word> pageWords)
        {
            // Check for mepty element
            if (reader.IsEmptyElement) {
                // An empty Words element adds nothing and leaves the reader on it.
                return;
            }

            // Assuming the reader points at words element
            string OrigName = reader.Name;

            // Read the element list
            while (reader.Read())
            {
                // Words are appended. The loop ends at the first end tag carrying the starting
                // element's name.
                switch (reader.NodeType) {
                    case XmlNodeType.Element:
                        string name = reader.Name;
                        if (name == XML_ELEMENT_WORD) {
                            // A Word element without an id attribute keeps -1, which must then
                            // exist as a key in pageWords or loading fails.
                            int wordID = -1;

                            bool bContinue = false;
                            for (bContinue = reader.MoveToFirstAttribute();
                                bContinue; bContinue = reader.MoveToNextAttribute()) {
                                name = reader.Name;
                                if (name == XML_ATTRIBUTE_WORDID) {
                                    wordID = reader.ReadContentAsInt();
                                }
                            }
                            Word word;
                            if(!pageWords.TryGetValue(wordID, out word))
                            {
                                // An unknown ID aborts the load instead of skipping the word, so
                                // the page words must already hold every ID that snippets refer
                                // to.
                                throw new IndexOutOfRangeException("Invalid word ID " + wordID);
                            }                            
                            // The same Word instance from the page dictionary is shared, not
                            // copied.
                            words.Add(word);
                        }
                        break;

                    // Exit if we are at this end
                    case XmlNodeType.EndElement:
                        if (reader.Name == OrigName) {
                            return;
                        }
                        break;
                }
            }
            //If we reach this point, then the source XML is corrupt!!!
            throw new XmlException(String.Format("Missing XML end node for node '{0}'", OrigName));
        }


        // Load from any reader
        internal static void internalLoadSnippetList(ObservableCollection<TextSnippet> snippets, XmlTextReader reader, TextLine ownerTextLine, Dictionary<int, Word> pageWords)
        {
            // Check for mepty element
            if (reader.IsEmptyElement)
            {
                // An empty Snippets element adds nothing and leaves the reader on it.
                return;
            }

            // Read the element list
            while (reader.Read())
            {
                // Consumes consecutive Snippet elements and stops at the first other node.
                if (reader.NodeType == XmlNodeType.Element && reader.Name == XML_ELEMENT_SNIPPET)
                {
                    TextSnippet snippet = new TextSnippet(reader, ownerTextLine, pageWords);
                    snippets.Add(snippet);
                }
                else if (reader.NodeType != XmlNodeType.EndElement || reader.Name != XML_ELEMENT_SNIPPET)
                {
                    // This is normally the Snippets end tag; the reader stays on it, and the
                    // TextLine loop reads on from there.
                    break;
                }
            }
        }

        /// <summary>
        /// Zero coordinates are omitted, which the loader reads back as 0.
        /// </summary>
        internal void internalSave(XmlTextWriter writer) {
            // Write element
            writer.WriteStartElement(XML_ELEMENT_SNIPPET);
            // Write node attributes
            if (_left != 0)
            {
                writer.WriteAttributeString(XML_ATTRIBUTE_LEFT, _left.ToString());
            }
            if (_top != 0)
            {
                writer.WriteAttributeString(XML_ATTRIBUTE_TOP, _top.ToString());
            }
            if (_width != 0) {
                writer.WriteAttributeString(XML_ATTRIBUTE_WIDTH, _width.ToString());
            }
            if (_height != 0) {
                writer.WriteAttributeString(XML_ATTRIBUTE_HEIGHT, _height.ToString());
            }

            // The Words element is always written, even when empty.
            writer.WriteStartElement(XML_ELEMENT_WORDS);

            foreach (Word word in _words) {
                writer.WriteStartElement(XML_ELEMENT_WORD);
                // Only the word's ID is stored; loading resolves it through the page's word
                // dictionary, so the Word's ID must match its key there.
                writer.WriteAttributeString(XML_ATTRIBUTE_WORDID, word.ID.ToString());
                writer.WriteEndElement();
            }
            
            writer.WriteEndElement();

            // Close element
            writer.WriteEndElement();

        }


        #endregion internal methods
    }


} // namespace
