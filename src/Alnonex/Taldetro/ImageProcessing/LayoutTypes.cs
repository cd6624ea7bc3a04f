namespace Alnonex.Taldetro.ImageProcessing
{
    /// <summary>
    /// How page thumbnails are compared (mirrors Alnonex.Taldetro.Classification.Layout.DocumentLayout).
    /// </summary>
    public enum DocumentLayout
    {
        /// <summary>Fixed upper part (letterhead, addresses), varying lower part: the upper half weighs double.</summary>
        Invoice,
        /// <summary>The whole page is fixed.</summary>
        Form,
        /// <summary>Photographed cards without paper white: compared by correlation around the mean intensity.</summary>
        IDCard
    }

    /// <summary>
    /// A region of a cluster thumbnail and how well the compared thumbnail matched it there.
    /// </summary>
    public class LayoutFeature
    {
        public int x, y, width, height, totalWidth, totalHeight;
        public double confidence;
    }

    /// <summary>
    /// A zone in thumbnail pixels.
    /// </summary>
    public struct Rectangle
    {
        public Rectangle(int left, int top, int width, int height) : this()
        {
            Left = left;
            Top = top;
            Width = width;
            Height = height;
        }

        public int Left { get; private set; }

        public int Top { get; private set; }

        public int Width { get; private set; }

        public int Height { get; private set; }
    }
}
