/*
 * Represents a paragraph as an ordered list of sentences with a bounding rectangle, which is
 * either computed from its words or read from XML. The public constructor takes existing
 * sentences, claims them as its own and sizes the rectangle from their words. The XML constructor
 * and internalSave read and write the same attributes and the nested Sentences element.
 * internalLoadParagraphList drives the XML constructor for each Paragraph element in a container.
 * The splitting and merging methods change _sentences in place, and the read-only Sentences view
 * exposes those changes directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml;

namespace Alnonex.Gavia {

    // A paragraph contains one or more sentences, which may be consist 
    // of titles, labels or regular text. Ideally this corresponds to 
    // a full paragraph
    public class Paragraph : BoundingRectangle {

        /// <summary>
        /// These names are shared by internalSave and the XML constructor, so renaming one changes
        /// the file format in both directions.
        /// </summary>
        private const string XML_ELEMENT_PARAGRAPH = "Paragraph";
        private const string XML_ATTRIBUTE_PARAGRAPH_TYPE = "type";
        private const string XML_ATTRIBUTE_TRAINED_PARAGRAPH_TYPE = "trainedParagraphType";
        private const string XML_ATTRIBUTE_CONFIRMED = "confirmed";
        private const string XML_ATTRIBUTE_LEFT = "l";
        private const string XML_ATTRIBUTE_TOP = "t";
        private const string XML_ATTRIBUTE_WIDTH = "w";
        private const string XML_ATTRIBUTE_HEIGHT = "h";
        private const string XML_ELEMENT_SENTENCES = "Sentences";

        private ObservableCollection<Sentence> _sentences;
        /// <summary>
        /// Wraps the same collection as _sentences, so observers of Sentences see every insert and
        /// removal made by the editing methods.
        /// </summary>
        private ReadOnlyObservableCollection<Sentence> _readOnlySentences;
        private ParagraphType _paragraphType;
        private Page _ownerPage;
        /// <summary>
        /// Stays empty unless set or loaded, and internalSave writes it only when it is non-empty.
        /// </summary>
        private string _trainedParagraphType;
        private bool _isConfirmed;

        public Paragraph(IList<Sentence> sentences, ParagraphType paragraphType) {
            if (sentences == null) {
                throw new ArgumentNullException("paragraphs");
            }
            // Make sure all sentences are refer to this paragraph 
            foreach (Sentence sentence in sentences) {
                // Owners are set on the caller's sentences before they are copied, because the
                // ObservableCollection built next holds a separate copy of the list.
                sentence.OwnerParagraph = this;
            }
            _sentences = new ObservableCollection<Sentence>(sentences);
            _readOnlySentences = new ReadOnlyObservableCollection<Sentence>(_sentences);
            _paragraphType = paragraphType;
            _trainedParagraphType = string.Empty;
            _isConfirmed = false;
            // If there are no words to measure, the rectangle keeps the base class defaults.
            UpdateBoundingRectangle();
        }

        /// <summary>
        /// Expects the reader on a Paragraph start element and consumes it up to its matching end
        /// tag. Any attribute that is absent leaves its field at the default set below, and unknown
        /// attributes are ignored.
        /// </summary>
        internal Paragraph(XmlTextReader reader, Page ownerPage) {
            _sentences = new ObservableCollection<Sentence>();
            _readOnlySentences = new ReadOnlyObservableCollection<Sentence>(_sentences);
            _trainedParagraphType = string.Empty;
            _isConfirmed = false;
            Left = 0;
            Top = 0;
            Width = 0;
            Height = 0;
            _ownerPage = ownerPage;

            bool readNextNode;
            string startNodeName = reader.Name;
            for (readNextNode = reader.MoveToFirstAttribute(); readNextNode == true; readNextNode = reader.MoveToNextAttribute()) {
                switch (reader.Name) {
                case XML_ATTRIBUTE_PARAGRAPH_TYPE:
                    // The stored integer is cast to the enum without a range check.
                    this._paragraphType = (ParagraphType)reader.ReadContentAsInt();
                    break;
                case XML_ATTRIBUTE_TRAINED_PARAGRAPH_TYPE:
                    this._trainedParagraphType = reader.ReadContentAsString();
                    break;
                case XML_ATTRIBUTE_CONFIRMED:
                    // Accepts the "1"/"0" that internalSave writes as well as "true"/"false".
                    this._isConfirmed = reader.ReadContentAsBoolean();
                    break;
                case XML_ATTRIBUTE_TOP:
                    this._top = reader.ReadContentAsInt();
                    break;
                case XML_ATTRIBUTE_LEFT:
                    this._left = reader.ReadContentAsInt();
                    break;
                case XML_ATTRIBUTE_WIDTH:
                    this._width = reader.ReadContentAsInt();
                    break;
                case XML_ATTRIBUTE_HEIGHT:
                    this._height = reader.ReadContentAsInt();
                    break;
                default:
                    break;
                }
            }
            // If it is an empty line no child nodes will be found as well.
            reader.MoveToElement();
            // A self-closing Paragraph has no end tag to look for, so the constructor returns with
            // no sentences.
            if (reader.IsEmptyElement == false) {
                // Read all childnodes (if any)
                while (reader.Read() == true) {
                    switch (reader.NodeType) {
                    case XmlNodeType.Element:
                        switch (reader.Name) {
                        case XML_ELEMENT_SENTENCES:
                            // The sentence loader fills _sentences directly and passes this
                            // paragraph as each sentence's owner.
                            Sentence.internalLoadSentenceList(_sentences, reader, this);
                            break;
                        default:
                            break;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        // Only the end tag with the start element's own name stops the loop, and
                        // that leaves the reader on it for the caller.
                        if (reader.Name == startNodeName) {
                            // If a end node for this element is found obtain out.
                            return;
                        }
                        break;
                    }
                }
                // Reached only if the input runs out before the Paragraph end tag.
                throw new XmlException(string.Format("Missing XML end node for node '{0}'", startNodeName));
            }
        }

        /// <summary>
        /// Computes the union of all word rectangles. For example, words spanning (10,5)-(50,20)
        /// and (60,25)-(100,40) give Left 10, Top 5, Width 90 and Height 35.
        /// </summary>
        private void UpdateBoundingRectangle() {
            if (_sentences.Count == 0) {
                return;
            }
            // Only the first sentence is checked for words, so an empty first sentence skips the
            // computation even if later sentences have words.
            if (_sentences[0].Words.Count == 0) {
                return;
            }
            Word firstWord = _sentences[0].Words[0];
            // Only the first word is tested for an empty size; later words take part in the
            // min/max regardless.
            if (firstWord.Width == 0 && firstWord.Height == 0) {
                return; // We can't obtain rectangle, if the first word doesn't have one.
            }
            int left = firstWord.Left;
            int top = firstWord.Top;
            int right = firstWord.Right;
            int bottom = firstWord.Bottom;
            foreach (Sentence sentence in _sentences) {
                foreach (Word word in sentence.Words) {
                    left = Math.Min(left, word.Left);
                    top = Math.Min(top, word.Top);
                    right = Math.Max(right, word.Right);
                    bottom = Math.Max(bottom, word.Bottom);
                }
            }
            Left = left;
            Top = top;
            Width = right - left;
            Height = bottom - top;
        }

        public ReadOnlyObservableCollection<Sentence> Sentences {
            get { return _readOnlySentences; }
        }

        public ParagraphType ParagraphType {
            get { return _paragraphType; }
            set { _paragraphType = value; }
        }

        public Page OwnerPage {
            get { return _ownerPage; }
            internal set { _ownerPage = value; }
        }

        public string Text {
            get {
                StringBuilder paragraphBuilder = new StringBuilder();
                foreach (Sentence sentence in _sentences) {
                    foreach (Word word in sentence.Words) {
                        // No separator is inserted, so any spacing between words has to come from
                        // FullText itself.
                        paragraphBuilder.Append(word.FullText);
                    }
                }
                return paragraphBuilder.ToString();
            }
        }

        public int TotalWordCount {
            get {
                int numberOfWords = 0;
                foreach (Sentence sentence in _sentences) {
                    numberOfWords += sentence.Words.Count;
                }
                return numberOfWords;
            }
        }

        public int TotalLineCount {
            get {
                // Enumerable.Last throws if there are no sentences or the last sentence has no
                // words.
                Word lastWordInParagraph = _sentences.Last().Words.Last();
                return lastWordInParagraph.TextLineIndex + 1;
            }
        }

        public int ParagraphIndex {
            // Acts as a sort key ordered by Top and then by Left. For example, Top 3 and Left 250
            // give 30250. The ordering holds only while Left stays below 10000.
            get { return 10000 * this.Top + this.Left; }
        }

        public string TrainedParagraphType {
            get { return _trainedParagraphType; }
            set { _trainedParagraphType = value; }
        }

        public bool IsConfirmed {
            get { return _isConfirmed; }
            set { _isConfirmed = value; }
        }

        public void ApplySentenceSplitting() {
            // Sentences are walked backwards, so inserting at i+1 never shifts a sentence that is
            // still waiting to be processed.
            for (int i = _sentences.Count-1; i >= 0; i--) {
                Sentence sentence = _sentences[i];
                sentence.WasSplit = true;
                // Starts at the second-to-last word, so a split flag on the final word never
                // produces an empty tail. Walking backwards keeps the earlier word indices valid
                // after each split.
                for (int j = sentence.Words.Count-2; j >= 0; j--) {
                    if (sentence.Words[j].SplitSentenceAfterWord) {
                        Sentence newSentence = sentence.SplitSentenceAtWord(j+1);
                        newSentence.WasSplit = true;
                        newSentence.OwnerParagraph = this;
                        newSentence.SentenceType = sentence.SentenceType;
                        sentence.SentenceType = SentenceType.RunningText;
                        // Each piece is inserted directly after the source sentence, so pieces cut
                        // later land ahead of earlier ones and reading order is kept. For example,
                        // ABCD with flags after A and C becomes [A][BC][D]. Only the last piece,
                        // [D], keeps the original type, and the others become RunningText.
                        _sentences.Insert(i+1, newSentence);
                    }
                }
            }
        }

        /// <summary>
        /// Appends the next sentence's words and drops it. The rectangle and word offsets are not
        /// recalculated here.
        /// </summary>
        public void MergeNextSentence(Sentence sentence) {
            int sentenceIndex = _sentences.IndexOf(sentence);
            if (sentenceIndex == -1) {
                throw new ArgumentException("MergeNextSentence: The specified sentence doesn't belong to this paragraph");
            }
            int nextSentenceIndex = sentenceIndex + 1;
            if (nextSentenceIndex >= _sentences.Count) {
                throw new ArgumentException("MergeNextSentence: There is no next sentence to merge.");
            }
            Sentence nextSentence = _sentences[nextSentenceIndex];
            sentence.AppendSentenceWords(nextSentence);
            _sentences.RemoveAt(nextSentenceIndex);
        }

        /// <summary>
        /// Sentence offsets count from the start of the paragraph, and text item offsets count from
        /// the start of their sentence. For example, items "Hi" and " " get offsets 0 and 2, and
        /// the next sentence's offset is the previous offset plus this sentence's TextLength.
        /// </summary>
        public void ResetWordOffsets() {
            int sentenceOffset = 0;
            for (int sentenceIndex = 0; sentenceIndex < _sentences.Count; sentenceIndex++) {
                int wordOffsetInSentence = 0;
                Sentence sentence = _sentences[sentenceIndex];
                sentence.SentenceOffset = sentenceOffset;
                for (int wordIndex = 0; wordIndex < sentence.TextItems.Count; wordIndex++) {
                    TextItem textItem = sentence.TextItems[wordIndex];
                    textItem.WordOffset = wordOffsetInSentence;
                    wordOffsetInSentence += textItem.Text.Length;
                }
                sentenceOffset += sentence.TextLength;
            }
        }

        // Query in reverse mode, to find corresponding label
        public Sentence GetCorrespondingLabelSentence(Sentence referenceSentence) {
            if (referenceSentence == null) {
                throw new ArgumentNullException("referenceSentence");
            }

            // A result of -1 (not found) and 0 (first sentence) both fail the next test, because
            // no sentence can precede them.
            int index = _sentences.IndexOf(referenceSentence);
            if (index <= 0) {
                return null;
            }

            // Returns the nearest Label above the reference, skipping any other sentence types in
            // between.
            for (int searchIndex = index-1; searchIndex >= 0; searchIndex--) {
                Sentence sentence = _sentences[searchIndex];
                if (sentence.SentenceType == SentenceType.Label) {
                    return sentence;
                }
            }
            return null;
        }

        /// <summary>
        /// Only the first sentence can be the header. The method returns null when the reference
        /// itself is that first sentence, and a null reference is accepted.
        /// </summary>
        public Sentence GetCorrespondingHeaderSentence(Sentence referenceSentence) {
            if (_sentences.Count > 0) {
                Sentence sentence = _sentences[0];
                if (sentence.SentenceType == SentenceType.Header &&  sentence != referenceSentence) {
                    return sentence;
                }
            }
            return null;
        }

        /// <summary>
        /// currentTextItemID is passed by reference through every sentence, so numbering continues
        /// across sentences and across paragraphs.
        /// </summary>
        internal void internalSave(XmlTextWriter writer, ref int currentTextItemID) {
            writer.WriteStartElement(XML_ELEMENT_PARAGRAPH);
            writer.WriteAttributeString(XML_ATTRIBUTE_PARAGRAPH_TYPE, ((int) this._paragraphType).ToString());
            writer.WriteAttributeString(XML_ATTRIBUTE_CONFIRMED, this._isConfirmed ? "1" : "0");
            // Zero coordinates are left out because the loader already defaults them to 0.
            if (this._left != 0) {
                writer.WriteAttributeString(XML_ATTRIBUTE_LEFT, this._left.ToString());
            }
            if (this._top != 0) {
                writer.WriteAttributeString(XML_ATTRIBUTE_TOP, this._top.ToString());
            }
            if (this._width != 0) {
                writer.WriteAttributeString(XML_ATTRIBUTE_WIDTH, this._width.ToString());
            }
            if (this._height != 0) {
                writer.WriteAttributeString(XML_ATTRIBUTE_HEIGHT, this._height.ToString());
            }
            if (string.IsNullOrEmpty(_trainedParagraphType) == false) {
                writer.WriteAttributeString(XML_ATTRIBUTE_TRAINED_PARAGRAPH_TYPE, this._trainedParagraphType);
            }
            // When there are no sentences, the Sentences element is omitted and a reload gives an
            // empty list.
            if (this._sentences != null && this._sentences.Count > 0) {
                writer.WriteStartElement(XML_ELEMENT_SENTENCES);
                foreach (Sentence sentence in this._sentences) {
                    sentence.internalSave(writer, ref currentTextItemID);
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Expects the reader on the container element. It reads Paragraph elements until it meets
        /// any node other than a Paragraph start or end tag, and leaves the reader on that node.
        /// </summary>
        static internal void internalLoadParagraphList(ObservableCollection<Paragraph> paragraphList, XmlTextReader reader, Page ownerPage) {
            // If it is an empty line no child nodes will be found as well.
            if (reader.IsEmptyElement == true)
                return;

            // Read all childnodes (if any)
            while (reader.Read() == true) {
                if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == XML_ELEMENT_PARAGRAPH)) {
                    // The constructor consumes the whole Paragraph element, so the next Read
                    // continues after it.
                    Paragraph paragraph = new Paragraph(reader, ownerPage);
                    paragraphList.Add(paragraph);
                } else if ((reader.NodeType != XmlNodeType.EndElement) || (reader.Name != XML_ELEMENT_PARAGRAPH)) {
                    return;
                }
            }
        }
    }
}
