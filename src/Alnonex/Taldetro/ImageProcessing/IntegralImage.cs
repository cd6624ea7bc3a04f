namespace Alnonex.Taldetro.ImageProcessing
{
    /// <summary>
    /// Summed-area table of the black pixels (cleared bits) of a bitonal image.
    /// </summary>
    public class IntegralImage
    {
        private readonly int[] _sums;
        private readonly int _rowLength;

        public IntegralImage(Image image)
        {
            _rowLength = image.Width + 1;
            _sums = new int[_rowLength * (image.Height + 1)];
            byte[] pixels = image.GetPixels();
            for (int y = 0; y < image.Height; y++)
            {
                int rowSum = 0;
                for (int x = 0; x < image.Width; x++)
                {
                    if ((pixels[y * image.Stride + (x >> 3)] & (0x80 >> (x & 7))) == 0)
                    {
                        rowSum++;
                    }
                    _sums[(y + 1) * _rowLength + x + 1] = _sums[y * _rowLength + x + 1] + rowSum;
                }
            }
        }

        /// <summary>
        /// Returns the number of black pixels with x1 &lt;= x &lt; x2 and y1 &lt;= y &lt; y2.
        /// </summary>
        public double GetRectValue(int x1, int y1, int x2, int y2)
        {
            return _sums[y2 * _rowLength + x2] - _sums[y1 * _rowLength + x2] - _sums[y2 * _rowLength + x1] + _sums[y1 * _rowLength + x1];
        }
    }
}
