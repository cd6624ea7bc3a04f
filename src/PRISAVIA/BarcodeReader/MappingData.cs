/*
 * Pairs barcode type codes, checksum and detection-mode codes, and read areas with display labels,
 * and provides the string/enum conversions used when building selections. Each list is a fixed
 * sequence of Typeclass pairs, Type code first and Label second. GetBCTypeFromLabel searches the
 * four barcode family lists together to turn a label into its code. BarcodeSelection is the
 * per-barcode entry kept in BarcodeReaderConfig.BarcodeSelectionList and grouped by
 * ConfigurationHelper.
 */
using Alnonex.Taldetro.Barcode;
using System;
using System.Collections.Generic;

namespace PRISAVIA.BarcodeReader
{
    public static class MappingData
    {

        /// <summary>
        /// The fields are readonly but the List instances are not, so callers can still add or
        /// remove entries; GetBCTypeFromLabel would then see the changed lists.
        /// </summary>
        public static readonly List<Typeclass> BCTYPES2OF5 = new List<Typeclass>()
        {
            new Typeclass("BC_INTERLEAVED25", "Interleaved"  ),
            new Typeclass("BC_INDUSTRIE25", "Industrial"),
            new Typeclass("BC_25_IATA", "IATA"),
            new Typeclass("BC_25_3MATRIX", "3 Matrix"),
            new Typeclass("BC_25_3DATALOGIC" , "3 Datalogik"),
            new Typeclass("BC_25_BCDMATRIX", "BCD Matrix"),
            new Typeclass("BC_25_INVERTIERT", "Inverted")
        };

        public static readonly List<Typeclass> BCTYPES39 = new List<Typeclass>()
        {
            new Typeclass("BC_CODE39", "Code 39"),
            new Typeclass("BC_CODE39EXT", "Extended code 39"),
            new Typeclass("BC_CODE32", "Code 32"),
            new Typeclass("BC_CODE93", "Code 93"),
            new Typeclass("BC_CODE93EXT" , "Extended code 93"),
            new Typeclass("BC_CODABAR", "Codabar"),
            new Typeclass("BC_CODE128", "Code 128"),
            new Typeclass("BC_EAN128", "EAN/UCC 128"),
            new Typeclass("BC_CODE11", "Code 11"),
            new Typeclass("BC_PATCHCODE", "Patchcode")

        };

        public static readonly List<Typeclass> BCTYPESGS1 = new List<Typeclass>()
        {
            new Typeclass("BC_GS1_EAN13", "EAN-13"),
            new Typeclass("BC_GS1_DATABAR", "DataBar Omnidirectional"),
            new Typeclass("BC_GS1_DATABAR_STACKED", "Databar Stacked"),
            new Typeclass("BC_GS1_DATABAR_EXP" , "Databar Expanded"),
            new Typeclass("BC_GS1_DATABAR_EXP_STACKED", "Databar Expanded stacked"),
            new Typeclass("BC_GS1_DATABAR_LIMITED", "Databar Limited"),
            new Typeclass("BC_EAN13", "EAN13"),
            new Typeclass("BC_EAN8", "EAN 8"),
            new Typeclass("BC_UPC_A", "UPC A"),
            new Typeclass("BC_UPC_E" , "UPC E")

        };

        /// <summary>
        /// These Type strings are the ones ConfigurationHelper compares against when it places
        /// selections on the 2D side.
        /// </summary>
        public static readonly List<Typeclass> BCTYPES2D = new List<Typeclass>()
        {
            new Typeclass("BC_CODABLOCK", "Codablock F"),
            new Typeclass("BC_PDF417", "PDF417"),
            new Typeclass("BC_QRCode", "QR Code (Model 2)"),
            new Typeclass("BC_AZTEC", "Aztec"),
        };

        /// <summary>
        /// Includes "BC_NONE", the default CheckSum text in BarcodeReaderConfig.
        /// </summary>
        public static readonly List<Typeclass> CHECKSUMES = new List<Typeclass>()
        {
            new Typeclass("BC_NONE", "NONE" ),
            new Typeclass("BC_MOD10", "MOD10"),
            new Typeclass("BC_MOD10Ext", "MOD10Ext"),
            new Typeclass("BC_MOD43", "MOD43"),
            new Typeclass("BC_CODE11_C", "CODE11c"),
            new Typeclass("BC_CODE11_C_K" , "CODE11c+k"),
            new Typeclass("BC_EXISTENCE", "EXISTENCE"),
            new Typeclass("BC_REPORT_CHECKSUM", "REPORT_CHECKSUM")
        };

        /// <summary>
        /// Includes "BC_MULTI", the default DetectionMode text in BarcodeReaderConfig.
        /// </summary>
        public static readonly List<Typeclass> DETECTIONMODES = new List<Typeclass>()
        {
            new Typeclass("BC_ONE", "ONE" ),
            new Typeclass("BC_ONE_BREAK", "ONE_BREAK"),
            new Typeclass("BC_MULTI", "MULTI"),
            new Typeclass("BC_MULTI_BESTGEUESS", "MULTI_BESTGEUESS"),
            new Typeclass("BC_MULTI_MULTI" , "MULTI_MULTI")
        };

        /// <summary>
        /// The full-page entry's Type is "0,0,0,0"; its Label "Full page" is the text
        /// ConfigurationHelper writes into ReadArea for the single-type selection.
        /// </summary>
        public static readonly List<Typeclass> READAREAS = new List<Typeclass>()
        {
            new Typeclass("0,0,0,0", "Full page" ),
            new Typeclass("1/2 page horizontal upper", "1/2 page horizontal upper"),
            new Typeclass("1/2 page horizontal lower", "1/2 page horizontal lower"),
            new Typeclass("1/2 page vertical left", "1/2 page horizontal left"),
            new Typeclass("1/2 page vertical right" , "1/2 page horizontal right"),
            new Typeclass("1/4 page upper left", "1/4 page upper left"),
            new Typeclass("1/4 page upper right", "1/4 page upper right"),
            new Typeclass("1/4 page lower left", "1/4 page lower left"),
            new Typeclass("1/4 page lower right" , "1/4 page lower right")
        };

        /// <summary>
        /// Parses case-insensitively, so "bc_code128".ToEnum&lt;BarcodeTypeToDetect&gt;() gives
        /// BC_CODE128, and a numeric string such as "14" also parses. An unknown name throws
        /// ArgumentException. T is not constrained to enums, so a non-enum T fails only at run
        /// time.
        /// </summary>
        public static T ToEnum<T>(this string value)
        {
            return (T)Enum.Parse(typeof(T), value, true);
        }

        /// <summary>
        /// Returns the member name of a defined value; for example, BarcodeTypeToDetect.BC_AZTEC
        /// gives "BC_AZTEC". A value with no named member, such as a combination of flag bits,
        /// gives null.
        /// </summary>
        public static string EnumToString(this Enum code)
        {
            return Enum.GetName(code.GetType(), code);
        }

        /// <summary>
        /// Builds one combined list on every call, in the order 2 of 5, 39, GS1, 2D. It returns the
        /// Type of the first entry whose Label matches exactly and case-sensitively; for example,
        /// "Code 128" gives "BC_CODE128". If no label matches, Find returns null and reading Type
        /// throws NullReferenceException.
        /// </summary>
        public static string GetBCTypeFromLabel(string label)
        {
            List<Typeclass> wholelist = new List<Typeclass>();
            wholelist.AddRange(BCTYPES2OF5);
            wholelist.AddRange(BCTYPES39);
            wholelist.AddRange(BCTYPESGS1);
            wholelist.AddRange(BCTYPES2D);
            return wholelist.Find(tc => tc.Label == label).Type;
        }
    }

    /// <summary>
    /// One configured barcode read: its type, optional pattern, the read area used as the grouping
    /// key, the target field and two flags.
    /// </summary>
    public class BarcodeSelection
    {
        public int Id { get; set; }
        public string BarcodeType { get; set; }
        public string Pattern { get; set; }
        public string ReadArea { get; set; }
        public string FieldName { get; set; }
        public bool ManualSettings { get; set; }

        public bool IsRecordSave { get; set; }

        /// <summary>
        /// Every string starts empty rather than null, so a fresh entry groups under the key "" by
        /// ReadArea and can be compared by BarcodeType directly.
        /// </summary>
        public BarcodeSelection()
        {
            Id = 0;
            BarcodeType = string.Empty;
            Pattern = string.Empty;
            ReadArea = string.Empty;
            FieldName = string.Empty;
            ManualSettings = false;
            IsRecordSave = false;
        }
    }

    /// <summary>
    /// Pairs a code string with its display label; GetBCTypeFromLabel matches on Label and returns
    /// Type.
    /// </summary>
    public class Typeclass
    {
        public string Type { get; set; }
        public string Label { get; set; }

        public Typeclass(string type, string label)
        {
            this.Type = type;
            this.Label = label;
        }
    }
}
