/*
 * Merges a run of Word objects into one Word that stands for all of them, either built from a word
 * list or read back from XML, and writes it out again. Building from words joins their text, takes
 * position, owners and training data from the first word, shrinks the trained role word count, and
 * links each word back to the phrase. The phrase holds no match data of its own: the match
 * properties and most match methods forward to the first word, so the phrase and that word share
 * one match store. Saving numbers the phrase first and then its words, which are nested under a
 * Words element that loading reads back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace Alnonex.Gavia
{
	public class Phrase : Word
	{
		#region Consts

		internal const string XML_ELEMENT_PHRASE = "Phrase";

		private const string XML_ELEMENT_PHRASE_WORDS = "Words";

		#endregion

		#region Fields

		/// <summary>
		/// Words in phrase order; the match members all read index 0, so they need at least one
		/// word in this list.
		/// </summary>
		private List<Word> _phraseWords;

		#endregion

		#region Constructors

		/// <summary>
		/// The base receives the joined text, the Phrase text type, the first word's offset and the
		/// last word's trailing whitespace, so the phrase spans from its first word to its last.
		/// </summary>
		public Phrase(List<Word> phraseWords)
			: base(CreatePhraseText(phraseWords), TextType.Phrase, phraseWords.First().WordOffset, phraseWords.Last().FollowingWhitespaces) {
			
			if (phraseWords == null || phraseWords.Count == 0) {
				throw new ArgumentNullException("phraseWords", "A phrase cannot be created without words");
			}

			_phraseWords = phraseWords;
			// Back-links let each word find the phrase that now stands in its place.
			foreach(var word in phraseWords) {
				word.OwnerPhrase = this;
			}

			// Line, sentence and snippet ownership come from the first word only.
			Word firstWord = phraseWords.First();
			TextLineIndex = firstWord.TextLineIndex;
			OwnerSentence = firstWord.OwnerSentence;
			OwnerTextSnippet = firstWord.OwnerTextSnippet;

			// copy training
			_trainedEntityType = firstWord.TrainedEntityType;
			_trainedSubField = firstWord.TrainedSubField;
			_trainedPOSTag = firstWord.TrainedPOSTag;
			// roles: distribute word count
			_trainedRoleID = firstWord.TrainedRoleID;
			if (firstWord.TrainedRoleID >= 0) {
				// Merging n words into one item removes n - 1 words from the role's span, never
				// going below 1: a first-word count of 5 over a 3-word phrase gives 3, and a count
				// of 2 gives max(1, 0) = 1.
				_trainedRoleWordCount = Math.Max(1, firstWord.TrainedRoleWordCount - phraseWords.Count + 1);
			}

			// copy matches
			if (firstWord.HasForwardSearchMatches) {
				// Matches found on the first word are rebound to the phrase alone, so they no
				// longer point at the single word.
				foreach (ForwardSearchMatch match in firstWord.ForwardSearchMatches) {
					match.Words = new List<Word> { this };
				}
			}
			if (firstWord.HasContentLocatorMatches) {
				foreach (ContentLocatorMatch match in firstWord.ContentLocatorMatches) {
					match.Words = new List<Word> { this };
				}
			}

			// calculate bounding rectangle
			BoundingRectangle bounds = GetBoundingRectangle(phraseWords);
			// The geometry comes from GetBoundingRectangle and covers only the phrase's first text
			// line.
			Left = bounds.Left;
			Top = bounds.Top;
			Width = bounds.Width;
			Height = bounds.Height;
		}

		/// <summary>
		/// Starts with an empty word list that the XML loader fills from the Words element.
		/// </summary>
		private Phrase()
			: base() {
			_phraseWords = new List<Word>();
		}

		#endregion

		#region Loading

		/// <summary>
		/// Expects the reader on the phrase's start element; attributes are read first, then child
		/// elements up to the matching end element.
		/// </summary>
		internal Phrase(XmlTextReader reader, Sentence ownerSentence)
			: this() {
			string elementName = reader.Name;
			_ownerSentence = ownerSentence;

			// Attribute names that match no case are skipped; "l", "t", "w" and "h" carry the
			// geometry.
			bool result = reader.MoveToFirstAttribute();
			while (result) {
				switch (reader.Name) {
					case XML_ATTRIBUTE_ID:
						_id = reader.ReadContentAsInt();
						break;
					case XML_ATTRIBUTE_TEXT:
						_text = reader.ReadContentAsString();
						break;
					case XML_ATTRIBUTE_WORD_OFFSET:
						_wordOffset = reader.ReadContentAsInt();
						break;
					case XML_ATTRIBUTE_TEXT_TYPE:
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
					case XML_ATTRIBUTE_TEXT_LINE_INDEX:
						_textLineIndex = reader.ReadContentAsInt();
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
				}
				result = reader.MoveToNextAttribute();
			}
			// Returns the reader from the last attribute to the element so that IsEmptyElement and
			// Read work on the element itself.
			reader.MoveToElement();

			if (!reader.IsEmptyElement) {
				while (reader.Read()) {
					switch (reader.NodeType) {
						case XmlNodeType.Element:
							switch (reader.Name) {
								case XML_ELEMENT_PHRASE_WORDS:
									// The words are loaded into the existing list and linked back
									// to this phrase, as the list constructor does.
									Sentence.internalLoadWordList(_phraseWords, reader, ownerSentence);
									foreach (var item in _phraseWords) {
										item.OwnerPhrase = this;
									}
									// Trailing whitespace is not saved as a phrase attribute, so
									// it is restored from the last loaded word.
									Word lastWord = _phraseWords.LastOrDefault();
									if (lastWord != null) {
										_followingWhitespaces = lastWord.FollowingWhitespaces;
									}
									break;
							}
							break;
						case XmlNodeType.EndElement:
							// Only the end tag named like the start element finishes loading;
							// other end tags are passed over.
							if (reader.Name == elementName) {
								return;
							}
							break;
					}
				}
				// Reached only when the input ends before the phrase's end tag.
				throw new XmlException(String.Format("Missing XML end node for node '{0}'", elementName));
			}
		}

		#endregion

		#region Private

		private BoundingRectangle GetBoundingRectangle(List<Word> phraseWords) {
			BoundingRectangle bounds = new BoundingRectangle();
			Word firstWord = phraseWords.First();
			bounds.Left = firstWord.Left;
			bounds.Top = firstWord.Top;
			bounds.Width = firstWord.Width;
			bounds.Height = firstWord.Height;
			int lineNumber = firstWord.TextLineIndex;

			for (int i = 1; i < phraseWords.Count; i++) {
				Word word = phraseWords[i];
				if (word.TextLineIndex != lineNumber) {
					break;
				}

				bounds.Left = Math.Min(bounds.Left, word.Left);
				bounds.Top = Math.Min(bounds.Top, word.Top);
				bounds.Right = Math.Max(bounds.Right, word.Left + word.Width);
				bounds.Bottom = Math.Max(bounds.Bottom, word.Top + word.Height);
			}

			return bounds;
		}

		/// <summary>
		/// Every word except the last contributes its FullText and the last contributes only Text;
		/// its trailing whitespace goes to the base constructor separately.
		/// </summary>
		private static string CreatePhraseText(List<Word> phraseWords) {
			StringBuilder sb = new StringBuilder();
			for (int j = 0; j < phraseWords.Count; j++) {
				Word word = phraseWords[j];
				if (j < phraseWords.Count - 1) {
					sb.Append(word.FullText);
				} else {
					sb.Append(word.Text);
				}
			}
			return sb.ToString();
		}

		#endregion

		#region properties

		/// <summary>
		/// The match properties read the first word's data, so they report what that word has.
		/// </summary>
		public override bool HasContentLocatorMatches {
			get {
				return _phraseWords[0].HasContentLocatorMatches;
			}
		}

		public override bool HasForwardSearchMatches {
			get {
				return _phraseWords[0].HasForwardSearchMatches;
			}
		}

		public override bool HasKeywordRoleMatches(string roleSchemaName) {
			return _phraseWords[0].HasKeywordRoleMatches(roleSchemaName);
		}

		#endregion

		#region Methods

		public override List<ContentLocatorMatch> ContentLocatorMatches {
			get {
				return _phraseWords[0].ContentLocatorMatches;
			}
		}

		public override List<ForwardSearchMatch> ForwardSearchMatches {
			get {
				return _phraseWords[0].ForwardSearchMatches;
			}
		}

		/// <summary>
		/// Clears content locator matches on every word, while the forward-search and all-match
		/// clearing below act on the first word only.
		/// </summary>
		public override void ClearContentLocatorMatches() {
			foreach (Word phraseWord in _phraseWords) {
				phraseWord.ClearContentLocatorMatches();
			}
		}

		public override void ClearForwardSearchMatches() {
			_phraseWords[0].ClearForwardSearchMatches();
		}

		public override void ClearAllWordMatches() {
			_phraseWords[0].ClearAllWordMatches();
		}

		public override bool ContainsEqualContentLocatorMatch(ContentLocatorMatch match) {
			return _phraseWords[0].ContainsEqualContentLocatorMatch(match);
		}

		public override bool ContainsEqualForwardSearchMatch(ForwardSearchMatch match) {
			return _phraseWords[0].ContainsEqualForwardSearchMatch(match);
		}

		public override void AddContentLocatorMatch(ContentLocatorMatch match) {
			_phraseWords[0].AddContentLocatorMatch(match);
		}

		public override void AddForwardSearchMatch(ForwardSearchMatch match) {
			_phraseWords[0].AddForwardSearchMatch(match);
		}

		/// <summary>
		/// Gets information about the words that make up this phrase.
		/// </summary>
		public List<Word> Words {
			// Returns the phrase's own list rather than a copy, so changes made by callers change
			// the phrase.
			get {
				return _phraseWords;
			}
		}

		/// <summary>
		/// Only words of type Letters count; the result is the lowest casing value among them, or
		/// Unknown when there are none. Example: with two letter words, the word whose casing has
		/// the lower enum value decides.
		/// </summary>
		public override CharacterCasing CharacterCasing {
			get {
				CharacterCasing casing = CharacterCasing.Unknown;
				bool firstTime = true;
				foreach (Word word in _phraseWords) {
					if (word.TextType == TextType.Letters) {
						CharacterCasing wc = Word.CalculateCasing(word);
						if (firstTime) {
							casing = wc;
							firstTime = false;
						} else {
							casing = (CharacterCasing)Math.Min((int)casing, (int)wc);
						}
					}
				}
				return casing;
			}
		}

		#endregion

		#region internalSave

		/// <summary>
		/// Takes the next ID from the shared counter before its words are saved, so the phrase's ID
		/// is lower than those of its words.
		/// </summary>
		internal override void internalSave(XmlTextWriter writer, ref int currentTextItemID) {
			ID = currentTextItemID++;
			writer.WriteStartElement(XML_ELEMENT_PHRASE);
            writer.WriteAttributeString(XML_ATTRIBUTE_ID, _id.ToString());
            writer.WriteAttributeString(XML_ATTRIBUTE_TEXT, _text);
            writer.WriteAttributeString(XML_ATTRIBUTE_WORD_OFFSET, _wordOffset.ToString());
            writer.WriteAttributeString(XML_ATTRIBUTE_TEXT_TYPE, ((int)_textType).ToString());
			// Zero geometry and line index are left out; on load a missing attribute is simply not
			// assigned.
			if (_left != 0) {
				writer.WriteAttributeString("l", _left.ToString());
			}
			if (_top != 0) {
				writer.WriteAttributeString("t", _top.ToString());
			}
			if (_width != 0) {
				writer.WriteAttributeString("w", _width.ToString());
			}
			if (_height != 0) {
				writer.WriteAttributeString("h", _height.ToString());
			}
			if (_textLineIndex != 0) {
				writer.WriteAttributeString(XML_ATTRIBUTE_TEXT_LINE_INDEX, _textLineIndex.ToString());
			}

			if (!String.IsNullOrEmpty(_trainedPOSTag)) {
				writer.WriteAttributeString(XML_ATTRIBUTE_TRAINED_POS_TAG, _trainedPOSTag);
			}
			if (!String.IsNullOrEmpty(_taggedPOSTag)) {
				writer.WriteAttributeString(XML_ATTRIBUTE_TAGGED_POS_TAG, _taggedPOSTag);
			}
			if (!String.IsNullOrEmpty(_trainedEntityType)) {
				writer.WriteAttributeString(XML_ATTRIBUTE_TRAINED_ENTITY_TYPE, _trainedEntityType);
			}
			// A role ID of -2 is not written; role values use the invariant culture.
			if (_trainedRoleID != -2) {
				writer.WriteAttributeString(XML_ATTRIBUTE_TRAINED_ROLE, _trainedRoleID.ToString(System.Globalization.CultureInfo.InvariantCulture));
			}
			if (_trainedRoleWordCount != 0) {
				writer.WriteAttributeString(XML_ATTRIBUTE_TRAINED_ROLE_WORDCOUNT, _trainedRoleWordCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
			}

			// Words are nested inside a Words element, which the loading constructor reads back
			// through Sentence.internalLoadWordList.
			if (_phraseWords != null && _phraseWords.Count > 0) {
				writer.WriteStartElement(XML_ELEMENT_PHRASE_WORDS);
				foreach (var item in _phraseWords) {
					item.internalSave(writer, ref currentTextItemID);
				}
				writer.WriteEndElement();
			}

			writer.WriteEndElement();
		}
		#endregion
	}
}
