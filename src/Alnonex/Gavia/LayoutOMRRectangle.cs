/*
 * An axis-aligned rectangle in millimetres whose right and bottom edges are computed from its
 * stored values.
 */
namespace Alnonex.Gavia
{
    class LayoutOMRRectangle
    {
        public double LeftMM { get; set; }
        public double TopMM { get; set; }
        public double WidthMM { get; set; }
        public double HeightMM { get; set; }
        public double RightMM { get { return LeftMM + WidthMM; } }
        public double BottomMM { get { return TopMM + HeightMM; } }
    }
}
