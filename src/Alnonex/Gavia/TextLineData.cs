/*
 * Collects the words of one line and keeps the line's bounding box as the union of the rectangles
 * of every word passed to AddWord.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alnonex.Gavia
{
    class TextLineData
    {
        internal int Left;
        internal int Top;
        internal int Right;
        internal int Bottom;
        internal List<Word> Words;
        
        internal TextLineData()
        {
            Words = new List<Word>();
        }

        internal void AddWord(Word newWord)
        {
            // The first word sets the box outright, because the fields start at zero and Math.Min
            // would keep zero; a word at Left 40, Width 10 gives Left 40, Right 50.
            if (Words.Count == 0)
            {
                Left = newWord.Left;
                Top = newWord.Top;
                Right = Left + newWord.Width;
                Bottom = Top + newWord.Height;
            }
            else
            {
                Left = Math.Min(Left, newWord.Left);
                Top = Math.Min(Top, newWord.Top);
                Right = Math.Max(Right, newWord.Left + newWord.Width);
                Bottom = Math.Max(Bottom, newWord.Top + newWord.Height);
            }
            Words.Add(newWord);
        }

        
    }
}
