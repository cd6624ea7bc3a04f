/*
 * Pixel structs with one byte per channel, laid out sequentially in R, G, B order.
 */
using System.Runtime.InteropServices;

namespace Alnonex.Taldetro
{
    [StructLayout(LayoutKind.Sequential)]
    struct RGB
    {
        public byte R;

        public byte G;

        public byte B;
    }

    /// <summary>
    /// Alpha follows blue, so each value occupies four bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct RGBA
    {
        public byte R;

        public byte G;

        public byte B;

        public byte A;
    }
}
