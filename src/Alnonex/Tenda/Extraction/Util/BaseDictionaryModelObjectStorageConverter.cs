/*
 * Saves and loads an ordered dictionary of model objects as XML. The root is an IndexedDictionary
 * element with one KeyValuePair per entry, carrying Index and Key attributes. For a non-null
 * value, the pair holds a child element named after the object's type, with a type attribute and
 * the object's own XML. Reading creates a DictionaryType, instantiates each value from its type
 * attribute, gives it this converter's serializer and lets it read itself. The storage methods
 * wrap a stream from the provider, while the XmlWriter and XmlReader methods work inline inside a
 * larger document.
 */
namespace Alnonex.Tenda.Extraction.Util
{
    using System;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;

    using Alnonex.Tenda.Common.Model;

    /// <summary>
    /// DictionaryType must be a class with a parameterless constructor, so that reads can create an
    /// empty instance to fill.
    /// </summary>
    public class BaseDictionaryModelObjectStorageConverter<DictionaryType> : IStorageValueConverter
        where DictionaryType : class, IOrderedDictionary, new()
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
                // With DTD processing prohibited, a document that declares a DTD makes the reader
                // throw.
                reader.DtdProcessing = DtdProcessing.Prohibit;

                DictionaryType data = new DictionaryType();

                FillDataFromReader(data, reader);

                return data;
            }
        }

        private void FillDataFromReader(IOrderedDictionary data, XmlTextReader reader)
        {
            //Read Start Dictionary
            var readSecondEndElement = false;
            reader.Read();
            // IsStartElement first moves past any declaration or whitespace to the first content
            // node.
            if (reader.IsStartElement("IndexedDictionary"))
            {
                // For a non-empty dictionary the reader ends inside it; the closing
                // IndexedDictionary tag is not consumed here.
                if (!reader.IsEmptyElement)
                {
                    reader.Read();
                    //Start Key Value Pair
                    FillFields(data, reader);
                }
                else
                {
                    readSecondEndElement = true;
                    reader.Skip();
                }
            }

            // An empty dictionary followed by more input expects an end tag as the next content
            // node; ReadEndElement consumes it, throwing otherwise, before the reader moves one
            // node on.
            if (readSecondEndElement && reader.NodeType != XmlNodeType.None)
            {
                //Read End KeyValuePair
                reader.ReadEndElement();

                //Read Start Dictionary
                reader.Read();
            }
        }

        private void FillFields(IOrderedDictionary data, XmlTextReader reader)
        {
            do
            {
                string typeString = null;

                if (reader.IsStartElement("KeyValuePair"))
                {
                    // Index defaults to -1 and Key to an empty string when the attributes are
                    // missing.
                    string key = "";
                    int index = -1;

                    // An empty pair carries no value and is stored with a null value, matching how
                    // WriteSingleField writes a null entry.
                    if (reader.IsEmptyElement)
                    {
                        //Read Index
                        if (reader.MoveToAttribute("Index"))
                        {
                            index = int.Parse(reader.Value);
                        }

                        //Read Key
                        if (reader.MoveToAttribute("Key"))
                        {
                            key = reader.Value;
                        }

                        //Store data
                        data.Insert(index, key, null);

                        //Read End KeyValuePair
                        reader.Skip();
                    }
                    else
                    {
                        //Read Index
                        if (reader.MoveToAttribute("Index"))
                        {
                            index = int.Parse(reader.Value);
                        }

                        //Read Key
                        if (reader.MoveToAttribute("Key"))
                        {
                            key = reader.Value;
                        }

                        // MoveToContent returns from the last attribute to the pair element, so
                        // Read can step into its child.
                        reader.MoveToContent();

                        reader.Read();

                        //Start Object
                        if (reader.IsStartElement())
                        {
                            if (reader.MoveToAttribute("type"))
                            {
                                typeString = reader.Value;
                            }

                            // The type attribute selects the concrete ModelObject type; the new
                            // object gets this converter's serializer before reading its own XML.
                            var type = ModelObject.TypeFromCache(typeString);

                            var o = (Activator.CreateInstance(type) as ModelObject);
                            o.Serializer = this.Serializer;

                            reader.MoveToContent();

                            ((IXmlSerializable)o).ReadXml(reader);

                            //Store data
                            data.Insert(index, key, o);

                            //Read End Object
                            reader.Skip();

                            //Read End KeyValuePair
                            reader.Skip();

                            //Read Whitespace
                            reader.Skip();
                        }
                    }

                }
                else
                {
                    // Elements other than KeyValuePair are skipped with their content; the loop
                    // goes on while another start element follows.
                    reader.Skip();
                }
            }
            while (reader.IsStartElement());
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

            // The provider gives back the path it actually wrote to, which replaces path and is
            // returned to the caller.
            var stream = streamProvider.GetWriteStream(path, false, out path, !dontGenerateGuidButOverwrite);

            using (var writer = new XmlTextWriter(stream, Encoding.UTF8))
            {
                writer.Formatting = System.Xml.Formatting.Indented;

                WriteDictionaryData(obj as IOrderedDictionary, writer);
            }

            return path;
        }

        private void WriteDictionaryData(IOrderedDictionary data, XmlTextWriter writer)
        {
            //Write Start Dictionary
            writer.WriteStartElement("IndexedDictionary");

            WriteAllKeyValuePairs(data, writer);

            //Write End Dictionary
            writer.WriteEndElement();
        }

        private void WriteSingleField(ModelObject mo, XmlTextWriter writer)
        {
            // A null value writes nothing, leaving its KeyValuePair empty; otherwise the
            // serializer is handed to the object before it writes itself.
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

        private void WriteAllKeyValuePairs(IOrderedDictionary data, XmlTextWriter writer)
        {
           // Keys are cast to string, so a non-string key throws InvalidCastException; entries get
           // consecutive indexes 0, 1, 2 and so on, which the reader uses as insert positions to
           // restore the order.
           var keys = (from k in data.Keys.Cast<string>() select k).ToArray();

           for (int i = 0; i < data.Count; i++)
           {
                //Write Start KeyValuePair
                writer.WriteStartElement("KeyValuePair");
                writer.WriteAttributeString("Index", i.ToString());
                writer.WriteAttributeString("Key", keys[i]);

                WriteSingleField(data[i] as ModelObject, writer);

                //Write End KeyValuePair
                writer.WriteEndElement();
            }
        }

        public bool IsExternal { get; set; }

        public string SaveToXmlWriter(object obj, XmlTextWriter writer)
        {
            WriteDictionaryData(obj as IOrderedDictionary, writer);

            // Inline writing stores nothing separately, so there is no path to return.
            return null;
        }

        public object ReadFromXmlReader(XmlTextReader reader)
        {
            DictionaryType data = new DictionaryType();

            FillDataFromReader(data, reader);

            // A non-empty dictionary leaves the reader on its closing tag; step past it so the
            // caller continues after the dictionary.
            if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "IndexedDictionary")
            {
                //Read End Document
                reader.Read();
            }

            return data;
        }

        public int VersionIntroduced
        {
           get { return 0; }
        }
    }
}
