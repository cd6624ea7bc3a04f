/*
 * Writes two XMP metadata blocks for invoice data embedded in a PDF. ZUGFeRDSchema emits one
 * description under the "zf" prefix, holding four text values set through its properties.
 * ExtensionSchema emits a fixed PDF/A extension-schema description that declares those same four
 * properties. Both override XmpSchema.Draw and write only through the XmpWriter they are handed,
 * so the caller decides where each block goes. The element names written by one class must stay in
 * step with the property names declared by the other.
 */
using System;

using Foxit.PDF.Xmp;

namespace Alnonex.Taldetro.PDF
{
	/// <summary>
	/// Holds six plain string properties with no checks, and all of them start null. Description
	/// and About only go to BeginDescription, while the other four become element text.
	/// </summary>
	public class ZUGFeRDSchema : Foxit.PDF.Xmp.XmpSchema
	{
		private string _description;
		private string _about;
		private string _conformanceLevel;
		private string _documentFileName;
		private string _documentType;
		private string _version;
		
		public ZUGFeRDSchema() {
			;
		}

		public string Description
		{
			get { return _description;}
			set { _description = value;}
		}

		public string About
		{
			get { return _about;}
			set { _about = value;}
		}

		public string ConformanceLevel
		{
			get { return _conformanceLevel;}
			set { _conformanceLevel = value;}
		}

		public string DocumentFileName
		{
			get { return _documentFileName;}
			set { _documentFileName = value;}
		}
		
		public string DocumentType
		{
			get { return _documentType;}
			set { _documentType = value;}
		}
		
		public string Version
		{
			get { return _version;}
			set { _version = value;}
		}

		/// <summary>
		/// Writes in a fixed order: open the description, write four elements on their own lines
		/// with two tab indents, then close it. Values are inserted as given, so ConformanceLevel
		/// "BASIC" yields that element with text BASIC, and a null value concatenates as an empty
		/// string, giving an empty element.
		/// </summary>
		public override void Draw(XmpWriter xwriter) {
			// The "zf" passed here is the same prefix the element names below use and that
			// ExtensionSchema declares for these properties.
			xwriter.BeginDescription(Description, "zf", About);
			xwriter.Draw("\t\t<zf:ConformanceLevel>" + ConformanceLevel + "</zf:ConformanceLevel>\n");
			xwriter.Draw("\t\t<zf:DocumentFileName>" + DocumentFileName + "</zf:DocumentFileName>\n");
			xwriter.Draw("\t\t<zf:DocumentType>" + DocumentType + "</zf:DocumentType>\n");
			xwriter.Draw("\t\t<zf:Version>" + Version + "</zf:Version>\n");
			// Must follow the four Draw calls so every element sits inside the description opened
			// above.
			xwriter.EndDescription();
		}
	}

	public class ExtensionSchema : Foxit.PDF.Xmp.XmpSchema
	{
		public ExtensionSchema() {
			;
		}

		public override void Draw(XmpWriter xwriter) {
			// Opens the description and binds five pdfa prefixes. The lines below nest a bag with
			// one schema entry whose property sequence lists DocumentFileName, DocumentType,
			// Version and ConformanceLevel as external Text values, matching ZUGFeRDSchema's
			// element names.
			xwriter.Draw("<rdf:Description xmlns:pdfaExtension='http://www.aiim.org/pdfa/ns/extension/' xmlns:pdfaField='http://www.aiim.org/pdfa/ns/field#' xmlns:pdfaProperty='http://www.aiim.org/pdfa/ns/property#' xmlns:pdfaSchema='http://www.aiim.org/pdfa/ns/schema#' xmlns:pdfaType='http://www.aiim.org/pdfa/ns/type#' rdf:about=' '>\n");
			xwriter.Draw("\t<pdfaExtension:schemas>\n");
			xwriter.Draw("\t<rdf:Bag>\n");
			xwriter.Draw("\t<rdf:li rdf:parseType=\"Resource\">\n");
			xwriter.Draw("\t<pdfaSchema:schema>ZUGFeRD PDFA Extension Schema</pdfaSchema:schema>\n");
			xwriter.Draw("\t<pdfaSchema:namespaceURI>urn:ferd:pdfa:CrossIndustryDocument:invoice:1p0#</pdfaSchema:namespaceURI>\n");
			xwriter.Draw("\t<pdfaSchema:prefix>zf</pdfaSchema:prefix>\n");
			xwriter.Draw("\t<pdfaSchema:property>\n");
			xwriter.Draw("\t\t<rdf:Seq>\n");
			xwriter.Draw("\t\t\t<rdf:li rdf:parseType=\"Resource\">\n");
			xwriter.Draw("\t\t\t\t<pdfaProperty:name>DocumentFileName</pdfaProperty:name>\n");
			xwriter.Draw("\t\t\t\t<pdfaProperty:valueType>Text</pdfaProperty:valueType>\n");
			xwriter.Draw("\t\t\t\t<pdfaProperty:category>external</pdfaProperty:category>\n");
			xwriter.Draw("\t\t\t\t<pdfaProperty:description>name of the embedded XML invoice file</pdfaProperty:description>\n");
			xwriter.Draw("\t\t\t</rdf:li>\n");
			xwriter.Draw("\t\t\t<rdf:li rdf:parseType=\"Resource\">\n");
			xwriter.Draw("\t\t\t\t<pdfaProperty:name>DocumentType</pdfaProperty:name>\n");
			xwriter.Draw("\t\t\t\t<pdfaProperty:valueType>Text</pdfaProperty:valueType>\n");
			xwriter.Draw("\t\t\t\t<pdfaProperty:category>external</pdfaProperty:category>\n");
			xwriter.Draw("\t\t\t\t<pdfaProperty:description>INVOICE</pdfaProperty:description>\n");
			xwriter.Draw("\t\t\t</rdf:li>\n");
			xwriter.Draw("\t\t\t<rdf:li rdf:parseType=\"Resource\">\n");
			xwriter.Draw("\t\t\t\t<pdfaProperty:name>Version</pdfaProperty:name>\n");
			xwriter.Draw("\t\t\t\t<pdfaProperty:valueType>Text</pdfaProperty:valueType>\n");
			xwriter.Draw("\t\t\t\t<pdfaProperty:category>external</pdfaProperty:category>\n");
			xwriter.Draw("\t\t\t\t<pdfaProperty:description>The actual version of the ZUGFeRD data</pdfaProperty:description>\n");
			xwriter.Draw("\t\t\t</rdf:li>\n");
			xwriter.Draw("\t\t\t<rdf:li rdf:parseType=\"Resource\">\n");
			xwriter.Draw("\t\t\t\t<pdfaProperty:name>ConformanceLevel</pdfaProperty:name>\n");
			xwriter.Draw("\t\t\t\t<pdfaProperty:valueType>Text</pdfaProperty:valueType>\n");
			xwriter.Draw("\t\t\t\t<pdfaProperty:category>external</pdfaProperty:category>\n");
			xwriter.Draw("\t\t\t\t<pdfaProperty:description>The conformance level of the ZUGFeRD data</pdfaProperty:description>\n");
			xwriter.Draw("\t\t\t</rdf:li>\n");
			xwriter.Draw("\t\t</rdf:Seq>\n");
			xwriter.Draw("\t</pdfaSchema:property>\n");
			xwriter.Draw("\t</rdf:li>\n");
			xwriter.Draw("\t</rdf:Bag>\n");
			xwriter.Draw("\t</pdfaExtension:schemas>\n");
			xwriter.Draw("</rdf:Description>\n");
			xwriter.Draw("\n");
		}
	}
}
