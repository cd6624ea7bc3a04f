/*
 * Holds a group of OCR words as one rectangular region, keeping its bounding box in step with the
 * words and storing label, caption and gap flags set by callers. AddWord grows the box
 * incrementally, while UpdateCoordinatesFromWords rebuilds it from scratch; in both, a comma or
 * period never pushes the bottom edge down. CreateSentence uses AnalyzeLines, which seeds lines
 * from GetSortedWords' ordering, to split the words into text lines. It then stamps each word with
 * its line index and running text offset before wrapping them in a Sentence. BaselineData is
 * computed lazily and cached until AddWord clears it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using Alnonex.Gavia;
using Taldetro.DAL.DB.DataTypes;
using Taldetro.OCR;
using Taldetro.OCR.Font;
using System.Windows;
using System.Linq;
using Taldetro.Common.Exceptions;

namespace Alnonex.Gavia
{
  internal class Cluster
  {
    /// <summary>
    /// Word order is insertion order until SortWords or MergeHandwrittenWords changes it.
    /// </summary>
    private List<Word> _words;
    /// <summary>
    /// Edges of the bounding box; right and bottom are left plus width and top plus height, so
    /// Width and Height are plain differences.
    /// </summary>
    private int _left;
    private int _top;
    private int _right;
    private int _bottom;
    private bool _isLabel;
    private bool _isCaption;
    private bool _previousIsLabel;
    private bool _previousHasBigGap;
    private List<Cluster> _snippetsBelow;
    /// <summary>
    /// Cache behind BaselineData; null means it is recomputed on the next read.
    /// </summary>
    private BaselineCoordinates _baselineData;

    /// <summary>
    /// The box comes from the arguments, not from the words; the list is copied, so later changes
    /// to the caller's list do not reach the cluster. For example, left 10 and width 50 give a
    /// right edge of 60.
    /// </summary>
    public Cluster(int left, int top, int width, int height, IList<Word> words)
    {
      _words = new List<Word>(words);
      _left = left;
      _top = top;
      _right = _left + width;
      _bottom = _top + height;

      _isLabel = false;
      _isCaption = false;
      _previousIsLabel = false;
      _snippetsBelow = new List<Cluster>();
    }
    /// <summary>
    /// Starts with an all-zero box; the first AddWord replaces it with that word's box.
    /// </summary>
    public Cluster()
    {
      _words = new List<Word>();

      _snippetsBelow = new List<Cluster>();
      _isLabel = false;
      _isCaption = false;
      _previousIsLabel = false;
      _baselineData = null;
    }
    /// <summary>
    /// Inserts a space only after a word that has at least one following whitespace item, so "12"
    /// with none followed by "%" yields "12%"; Text, by contrast, always separates words with a
    /// space.
    /// </summary>
    public override string ToString()
    {
      StringBuilder stringBuilder = new StringBuilder();
      bool addSpace = false;
      foreach (Word word in this.Words)
      {
        if (addSpace)
          stringBuilder.Append(" ");
        stringBuilder.Append(word.Text);
        if (word.FollowingWhitespaces.Count > 0)
          addSpace = true;
        else
          addSpace = false;
      }
      return stringBuilder.ToString();
    }

    public void AddWord(Word newWord)
    {
      // The first word sets the box directly; taking min and max against the zero box of the
      // parameterless constructor would stretch it towards the origin.
      if (this.Words.Count == 0)
      {
        this._left = newWord.Left;
        this._top = newWord.Top;
        this._right = this.Left + newWord.Width;
        this._bottom = this.Top + newWord.Height;
      }
      else
      {
        this._left = Math.Min(this.Left, newWord.Left);
        this._top = Math.Min(this.Top, newWord.Top);
        this._right = Math.Max(this.Right, newWord.Left + newWord.Width);
        // Low punctuation does not extend the bottom, so a comma hanging below the line leaves the
        // height unchanged; a comma added as the first word still sets the bottom through the
        // branch above.
        if (newWord.Text != "," && newWord.Text != ".")
          this._bottom = Math.Max(this.Bottom, newWord.Top + newWord.Height);
      }
      this._words.Add(newWord);
      // The word set changed, so the cached baseline figures are discarded.
      this._baselineData = null;
    }

    public void UpdateCoordinatesFromWords()
    {
      // An empty cluster keeps whatever box it already has.
      if (this.Words.Count <= 0)
        return;
      // Sentinels make the first word set every edge.
      this._left = int.MaxValue;
      this._top = int.MaxValue;
      this._right = int.MinValue;
      this._bottom = int.MinValue;
      foreach (Word word in this.Words)
      {
        this._left = Math.Min(this.Left, word.Left);
        this._top = Math.Min(this.Top, word.Top);
        this._right = Math.Max(this.Right, word.Right);
        if (word.Text != "," && word.Text != ".")
          this._bottom = Math.Max(this.Bottom, word.Bottom);
      }
      // If every word is a comma or period, the bottom is still int.MinValue; any negative bottom
      // is collapsed onto the top, giving zero height.
      if (this._bottom >= 0)
        return;
      this._bottom = this._top;
    }

    /// <summary>
    /// Routing each word through AddWord rebuilds the box starting from the first new word; an
    /// empty list leaves the old box in place.
    /// </summary>
    public void ReplaceWords(List<Word> newWords)
    {
      this._words = new List<Word>();
      foreach (Word word in newWords)
        this.AddWord(word);
    }

    /// <summary>
    /// At least one word must remain, or an ArgumentException is thrown; only the left edge is
    /// refreshed, taken from the first remaining word.
    /// </summary>
    public void RemoveStartWords(int wordCount)
    {
      if (wordCount >= this._words.Count)
        throw new ArgumentException("Cannot remove all words from Cluster");
      this._words.RemoveRange(0, wordCount);
      this._left = this._words[0].Left;
    }

    /// <summary>
    /// A cluster counts as rotated when it is taller than wide; a lone word of one or two
    /// characters is excluded, since such a box can easily be taller than wide.
    /// </summary>
    public bool IsRotated()
    {
      if (this.Words.Count == 0)
        return false;
      if (this.Words.Count == 1 && this.Words[0].Text.Length < 3)
        return false;
      if (this._bottom - this._top > this._right - this._left)
        return true;
      else
        return false;
    }
    /// <summary>
    /// Comparisons are strict, so two boxes that merely touch, where one's Right equals the other's
    /// Left, do not overlap.
    /// </summary>
    public bool OverlapsHorizontally(Cluster cluster2)
    {
      if (this.Left < cluster2.Right && cluster2.Left < this.Right)
        return true;
      else
        return false;
    }
    public bool OverlapsVertically(Cluster cluster2)
    {
      if (this.Top < cluster2.Bottom && cluster2.Top < this.Bottom)
        return true;
      else
        return false;
    }

    /// <summary>
    /// Mutates the Word objects themselves: line index, trimmed line breaks, an added CRLF and
    /// offsets. Offsets run cumulatively over TotalTextLength; with two words of total length 4 and
    /// 6, they get offsets 0 and 4.
    /// </summary>
    public Sentence CreateSentence(int textOffset)
    {
      List<TextLineData> allLines = AnalyzeLines(_words);
      List<Word> linewords = new List<Word>();
      int lineIndex = 0;
      foreach (TextLineData line in allLines)
      {
        foreach (Word lineWord in line.Words)
        {
          lineWord.TrimLinebreaks();
          linewords.Add(lineWord);
          lineWord.TextLineIndex = lineIndex;
        }
        // Every line holds at least one word, because AnalyzeLines creates a line only when adding
        // a word to it, so Last() always has an element.
        linewords.Last().FollowingWhitespaces.Add(new TextItem("\r\n", TextType.WhiteSpace, 0) { TextLineIndex = lineIndex });
        lineIndex++;
      }
      int offset = 0;
      foreach (Word word in linewords)
      {
        word.SetWordOffset(offset);
        offset += word.TotalTextLength;
      }

      return new Sentence(linewords, textOffset);
    }
    /// <summary>
    /// Compares the paragraph that owns the first word's sentence in each cluster; an empty cluster
    /// never matches.
    /// </summary>
    public bool IsSameParagraph(Cluster cluster2)
    {
      if (_words.Count == 0 || cluster2._words.Count == 0)
        return false;
      if (this._words[0].OwnerSentence.OwnerParagraph == cluster2._words[0].OwnerSentence.OwnerParagraph)
        return true;
      return false;
    }

    public void SortWords()
    {
      // List.Sort is not stable, so words with equal Left may swap order.
      _words.Sort((left, right) => left.Left.CompareTo(right.Left));
    }

    /// <summary>
    /// Merges handwritten words
    /// </summary>
    public void MergeHandwrittenWords()
    {
      // Go backwards to simplify deletions
      for (int wordIndex = _words.Count - 1; wordIndex > 0; wordIndex--)
      {
        // Index 0 is never a current word, since it has no earlier word to merge into.
        Word currentWord = _words[wordIndex];
        if (currentWord.TextType != TextType.Handwritten)
          continue;

        int closestDist = int.MaxValue;
        Word closestWord = null;

        // Find the previous closest handwritten word
        for (int otherWordIndex = wordIndex - 1; otherWordIndex >= 0; otherWordIndex--)
        {
          Word otherWord = _words[otherWordIndex];
          // Only an unbroken run of handwritten words directly before the current one can be a
          // candidate.
          if (otherWord.TextType != TextType.Handwritten)
            break;

          int widthHeightMax = Math.Max(otherWord.Width, currentWord.Width);
          widthHeightMax = Math.Max(widthHeightMax, otherWord.Height);
          widthHeightMax = Math.Max(widthHeightMax, currentWord.Height);

          // Too-distant candidates are skipped; with widths 20 and 30 and heights 10, the limit is
          // 120, so a gap of 130 is skipped, while overlapping words give a negative gap and
          // always pass.
          if (currentWord.Left - otherWord.Right > widthHeightMax * 4 || 
            currentWord.Left - otherWord.Right > this.Height * 4)
            continue;

          // Distance between horizontal centres; the nearest candidate wins, and on ties the one
          // found first, nearer in the list, is kept.
          int dist = Math.Abs(currentWord.Left + currentWord.Width/2 - (otherWord.Left + otherWord.Width/2));
          if (dist < closestDist)
          {
            closestDist = dist;
            closestWord = otherWord;
          }
        }

        if (closestWord != null)
        {
          // Only the kept word's geometry grows to cover both words, and its Left stays fixed; the
          // removed word's text is not added to it here.
          int newTop = Math.Min(closestWord.Top, currentWord.Top);
          int newBottom = Math.Max(closestWord.Bottom, currentWord.Bottom);
          int newRight = Math.Max(closestWord.Right, currentWord.Right);

          closestWord.Top = newTop;
          closestWord.Height = newBottom - newTop;
          closestWord.Width = newRight - closestWord.Left;

          _words.RemoveAt(wordIndex);
        }
      }
    }

    /// <summary>
    /// <para>Returns the words in this cluster ordered by line. The words are ordered from top to bottom,
    /// the left to right. In addition, all subscripts (such as _ ^) are broken up to be associated with lines instead of being interleaved with normal words.</para>
    /// <para>It is not guaranteed that the system can make the correct decisions about which words belong to which lines.</para>
    /// </summary>
    /// <returns>The words ordered by lines</returns>
    private static List<TextLineData> AnalyzeLines(IList<Word> pageWords)
    {
      // Greedy single pass in which each word joins the best-overlapping existing line or starts a
      // new one, so the order from GetSortedWords decides which words found lines.
      if (pageWords == null)
        throw new ArgumentNullException("pageWords", "PageWords must not be null");

      List<Word> sortedWords = GetSortedWords(pageWords);

      List<TextLineData> allLines = new List<TextLineData>();
      List<TextLineData> potentialLines = new List<TextLineData>();

      for (int i = 0; i < sortedWords.Count; i++)
      {
        Word currentWord = sortedWords[i];
        int wordTop = currentWord.Top;
        int wordBottom = currentWord.Top + currentWord.Height;

        // For subscripts, use the top of the preceding character
        if (currentWord.Text.Length == 1)
        {
          if (currentWord.Text == "." || currentWord.Text == "," || currentWord.Text == "_")
          {
            // Raising the top makes a small low mark reach into the line band above it; a comma
            // with top 100 and height 5 gets a band from 90 to 105.
            wordTop -= currentWord.Height * 2;
          }
        }

        // Find lines that overlap vertically with the given word
        potentialLines.Clear();
        for (int lineIndex = 0; lineIndex < allLines.Count; lineIndex++)
        {
          TextLineData line = allLines[lineIndex];
          int lineTop = line.Top;
          int lineBottom = line.Bottom;

          // Strict overlap against the line's current Top and Bottom; a word that only touches a
          // line's edge does not qualify.
          if (wordBottom > lineTop && wordTop < lineBottom)
          {
            potentialLines.Add(line);
          }
        }

        bool wordIsInLine = false;
        if (potentialLines.Count > 0)
        {
          // If more than one potential line was found, pick the one that best matches some criteria
          TextLineData bestMatch = null;
          double bestMatchValue = 0;
          foreach (TextLineData lineData in potentialLines)
          {
            // Find the closest word on the line horizontally
            Word closestWord = null;
            int closestWordDist = int.MaxValue;
            foreach (Word otherWord in lineData.Words)
            {
              // Each candidate line is judged by its word nearest in horizontal centre to the
              // current word.
              int wordCenter = currentWord.Left + currentWord.Width / 2;
              int otherCenter = otherWord.Left + otherWord.Width / 2;

              int dist = Math.Abs(otherCenter - wordCenter);
              if (dist < closestWordDist)
              {
                closestWordDist = dist;
                closestWord = otherWord;
              }
            }

            // Calculate vertical overlapping part compared to the smallest of the two words
            int overlapTop = Math.Max(currentWord.Top, closestWord.Top);
            int overlapBottom = Math.Min(currentWord.Top + currentWord.Height, closestWord.Top + closestWord.Height);
            int minHeight = Math.Min(currentWord.Height, closestWord.Height);
            // Uses the word's real top, not the raised one, relative to the smaller height; word
            // 100–120 against 110–130 gives 10/20 = 0.5.
            double overlapValue = (double)(overlapBottom - overlapTop) / (double)minHeight;

            // "/" can give some odd results with discarded values above "/"
            if ((closestWord.Left < currentWord.Left + currentWord.Width) && (currentWord.Left < closestWord.Left + closestWord.Width) && overlapValue < 0.4)
              overlapValue = 0;

            // Only a strictly positive ratio can win, and ties keep the earlier line; if no line
            // scores above zero, the word starts its own line below.
            if (overlapValue > bestMatchValue)
            {
              bestMatchValue = overlapValue;
              bestMatch = lineData;
            }
          }

          if (bestMatch != null)
          {
            // A best match was found, add the word and increase counters
            bestMatch.AddWord(sortedWords[i]);
            wordIsInLine = true;
          }
        }

        // The word was not part of any of the lines, create a new lineData to hold it
        if (!wordIsInLine)
        {
          TextLineData newLineData = new TextLineData();
          newLineData.AddWord(sortedWords[i]);
          allLines.Add(newLineData);
        }
      }

      // Finally sort them from top to bottom
      allLines.Sort((left, right) => left.Top.CompareTo(right.Top));
      // Sort the individual lines
      foreach (TextLineData line in allLines)
      {
        // Lines were filled in sorted order, with long words first, so each line is re-sorted left
        // to right.
        line.Words.Sort((left, right) => left.Left.CompareTo(right.Left));
      }
      return allLines;
    }

    /// <summary>
    /// Sorts the words based on size and left coordinates
    /// </summary>
    /// <param name="pageWords">The words to sort</param>
    /// <returns>The sorted words</returns>
    private static List<Word> GetSortedWords(IList<Word> pageWords)
    {
      List<Word> retList = new List<Word>(pageWords.Count);

      for (int i = 0; i < pageWords.Count; i++)
        retList.Add(pageWords[i]);

      // Sorts on left value (less than)
      retList.Sort((w1, w2) =>
      {
        // Words with more than one character come before single characters, and each group is
        // ordered by Left; "abc" precedes "x" whatever their positions, so full words seed lines
        // before lone characters attach.
        if ((w1.Text.Length == 1 && w2.Text.Length == 1) || (w1.Text.Length > 1 && w2.Text.Length > 1))
          return w1.Left.CompareTo(w2.Left);
        return w2.Text.Length.CompareTo(w1.Text.Length); // Small text lines have lower priority
      });

      return retList;
    }

    /// <summary>
    /// Read-only view over the live list, so later changes made through the cluster's own methods
    /// show through.
    /// </summary>
    public ReadOnlyCollection<Word> Words
    {
      get { return _words.AsReadOnly(); }
    }
    /// <summary>
    /// Returns the live list; callers add snippets to it directly.
    /// </summary>
    public List<Cluster> SnippetsBelow
    {
      get { return _snippetsBelow; }
    }

    public BaselineCoordinates BaselineData
    {
      get
      {
        // Only words with a positive HeightAscent are counted; MinTop is the smallest baseline
        // minus ascent. The average uses integer division, so ascents 10 and 13 give 11.
        if (_baselineData == null)
        {
          _baselineData = new BaselineCoordinates();
          int totalHeight = 0;
          int max = 0;
          int min = int.MaxValue;
          int numCounted = 0;
          foreach (Word word in this.Words)
          {
            if (word.HeightAscent > 0)
            {
              max = Math.Max(max, word.Baseline);
              min = Math.Min(min, word.Baseline - word.HeightAscent);
              totalHeight += word.HeightAscent;
              ++numCounted;
            }
          }
          // With no usable ascent data, the box itself stands in: bottom as baseline, top as top,
          // full height as the average.
          if (numCounted == 0)
          {
            max = this.Bottom;
            min = this.Top;
            totalHeight = this.Height;
            numCounted = 1;
          }

          _baselineData.MinTop = min;
          _baselineData.MaxBaseline = max;
          _baselineData.AvgAscentHeight = totalHeight / numCounted;
        }
        return _baselineData;
      }
    }


    /// <summary>
    /// Always reports Undefined, whatever the words.
    /// </summary>
    public ParagraphType Type
    {
      get
      {
        return ParagraphType.Undefined;
      }
    }

    /// <summary>
    /// The box as a Rect built from the same edges as Width and Height.
    /// </summary>
    public Rect BoundingRect { get { return new Rect(_left, _top, _right - _left, _bottom - _top); } }
    public int Left { get { return _left; } }
    public int Top { get { return _top; } }
    public int Right { get { return _right; } }
    public int Bottom { get { return _bottom; } }
    public int Width { get { return _right - _left; } }
    public int Height { get { return _bottom - _top; } }

    public string Text
    {
      get
      {
        StringBuilder builder = new StringBuilder();
        bool isFirst = true;
        foreach (Word word in _words)
        {
          if (isFirst)
            isFirst = false;
          else
            builder.Append(" ");
          builder.Append(word.Text);
        }
        return builder.ToString();
      }
    }

    /// <summary>
    /// These flags are only stored here; nothing in this class sets or reads them.
    /// </summary>
    public bool IsLabel { get { return _isLabel; } set { _isLabel = value; } }
    public bool PreviousIsLabel { get { return _previousIsLabel; } set { _previousIsLabel = value; } }
    public bool IsCaption { get { return _isCaption; } set { _isCaption = value; } }
    public bool PreviousHasBigGap { get { return _previousHasBigGap; } set { _previousHasBigGap = value; } }
  }
}
