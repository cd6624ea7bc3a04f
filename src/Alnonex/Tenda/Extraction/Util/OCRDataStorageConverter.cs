/*
 * Saves a page's OCR words and text lines as indented UTF-8 XML through a stream provider, and
 * parses that XML back into a PageOCRData. The root OCRData element holds a Words element and then
 * a TextLines element. Each Word child carries Left, Top, Width and Height attributes and the word
 * text. Each TextLine child carries the same attributes and a comma-separated list of word
 * indexes. Reading follows the same fixed order as writing, so the words are already in the result
 * when the text lines are built from them.
 */
using System;
using System.Linq;
using System.Xml;
using Alnonex.Tenda.Common.Model;

namespace Alnonex.Tenda.Extraction.Util
{
    public class OCRDataStorageConverter : IStorageValueConverter
    {
        public bool IsBinary { get; set; }
        public bool IsDelayed { get; set; }
        public IModelObjectSerializer Serializer { get; set; }

        #region IStorageValueConverter Members

        public object ReadFromStorage(string path, IStreamProvider streamProvider)
        {
            if (path == null)
                throw new ArgumentNullException("path", "Path must not be null");
            if (streamProvider == null)
                throw new ArgumentNullException("streamProvider", "streamProvider must not be null");
            using (var reader = new XmlTextReader(streamProvider.GetReadStream(path)))
            {
                var result = new PageOCRData();
                FillDataFromReader(result, reader);
                return result;
            }
        }

        private void FillDataFromReader(PageOCRData data, XmlTextReader reader)
        {
            // Throws an XmlException if the first content element is not OCRData. Words must be
            // read before TextLines because each text line is built against the words already
            // read.
            reader.ReadStartElement("OCRData");

            FillWords(data, reader);
            FillTextLines(data, reader);

            reader.ReadEndElement();
        }

        private void FillWords(PageOCRData data, XmlTextReader reader)
        {
            // Indented output leaves whitespace nodes between elements. They are stepped over so
            // the empty-element test below sees the Words element itself.
            while (reader.NodeType == XmlNodeType.Whitespace)
            {
                reader.Read();
            }
            // An empty list is written as a self-closing Words element, which has no end tag for
            // ReadEndElement to consume, so the whole element is skipped instead.
            if (reader.IsEmptyElement)
            {
                reader.Skip();
                return;
            }
            reader.ReadStartElement("Words");
            // IsStartElement moves past whitespace to the next content node. The loop runs while
            // that node is a start element and stops at the closing Words tag, which
            // ReadEndElement then consumes.
            do
            {
                int left = 0, top = 0, width = 0, height = 0;
                if (reader.IsStartElement("Word"))
                {
                    // A missing attribute leaves its coordinate at 0. A present value goes through
                    // int.Parse, which throws on text that is not numeric.
                    if (reader.MoveToAttribute("Left"))
                    {
                        left = int.Parse(reader.Value);
                    }
                    if (reader.MoveToAttribute("Top"))
                    {
                        top = int.Parse(reader.Value);
                    }
                    if (reader.MoveToAttribute("Width"))
                    {
                        width = int.Parse(reader.Value);
                    }
                    if (reader.MoveToAttribute("Height"))
                    {
                        height = int.Parse(reader.Value);
                    }
                    // MoveToContent brings the reader back from the last attribute to the Word
                    // element. ReadElementContentAsString then returns the text and leaves the
                    // reader after the end tag.
                    reader.MoveToContent();
                    var text = reader.ReadElementContentAsString();
                    var newWord = new Word(text, left, top, width, height);
                    newWord.Serializer = Serializer;
                    data.Words.Add(newWord);
                }
            }
            while (reader.IsStartElement());
            reader.ReadEndElement();
        }

        private void FillTextLines(PageOCRData data, XmlTextReader reader)
        {
            // Uses the same whitespace skip and empty-element handling as FillWords, here for the
            // TextLines element.
            while (reader.NodeType == XmlNodeType.Whitespace)
            {
                reader.Read();
            }
            if (reader.IsEmptyElement)
            {
                reader.Skip();
                return;
            }
            reader.ReadStartElement("TextLines");
            do
            {
                int left = 0, top = 0, width = 0, height = 0;
                if (reader.IsStartElement("TextLine"))
                {
                    if (reader.MoveToAttribute("Left"))
                    {
                        left = int.Parse(reader.Value);
                    }
                    if (reader.MoveToAttribute("Top"))
                    {
                        top = int.Parse(reader.Value);
                    }
                    if (reader.MoveToAttribute("Width"))
                    {
                        width = int.Parse(reader.Value);
                    }
                    if (reader.MoveToAttribute("Height"))
                    {
                        height = int.Parse(reader.Value);
                    }
                    reader.MoveToContent();
                    var text = reader.ReadElementContentAsString();
                    // Content "0,2,5" gives the indexes [0, 2, 5]. Empty entries are dropped, so
                    // empty content gives a line with no word indexes.
                    var strings = text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    var wordIndexes = strings.Select(v => int.Parse(v)).ToArray();
                    // The line gets its indexes together with data.Words, which FillWords has
                    // already filled.
                    var newTextLine = new TextLine(left, top, width, height, wordIndexes, data.Words);
                    newTextLine.Serializer = Serializer;
                    data.TextLines.Add(newTextLine);
                }
            }
            while (reader.IsStartElement());
            reader.ReadEndElement();
        }


        public string SaveToStorage(object obj, string path, IStreamProvider streamProvider, bool dontGenerateGuidButOverwrite)
        {
            if (path == null)
                throw new ArgumentNullException("path", "Path must not be null");
            if (streamProvider == null)
                throw new ArgumentNullException("streamProvider", "streamProvider must not be null");

            // The provider may replace path through the out argument, and that value is returned
            // so the caller can read the data back. The overwrite flag is passed inverted.
            var stream = streamProvider.GetWriteStream(path, false, out path, !dontGenerateGuidButOverwrite);
            // Disposing the writer at the end of the block flushes the XML before the path is
            // returned.
            using (var writer = new XmlTextWriter(stream, System.Text.Encoding.UTF8))
            {
                writer.Formatting = Formatting.Indented;
                WriteOCRData(obj as PageOCRData, writer);
            }
            return path;
        }

        /// <summary>
        /// Writes Words before TextLines, the order that FillDataFromReader expects.
        /// </summary>
        private static void WriteOCRData(PageOCRData data, XmlTextWriter writer)
        {
            writer.WriteStartElement("OCRData");

            WriteWords(data, writer);
            WriteTextLines (data, writer);
            
            writer.WriteEndElement();
        }


        private static void WriteTextLines(PageOCRData data, XmlTextWriter writer)
        {
            // An empty collection produces a self-closing TextLines element, which FillTextLines
            // skips.
            writer.WriteStartElement("TextLines");
            foreach (TextLine textLine in data.TextLines)
            {
                writer.WriteStartElement("TextLine");
                writer.WriteAttributeString("Left", textLine.Left.ToString());
                writer.WriteAttributeString("Top", textLine.Top.ToString());
                writer.WriteAttributeString("Width", textLine.Width.ToString());
                writer.WriteAttributeString("Height", textLine.Height.ToString());
                // Indexes are joined with commas and no spaces, so indexes 0, 2 and 5 become
                // "0,2,5", the form that FillTextLines splits.
                writer.WriteString(string.Join(",", textLine.InternalWordIndexes.Select((v) => v.ToString()).ToArray()));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        private static void WriteWords(PageOCRData data, XmlTextWriter writer)
        {
            writer.WriteStartElement("Words");
            foreach (Word word in data.Words)
            {
                writer.WriteStartElement("Word");
                writer.WriteAttributeString("Left", word.Left.ToString());
                writer.WriteAttributeString("Top", word.Top.ToString());
                writer.WriteAttributeString("Width", word.Width.ToString());
                writer.WriteAttributeString("Height", word.Height.ToString());
                writer.WriteString(word.Text);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }
        
        #endregion

        #region IStorageValueConverter Members


        public bool IsExternal { get; set; }

        #endregion

        #region IStorageValueConverter Members


        public string SaveToXmlWriter(object obj, System.Xml.XmlTextWriter writer)
        {
            throw new NotImplementedException();
        }

        public object ReadFromXmlReader(System.Xml.XmlTextReader reader)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region IStorageValueConverter Members


        public int VersionIntroduced
        {
            get { return 0; }
        }

        #endregion
    }
}
