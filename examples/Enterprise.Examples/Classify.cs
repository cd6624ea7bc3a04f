using System;
using System.IO;
using System.Linq;
using Alnonex.Taldetro.Classification;
using Alnonex.Taldetro.Classification.Content;

namespace Enterprise.Examples
{
    // classify <training folder> <document>...: reads the training folder (one subfolder per document type, text or PDF
    // documents) into a document set, builds a classification project with a content classifier, trains it, saves the
    // project, loads it back and prints the document type and confidence of each given document. The content classifier
    // runs under feature licence 2, for which no key is in the tree: training ends in its licence error, which is printed.
    public static class ClassifyExample
    {
        public static int Run(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Enterprise.Examples.exe classify <training folder> <document (.txt, .pdf)>...");
                return 2;
            }

            Project project = new Project();
            IClassificationModule module = project.AddClassificationModule("Content", ClassificationModuleType.SimpleClassificationModule);
            module.AbsoluteThreshold = 0.3;
            module.RelativeThreshold = 0.1;
            module.AddClassifier(new ContentClassifier());

            DocumentSet trainingSet = new DocumentSet();
            foreach (string folder in Directory.GetDirectories(args[0]).OrderBy(f => f))
            {
                DocumentType docType = project.AddDocumentType(Path.GetFileName(folder), null);
                string[] files = Directory.GetFiles(folder).OrderBy(f => f).ToArray();
                foreach (string file in files)
                {
                    Document doc = LoadDocument(file);
                    doc.AssignedDocumentTypeId = docType.DocTypeID;
                    trainingSet.AddDocument(doc);
                }
                Console.WriteLine("training {0}: {1} documents", docType.Name, files.Length);
            }
            try
            {
                project.TrainClassification(trainingSet);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("training failed: " + e.Message);
                return 1;
            }

            string projectFile = Path.Combine(Path.GetTempPath(), "classify-example.clsprj");
            project.Save(projectFile);
            Console.WriteLine("project saved as " + projectFile);
            Project loaded = new Project();
            loaded.Load(projectFile);

            foreach (string file in args.Skip(1))
            {
                Document doc = LoadDocument(file);
                loaded.ClassifyDocument(doc);
                ClassificationResult result = doc.ClassificationResult;
                if (result != null && result.ErrorMessage != null)
                {
                    Console.WriteLine("{0}: error {1}", Path.GetFileName(file), result.ErrorMessage);
                    continue;
                }
                double confidence = result == null ? 0 : result.GetSortedResults().Select(r => r.Confidence).DefaultIfEmpty(0).Max();
                Console.WriteLine("{0}: {1} ({2:0.00})", Path.GetFileName(file),
                    doc.IsConfidentClassification ? doc.ClassifiedDocumentType : "unclassified", confidence);
            }
            return 0;
        }

        static Document LoadDocument(string file)
        {
            return Path.GetExtension(file).ToLowerInvariant() == ".pdf" ? Document.LoadFromPDF(file) : Document.LoadFromTextfile(file);
        }
    }
}
