/*
 * Enumerates the choices for where an imported document's name comes from.
 */
namespace Alnonex.Common.Import
{
    public enum UseDocumentNameFrom
    {
        DEFAULT,
        FOLDER,
        FILE,
        INDEX_FIELD,
        CUSTOM_VALUE,
        FIXED_NAME,
        WORKITEM_ID_AND_FIXED_NAME
    }
}
