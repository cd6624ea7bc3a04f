/*
 * Kinds of project item, numbered zero to ten, passed to the reference checks, removals and
 * renames of content locator methods.
 */
namespace Alnonex.Gavia
{
    public enum ProjectItemType
    {
        DocumentType = 0,
        FieldType = 1,
        EntityType = 2,
        RoleSchema = 3,
        RoleName = 4,
        ContentLocator = 5,
        ContentLocatorSubfield = 6,
        Dictionary = 7,
        EntitySubfield = 8,
        regularExpression = 9,
        regularExpressionDictionary = 10
    }
}
