/*
 * Declares fixed-size opaque value types. Each Size attribute sets the byte count, and the single
 * private field only gives the struct a body, so code can hold, copy or point to these blocks
 * without reading their contents.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

#region Struct CFX_AutoFontCache
[StructLayout(LayoutKind.Sequential, Size = 16)]
unsafe struct CFX_AutoFontCache
{
	private Int64 _storage; 
}
#endregion

#region Struct CFX_BinaryBuf
[StructLayout(LayoutKind.Sequential, Size = 24)]
unsafe struct CFX_BinaryBuf
{
	private long _storage;
}
#endregion

#region Struct CFX_BitStream
[StructLayout(LayoutKind.Sequential, Size = 16)]
unsafe struct CFX_BitStream
{
	private long _storage; 
}
#endregion

#region Struct CFX_BitmapStorer
[StructLayout(LayoutKind.Sequential, Size = 16)]
unsafe struct CFX_BitmapStorer
{
	private long _storage; 
}
#endregion

#region Struct CFX_ByteString
/// <summary>
/// Here the 8-byte field fills the whole block; in the others Size reserves more than the field
/// uses, for example 24 bytes against 8 for CFX_BinaryBuf.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
unsafe struct CFX_ByteString
{
	private long _storage; 
}
#endregion

#region Struct CFX_ByteStringC
[StructLayout(LayoutKind.Sequential, Size = 16)]
unsafe struct CFX_ByteStringC
{
	private long _storage;
}
#endregion

#region Struct CFX_ByteTextBuf
[StructLayout(LayoutKind.Sequential, Size = 24)]
unsafe struct CFX_ByteTextBuf
{
	private long _storage;
}
#endregion

#region Struct CFX_ClipRgn
[StructLayout(LayoutKind.Sequential, Size = 32)]
unsafe struct CFX_ClipRgn
{
	private Int64 _storage; 
}
#endregion
