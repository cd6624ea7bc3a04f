/*
 * Holds one OCR word's text, bounding box, baseline, rotation, line index, per-character offsets
 * and the whitespace after it, and converts it to and from an OCRWord XML element. internalSave
 * writes the element with short attribute names and leaves out values that are zero, false or
 * empty. The XmlTextReader constructor reads those attributes back, so any attribute it does not
 * find keeps its field's default. Both directions use the same name constants, which keeps saved
 * and loaded words in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Alnonex.Gavia
{
    public class OCRWord
    {
        /// <summary>
        /// These names are shared by the reader constructor and internalSave; changing a value
        /// stops elements saved under the old name from being read back.
        /// </summary>
        internal const string XML_ELEMENT_OCRWORD = "OCRWord";
        protected const string XML_ATTRIBUTE_TEXT = "txt";
        protected const string XML_ATTRIBUTE_LEFT = "l";
        protected const string XML_ATTRIBUTE_TOP = "t";
        protected const string XML_ATTRIBUTE_RIGHT = "r";
        protected const string XML_ATTRIBUTE_BOTTOM = "b";
        protected const string XML_ATTRIBUTE_UNDERLINED = "underline";
        protected const string XML_ATTRIBUTE_BASELINE = "bl";
        protected const string XML_ATTRIBUTE_ROTATIONANGLE = "rotangle";
        protected const string XML_ATTRIBUTE_TEXTLINEINDEX = "li";
        protected const string XML_ATTRIBUTE_CHAROFFSETS = "xoff";
        protected const string XML_ATTRIBUTE_WHITESPACE = "sp";

        private string _text;
        private int _left;
        private int _top;
        private int _right;
        private int _bottom;
        private int _baseline;
        private bool _isUnderlined;

        private int _rotationAngle;

        private int _textLineIndex;

        private List<int> _charOffsets;

        private WhitespaceType _followingWhitespace;

        /// <summary>
        /// Words built in code default to Space, while the reader constructor starts from None, so
        /// an element without an sp attribute reads as None.
        /// </summary>
        public OCRWord()
        {
            _followingWhitespace = WhitespaceType.Space;
        }

        /// <summary>
        /// Expects the reader to be on an OCRWord element. It visits each attribute and matches it
        /// by name; unknown names fall through the switch, and fields with no attribute keep 0,
        /// false or null.
        /// </summary>
        internal OCRWord(XmlTextReader reader)
        {
            _followingWhitespace = WhitespaceType.None;
            bool bResult = false;

            bResult = reader.MoveToFirstAttribute();
            while (bResult)
            {
                switch (reader.Name)
                {
                    case XML_ATTRIBUTE_TEXT:
                        _text = reader.ReadContentAsString();
                        break;
                    case XML_ATTRIBUTE_LEFT:
                        _left = reader.ReadContentAsInt();
                        break;
                    case XML_ATTRIBUTE_TOP:
                        _top = reader.ReadContentAsInt();
                        break;
                    case XML_ATTRIBUTE_RIGHT:
                        _right = reader.ReadContentAsInt();
                        break;
                    case XML_ATTRIBUTE_BOTTOM:
                        _bottom = reader.ReadContentAsInt();
                        break;
                    case XML_ATTRIBUTE_BASELINE:
                        _baseline = reader.ReadContentAsInt();
                        break;
                    case XML_ATTRIBUTE_ROTATIONANGLE:
                        _rotationAngle = reader.ReadContentAsInt();
                        break;
                    case XML_ATTRIBUTE_TEXTLINEINDEX:
                        _textLineIndex = reader.ReadContentAsInt();
                        break;
                    case XML_ATTRIBUTE_UNDERLINED:
                        _isUnderlined = reader.ReadContentAsBoolean();
                        break;
                    case XML_ATTRIBUTE_CHAROFFSETS:
                        // For example "0,7,15" becomes [0, 7, 15]; int.Parse throws on an empty or
                        // non-numeric entry.
                        _charOffsets = reader.ReadContentAsString().Split(',').Select(int.Parse).ToList();
                        break;
                    case XML_ATTRIBUTE_WHITESPACE:
                        // Reads back the integer that internalSave writes for the enum.
                        _followingWhitespace = (WhitespaceType)reader.ReadContentAsInt();
                        break;
                }

                bResult = reader.MoveToNextAttribute();
            }

            // Moves from the last attribute back to the element node, so IsEmptyElement describes
            // the element itself.
            reader.MoveToElement();

            if (!reader.IsEmptyElement)
            {
                bResult = reader.Read();
                while (bResult)
                {
                    bResult = reader.Read();
                }
            }
        }

        public string Text
        {
            get { return _text; }
            set { _text = value; }
        }

        public int Left
        {
            get { return _left; }
            set { _left = value; }
        }

        public int Top
        {
            get { return _top; }
            set { _top = value; }
        }

        public int Right
        {
            get { return _right; }
            set { _right = value; }
        }

        public int Bottom
        {
            get { return _bottom; }
            set { _bottom = value; }
        }

        /// <summary>
        /// Derived from the edges rather than stored; for example Left 10 and Right 50 give a Width
        /// of 40.
        /// </summary>
        public int Width
        {
            get { return _right - _left; }
        }

        /// <summary>
        /// Derived the same way; Top 5 and Bottom 25 give a Height of 20.
        /// </summary>
        public int Height
        {
            get { return _bottom - _top; }
        }

        public int Baseline
        {
            get { return _baseline; }
            set { _baseline = value; }
        }

        public int RotationAngle
        {
            get { return _rotationAngle; }
            set { _rotationAngle = value; }
        }

        public bool IsUnderlined
        {
            get { return _isUnderlined; }
            set { _isUnderlined = value; }
        }

        public int TextLineIndex
        {
            get { return _textLineIndex; }
            set { _textLineIndex = value; }
        }

        public List<int> CharOffsets
        {
            get { return _charOffsets; }
            set { _charOffsets = value; }
        }

        public WhitespaceType FollowingWhitespace
        {
            get { return _followingWhitespace; }
            set { _followingWhitespace = value; }
        }

        public static string DBAttachmentType
        {
            get { return "OCRWords"; }
        }

        /// <summary>
        /// Writes one self-contained element. Text and sp are always written, while each remaining
        /// attribute is skipped at its default, because the reader restores that default when the
        /// attribute is absent.
        /// </summary>
        internal void internalSave(XmlTextWriter writer)
        {
            writer.WriteStartElement(XML_ELEMENT_OCRWORD);
            writer.WriteAttributeString(XML_ATTRIBUTE_TEXT, Text);
            writer.WriteAttributeString(XML_ATTRIBUTE_WHITESPACE, ((int)_followingWhitespace).ToString());

            if (Left != 0)
                writer.WriteAttributeString(XML_ATTRIBUTE_LEFT, Left.ToString());
            if (Top != 0)
                writer.WriteAttributeString(XML_ATTRIBUTE_TOP, Top.ToString());
            if (Right != 0)
                writer.WriteAttributeString(XML_ATTRIBUTE_RIGHT, Right.ToString());
            if (Bottom != 0)
                writer.WriteAttributeString(XML_ATTRIBUTE_BOTTOM, Bottom.ToString());
            // ReadContentAsBoolean reads "1" as true under xs:boolean rules, and a false value is
            // simply not written.
            if (IsUnderlined)
                writer.WriteAttributeString(XML_ATTRIBUTE_UNDERLINED, "1");
            if (Baseline != 0)
                writer.WriteAttributeString(XML_ATTRIBUTE_BASELINE, Baseline.ToString());
            if (RotationAngle != 0)
                writer.WriteAttributeString(XML_ATTRIBUTE_ROTATIONANGLE, RotationAngle.ToString());
            if (TextLineIndex != 0)
                writer.WriteAttributeString(XML_ATTRIBUTE_TEXTLINEINDEX, TextLineIndex.ToString());
            // A null list and an empty list are both left out, so an empty list comes back as null
            // after a round trip; for example [0, 7, 15] is written as "0,7,15".
            if (CharOffsets != null && CharOffsets.Count != 0)
                writer.WriteAttributeString(XML_ATTRIBUTE_CHAROFFSETS, string.Join(",", CharOffsets));

            writer.WriteEndElement();
        }
    }
}
