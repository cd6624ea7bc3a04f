/*
 * Binds the dictionary storage format to OrderedDictionary, so stored dictionaries load back as
 * that type.
 */
using System.Collections.Specialized;
using System.Xml.Serialization;

using Alnonex.Tenda.Common.Model;

namespace Alnonex.Tenda.Extraction.Util
{
    public class OrderedDictionaryModelObjectStorageConverter : BaseDictionaryModelObjectStorageConverter<OrderedDictionary>
    {
    }
}
