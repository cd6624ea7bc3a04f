using System.IO;

namespace Alnonex.Taldetro.Classification.Layout
{
    /// <summary> Rectangle defining a zone in which registration algorithm searches for a symbol. </summary>
    public class ZoneRectangle
    {
        /// <summary> Initializes a new instance of the ZoneRectangle class from the specified data. </summary>
        ///
        /// <param name="left">  The left coordinate. </param>
        /// <param name="top">   The top coordinate. </param>
        /// <param name="width"> The zone width. </param>
        /// <param name="height">The zone height.</param>
        /// <param name="description">The zone description.</param>
        public ZoneRectangle(int left, int top, int width, int height, string description = null)
        {
            // No validation is done: negative or zero sizes and out-of-image positions are stored
            // as given.
            Left = left;
            Top = top;
            Width = width;
            Height = height;
            Description = description;
        }

        /// <summary> Initializes a new instance of the ZoneRectangle class from a given reader. </summary>
        ///
        /// <param name="reader">   The reader. </param>
        public ZoneRectangle(BinaryReader reader)
        {
            // The read order must match Save exactly: four Int32 values, then a length-prefixed
            // string. Truncated data throws EndOfStreamException.
            Left = reader.ReadInt32();
            Top = reader.ReadInt32();
            Width = reader.ReadInt32();
            Height = reader.ReadInt32();

            // A Description saved as null reads back as an empty string, so null does not survive
            // a round trip.
            Description = reader.ReadString();
        }

        /// <summary> Gets the left border posistion. </summary>
        public int Left { get; private set; }

        /// <summary> Gets the top border position. </summary>
        public int Top { get; private set; }

        /// <summary> Gets the width. </summary>
        public int Width { get; private set; }

        /// <summary> Gets the height. </summary>
        public int Height { get; private set; }

        /// <summary> Gets the description. </summary>
        public string Description { get; private set; }

        /// <summary> Saves dthe data to a given stream. </summary>
        ///
        /// <param name="writer">  The writer. </param>
        public void Save(BinaryWriter writer)
        {
            writer.Write(Left);
            writer.Write(Top);
            writer.Write(Width);
            writer.Write(Height);
            // BinaryWriter.Write(string) throws on null, so null is written as an empty string.
            writer.Write(Description ?? string.Empty);
        }
    }
}
