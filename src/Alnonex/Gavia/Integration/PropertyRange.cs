/*
 * Holds integer minimum and maximum bounds for a numeric property.
 */
namespace Alnonex.Gavia.Integration
{
    public class PropertyRange
    {
        public int Min { get; set; }
        public int Max { get; set; }
    }
}
