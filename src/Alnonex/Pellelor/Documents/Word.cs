/*
 * Stores one OCR word: its box, text, baseline, text line index, rotation angle, underline flag
 * and per-character offsets; all are fixed at construction except the following-whitespace flag.
 */
using System.Collections.Generic;

namespace Alnonex.Pellelor.Documents
{
	public class Word
	{
		int _left;
		int _top;
		int _width;
		int _height;
		string _text;
		int _baseline;
		int _textlineIndex;
		int _rotationAngle;
		bool _isUnderlined;
		List<int> _charOffsets;
		bool _hasFollowingWhiteSpace;

		public Word(
			int left,
			int top,
			int width,
			int height,
			string text,
			int baseline,
			int textlineIndex,
			int rotationAngle,
			bool isUnderlined,
			bool hasWhiteSpace,
			List<int> charOffsets )
		{
			_left = left;
			_top = top;
			_width = width;
			_height = height;
			_text = text;
			_baseline = baseline;
			_textlineIndex = textlineIndex;
			_rotationAngle = rotationAngle;
			_isUnderlined = isUnderlined;
			// The hasWhiteSpace parameter feeds HasFollowingWhiteSpace, which Page.GetPageText
			// uses to decide whether a space follows this word.
			_hasFollowingWhiteSpace = hasWhiteSpace;
			// Kept by reference and may be null; OCRUtil omits it from the file when null and
			// loads it back as an empty list.
			_charOffsets = charOffsets;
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

		public string Text
		{
			get
			{
				return _text;
			}
		}

		public int RotationAngle
		{
			get
			{
				return _rotationAngle;
			}
		}

		public int Baseline
		{
			get
			{
				return _baseline;
			}
		}

		public int TextlineIndex
		{
			get
			{
				return _textlineIndex;
			}
		}

		public bool IsUnderlined
		{
			get
			{
				return _isUnderlined;
			}
		}


		public List<int> CharOffsets
		{
			get
			{
				return _charOffsets;
			}
		}

		public bool HasFollowingWhiteSpace
		{
			get
			{
				return _hasFollowingWhiteSpace;
			}
			set
			{
				_hasFollowingWhiteSpace = value;
			}
		}
	}
}
