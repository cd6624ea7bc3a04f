using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Alnonex.Gavia;

namespace Alnonex.Gavia
{
	public class Word : TextItem
	{
		/// <summary>
		/// Value of trainedRoleID to signify that no role has been used at all in matching this word
		/// </summary>
		public const int EmptyRoleID = -2;

		/// <summary>
		/// Value of trainedRoleID to signify that this word does not have a role assigned.
		/// </summary>
		public const int NegativeRoleID = -1;

		/// <summary>
		/// Returns the rebuilt orginal text including whitespace and punctuation
		/// </summary>
        public virtual string FullText
        {
            get
            {
					// A missing or empty whitespace list returns the word text alone.
					if (_followingWhitespaces == null || _followingWhitespaces.Count == 0)
					{
						return base.Text;
					}
					StringBuilder sb = new StringBuilder(base.Text);
					foreach (TextItem textItem in this.FollowingWhitespaces)
					{
						sb.Append(textItem.Text);
					}
					return sb.ToString();
				}
        }//property FullText

		/// <summary>
		/// Appends the rebuilt orginal text including whitespace and punctuation to the specified StringBuilder
		/// </summary>
		public virtual void AppendFullText(StringBuilder sb)
		{
			if (sb == null)
			{
				throw new ArgumentNullException("sb");
			}
			sb.Append(base.Text);
			foreach (TextItem textItem in this.FollowingWhitespaces)
			{
				sb.Append(textItem.Text);
			}
		}//AppendFullText

		/// <summary>
		/// The phrase this word belongs to
		/// </summary>
		public Phrase OwnerPhrase
		{
			get { return _ownerPhrase; }
			internal set { _ownerPhrase = value; }
		}

        /// <summary>
        /// Gets the following whitespace in one string. If no whitespaces, returns string.Empty.
        /// </summary>
        public virtual string FollowingWhitespaceText
        {
            get {
					if ((_followingWhitespaces == null) || (_followingWhitespaces.Count == 0))
					{
						return string.Empty;
					}
					StringBuilder sb = new StringBuilder();
					foreach (TextItem textItem in FollowingWhitespaces)
					{
						sb.Append(textItem.Text);
					}
					return sb.ToString();
				}
        }//property FollowingWhitespaceText

		public virtual List<TextItem> FollowingWhitespaces
		{
			get { return _followingWhitespaces; }
		}//property FollowingWhitespaces

		public bool SplitSentenceAfterWord
		{
			get { return _splitSentenceAfterWord; }
			set { _splitSentenceAfterWord = value; }
		}

		public string TrainedPOSTag
		{
			get { return _trainedPOSTag; }
			set { _trainedPOSTag = value; }
		}

		public string TaggedPOSTag
		{
			get { return _taggedPOSTag; }
			set { _taggedPOSTag = value; }
		}//property TaggedPOSTag

		public string TrainedEntityType
		{
			get { return _trainedEntityType; }
			set { _trainedEntityType = value; }
		}//property TrainedEntityType

		public string TrainedSubField
		{
			get { return _trainedSubField; }
			set { _trainedSubField = value; }
		}//property TrainedSubField

		public int TrainedRoleID
		{
			get { return _trainedRoleID; }
			set { _trainedRoleID = value; }
		}

		public int TrainedRoleWordCount
		{
			get { return _trainedRoleWordCount; }
			set { _trainedRoleWordCount = value; }
		}

		/// <summary>
		/// Gets the total text length including the following whitespaces
		/// </summary>
		public virtual int TotalTextLength
		{
			get
			{
					int totalLength;
					totalLength = base.Text.Length;
					// For example, "cat" followed by " " and "\r\n" gives 3 + 1 + 2 = 6.
					if (_followingWhitespaces != null)
					{
						foreach (TextItem textItem in _followingWhitespaces)
						{
							totalLength += textItem.Text.Length;
						}
					}
					return totalLength;
				}
		}//property TotalTextLength

		public int Baseline
		{
			get { return _baseline; }
			set { _baseline = value; }
		}//property Baseline

		public int HeightAscent
		{
			get { return _ascent; }
			set { _ascent = value; }
		}//property HeightAscent

		/// <summary>
		/// Returns true if the word is underlined.
		/// </summary>
		public bool IsUnderlined
		{
			get { return _isUnderlined; }
			set { _isUnderlined = value; }
		}//IsUnderlined

		/// <summary>
		/// Was this word marked as correctly spelled
		/// </summary>
		public bool SpellingIsCorrect
		{
			get { return _spellingIsCorrect; }
			set { _spellingIsCorrect = value; }
		}

		public bool IsLabelInSentence
		{
			// The word counts as a label only while LabelWordCount is positive.
			get { return _labelWordCount > 0; }
		}

		public int LabelWordCount
		{
			get { return _labelWordCount; }
			set { _labelWordCount = value; }
		}

        public virtual CharacterCasing CharacterCasing
        {
            get { return CalculateCasing(this); }
        }

        /// <summary>
        /// Classifies letter-only text by comparing the case of its first character with the rest.
        /// Any later character that is not uppercase counts as lowercase. "Hello" and "A" give
        /// UpperCase, "HELLO" gives CapitalCase, "hello" and "a" give LowerCase, and "hELLO" or
        /// "HeLLo" give Unknown. Text of any other type is always Unknown.
        /// </summary>
        protected static CharacterCasing CalculateCasing(TextItem textItem)
        {
            if (textItem.TextType != TextType.Letters)
                return CharacterCasing.Unknown;

            bool firstCharUppercase = false;
            bool uppercaseFound = false;
            bool lowercaseFound = false;

            // text[0] requires the text to have at least one character.
            string text = textItem.Text;

            // Is first character uppercase?
            if (Char.IsUpper(text[0]))
                firstCharUppercase = true;

            // If one character test which case it is
            if (text.Length == 1)
            {
                if (firstCharUppercase)
                    return CharacterCasing.UpperCase;
                else
                    return CharacterCasing.LowerCase;
            }

            // Check remaining text
            for (int i = 1; i < text.Length; i++)
            {
                 if (Char.IsUpper(text[i])) 
                     uppercaseFound = true;
                else
                    lowercaseFound = true;
            }

            if ((!firstCharUppercase) && (lowercaseFound) && (!uppercaseFound))
                return CharacterCasing.LowerCase;

            if ((firstCharUppercase) && (!uppercaseFound) && (lowercaseFound))
                return CharacterCasing.UpperCase;

            if ((firstCharUppercase) && (uppercaseFound) && (!lowercaseFound))
                return CharacterCasing.CapitalCase;

            return CharacterCasing.Unknown;
        }//CalculateCasing

		/// <summary>
		/// Is a toplevel dedicated locator match found for this word?
		/// A dedicated locator match is a toplevel locator match not
		/// covered by a bigger locator of clusterlocator match.
		/// </summary>
		public virtual bool HasContentLocatorMatches
		{
			get { return (_contentLocatorMatches != null) && (_contentLocatorMatches.Count > 0); }
		}//property HasContentLocatorMatches

		/// <summary>
		/// Was this word matched in any forwardsearch?
		/// </summary>
		public virtual bool HasForwardSearchMatches
		{
			get { return (_forwardSearchMatches != null) && (_forwardSearchMatches.Count > 0); }
		}//property HasForwardSearchMatches

		/// <summary>
		/// Was this word matched in any KeywordroleSearch?
		/// </summary>
		public virtual bool HasKeywordRoleMatches(string roleSchemaName)
		{
			if (_keywordRoleMatches == null)
			{
				return false;
			}
			foreach (KeywordRoleMatch keyword in _keywordRoleMatches)
			{
				// Uses string equality, so a null schema name matches only entries whose name is
				// null.
				if (keyword.RoleSchemaName == roleSchemaName)
				{
					return true;
				}
			}
			return false;
		}//HasKeywordRoleMatches

		/// <summary>
		/// List of all toplevel dedicated locatormatches for this word.
		/// A dedicated locator match is a toplevel locator match not
		/// covered by a bigger locator of clusterlocator match.
		/// <see cref="HasContentLocatorMatches"/>
		/// </summary>
		public virtual List<ContentLocatorMatch> ContentLocatorMatches
		{
			get { return _contentLocatorMatches; }
		}//property ContentLocatorMatches

		/// <summary>
		/// List of forwardsearchmatches for this word.
		/// <see cref="HasForwardSearchMatches"/>
		/// </summary>
		public virtual List<ForwardSearchMatch> ForwardSearchMatches
		{
			get { return _forwardSearchMatches; }
		}//property ForwardSearchMatches

		/// <summary>
		/// List of keyword role matches for this word.
		/// <see cref="HasKeywordRoleMatches"/>
		/// </summary>
		public virtual List<KeywordRoleMatch> KeywordRoleMatches
		{
			get { return _keywordRoleMatches; }
		}//property KeywordRoleMatches

		/// <summary>
		/// Changes the wordoffset of this word and of all of its followhing 
		/// whitespaces and linebreaks, based on the wordoffset supplied.
		/// </summary>
		/// <param name="wordCharOffset">The new wordoffset for this word.</param>
		public void SetWordOffset(int wordCharOffset)
		{
			// Offsets are laid out back to back. A word "cat" at 10 followed by " " and "\n" puts
			// the whitespaces at 13 and 14. The whitespace list must not be null here.
			WordOffset = wordCharOffset;
			wordCharOffset += this.Text.Length;
			foreach (TextItem item in _followingWhitespaces)
			{
				item.WordOffset = wordCharOffset;
				wordCharOffset += item.Text.Length;
			}
		}//SetWordOffset

		/// <summary>
		/// To deal with a failure in the OCR process we sometimes have
		/// to remove extra linebreaks because of hyphenated words that
		/// at the end are not hyphenated in the OCR result.
		/// </summary>
		public void TrimLinebreaks()
		{
			bool replacedLineBreak = false;

			// Walks backwards so RemoveAt never shifts an index still to be visited. The last "\r"
			// or "\n" item becomes a single space and every earlier one is removed, so [" ", "\r",
			// "\n"] becomes [" ", " "]. Only items whose whole text is one such character are
			// touched, so a "\r\n" item stays.
			for (int i = _followingWhitespaces.Count - 1; i >= 0; i--)
			{
				if ((_followingWhitespaces[i].Text == "\r")
				 || (_followingWhitespaces[i].Text == "\n"))
				{
					if (!replacedLineBreak)
					{
						_followingWhitespaces[i].ReplaceText(" ");
						replacedLineBreak = true;
					}
					else
					{
						_followingWhitespaces.RemoveAt(i);
					}
				}
			}
		}//TrimLinebreaks


        /// <summary>
        /// Clears all content locator matches
        /// </summary>
        public virtual void ClearContentLocatorMatches()
        {
            if (_contentLocatorMatches != null)
            {
                _contentLocatorMatches.Clear();
            }//if
        }//ClearContentLocatorMatches

		/// <summary>
		/// Clears all foward search matches including any
		/// keyword role matches
		/// </summary>
		public virtual void ClearForwardSearchMatches()
		{
			if (_forwardSearchMatches != null)
			{
				_forwardSearchMatches.Clear();
			}//if
			// Keyword role matches are cleared together with forward search matches.
			if (_keywordRoleMatches != null)
			{
				_keywordRoleMatches.Clear();
			}//if
		}//ClearForwardSearchMatches

		/// <summary>
		/// Clears all matches for this word
		/// </summary>
		public virtual void ClearAllWordMatches()
		{
			// Empties the match lists but keeps them allocated. It also resets the format-match
			// and spelling flags.
			ClearContentLocatorMatches();
			ClearForwardSearchMatches();
			_coveredByFormatMatch = false;
			_spellingIsCorrect = false;
		}//ClearAllWordMatches

		/// <summary>
		/// Is this exact match the same as one of the content locator matches
		/// currently inserted in the Word?
		/// Note that we are only interested in contentlocator matches.
		/// Cluster and other locators never needs to be compared this way.
		/// </summary>
		public virtual bool ContainsEqualContentLocatorMatch(ContentLocatorMatch match)
		{
			if (_contentLocatorMatches == null)
			{
				return false;
			}//if
			foreach (ContentLocatorMatch cmpmatch in _contentLocatorMatches)
			{
				if (cmpmatch.Equals(match))
				{
					return true;
				}//if
			}//foreach
			return false;
		}//ContainsEqualContentLocatorMatch

		/// <summary>
		/// Is this match the same as one of the forward search matches
		/// currently inserted in the Word?
		/// </summary>
		public virtual bool ContainsEqualForwardSearchMatch(ForwardSearchMatch match)
		{
			if (_forwardSearchMatches == null)
			{
				return false;
			}//if
			foreach (ForwardSearchMatch cmpmatch in _forwardSearchMatches)
			{
				if (cmpmatch.Equals(match))
				{
					return true;
				}//if
			}//foreach
			return false;
		}//ContainsEqualForwardSearchMatch

		public virtual void AddContentLocatorMatch(ContentLocatorMatch match)
		{
			// Lists are created on the first add, so the list getters return null until then.
			if (_contentLocatorMatches == null)
			{
				_contentLocatorMatches = new List<ContentLocatorMatch>();
			}//if
			// Duplicates are not rejected here. ContainsEqualContentLocatorMatch compares existing
			// entries with Equals.
			_contentLocatorMatches.Add(match);
		}//AddContentLocatorMatch

		public virtual void AddForwardSearchMatch(ForwardSearchMatch match)
		{
			if (_forwardSearchMatches == null)
			{
				_forwardSearchMatches = new List<ForwardSearchMatch>();
			}//if
			_forwardSearchMatches.Add(match);
		}//AddForwardSearchMatch

		public virtual void AddKeywordRoleMatch(KeywordRoleMatch match)
		{
			// Only keyword role matches reject null; the other Add methods store null as given.
			if (match == null)
			{
				throw new ArgumentNullException("match");
			}
			if (_keywordRoleMatches == null)
			{
				_keywordRoleMatches = new List<KeywordRoleMatch>();
			}//if
			_keywordRoleMatches.Add(match);
		}//AddKeywordRoleMatch

		internal const string XML_ELEMENT_WORD = "Word";
		protected const string XML_ATTRIBUTE_TRAINED_POS_TAG = "trainedPOSTag";
		protected const string XML_ATTRIBUTE_TAGGED_POS_TAG = "taggedPOSTag";
		protected const string XML_ATTRIBUTE_TRAINED_ENTITY_TYPE = "trainedEntityType";
		protected const string XML_ATTRIBUTE_TRAINED_ROLE = "trainedRole";
		protected const string XML_ATTRIBUTE_TRAINED_ROLE_WORDCOUNT = "trainedRoleWordCount";
		protected const string XML_ATTRIBUTE_TAGGED_ENTITY_TYPE = "taggedEntityType";
		protected const string XML_ATTRIBUTE_TAGGED_ENTITY_SUBTYPE = "taggedEntitySubtype";
		protected const string XML_ELEMENT_FOLLOWING_WHITESPACES = "Whitespaces";
		protected const string XML_ATTRIBUTE_UNDERLINED = "underline";
		protected const string XML_ATTRIBUTE_BASELINE = "bl";
		protected const string XML_ATTRIBUTE_ASCENT = "asc";
		protected const string XML_ATTRIBUTE_LABELWORDS = "labelWords";

		protected List<TextItem> _followingWhitespaces;

		protected List<ContentLocatorMatch> _contentLocatorMatches;
		protected List<ForwardSearchMatch> _forwardSearchMatches;
		protected List<KeywordRoleMatch> _keywordRoleMatches;

		protected bool _splitSentenceAfterWord;

		protected string _trainedPOSTag;
		protected string _taggedPOSTag;
		protected string _trainedEntityType;
		protected string _trainedSubField;
		protected int _trainedRoleID;
		protected int _trainedRoleWordCount;
		protected bool _isUnderlined;
		protected int _baseline;
		protected int _ascent;
		protected bool _spellingIsCorrect;

		private Phrase _ownerPhrase;

		private int _labelWordCount = 0;

		public Word(string text, TextType textType, int wordOffset, List<TextItem> whiteSpaces) :
			base(text, textType, wordOffset)
		{
			// The list is stored as given, so later changes by the caller show up in this word. It
			// may be null, which FullText, FollowingWhitespaceText and TotalTextLength allow.
			// Unlike the protected constructor, this one leaves the tag strings null.
			_followingWhitespaces = whiteSpaces;
			_splitSentenceAfterWord = false;
			_trainedRoleID = EmptyRoleID;
		}//Constructor with wordOffset
		
		public Word(string text, TextType textType, int wordOffset) : this(text, textType, wordOffset, new List<TextItem>()) {}

		/// <summary>
		/// Used by the XML constructor, so that attributes missing from the XML keep these values.
		/// </summary>
		protected Word()
		{
			_trainedPOSTag = string.Empty;
			_taggedPOSTag = string.Empty;
			_trainedEntityType = string.Empty;
			_trainedSubField = string.Empty;
			_trainedRoleID = EmptyRoleID;
			_trainedRoleWordCount = 0;
			_baseline = 0;
			_ascent = 0;
			_followingWhitespaces = new List<TextItem>();
		}//Constructor


		internal Word(XmlTextReader reader, Sentence ownerSentence) : this()
		{
			string elementName = reader.Name;
			_ownerSentence = ownerSentence;
			bool hasAttributes = false;

			hasAttributes = reader.MoveToFirstAttribute();
			while (hasAttributes)
			{
				// Attributes not listed here are skipped, and attribute order does not matter.
				switch (reader.Name)
				{
					case TextItem.XML_ATTRIBUTE_ID:
						_id = reader.ReadContentAsInt();
						break;
					case TextItem.XML_ATTRIBUTE_TEXT:
						_text = reader.ReadContentAsString();
						break;
					case TextItem.XML_ATTRIBUTE_WORD_OFFSET:
						_wordOffset = reader.ReadContentAsInt();
						break;
					case TextItem.XML_ATTRIBUTE_TEXT_TYPE:
						// The text type is stored as its integer value, matching internalSave.
						_textType = (TextType)reader.ReadContentAsInt();
						break;
					case "l":
						_left = reader.ReadContentAsInt();
						break;
					case "t":
						_top = reader.ReadContentAsInt();
						break;
					case "w":
						_width = reader.ReadContentAsInt();
						break;
					case "h":
						_height = reader.ReadContentAsInt();
						break;
					case XML_ATTRIBUTE_UNDERLINED:
						_isUnderlined = reader.ReadContentAsBoolean();
						break;
					case XML_ATTRIBUTE_BASELINE:
						_baseline = reader.ReadContentAsInt();
						break;
					case XML_ATTRIBUTE_ASCENT:
						_ascent = reader.ReadContentAsInt();
						break;
					case TextItem.XML_ATTRIBUTE_TEXT_LINE_INDEX:
						_textLineIndex = reader.ReadContentAsInt();
						break;
					case XML_ATTRIBUTE_LABELWORDS:
                        _labelWordCount = reader.ReadContentAsInt();
						break;
					case XML_ATTRIBUTE_TRAINED_POS_TAG:
						_trainedPOSTag = reader.ReadContentAsString();
						break;
					case XML_ATTRIBUTE_TAGGED_POS_TAG:
						_taggedPOSTag = reader.ReadContentAsString();
						break;
					case XML_ATTRIBUTE_TRAINED_ENTITY_TYPE:
						_trainedEntityType = reader.ReadContentAsString();
						break;
					case XML_ATTRIBUTE_TRAINED_ROLE:
						_trainedRoleID = reader.ReadContentAsInt();
						break;
					case XML_ATTRIBUTE_TRAINED_ROLE_WORDCOUNT:
                        _trainedRoleWordCount = reader.ReadContentAsInt();
						break;
				}//switch
				hasAttributes = reader.MoveToNextAttribute();
			}//while

			//Post check
			if ((_text == "\"") || (_text == "“") || (_text == "”"))
			{
				// Runs after all attributes are read, so quote characters are typed as Quote
				// whatever text type the XML gave.
				_textType = TextType.Quote;
			}//if

			// Reading attributes leaves the reader on an attribute node. It has to be back on the
			// element so that IsEmptyElement and Read refer to the Word element.
			reader.MoveToElement(); //Moves the reader back to the element node.
			
			// A self-closing Word element has no children and no end node, so nothing more is
			// read.
			if (!reader.IsEmptyElement)
			{
				while (reader.Read())
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							switch (reader.Name)
							{
								case XML_ELEMENT_FOLLOWING_WHITESPACES:
									internalLoadTextitemList(_followingWhitespaces, reader, ownerSentence);
									break;
							}//switch Element
							break;
						case XmlNodeType.EndElement:
							// Only an end node with the same name as the opening element finishes
							// the load, and the reader is left on it.
							if (reader.Name == elementName)
							{
								return;
							}//if
							break;
					}//switch
				}//while
				// Reached only when the input ends before that end node.
				throw new XmlException(string.Format("Missing XML end node for node '{0}'", elementName));
			}//if
		}//Constructor from XML

		internal override void internalSave(XmlTextWriter writer, ref int currentTextItemID)
		{
			// Takes the next ID from the running counter before anything is written. The word gets
			// n and its whitespaces, saved below, get n+1 onward.
			ID = currentTextItemID++;
			writer.WriteStartElement(XML_ELEMENT_WORD);
			writer.WriteAttributeString(XML_ATTRIBUTE_ID, _id.ToString());
			writer.WriteAttributeString(XML_ATTRIBUTE_TEXT, _text);
			writer.WriteAttributeString(XML_ATTRIBUTE_WORD_OFFSET, _wordOffset.ToString());
			writer.WriteAttributeString(XML_ATTRIBUTE_TEXT_TYPE, ((int)_textType).ToString());
			// Zero, empty and default values are left out. On load, the XML constructor restores
			// them from the field and constructor defaults.
			if (_left != 0)
			{
				writer.WriteAttributeString("l", _left.ToString());
			}//if
			if (_top != 0)
			{
				writer.WriteAttributeString("t", _top.ToString());
			}//if
			if (_width != 0)
			{
				writer.WriteAttributeString("w", _width.ToString());
			}//if
			if (_height != 0)
			{
				writer.WriteAttributeString("h", _height.ToString());
			}//if
			if (_isUnderlined)
			{
				// "1" reads back as true through ReadContentAsBoolean, which follows XML Schema
				// boolean.
				writer.WriteAttributeString(XML_ATTRIBUTE_UNDERLINED, "1");
			}//if
			if (_baseline != 0)
			{
				writer.WriteAttributeString(XML_ATTRIBUTE_BASELINE, _baseline.ToString());
			}//if
			if (_ascent != 0)
			{
				writer.WriteAttributeString(XML_ATTRIBUTE_ASCENT, _ascent.ToString());
			}//if
			if (_textLineIndex != 0)
			{
				writer.WriteAttributeString(XML_ATTRIBUTE_TEXT_LINE_INDEX, _textLineIndex.ToString());
			}//if
			if (_labelWordCount != 0)
			{
				writer.WriteAttributeString(XML_ATTRIBUTE_LABELWORDS, _labelWordCount.ToString());
			}
			if (!string.IsNullOrEmpty(_trainedPOSTag))
			{
				writer.WriteAttributeString(XML_ATTRIBUTE_TRAINED_POS_TAG, _trainedPOSTag);
			}//if
			if (!string.IsNullOrEmpty(_taggedPOSTag))
			{
				writer.WriteAttributeString(XML_ATTRIBUTE_TAGGED_POS_TAG, _taggedPOSTag);
			}//if
			if (!string.IsNullOrEmpty(_trainedEntityType))
			{
				writer.WriteAttributeString(XML_ATTRIBUTE_TRAINED_ENTITY_TYPE, _trainedEntityType);
			}//if
			// Only EmptyRoleID is treated as the unwritten default, so NegativeRoleID is still
			// saved as "-1".
			if (_trainedRoleID != EmptyRoleID)
			{
				writer.WriteAttributeString(XML_ATTRIBUTE_TRAINED_ROLE, _trainedRoleID.ToString(System.Globalization.CultureInfo.InvariantCulture));
			}//if
			if (_trainedRoleWordCount != 0)
			{
				writer.WriteAttributeString(XML_ATTRIBUTE_TRAINED_ROLE_WORDCOUNT, _trainedRoleWordCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
			}//if

			// The Whitespaces child is written only when there is at least one item. Without it,
			// loading keeps the empty list from the protected constructor.
			if ((_followingWhitespaces != null) && (_followingWhitespaces.Count > 0))
			{
				writer.WriteStartElement(XML_ELEMENT_FOLLOWING_WHITESPACES);
				foreach (TextItem whitespace in _followingWhitespaces)
				{
					whitespace.internalSave(writer, ref currentTextItemID);
				}//foreach
				writer.WriteEndElement();
			}//if

			writer.WriteEndElement();
		}//internalSave
	}
}
