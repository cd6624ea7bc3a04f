/*
 * Reads and writes a list of table rows as XML inline within a larger document, while file storage
 * throws NotSupportedException. Writing emits a TableRows element tagged with the serializer's
 * format version and one Row per row, with position, page and flag attributes. Each Row holds a
 * Cell child per cell, with the cell text as content and IsUnknown telling unknown cells from
 * known ones. Reading accepts only version 2 or later, taken from the version attribute or else
 * the serializer. Each row's cells are split back into known and unknown lists and passed to the
 * TableRow constructor.
 */
namespace Alnonex.Tenda.Extraction.Util
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Xml;
    using Alnonex.Tenda.Common.Model;

    public class TableRowsStorageConverter : IStorageValueConverter
    {

        #region IStorageValueConverter Members

        public bool IsBinary { get; set; }

        public bool IsDelayed { get; set; }

        public IModelObjectSerializer Serializer { get; set; }

        /// <summary>
        /// Storage through a stream provider is not supported; rows are only read and written
        /// inline through an XmlTextReader or XmlTextWriter.
        /// </summary>
        public object ReadFromStorage(string path, IStreamProvider streamProvider)
        {
            throw new NotSupportedException();
        }

        #region Reading InternalXML_v2

        private static void FillRows_v2(List<TableRow> data, XmlTextReader reader)
        {
            do
            {
                // Defaults used when a Row attribute is missing: zero geometry and page, not
                // manually trained, valid.
                var rowLeft = 0;
                var rowTop = 0;
                var rowWidth = 0;
                var rowHeight = 0;
                var rowPageIndex = 0;
                var rowIsTrained = false;
                var rowIsValid = true;

                // Ends the loop when the current content node is not a Row start.
                if (!reader.IsStartElement("Row"))
                {
                    break;
                }

                //Get attributes
                if (reader.MoveToAttribute("Left"))
                {
                    rowLeft = int.Parse(reader.Value);
                }

                if (reader.MoveToAttribute("Top"))
                {
                    rowTop = int.Parse(reader.Value);
                }

                if (reader.MoveToAttribute("Width"))
                {
                    rowWidth = int.Parse(reader.Value);
                }

                if (reader.MoveToAttribute("Height"))
                {
                    rowHeight = int.Parse(reader.Value);
                }

                if (reader.MoveToAttribute("PageIndex"))
                {
                    rowPageIndex = int.Parse(reader.Value);
                }

                if (reader.MoveToAttribute("IsManuallyTrained"))
                {
                    // bool.Parse accepts True and False in any letter case, which matches the
                    // bool.ToString output used when writing.
                    rowIsTrained = Boolean.Parse(reader.Value);
                }

                if (reader.MoveToAttribute("IsValid"))
                {
                    rowIsValid = bool.Parse(reader.Value);
                }

                // Returns from the attributes to the Row element; emptiness must be captured now,
                // because reading cells moves the reader on.
                reader.MoveToContent();
                var rowIsEmpty = reader.IsEmptyElement;

                var knownCells = new List<TableCell>();
                var unknownCells = new List<TableCell>();

                // ReadCell_v2 consumes one Cell per call and returns false at the first non-Cell
                // node, usually the Row's end tag.
                while (ReadCell_v2(reader, knownCells, unknownCells))
                {
                    ;
                }

                //Finished. Storing...
                var tr = new TableRow(knownCells, unknownCells);
                tr.PageIndex = rowPageIndex;
                tr.Left = rowLeft;
                tr.Top = rowTop;
                tr.Width = rowWidth;
                tr.Height = rowHeight;
                tr.IsManuallyTrained = rowIsTrained;
                tr.IsValid = rowIsValid;

                data.Add(tr);

                //Ready to read next row:
                if (!rowIsEmpty)
                {
                    // A non-empty Row leaves the reader on its end tag, which Skip consumes; for
                    // an empty Row the first ReadCell_v2 call already stepped past it onto the
                    // next content.
                    reader.Skip();
                }

                // Whitespace between rows is passed over so that the loop condition sees the next
                // element.
                while (reader.NodeType == XmlNodeType.Whitespace)
                {
                    reader.Skip();
                }

            } while (reader.Name == "Row" && reader.NodeType == XmlNodeType.Element);
        }

        private static bool ReadCell_v2(XmlTextReader reader, List<TableCell> knownCells, List<TableCell> unknownCells)
        {
            // Advances one node; IsStartElement then skips whitespace, so consecutive Cell
            // elements are reached one per call.
            reader.Read();
            if (reader.IsStartElement("Cell"))
            {
                // Defaults used when a Cell attribute is missing: zero geometry and page, valid,
                // not formatted, known.
                var left = 0;
                var top = 0;
                var width = 0;
                var height = 0;
                var pageIndex = 0;
                var isValid = true;
                var isFormatted = false;
                var isUnknown = false;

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

                if (reader.MoveToAttribute("PageIndex"))
                {
                    pageIndex = int.Parse(reader.Value);
                }

                if (reader.MoveToAttribute("IsUnknown"))
                {
                    isUnknown = bool.Parse(reader.Value);
                }

                if (reader.MoveToAttribute("IsValid"))
                {
                    isValid = bool.Parse(reader.Value);
                }

                if (reader.MoveToAttribute("IsFormatted"))
                {
                    isFormatted = Boolean.Parse(reader.Value);
                }

                reader.MoveToContent();

                // Reads the cell's text content and moves the reader past the Cell end tag.
                string text = reader.ReadElementContentAsString();

                var stc = new TableCell();
                stc.Left = left;
                stc.Top = top;
                stc.Width = width;
                stc.Height = height;
                stc.Text = text;
                stc.PageIndex = pageIndex;
                stc.IsValid = isValid;
                stc.IsFormatted = isFormatted;

                // TableCell holds no unknown flag; the flag survives only in which list the cell
                // lands in.
                if (isUnknown)
                {
                    unknownCells.Add(stc);
                }
                else
                {
                    knownCells.Add(stc);
                }

                return true;
            }

            return false;

        }

        #endregion

        public string SaveToStorage(object obj, string path, IStreamProvider streamProvider, bool dontGenerateGuidButOverwrite)
        {
            throw new NotSupportedException();
        }

        public bool IsExternal { get; set; }

        #region Saving

        private static void WriteRows_v2(List<TableRow> data, XmlTextWriter writer)
        {
            foreach (var tr in data)
            {
                writer.WriteStartElement("Row");
                writer.WriteAttributeString("Left", tr.Left.ToString());
                writer.WriteAttributeString("Top", tr.Top.ToString());
                writer.WriteAttributeString("Width", tr.Width.ToString());
                writer.WriteAttributeString("Height", tr.Height.ToString());
                writer.WriteAttributeString("PageIndex", tr.PageIndex.ToString());
                writer.WriteAttributeString("IsManuallyTrained", tr.IsManuallyTrained.ToString());
                writer.WriteAttributeString("IsValid", tr.IsValid.ToString());

                // Known cells are written before unknown ones, each marked by IsUnknown, so
                // reading splits them back into the same two lists in their original order.
                WriteCells_v2(false, tr.Cells, writer);
                WriteCells_v2(true, tr.UnknownCells, writer);

                writer.WriteEndElement();
            }
        }

        private static void WriteCells_v2(bool cellsAreUnknown, IEnumerable<TableCell> data, XmlTextWriter writer)
        {
            foreach (var cell in data)
            {
                writer.WriteStartElement("Cell");
                writer.WriteAttributeString("Left", cell.Left.ToString());
                writer.WriteAttributeString("Top", cell.Top.ToString());
                writer.WriteAttributeString("Width", cell.Width.ToString());
                writer.WriteAttributeString("Height", cell.Height.ToString());
                writer.WriteAttributeString("PageIndex", cell.PageIndex.ToString());
                writer.WriteAttributeString("IsUnknown", cellsAreUnknown.ToString());
                writer.WriteAttributeString("IsValid", cell.IsValid.ToString());
                writer.WriteAttributeString("IsFormatted", cell.IsFormatted.ToString());
                // The text becomes the element content, escaped by the writer and read back with
                // ReadElementContentAsString.
                writer.WriteString(cell.Text);
                writer.WriteEndElement();
            }
        }

        #endregion

        public string SaveToXmlWriter(object obj, XmlTextWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer", "writer must not be null");
            }

            _version = this.Serializer.XmlVersion;
            // A null version compares false, so only a known version of 2 or above is written;
            // e.g. version 3 produces version="3" on TableRows, while 1 or null throws.
            if (_version >= 2 && _version.HasValue)
            {
                writer.WriteStartElement("TableRows");
                writer.WriteAttributeString("version", _version.Value.ToString(CultureInfo.InvariantCulture));
                WriteRows_v2(obj as List<TableRow>, writer);
                writer.WriteEndElement();
            }
            else
            {
                throw new InvalidOperationException("Versions prior to 2 should not have this converter at all");
            }
            // Inline writing stores nothing separately, so no path is returned.
            return null;
        }

        /// <summary>
        /// Version of the last write or read on this instance; each method sets it before use.
        /// </summary>
        private int? _version;

        public object ReadFromXmlReader(XmlTextReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader", "reader must not be null");
            }

            var data = new List<TableRow>();
            reader.Read();
            // Moves node by node until reaching a node named TableRows; whitespace nodes are
            // passed over.
            while (reader.NodeType == XmlNodeType.Whitespace || reader.Name != "TableRows")
            {
                reader.Read();
            }

            // The stored version attribute wins, parsed with the invariant culture; without it the
            // serializer's current version is assumed.
            if (reader.MoveToAttribute("version"))
            {
                _version = Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture);
            }
            else
            {
                _version = this.Serializer.XmlVersion;
            }

            if (_version >= 2 && _version.HasValue)
            {
                // ReadStartElement returns from the attribute to TableRows and consumes its start
                // tag; after the rows, ReadEndElement consumes the closing tag the row loop
                // stopped on.
                reader.ReadStartElement("TableRows");
                FillRows_v2(data, reader);
                reader.ReadEndElement();
            }
            else
            {
                throw new InvalidOperationException("Versions prior to 2 should not have this converter at all");
            }
            return data;
        }

        public int VersionIntroduced
        {
            // Matches the reader and writer, which both require version 2 or later.
            get { return 2; }
        }

        #endregion
    }
}
