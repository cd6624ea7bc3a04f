/*
 * Converts the properties of model objects to XML elements and back. Writing starts at
 * WriteObject, which opens one element per property and sends the value either to WriteConverted
 * (when the property has a converter) or to WriteValue. WriteValue writes a type attribute and
 * then either recurses through the model object's own WriteXml, writes each list entry as an Item
 * element through WriteObject, or writes invariant-culture text. Reading starts at
 * DeserializeModelObject, which hands each child element to ReadProperty; ReadProperty picks a
 * part path, inline converter content or ReadValue. Each reading step has to leave the reader
 * where its caller's loop expects it. Short and full type names are kept in two dictionaries and a
 * type cache, all guarded by one lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Alnonex.Tenda.Common.Model
{
    /// <summary>
    /// Writes and reads the properties of model objects as xml. Each property is an element named after it:
    /// <code>
    ///   &lt;Name /&gt;                                     null
    ///   &lt;Name type="int"&gt;5&lt;/Name&gt;                    primitive, string or enum (invariant culture)
    ///   &lt;Name type="Page"&gt;...properties...&lt;/Name&gt;     model object
    ///   &lt;Name type="Pages"&gt;&lt;Item type="Page"&gt;...&lt;/Item&gt;&lt;/Name&gt;   list or collection
    ///   &lt;Name path="/Tag_guid" /&gt;                    value its converter keeps in a part of its own
    ///   &lt;Name inline="true"&gt;...&lt;/Name&gt;              value its converter writes inline
    /// </code>
    /// Types are written by the short names registered for them (<see cref="ModelObject.RegisterType"/>), else by full name.
    /// </summary>
    internal static class SerializationHelper
    {
        /// <summary>
        /// ReadValue accepts any element name at a list's child depth, so this name matters only
        /// when writing.
        /// </summary>
        private const string ItemElementName = "Item";
        private const string TypeAttribute = "type";
        private const string PathAttribute = "path";
        private const string InlineAttribute = "inline";

        /// <summary>
        /// One lock guards all three dictionaries, so a registration and a lookup never see them
        /// half updated.
        /// </summary>
        private static readonly object _sync = new object();
        private static readonly Dictionary<string, string> _shortToFull = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> _fullToShort = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by the name as it was asked for, short or full; only found types are cached, so an
        /// unknown name is searched again each time.
        /// </summary>
        private static readonly Dictionary<string, Type> _typeCache = new Dictionary<string, Type>();

        /// <summary>
        /// Registers the short names of the primitives WriteValue writes as type attributes; any
        /// other type without a registered short name is written under its full name.
        /// </summary>
        static SerializationHelper()
        {
            RegisterShortType("string", typeof(string).FullName);
            RegisterShortType("int", typeof(int).FullName);
            RegisterShortType("long", typeof(long).FullName);
            RegisterShortType("double", typeof(double).FullName);
            RegisterShortType("bool", typeof(bool).FullName);
        }

        /// <summary>
        /// Re-registering a short name overwrites both mappings and drops any type cached under
        /// that short name, so TypeFromCache resolves it again.
        /// </summary>
        public static void RegisterShortType(string shortName, string fullName)
        {
            lock (_sync)
            {
                _shortToFull[shortName] = fullName;
                _fullToShort[fullName] = shortName;
                _typeCache.Remove(shortName);
            }
        }

        /// <summary>
        /// For example, System.Int32 gives "int", while an unregistered type keeps its full name.
        /// </summary>
        public static string TypeToShortType(string fullName)
        {
            lock (_sync)
            {
                string shortName;
                return _fullToShort.TryGetValue(fullName, out shortName) ? shortName : fullName;
            }
        }

        /// <summary>
        /// Finds the type of a short or full type name among the loaded assemblies; null if there is none.
        /// </summary>
        public static Type TypeFromCache(string type)
        {
            lock (_sync)
            {
                Type result;
                if (_typeCache.TryGetValue(type, out result))
                {
                    return result;
                }
                string fullName;
                // A name that is not a registered short name is taken as a full name.
                if (!_shortToFull.TryGetValue(type, out fullName))
                {
                    fullName = type;
                }
                // Type.GetType with a name that has no assembly qualification looks only in the
                // calling assembly and the core library; otherwise every loaded assembly is
                // searched in load order and the first match wins.
                result = Type.GetType(fullName);
                if (result == null)
                {
                    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        result = assembly.GetType(fullName);
                        if (result != null)
                        {
                            break;
                        }
                    }
                }
                if (result != null)
                {
                    _typeCache[type] = result;
                }
                return result;
            }
        }

        #region Writing

        /// <summary>
        /// Writes one property (or one collection item) as an element called <paramref name="name"/>.
        /// </summary>
        /// <returns>The part a converter stored the value in, or null when it was written inline</returns>
        public static string WriteObject(XmlWriter writer, string name, object value, ModelObject owner, Type type,
            bool isCollectionItem, IModelObjectSerializer serializer, IStorageValueConverter converter)
        {
            // The element is always written, even for null: a null value becomes an empty element
            // with no type attribute, which ReadValue turns back into null.
            string storedIn = null;
            writer.WriteStartElement(name);
            // Collection items never go through a converter, because the converter belongs to the
            // property, not to the entries of its list.
            if (converter != null && !isCollectionItem)
            {
                storedIn = WriteConverted(writer, name, value, owner, serializer, converter);
            }
            else if (value != null)
            {
                WriteValue(writer, value, owner, serializer);
            }
            writer.WriteEndElement();
            return storedIn;
        }

        private static string WriteConverted(XmlWriter writer, string name, object value, ModelObject owner,
            IModelObjectSerializer serializer, IStorageValueConverter converter)
        {
            converter.Serializer = serializer;
            // A converter with none of the delayed, external or binary flags writes its content
            // inside the element; any of these flags sends the value to a part of its own, and the
            // element then records only its path.
            if (!(converter.IsDelayed || converter.IsExternal || converter.IsBinary))
            {
                if (value != null)
                {
                    // The attribute comes before the converter's content, because XML attributes
                    // must precede any child node. The cast below requires an XmlTextWriter; any
                    // other XmlWriter throws InvalidCastException.
                    writer.WriteAttributeString(InlineAttribute, "true");
                    converter.SaveToXmlWriter(value, (XmlTextWriter)writer);
                }
                return null;
            }

            PropertyBucket.PropertyItem item = null;
            if (owner != null)
            {
                owner.Properties.TryGetValue(name, out item);
            }
            // oldPath is the part this property was read from; it is reused only when the
            // serializer is updating that same package.
            var oldPath = serializer.IsUpdating && item != null ? item.Tag : null;
            string path = null;
            if (value != null)
            {
                // Rewrites its part when updating the package it came from, else a new part
                path = converter.SaveToStorage(value, oldPath ?? GetPartPath(owner, name), serializer.StreamProvider, oldPath != null);
            }
            else if (oldPath != null && item.IsDelayed && !item.DelayLoadPerformed)
            {
                // Never loaded: its part in the package being updated stays as it is
                path = oldPath;
            }
            // A null value with no kept part writes neither path nor inline, so reading it back
            // goes through ReadValue and yields null.
            if (path != null)
            {
                writer.WriteAttributeString(PathAttribute, path);
            }
            return path;
        }

        /// <summary>
        /// The owner must implement IStoreable. For example, folder "Doc1" and name "Image" give
        /// "/Doc1/Image"; with no owner or no folder the result is "/Image". The converter returns
        /// the path it actually used, and that path is what gets recorded.
        /// </summary>
        private static string GetPartPath(ModelObject owner, string name)
        {
            var folder = owner != null ? ((IStoreable)owner).GetStorageFolder() : null;
            return folder != null ? "/" + folder + "/" + name : "/" + name;
        }

        private static void WriteValue(XmlWriter writer, object value, ModelObject owner, IModelObjectSerializer serializer)
        {
            // The serializer is handed to the model object before WriteXml, so converters of
            // nested properties reach the same stream provider.
            var modelObject = value as ModelObject;
            if (modelObject != null)
            {
                writer.WriteAttributeString(TypeAttribute, modelObject.GetShortTypeString());
                modelObject.Serializer = serializer;
                ((IXmlSerializable)modelObject).WriteXml(writer);
                return;
            }

            var type = value.GetType();
            writer.WriteAttributeString(TypeAttribute, TypeToShortType(type.FullName));
            // Arrays are lists too; their type attribute is the full array name, for example
            // System.String[], which ReadValue turns back into an array.
            var list = value as IList;
            if (list != null)
            {
                foreach (var item in list)
                {
                    WriteObject(writer, ItemElementName, item, owner, item != null ? item.GetType() : null, true, serializer, null);
                }
            }
            else if (value is double || value is float)
            {
                // The "R" format round-trips every double, so 0.1 reads back as exactly the same
                // value; the invariant culture keeps the decimal point whatever the thread culture
                // is.
                writer.WriteString(((IFormattable)value).ToString("R", CultureInfo.InvariantCulture));
            }
            else if (value is IConvertible)
            {
                // Covers strings, integers, bools and enums; an enum is written by its name and
                // read back with Enum.Parse.
                writer.WriteString(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            else
            {
                // Values that are neither lists nor IConvertible, such as a dictionary, are
                // rejected here.
                throw new NotSupportedException("Cannot serialize a value of type " + type.FullName);
            }
        }

        #endregion

        #region Reading

        /// <summary>
        /// Reads the properties of <paramref name="obj"/> from the element the reader is on (or the first one it meets).
        /// Leaves the reader on the end of that element (on the element itself when it is empty).
        /// </summary>
        public static void DeserializeModelObject(XmlReader reader, ModelObject obj,
            Dictionary<string, PropertyBucket.PropertyItem> properties, IModelObjectSerializer serializer)
        {
            // MoveToContent skips the declaration, whitespace and comments, so the reader stands
            // on the object's own element.
            reader.MoveToContent();
            var version = reader.GetAttribute("version");
            if (version != null)
            {
                // int.Parse throws FormatException when the version attribute is not a number.
                obj.Version = int.Parse(version, CultureInfo.InvariantCulture);
            }
            if (reader.IsEmptyElement)
            {
                return;
            }

            // Only children at depth+1 are properties, and ReadProperty consumes everything
            // deeper. The loop ends on the object's end element (same depth) or at end of input.
            var depth = reader.Depth;
            reader.Read();
            while (true)
            {
                reader.MoveToContent();
                if (reader.NodeType == XmlNodeType.Element && reader.Depth == depth + 1)
                {
                    ReadProperty(reader, obj, properties, serializer);
                }
                else if (reader.EOF || reader.Depth <= depth)
                {
                    break;
                }
                else
                {
                    // Text, whitespace or other nodes between property elements are stepped over.
                    reader.Read();
                }
            }
        }

        /// <summary>
        /// Each branch leaves the reader past the property's element, so the caller's loop meets
        /// the next sibling.
        /// </summary>
        private static void ReadProperty(XmlReader reader, ModelObject obj,
            Dictionary<string, PropertyBucket.PropertyItem> properties, IModelObjectSerializer serializer)
        {
            var name = reader.LocalName;
            var depth = reader.Depth;
            PropertyBucket.PropertyItem item;
            // A property not yet in the bucket gets a new item. Its converter comes from the
            // StorageConverter attribute if one is found; without that attribute, a path element
            // for the property throws in ReadExternal.
            if (!properties.TryGetValue(name, out item))
            {
                item = new PropertyBucket.PropertyItem { Name = name };
                var attribute = PropertyBucket.TryFindConverterAttribute(obj, name);
                if (attribute != null)
                {
                    item.Converter = attribute.Converter;
                }
                properties.Add(name, item);
            }

            var converter = item.Converter;
            // A part path is checked first, so it wins even if the inline attribute is also
            // present.
            var path = reader.GetAttribute(PathAttribute);
            if (path != null)
            {
                ReadExternal(item, path, serializer);
                reader.Skip();
            }
            else if (converter != null && reader.GetAttribute(InlineAttribute) != null)
            {
                converter.Serializer = serializer;
                SetValue(item, converter.ReadFromXmlReader((XmlTextReader)reader));
                // The converters stop at different places: move past the end of the property's element
                while (!reader.EOF && reader.Depth > depth)
                {
                    reader.Read();
                }
                // If the converter stopped inside the element, the loop above ends on the
                // property's end element and one more Read steps past it. If the converter already
                // consumed the end element, nothing more is read.
                if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth && reader.LocalName == name)
                {
                    reader.Read();
                }
            }
            else
            {
                SetValue(item, ReadValue(reader, serializer));
                // ReadValue leaves the reader on the end element, or on the element itself when it
                // is empty; this Read moves past it.
                reader.Read();
            }
        }

        /// <summary>
        /// A null value keeps the item's previous Type.
        /// </summary>
        private static void SetValue(PropertyBucket.PropertyItem item, object value)
        {
            item.Value = value;
            if (value != null)
            {
                item.Type = value.GetType();
            }
        }

        private static void ReadExternal(PropertyBucket.PropertyItem item, string path, IModelObjectSerializer serializer)
        {
            var converter = item.Converter;
            if (converter == null)
            {
                throw new InvalidOperationException("The property " + item.Name + " is stored in " + path + " but has no converter to read it");
            }
            converter.Serializer = serializer;
            // Tag keeps the part path; WriteConverted reuses it as oldPath when this package is
            // updated.
            item.Tag = path;
            if (converter.IsDelayed)
            {
                // Read from the package on first use, which is closed again then (unless kept alive)
                item.Value = null;
                item.IsDelayed = true;
                // The lambda captures item, converter, path and serializer. item.Value stays null
                // until LoadAction is run.
                item.LoadAction = () =>
                {
                    item.Value = converter.ReadFromStorage(path, serializer.StreamProvider);
                    serializer.StreamProvider.Close();
                };
            }
            else
            {
                // A non-delayed value is read immediately, and the provider stays open for the
                // properties that follow.
                item.Value = converter.ReadFromStorage(path, serializer.StreamProvider);
            }
        }

        /// <summary>
        /// Reads the value of the element the reader is on; leaves the reader on the end of that element
        /// (on the element itself when it is empty).
        /// </summary>
        private static object ReadValue(XmlReader reader, IModelObjectSerializer serializer)
        {
            var typeName = reader.GetAttribute(TypeAttribute);
            // A missing type attribute means the value was written as null.
            if (typeName == null)
            {
                return null;
            }
            var type = TypeFromCache(typeName);
            if (type == null)
            {
                throw new InvalidOperationException("Unknown type " + typeName);
            }

            if (typeof(ModelObject).IsAssignableFrom(type))
            {
                // Passing true allows a non-public parameterless constructor.
                var modelObject = (ModelObject)Activator.CreateInstance(type, true);
                modelObject.Serializer = serializer;
                ((IXmlSerializable)modelObject).ReadXml(reader);
                return modelObject;
            }

            if (typeof(IList).IsAssignableFrom(type))
            {
                // Arrays cannot grow, so items are collected in an ArrayList and copied into an
                // array of the element type at the end; for example, System.String[] with two Item
                // children gives a string[2].
                var list = type.IsArray ? new ArrayList() : (IList)Activator.CreateInstance(type, true);
                if (reader.IsEmptyElement)
                {
                    return type.IsArray ? ((ArrayList)list).ToArray(type.GetElementType()) : list;
                }
                var depth = reader.Depth;
                reader.Read();
                while (true)
                {
                    reader.MoveToContent();
                    if (reader.NodeType == XmlNodeType.Element && reader.Depth == depth + 1)
                    {
                        // Each item is read recursively and ends on its own end element (or its
                        // empty element), so Read then steps to the next sibling.
                        list.Add(ReadValue(reader, serializer));
                        reader.Read();
                    }
                    else if (reader.EOF || reader.Depth <= depth)
                    {
                        break;
                    }
                    else
                    {
                        reader.Read();
                    }
                }
                return type.IsArray ? ((ArrayList)list).ToArray(type.GetElementType()) : list;
            }

            // Joins the value of every node up to the end element, and stops on that end element
            // as the caller expects.
            var text = new StringBuilder();
            if (!reader.IsEmptyElement)
            {
                reader.Read();
                while (!reader.EOF && reader.NodeType != XmlNodeType.EndElement)
                {
                    text.Append(reader.Value);
                    reader.Read();
                }
            }
            if (type.IsEnum)
            {
                // Enum.Parse accepts the written member name, for example "Red", and also a
                // numeric string.
                return Enum.Parse(type, text.ToString());
            }
            // Uses the invariant culture, matching the writing side, so "1.5" reads as 1.5 under
            // any thread culture.
            return Convert.ChangeType(text.ToString(), type, CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
