/*
 * Represents one sentence of a paragraph through two parallel views: a flat list of text items
 * (words plus whitespace) and a list of words, where a word may be a phrase holding inner words.
 * Each list is exposed through a read-only wrapper. The constructors build one view from the
 * other, setting each item's owner and its character offset within the sentence. Split, merge and
 * append operations move items between sentences, rebase their offsets and recompute the stored
 * text length. XML loading reads attributes and the word list and then rebuilds the text items
 * from the words; saving writes the same attributes and asks each word to save itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Xml;

namespace Alnonex.Gavia
{
	/// <summary>
	/// Offsets of text items and words are relative to the start of the sentence, and
	/// SentenceOffset places that start; a split adds a word offset to it to locate the new
	/// sentence.
	/// </summary>
	public class Sentence
	{
		const String XML_ELEMENT_SENTENCE = "Sentence";
		const String XML_ATTRIBUTE_SENTENCE_OFFSET = "offset";
		const String XML_ATTRIBUTE_TEXT_LENGTH = "length";
		const String XML_ATTRIBUTE_SPLIT = "split";
		const String XML_ATTRIBUTE_STYPE = "stype";
		const String XML_ELEMENT_WORDS = "Words";

		////----------------------------------------------
		//// Instance variables
		////----------------------------------------------
		ObservableCollection<TextItem> _textItems;
		/// <summary>
		/// The read-only wrappers are built over a specific collection instance, so any code that
		/// replaces _textItems or _words must also rebuild the matching wrapper, as the conversion
		/// helpers do.
		/// </summary>
		ReadOnlyObservableCollection<TextItem> _readOnlyTextItems;
		ObservableCollection<Word> _words;
		ReadOnlyObservableCollection<Word> _readOnlyWords;
		Paragraph _ownerParagraph;
		int _sentenceOffset;
		/// <summary>
		/// Cached sum of the lengths of all text items. It is not recomputed on read, so every
		/// operation that changes the item lists must update it.
		/// </summary>
		int _textLength;
		SentenceType _sentenceType;
		bool _wasSplit;
		bool _isComplete;

		////----------------------------------------------
		//// Constructors
		////----------------------------------------------
		private Sentence()
		{
			// Offset, split flag and completeness keep their default values; the XML constructor
			// and the merge methods fill them in afterwards.
			_textItems = new ObservableCollection<TextItem>();
			_readOnlyTextItems = new ReadOnlyObservableCollection<TextItem>(_textItems);
			_words = new ObservableCollection<Word>();
			_readOnlyWords = new ReadOnlyObservableCollection<Word>(_words);
			_sentenceType = SentenceType.Default;
		}

		public Sentence(IList<TextItem> textItems, int sentenceOffset)
		{
			if (textItems == null) { throw new ArgumentNullException("textItems"); }

			// Only the word list is derived here; the incoming items keep whatever WordOffset they
			// already carry.
			_textItems = new ObservableCollection<TextItem>(textItems);
			_readOnlyTextItems = new ReadOnlyObservableCollection<TextItem>(_textItems);
			_sentenceOffset = sentenceOffset;
			convertTextItemsToWords(textItems);
			
			_sentenceType = SentenceType.Default;

		}

		public Sentence(IList<Word> words, int sentenceOffset)
		{
			if (words == null) { throw new ArgumentNullException("textItems"); }

			_words = new ObservableCollection<Word>(words);
			_readOnlyWords = new ReadOnlyObservableCollection<Word>(_words);
			// Must run after _words is assigned, because the conversion walks _words to build the
			// text items, offsets and length.
			convertWordsToTextItems();
			_sentenceOffset = sentenceOffset;
			_sentenceType = SentenceType.Default;
		}

		/// <summary>
		/// Used by SplitSentenceAtWord with two lists that already match and already carry rebased
		/// offsets, so only ownership and the text length are set here.
		/// </summary>
		private Sentence(
			IList<TextItem> textItems, 
			IList<Word> words, 
			int sentenceOffset)
		{	
			_words = new ObservableCollection<Word>(words);
			_readOnlyWords = new ReadOnlyObservableCollection<Word>(_words);
			_textItems = new ObservableCollection<TextItem>(textItems);
			_readOnlyTextItems = new ReadOnlyObservableCollection<TextItem>(_textItems);

			_textLength = 0;
			foreach (TextItem textItem in textItems)
			{
				_textLength += textItem.Text.Length;
				
				textItem.OwnerSentence = this;
			}

			foreach (Word word in words)
			{
				word.OwnerSentence = this;
			}
			_sentenceOffset = sentenceOffset;
			_sentenceType = SentenceType.Default;
		}

		/// <summary>
		/// Reads the attributes of the current Sentence element and then its children until the
		/// matching end element. Unknown attributes and child elements are ignored.
		/// </summary>
		private Sentence(XmlTextReader reader, Paragraph ownerParagraph):this()
		{
			_ownerParagraph = ownerParagraph;
			String elementName = reader.Name;

			bool hasNextAttribute = false;
			hasNextAttribute = reader.MoveToFirstAttribute();
			while (hasNextAttribute)
			{
				String attributeName = reader.Name;
				switch (attributeName)
				{
					case XML_ATTRIBUTE_SENTENCE_OFFSET:
						_sentenceOffset = reader.ReadContentAsInt();
						break;

					case XML_ATTRIBUTE_SPLIT:
						// The saved value is "1" or "0", which the XSD boolean parsing behind
						// ReadContentAsBoolean accepts.
						_wasSplit = reader.ReadContentAsBoolean();
						break;

					case XML_ATTRIBUTE_STYPE:
						int stype = reader.ReadContentAsInt();
						_sentenceType = (SentenceType)stype;
						break;

					case XML_ATTRIBUTE_TEXT_LENGTH:
						_textLength = reader.ReadContentAsInt();
						break;

				}//switch 

				hasNextAttribute = reader.MoveToNextAttribute();
			}

			// Returns from the attribute nodes to the element itself so that IsEmptyElement and
			// the following Read refer to the element.
			reader.MoveToElement();
			
			////Sometimes sentence might not have wordlist
			if (!reader.IsEmptyElement)
			{
				////go to next node
				bool hasNextNode = false;

				hasNextNode = reader.Read();
				while (hasNextNode)
				{
					////check node type
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							String nodeName = reader.Name;
							switch (nodeName)
							{
								case XML_ELEMENT_WORDS:
									internalLoadWordList(_words, reader, this);
									// Rebuilding the text items also recomputes _textLength, so
									// when a Words element is present the stored "length"
									// attribute is replaced by the sum of the item lengths.
									convertWordsToTextItems();
									break;
							}//switch nodeName
							break;

						case XmlNodeType.EndElement:
							{

								String endElementName = reader.Name;
								if (endElementName == elementName)
								{
									////We are done
									return;
								}
							}
							break;
					}//switch NodeType

					// If the reader runs out of nodes before the matching end element, the loop
					// ends and an XmlException naming the element is thrown.
					hasNextNode = reader.Read();

				}//while has next node

				////If we got here then the end node is missing
				throw new XmlException(String.Format("Missing XML end node for node '{0}'", elementName));

			}

		}

		/// <summary>
		/// Reads the Word and Phrase children of the current element into the given list and
		/// returns at the end element whose name matches the starting one. A Phrase is added to the
		/// same list as a word.
		/// </summary>
		internal static void internalLoadWordList(IList<Word> words, XmlTextReader reader, Sentence ownerSentence)
		{
			string elementName = reader.Name;

			if (!reader.IsEmptyElement)
			{
				bool hasNextNode = false;

				hasNextNode = reader.Read();

				while (hasNextNode)
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							string nodeName = reader.Name;

							switch (nodeName)
							{
								case "Word":
									{
										Word word = new Word(reader, ownerSentence);
										words.Add(word);
									}
									break;

								case "Phrase":
									{
										Phrase phrase = new Phrase(reader, ownerSentence);
										words.Add(phrase);
									}
									break;
							}//switch nodeName
							break;

						case XmlNodeType.EndElement:
							{

								String endElementName = reader.Name;
								if (endElementName == elementName)
								{
									////We are done
									return;
								}
							}
							break;
					}//switch NodeType

					hasNextNode = reader.Read();

				}//while has next node

				////If we got here then the end node is missing
				throw new XmlException(String.Format("Missing XML end node for node '{0}'", elementName));
			}
		}

		/// <summary>
		/// Walks the items in order: each word goes into the word list, and each whitespace item is
		/// appended to the FollowingWhitespaces of the most recent word. Example: items "Hi", " ",
		/// "there", " " give two words, each with one trailing space, and a length of 2+1+5+1 = 9.
		/// </summary>
		private void convertTextItemsToWords(IList<TextItem> textItems)
		{
			_textLength = 0;

			_words = new ObservableCollection<Word>();

			List<TextItem> followingWhitespaces = null;
			foreach (TextItem textItem in textItems)
			{
				textItem.OwnerSentence = this;

				var word = textItem as Word;
				if (word != null)
				{
					_words.Add(word);
					followingWhitespaces = word.FollowingWhitespaces;
				}

				if (textItem.TextType == TextType.WhiteSpace)
				{
					// Whitespace before the first word has no word to attach to; it is dropped
					// from the word view but still counts toward the length.
					if (followingWhitespaces != null)
						followingWhitespaces.Add(textItem);
				}

				_textLength += textItem.Text.Length;
			}

			_readOnlyWords = new ReadOnlyObservableCollection<Word>(_words);

		}

		/// <summary>
		/// Phrases are flattened: their inner words and whitespace go into the text items, the
		/// phrase object itself does not, and the phrase takes the offset of its first inner word.
		/// Example: "Hi" with one trailing space, then "there", gives offsets 0, 2 and 3.
		/// </summary>
		private void convertWordsToTextItems()
		{
			_textItems = new ObservableCollection<TextItem>();
			_textLength = 0;
			int wordOffset = 0;
			foreach (Word word in _words)
			{
				word.OwnerSentence = this;
				word.WordOffset = wordOffset;

				var phrase = word as Phrase;
				if (phrase != null)
				{
					foreach (Word innerWord in phrase.Words)
					{
						innerWord.OwnerSentence = this;
						innerWord.WordOffset = wordOffset;
						convertWordToTextItems(innerWord, ref wordOffset);
					}
				}
				else
				{
					convertWordToTextItems(word, ref wordOffset);
				}
			}

			_readOnlyTextItems = new ReadOnlyObservableCollection<TextItem>(_textItems);
		}

		/// <summary>
		/// Appends the word and then its trailing whitespace, advancing the shared offset by each
		/// text length so the next word starts right after the last whitespace.
		/// </summary>
		void convertWordToTextItems(Word word, ref int wordOffset)
		{
			_textItems.Add(word);
			_textLength += word.Text.Length;
			wordOffset += word.Text.Length;

			foreach (TextItem textItem in word.FollowingWhitespaces)
			{
				textItem.OwnerSentence = this;
				textItem.WordOffset = wordOffset;
				_textLength += textItem.Text.Length;
				_textItems.Add(textItem);
				wordOffset += textItem.Text.Length;
			}
		}

		////----------------------------------------------
		//// Properties
		////----------------------------------------------

		/// <summary>
		/// Returns the list of text items.
		/// </summary>
		public ReadOnlyObservableCollection<TextItem> TextItems { get { return _readOnlyTextItems; } }

		/// <summary>
		/// Returns the list of words.
		/// </summary>
		public ReadOnlyObservableCollection<Word> Words { get { return _readOnlyWords; } }

		/// <summary>
		/// Gets the sentence offset.
		/// </summary>
		/// <value>The sentence offset.</value>
		public int SentenceOffset
		{
			get { return _sentenceOffset; }
			internal set { _sentenceOffset = value; }
		}

		public int TextLength
		{
			get { return _textLength; }
		}

		/// <summary>
		/// Gets the total amount of lines on which text is covered.
		/// </summary>
		/// <value>Total line count.</value>
		public int TotalLineCount
		{
			get
			{
				var firstWord = _words.First();
				return _words.Last().TextLineIndex - firstWord.TextLineIndex + 1;
			}
		}

		/// <summary>
		/// Gets the owner paragraph.
		/// </summary>
		/// <value>The owner paragraph.</value>
		public Paragraph OwnerParagraph
		{
			get { return _ownerParagraph; }
			internal set { _ownerParagraph = value; }
		}

		/// <summary>
		/// Gets or sets sentence's sentence type.
		/// </summary>
		/// <value>The type of the sentence.</value>
		public SentenceType SentenceType
		{
			get { return _sentenceType; }
			set { _sentenceType = value; }
		}

		/// <summary>
		/// Gets or sets the was split.
		/// </summary>
		/// <value>The was split.</value>
		public bool WasSplit
		{
			get { return _wasSplit; }
			set { _wasSplit = value; }
		}

		/// <summary>
		/// Gets or sets is complete sentence for 
		/// SentenceType.RunningText
		/// </summary>
		/// <value><c>true</c> if this instance is complete sentence; otherwise, <c>false</c>.</value>
		public bool IsCompleteSentence
		{
			get { return _isComplete; }
			set { _isComplete = value; }
		}

		public String Text
		{
			get
			{
				StringBuilder builder = new StringBuilder();
				foreach (Word word in Words)
				{
					builder.Append(word.FullText);
				}

				return builder.ToString();
			}
		}

		////----------------------------------------------
		//// Methods
		////----------------------------------------------
		public Sentence SplitSentenceAtWord(int wordIndex)
		{
			// Moves the word at wordIndex and every word after it, with their text items, into a
			// new sentence; this sentence keeps the words before it.
			if (wordIndex < 0 || wordIndex >= _words.Count)
				throw new ArgumentOutOfRangeException("wordIndex");

			Sentence splittedSentence;
			List<Word> words = new List<Word>();
			List<TextItem> textItems = new List<TextItem>();

			Word firstWord = _words[wordIndex];
			int splitPosition = firstWord.WordOffset;

			// A phrase is not itself in the text item list, only its inner words are, so IndexOf
			// fails for it; the fallback finds the item whose offset equals the phrase's offset,
			// which is its first inner word.
			int textItemsStartIndex = _textItems.IndexOf(_words[wordIndex]);
			if (textItemsStartIndex == -1)
			{
				// the firstword does not contain the textitem
				// use offset to find the textitem 
				var matchingTextItem = _textItems.FirstOrDefault(ti => ti.WordOffset == splitPosition);
				if (matchingTextItem == null)
					throw new ArgumentException("Cannot find corresponding TextItem for word split position.");

				textItemsStartIndex = _textItems.IndexOf(matchingTextItem);
			}

			int startOffset = 0;
			// Removing at the same index shifts the next item into that slot, so the loop drains
			// the tail while rebasing each item's offset to start at zero.
			while (_textItems.Count > textItemsStartIndex)
			{
				TextItem textItem = _textItems[textItemsStartIndex];
				// insert at end
				textItems.Add(textItem);
				// remove from current sentence
				_textItems.RemoveAt(textItemsStartIndex);
				
				// update offset
				textItem.WordOffset = startOffset;
				startOffset += textItem.Text.Length;
			}

			startOffset = 0;
			while (_words.Count > wordIndex)
			{
				Word word = _words[wordIndex];
				// insert at end
				words.Add(word);
				//remove from current sentence
				_words.RemoveAt(wordIndex);

				// SetWordOffset is called only when the rebased offset differs from the current
				// one.
				if (word.WordOffset != startOffset) // check if has to be updated
				{
					word.SetWordOffset(startOffset);
				}

				// TotalTextLength is used here, unlike Text.Length in the item loop, so a word's
				// step covers more than its bare text.
				startOffset += word.TotalTextLength;
			}

			//// Update source sentence
			TextItem lastItem = _textItems.LastOrDefault();
			// The remaining length is the end of the last remaining item. Example: last item at
			// offset 10 with length 1 gives 11; no items left gives 0.
			_textLength = (lastItem == null) ? 0 : lastItem.WordOffset + lastItem.Text.Length;

			/// Create new sentence
			splittedSentence = new Sentence(textItems, words, SentenceOffset + splitPosition);

			if (this.SentenceType == SentenceType.RunningTextWithLabel)
			{
				// UpdateLabelSize recomputes the label word counts of the new sentence and reports
				// whether it contains a label word; the new sentence starts as Default and is only
				// promoted when one is found.
				if (splittedSentence.UpdateLabelSize())
					splittedSentence.SentenceType = SentenceType.RunningTextWithLabel;

				if (!this.UpdateLabelSize())
					splittedSentence.SentenceType = SentenceType.RunningText;
			}

			return splittedSentence;
		}

		/// <summary>
		/// Accepts only two or more words owned by this sentence where no word before the last has
		/// trailing whitespace. Their order and adjacency are not checked.
		/// </summary>
		public bool CanMergeWordsIntoPhrase(IList<Word> words)
		{
			if (words.Count < 2)
				return false;

			for (int i = 0; i < words.Count; i++)
			{
				Word word = words[i];
				if (i < words.Count - 1 && word.FollowingWhitespaces != null && word.FollowingWhitespaces.Count > 0)
					return false;
				
				if (word.OwnerSentence != this)
					return false;
			}

			return true;
		}

		/// <summary>
		/// Replaces the given words with one new phrase placed at the index of the first word.
		/// Phrases among the input are unpacked, so the new phrase holds plain words only. The text
		/// item list and offsets are left as they are.
		/// </summary>
		public Phrase MergeWordsIntoPhrase(IList<Word> words)
		{
			if (words == null || words.Count == 0)
				throw new ArgumentNullException("words");

			var firstWord = words.First();
			var firstWordIndex = _words.IndexOf(firstWord);
			if (firstWordIndex < 0)
				throw new ArgumentOutOfRangeException("first word does not belong to sentence");
			
			List<Word> removedWords = new List<Word>(words.Count);
			
			foreach (Word word in words)
			{
				var phrase = word as Phrase;
				if (phrase != null)
					removedWords.AddRange(phrase.Words);
				else
					removedWords.Add(word);
				_words.Remove(word);
			}
			
			Phrase newPhrase = new Phrase(removedWords);
			_words.Insert(firstWordIndex, newPhrase);
			if (newPhrase.OwnerTextSnippet != null)
				newPhrase.OwnerTextSnippet.InsertPhrase(newPhrase, removedWords);

			if (this.SentenceType == SentenceType.RunningTextWithLabel)
				UpdateLabelSize();

			return newPhrase;
		}

		/// <summary>
		/// For each label word, counts how many preceding words belong to its label by scanning
		/// left and accumulating text length without whitespace. The scan stops after 60
		/// characters, at a comma, semicolon, exclamation or question mark once more than 3
		/// characters are counted, at a word from a different text snippet, or at the bound set by
		/// the previous LabelWordCount.
		/// </summary>
		public bool UpdateLabelSize()
		{
			bool hasLabel = false;
			for (int i = 0; i < _words.Count; i++)
			{
				if (_words[i].IsLabelInSentence)
				{
					hasLabel = true;
					int labelSize = _words[i].Text.Length;
					int labelWordCount = 1;
					// Because the bound comes from the old count, the label can shrink or stay the
					// same but never grow. Example: i = 5 and LabelWordCount = 3 give a bound of
					// 2, so only words 4 and 3 are checked and the result is at most 3.
					int labelStartIndex = i - _words[i].LabelWordCount;
					TextSnippet labelOwnerTextSnippet = _words[i].OwnerTextSnippet;

					// Calculate size from right
					for (int j = i - 1; j >= 0; j--)
					{
						if (j <= labelStartIndex)
						{
							break;
						}
						Word word = _words[j];

						if (labelSize>60 || 
						    ((word.Text == "," || word.Text == ";" || word.Text == "!" || word.Text == "?") && labelSize>3) ||
							labelOwnerTextSnippet != word.OwnerTextSnippet)
							break;

						labelSize += word.Text.Length;
						labelWordCount++;
					}
					_words[i].LabelWordCount = labelWordCount;
				}
			}

			return hasLabel;

		}

		/// <summary>
		/// Returns the item itself if it is a word, otherwise the top-level word whose trailing
		/// whitespace contains it, or null when no word owns it, such as leading whitespace.
		/// </summary>
		public Word GetAttachedWord(TextItem textItem)
		{
			if (textItem == null)
			{
				return null;
			}

			if (textItem is Word)
			{
				return textItem as Word;
			}

			foreach (Word item in _readOnlyWords)
			{
				if (item.FollowingWhitespaces.Contains(textItem))
				{
					return item;
				}
			}

			return null;
		}

		/// <summary>
		/// Appends the other sentence's items and words after this sentence's last word, taking
		/// ownership and rebasing offsets. Example: a last word at offset 10 with total length 6
		/// makes the appended items start at 16. Last() throws if this sentence has no words.
		/// </summary>
		internal void AppendSentenceWords(Sentence nextSentence)
		{
			//// Find last word's end offset
			var lastWord = _words.Last();
			var sentenceOffset = lastWord.WordOffset + lastWord.TotalTextLength;

			int offset = sentenceOffset;

			foreach (TextItem item in nextSentence.TextItems)
			{
				item.OwnerSentence = this;
				item.WordOffset = offset;
				_textItems.Add(item);
				offset += item.Text.Length;
			}

			// The length becomes the end of the last appended item, measured from this sentence's
			// start.
			_textLength = offset;

			offset = sentenceOffset;

			foreach (Word word in nextSentence.Words)
			{
				word.OwnerSentence = this;
				word.WordOffset = offset;
				_words.Add(word);
				offset += word.TotalTextLength;
			}
		}		

		////----------------------------------------------
		//// Internal methods
		////----------------------------------------------
		internal void internalSave(XmlTextWriter writer, ref Int32 currentTextItemID)
		{
			writer.WriteStartElement(XML_ELEMENT_SENTENCE);

			writer.WriteAttributeString(XML_ATTRIBUTE_SENTENCE_OFFSET, _sentenceOffset.ToString());
			writer.WriteAttributeString(XML_ATTRIBUTE_TEXT_LENGTH, _textLength.ToString());
			writer.WriteAttributeString(XML_ATTRIBUTE_SPLIT, (_wasSplit) ? "1" : "0" );
			writer.WriteAttributeString(XML_ATTRIBUTE_STYPE, ((int)_sentenceType).ToString());

			// The Words element is written only when there is at least one word; on load an absent
			// Words element leaves both lists empty.
			if (_words != null && _words.Count > 0)
			{
				writer.WriteStartElement(XML_ELEMENT_WORDS);

				foreach (Word word in _words)
				{
					word.internalSave(writer, ref currentTextItemID);
				}

				writer.WriteEndElement();

			}
					
			writer.WriteEndElement();
		}

		/// <summary>
		/// Loads consecutive Sentence elements and stops at the first node that is neither a
		/// Sentence start nor a Sentence end element, leaving the reader on that node for the
		/// caller.
		/// </summary>
		internal static void internalLoadSentenceList(ObservableCollection<Sentence> sentences, XmlTextReader reader, Paragraph ownerParagraph)
		{
			if (!reader.IsEmptyElement)
			{
				bool hasNextNode = false;

				hasNextNode = reader.Read();

				while (hasNextNode)
				{
					if (reader.NodeType == XmlNodeType.Element && reader.Name == XML_ELEMENT_SENTENCE)
					{
						Sentence newSentence = new Sentence(reader, ownerParagraph);
						sentences.Add(newSentence);
					}
					else if (reader.NodeType != XmlNodeType.EndElement || reader.Name != XML_ELEMENT_SENTENCE)
					{
						break;
					}

					hasNextNode = reader.Read();
				}
			}
		}

		/// <summary>
		/// Builds a new sentence from the first sentence's items and words followed by the
		/// second's. The labelled type wins if either sentence has it, otherwise the first
		/// sentence's type is used, and the merged sentence starts at the first sentence's offset.
		/// </summary>
		public static Sentence MergeSentences(Sentence firstSentence, Sentence secondSentence)
		{
			if (firstSentence == null)
				throw new ArgumentNullException("firstSentence");

			if (secondSentence == null)
				throw new ArgumentNullException("secondSentence");

			Sentence mergedSentence = new Sentence();
			foreach (var item in firstSentence.TextItems)
			{
				mergedSentence._textItems.Add(item);  
			}

			foreach (var item in secondSentence.TextItems)
			{
				mergedSentence._textItems.Add(item);  
			}

			foreach(var item in firstSentence.Words)
			{
				mergedSentence._words.Add(item);
			}

			foreach (var item in secondSentence.Words)
			{
				mergedSentence._words.Add(item);
			}

			if (firstSentence.SentenceType == SentenceType.RunningTextWithLabel || secondSentence.SentenceType == SentenceType.RunningTextWithLabel)
			{
				mergedSentence.SentenceType = SentenceType.RunningTextWithLabel;
			}
			else
			{
				mergedSentence.SentenceType = firstSentence.SentenceType;

			}
			mergedSentence.updateMergedSentence(firstSentence.SentenceOffset);
			return mergedSentence;
		}

		/// <summary>
		/// Puts the given words, each followed by its trailing whitespace items, in front of the
		/// main sentence and takes the main sentence's type.
		/// </summary>
		public static Sentence MergeSentences(List<Word> words, Sentence mainSentence)
		{
			if (words == null)
				throw new ArgumentNullException("words");

			if (mainSentence == null)
				throw new ArgumentNullException("secondSentence");

			Sentence mergedSentence = new Sentence();
			foreach (var item in words)
			{
				mergedSentence._textItems.Add(item);
				foreach(var whiteItem in item.FollowingWhitespaces)
				{
					mergedSentence._textItems.Add(whiteItem);  
				}
			}

			foreach (var item in mainSentence.TextItems)
			{
				mergedSentence._textItems.Add(item);  
			}

			foreach(var item in words)
			{
				mergedSentence._words.Add(item);
			}

			foreach (var item in mainSentence.Words)
			{
				mergedSentence._words.Add(item);
			}

			mergedSentence.SentenceType = mainSentence.SentenceType;
			mergedSentence.updateMergedSentence(mainSentence.SentenceOffset);
			// Moves the start back by the length of the prepended text. Example: main offset 100
			// and length 20 with a merged length of 32 give an offset of 88.
			mergedSentence._sentenceOffset -= mergedSentence._textLength - mainSentence.TextLength;
			return mergedSentence;
		}

		/// <summary>
		/// Rebases every item and word from zero in list order, takes ownership of them, sets the
		/// text length to the end of the last item and stores the given start offset.
		/// </summary>
		private void updateMergedSentence(int sentenceOffset)
		{
			int offset = 0;
			foreach (var item in _textItems)
			{
				item.OwnerSentence = this;
				item.WordOffset = offset;
				offset += item.Text.Length;
			}
			_textLength = offset;

			offset = 0;
			foreach (var word in _words)
			{
				word.OwnerSentence = this;
				word.SetWordOffset(offset);
				offset += word.TotalTextLength;
			}

			_sentenceOffset = sentenceOffset;
		}


	}
}
