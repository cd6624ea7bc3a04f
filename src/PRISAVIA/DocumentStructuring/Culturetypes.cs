/*
 * Defines two culture codes: de as 0 and en as 1.
 */
namespace PRISAVIA.DocumentStructuring
{
    public enum Culturetypes
    {
        de = 0,
        en = 1,
    }
}
