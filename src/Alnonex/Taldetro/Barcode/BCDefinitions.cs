using System;
using System.Runtime.InteropServices;

namespace Alnonex.Taldetro.Barcode
{
    // Mirrors of the QS barcode engine's header (QSBarDll_H.dll): type bits, error codes, orientations and the parameter
    // and result records. Values as CommonFunctions and the barcode reader activity (BCErrors, Orientations) give them.

    /// <summary>The engine's barcode type bits.</summary>
    [Flags]
    public enum BC_Types
    {
        /// <summary>
        /// These values are bits of the engine's header and must keep these numbers. Several can be
        /// OR-ed into a type mask.
        /// </summary>
        BC_NONE = 0,
        BC_INTERLEAVED25 = 0x1,
        BC_CODE39 = 0x2,
        BC_CODABAR = 0x4,
        BC_CODE39EXT = 0x8,
        BC_EAN128 = 0x10,
        BC_CODE93 = 0x20,
        BC_EAN13 = 0x40,
        BC_PDF417 = 0x100,
        BC_CODE128 = 0x200,
        BC_INDUSTRIE25 = 0x400,
        BC_EAN8 = 0x800,
        BC_DATAMATRIX = 0x1000,
        BC_UPC_A = 0x2000,
        BC_UPC_E = 0x4000,
        BC_CODABLOCK = 0x8000,
        BC_25_IATA = 0x10000,
        BC_25_3MATRIX = 0x20000,
        BC_25_3DATALOGIC = 0x40000,
        BC_25_BCDMATRIX = 0x80000,
        BC_25_INVERTIERT = 0x100000,
        BC_CODE32 = 0x200000,
        BC_PHARMA = 0x400000,
        BC_CODE93EXT = 0x800000,
        BC_PATCHCODE = 0x1000000,
        BC_CODE11 = 0x2000000,
        BC_QR_CODE = 0x4000000,
        BC_AZTEC = 0x8000000,
        /// <summary>
        /// Holds linear types only, so PDF417, DataMatrix, QR code and Aztec are not in it.
        /// </summary>
        BC_DEFAULT_LINEAR = BC_UPC_A | BC_UPC_E | BC_CODE128 | BC_INTERLEAVED25 | BC_CODE39 | BC_INDUSTRIE25 | BC_CODABAR | BC_EAN8 | BC_EAN13 | BC_EAN128 | BC_CODE93 | BC_CODE93EXT
    }

    /// <summary>Read directions (one bit each, also the direction a barcode was read in) and search modes.</summary>
    [Flags]
    public enum BC_Orientations
    {
        /// <summary>
        /// The four read directions can be combined.
        /// </summary>
        BC_READ_0 = 1,
        BC_READ_90 = 2,
        BC_READ_180 = 4,
        BC_READ_270 = 8,
        BC_DEFAULT_ORIENTATION = 0x10,
        BC_INTENSIVE_SEARCH = 0x20,
        BC_FORCE_MOST_SKEWED_TO_90 = 0x40,
        BC_EXTREMELY_SKEWED = 0x80
    }

    /// <summary>The read parameters: types, orientation, checksum, lengths, detection settings and the read region (size 0: whole image).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public class BC_BarcodeParamType2
    {
        /// <summary>
        /// Field order and int types must match the native record, because sequential layout
        /// marshals fields in declaration order. Adding, removing or reordering a field shifts
        /// every later value.
        /// </summary>
        public int iBC_Type;
        public int iBC_Type2;
        public int iBC_Orientation;
        public int iBC_Checksum;
        public int iBC_LaengeVon;
        public int iBC_LaengeBis;
        public int iBC_Length;
        public int iBC_LightMargin;
        public int iBC_MaxHeight;
        public int iBC_MinHeight;
        public int iBC_MaxNoVal;
        public int iBC_Percent;
        public int iBC_ReadMultiple;
        public int iBC_ScanDistance;
        public int iBC_ScanDistBarcode;
        public int iBC_StartX;
        public int iBC_StartY;
        public int iBC_SizeX;
        public int iBC_SizeY;
        public int iBC_Tolerance;
    }

    /// <summary>The advanced search parameters.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public class BC_AdvancedModeParam
    {
        public int AdvancedSearch;
        public int DynamicThreshold;
        public int iBC_LightMargin1;
        public int iBC_LightMargin2;
        public int iBC_LightMargin3;
        public int iBC_RemovePixel;
        public int iBC_ScanDistance2;
        public int iBC_ScanDistBarcode2;
        public int iBC_Threshold;
    }

    /// <summary>The text of a 2D barcode: a global memory handle holding ANSI text.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BC_2DimRes
    {
        /// <summary>
        /// Set only for PDF417, DataMatrix, QR code and Aztec reads. SetBarcodeValue locks it to
        /// read the text.
        /// </summary>
        public IntPtr hBC_2DimRes;
    }

    /// <summary>One barcode read: text (linear types), type bit, status, direction and box in pixels.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BC_BarcodeResultType2
    {
        /// <summary>
        /// The same layout rule applies: field order must match the native result record.
        /// </summary>
        public string szBC_Barcode;
        public int iBC_Type;
        public int iBC_Status;
        public int iBC_Orientation;
        public int iBC_StartX;
        public int iBC_StartY;
        public int iBC_SizeX;
        public int iBC_SizeY;
        public BC_2DimRes sBC_2DimRes;
    }
}
