/*
 * Declares opaque value types whose only role is their byte size. Size in each StructLayout sets
 * how many bytes the struct takes, while its single private field, an Int32 or a long, is never
 * read by any member and is smaller than that size. These types can be embedded, copied or
 * addressed by pointer as blocks of the stated size without exposing any content.
 */
using System;
using System.Runtime.InteropServices;

#region Struct NativeBlock68
/// <summary>
/// Reserves 68 bytes against an 8-byte field; the other 60 bytes come only from the Size attribute.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 68)]
internal struct NativeBlock68
{
    private long _storage;
}
#endregion
#region Struct NativeBlock20A
[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct NativeBlock20A
{
	private Int32 _storage; 
}
#endregion
#region Struct NativeBlock28A
/// <summary>
/// Has the same 28-byte size as NativeBlock28B below, but as separate types the two cannot be
/// passed for one another.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 28)]
internal struct NativeBlock28A
{
	private Int32 _storage; 
}
#endregion
#region Struct NativeBlock44A
[StructLayout(LayoutKind.Sequential, Size = 44)]
internal struct NativeBlock44A
{
	private Int32 _storage; 
}
#endregion
#region Struct NativeBlock36B
[StructLayout(LayoutKind.Sequential, Size = 36)]
internal struct NativeBlock36B
{
	private Int32 _storage; 
}
#endregion
#region Struct NativeBlock28B
[StructLayout(LayoutKind.Sequential, Size = 28)]
internal struct NativeBlock28B
{
	private Int32 _storage; 
}
#endregion
#region Struct NativeBlock44B
[StructLayout(LayoutKind.Sequential, Size = 44)]
internal struct NativeBlock44B
{
	private Int32 _storage; 
}
#endregion
#region Struct NativeBlock12A
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct NativeBlock12A
{
	private Int32 _storage; 
}
#endregion
#region Struct NativeBlock20B
[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct NativeBlock20B
{
	private Int32 _storage; 
}
#endregion
#region Struct NativeBlock12B
/// <summary>
/// The 12-byte blocks are the smallest here, and this one shares its size with NativeBlock12A; the
/// Int32 field covers 4 of the 12 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct NativeBlock12B
{
	private Int32 _storage; 
}
#endregion
#region Struct NativeBlock66
[StructLayout(LayoutKind.Sequential, Size = 66)]
internal struct NativeBlock66
{
    private long _storage;
}
#endregion
#region Struct NativeBlock62
[StructLayout(LayoutKind.Sequential, Size = 62)]
internal struct NativeBlock62
{
    private long _storage;
}
#endregion
#region Struct NativeBlock24
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct NativeBlock24
{
    private long _storage;
}
#endregion
#region Struct NativeBlock51
[StructLayout(LayoutKind.Sequential, Size = 51)]
internal struct NativeBlock51
{
    private long _storage;
}
#endregion
#region Struct NativeBlock50
[StructLayout(LayoutKind.Sequential, Size = 50)]
internal struct NativeBlock50
{
    private long _storage;
}
#endregion
#region Struct NativeBlock130
/// <summary>
/// This block and NativeBlock134 are the largest, yet each still holds one 8-byte field; the
/// remaining bytes exist only through Size.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 130)]
internal struct NativeBlock130
{
    private long _storage;
}
#endregion
#region Struct NativeBlock49
[StructLayout(LayoutKind.Sequential, Size = 49)]
internal struct NativeBlock49
{
    private long _storage;
}
#endregion
#region Struct NativeBlock47
[StructLayout(LayoutKind.Sequential, Size = 47)]
internal struct NativeBlock47
{
    private long _storage;
}
#endregion
#region Struct NativeBlock45
[StructLayout(LayoutKind.Sequential, Size = 45)]
internal struct NativeBlock45
{
    private long _storage;
}
#endregion
#region Struct NativeBlock43
[StructLayout(LayoutKind.Sequential, Size = 43)]
internal struct NativeBlock43
{
    private long _storage;
}
#endregion
#region Struct NativeBlock42
[StructLayout(LayoutKind.Sequential, Size = 42)]
internal struct NativeBlock42
{
    private long _storage;
}
#endregion
#region Struct NativeBlock134
[StructLayout(LayoutKind.Sequential, Size = 134)]
internal struct NativeBlock134
{
    private long _storage;
}
#endregion
#region Struct NativeBlock41
[StructLayout(LayoutKind.Sequential, Size = 41)]
internal struct NativeBlock41
{
    private long _storage;
}
#endregion
#region Struct NativeBlock35
[StructLayout(LayoutKind.Sequential, Size = 35)]
internal struct NativeBlock35
{
    private long _storage;
}
#endregion
#region Struct NativeBlock40
[StructLayout(LayoutKind.Sequential, Size = 40)]
internal struct NativeBlock40
{
    private long _storage;
}
#endregion
#region Struct NativeBlock32
/// <summary>
/// Declares its field as Int64, which is the same type as the long used by the neighbouring blocks.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct NativeBlock32
{
	private Int64 _storage; 
}
#endregion
#region Struct NativeBlock38
[StructLayout(LayoutKind.Sequential, Size = 38)]
internal struct NativeBlock38
{
    private long _storage;
}
#endregion
#region Struct NativeBlock37
[StructLayout(LayoutKind.Sequential, Size = 37)]
internal struct NativeBlock37
{
    private long _storage;
}
#endregion
#region Struct NativeBlock39
[StructLayout(LayoutKind.Sequential, Size = 39)]
internal struct NativeBlock39
{
    private long _storage;
}
#endregion
#region Struct NativeBlock36A
/// <summary>
/// Shares its 36-byte size with NativeBlock36B but holds a long instead of an Int32, and it stays a
/// distinct type from that block.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 36)]
internal struct NativeBlock36A
{
    private long _storage;
}
#endregion
