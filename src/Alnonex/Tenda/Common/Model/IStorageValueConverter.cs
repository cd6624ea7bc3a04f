using System;
using System.Xml;

namespace Alnonex.Tenda.Common.Model
{
    /// <summary>
    /// Converts a property value to its stored form: either into a part of its own or inline into the xml of its owner.
    /// </summary>
    public interface IStorageValueConverter
    {
        bool IsBinary { get; set; }

        bool IsDelayed { get; set; }

        bool IsExternal { get; set; }

        IModelObjectSerializer Serializer { get; set; }

        /// <summary>
        /// ReadFromStorage and SaveToStorage handle values kept in a part of their own. The xml
        /// reader and writer pair handles values stored inline.
        /// </summary>
        object ReadFromStorage(string path, IStreamProvider streamProvider);

        string SaveToStorage(object obj, string path, IStreamProvider streamProvider, bool dontGenerateGuidButOverwrite);

        string SaveToXmlWriter(object obj, XmlTextWriter writer);

        object ReadFromXmlReader(XmlTextReader reader);

        /// <summary>
        /// The document version from which on the converter is used; older versions store the value without it.
        /// </summary>
        int VersionIntroduced { get; }
    }
}
