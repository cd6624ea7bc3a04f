using System.IO;
using System.Text;

namespace Alnonex.Gavia
{
  /// <summary>
  /// Custom BinaryWriter with the ability to be stream aware.
  /// </summary>
  public class NCBinaryWriter : BinaryWriter
  {
    /// <summary>
    /// This defaults to true, so the one- and two-argument constructors produce a writer whose
    /// disposal never reaches the base class.
    /// </summary>
    private bool _leaveOpen = true;

    /// <summary>
    /// Initializes a new instance of the NCBinaryWriter class.
    /// </summary>
    /// <param name="stream">The stream.</param>
    /// <param name="encoding">The encoding.</param>
    /// <param name="leaveOpen">if set to <c>true</c> leave the stream open while disposing this object.</param>
    public NCBinaryWriter(Stream stream, Encoding encoding, bool leaveOpen)
      : base(stream, encoding)
    {
      _leaveOpen = leaveOpen;
    }

    /// <summary>
    /// Initializes a new instance of the NCBinaryWriter class.
    /// </summary>
    /// <param name="stream">The stream.</param>
    /// <param name="encoding">The encoding.</param>
    public NCBinaryWriter(Stream stream, Encoding encoding)
      : base(stream, encoding)
    {
    }

    /// <summary>
    /// Initializes a new instance of the NCBinaryWriter class.
    /// </summary>
    /// <param name="stream">The stream.</param>
    public NCBinaryWriter(Stream stream)
      : base(stream)
    {
    }

    /// <summary>
    /// Releases unmanaged and - optionally - managed resources
    /// </summary>
    /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
    protected override void Dispose(bool disposing)
    {
      // base.Dispose closes the stream and runs only when leaveOpen was false. When leaveOpen is
      // true, base disposal, including its final flush, is skipped entirely, so the caller must
      // flush and close the stream.
      if (!_leaveOpen)
      {
        base.Dispose(disposing);
      }
    }
  }

}
