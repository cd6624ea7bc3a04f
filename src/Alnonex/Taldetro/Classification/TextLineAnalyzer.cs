using System.Collections.Generic;
using System.Linq;

namespace Alnonex.Taldetro.Classification
{
   /// <summary>
   /// Groups the words of a page into text lines.
   /// </summary>
   public static class TextLineAnalyzer
   {
      /// <summary>
      /// Assigns each word (taken from left to right) to the line it overlaps most vertically, or starts a new line.
      /// Returns the lines ordered from top to bottom, their words ordered from left to right.
      /// </summary>
      public static List<TextLine> AnalyzeLines(IList<Word> words)
      {
         List<List<Word>> lines = new List<List<Word>>();
         // Words are taken left to right, so a line's last word is its nearest word to the left of
         // this one.
         foreach (Word word in words.OrderBy(w => w.Left))
         {
            List<Word> bestLine = null;
            double bestOverlap = 0;
            foreach (List<Word> line in lines)
            {
               // compare with the line's word closest to this one
               Word last = line[line.Count - 1];
               int overlap = System.Math.Min(word.Bottom, last.Bottom) - System.Math.Max(word.Top, last.Top);
               // Overlap is divided by the smaller height, at least 1 to guard zero heights. Spans
               // 10–30 and 15–40 overlap by 15, giving 15/20 = 0.75. Zero or negative overlap
               // never beats 0 and starts a new line; on a tie the earlier line wins.
               double ratio = overlap / (double)System.Math.Max(1, System.Math.Min(word.Height, last.Height));
               if (ratio > bestOverlap)
               {
                  bestOverlap = ratio;
                  bestLine = line;
               }
            }
            if (bestLine != null)
            {
               bestLine.Add(word);
            }
            else
            {
               lines.Add(new List<Word> { word });
            }
         }
         return lines.Select(l => new TextLine(l)).OrderBy(t => t.Top).ToList();
      }
   }
}
