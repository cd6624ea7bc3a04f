using System;
using System.Runtime.InteropServices;
using QSBarDll_H;

namespace Alnonex.Taldetro.Barcode
{
    /// <summary>
    /// The calls into the QS barcode engine (QSBarDll_H.dll) and kernel32. Neither exists under Mono: they go to the
    /// managed stand-in QSBarDll_H (stubs/QSBarcode), which BCEngineLoader finds in x64/ or x86/ beside this assembly.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Kernel32.LoadLibraryEx receives these flags as a plain uint, so any member added here
        /// must carry the kernel32 numeric value.
        /// </summary>
        [Flags]
        internal enum LoadLibraryFlags : uint
        {
            LOAD_WITH_ALTERED_SEARCH_PATH = 0x00000008
        }

        /// <summary>
        /// Sequential layout keeps the fields in declaration order. The order and the int/short
        /// widths must match the Windows BITMAPINFOHEADER, so do not reorder or retype them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct BITMAPINFOHEADER
        {
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
        }

        internal static IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, LoadLibraryFlags dwFlags) => Kernel32.LoadLibraryEx(lpFileName, hFile, (uint)dwFlags);

        internal static bool FreeLibrary(IntPtr hModule) => Kernel32.FreeLibrary(hModule);

        internal static IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes) => Kernel32.GlobalAlloc(uFlags, dwBytes);

        internal static IntPtr GlobalLock(IntPtr hMem) => Kernel32.GlobalLock(hMem);

        internal static bool GlobalUnlock(IntPtr hMem) => Kernel32.GlobalUnlock(hMem);

        internal static IntPtr GlobalFree(IntPtr hMem) => Kernel32.GlobalFree(hMem);

        internal static void RtlMoveMemory(IntPtr dest, IntPtr src, int length) => Kernel32.RtlMoveMemory(dest, src, length);

        internal static int QSLicense() => QSBarDll.QSLicense();

        internal static int QSLicense1(string licFile) => QSBarDll.QSLicense1(licFile);

        /// <summary>
        /// Only iBC_Type and the StartX/StartY/SizeX/SizeY region are passed on from param;
        /// maxResults is passed through unchanged.
        /// </summary>
        internal static int QSReadBarcodes(IntPtr hDib, BC_BarcodeParamType2 param, int maxResults, out QSBarcodeResult[] results) =>
            QSBarDll.QSReadBarcodes(hDib, param.iBC_Type, param.iBC_StartX, param.iBC_StartY, param.iBC_SizeX, param.iBC_SizeY, maxResults, out results);
    }
}
