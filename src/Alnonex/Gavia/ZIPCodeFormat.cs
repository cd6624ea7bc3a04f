/*
 * Holds a ZIP code pattern and an error flag, stored through the reader constructor and Save in
 * matching order. GetRegExpression builds the Regex only on first use, wrapping the pattern in
 * word boundaries, and caches it. Setting RegExpression clears that cache, so the next call
 * rebuilds the Regex from the new pattern.
 */
using System;
using System.Text.RegularExpressions;


namespace Alnonex.Gavia
{
    public class ZIPCodeFormat
    {
        private String _regEx;
        private Boolean _hasError;

        private Regex _cachedRegex;

        public ZIPCodeFormat()
        {
            this._cachedRegex = null;
        }

        internal ZIPCodeFormat(System.IO.BinaryReader binReader, int version)
        {
            this._regEx = binReader.ReadString();
            this._hasError = binReader.ReadBoolean();
            // Loaded instances start with no cached Regex, so the first match call compiles the
            // pattern that was read.
            this._cachedRegex = null;
        }

        internal void Save(System.IO.BinaryWriter binWriter)
        {
            // RegExpression must be set before Save, because BinaryWriter.Write throws on a null
            // string.
            binWriter.Write(this._regEx);
            binWriter.Write(this._hasError);
        }

        public String RegExpression 
        { 
            get { return _regEx; }
            set { 
                this._regEx = value;
                this._cachedRegex = null;
            } 
        }

        public Boolean HasError 
        { 
            get { return _hasError; }
            set { _hasError = value; } 
        }

        internal Regex GetRegExpression()
        {
            if (this._cachedRegex == null)
            {
                RegexOptions options =

                    RegexOptions.CultureInvariant;

                // The pattern \d{5} becomes \b\d{5}\b, which matches 12345 as a whole token but
                // not five digits inside 1234567. An invalid pattern throws here rather than when
                // it is assigned.
                this._cachedRegex = new Regex(String.Format("\\b{0}\\b", this._regEx), options);
            }
            return this._cachedRegex;
        }
    }
}
