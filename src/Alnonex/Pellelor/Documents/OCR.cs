/*
 * Saves and restores the OCR words of a BaseDocument as XML in a file beside the original
 * document, with the same path and the extension .ocr. Saving writes an ocr root, one page element
 * per page carrying its index, and one word element per word with its values in short attributes.
 * Loading reads page elements in file order, turns each into a word list through ReadPage and
 * ReadWordAttributes, and hands the lists to SetOCRData, which matches them to pages by position
 * rather than by the stored page index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace Alnonex.Pellelor.Documents
{
	public static class OCRUtil
	{
		const string XML_ELEMENT_ROOT = "ocr";
		const string XML_ELEMENT_PAGE = "page";
		const string XML_ELEMENT_OCRWORD = "word";
		const string XML_ATTRIBUTE_PAGE_INDEX = "pi";
		const string XML_ATTRIBUTE_TEXT = "tx";
		const string XML_ATTRIBUTE_LEFT = "l";
		const string XML_ATTRIBUTE_TOP = "t";
		const string XML_ATTRIBUTE_WIDTH = "w";
		const string XML_ATTRIBUTE_HEIGHT = "h";
		const string XML_ATTRIBUTE_UNDERLINED = "un";
		const string XML_ATTRIBUTE_BASELINE = "b";
		const string XML_ATTRIBUTE_ROTATIONANGLE = "ra";
		const string XML_ATTRIBUTE_TEXTLINEINDEX = "tl";
		const string XML_ATTRIBUTE_HAS_FOLLOWING_WHITESPACE = "ws";
		const string XML_ATTRIBUTE_CHAROFFSETS = "coff";


		/// <summary>
		/// Returns false and leaves the document unchanged when no .ocr file exists; otherwise it
		/// replaces every page's words and returns true.
		/// </summary>
		public static bool LoadOCRWordsForDocument( BaseDocument doc )
		{
			string ocrFileName = Path.ChangeExtension( doc.OriginalDocumentFileName, ".ocr" );

			if( !System.IO.File.Exists( ocrFileName ) )
				return false;

			List<List<Word>> pagesWords = new List<List<Word>>();
			using( MemoryStream ocrStream = new MemoryStream() )
			{
				using( StreamWriter streamWriter = new StreamWriter( ocrStream, Encoding.UTF8 ) )
				{
					// The file text is re-encoded as UTF-8 into memory so the XML reader gets
					// bytes in one known encoding.
					streamWriter.Write( File.ReadAllText( ocrFileName ) );
					streamWriter.Flush();

					int byteArrayIndex = 0;
					var encoding = new UTF8Encoding( true );
					var preamble = encoding.GetPreamble();
					var bytesWithoutPreamble = ocrStream.ToArray();
					// StreamWriter with Encoding.UTF8 emits a byte order mark first; when the
					// leading bytes match that preamble, reading starts right after it.
					if( !preamble.Where( ( p, i ) => p != bytesWithoutPreamble[i] ).Any() )
						byteArrayIndex = preamble.Length;
					ocrStream.Seek( byteArrayIndex, SeekOrigin.Begin );

					using( TextReader textReader = new StreamReader( ocrStream, Encoding.UTF8 ) )
					{
						using( XmlTextReader xmlReader = new XmlTextReader( textReader ) )
						{
							// DTDs are refused, so a file containing a DOCTYPE makes the reader
							// throw instead of processing it.
							xmlReader.DtdProcessing = DtdProcessing.Prohibit;
							while( xmlReader.Read() )
							{
								switch( xmlReader.NodeType )
								{
									case XmlNodeType.Element:
										switch( xmlReader.Name )
										{
											case XML_ELEMENT_PAGE:
												// ReadPage returns with the reader on the closing
												// page tag, or on the page element itself when it is
												// empty, so the outer Read continues after this
												// page. Lists are appended in file order, and the pi
												// attribute is not read.
												var words = ReadPage( xmlReader );
												xmlReader.MoveToElement();
												pagesWords.Add( words );
												break;
										}
										break;
								}
							}
						}
					}
				}
			}
			doc.SetOCRData( pagesWords );
			return true;
		}


		/// <summary>
		/// Overwrites any existing .ocr file for the document; the XML is built in memory first and
		/// written out only once complete.
		/// </summary>
		public static void SaveOCRWordsForDocument( BaseDocument doc )
		{
			string ocrFileName = Path.ChangeExtension( doc.OriginalDocumentFileName, ".ocr" );

			string ocrXmlString = string.Empty;
			using( MemoryStream ocrStream = new MemoryStream() )
			{
				using( XmlTextWriter xmlWriter = new XmlTextWriter( ocrStream, Encoding.UTF8 ) )
				{
					xmlWriter.WriteStartElement( XML_ELEMENT_ROOT );
					foreach( var p in doc.Pages )
					{
						xmlWriter.WriteStartElement( XML_ELEMENT_PAGE );
						// Each page element carries its index, and its words follow in the order
						// of Page.Words, which is the order GetPageText uses.
						xmlWriter.WriteAttributeString( XML_ATTRIBUTE_PAGE_INDEX, p.PageIndex.ToString() );

						foreach( var word in p.Words )
						{
							WriteWordXML( xmlWriter, word );
						}
						xmlWriter.WriteEndElement();
					}
					xmlWriter.WriteEndElement();
					xmlWriter.Flush();
					ocrStream.Seek( 0, SeekOrigin.Begin );
					ocrXmlString = Encoding.UTF8.GetString( ocrStream.ToArray() );
				}
			}

			using( StreamWriter outfile = new StreamWriter( ocrFileName, false, Encoding.UTF8 ) )
			{
				outfile.Write( ocrXmlString );
			}
		}


		/// <summary>
		/// Numbers are written with the invariant culture and booleans as True or False, which
		/// bool.TryParse reads back. Char offsets become one comma-joined attribute, for example
		/// [0, 7, 15] as 0,7,15. They are left out when null, so such a word loads back with an
		/// empty list instead.
		/// </summary>
		static void WriteWordXML( XmlTextWriter xmlWriter,
			Word pellelorWord )
		{
			xmlWriter.WriteStartElement( XML_ELEMENT_OCRWORD );
			xmlWriter.WriteAttributeString( XML_ATTRIBUTE_LEFT, pellelorWord.Left.ToString( System.Globalization.CultureInfo.InvariantCulture ) );
			xmlWriter.WriteAttributeString( XML_ATTRIBUTE_TOP, pellelorWord.Top.ToString( System.Globalization.CultureInfo.InvariantCulture ) );
			xmlWriter.WriteAttributeString( XML_ATTRIBUTE_WIDTH, pellelorWord.Width.ToString( System.Globalization.CultureInfo.InvariantCulture ) );
			xmlWriter.WriteAttributeString( XML_ATTRIBUTE_HEIGHT, pellelorWord.Height.ToString( System.Globalization.CultureInfo.InvariantCulture ) );
			xmlWriter.WriteAttributeString( XML_ATTRIBUTE_TEXT, pellelorWord.Text );
			xmlWriter.WriteAttributeString( XML_ATTRIBUTE_BASELINE, pellelorWord.Baseline.ToString( System.Globalization.CultureInfo.InvariantCulture ) );
			xmlWriter.WriteAttributeString( XML_ATTRIBUTE_TEXTLINEINDEX, pellelorWord.TextlineIndex.ToString( System.Globalization.CultureInfo.InvariantCulture ) );
			xmlWriter.WriteAttributeString( XML_ATTRIBUTE_ROTATIONANGLE, pellelorWord.RotationAngle.ToString( System.Globalization.CultureInfo.InvariantCulture ) );
			xmlWriter.WriteAttributeString( XML_ATTRIBUTE_UNDERLINED, pellelorWord.IsUnderlined.ToString( System.Globalization.CultureInfo.InvariantCulture ) );
			xmlWriter.WriteAttributeString( XML_ATTRIBUTE_HAS_FOLLOWING_WHITESPACE, pellelorWord.HasFollowingWhiteSpace.ToString( System.Globalization.CultureInfo.InvariantCulture ) );
			if( pellelorWord.CharOffsets != null )
			{
				xmlWriter.WriteAttributeString( XML_ATTRIBUTE_CHAROFFSETS, string.Join( ",", pellelorWord.CharOffsets ) );
			}
			xmlWriter.WriteEndElement();
		}


		/// <summary>
		/// Expects the reader on a page start element. It collects one Word per word element until
		/// the matching end tag and skips other nodes; an empty page element or the end of input
		/// returns what was gathered.
		/// </summary>
		static List<Word> ReadPage(
			XmlTextReader xmlReader )
		{
			List<Word> pageWords = new List<Word>();

			while( true )
			{
				if( xmlReader.IsEmptyElement && xmlReader.Name == XML_ELEMENT_PAGE )
					break;

				switch( xmlReader.NodeType )
				{
					case XmlNodeType.EndElement:
						if( xmlReader.Name == XML_ELEMENT_PAGE )
						{
							return pageWords;
						}
						break;

					case XmlNodeType.Element:
						switch( xmlReader.Name )
						{
							case XML_ELEMENT_OCRWORD:
								int top;
								int left;
								int width;
								int height;
								string text;
								int baseline;
								int textLineIndex;
								int rotationAngle;
								bool isUnderlined;
								List<int> charOffsets;
								bool hasFollowingWhitespace;

								ReadWordAttributes( xmlReader, out top, out left, out height, out width, out text, out hasFollowingWhitespace, out baseline, out textLineIndex, out rotationAngle, out isUnderlined, out charOffsets );
								// ReadWordAttributes leaves the reader on an attribute; moving
								// back to the element lets the following Read step past this word.
								xmlReader.MoveToElement(); //advance the reader to the current elements

								// ReadWordAttributes returns top, left, height, width, but Word
								// takes left, top, width, height; the two orders differ and must
								// be kept matched when either changes.
								pageWords.Add( new Word( left, top, width, height, text, baseline, textLineIndex, rotationAngle, isUnderlined, hasFollowingWhitespace, charOffsets ) );
								break;
						}
						break;
				}
				if( !xmlReader.Read() )
					break;
			}
			return pageWords;
		}


		/// <summary>
		/// Every output starts at a default (0, false, empty text, empty offset list), so a missing
		/// attribute or one that fails to parse keeps that default, since TryParse also yields 0 or
		/// false on failure. Attributes are matched by name, so their order does not matter and
		/// unknown ones are ignored.
		/// </summary>
		static void ReadWordAttributes( XmlTextReader xmlReader,
			out int top,
			out int left,
			out int height,
			out int width,
			out string text,
			out bool hasFollowingWhitespaces,
			out int baseline,
			out int textLineIndex,
			out int rotationAngle,
			out bool isUnderlined,
			out List<int> charOffsets )
		{
			//initialized output
			top = 0;
			left = 0;
			height = 0;
			width = 0;
			text = string.Empty;
			hasFollowingWhitespaces = false;
			baseline = 0;
			textLineIndex = 0;
			rotationAngle = 0;
			isUnderlined = false;
			charOffsets = new List<int>();

			//load the values
			bool fAttributes = xmlReader.MoveToFirstAttribute();
			string attrContent = string.Empty;
			while( fAttributes )
			{
				switch( xmlReader.Name )
				{
					case XML_ATTRIBUTE_TOP:
						attrContent = xmlReader.ReadContentAsString();
						int.TryParse( attrContent, out top );
						break;

					case XML_ATTRIBUTE_LEFT:
						attrContent = xmlReader.ReadContentAsString();
						int.TryParse( attrContent, out left );
						break;

					case XML_ATTRIBUTE_HEIGHT:
						attrContent = xmlReader.ReadContentAsString();
						int.TryParse( attrContent, out height );
						break;

					case XML_ATTRIBUTE_WIDTH:
						attrContent = xmlReader.ReadContentAsString();
						int.TryParse( attrContent, out width );
						break;

					case XML_ATTRIBUTE_TEXT:
						text = xmlReader.ReadContentAsString();
						break;

					case XML_ATTRIBUTE_HAS_FOLLOWING_WHITESPACE:
						attrContent = xmlReader.ReadContentAsString();
						bool.TryParse( attrContent, out hasFollowingWhitespaces );
						break;

					case XML_ATTRIBUTE_BASELINE:
						attrContent = xmlReader.ReadContentAsString();
						int.TryParse( attrContent, out baseline );
						break;

					case XML_ATTRIBUTE_TEXTLINEINDEX:
						attrContent = xmlReader.ReadContentAsString();
						int.TryParse( attrContent, out textLineIndex );
						break;

					case XML_ATTRIBUTE_ROTATIONANGLE:
						attrContent = xmlReader.ReadContentAsString();
						int.TryParse( attrContent, out rotationAngle );
						break;

					case XML_ATTRIBUTE_UNDERLINED:
						attrContent = xmlReader.ReadContentAsString();
						bool.TryParse( attrContent, out isUnderlined );
						break;

					case XML_ATTRIBUTE_CHAROFFSETS:
						attrContent = xmlReader.ReadContentAsString();
						// Empty pieces are dropped and a piece that is not a number becomes 0:
						// 3,,5 gives [3, 5] and 3,x gives [3, 0].
						var tempStringList = attrContent.Split( new string[] { "," }, StringSplitOptions.RemoveEmptyEntries ).ToList();
						charOffsets = tempStringList.Select( co =>
						{
							int offset = 0;
							int.TryParse( co, out offset );
							return offset;
						} ).ToList();
						break;
				}
				fAttributes = xmlReader.MoveToNextAttribute();
			}
		}
	}
}
