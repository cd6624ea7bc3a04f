/*
 * Reads a JSON property file eagerly in the constructor and serves its document type, index fields
 * and custom values as name/value pairs. Expected shape, for example:
 * {"DocType":"Invoice","Fields":[{"Field":"Number","Value":"42"}],"CustomValues":[{"CustomValue":"Source","Value":"Scan"}]}
 * gives type Invoice, one field Number=42 and one custom value Source=Scan.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Alnonex.Common.Import
{
    public class JsonReader : IDataReader
    {
        Stream _docStream;
        JsonDocument _deserializedJson;
        public JsonReader(Stream jsonDocStream)
        {
            _docStream  = jsonDocStream;
            _deserializedJson = DeserializeFromStream(_docStream);
        }

        public IEnumerable<PropertyData> EnumerateCustomValues()
        {
            // A missing CustomValues array yields an empty sequence instead of throwing; Fields
            // below is handled the same way.
            if (_deserializedJson.CustomValues == null)
            {
                yield break;
            }

            foreach (var customValue in _deserializedJson.CustomValues)
            {
                yield return new PropertyData { Name = customValue.CustomValue, Value = customValue.Value };
            }
        }

        public IEnumerable<PropertyData> EnumerateFields()
        {
            if (_deserializedJson.Fields == null)
            {
                yield break;
            }

            foreach (var field in _deserializedJson.Fields)
            {
                yield return new PropertyData { Name = field.Field, Value = field.Value };
            }
        }

        /// <summary>
        /// Null when the JSON has no DocType, which DocumentFactory treats as no override.
        /// </summary>
        public string GetDocumentType()
        {
            return _deserializedJson.DocType;
        }

        public JsonDocument DeserializeFromStream(Stream stream)
        {
            StreamReader sr = null;
            JsonSerializer serializer = new JsonSerializer();
            try
            {
                sr = new StreamReader(stream);
                // Clearing sr hands it to the JsonTextReader, whose disposal closes the
                // StreamReader and with it the caller's stream; the finally block disposes sr only
                // if the JsonTextReader constructor failed.
                using (JsonTextReader reader = new JsonTextReader(sr))
                {
                    sr = null;
                    return serializer.Deserialize<JsonDocument>(reader);
                }
            }
            finally
            {
                if (sr != null)
                {
                    sr.Dispose();
                }
            }
        }
    }

    public class JsonDocument
    {
        public string DocType { get; set; }
        public IList<Fields> Fields { get; set; }
        public IList<CustomValues> CustomValues { get; set; }
    }

    public class Fields
    {
        public string Field;
        public string Value;
    }

    public class CustomValues
    {
        public string CustomValue;

        public string Value;

    }
}
