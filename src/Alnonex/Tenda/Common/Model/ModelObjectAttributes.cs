using System;

namespace Alnonex.Tenda.Common.Model
{
    /// <summary>
    /// Names the converter a property is stored with and how (binary, delayed loading, own part).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class StorageConverterAttribute : Attribute
    {
        private readonly Type _converterType;

        public StorageConverterAttribute(Type converterType)
        {
            _converterType = converterType;
        }

        public bool IsBinary { get; set; }

        public bool IsDelayed { get; set; }

        public bool IsExternal { get; set; }

        /// <summary>
        /// A new converter of the named type carrying the flags of this attribute.
        /// </summary>
        public IStorageValueConverter Converter
        {
            get
            {
                // Each read creates a new converter, so two reads give two separate instances. The
                // named type needs a public parameterless constructor and must implement
                // IStorageValueConverter, or this throws.
                var converter = (IStorageValueConverter)Activator.CreateInstance(_converterType);
                converter.IsBinary = IsBinary;
                converter.IsDelayed = IsDelayed;
                converter.IsExternal = IsExternal;
                return converter;
            }
        }
    }

    /// <summary>
    /// Marks a model object class with the version it was introduced in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ModelObjectAttribute : Attribute
    {
        /// <summary>
        /// Read from the class; a version attribute in the xml of an object is stored in
        /// ModelObject.Version when it is read.
        /// </summary>
        public int Version { get; set; }
    }

    /// <summary>
    /// Marks a property that takes part in validation.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ValidationPropertyAttribute : Attribute
    {
        public int GreaterThan { get; set; }

        public bool IsSubCollection { get; set; }
    }
}
