// Stand-in for the native QS barcode engine QSBarDll_H.dll (outside code): its licence calls and a barcode read on a DIB,
// written from the callers in src/Alnonex/Taldetro/Barcode (NativeMethods, Detector). ZXing.Net does the decoding, for the engine types
// that ZXing has; the other types are never found. The licence calls always refuse (bit 0 set): there is no licence here.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using ZXing;
using ZXing.Common;

namespace QSBarDll_H
{
    /// <summary>One barcode read: engine type bit, status, orientation bit and box in image pixels (origin top left).</summary>
    public class QSBarcodeResult
    {
        /// <summary>The text of a linear barcode.</summary>
        public string Text;
        /// <summary>2D barcodes: global memory holding the ANSI text; the caller frees it.</summary>
        public IntPtr Text2D;
        public int Type, Status, Orientation, StartX, StartY, SizeX, SizeY;
    }

    public static class QSBarDll
    {
        private const int BC_OK = 0, BC_NO_BARCODE = 1, BC_INVALID_BMP = 16;
        private const int TYPES_2D = 0x100 | 0x1000 | 0x4000000 | 0x8000000;

        // the engine's type bits that ZXing reads; where one format serves two types, the first one asked for is reported
        private static readonly (int Type, BarcodeFormat Format)[] Types =
        {
            (0x1, BarcodeFormat.ITF), (0x2, BarcodeFormat.CODE_39), (0x8, BarcodeFormat.CODE_39), (0x4, BarcodeFormat.CODABAR),
            (0x200, BarcodeFormat.CODE_128), (0x10, BarcodeFormat.CODE_128), (0x20, BarcodeFormat.CODE_93), (0x800000, BarcodeFormat.CODE_93),
            (0x40, BarcodeFormat.EAN_13), (0x800, BarcodeFormat.EAN_8), (0x2000, BarcodeFormat.UPC_A), (0x4000, BarcodeFormat.UPC_E),
            (0x100, BarcodeFormat.PDF_417), (0x1000, BarcodeFormat.DATA_MATRIX), (0x4000000, BarcodeFormat.QR_CODE), (0x8000000, BarcodeFormat.AZTEC)
        };

        /// <summary>Activates the engine licence; bit 0 set means no licence.</summary>
        public static int QSLicense() => 1;

        /// <summary>Activates the engine licence from a licence file; bit 0 set means no licence.</summary>
        public static int QSLicense1(string licFile) => 1;

        /// <summary>Reads the barcodes of the types <paramref name="type"/> (engine bits) in the DIB, within the region
        /// (size 0: the whole image), at most <paramref name="maxResults"/>. Returns BC_OK, BC_NO_BARCODE or BC_INVALID_BMP.</summary>
        public static int QSReadBarcodes(IntPtr hDib, int type, int startX, int startY, int sizeX, int sizeY, int maxResults, out QSBarcodeResult[] results)
        {
            results = new QSBarcodeResult[0];
            int width, height;
            byte[] gray = ReadDib(Kernel32.GlobalLock(hDib), out width, out height);
            Kernel32.GlobalUnlock(hDib);
            if (gray == null) return BC_INVALID_BMP;
            var formats = Types.Where(t => (type & t.Type) != 0).Select(t => t.Format).Distinct().ToList();
            if (formats.Count == 0) return BC_NO_BARCODE;

            LuminanceSource source = new RGBLuminanceSource(gray, width, height, RGBLuminanceSource.BitmapFormat.Gray8);
            if (sizeX > 0 && sizeY > 0) source = source.crop(startX, startY, sizeX, sizeY);
            else startX = startY = 0;
            var reader = new BarcodeReaderGeneric { AutoRotate = true, Options = new DecodingOptions { TryHarder = true, PossibleFormats = formats, UseCode39ExtendedMode = (type & 0x8) != 0 } };
            results = (reader.DecodeMultiple(source) ?? new Result[0]).Take(maxResults)
                .Select(found => ToResult(found, type, gray, width, height, startX, startY)).ToArray();
            return results.Length > 0 ? BC_OK : BC_NO_BARCODE;
        }

        private static QSBarcodeResult ToResult(Result found, int type, byte[] gray, int width, int height, int offsetX, int offsetY)
        {
            var result = new QSBarcodeResult { Type = Types.First(t => t.Format == found.BarcodeFormat && (type & t.Type) != 0).Type, Status = BC_OK };
            if ((result.Type & TYPES_2D) != 0) result.Text2D = Marshal.StringToHGlobalAnsi(found.Text);
            else result.Text = found.Text;
            object degrees;
            result.Orientation = 1 << ((found.ResultMetadata != null && found.ResultMetadata.TryGetValue(ResultMetadataType.ORIENTATION, out degrees) ? (int)degrees / 90 : 0) & 3);

            int left = (int)found.ResultPoints.Min(p => p.X) + offsetX, right = (int)found.ResultPoints.Max(p => p.X) + offsetX;
            int top = (int)found.ResultPoints.Min(p => p.Y) + offsetY, bottom = (int)found.ResultPoints.Max(p => p.Y) + offsetY;
            // a linear barcode is read on one row: take in the rows above and below that show the same bars
            int row = top;
            if (top == bottom)
            {
                while (top > 0 && SameBars(gray, width, left, right, top - 1, row)) top--;
                while (bottom < height - 1 && SameBars(gray, width, left, right, bottom + 1, row)) bottom++;
            }
            result.StartX = left; result.StartY = top; result.SizeX = right - left + 1; result.SizeY = bottom - top + 1;
            return result;
        }

        private static bool SameBars(byte[] gray, int width, int left, int right, int y1, int y2)
        {
            int differences = 0;
            for (int x = left; x <= right; x++)
                if ((gray[y1 * width + x] < 128) != (gray[y2 * width + x] < 128)) differences++;
            return differences * 20 <= right - left;
        }

        /// <summary>The gray values (top row first) of a packed DIB with 1, 8, 24 or 32 bits per pixel; null for others.</summary>
        private static byte[] ReadDib(IntPtr dib, out int width, out int height)
        {
            int headerSize = Marshal.ReadInt32(dib, 0), rows = Marshal.ReadInt32(dib, 8), bits = Marshal.ReadInt16(dib, 14);
            width = Marshal.ReadInt32(dib, 4);
            height = Math.Abs(rows);
            if (bits != 1 && bits != 8 && bits != 24 && bits != 32) return null;
            int paletteSize = bits == 1 ? 8 : bits == 8 ? 1024 : 0, stride = (bits * width + 31) / 32 * 4;
            byte[] palette = new byte[paletteSize], data = new byte[stride * height], gray = new byte[width * height];
            Marshal.Copy(dib + headerSize, palette, 0, paletteSize);
            Marshal.Copy(dib + headerSize + paletteSize, data, 0, data.Length);
            for (int y = 0; y < height; y++)
            {
                int line = (rows > 0 ? height - 1 - y : y) * stride;
                for (int x = 0; x < width; x++)
                {
                    int i = bits == 8 ? data[line + x] * 4 : line + x * bits / 8;
                    byte[] bgr = bits == 8 ? palette : data;
                    // 1 bit: the DIB's palette is left empty by its writer; a set bit is white
                    gray[y * width + x] = bits == 1 ? (byte)((data[line + (x >> 3)] & (0x80 >> (x & 7))) != 0 ? 255 : 0)
                        : (byte)((bgr[i] * 114 + bgr[i + 1] * 587 + bgr[i + 2] * 299) / 1000);
                }
            }
            return gray;
        }
    }
}
