using Alnonex.Taldetro.PDF;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Alnonex.Gavia
{
    /// <summary>
    /// Class for parsing plain text into sentences and tokens.
    /// </summary>
    public static class SentenceParser
    {
        /// <summary>
        /// Only characters that char.IsSymbol also accepts are checked against this set. A match
        /// becomes a CurrencySymbol item, which is always emitted as its own one-character Word.
        /// </summary>
        private static char[] _currencySmbols = new char[] { '€', '$', '¥', '£', '₪', '₩', '฿', '₤', '₴' };

        /// <summary>
        /// Parses a text into a <see cref="Document"/> object.
        /// </summary>
        /// <param name="inputText">Source text</param>
        /// <remarks>
        /// This method creates a <see cref="Document"/> object having on Page, that has one Paragraph, that has one Sentence and its Words and WhideSpaces.
        /// If a source text has several paragraphs of text, then you should split them and process each paragraph separately.
        /// No other objects line sections or tables are created.
        /// </remarks>
        /// <returns></returns>
        public static Document ParsePlainTextIntoDocument(string filename, string inputText)
        {
            // The whole text becomes one sentence in one paragraph on page 0. HasLayoutInformation
            // is false because plain text carries no coordinates.
            Sentence s = ParsePlainTextIntoSentence(inputText);
            List<Page> pages = new List<Page>();
            List<Paragraph> paras = new List<Paragraph>();
            var p = new Paragraph(new List<Sentence> { s }, ParagraphType.Undefined);
            paras.Add(p);
            var page = new Page(paras, 0) { HasLayoutInformation = false };
            pages.Add(page);

            return new Document(pages, filename);
        }
        /// <summary>
        /// Parses the plain text into sentence.
        /// </summary>
        /// <param name="inputText">The input text.</param>
        /// <returns></returns>
        public static Sentence ParsePlainTextIntoSentence(string inputText)
        {
            // Offsets start at 0 and no character offsets are passed, so every Word gets Width 0.
            return new Sentence(ParsePlainTextIntoTextItems(inputText, 0, null), 0);
        }

        /// <summary>
        /// Parses the plain text into text items (words and whitespaces).
        /// </summary>
        /// <param name="inputText">The input text.</param>
        /// <returns></returns>
        public static List<TextItem> ParsePlainTextIntoTextItems(string inputText, int textOffset, List<int> charOffsets = null)
        {
            // Only runs of Letters or runs of Digits are grouped into one item. Every other
            // character, including each whitespace character, becomes its own item. Whitespace
            // items are plain TextItems and all others are Words; WordOffset is the index in
            // inputText plus textOffset. For example, "ab12 ½," gives "ab", "12", " ", "½" and
            // ",". Empty input gives an empty list, and a null inputText throws at Length.
            List<TextItem> words = new List<TextItem>();
            // Declared outside the loop so the trailing run after the loop can use i, which by
            // then equals inputText.Length.
            int i = 0;

            int startCharacter = 0;
            TextType lastCharType = TextType.Undefined;
            bool start = false;
            for (; i < inputText.Length; i++)
            {
                bool extraSeparator = false;
                char c = inputText[i];
                TextType t;
                // char.IsDigit accepts only decimal digits, which are grouped. Other numeric
                // characters such as '½' fall through to IsNumber and are split off singly.
                if (char.IsDigit(c)) { t = TextType.Digits; }
                else if (char.IsLetter(c)) { t = TextType.Letters; }
                else if (c == '&' || c == '#')
                {
                    // Make this character be a word separator, so "&gt;" becomes "&", "gt", and ";".
                    t = TextType.Letters;
                    extraSeparator = true;
                }
                else if (char.IsWhiteSpace(c)) { t = TextType.WhiteSpace; }
                else if (char.IsPunctuation(c))
                {
                    switch (c)
                    {
                        // Straight and curly double quotes get their own type; single quotes and
                        // all other punctuation stay Punctuation.
                        case '\u0022': // '"'
                        case '“': // '“'
                        case '”': // '”'
                            t = TextType.Quote;
                            break;
                        default:
                            t = TextType.Punctuation;
                            break;
                    }
                }
                else if (char.IsNumber(c)) { t = TextType.Numbers; }
                else if (char.IsSymbol(c))
                {
                    if (_currencySmbols.Contains(c))
                    {
                        t = TextType.CurrencySymbol;
                    }
                    else
                    {
                        t = TextType.OtherSymbol;
                    }
                }
                else if (char.IsSurrogate(c))
                {
                    // A surrogate is neither letter nor symbol to the char methods, so both halves
                    // of a pair are classed as Letters. The pair then stays together inside a
                    // letter run.
                    t = TextType.Letters;
                }
                else { t = TextType.Other; }
                // A run ends when the type changes, so "abc123" gives "abc" and "123". It also
                // ends at '&' or '#', which is never merged into the run before it.
                if (start && (t != lastCharType || extraSeparator))
                {
                    TextItem ti;
                    string text = inputText.Substring(startCharacter, i - startCharacter);
                    if (lastCharType == TextType.WhiteSpace)
                    {
                        ti = new TextItem(text, lastCharType, startCharacter + textOffset);
                    }
                    else
                    {
                        ti = new Word(text, lastCharType, startCharacter + textOffset);
                        ti.Width = getItemWidth(charOffsets, startCharacter, i - startCharacter);
                    }
                    words.Add(ti);
                    start = false;
                    // startCharacter and lastCharType are set again below if the current character
                    // opens a new run.
                    startCharacter = i;
                    lastCharType = t;
                }

                // Either emit the current character alone or open a run. Only Letters and Digits
                // open a run, so start is true only while lastCharType is one of those.
                if (!start)
                {
                    // Put the current character separately in case
                    bool forceSeparator = false;
                    switch (t)
                    {
                        case TextType.WhiteSpace:
                        case TextType.Numbers:
                        case TextType.Punctuation:
                        case TextType.Quote:
                        case TextType.Brackets:
                        case TextType.CurrencySymbol:
                        case TextType.OtherSymbol:
                            forceSeparator = true;
                            break;
                        case TextType.Letters:
                        case TextType.Digits:
                            break;
                        default:
                            forceSeparator = true;
                            break;
                    }
                    // extraSeparator makes '&' and '#' a single-character Letters Word even though
                    // Letters normally opens a run.
                    if (forceSeparator || extraSeparator)
                    {
                        TextItem ti;
                        string text = inputText.Substring(i, 1);
                        if (t == TextType.WhiteSpace)
                        {
                            ti = new TextItem(text, t, i + textOffset);
                        }
                        else
                        {
                            ti = new Word(text, t, i + textOffset);
                            ti.Width = getItemWidth(charOffsets, i, 1);
                        }
                        words.Add(ti);
                        start = false;
                    }
                    else
                    {
                        lastCharType = t;
                        startCharacter = i;
                        start = true;
                    }
                }
            }
            if (start)
            {
                TextItem ti;
                // The run reaches the end of the text; i equals inputText.Length here, so the
                // width call uses the same length as the substring.
                string text = inputText.Substring(startCharacter);
                if (lastCharType == TextType.WhiteSpace)
                {
                    ti = new TextItem(text, lastCharType, startCharacter + textOffset);
                }
                else
                {
                    ti = new Word(text, lastCharType, startCharacter + textOffset);
                    ti.Width = getItemWidth(charOffsets, startCharacter, i - startCharacter);
                }
                words.Add(ti);
            }

            // Every whitespace character was emitted alone, so a CR LF pair arrives as two
            // adjacent items and is merged here.
            words = MergeLineBreaks(words);
            return words;
        }

        /// <summary>
        /// charOffsets[k] is read as the right edge of character k, measured from the start of the
        /// text. An item's width is its last edge minus the edge before its first character. For
        /// example, offsets 10, 18, 25 give "bc" (start 1, length 2) a width of 25 − 10 = 15, and
        /// "a" a width of 10. Returns 0 when there are no offsets, when the index is past the list,
        /// or when the result is negative.
        /// </summary>
        private static int getItemWidth(List<int> charOffsets, int startChar, int len)
        {
            if (charOffsets == null || charOffsets.Count == 0)
            {
                return 0;
            }
            int prevPos = startChar - 1;
            int curPos = startChar + len - 1;
            if (curPos >= charOffsets.Count)
            {
                // This would indicate an error in the offsets.
                return 0;
            }
            int width;
            if (prevPos == -1)
            {
                width = charOffsets[curPos];
            }
            else
            {
                width = charOffsets[curPos] - charOffsets[prevPos];
            }
            if (width < 0)
            {
                return 0;
            }
            return width;
        }

        /// <summary>
        /// Replaces each "\r" item directly followed by a "\n" item with one "\r\n" whitespace item
        /// that keeps the CR's offset. The list is changed in place and the same instance is
        /// returned; lists with fewer than two items come back untouched.
        /// </summary>
        private static List<TextItem> MergeLineBreaks(List<TextItem> textItems)
        {
            if (textItems.Count < 2) { return textItems; }
            TextItem last = textItems[0];
            // We save the merged line break (one position back, as a result of the merge) to make this an online loop
            for (int i = 1; i < textItems.Count; i++)
            {
                TextItem t = textItems[i];
                if (last.Text == "\r" && t.Text == "\n")
                {
                    TextItem merged = new TextItem("\r\n", TextType.WhiteSpace, last.WordOffset);

                    // Inserting at i − 1 shifts the CR to i and the LF to i + 1, and RemoveRange
                    // drops both. The merged item is never "\r", so "\r\r\n" yields "\r" and
                    // "\r\n".
                    textItems.Insert(i - 1, merged);
                    textItems.RemoveRange(i, 2);
                    last = merged;
                    // We remove the just-merged element and the removed element, so we go back by one i-- on next loop.
                    i--;
                }
                else
                {
                    last = t;
                }
            }
            return textItems;
        }

        #region [Documents from PDF]
        /// <summary>
        /// Parses the PDF into a <see cref="Document"/>.
        /// </summary>
        /// <param name="filename">The source PDF file path.</param>
        /// <param name="xResolution">Required PDF resolution (dpi, horizontal).</param>
        /// <param name="yResolution">Required PDF resolution (dpi, vertical).</param>
        /// <returns></returns>
        public static Document ParsePDFIntoDocument(string filename, double xResolution, double yResolution)
        {
            List<Page> pages = new List<Page>();
            // Returning inside the using disposes pdfDoc only after every page has been read into
            // plain lists. Each page index follows the PDF page order.
            using (PDFDocument pdfDoc = new PDFDocument(filename))
            {
                for (int i = 0; i < pdfDoc.PageCount; i++)
                {
                    Page gp = new Page(GetTextItemsFromPDFPage(pdfDoc.Pages[i], xResolution, yResolution), i);
                    gp.HasLayoutInformation = true;
                    pages.Add(gp);
                }
                return new Document(pages, filename);
            }
        }

        /// <summary>
        /// Gets the text items from PDF page.
        /// </summary>
        /// <param name="pdfPage">The PDF page.</param>
        /// <param name="xResolution">Required PDF resolution (dpi, horizontal).</param>
        /// <param name="yResolution">Required PDF resolution (dpi, vertical).</param>
        /// <returns></returns>
        internal static List<Paragraph> GetTextItemsFromPDFPage(PDFPage pdfPage, double xResolution, double yResolution)
        {
            char[] smart_split_chars = new char[] { '(', ')', '{', '}', '[', ']', '-', '/', '\\', '?', '!', ',', '\x2', '.', ':', ';', '!', '?' };

            List<PDFWord> words = pdfPage.GetPageText(xResolution, yResolution, true, smart_split_chars);
            List<Sentence> sentences = new List<Sentence>();
            List<Word> textWords = new List<Word>();

            // The offset, previous word, pending line break and line index carry across PDF words.
            // WordOffset therefore counts characters from the page start, and whitespace at the
            // start of a PDF word attaches to the last Word of an earlier one.
            int currentWordOffset = 0;
            Word previousWord = null;
            bool wasLinebreak = false;
            int textLineIndex = 0;

            for (int i = 0; i < words.Count; i++)
            {
                PDFWord pw = words[i];
                List<Word> pwWords = new List<Word>();
                currentWordOffset = GetWordsFromPDFWord(pw, currentWordOffset, previousWord, pwWords, ref wasLinebreak, ref textLineIndex);
                if (pwWords.Count > 0)
                {
                    textWords.AddRange(pwWords);
                    previousWord = pwWords.Last();
                }
            }
            // All words of the page form one sentence in one paragraph. A page with no words gives
            // an empty list, not an empty paragraph.
            if (textWords.Count > 0)
            {
                Sentence sen = new Sentence(textWords, 0);
                sentences.Add(sen);
            }
            if (sentences.Count > 0)
            {
                return new List<Paragraph> { new Paragraph(sentences, ParagraphType.Undefined) };
            }
            else
            {
                return new List<Paragraph>();
            }
        }

        /// <summary>
        /// Character sets for determining the baseline and ascent of a text
        /// </summary>
        private static HashSet<char> _ochars = new HashSet<char>
        {
            'b', 'd', 'f', 'h', 'i', 'k', 'l', 't',
            'å', 'ã', 'â', 'ä',
            'š',
            'č', 'ć', 'ž',
            'đ',
            'ü', 'ö', 'õ',
            'ê', 'ë'
        };

        private static HashSet<char> _mchars = new HashSet<char>
        {
            'a','c','e','m','n','o','r','s','u','v','w','x','z'
        };

        private static HashSet<char> _uchars = new HashSet<char>
        {
            'g','j','p','q','y'
        };

        /// <summary>
        /// Calculates the baseline and ascent depending on the characters that are present in the word text.
        /// </summary>
        /// <param name="wordText">Word text.</param>
        /// <param name="top">Top coordinate of the text.</param>
        /// <param name="bottom">Bottom coordinate of the text.</param>
        /// <param name="knownBaseline">Known Baseline </param>
        /// <returns>An integer tuple containing the height of the baseline and ascent of the text</returns>
        private static Tuple<int, int> calculateBaselineAndAscent(string wordText, int top, int bottom, int knownBaseline)
        {
            // Coordinates grow downward: height is bottom − top, and the baseline is moved up from
            // bottom. Each character sets only the first flag it matches, tested in the order
            // digit, capital, ',', ascender, x-height, descender. The result is (0, 0) when no
            // digit, capital, ascender or x-height letter is present, e.g. for "gy" or "-". A
            // knownBaseline of 0 means unknown.
            int ascent = 0;
            int baseline = 0;
            int height = bottom - top;

            // Flags for indicating which letters are present
            bool dc = false;    // digit character is present
            bool oc = false;    // ascender character is present
            bool ccom = false;  // ',' is present
            bool qc = false;    // descender character is present
            bool all = false;   // capital character is present
            bool is_semantic = false; // x-height character is present

            bool so_or_all;   // expr used in checking if we want to calculate the baseline/ascent

            foreach (char c in wordText)
            {
                if (char.IsDigit(c))
                {
                    dc = true;
                }
                else if (char.IsUpper(c))
                {
                    all = true;
                }
                else if (c == ',')
                {
                    ccom = true;
                }
                else if (_ochars.Contains(c))
                {
                    oc = true;
                }
                else if (_mchars.Contains(c))
                {
                    is_semantic = true;
                }
                else if (_uchars.Contains(c))
                {
                    qc = true;
                }
            }

            so_or_all = dc || oc || all;

            if (so_or_all || is_semantic)
            {
                if (knownBaseline == 0)
                {
                    baseline = bottom;

                    if (so_or_all)
                    {
                        if (qc)
                        {
                            // With top 100 and bottom 150 (height 50), "Hey" has a capital and a
                            // descender, so baseline = 150 − 10 = 140 and ascent = 140 − 100 = 40.
                            baseline = bottom - (int)(height * 0.2); // baseline is 20% above the bottom
                        }
                        else
                        {
                            if (ccom)
                            {
                                baseline = bottom - (int)(height * 0.08); // baseline is 8% above the bottom
                            }
                        }
                    }
                    else if (is_semantic)
                    {
                        // Only x-height characters (and possibly descenders or ',') are present,
                        // so the top is moved up to a virtual ascender height.
                        if (qc)
                        {
                            // The divisors are 0.58 plus the 0.2 descender share or the 0.08 comma
                            // share. With height 50, "may" gives baseline 150 − 12 = 138 and top
                            // 100 − 14 = 86, so ascent is 52.
                            baseline = bottom - (int)(height * 0.2 / 0.78);
                            top = top - (int)(height * 0.22000000000000008 / 0.78);
                        }
                        else if (ccom)
                        {
                            baseline = bottom - (int)(height * 0.08 / 0.6599999999999999);
                            top = top - (int)(height * 0.22000000000000008 / 0.6599999999999999);
                        }
                        else 
                        {
                            // Calculate virtual top, because there are no digits, capitals or ascenders.
                            top = top - (int)(height * 0.22000000000000008 / 0.58);
                        }
                    }
                    // For "man" with top 100 and bottom 150, top becomes 100 − 18 = 82, baseline
                    // stays 150 and ascent is 68. top is a local copy, so the caller's value is
                    // unchanged.
                    ascent = baseline - top;
                }
                else
                {
                    // A nonzero knownBaseline is used as given. Only the top is raised for
                    // x-height-only text; the descender and comma rules do not apply.
                    int topwithoutUQ = top;
                    if (!so_or_all && is_semantic)
                    {
                        // Calculate virtual top, because there are no digits, capitals or ascenders.
                        topwithoutUQ = top - (int)(height * 0.22000000000000008 / 0.58);
                    }
                    baseline = knownBaseline;
                    ascent = baseline - topwithoutUQ;
                }
            }
            return new Tuple<int, int>(baseline, ascent);
        }

        /// <summary>
        /// Gets the words from PDF word.
        /// </summary>
        /// <param name="pdfWord">The source PDF word.</param>
        /// <param name="currentWordOffset">Current word offset position.</param>
        /// <param name="previousWord">The previous <see cref="Word"/>. Parse may create more than one word from the <cref paramref="pdfWord"/>, whice create a hierarchical structure between words (e.g. hyphenated words). </param>
        /// <param name="words">Word list this function adds the parsed words into.</param>
        /// <param name="wasLinebreak">If this is the first time handling the current <see cref="PDFWord"/>.</param>
        /// <param name="textlineIndex">Index of current textline, referenced from <see cref="PDFPage"/>.</param>
        /// <returns></returns>
        private static int GetWordsFromPDFWord(PDFWord pdfWord, int currentWordOffset, Word previousWord, List<Word> words, ref bool wasLinebreak, ref int textlineIndex)
        {
            // Lays the Words of one PDF word out left to right from pdfWord.Left, each sharing the
            // PDF word's top, height, baseline and ascent. Returns the offset after this text,
            // counting only its characters.
            var text = pdfWord.Text;
            var baselineAndAscent = calculateBaselineAndAscent(text, pdfWord.Top, pdfWord.Top + pdfWord.Height, 0);
            List<TextItem> items = ParsePlainTextIntoTextItems(text, currentWordOffset);
            int pwTxtLen = text.Length;

            int xPos = pdfWord.Left;
            Word w = previousWord;
            int prevWordXPos = previousWord == null ? 0 : previousWord.Left;
            int prevWordRightPos = previousWord == null ? 0 : previousWord.Right;
            foreach (TextItem groupedWord in items)
            {
                Word textWord = groupedWord as Word;
                if (textWord != null)
                {
                    // Word.
                    int wWidth = (int)(pdfWord.Width * ((double)groupedWord.Text.Length / (double)pwTxtLen));
                    // A new line starts after a pending line break, when the word starts left of
                    // the previous word, or when it ends before the previous word's right edge.
                    if (wasLinebreak)
                    {
                        wasLinebreak = false;
                        textlineIndex++;
                    }
                    else if (xPos < prevWordXPos || (xPos + wWidth) < prevWordRightPos)
                    {
                        textlineIndex++;
                    }
                    w = textWord;
                    w.Left = xPos;
                    w.Width = wWidth;
                    w.Top = pdfWord.Top;
                    w.Height = pdfWord.Height;
                    w.TextLineIndex = textlineIndex;
                    w.Baseline = baselineAndAscent.Item1;
                    w.HeightAscent = baselineAndAscent.Item2;
                    words.Add(w);
                    prevWordXPos = xPos;
                    xPos += wWidth;
                    prevWordRightPos = xPos;
                }
                else
                {
                    // The flag stays set until the next Word, possibly in a later PDF word, raises
                    // the line index.
                    if (groupedWord.Text == "\r" || groupedWord.Text == "\n")
                    {
                        wasLinebreak = true;
                    }
                    // Whitespace goes to the last Word seen, which may come from an earlier PDF
                    // word. Whitespace before any Word on the page is dropped, though its
                    // characters still advance the offset.
                    if (w != null)
                    {
                        w.FollowingWhitespaces.Add(groupedWord);
                    }
                }
            }

            return currentWordOffset + text.Length;
        }
        #endregion

        /// <summary>
        /// Gets the words from OCR word.
        /// </summary>
        /// <param name="ocrWord">The source OCR word.</param>
        /// <param name="previousWord">The previous <see cref="Word"/>. Parse may create more than one word from the <cref paramref="ocrWord"/>, whice create a hierarchical structure between words (e.g. hyphenated words). </param>
        /// <param name="currentWordOffset">Current word offset position.</param>
        /// <param name="words">Word list this function adds the parsed words into.</param>
        /// <param name="wasLinebreak">If this is the first time handling the current <see cref="OCRWord"/>.</param>
        /// <param name="textlineIndex">Index of current textline, referenced from <see cref="OCRWord"/>.</param>
        /// <returns></returns>
        private static int GetWordsFromOCRWord(OCRWord ocrWord, Word previousWord, int currentWordOffset, List<Word> words, ref bool wasLinebreak, ref int textlineIndex)
        {
            // Per-character OCR offsets give each Word its width; a zero width falls back to the
            // share by character count below.
            List<TextItem> items = ParsePlainTextIntoTextItems(ocrWord.Text, currentWordOffset, ocrWord.CharOffsets);
            var baselineAndAscent = calculateBaselineAndAscent(ocrWord.Text, ocrWord.Top, ocrWord.Bottom, ocrWord.Baseline);
            int pwTxtLen = ocrWord.Text.Length;
            int charsCount = 0;

            int xPos = ocrWord.Left;
            int prevWordXPos = previousWord == null ? 0 : previousWord.Left;
            int prevWordRightPos = previousWord == null ? 0 : previousWord.Right;
            // Despite its name, prevWasWord is true right after a whitespace item and false after
            // a Word or at the start.
            bool prevWasWord = false;
            foreach (TextItem groupedWord in items)
            {
                Word textWord = groupedWord as Word;
                if (textWord != null)
                {
                    // Word.
                    int wWidth = textWord.Width;
                    if (wWidth == 0)
                    {
                        wWidth = (int)(ocrWord.Width * ((double)groupedWord.Text.Length / (double)pwTxtLen));
                    }
                    if (wasLinebreak)
                    {
                        wasLinebreak = false;
                        textlineIndex++;
                    }
                    else if (xPos < prevWordXPos || (xPos + wWidth) < prevWordRightPos)
                    {
                        textlineIndex++;
                    }
                    textWord.Left = xPos;
                    textWord.Width = wWidth;
                    textWord.Top = ocrWord.Top;
                    textWord.Height = ocrWord.Height;
                    textWord.TextLineIndex = textlineIndex;
                    textWord.Baseline = baselineAndAscent.Item1;
                    textWord.HeightAscent = baselineAndAscent.Item2;
                    words.Add(textWord);
                    prevWordXPos = xPos;
                    xPos += wWidth;
                    prevWordRightPos = xPos;
                    previousWord = textWord;
                    prevWasWord = false;
                }
                else
                {
                    if (previousWord != null)
                    {
                        // A whitespace item is skipped when it comes first or straight after a
                        // Word and matches the first whitespace already on previousWord, so the
                        // same separator is not recorded twice. Otherwise it is attached, with its
                        // offset moved back by the length skipped before it.
                        if (prevWasWord || previousWord.FollowingWhitespaces.Count <= 0 || !(previousWord.FollowingWhitespaces[0].Text == groupedWord.Text))
                        {
                            groupedWord.WordOffset = groupedWord.WordOffset + charsCount;
                            previousWord.FollowingWhitespaces.Add(groupedWord);
                        }
                        else
                        {
                            // Skipped characters are left out of the returned offset and out of
                            // later fallback widths, which are divided by the reduced length.
                            pwTxtLen -= groupedWord.Text.Length;
                            charsCount -= groupedWord.Text.Length;
                        }
                    }
                    // Only an exact "\n" item sets the flag here.
                    if (groupedWord.Text == "\n")
                    {
                        wasLinebreak = true;
                    }
                    prevWasWord = true;
                }
            }
            // Runs when the last item was a Word, or when the text gave no items at all. The added
            // character sits right after this word's counted text and is included in the return
            // value, so the next word's offset follows it.
            if (!prevWasWord && previousWord != null)
            {
                // Parser did not recognize the whitespaces, so we have to check if there were any whitespaces between words.
                switch (ocrWord.FollowingWhitespace)
                {
                    case WhitespaceType.Space:
                        previousWord.FollowingWhitespaces.Add(new TextItem(" ", TextType.WhiteSpace, currentWordOffset + pwTxtLen));
                        pwTxtLen++;
                        break;
                    case WhitespaceType.NewLine:
                        previousWord.FollowingWhitespaces.Add(new TextItem("\n", TextType.WhiteSpace, currentWordOffset + pwTxtLen));
                        pwTxtLen++;
                        wasLinebreak = true;
                        break;
                    case WhitespaceType.Tab:
                        previousWord.FollowingWhitespaces.Add(new TextItem("\t", TextType.WhiteSpace, currentWordOffset + pwTxtLen));
                        pwTxtLen++;
                        break;
                    default:
                        break;
                }
            }
            return currentWordOffset + pwTxtLen;
        }

        /// <summary>
        /// Gets the position hash code.
        /// </summary>
        /// <param name="word">The word.</param>
        /// <returns></returns>
        internal static ulong GetPositionHashCode(OCRWord word)
        {
            // Each value takes a 16-bit field; for example, Left 10, Top 20, Width 30, Height 40
            // give 0x000A0014001E0028. Keys stay distinct only while all four values are in
            // 0..65535. Higher bits of Top, Width and Height are ORed into the next field, and
            // Left keeps only its low 16 bits.
            return
                (((ulong)((uint)word.Left)) << 48) |
                (((ulong)((uint)word.Top)) << 32) |
                (((ulong)((uint)word.Width)) << 16) |
                ((uint)word.Height);
        }

        /// <summary>
        /// Gets the text items from a collection OCR words and build <see cref="Paragraph"/> objects from them.
        /// </summary>
        /// <param name="ocrWords">The ocr words.</param>
        /// <returns></returns>
        internal static List<Paragraph> GetTextItemsFromOCRWords(List<OCRWord> ocrWords, Page page)
        {
            // All OCR words become one sentence in a single paragraph owned by page. Unlike the
            // PDF path, the paragraph is returned even when it has no sentences.
            List<Sentence> sentences = new List<Sentence>();
            List<Word> textWords = new List<Word>();

            Word previousWord = null;
            bool wasLinebreak = false;
            int textlineIndex = 0;
            int lastTextlineIndex = 0;
            int currentWordOffset = 0;
            // Keeps track of duplicate words (vertical and largely horizontal duplicates).
            HashSet<ulong> wordPositions = new HashSet<ulong>();
            foreach (OCRWord ocrWord in ocrWords)
            {
                // Filter duplicate words (vertical and largely horizontal duplicates).
                if (ocrWord.Width > 0 && ocrWord.Height > 0)
                {
                    // Only an exact match of all four box values counts as a duplicate, whatever
                    // the text. Words with zero width or height are never filtered.
                    ulong positionHash = GetPositionHashCode(ocrWord);
                    if (wordPositions.Contains(positionHash))
                    {
                        continue;
                    }
                    wordPositions.Add(positionHash);
                }

                if (ocrWord.TextLineIndex > 0 && lastTextlineIndex != ocrWord.TextLineIndex)
                {
                    wasLinebreak = true;
                    lastTextlineIndex = ocrWord.TextLineIndex;
                }

                List<Word> ocrWordsignals = new List<Word>();
                int nextWordOffset = GetWordsFromOCRWord(ocrWord, previousWord, currentWordOffset, ocrWordsignals, ref wasLinebreak, ref textlineIndex);
                if (ocrWordsignals.Count > 0)
                {
                    textWords.AddRange(ocrWordsignals);
                    previousWord = ocrWordsignals.Last();
                }
                // The offset stays put until a Word has been produced, so leading OCR words
                // without Words consume no characters. Their whitespace had no Word to attach to.
                if (ocrWordsignals.Count > 0 || previousWord != null)
                {
                    currentWordOffset = nextWordOffset;
                }
            }
            if (textWords.Count > 0)
            {
                Sentence sen = new Sentence(textWords, 0);
                sentences.Add(sen);
            }
            Paragraph p = new Paragraph(sentences, ParagraphType.Undefined);
            p.OwnerPage = page;
            return new List<Paragraph> { p };
        }
    }
}
