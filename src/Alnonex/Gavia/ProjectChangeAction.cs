/*
 * Kinds of project item change, with fixed numbers from zero to three.
 */
namespace Alnonex.Gavia
{
    public enum ProjectChangeAction
    {
        Rename = 0,
        Add = 1,
        Delete = 2,
        Move = 3
    }
}
