using System;
using System.IO;

namespace Alnonex.Tenda.Common.Model
{
    /// <summary>
    /// Gives the storage tag (part name) and optional folder an object is stored under.
    /// </summary>
    public interface IStoreable
    {
        string GetStorageTag();

        string GetStorageFolder();
    }

    /// <summary>
    /// Storage of named streams (parts) a model object and its external properties are saved into.
    /// </summary>
    public interface IStreamProvider : IDisposable
    {
        Stream GetReadStream(string storageTag);

        /// <summary>
        /// storageTag receives the part name the written stream was stored under.
        /// SaveWithSerializer passes appendGuid as false and does not use the returned tag.
        /// </summary>
        Stream GetWriteStream(string wantedTag, bool isBinary, out string storageTag, bool appendGuid);

        bool KeepAlive { get; set; }

        void Close();
    }

    /// <summary>
    /// Serializer of a model object together with the stream provider its parts go to.
    /// </summary>
    public interface IModelObjectSerializer
    {
        IStreamProvider StreamProvider { get; }

        int? XmlVersion { get; set; }

        /// <summary>
        /// ModelObject sets this to true around Serialize and while loading a package, then resets
        /// it to false.
        /// </summary>
        bool KeepProviderAlive { get; set; }

        bool IsUpdating { get; set; }

        void Serialize(Stream s, ModelObject o);
    }
}
