using System;
using BitMiracle.LibTiff.Classic;

namespace Alnonex.Taldetro.ImageFilter
{
  /// <summary>
  /// Keeps the stream open when LibTiff closes its handle, leaving disposal to the stream's owner.
  /// </summary>
  internal class MyTiffStream : TiffStream
  {
    /// <summary>
    /// Closes TIFF handle.
    /// </summary>
    /// <param name="clientData">client data</param>
    public override void Close(Object clientData)
    {
      // Do nothing, do not dispose or close the stream
    }
  }
}
