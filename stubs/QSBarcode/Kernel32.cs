// Stand-in for the kernel32 calls around the QS barcode engine (Windows, not on Mono): only those that
// the barcode engine's NativeMethods (src/Alnonex/Taldetro/Barcode) declares. Global memory handles are plain unmanaged blocks that lock to themselves.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace QSBarDll_H
{
    public static class Kernel32
    {
        private const uint GMEM_ZEROINIT = 0x0040;

        /// <summary>Gives a handle of the module when the file exists (the engine is a managed library here), else zero.</summary>
        public static IntPtr LoadLibraryEx(string fileName, IntPtr file, uint flags) =>
            File.Exists(fileName) ? GCHandle.ToIntPtr(GCHandle.Alloc(fileName)) : IntPtr.Zero;

        public static bool FreeLibrary(IntPtr module)
        {
            GCHandle.FromIntPtr(module).Free();
            return true;
        }

        public static unsafe IntPtr GlobalAlloc(uint flags, UIntPtr bytes)
        {
            IntPtr memory = Marshal.AllocHGlobal((IntPtr)(long)bytes.ToUInt64());
            if ((flags & GMEM_ZEROINIT) != 0)
                for (ulong i = 0; i < bytes.ToUInt64(); i++) ((byte*)memory)[i] = 0;
            return memory;
        }

        public static IntPtr GlobalLock(IntPtr memory) => memory;

        /// <summary>
        /// Always true here; kernel32's GlobalUnlock returns false once the lock count drops to
        /// zero.
        /// </summary>
        public static bool GlobalUnlock(IntPtr memory) => true;

        public static IntPtr GlobalFree(IntPtr memory)
        {
            Marshal.FreeHGlobal(memory);
            return IntPtr.Zero;
        }

        public static unsafe void RtlMoveMemory(IntPtr destination, IntPtr source, int length) =>
            Buffer.MemoryCopy((void*)source, (void*)destination, length, length);
    }
}
