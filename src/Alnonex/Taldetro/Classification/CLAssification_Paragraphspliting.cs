using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace Alnonex.Taldetro.Classification
{
	#region Public types

	/// <summary>
	/// Paragraph output data class.
	/// </summary>
	public class ParagraphInfo
	{
		/// <summary>
		/// Starting position of document paragraph in input text.
		/// </summary>
		public int StartPos { get; set; }

		/// <summary>
		/// Length of document paragraph.
		/// </summary>
		public int TextLen { get; set; }

		/// <summary>
		/// Paragraph text.
		/// </summary>
		public string ParagraphText { get; set; }
	}

	/// <summary>
	/// Input parameters for paragraph splitting.
	/// </summary>
	public class ParagraphSplitOptions
	{

		/// <summary>
		/// Initializes an instance of the ParagraphSplitOptions class.
		/// </summary>
		public ParagraphSplitOptions()
		{
			MinParagraphLength = 30;
			MinLineLength = 20;
			MaxParagraphLength = 2048;
			ReturnParagraphText = true;
			RemoveTextLinePrefixes = false;
			DetectTextLinePrefixes = true;
			LineSeparators = new char[] { '\r', '\n', '\f', '\u2028', '\u2029' };
			WordSeparators = new char[] { ' ', ',', ';', '.', '!', '\"', '(', ')', '?', '\t' };
			PrefixCharacters = new char[] { ' ', '>', '\t' };
			
		}

		/// <summary>
		/// Minimal length of paragraph to be returned.
		/// </summary>
		public int MinParagraphLength { get; set; }

		/// <summary>
		/// Maximum length of paragraph to be returned.
		/// </summary>
		public int MaxParagraphLength { get; set; }
		
		/// <summary>
		/// Minimal length of text line, used for data cleansing e.g. removing prefixes.
		/// </summary>
		public int MinLineLength { get; set; }

		/// <summary>
		/// When this parameter is set output will contain extracted paragraph text.
		/// Otherwise, only offset and length of found paragraph will be returned.
		/// </summary>
		public bool ReturnParagraphText { get; set; }
		
		/// <summary>
		/// When this parameter is set line prefix strings e.g. '>', ' ', '\t'
		/// are detected for every text line.
		/// </summary>
		public bool DetectTextLinePrefixes { get; set; }		

		/// <summary>
		/// When this parameter is set output will contain paragraph text without
		/// detected line prefix strings e.g. '>', ' ', '\t'.
		/// </summary>
		public bool RemoveTextLinePrefixes { get; set; }		

		/// <summary>
		/// Character sequence that represents new text line in input text.
		/// </summary>
		public char[] LineSeparators { get; set; }

		/// <summary>
		/// Words delimiter for conversion from input text into word list before 
		/// running machine learning method.
		/// </summary>
		public char[] WordSeparators { get; set; }

		/// <summary>
		/// Prefix for text line.
		/// </summary>
		public char[] PrefixCharacters { get; set; }
	}

	#endregion

	#region Internal types

	/// <summary>
	/// Holds intermediate/working data of one text line.
	/// </summary>
	internal class LineData
	{
		/// <summary>
		/// Initializes an instance of the LineData class.
		/// </summary>
		public LineData()
		{
			SplitBeforeLine = false;
			SplitAfterLine = false;
		}

		public int TextOffset { get; set; }
		
		public int TextLength { get; set; }
		
		public int PrefixLength { get; set; }

		public int OriginalTextOffset { get; set; }
		
		public int TotalTextLength { get; set; }

		public bool SplitBeforeLine { get; set; }

		public bool SplitAfterLine { get; set; }
	}

	/// <summary>
	/// Holds intermediate/working data of one text paragraph.
	/// </summary>
	internal class ParagraphData
	{
		/// <summary>
		/// Initializes an instance of the ParagraphData class.
		/// </summary>
		internal ParagraphData()
		{
			TextLines = new List<LineData>();
		}

		/// <summary>
		/// Offset in characters of current paragraph in input text.
		/// </summary>
		public int TextOffset { get; set; }

		/// <summary>
		/// Character length of paragraph text.
		/// </summary>		
		public int TextLength { get; set; }

		/// <summary>
		/// List of all text lines which belongs to current paragraph.
		/// </summary>		
		internal List<LineData> TextLines { get; private set; }

		
		/// <summary>
		/// StartPos and TextLen always cover the original span, prefixes and line breaks included,
		/// even when ParagraphText is rebuilt without prefixes.
		/// </summary>
		internal ParagraphInfo ToParagraphInfo(string inputText, ParagraphSplitOptions options)
		{		
			ParagraphInfo output = new ParagraphInfo()
			{
				StartPos = this.TextOffset,
				TextLen = this.TextLength,
				ParagraphText = null
			};
		
			if (options.ReturnParagraphText)
			{
				if (options.RemoveTextLinePrefixes == false)
				{
					output.ParagraphText = inputText.Substring(
						this.TextOffset,
						this.TextLength);
				}
				else
				{
					// The rebuilt text joins the stripped lines with Environment.NewLine and ends
					// with one, so its length can differ from TextLen.
					StringBuilder sb = new StringBuilder();
					
					foreach(LineData line in this.TextLines)
					{
						sb.AppendLine(inputText.Substring(line.TextOffset, line.TextLength));
					}

					output.ParagraphText = sb.ToString();
				}
			}

			return output;
		}
	}

	#endregion

	/// <summary>
	/// Splits document into paragraphs.
	/// Large paragraphs is splitted into smaller in middle based on empty text lines.
	/// </summary>
	public static class ParagraphSplitting
	{
		/// <summary>
		/// Splits input text into paragraphs.
		/// </summary>
		/// <param name="inputText">Input text which should be splited into paragraphs.</param>				
		/// <returns>Returns paragraphs with information about them.</returns>		
		public static List<ParagraphInfo> SplitIntoParagraphs(string inputText)
		{
			return SplitIntoParagraphs(inputText, new ParagraphSplitOptions());
		}

		/// <summary>
		/// Splits input text into paragraphs with some options.
		/// </summary>
		/// <param name="inputText">Input text which should be splited into paragraphs.</param>				
		/// <param name="options">Input options that sets some parameters for paragraph splitting.</param>
		/// <returns>Returns paragraphs with information about them.</returns>		
		public static List<ParagraphInfo> SplitIntoParagraphs(string inputText, ParagraphSplitOptions options)
		{
			if (inputText == null)
			{
				throw new ArgumentNullException("inputText");
			}
			
			if (options == null)
			{
				throw new ArgumentNullException("options");
			}
			
			List<ParagraphInfo> outputParagraphs = new List<ParagraphInfo>();
			
			List<LineData> allTextLines = SplitIntoTextLines(inputText, options);
			
			if (options.DetectTextLinePrefixes)
			{
				foreach (LineData textline in allTextLines)
				{
					// Must run only once per line. It scans from OriginalTextOffset but subtracts
					// from the current TextLength. It runs before empty-line grouping so that
					// prefix-only lines count as empty.
					AnalyzeTextlinePrefix(textline, inputText, options);
				}
			}
			
			List<ParagraphData> paragraphs = SplitByEmptyTextLines(allTextLines, options);
			
			List<ParagraphData> finalParagraphs = new List<ParagraphData>();
		
			foreach (ParagraphData p in paragraphs)
			{
				// With the defaults the threshold is 30 * 10 = 300 characters of the original
				// span.
				if (p.TextLength > options.MinParagraphLength * 10)
				{
					finalParagraphs.AddRange(SplitLargeParagraph(p, options));
				}
				else
				{
					finalParagraphs.Add(p);
				}
			}
			
			foreach (ParagraphData p in finalParagraphs)
			{
				outputParagraphs.Add(p.ToParagraphInfo(inputText, options));
			}
			
			return outputParagraphs;
		}

		/// <summary>
		/// Analyzes one text line.
		/// </summary>
		private static void AnalyzeTextlinePrefix(LineData textline, string inputText, ParagraphSplitOptions options)
		{
			// The scan stays inside the line's own span, so a line made only of prefix characters
			// ends with TextLength 0.
			int i = textline.OriginalTextOffset;
			int last_pos = textline.OriginalTextOffset + textline.TotalTextLength;
			int prefix_len = 0;

			while (i < last_pos)
			{
				if (!options.PrefixCharacters.Contains(inputText[i]))
				{
					break;
				}				
				i++;	
				prefix_len++;				
			}
			
			if (prefix_len > 0)
			{				
				textline.TextLength -= prefix_len;
				textline.TextOffset += prefix_len;
				textline.PrefixLength = prefix_len;				
			}
		}

		/// <summary>
		/// Splits large paragraph into smaller.
		/// </summary>
		private static List<ParagraphData> SplitLargeParagraph(ParagraphData para, ParagraphSplitOptions options)
		{
			// Counts stripped line text since the last split, without prefixes or line breaks. A
			// returned span can therefore exceed MaxParagraphLength, and a single line longer than
			// the maximum is never cut.
			int paraTotalLen = 0;			
						
			for(int i = 0; i < para.TextLines.Count; i++)
			{
				LineData currLine = para.TextLines[i];
				LineData prevLine = null;
				LineData nextLine = null;
				
				if (i > 0)
				{
					prevLine = para.TextLines[i-1];
				}
				
				if (i < para.TextLines.Count-1)
				{
					nextLine = para.TextLines[i+1];
				}
				
				// A split flagged on the previous iteration restarts the count before the rules
				// below read it.
				if (currLine.SplitBeforeLine)
				{
					paraTotalLen = currLine.TextLength;
				}
				
				// A line indented deeper than both neighbours starts a new paragraph, if a long
				// enough line follows and enough text has gathered.
				if (prevLine != null && nextLine != null &&
					currLine.PrefixLength > prevLine.PrefixLength && 
					currLine.PrefixLength > nextLine.PrefixLength &&
					nextLine.TextLength > options.MinLineLength &&
					paraTotalLen > options.MinParagraphLength)
				{
					currLine.SplitBeforeLine = true;
				}
				
				if (prevLine != null && nextLine != null)
				{
					// Split if current line is on right size of paragraph and the previous 
					// lines are longer on average than the current line.
					if (currLine.SplitBeforeLine == false &&
						currLine.TextLength < prevLine.TextLength/2 &&
						prevLine.TextLength > options.MinLineLength &&
						currLine.TextLength < nextLine.TextLength/2 &&						
						paraTotalLen > options.MinParagraphLength &&
						i < para.TextLines.Count-1)
					{
						// Flags the following line, so the short line stays as the last line of
						// the current paragraph.
						para.TextLines[i+1].SplitBeforeLine = true;
					}
				}

				if (currLine.SplitBeforeLine)
				{
					paraTotalLen = currLine.TextLength;
				}
				else
				{
					paraTotalLen += currLine.TextLength;
					
					// Past the maximum, the current line moves into a new paragraph and the count
					// restarts with its length.
					if (paraTotalLen > options.MaxParagraphLength)
					{
						// start new paragraph here
						currLine.SplitBeforeLine = true;
						paraTotalLen = currLine.TextLength;
					}
				}				
			}
			
			List<ParagraphData> outputParagraphs = new List<ParagraphData>();
			
			// Makes currPara set before the first Add below. The input always holds at least one
			// line. These flags stay set on the shared LineData objects.
			para.TextLines[0].SplitBeforeLine = true;

			ParagraphData currPara = null;

			for(int i = 0; i < para.TextLines.Count; i++)
			{
				LineData currLine = para.TextLines[i];
				
				if (currLine.SplitBeforeLine)
				{
					currPara = new ParagraphData();			
					outputParagraphs.Add(currPara);					
					
					currPara.TextOffset = currLine.OriginalTextOffset;					
				}
				
				currPara.TextLines.Add(currLine);
				// The span runs to the end of the latest line, inner separators included. For
				// example, start 60 and a line at 100 with total length 40 give 80.
				currPara.TextLength = currLine.OriginalTextOffset + currLine.TotalTextLength - currPara.TextOffset;
			}
			
			return outputParagraphs;
		}

		/// <summary>
		/// Split intput text into paragraphs.
		/// Text lines are splited based on empty text lines.
		/// </summary>
		private static  List<ParagraphData> SplitByEmptyTextLines(List<LineData> allTextLines, ParagraphSplitOptions options)
		{
			List<ParagraphData> output = new List<ParagraphData>();

			ParagraphData currentPara = null;
			
			bool hadNewParagraphEnd = false;

			int init_index = 0;
			
			while (init_index < allTextLines.Count)
			{
				// skip empty lines.
				while (init_index < allTextLines.Count)
				{
					if (allTextLines[init_index].TextLength != 0)
					{
						break;
					}
					
					// An empty line ended by a form feed or U+2029 closes a pending short
					// paragraph, so the next block is not merged into it.
					if (allTextLines[init_index].SplitAfterLine)
					{
						currentPara = null;
					}
	
					init_index++;
				}

				if (init_index >= allTextLines.Count)
				{
					break;
				}
				
				if (currentPara == null)
				{
					currentPara = new ParagraphData();
					output.Add(currentPara);
				}
				
				// add all non-empty text lines
				while ((init_index < allTextLines.Count) && (allTextLines[init_index].TextLength > 0))
				{
					currentPara.TextLines.Add(allTextLines[init_index]);
					hadNewParagraphEnd = allTextLines[init_index].SplitAfterLine;
					init_index++;
					if (hadNewParagraphEnd)
					{
						break;
					}
				}
				
				currentPara.TextOffset = currentPara.TextLines[0].OriginalTextOffset;
				int last_pos = currentPara.TextLines.Count-1;
				currentPara.TextLength = currentPara.TextLines[last_pos].OriginalTextOffset +
					currentPara.TextLines[last_pos].TotalTextLength - currentPara.TextOffset;

				// A paragraph of MinParagraphLength or less stays open, so the next block after
				// empty lines is appended to it. With the defaults, a 12-character heading joins
				// the text that follows.
				if (currentPara.TextLength > options.MinParagraphLength || hadNewParagraphEnd)
				{
					currentPara = null;
				}
			}
			
			return output;
		}

		/// <summary>
		/// Break input text into lines.
		/// </summary>
		private static List<LineData> SplitIntoTextLines(string inputText, ParagraphSplitOptions options)
		{
			List<LineData> output = new List<LineData>();
			
			int lastPos = 0;
			
			int pos = 0;

			// In .net new line is "\r\n" or "\n"

			for (pos = 0; pos < inputText.Length; ++pos)
			{
				char c = inputText[pos];

				// Every separator ends a line. A separator at the very end yields no extra empty
				// line, while two in a row yield an empty one.
				if (options.LineSeparators.Contains(c))
				{
					LineData newLine = new LineData()
					{
						OriginalTextOffset = lastPos,
						TextOffset = lastPos,
						PrefixLength = 0,
						TextLength = pos-lastPos,
						TotalTextLength = pos-lastPos
					};
					
					// Form feed and U+2029 mark a hard paragraph end, which later closes a
					// paragraph regardless of its length.
					if (c == (char)0x0C || c == (char)0x2029)
					{
						newLine.SplitAfterLine = true;
					}

					output.Add(newLine);

					{
						// Consumes "\r\n" as a single break. A lone '\r' or '\n' still ends a line
						// by itself.
						if (pos < inputText.Length-1 &&
							c == '\r' && inputText[pos+1] == '\n')
						{
							pos++;
						}
					}
					
					lastPos = pos + 1;
				}
			}
			
			// Text after the last separator becomes the final line. Empty input returns an empty
			// list.
			if (inputText.Length > lastPos)
			{
				LineData newLine = new LineData()
				{
					OriginalTextOffset = lastPos,
					TextOffset = lastPos,
					PrefixLength = 0,
					TextLength = inputText.Length - lastPos,
					TotalTextLength = inputText.Length - lastPos
				};

				output.Add(newLine);
			}

			return output;
		}
	}
}
