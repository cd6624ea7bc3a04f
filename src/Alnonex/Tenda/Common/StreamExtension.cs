namespace Alnonex.Tenda.Common {
    using System.IO;

    //see http://stackoverflow.com/questions/437887/correct-way-to-read-screen-or-image-into-a-memory-stream
    /// <summary>
    /// Provides extension methods for <see cref="Stream"/>
    /// </summary>
    public static class StreamExtension {        
        /// <summary>
        /// Copies a <see cref="Stream"/> into another.
        /// </summary>
        /// <param name="input">The input <see cref="Stream"/></param>
        /// <param name="output">The output <see cref="Stream"/> that will contain the contents of the input.</param>
        public static void CopyTo(this Stream input, Stream output) {
            // A null stream on either side makes this a silent no-op rather than throwing.
            if (output == null || input == null) {
                return;
            }

            var buffer = new byte[16384]; // 16K buffer
            int read;
            // Read returns zero only at end of stream.
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                // Write only the count just read, because Read may return fewer bytes than the
                // buffer holds.
                output.Write(buffer, 0, read);
            }
        }
    }
}
