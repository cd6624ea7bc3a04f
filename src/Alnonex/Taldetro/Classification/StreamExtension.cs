/*
 * Copies a stream in 16 KB chunks until Read returns zero. It does nothing if either stream is
 * null and does not rewind, flush or close them.
 */
using System.IO;

namespace Alnonex.Taldetro.Classification
{
    public static class StreamExtension
    {
        public static void CopyTo(this Stream input, Stream output)
        {
            if (output == null || input == null)
            {
                return;
            }

            byte[] buffer = new byte[16 * 1024];
            int bytesRead;
            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, bytesRead);
            }
        }
    }
}
