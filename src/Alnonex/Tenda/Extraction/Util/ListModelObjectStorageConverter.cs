/*
 * Saves and loads a list of model objects as XML. The root is a ModelObjectList element with one
 * Item per entry, and each non-null entry is written as a child element named after its type, with
 * a type attribute and the object's own XML. Reading instantiates each entry from its type
 * attribute and gives it this converter's serializer before it reads itself. An empty Item stands
 * for a null entry, so length and order survive a round trip.
 */
namespace Alnonex.Tenda.Extraction.Util
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;

    using Alnonex.Tenda.Common.Model;

    /// <summary>
    /// T limits what is kept: entries are created from their stored type attribute and added as T.
    /// </summary>
    public class ListModelObjectStorageConverter<T> : IStorageValueConverter where T : ModelObject
    {
        public bool IsBinary { get; set; }

        public bool IsDelayed { get; set; }

        public IModelObjectSerializer Serializer { get; set; }

        public object ReadFromStorage(string path, IStreamProvider streamProvider)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path", "Path must not be null");
            }

            if (streamProvider == null)
            {
                throw new ArgumentNullException("streamProvider", "streamProvider must not be null");
            }

            using (var reader = new XmlTextReader(streamProvider.GetReadStream(path)))
            {
                reader.DtdProcessing = DtdProcessing.Prohibit;

                var data = new List<T>();
                FillList(data, reader);

                return data;
            }
        }

        private void FillList(List<T> data, XmlTextReader reader)
        {
            // Moves to the first node; ReadStartElement then skips to content, throws unless that
            // node is ModelObjectList, and steps inside.
            reader.Read();
            //Start Document
            reader.ReadStartElement("ModelObjectList");

            FillItems(data, reader);

            // Reads the closing list tag unless the input has already ended.
            if (reader.NodeType != XmlNodeType.None)
            {
                //Read End Document
                reader.ReadEndElement();
            }
        }

        private void FillItems(List<T> data, XmlTextReader reader)
        {
            if (reader.IsStartElement())
            {
                do
                {
                    // Reset for each item; stays null when the object element has no type
                    // attribute.
                    string typeString = null;

                    if (reader.IsStartElement("Item"))
                    {
                        //Read Start Item
                        reader.MoveToContent();

                        if (reader.IsEmptyElement)
                        {
                            //Empty Item holds a null entry
                            data.Add(null);
                            reader.Read();
                            // continue jumps to the while condition, so the loop goes on only if
                            // another element follows.
                            continue;
                        }

                        reader.Read();
                        //Start Object

                        if (reader.IsStartElement())
                        {
                            if (reader.MoveToAttribute("type"))
                            {
                                typeString = reader.Value;
                            }

                            // The type attribute selects the concrete type; the new object gets
                            // this converter's serializer before reading its own XML.
                            var type = ModelObject.TypeFromCache(typeString);

                            // If the created object is not a T, the cast when storing it yields
                            // null, and a null entry is added.
                            var o = (Activator.CreateInstance(type) as ModelObject);
                            o.Serializer = this.Serializer;

                            reader.MoveToContent();

                            ((IXmlSerializable)o).ReadXml(reader);

                            //Store data
                            data.Add((object)o as T);

                            //Read End Object
                            reader.Skip();

                            //Read End Item
                            reader.Skip();

                            //Read Whitespace
                            reader.Skip();
                        }
                    }
                    else
                    {
                        // Elements other than Item are skipped together with their content.
                        reader.Skip();
                    }
                }
                while (reader.IsStartElement());
            }
        }

        public string SaveToStorage(object obj, string path, IStreamProvider streamProvider, bool dontGenerateGuidButOverwrite)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path", "Path must not be null");
            }

            if (streamProvider == null)
            {
                throw new ArgumentNullException("streamProvider", "streamProvider must not be null");
            }

            // The provider returns the path it actually wrote to, which is returned to the caller.
            var stream = streamProvider.GetWriteStream(path, false, out path, !dontGenerateGuidButOverwrite);

            using (var writer = new XmlTextWriter(stream, Encoding.UTF8))
            {
                writer.Formatting = System.Xml.Formatting.Indented;

                WriteList(obj as List<T>, writer);
            }

            return path;
        }

        private void WriteList(List<T> data, XmlTextWriter writer)
        {
            //Write Start Document
            writer.WriteStartElement("ModelObjectList");

            WriteAllItems(data, writer);

            //Write End Document
            writer.WriteEndElement();
        }

        private void WriteModelObject(ModelObject mo, XmlTextWriter writer)
        {
            // A null item writes nothing, leaving an empty Item that reads back as a null entry.
            if (mo == null)
            {
                return;
            }

            mo.Serializer = this.Serializer;
            writer.WriteStartElement(mo.GetType().Name);

            //Write type
            writer.WriteAttributeString("type", mo.GetShortTypeString());

            ((IXmlSerializable)(mo)).WriteXml(writer);

            //Write End Object
            writer.WriteEndElement();
        }

        private void WriteAllItems(List<T> data, XmlTextWriter writer)
        {
            // Every list entry gets an Item element, so the stored list keeps its length and
            // order.
            for (int i = 0; i < data.Count; i++)
            {
                //Write Start Item
                writer.WriteStartElement("Item");

                WriteModelObject(data[i] as ModelObject, writer);

                //Write End Item
                writer.WriteEndElement();
            }
        }

        public bool IsExternal { get; set; }

        public string SaveToXmlWriter(object obj, XmlTextWriter writer)
        {
            WriteList(obj as List<T>, writer);

            // Nothing is stored separately, so no path is returned.
            return null;
        }

        public object ReadFromXmlReader(XmlTextReader reader)
        {
            var data = new List<T>();
            // FillList first advances one node, so the reader should sit just before the
            // ModelObjectList element.
            FillList(data, reader);

            return data;
        }

        public int VersionIntroduced
        {
            get { return 0; }
        }
    }
}
