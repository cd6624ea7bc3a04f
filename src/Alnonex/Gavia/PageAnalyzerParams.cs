/*
 * Holds two page-analysis flags, both true by default, and CalculateHashCode encodes them as a
 * two-digit string: handwritten words on and underline off gives "10".
 */
using System;

namespace Alnonex.Gavia
{
	public class PageAnalyzerParams
	{
		public bool ExtractHandwrittenWords {
			get;
			set;
		}

		public bool UseUnderline {
			get;
			set;
		}

		public PageAnalyzerParams() {
			ExtractHandwrittenWords = true;
			UseUnderline = true;
		}

		public string CalculateHashCode() {
			return String.Format("{0}{1}", ExtractHandwrittenWords ? "1" : "0", UseUnderline ? "1" : "0");
		}
	}
}
