/*
 * Helpers that prepare input for the native barcode engine and interpret what it returns.
 * BitmapToDib turns a Bitmap into a packed device-independent bitmap in moveable global memory and
 * hands the handle to the caller, who must release it with GlobalFree as BCDetection does. The
 * type helpers translate between BarcodeTypeName lists and engine values. Set1DBarcodeType builds
 * a flag mask of linear types, IsLinearBarcode and Set2DBarcodeType report whether a list holds
 * linear or two-dimensional types, and GetBarcodeTypeName maps one engine code back to a name.
 * GetQSErrorMessage gives text for engine status codes, and QSLicenseActive activates the licence.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.Win32.SafeHandles;
using System.Security;
using System.Security.Permissions;
using System.Runtime.ConstrainedExecution;
using BC_Errors = PRISAVIA.BarcodeReader.BCErrors;

namespace Alnonex.Taldetro.Barcode
{
    internal class CommonFunctions
    {
        #region Methoden

        /// <summary>
        /// The block layout is BITMAPINFOHEADER, then an optional palette, then the pixel rows,
        /// each part placed right after the previous one. The method returns IntPtr.Zero if
        /// allocation or locking fails, and it mutates the passed bitmap by flipping it.
        /// </summary>
        internal unsafe static IntPtr BitmapToDib(Bitmap bitmap)
        {
            // GHND combines GMEM_MOVEABLE and GMEM_ZEROINIT, so the block must be locked before
            // writing and starts zero-filled.
            const uint GHND = 0x0042;

            //rotate to right position
            bitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
            
            // The flip above (Rotate180FlipX equals a vertical flip) reverses row order. Locked
            // GDI+ rows run top to bottom, while a DIB with positive biHeight stores the bottom
            // row first, so copying the flipped rows yields an upright image. Header fields left
            // unset here marshal as zero.
            NativeMethods.BITMAPINFOHEADER bitmapInfoHeader = new NativeMethods.BITMAPINFOHEADER();
            bitmapInfoHeader.biPlanes = 1;
            // biSize is the marshaled size of the header struct and also serves as the offset
            // where the palette starts.
            bitmapInfoHeader.biSize = Marshal.SizeOf(bitmapInfoHeader);
            bitmapInfoHeader.biWidth = bitmap.Width;
            bitmapInfoHeader.biHeight = bitmap.Height;

            // Bits per pixel come from the bitmap's own format, for example 1 for 1bppIndexed or
            // 24 for 24bppRgb. The pixels are then copied in that format without conversion.
            int PixelSize = System.Drawing.Image.GetPixelFormatSize(bitmap.PixelFormat);
            bitmapInfoHeader.biBitCount = (short)PixelSize;

            // Each row is rounded up to a multiple of 4 bytes. For 24 bits and width 10, (240 +
            // 31) / 32 = 8 words, so each row takes 32 bytes instead of 30, and that is multiplied
            // by the height. The single pixel copy below assumes the locked rows use this same row
            // length.
            int PixelRawSize = bitmap.Height * (((bitmapInfoHeader.biBitCount * bitmap.Width) + 31) / 32) * 4;

            int HeaderSize = bitmapInfoHeader.biSize;

            int PaletteByteSize = 0;

            byte[] palette = null;
            // Only 1-bit and 8-bit images get a palette, built as RGBQUAD entries (blue, green,
            // red, reserved). For 1 bit, entry 0 stays black and entry 1 becomes white. Other
            // depths get no palette, and PaletteByteSize stays 0.
            if (PixelSize == 1)
            {
                PaletteByteSize = 8;
                palette = new byte[8];
                palette[4] = 255;
                palette[5] = 255;
                palette[6] = 255;
            }
            else if (PixelSize == 8)
            {
                // 256 grey entries, where entry r holds r in blue, green and red, so index 128 is
                // mid grey. The palette written does not come from the bitmap.
                PaletteByteSize = 1024;
                palette = new byte[1024];
                for (int r = 0; r < 256; r++)
                {
                    palette[r * 4] = (byte)r;
                    palette[r * 4 + 1] = (byte)r;
                    palette[r * 4 + 2] = (byte)r;
                }
            }

            // Total block size. For an 8-bit 100 x 50 image, rows of (800 + 31) / 32 * 4 = 100
            // bytes give 5000 pixel bytes, plus 1024 palette bytes and the header size.
            UIntPtr dw = (UIntPtr)((uint)(HeaderSize + PaletteByteSize + PixelRawSize));

            IntPtr hDib = NativeMethods.GlobalAlloc(GHND, dw);
            // Allocation failure returns before anything is written; BCDetection then skips
            // GlobalFree for the zero handle.
            if (hDib == IntPtr.Zero)
                return IntPtr.Zero;


            // GlobalLock turns the moveable handle into a writable address. The method returns the
            // handle, not this pointer.
            IntPtr pDib = NativeMethods.GlobalLock(hDib);            
            if (pDib == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }
            // Writes the header at the start of the block. The false argument means the
            // zero-filled block holds no earlier structure to release.
            Marshal.StructureToPtr(bitmapInfoHeader, pDib, false);

            // Image: Lock the bits of the byte
            System.Drawing.Imaging.BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0,
            bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite,
            bitmap.PixelFormat);

            // LockBits above uses the bitmap's own pixel format, so Scan0 points at the raw rows
            // with no conversion.
            IntPtr Scan0 = bitmapData.Scan0;

            // Pixels go after header and palette. The base address is read as 32-bit or 64-bit to
            // match the process before the offset is added.
            NativeMethods.RtlMoveMemory(new IntPtr((IntPtr.Size == 4 ? pDib.ToInt32() : pDib.ToInt64()) + HeaderSize + PaletteByteSize), Scan0, PixelRawSize);

            if (palette != null)
            {
                // The palette sits directly after the header, between it and the pixel data
                // already written.
                IntPtr paletteTarget = new IntPtr((IntPtr.Size == 4 ? pDib.ToInt32() : pDib.ToInt64()) + HeaderSize);
                // fixed pins the managed array so its address stays valid during the native copy;
                // this is why the method is declared unsafe.
                fixed (byte* pPalette = palette)
                {
                    NativeMethods.RtlMoveMemory(paletteTarget, new IntPtr(pPalette), PaletteByteSize);
                }
            }
            // The bits are unlocked only after both the pixel and palette copies finish.
            bitmap.UnlockBits(bitmapData);

            // Unlocking leaves the block allocated. The caller owns the handle and frees it with
            // GlobalFree.
            NativeMethods.GlobalUnlock(hDib);

            return hDib;
        }
        /// <summary>
        /// Sets the barcode type.
        /// </summary>
        /// <param name="InputBarcodeTypeNames">The input Barcode Types.</param>
        /// <returns></returns>
        internal static BC_Types Set1DBarcodeType(List<BarcodeTypeName> InputBarcodeTypeNames)
        {

            // Each linear name ORs its flag into the mask, so duplicates change nothing and order
            // does not matter. BC_NONE, the five 2D names and unknown values add nothing. For
            // example, BC_CODE39, BC_EAN13 and BC_QRCode give BC_CODE39 | BC_EAN13, and an empty
            // list gives BC_NONE.
            BC_Types ReVal = BC_Types.BC_NONE;
            bool Finish = false;

            //S:Linear
            foreach (BarcodeTypeName barcodeType in InputBarcodeTypeNames)
            {
                switch (barcodeType)
                {
                    case BarcodeTypeName.BC_NONE: ReVal |= BC_Types.BC_NONE;
                        break;
                    case BarcodeTypeName.BC_INTERLEAVED25: ReVal |= BC_Types.BC_INTERLEAVED25;
                        break;
                    case BarcodeTypeName.BC_CODE39: ReVal |= BC_Types.BC_CODE39;
                        break;
                    case BarcodeTypeName.BC_CODABAR: ReVal |= BC_Types.BC_CODABAR;
                        break;
                    case BarcodeTypeName.BC_CODE39EXT: ReVal |= BC_Types.BC_CODE39EXT;
                        break;
                    case BarcodeTypeName.BC_EAN128: ReVal |= BC_Types.BC_EAN128;
                        break;
                    case BarcodeTypeName.BC_CODE93: ReVal |= BC_Types.BC_CODE93;
                        break;
                    case BarcodeTypeName.BC_EAN13: ReVal |= BC_Types.BC_EAN13;
                        break;
                    case BarcodeTypeName.BC_CODE128: ReVal |= BC_Types.BC_CODE128;
                        break;
                    case BarcodeTypeName.BC_INDUSTRIE25: ReVal |= BC_Types.BC_INDUSTRIE25;
                        break;
                    case BarcodeTypeName.BC_EAN8: ReVal |= BC_Types.BC_EAN8;
                        break;
                    case BarcodeTypeName.BC_UPC_A: ReVal |= BC_Types.BC_UPC_A;
                        break;
                    case BarcodeTypeName.BC_UPC_E: ReVal |= BC_Types.BC_UPC_E;
                        break;
                    case BarcodeTypeName.BC_25_IATA: ReVal |= BC_Types.BC_25_IATA;
                        break;
                    case BarcodeTypeName.BC_25_3MATRIX: ReVal |= BC_Types.BC_25_3MATRIX;
                        break;
                    case BarcodeTypeName.BC_25_3DATALOGIC: ReVal |= BC_Types.BC_25_3DATALOGIC;
                        break;
                    case BarcodeTypeName.BC_25_BCDMATRIX: ReVal |= BC_Types.BC_25_BCDMATRIX;
                        break;
                    case BarcodeTypeName.BC_25_INVERTIERT: ReVal |= BC_Types.BC_25_INVERTIERT;
                        break;
                    case BarcodeTypeName.BC_CODE32: ReVal |= BC_Types.BC_CODE32;
                        break;
                    case BarcodeTypeName.BC_PHARMA: ReVal |= BC_Types.BC_PHARMA;
                        break;
                    case BarcodeTypeName.BC_CODE93EXT: ReVal |= BC_Types.BC_CODE93EXT;
                        break;
                    case BarcodeTypeName.BC_PATCHCODE: ReVal |= BC_Types.BC_PATCHCODE;
                        break;
                    case BarcodeTypeName.BC_CODE11: ReVal |= BC_Types.BC_CODE11;
                        break;
                    case BarcodeTypeName.BC_DEFAULT_LINEAR: ReVal |= BC_Types.BC_DEFAULT_LINEAR;
                        break;

                    // Two-dimensional names contribute no linear flag; Set2DBarcodeType reports
                    // them separately.
                    case BarcodeTypeName.BC_PDF417:
                        break;
                    case BarcodeTypeName.BC_DATAMATRIX:
                        break;
                    case BarcodeTypeName.BC_CODABLOCK:
                        break;
                    case BarcodeTypeName.BC_QRCode:
                        break;
                    case BarcodeTypeName.BC_AZTEC:
                        break;
                    default: ReVal |= BC_Types.BC_NONE;
                        break;

                }
                if (Finish)
                    return ReVal;
            }

            return ReVal;
        }

        /// <summary>
        /// Determines whether [is linear barcode] [the specified input barcode type names].
        /// </summary>
        /// <param name="InputBarcodeTypeNames">The input barcode type names.</param>
        /// <returns>
        ///   <c>true</c> if [is linear barcode] [the specified input barcode type names]; otherwise, <c>false</c>.
        /// </returns>

        internal static bool IsLinearBarcode(List<BarcodeTypeName> InputBarcodeTypeNames)
        {

            // Becomes true once any entry is a linear type, and later entries cannot reset it. So
            // a list of BC_PDF417 and BC_CODE128 counts as linear, while an empty or 2D-only list
            // does not.
            bool isLinear = false;

            //S:Linear
            foreach (BarcodeTypeName barcodeType in InputBarcodeTypeNames)
            {
                switch (barcodeType)
                {
                    case BarcodeTypeName.BC_INTERLEAVED25: isLinear = true;
                        break;
                    case BarcodeTypeName.BC_CODE39: isLinear = true;
                        break;
                    case BarcodeTypeName.BC_CODABAR: isLinear = true;
                        break;
                    case BarcodeTypeName.BC_CODE39EXT: isLinear = true;
                        break;
                    case BarcodeTypeName.BC_EAN128: isLinear = true;
                        break;
                    case BarcodeTypeName.BC_CODE93: isLinear = true;
                        break;
                    case BarcodeTypeName.BC_EAN13: isLinear = true;
                        break;
                    case BarcodeTypeName.BC_CODE128: isLinear = true;
                        break;
                    case BarcodeTypeName.BC_INDUSTRIE25: isLinear = true;
                        break;
                    case BarcodeTypeName.BC_EAN8: isLinear = true;
                        break;
                    case BarcodeTypeName.BC_UPC_A: isLinear = true;
                        break;
                    case BarcodeTypeName.BC_UPC_E: isLinear = true;
                        break;
                    case BarcodeTypeName.BC_25_IATA: isLinear = true;
                        break;
                    case BarcodeTypeName.BC_25_3MATRIX: isLinear = true;
                        break;
                    case BarcodeTypeName.BC_25_3DATALOGIC: isLinear = true;
                        break;
                    case BarcodeTypeName.BC_25_BCDMATRIX: isLinear = true;
                        break;
                    case BarcodeTypeName.BC_25_INVERTIERT: isLinear = true;
                        break;
                    case BarcodeTypeName.BC_CODE32: isLinear = true;
                        break;
                    case BarcodeTypeName.BC_PHARMA: isLinear = true;
                        break;
                    case BarcodeTypeName.BC_CODE93EXT: isLinear = true;
                        break;
                    case BarcodeTypeName.BC_PATCHCODE: isLinear = true;
                        break;
                    case BarcodeTypeName.BC_CODE11: isLinear = true;
                        break;
                    case BarcodeTypeName.BC_DEFAULT_LINEAR: isLinear = true;
                        break;

                    // 2D those are not Linear
                    case BarcodeTypeName.BC_NONE: break;
                    case BarcodeTypeName.BC_PDF417: break;
                    case BarcodeTypeName.BC_DATAMATRIX: break;
                    case BarcodeTypeName.BC_CODABLOCK: break;
                    case BarcodeTypeName.BC_QRCode: break;
                    case BarcodeTypeName.BC_AZTEC: break;
                    default: break;

                }

            }

            return isLinear;
        }

        /// <summary>
        /// Sets the barcode type.
        /// </summary>
        /// <param name="InputBarcodeTypeNames">The input barcode Types.</param>
        /// <returns></returns>
        internal static bool Set2DBarcodeType(List<BarcodeTypeName> InputBarcodeTypeNames)
        {

            // The method returns true at the first of the five 2D names (PDF417, DataMatrix,
            // Codablock, QR, Aztec) and false when none occurs, including for an empty list.
            // BarcodeReaderInputParam.Has2DBarcode returns this result directly.
            BC_Types ReVal = BC_Types.BC_NONE;
            bool Finish = false;

            foreach (BarcodeTypeName barcodeType in InputBarcodeTypeNames)
            {
                switch (barcodeType)
                {
                    case BarcodeTypeName.BC_NONE: ReVal |= BC_Types.BC_NONE;
                        break;
                    case BarcodeTypeName.BC_PDF417: ReVal = BC_Types.BC_PDF417;
                        Finish = true;
                        break;
                    case BarcodeTypeName.BC_DATAMATRIX: ReVal = BC_Types.BC_DATAMATRIX;
                        Finish = true;
                        break;
                    case BarcodeTypeName.BC_CODABLOCK: ReVal = BC_Types.BC_CODABLOCK;
                        Finish = true;
                        break;
                    case BarcodeTypeName.BC_QRCode: ReVal = BC_Types.BC_QR_CODE;
                        Finish = true;
                        break;
                    case BarcodeTypeName.BC_AZTEC: ReVal = BC_Types.BC_AZTEC;
                        Finish = true;
                        break;
                    default: ReVal |= BC_Types.BC_NONE;
                        break;

                }
                if (Finish)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Maps the engine barcode type code to a barcode type name.
        /// </summary>
        /// <param name="barcodeTyp"></param>
        /// <returns></returns>
        internal static BarcodeTypeName GetBarcodeTypeName(int barcodeTyp)
        {
            // Each code is a single bit, so the switch only matches a value that carries exactly
            // one type, or exactly the default-linear combination.
            const int BC_C_NONE = 0;            
            const int BC_C_INTERLEAVED25 = 1;
            const int BC_C_CODE39 = 2;
            const int BC_C_CODABAR = 4;
            const int BC_C_CODE39EXT = 8;
            const int BC_C_EAN128 = 16;
            const int BC_C_CODE93 = 32;
            const int BC_C_EAN13 = 64;
            const int BC_C_PDF417 = 256;
            const int BC_C_CODE128 = 512;
            const int BC_C_INDUSTRIE25 = 1024;
            const int BC_C_EAN8 = 2048;
            const int BC_C_DATAMATRIX = 4096;
            const int BC_C_UPC_A = 8192;
            const int BC_C_UPC_E = 16384;
            const int BC_C_CODABLOCK = 32768;
            const int BC_C_25_IATA = 65536;
            const int BC_C_25_3MATRIX = 131072;
            const int BC_C_25_3DATALOGIC = 262144;
            const int BC_C_25_BCDMATRIX = 524288;
            const int BC_C_25_INVERTIERT = 1048576;
            const int BC_C_CODE32 = 2097152;
            const int BC_C_PHARMA = 4194304;
            const int BC_C_CODE93EXT = 8388608;
            const int BC_C_PATCHCODE = 16777216;
            const int BC_C_CODE11 = 33554432;
            const int BC_C_QRCode = 67108864;
            const int BC_C_AZTEC = 134217728;
            // The default-linear set of twelve linear types. Its bits sum to 8416887, the only
            // multi-bit value the switch recognises.
            const int BC_DEFAULT_LINEARCODES = (BC_C_UPC_A | BC_C_UPC_E | BC_C_CODE128 | BC_C_INTERLEAVED25 | BC_C_CODE39 | BC_C_INDUSTRIE25 | BC_C_CODABAR | BC_C_EAN8 | BC_C_EAN13 | BC_C_EAN128 | BC_C_CODE93 | BC_C_CODE93EXT);
 
            BarcodeTypeName ReVal = BarcodeTypeName.BC_NONE;
            // The 2D codes that BarcodeReaderOutputParam checks (0x100, 0x1000, 0x04000000,
            // 0x08000000) equal BC_C_PDF417, BC_C_DATAMATRIX, BC_C_QRCode and BC_C_AZTEC here.
            switch (barcodeTyp)
            {
                case BC_C_NONE:  ReVal = BarcodeTypeName.BC_NONE;
                    break;
                case BC_C_INTERLEAVED25: ReVal = BarcodeTypeName.BC_INTERLEAVED25;
                    break;
                case BC_C_CODE39: ReVal = BarcodeTypeName.BC_CODE39;
                    break;
                case BC_C_CODABAR:ReVal = BarcodeTypeName.BC_CODABAR;
                    break;
                case BC_C_CODE39EXT:ReVal = BarcodeTypeName.BC_CODE39EXT;
                    break;
                case BC_C_EAN128:ReVal = BarcodeTypeName.BC_EAN128;
                    break;
                case BC_C_CODE93:ReVal = BarcodeTypeName.BC_CODE93;
                    break;
                case BC_C_EAN13:ReVal = BarcodeTypeName.BC_EAN13;
                    break;
                case BC_C_PDF417:ReVal = BarcodeTypeName.BC_PDF417;
                    break;
                case BC_C_CODE128:ReVal = BarcodeTypeName.BC_CODE128;
                    break;
                case BC_C_INDUSTRIE25:ReVal = BarcodeTypeName.BC_INDUSTRIE25;
                    break;
                case BC_C_EAN8:ReVal = BarcodeTypeName.BC_EAN8;
                    break;
                case BC_C_DATAMATRIX:ReVal = BarcodeTypeName.BC_DATAMATRIX;
                    break;
                case BC_C_UPC_A:ReVal = BarcodeTypeName.BC_UPC_A;
                    break;
                case BC_C_UPC_E:ReVal = BarcodeTypeName.BC_UPC_E;
                    break;
                case BC_C_CODABLOCK:ReVal = BarcodeTypeName.BC_CODABLOCK;
                    break;
                case BC_C_25_IATA:ReVal = BarcodeTypeName.BC_25_IATA;
                    break;
                case BC_C_25_3MATRIX:ReVal = BarcodeTypeName.BC_25_3MATRIX;
                    break;
                case BC_C_25_3DATALOGIC:ReVal = BarcodeTypeName.BC_25_3DATALOGIC;
                    break;
                case BC_C_25_BCDMATRIX:ReVal = BarcodeTypeName.BC_25_BCDMATRIX;
                    break;
                case BC_C_25_INVERTIERT:ReVal = BarcodeTypeName.BC_25_INVERTIERT;
                    break;
                case BC_C_CODE32:ReVal = BarcodeTypeName.BC_CODE32;
                    break;
                case BC_C_PHARMA:ReVal = BarcodeTypeName.BC_PHARMA;
                    break;
                case BC_C_CODE93EXT:ReVal = BarcodeTypeName.BC_CODE93EXT;
                    break;
                case BC_C_PATCHCODE:ReVal = BarcodeTypeName.BC_PATCHCODE;
                    break;
                case BC_C_CODE11:ReVal = BarcodeTypeName.BC_CODE11;
                    break;
                case BC_C_QRCode: ReVal = BarcodeTypeName.BC_QRCode;
                    break;
                case BC_C_AZTEC: ReVal = BarcodeTypeName.BC_AZTEC;
                    break;
                case BC_DEFAULT_LINEARCODES: ReVal = BarcodeTypeName.BC_DEFAULT_LINEAR;
                    break;
                // Any other value maps to BC_NONE. Examples are 128, a bit no type uses, and a mix
                // like 64 | 2048 = 2112 for EAN13 plus EAN8.
                default: ReVal = BarcodeTypeName.BC_NONE;
                    break;
            }

            return ReVal;
        }

        /// <summary>
        /// Returns the message text for an engine error code.
        /// </summary>
        /// <param name="messageID"></param>
        /// <returns></returns>
        internal static string GetQSErrorMessage(int messageID)
        {
            try
            {
                string ReVal = string.Empty;
                // Casting an int to the enum never fails. A code with no case below therefore
                // leaves ReVal empty, and the caller gets an empty string, not the number.
                switch ((BC_Errors)messageID)
                {
                    // Known codes map either to a short sentence or to the code's own name
                    // followed by a period.
                    case BC_Errors.BC_OK: ReVal = String.Format("Barcode detected.");
                        break;
                    case BC_Errors.BC_NO_BARCODE: ReVal = String.Format("No barcode can be detected.");
                        break;
                    case BC_Errors.BC_RESOLUTION_LOW: ReVal = String.Format("The image resolution is low.");
                        break;
                    case BC_Errors.BC_NO_ENDCODE: ReVal = String.Format("BC_NO_ENDCODE.");
                        break;
                    case BC_Errors.BC_WRONG_PARAMETERS: ReVal = String.Format("Wrong Parameters assignt to the barcode engine.");
                        break;
                    case BC_Errors.BC_MORE_BARCODES: ReVal = String.Format("BC_MORE_BARCODES.");
                        break;
                    case BC_Errors.BC_LOW_MEMORY: ReVal = String.Format("Memory is low.");
                        break;
                    case BC_Errors.BC_NO_MEMORY: ReVal = String.Format("No memory is available.");
                        break;
                    case BC_Errors.BC_INVALID_DIMENSION: ReVal = String.Format("BC_INVALID_DIMENSION.");
                        break;
                    case BC_Errors.BC_INVALID_OFFSET: ReVal = String.Format("BC_INVALID_OFFSET.");
                        break;
                    case BC_Errors.BC_INVALID_FIELDSIZE: ReVal = String.Format("BC_INVALID_FIELDSIZE.");
                        break;
                    case BC_Errors.BC_INVALID_LENGTH: ReVal = String.Format("BC_INVALID_LENGTH.");
                        break;
                    case BC_Errors.BC_EXISTS: ReVal = String.Format("BC_EXISTS.");
                        break;
                    case BC_Errors.BC_NOT_EXIST: ReVal = String.Format("BC_NOT_EXIST.");
                        break;
                    case BC_Errors.BC_WRONG_VERSION: ReVal = String.Format("BC_WRONG_VERSION.");
                        break;
                    case BC_Errors.BC_ERRORCOR_FAIL: ReVal = String.Format("BC_ERRORCOR_FAIL.");
                        break;
                    case BC_Errors.BC_INVALID_BMP: ReVal = String.Format("The BMP is corrupt or invalid.");
                        break;
                    case BC_Errors.BC_GUESS: ReVal = String.Format("BC_GUESS.");
                        break;
                    case BC_Errors.BC_GUESS_MULTI: ReVal = String.Format("BC_GUESS_MULTI.");
                        break;
                    case BC_Errors.BC_NO_SUCH_PAGE: ReVal = String.Format("BC_NO_SUCH_PAGE.");
                        break;
                    case BC_Errors.DM_ERROR_WRONG_ECC: ReVal = String.Format("DM_ERROR_WRONG_ECC.");
                        break;
                    case BC_Errors.DM_ERROR_WRONG_CRC: ReVal = String.Format("DM_ERROR_WRONG_CRC.");
                        break;
                    case BC_Errors.DM_ERROR_TIMEOUT: ReVal = String.Format("DM_ERROR_TIMEOUT.");
                        break;
                    case BC_Errors.DM_ERROR_STEP_LIMIT: ReVal = String.Format("DM_ERROR_STEP_LIMIT.");
                        break;
                    case BC_Errors.DM_ERROR_ECC_FAILED: ReVal = String.Format("DM_ERROR_ECC_FAILED.");
                        break;
                    case BC_Errors.BC_ERROR: ReVal = String.Format("BC_ERROR.");
                        break;

                }


                return ReVal;
            }
            catch (Exception)
            {
                // If anything in the lookup throws, the numeric code is returned as text instead.
                return messageID.ToString();
            }
        }

        /// <summary>
        /// Activates the engine licence, optionally from a licence file.
        /// </summary>
        /// <param name="licFile"></param>
        /// <returns></returns>
        internal static int QSLicenseActive(string licFile = "")
        {
            // QSLicense is always called first. A non-blank licFile then also calls QSLicense1,
            // whose result replaces the first. The default empty string and whitespace-only paths
            // skip that second call. BCDetection throws when bit 0 of the returned value is set.
            int ReVal = -1;
            ReVal = NativeMethods.QSLicense();
            if (!string.IsNullOrWhiteSpace(licFile))
            {
                ReVal = NativeMethods.QSLicense1(licFile);
            }
            return ReVal;
        }

        #endregion
    }
}
//##################################################################################################
//###########################        EOF CommonFunctions.cs         ################################
//##################################################################################################
