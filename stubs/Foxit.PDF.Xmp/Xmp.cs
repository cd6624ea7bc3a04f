// Stand-in for the vendor's Foxit.PDF.Xmp (XmpSchema, XmpWriter): only the members src/Alnonex/Taldetro/PDF/XMPSchema.cs calls.
using System.Text;

namespace Foxit.PDF.Xmp
{
	/// <summary>A schema that writes its part of an XMP packet.</summary>
	public abstract class XmpSchema
	{
		public abstract void Draw(XmpWriter xwriter);
	}

	/// <summary>Collects the rdf:Description elements of an XMP packet.</summary>
	public class XmpWriter
	{
		private readonly StringBuilder _xmp = new StringBuilder();

		public void BeginDescription(string namespaceUri, string prefix, string about)
		{
			_xmp.Append("<rdf:Description rdf:about='" + about + "' xmlns:" + prefix + "='" + namespaceUri + "'>\n");
		}

		public void Draw(string text)
		{
			_xmp.Append(text);
		}

		public void EndDescription()
		{
			_xmp.Append("</rdf:Description>\n");
		}
	}
}
