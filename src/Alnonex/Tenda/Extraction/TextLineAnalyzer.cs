/*
 * Groups a page's words into text lines by the vertical overlap of their deskewed boxes. Words are
 * first ordered so that longer words come before single-character ones, each group by left edge.
 * Each word then joins the overlapping line whose horizontally nearest word shares the most height
 * with it, or else starts a new line. Finished lines are sorted top to bottom and turned into
 * TextLine objects, which refer back to the original page list by index.
 */
namespace Alnonex.Tenda.Extraction
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Alnonex.Tenda.Common.Model;
    using System.Windows;
    using Alnonex.Tenda.Extraction.Util;
    using System.Linq;
    
    public class TextLineAnalyzer
    {
        /// <summary>
        /// Keeps a word together with its position in the page list, so the resulting TextLine can
        /// refer to it by index.
        /// </summary>
        private class WordData
        {
            public int WordIndex { get; private set; }

            public Word Word { get; private set; }

            public WordData(Word word, int wordIndex)
            {
                Word = word;
                WordIndex = wordIndex;
            }
        }

        /// <summary>
        /// A line under construction: its words and the deskewed box they span, with Right and
        /// Bottom taken as left plus width and top plus height.
        /// </summary>
        private class TextLineData
        {
            internal TextLineData()
            {
                Words = new List<WordData>();
            }

            internal int Left;
            internal int Top;
            internal int Right;
            internal int Bottom;

            internal List<WordData> Words;

            internal void AddWord(WordData newWord)
            {
                // The first word defines the box; later words only widen it.
                if (Words.Count == 0)
                {
                    Left = newWord.Word.DeskewedLeft;
                    Top = newWord.Word.DeskewedTop;
                    Right = Left + newWord.Word.DeskewedWidth;
                    Bottom = Top + newWord.Word.DeskewedHeight;
                }
                else
                {
                    Left = Math.Min(Left, newWord.Word.DeskewedLeft);
                    Top = Math.Min(Top, newWord.Word.DeskewedTop);
                    Right = Math.Max(Right, newWord.Word.DeskewedLeft + newWord.Word.DeskewedWidth);
                    Bottom = Math.Max(Bottom, newWord.Word.DeskewedTop + newWord.Word.DeskewedHeight);
                }

                Words.Add(newWord);
            }

            internal TextLine ToTextLine(List<Word> pageWords)
            {
                // Orders the words left to right in deskewed coordinates before their indexes are
                // taken.
                Words.Sort((w1, w2) => w1.Word.DeskewedLeft.CompareTo(w2.Word.DeskewedLeft));

                int[] wordIndexes = (from w in Words select w.WordIndex).ToArray();

                // The output box uses the words' original, not deskewed, coordinates: the first
                // word's left, the last word's right edge, and the extreme tops and bottoms; e.g.
                // words at Left 10 width 20 and Left 40 width 15 give Left 10 and Width 45.
                var textLineLeft = Words[0].Word.Left;
                var textLineTop = Words.Min(w => w.Word.Top);
                var textLineBottom = Words.Max(w => w.Word.Top + w.Word.Height);
                var textLineRight = Words.Last().Word.Left + Words.Last().Word.Width;

                TextLine line = new TextLine(textLineLeft, textLineTop, textLineRight - textLineLeft, textLineBottom - textLineTop, wordIndexes, pageWords);
                return line;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists", Justification = "Performance reasons")]
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "Must be injected into the Document class at runtime")]
        public List<TextLine> AnalyzeLines(List<Word> pageWords)
        {
            if (pageWords == null)
            {
                throw new ArgumentNullException("pageWords", "PageWords must not be null");
            }

            var sortedWords = GetSortedWords(pageWords);

            var resultLines = new List<TextLineData>();

            var matchedLines = new List<TextLineData>();

            for (int i = 0; i < sortedWords.Count; i++)
            {
                var wordData = sortedWords[i].Word;

                int wordTop = wordData.DeskewedTop;
                int wordBottom = wordData.DeskewedTop + wordData.DeskewedHeight;

                matchedLines.Clear();
                for (int j = 0; j < resultLines.Count; j++)
                {
                    var lineData = resultLines[j];
                    var lineTop = lineData.Top;
                    var lineBottom = lineData.Bottom;

                    // Candidate lines are those whose box strictly overlaps the word vertically; a
                    // word spanning 100 to 120 does not match a line spanning 120 to 140.
                    if (wordBottom > lineTop && wordTop < lineBottom)
                    {
                        matchedLines.Add(lineData);
                    }
                }

                bool wordMatchesALine = false;
                if (matchedLines.Count > 0)
                {
                    TextLineData bestMatchLine = null;
                    double bestLevelOfMatch = 0;
                    foreach (var matchedLine in matchedLines)
                    {
                        Word closestScoreWord = null;
                        int distanceToClosestScoreWord = int.MaxValue;
                        // Within each candidate line, pick the word whose horizontal center is
                        // closest to this word's center; every line holds at least one word.
                        foreach (var scoreSorted in matchedLine.Words)
                        {
                            int currentDistanceToClosestScoreWord = Math.Abs((scoreSorted.Word.DeskewedLeft + scoreSorted.Word.DeskewedWidth / 2) - (wordData.DeskewedLeft + wordData.DeskewedWidth / 2));
                            if (currentDistanceToClosestScoreWord < distanceToClosestScoreWord)
                            {
                                distanceToClosestScoreWord = currentDistanceToClosestScoreWord;
                                closestScoreWord = scoreSorted.Word;
                            }
                        }

                        int intersectTop = Math.Max(wordData.DeskewedTop, closestScoreWord.DeskewedTop);
                        int intersectBottom = Math.Min(wordData.DeskewedTop + wordData.DeskewedHeight, closestScoreWord.DeskewedTop + closestScoreWord.DeskewedHeight);
                        // The score is the shared height of the two words divided by the smaller
                        // height; e.g. tops 100 and 110 with heights 20 and 30 give (120 - 110) /
                        // 20 = 0.5.
                        int referenceHeight = Math.Min(wordData.DeskewedHeight, closestScoreWord.DeskewedHeight);

                        double intersectPercentage = (intersectBottom - intersectTop) / (double)referenceHeight;

                        // Words that also overlap horizontally must share at least 40% of the
                        // smaller height, or the line scores zero, so words stacked over each
                        // other are not merged.
                        if (closestScoreWord.DeskewedLeft < wordData.DeskewedLeft + wordData.DeskewedWidth && wordData.DeskewedLeft < closestScoreWord.DeskewedLeft + closestScoreWord.DeskewedWidth && intersectPercentage < .4)
                        {
                            intersectPercentage = 0;
                        }

                        // Only a positive score can win, and on a tie the line created earlier is
                        // kept.
                        if (intersectPercentage > bestLevelOfMatch)
                        {
                            bestLevelOfMatch = intersectPercentage;
                            bestMatchLine = matchedLine;
                        }
                    }

                    if (bestMatchLine != null)
                    {
                        bestMatchLine.AddWord(sortedWords[i]);
                        wordMatchesALine = true;
                    }
                }

                // A word with no candidate line, or with only non-positive scores, starts its own
                // line.
                if (!wordMatchesALine)
                {
                    var line = new TextLineData();
                    line.AddWord(sortedWords[i]);
                    resultLines.Add(line);
                }
            }

            // Lines are ordered by deskewed top; List.Sort is not stable, so lines with equal tops
            // may come out in any order.
            resultLines.Sort((left, right) => left.Top.CompareTo(right.Top));

            List<TextLine> result = new List<TextLine>(resultLines.Count);

            foreach (var rl in resultLines)
            {
                result.Add(rl.ToTextLine(pageWords));
            }

            return result;
        }

        private static List<WordData> GetSortedWords(List<Word> pageWords)
        {
            var scoreSortedWords = new List<WordData>(pageWords.Count);

            for (int i = 0; i < pageWords.Count; i++)
            {
                scoreSortedWords.Add(new WordData(pageWords[i], i));
            }

            scoreSortedWords.Sort((w1, w2) =>
            {
                // Words longer than one character come before single-character words; within each
                // of these two groups, words are ordered by original Left.
                if ((w1.Word.Text.Length == 1 && w2.Word.Text.Length == 1) ||
                   (w1.Word.Text.Length > 1 && w2.Word.Text.Length > 1))
                {
                    return w1.Word.Left.CompareTo(w2.Word.Left);
                }
                else
                {
                    return w2.Word.Text.Length.CompareTo(w1.Word.Text.Length);
                }
            });

            return scoreSortedWords;
        }
    }
}
