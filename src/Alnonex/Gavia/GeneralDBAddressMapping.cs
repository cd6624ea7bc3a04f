/*
 * Describes how a delimited text file of addresses is read: how many header lines to skip, which
 * characters split columns, how the text is decoded, and which column holds each address or name
 * part. The constructor sets every column index to -1, which no column position can take, so no
 * column is mapped until assigned.
 */
using System;
using System.Text;

namespace Alnonex.Gavia
{
    public class GeneralDBAddressMapping
    {
        public GeneralDBAddressMapping()
        {
            // By default a line is split on tabs or semicolons.
            this.SeparationChars = new char[] { '\t', ';' };
            this.ZIPColumnIndex = -1;
            this.CityColumnIndex = -1;
            this.DistrictColumnIndex = -1;
            this.StreetColumnIndex = -1;
            this.StateColumnIndex = -1;
            this.FirstNameColumnIndex = -1;
            this.LastNameColumnIndex = -1;
            // UTF-8 is the default encoding, and automatic detection starts enabled.
            this.InputFileEncoding = Encoding.UTF8;
            this.AutomaticEncodingDetection = true;
        }

        public int HeaderLinesToSkip { get; set; }

        public char[] SeparationChars { get; set; }

        public Encoding InputFileEncoding { get; set; }

        public Boolean AutomaticEncodingDetection { get; set; }

        public int ZIPColumnIndex { get; set; }
        
        public int CityColumnIndex { get; set; }

        public int DistrictColumnIndex { get; set; }

        public int StreetColumnIndex { get; set; }

        public int StateColumnIndex { get; set; }

        public int FirstNameColumnIndex { get; set; }

        public int LastNameColumnIndex { get; set; }
    }
}
