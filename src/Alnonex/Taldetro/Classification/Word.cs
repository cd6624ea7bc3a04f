/*
 * Holds a word's text and its box on a page as four integers, and writes it to or reads it back
 * from XML. Save writes a Word element with left, top, width and height attributes and the text as
 * its content, and Load reads that same shape back into a new instance.
 */
using System.Windows;
using System.Xml;

namespace Alnonex.Taldetro.Classification
{
   /// <summary>
   /// This class represents a single word in text, it deals with a word's location in a document page.
   /// </summary>
   public class Word
   {
      internal const string xmlWord = "Word";
      private const string xmlLeft = "left";
      private const string xmlTop = "top";
      private const string xmlWidth = "width";
      private const string xmlHeight = "height";

      private string _wordText;
      private int _left;
      private int _top;
      private int _width;
      private int _height;

      public Word(string wordText, int wordLeft, int wordTop, int wordWidth, int wordHeight)
      {
         _wordText = wordText;
         _left = wordLeft;
         _top = wordTop;
         _width = wordWidth;
         _height = wordHeight;
      }

      public string Text
      {
         get
         {
            return _wordText;
         }
      }

      /// <summary>
      /// A new Rect is built from the stored integers on each call, so changing the returned value
      /// does not change the word.
      /// </summary>
      public Rect BoundingRect
      {
         get
         {
            return new Rect(_left, _top, _width, _height);
         }
      }

      public int Left
      {
         get
         {
            return _left;
         }
      }

      public int Top
      {
         get
         {
            return _top;
         }
      }

      /// <summary>
      /// Computed from the origin plus the size; for example, left 10 and width 30 give Right 40,
      /// and Bottom works the same way with top and height.
      /// </summary>
      public int Right
      {
         get
         {
            return _left + _width;
         }
      }

      public int Bottom
      {
         get
         {
            return _top + _height;
         }
      }

      public int Width
      {
         get
         {
            return _width;
         }
      }

      public int Height
      {
         get
         {
            return _height;
         }
      }

      internal void Save(XmlTextWriter xmlWriter)
      {
         xmlWriter.WriteStartElement(xmlWord);
         xmlWriter.WriteAttributeString(xmlLeft, _left.ToString());
         xmlWriter.WriteAttributeString(xmlTop, _top.ToString());
         xmlWriter.WriteAttributeString(xmlWidth, _width.ToString());
         xmlWriter.WriteAttributeString(xmlHeight, _height.ToString());
         xmlWriter.WriteString(_wordText);
         xmlWriter.WriteEndElement();
      }

      internal static Word Load(XmlTextReader reader)
      {
         // The attributes may come in any order; any attribute that is absent keeps its 0 default,
         // and attributes with other names are skipped.
         bool moreAttributesExist = reader.MoveToFirstAttribute();

         int left = 0;
         int top = 0;
         int width = 0;
         int height = 0;
         while (moreAttributesExist)
         {
            switch (reader.Name)
            {
               case xmlLeft:
                  left = reader.ReadContentAsInt();
                  break;

               case xmlTop:
                  top = reader.ReadContentAsInt();
                  break;

               case xmlWidth:
                  width = reader.ReadContentAsInt();
                  break;

               case xmlHeight:
                  height = reader.ReadContentAsInt();
                  break;
            }

            moreAttributesExist = reader.MoveToNextAttribute();
         }

         // The reader has to go back from the attribute node to the element before
         // ReadElementContentAsString, which reads the text and moves past the end tag.
         reader.MoveToElement();
         string wordText = reader.ReadElementContentAsString();

         Word word = new Word(wordText, left, top, width, height);

         return word;
      }         
   }
}
