/*
 * Keeps the words of one page line sorted by left edge and works out the line's left edge, top,
 * height and space-joined text from them on every call. Save and Load write and read the line as
 * an element that holds one element per word.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Alnonex.Taldetro.Classification
{
   /// <summary>
   /// This class represents a line of words on a document page.
   /// </summary>
   public class TextLine
   {
      internal const string xmlTextLine = "TextLine";

      private List<Word> _words;

      public TextLine(IEnumerable<Word> words)
      {
         // Sorting once here gives Words, Text and Save their left-to-right order. The input
         // sequence itself is not kept.
         _words = words.OrderBy(w => w.Left).ToList();
      }

      public IList<Word> Words
      {
         get
         {
            return _words.AsReadOnly();
         }
      }

      public int Left
      {
         get
         {
            return _words.Count == 0 ? 0 : _words.Min(w => w.Left);
         }
      }

      public int Top
      {
         get
         {
            return _words.Count == 0 ? 0 : _words.Min(w => w.Top);
         }
      }

      public int Height
      {
         get
         {
            // The height spans all words. Tops 10 and 12 with bottoms 30 and 35 give 35 - 10 = 25.
            return _words.Count == 0 ? 0 : _words.Max(w => w.Bottom) - Top;
         }
      }

      public string Text
      {
         get
         {
            return string.Join(" ", _words.Select(w => w.Text));
         }
      }

      internal void Save(XmlTextWriter xmlWriter)
      {
         xmlWriter.WriteStartElement(xmlTextLine);
         foreach (Word w in _words)
         {
            w.Save(xmlWriter);
         }
         xmlWriter.WriteEndElement();
      }

      /// <summary>
      /// Loads a text line from a reader positioned on its element; the reader is left on its end.
      /// </summary>
      internal static TextLine Load(XmlTextReader reader)
      {
         List<Word> words = new List<Word>();
         if (!reader.IsEmptyElement)
         {
            reader.Read();
            // The loop relies on Word.Load moving the reader past each word. It ends at the first
            // node that is not a word element.
            while (reader.NodeType == XmlNodeType.Element && reader.Name == Word.xmlWord)
            {
               words.Add(Word.Load(reader));
            }
         }
         return new TextLine(words);
      }
   }
}
