/*
 * Tests end-to-end extraction with the Gavia library. Projects are built in code by pairing each
 * content locator with an entity type and a field of the same name. Documents are written to
 * temporary text files and analysed, and the first text of each filled field category is compared
 * with the expected value. Several tests push a project through an in-memory save and load and
 * expect the same results. Others train locators on documents tagged on their words, and check
 * that renames, removals, language removal, grouping toggles and old field names are carried
 * through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alnonex.Gavia;
using Xunit;

namespace Enterprise.Tests.GaviaExtraction
{
    public class ExtractionTests
    {
        /// <summary>
        /// One date and one amount; these are the values the date and amount format locators are
        /// expected to return.
        /// </summary>
        private const string Invoice = "ACME Supplies GmbH\nHauptstrasse 5, 10115 Berlin\n\nInvoice date 15.03.2024\nTotal amount due: 1,234.56 EUR\n";

        private static Document TextDocument(string text)
        {
            // GetTempFileName creates an empty file with a unique name, which the text then
            // overwrites; the file is left on disk.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, text);
            return Document.LoadFromTextfile(file);
        }

        // a locator of the given method, the entity type it fills and a field filled from that entity type
        internal static T AddLocator<T>(DocumentType docType, string name, T method, string subfield = null) where T : IContentLocatorMethod
        {
            // All three items share one name: the entity type takes its source from the locator of
            // that name, and the field's mapping points at the entity type of that name, so
            // analysis yields a field category named like the locator.
            docType.AddContentLocator(name).SetMethod(method);
            docType.AddEntityType(name).InitializeEntityTypeSource(name, subfield, method);
            // The first argument is the entity type name, as the rename test shows; role and value
            // stay null, unlike the role-only mapping added in a later test.
            docType.AddFieldType(name).AddFieldResultMapping(new FieldResultMapping(name, null, null));
            // The same instance is returned, so callers can keep configuring the method after it
            // has been attached.
            return method;
        }

        private static FormatLocator Format(EntityFormat format) => new FormatLocator { EntityFormat = format };

        /// <summary>
        /// The project most tests share: a date locator named Date and an amount locator named
        /// Total on the root document type.
        /// </summary>
        private static Project InvoiceProject()
        {
            var project = new Project();
            AddLocator(project.RootDocumentType, "Date", Format(EntityFormat.PredefinedDate));
            AddLocator(project.RootDocumentType, "Total", Format(EntityFormat.PredefinedAmount));
            return project;
        }

        private static Dictionary<string, string> Fields(Project project, string text)
        {
            Document document = TextDocument(text);
            project.AnalyzeDocument(document);
            // Categories without fields are dropped, so a field that found nothing has no key and
            // indexing it throws KeyNotFoundException. Only the first field's text is kept, and
            // ToDictionary throws on a repeated category name.
            return document.FieldCategories.Where(c => c.Fields.Count > 0).ToDictionary(c => c.CategoryName, c => c.Fields[0].Text);
        }

        private static Project SaveAndLoad(Project project)
        {
            var stream = new MemoryStream();
            project.Save(stream);
            var loaded = new Project();
            // Loading reads from a fresh stream over a copy of the saved bytes, which starts at
            // position zero rather than at the end where the save left the first stream.
            loaded.Load(new MemoryStream(stream.ToArray()));
            return loaded;
        }

        [Fact]
        public void AnalyzeDocument_FindsDateAndAmount_AndTheSameAfterSaveAndLoad()
        {
            Project project = InvoiceProject();
            // The language is not used for extraction; it is there to check that language keys
            // survive the round trip.
            project.AddLanguage("de", "German");
            var fields = Fields(project, Invoice);
            Assert.Equal("15.03.2024", fields["Date"]);
            Assert.Equal("1,234.56", fields["Total"]);

            Project loaded = SaveAndLoad(project);
            // The loaded project must produce the same category names with the same texts as
            // before saving.
            Assert.Equal(fields, Fields(loaded, Invoice));
            Assert.Equal(new[] { "de" }, loaded.GetLanguageKeys());
        }

        [Fact]
        public void LaterPhaseLocator_UsesMatchesOfEarlierPhase_WhateverTheLocatorOrder()
        {
            var project = new Project();
            // the compound locator comes first in the list, but runs after the format locators it is built on
            var compound = AddLocator(project.RootDocumentType, "Payment", new CompoundLocator { AllowAnySequence = true }, "FullText");
            // The date field is added before the amount field, but the sentence has the amount
            // first, so the expected match relies on AllowAnySequence.
            foreach (var (name, source) in new[] { ("Due", "Date"), ("Sum", "Total") })
            {
                CompoundLocatorField field = compound.AddField(name);
                // Each compound field takes its candidates from the matches of the named content
                // locator.
                field.Type = CompoundLocatorFieldType.ContentLocator;
                field.ContentLocatorName = source;
            }
            AddLocator(project.RootDocumentType, "Date", Format(EntityFormat.PredefinedDate));
            AddLocator(project.RootDocumentType, "Total", Format(EntityFormat.PredefinedAmount));

            // The expected text runs from the amount to the date, including the currency and the
            // word between them, and leaves out the words before and after.
            Assert.Equal("1,234.56 EUR until 15.03.2024", Fields(project, "Please pay 1,234.56 EUR until 15.03.2024 to us.\n")["Payment"]);
        }

        /// <summary>
        /// The method's model as bytes; equal byte arrays are how the theory judges a loaded method
        /// identical to the saved one.
        /// </summary>
        private static byte[] Model(IContentLocatorMethod method)
        {
            var stream = new MemoryStream();
            method.Save(stream);
            return stream.ToArray();
        }

        [Theory]
        [InlineData("FormatLocator")]
        [InlineData("CompoundLocator")]
        [InlineData("DictionaryLocator")]
        [InlineData("AddressLocator")]
        [InlineData("TrainableFieldLocator")]
        [InlineData("ParagraphLocator")]
        [InlineData("ZoneLocator")]
        [InlineData("OMRLocator")]
        public void EveryLocatorModel_SurvivesProjectSaveAndLoad(string methodName)
        {
            var project = new Project();  // registers the built-in locators
            // Each InlineData string must be a name the factory knows, and after loading,
            // MethodName must equal it again.
            IContentLocatorMethod method = MethodFactory.CreateContentLocatorMethod(methodName);
            AddLocator(project.RootDocumentType, "Locator", method);
            (method as FormatLocator)?.AddFormat(@"INV-\d{4}");
            (method as CompoundLocator)?.AddField("Number");
            (method as ParagraphLocator)?.AddTopicName("Payment");
            (method as ZoneLocator)?.AddZone("Header");
            (method as OMRLocator)?.AddZone("Express").AddLabel("Express delivery");

            // The loaded method is reached by locator name through the reloaded root document
            // type; the lines above gave five of the types non-empty content before saving.
            IContentLocatorMethod loaded = SaveAndLoad(project).RootDocumentType.GetContentLocatorByName("Locator").Method;
            Assert.Equal(methodName, loaded.MethodName);
            Assert.Equal(Model(method), Model(loaded));
        }

        // a document in which the field is tagged on its words, as a trained document has it
        private static Document Tagged(Project project, string text, string fieldName, string value)
        {
            Document document = TextDocument(text);
            // The words to tag are read from the page's paragraphs and sentences, which are there
            // only after layout analysis.
            project.RootDocumentType.RunLayoutAnalysis(document);
            List<Word> words = document.Pages[0].Paragraphs.SelectMany(p => p.Sentences).SelectMany(s => s.Words).ToList();
            var location = new EntityLocation();
            // Tagging starts at the first word the value begins with and goes on while each word
            // is contained in the value. If "INV-4711" is a single word, "Invoice" and "number"
            // are skipped, "INV-4711" is taken and "dated" ends the run.
            foreach (Word word in words.SkipWhile(w => !value.StartsWith(w.Text)).TakeWhile(w => value.Contains(w.Text)))
                location.AddTextItem(word);
            var field = new Field { Text = value };
            field.AddLocation(location);
            var category = new FieldCategory { CategoryName = fieldName };
            category.AddField(field);
            document.AddFieldCategory(category);
            return document;
        }

        [Fact]
        public void TrainedFormatLocator_FindsWhatItLearned_AlsoAfterAKnowledgeBaseRoundTrip()
        {
            var project = new Project();
            // Only the trained locator gets a threshold of 1; the imported locator below starts
            // with defaults and receives its properties from the knowledge base.
            FormatLocator trained = AddLocator(project.RootDocumentType, "Number", new FormatLocator { FrequencyThreshold = 1 });
            ContentLocator locator = project.RootDocumentType.GetContentLocatorByName("Number");
            // A document with no tagged field gives NoTrainedWords instead of an exception.
            Assert.Equal(TrainingResult.NoTrainedWords, locator.TrainLocatorMethod(new[] { TextDocument("Invoice INV-4711.\n") }, null, null));

            // Two tagged numbers with different digits; the unseen INV-1234 is expected
            // afterwards, so the learned pattern must reach beyond the two examples.
            var documents = new[] { "INV-4711", "INV-0815" }.Select(n => Tagged(project, "Invoice number " + n + " dated today.\n", "Number", n)).ToList();
            Assert.Equal(TrainingResult.Ok, locator.TrainLocatorMethod(documents, null, null));
            Assert.Equal("INV-1234", Fields(project, "Our invoice INV-1234 is due.\n")["Number"]);

            string kbFile = Path.GetTempFileName();
            // The trained method is written into a knowledge base file created with a name, a
            // number and a description.
            new KnowledgeBaseContainer("Invoice numbers", 1, "learned invoice numbers").CreateKnowledgeBase(kbFile, trained);
            var other = new Project();
            FormatLocator imported = AddLocator(other.RootDocumentType, "Number", new FormatLocator());
            var container = new KnowledgeBaseContainer(kbFile);
            // Properties and extraction patterns are loaded separately; with both, the untrained
            // locator in the other project must find INV-1234.
            container.LoadMethodProperties(imported);
            container.LoadExtractionPatterns(imported, new Dictionary<int, int>(), 1);
            Assert.Equal("FormatLocator", container.MethodName);
            Assert.Equal("INV-1234", Fields(other, "Our invoice INV-1234 is due.\n")["Number"]);
        }

        [Fact]
        public void ParagraphLocatorTraining_StopsAtTheContentClassifierLicence()
        {
            var project = new Project();
            var topics = new ParagraphLocator();
            // Unlike AddLocator, one locator feeds two entity types, each sourced from "Topics"
            // with its topic as subfield.
            project.RootDocumentType.AddContentLocator("Topics").SetMethod(topics);
            var training = new List<Document>();
            foreach (var (topic, text) in new[] { ("Payment", "Please pay the amount within thirty days to our bank account."), ("Delivery", "The goods were delivered by truck to your warehouse.") })
            {
                topics.AddTopicName(topic);
                project.RootDocumentType.AddEntityType(topic).InitializeEntityTypeSource("Topics", topic, topics);
                project.RootDocumentType.AddFieldType(topic).AddFieldResultMapping(new FieldResultMapping(topic, null, null));
                Document document = Tagged(project, text + "\n", topic, text);
                // The tagged field is tied to its topic's entity type, so each training document
                // names the topic it teaches.
                document.FieldCategories[0].Fields[0].SourceEntityType = topic;
                training.Add(document);
            }

            // ThrowsAny accepts any exception type; only the message is checked.
            var e = Assert.ThrowsAny<Exception>(() => project.RootDocumentType.GetContentLocatorByName("Topics").TrainLocatorMethod(training, null, null));
            Assert.Equal("The content classifier has no valid license.", e.Message);
            // After the refused training no topic is found, so every category is dropped and the
            // dictionary is empty.
            Assert.Empty(Fields(project, "Please transfer the amount to our bank account within thirty days.\n"));
        }

        [Fact]
        public void RenamesAndRemovals_SpreadToTheItemsThatReferToThem()
        {
            Project project = InvoiceProject();
            DocumentType docType = project.RootDocumentType;
            // Renaming the locator must update the entity type's SourceLocatorName, and renaming
            // the entity type must update the field mapping's EntityTypeName; the field type keeps
            // the name "Date".
            docType.RenameContentLocator("Date", "Dates");
            docType.RenameEntityType("Date", "InvoiceDate");
            Assert.Equal("Dates", docType.GetEntityTypeByName("InvoiceDate").SourceLocatorName);
            Assert.Equal("InvoiceDate", docType.GetFieldTypeByName("Date").FieldResultMappings.Single().EntityTypeName);

            // The mapping to the removed entity type goes, but the field type stays, so after save
            // and load only Date is filled.
            docType.RemoveEntityType("Total");
            Assert.Empty(docType.GetFieldTypeByName("Total").FieldResultMappings);
            Assert.Equal(new[] { "Date" }, Fields(SaveAndLoad(project), Invoice).Keys);
        }

        [Fact]
        public void RemovingTheDefaultLanguage_LeavesAnalysisRunning()
        {
            Project project = InvoiceProject();
            project.AddLanguage("de", "German");
            project.DefaultLanguage = "de";
            // The removed language was the default one; the date must still be extracted
            // afterwards.
            project.RemoveLanguage("de", false);
            Assert.Equal("15.03.2024", Fields(project, Invoice)["Date"]);
        }

        [Fact]
        public void GroupingTurnedOff_WhileAChildDocumentTypeInheritsTheSource()
        {
            Project project = InvoiceProject();
            // Grouping is switched on and straight off again while this added document type
            // exists, and the root type must still find the date.
            project.AddDocumentType("Credit note", null);
            EntityType date = project.RootDocumentType.GetEntityTypeByName("Date");
            date.SetIsGroupedEntityType(true);
            date.SetIsGroupedEntityType(false);
            Assert.Equal("15.03.2024", Fields(project, Invoice)["Date"]);
        }

        [Fact]
        public void OldFieldName_MovesToItsNewSubfield_BesideARoleOnlyMapping()
        {
            Project project = InvoiceProject();
            DocumentType docType = project.RootDocumentType;
            // A role-only mapping without an entity type name now sits beside the Date field's
            // entity-type mapping.
            docType.GetFieldTypeByName("Date").AddFieldResultMapping(new FieldResultMapping(null, "Roles", "Issued"));
            docType.AddFieldNameCompatibility("OldDate", "Date.Day");
            Document document = TextDocument(Invoice);
            var old = new FieldCategory { CategoryName = "OldDate" };
            old.AddField(new Field { Text = "15.03.2024" });
            document.AddFieldCategory(old);

            // The text of the old category must end up as exactly one field of Date; Single fails
            // on zero or several, so neither mapping may add a duplicate.
            docType.ResetDocument(document, preserveEntities: true);
            Assert.Equal("15.03.2024", document.FieldCategories.Single(c => c.CategoryName == "Date").Fields.Single().Text);
        }
    }
}
