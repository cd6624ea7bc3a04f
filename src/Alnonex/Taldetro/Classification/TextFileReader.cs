using System;
using System.IO;
using System.Text;

namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// Reads a text file line by line. Position is the byte offset of the next line to read,
    /// so that a line can be read again later by setting Position to the value noted before reading it.
    /// </summary>
    public class TextFileReader : IDisposable
    {
        private Stream _stream;
        private Decoder _decoder;
        private long _position;

        /// <param name="path">The text file.</param>
        /// <param name="encoding">The encoding of the file, or null to infer it (byte order mark, else UTF-8).</param>
        public TextFileReader(string path, Encoding encoding)
        {
            // Lines are read one byte at a time so Position stays an exact byte offset; the
            // BufferedStream keeps those single-byte reads cheap. FileShare.Read lets other
            // readers open the file meanwhile.
            _stream = new BufferedStream(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
            byte[] bom = new byte[3];
            int count = _stream.Read(bom, 0, 3);
            int bomLength = 0;
            // A byte order mark overrides the encoding argument. A file shorter than three bytes
            // is checked only for the two-byte marks.
            if (count >= 3 && bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF)
            {
                encoding = Encoding.UTF8;
                bomLength = 3;
            }
            else if (count >= 2 && bom[0] == 0xFF && bom[1] == 0xFE)
            {
                encoding = Encoding.Unicode;
                bomLength = 2;
            }
            else if (count >= 2 && bom[0] == 0xFE && bom[1] == 0xFF)
            {
                encoding = Encoding.BigEndianUnicode;
                bomLength = 2;
            }
            _decoder = (encoding ?? Encoding.UTF8).GetDecoder();
            // Without a mark this seeks back to 0, so the probed bytes are read as text.
            Position = bomLength;
        }

        public long Position
        {
            get { return _position; }
            set
            {
                _stream.Position = value;
                _position = value;
                // Decoder state left over from before a seek would be joined with bytes from the
                // new place.
                _decoder.Reset();
            }
        }

        /// <summary>
        /// Reads the next line without its line break; null at the end of the file.
        /// </summary>
        public string ReadLine()
        {
            StringBuilder line = new StringBuilder();
            byte[] oneByte = new byte[1];
            // One byte can complete a surrogate pair, so a single byte can yield up to two chars.
            char[] chars = new char[2];
            bool anyRead = false;
            int b;
            while ((b = _stream.ReadByte()) >= 0)
            {
                anyRead = true;
                _position++;
                oneByte[0] = (byte)b;
                int charCount = _decoder.GetChars(oneByte, 0, 1, chars, 0);
                for (int i = 0; i < charCount; i++)
                {
                    if (chars[i] == '\n')
                    {
                        // Only '\n' ends a line. Trailing '\r's are trimmed, so CRLF files work
                        // and a lone CR stays in the line.
                        return line.ToString().TrimEnd('\r');
                    }
                    line.Append(chars[i]);
                }
            }
            // anyRead tells an empty last line apart from the end of the file: "a\n" gives "a" and
            // then null.
            return anyRead ? line.ToString().TrimEnd('\r') : null;
        }

        public void Dispose()
        {
            _stream.Dispose();
        }
    }
}
