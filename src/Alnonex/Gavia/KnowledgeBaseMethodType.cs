/*
 * Tells whether a knowledge base method is a content locator or role detection.
 */
namespace Alnonex.Gavia
{
    public enum KnowledgeBaseMethodType
    {
        ContentLocator,
        RoleDetection
    };
}
