using System;
using System.IO;
using Alnonex.Gavia;

namespace Enterprise.Examples
{
    // extract <document>: builds a Gavia extraction project in code (an invoice date and a total found by format
    // locators), saves it as .gproj, loads it back and prints the entities and fields it finds in the document
    // (a text file, PDF, TIFF or Gavia document XML).
    public static class ExtractExample
    {
        public static int Run(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Enterprise.Examples.exe extract <document (.txt, .pdf, .tif, .xml)>");
                return 2;
            }

            string projectFile = Path.Combine(Path.GetTempPath(), "extract-example.gproj");
            BuildProject().Save(projectFile);
            Console.WriteLine("project saved as " + projectFile);

            Project project = new Project();
            project.Load(projectFile);

            Document document = LoadDocument(args[0]);
            project.AnalyzeDocument(document);

            foreach (EntityCategory category in document.Categories)
                foreach (Entity entity in category.Entities)
                    Console.WriteLine("entity {0}: {1} ({2:0.00})", category.CategoryName, entity.Text, entity.Confidence);
            foreach (FieldCategory category in document.FieldCategories)
                foreach (Field field in category.Fields)
                    Console.WriteLine("field {0}: {1}", category.CategoryName, field.Text);
            return 0;
        }

        public static Project BuildProject()
        {
            Project project = new Project();
            DocumentType invoice = project.RootDocumentType;

            AddFormatField(invoice, "Dates", EntityFormat.PredefinedDate, "Date", "InvoiceDate");
            AddFormatField(invoice, "Amounts", EntityFormat.PredefinedAmount, "Amount", "Amounts");
            return project;
        }

        // a format locator finds the entities of one entity type, which fill one field
        static void AddFormatField(DocumentType docType, string locatorName, EntityFormat format, string entityTypeName, string fieldName)
        {
            ContentLocator locator = docType.AddContentLocator(locatorName);
            FormatLocator formatLocator = new FormatLocator();
            locator.SetMethod(formatLocator);
            formatLocator.EntityFormat = format;

            EntityType entityType = docType.AddEntityType(entityTypeName);
            entityType.InitializeEntityTypeSource(locatorName, null, formatLocator);

            FieldType fieldType = docType.AddFieldType(fieldName);
            fieldType.AddFieldResultMapping(new FieldResultMapping(entityTypeName, null, null));
        }

        static Document LoadDocument(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".pdf": return Document.LoadFromPDF(file);
                case ".tif":
                case ".tiff": return Document.LoadFromImageFile(file);
                case ".xml": return Document.LoadFromXml(file);
                default: return Document.LoadFromTextfile(file);
            }
        }
    }
}
