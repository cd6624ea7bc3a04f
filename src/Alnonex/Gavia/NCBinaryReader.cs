using System.IO;
using System.Text;

namespace Alnonex.Gavia
{
  /// <summary>
  /// Custom BinaryReader with the ability to be stream aware.
  /// </summary>
  public class NCBinaryReader : BinaryReader
  {
    /// <summary>
    /// This defaults to true, so instances made with the one- or two-argument constructors never
    /// run base disposal.
    /// </summary>
    private bool _leaveOpen = true;

    /// <summary>
    /// Creates a new NCBinaryReader.
    /// </summary>
    /// <param name="stream">The stream.</param>
    /// <param name="encoding">The encoding.</param>
    /// <param name="leaveOpen">if set to <c>true</c> leave the stream open while disposing this object.</param>
    public NCBinaryReader(Stream stream, Encoding encoding, bool leaveOpen)
      : base(stream, encoding)
    {
      _leaveOpen = leaveOpen;
    }

    /// <summary>
    /// Creates a new NCBinaryReader.
    /// </summary>
    /// <param name="stream">The stream.</param>
    /// <param name="encoding">The encoding.</param>
    public NCBinaryReader(Stream stream, Encoding encoding)
      : base(stream, encoding)
    {
    }

    /// <summary>
    /// Creates a new NCBinaryReader.
    /// </summary>
    /// <param name="stream">The stream.</param>
    public NCBinaryReader(Stream stream)
      : base(stream)
    {
    }

    /// <summary>
    /// Releases unmanaged and - optionally - managed resources
    /// </summary>
    /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
    protected override void Dispose(bool disposing)
    {
      // base.Dispose, which closes the underlying stream, runs only when leaveOpen was passed as
      // false. Otherwise the reader itself is not released either, and the caller still owns and
      // must close the stream.
      if(!_leaveOpen)
      {
        base.Dispose(disposing);
      }
    }
  }

}
