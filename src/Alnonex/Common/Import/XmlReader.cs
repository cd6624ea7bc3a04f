/*
 * Reads import metadata from an XML stream that is parsed once, in the constructor, into an
 * in-memory XPath document. The IDataReader methods then query that navigator. The document type
 * is the text of /Document/DocType. Fields and custom values are the children of each
 * /Document/Fields or /Document/CustomValues element, yielded lazily as name/value pairs.
 */
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Collections.Generic;

namespace Alnonex.Common.Import
{
    public class XmlReader : IDataReader
    {
        private Stream _docStream;

        private XPathNavigator _xpathNavigator;

        public XmlReader(Stream xmlDocStream)
        {
            _docStream = xmlDocStream;
            // Parsing happens here, so malformed XML throws from the constructor rather than from
            // later calls.
            _xpathNavigator = GetXpathNavigator(_docStream);
        }

        public string GetDocumentType()
        {
            return GetXpathValue(_xpathNavigator, "/Document/DocType");
        }

        public IEnumerable<PropertyData> EnumerateFields()
        {
            XPathNodeIterator fieldsNodes = _xpathNavigator.Select("/Document/Fields");
            foreach (XPathNavigator fieldsXpathNavigator in fieldsNodes)
            {
                // This selects child nodes of every type, not only elements, so a text or comment
                // child also yields an entry whose Name is empty.
                XPathNodeIterator fieldNodes = fieldsXpathNavigator.SelectChildren(System.Xml.XPath.XPathNodeType.All);

                foreach (XPathNavigator fieldNode in fieldNodes)
                {
                    // Value is the concatenated text of the node, so <Field
                    // Name="Amount">12</Field> yields Name "Amount" and Value "12".
                    yield return new PropertyData()
                    {
                        Name = fieldNode.GetAttribute("Name", ""),
                        Value = fieldNode.Value,
                    };
                }
            }
        }
        public IEnumerable<PropertyData> EnumerateCustomValues()
        {
            // Nothing here runs until the caller enumerates, because of yield.
            XPathNodeIterator customValuesNodes = _xpathNavigator.Select("/Document/CustomValues");
            foreach (XPathNavigator customValuesXpathNavigator in customValuesNodes)
            {
                XPathNodeIterator customValueNodes = customValuesXpathNavigator.SelectChildren(System.Xml.XPath.XPathNodeType.All);

                foreach (XPathNavigator customValueNode in customValueNodes)
                {
                    yield return new PropertyData()
                    {
                        Name = customValueNode.GetAttribute("Name", ""),
                        Value = customValueNode.Value,
                    };
                }
            }
        }

        internal static XPathNavigator GetXpathNavigator(Stream xmlDocStream)
        {
            // Rewinding lets an already-read stream be parsed from its start; a non-seekable
            // stream is read from its current position.
            if (xmlDocStream.CanSeek)
            {
                xmlDocStream.Seek(0, SeekOrigin.Begin);
            }
            // A DTD makes parsing throw, and no external resources are resolved.
            XmlReaderSettings settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
            XPathDocument xmlDoc;
            using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(xmlDocStream, settings))
            {
                xmlDoc = new XPathDocument(reader);
            }
            XPathNavigator xpathNavigator = xmlDoc.CreateNavigator();
            return xpathNavigator;
        }

        private static string GetXpathValue(XPathNavigator xpathNavigator, string xpath)
        {
            XPathNavigator singleNode = xpathNavigator.SelectSingleNode(xpath);

            if (singleNode == null)
            {
                // A missing element gives null, but a present empty element gives an empty string.
                return null;
            }

            return singleNode.Value;
        }
    }
}
