using System;
using System.IO;
using System.Xml.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace Alnonex.Tenda.Common.Model
{
    /// <summary>
    /// Wrapper for XmlSerializer, used to provide cleaner interface and statics
    /// </summary>
    public abstract class ModelObjectSerializer : XmlSerializer
    {
        protected ModelObjectSerializer(Type t)
            : base(t)
        {
        }

        /// <summary>
        /// Creates a serializer as the type used by the passed in modelObject
        /// </summary>
        /// <param name="model">The model we are to serialize</param>
        /// <returns>A new serializer to use on XML serialize the model</returns>
        public static IModelObjectSerializer CreateFor(ModelObject model, IStreamProvider streamProviderToUse)
        {
            // Both arguments are checked before any reflection, so a null is reported by name
            // rather than failing inside GetType or the constructor.
            if (model == null)
            {
                throw new ArgumentNullException("model", "Model must not be null");
            }
            if (streamProviderToUse == null)
            {
                throw new ArgumentNullException("streamProviderToUse", "streamProviderToUse must not be null");
            }
            var opentype = typeof(ModelObjectSerializer<>);
            // The runtime type is used rather than ModelObject, so the XmlSerializer is built for
            // the concrete subclass and writes its own members. A serializer built for the base
            // type would reject derived instances.
            var types = new[] { model.GetType() };
            var generictype = opentype.MakeGenericType(types);
            // Reflection closes the generic over a type known only at run time. The one-argument
            // constructor taking IStreamProvider must stay, or CreateInstance throws
            // MissingMethodException.
            var serializer = (IModelObjectSerializer)Activator.CreateInstance(generictype, new object[] { streamProviderToUse });
            return serializer;
        }
    }

    /// <summary>
    /// Typed serializer to serialize and deserialize a ModelObject of type T
    /// </summary>
    /// <typeparam name="T">Type of Model object this serializer handles</typeparam>
    public class ModelObjectSerializer<T> : ModelObjectSerializer, IModelObjectSerializer
        where T : ModelObject
    {
        /// <summary>
        /// Whether the serializer is used for updating a previously saved object
        /// </summary>
        public bool IsUpdating { get; set; }
        /// <summary>
        /// Provider to use for streams
        /// </summary>
        public IStreamProvider StreamProvider { get; set; }

        /// <summary>
        /// Name uneccessarily complicated until refactored
        /// </summary>
        public bool KeepProviderAlive { get { return this.StreamProvider.KeepAlive; } set { StreamProvider.KeepAlive = value; } }

        /// <summary>
        /// Ctor, requires a stream provider
        /// </summary>
        /// <param name="streamProvider">The stream provider to use for saving to streams</param>
        public ModelObjectSerializer(IStreamProvider streamProvider)
            : base(typeof(T))
        {
            this.StreamProvider = streamProvider;
        }

        /// <summary>
        /// Serializes the passed in object to the passed in stream
        /// </summary>
        /// <param name="s">Writable stream</param>
        /// <param name="o">The ModelObject of Type T to serialize</param>
        public void Serialize(Stream s, ModelObject o)
        {
            // The underlying XmlSerializer was built for typeof(T), so o must be a T. An instance
            // of another ModelObject subclass makes XmlSerializer throw InvalidOperationException.
            base.Serialize(s, o);
        }

        /// <summary>
        /// Version of model currenly being serialized or deserialized if applicable
        /// </summary>
        public int? XmlVersion { get; set; }
    }
}
