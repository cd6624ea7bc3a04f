/*
 * Names the three phases a content locator method reports through ExtractionPhase.
 */
namespace Alnonex.Gavia
{
    public enum ContentLocatorExtractionPhase
    {
        Phase1,
        Phase2,
        Phase3
    }
}
