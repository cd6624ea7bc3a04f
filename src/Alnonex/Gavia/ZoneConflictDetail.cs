/*
 * Describes one zone conflict as a rectangle in integer coordinates, with a confidence value and a
 * text description.
 */
namespace Alnonex.Gavia
{
    internal class ZoneConflictDetail
    {
        public int Left { get; set; }
        public int Top { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double Confidence { get; set; }
        public string Description { get; set; }
    }
}
