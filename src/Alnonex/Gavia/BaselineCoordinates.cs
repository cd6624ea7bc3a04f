/*
 * Holds three integer line measurements as settable properties, with no logic.
 */
namespace Alnonex.Gavia
{
    class BaselineCoordinates
    {
        public int MaxBaseline { get; set; }
        public int AvgAscentHeight { get; set; }
        public int MinTop{ get; set; }

        public BaselineCoordinates()
        {
        }
    }
}
