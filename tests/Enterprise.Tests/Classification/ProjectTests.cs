/*
 * Tests the classification project itself. It checks that types, modules, thresholds, the default
 * type, integration properties and page sequence rules survive a save and load. It checks how page
 * sequence rules fill in unclassified pages, and that merged type ids do not collide with new
 * ones. It checks the precision, recall, F1 and rejection figures of the result matrix and the
 * refusal of a license file that does not verify. Final builds the one-item classification results
 * these tests put on pages and documents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Alnonex.Taldetro.Classification;
using Xunit;

namespace Enterprise.Tests.Classification
{
    public class ProjectTests
    {
        [Fact]
        public void ProjectWithThreeTypesKeepsTypesModulesAndSettingsThroughSaveAndLoad()
        {
            var project = new Project();
            DocumentType mail = project.AddDocumentType("Mail", null);
            project.AddDocumentType("Invoice", mail);
            project.AddDocumentType("Contract", null);
            IClassificationModule content = project.AddClassificationModule("content", ClassificationModuleType.SimpleClassificationModule);
            content.AbsoluteThreshold = 0.6;
            content.RelativeThreshold = 0.1;
            project.AddClassificationModule("merged", ClassificationModuleType.ParallelClassificationModule);
            // Contract, a top-level type, becomes the fallback result.
            project.DefaultClassificationResult = project.GetDocumentTypeByName("Contract").DocTypeID;
            project.ContentStartPagesToClassify = 2;
            // Integration properties are given as JSON. After the round trip they are compared
            // only through ExportIntegrationProperties.
            project.ImportIntegrationProperties("{\"ProjectProperties\":[{\"PropertyID\":\"Export\",\"InputType\":\"Boolean\"}]}");
            var rule = new PageSequenceRule { ReplacementValue = 2 };
            rule.SetPreviousPageValues(new[] { 2 });
            project.PageSequenceValidation.AddPageSequenceRule(rule);
            string path = Path.Combine(ClsFiles.NewDir(), "project.clsprj");
            project.Save(path);

            var back = new Project();
            back.Load(path);

            // DocumentTypes lists only top-level types: Invoice sits under Mail and is missing
            // here. TotalDocumentTypeCount below still counts it, which gives 3.
            Assert.Equal(new[] { "Contract", "Mail" }, back.DocumentTypes.Select(d => d.Name).OrderBy(n => n));
            Assert.Equal(3, back.TotalDocumentTypeCount);
            Assert.Equal("Mail", back.GetDocumentTypeByName("Invoice").Parent.Name);
            Assert.Equal(new[] { "content", "merged" }, back.ClassificationModules.Select(m => m.Name));
            // The second module must come back as its parallel class and not as a plain module.
            Assert.IsType<ParallelClassificationModule>(back.ClassificationModules[1]);
            Assert.Equal(0.6, back.ClassificationModules[0].AbsoluteThreshold);
            Assert.Equal(0.1, back.ClassificationModules[0].RelativeThreshold);
            Assert.Equal(project.DefaultClassificationResult, back.DefaultClassificationResult);
            Assert.Equal(2, back.ContentStartPagesToClassify);
            Assert.Equal(project.ExportIntegrationProperties(), back.ExportIntegrationProperties());
            Assert.Equal(2, back.PageSequenceValidation.PageSequenceRules.Single().PreviousPageValues.Single());
        }

        /// <summary>
        /// Builds a result whose single item is both confident and final, as a page or document
        /// would hold after classification.
        /// </summary>
        private static ClassificationResult Final(int docTypeId, double confidence)
        {
            var result = new ClassificationResult(3);
            result.SetIndexedResult(docTypeId, confidence, ClassificationStatus.HasConfidence | ClassificationStatus.IsFinalResult);
            return result;
        }

        [Fact]
        public void PageSequenceRuleGivesAnUnclassifiedPageTheTypeOfItsNeighbours()
        {
            var project = new Project();
            int a = project.AddDocumentType("A", null).DocTypeID;
            project.AddDocumentType("B", null);
            var rule = new PageSequenceRule { CurrentPageValue = 0, ReplacementValue = a };
            // The rule fires for a page with value 0, meaning no result, whose previous and
            // following pages are both type a.
            rule.SetPreviousPageValues(new[] { a });
            rule.SetFollowingPageValues(new[] { a });
            project.PageSequenceValidation.AddPageSequenceRule(rule);
            var doc = new Document();
            for (int i = 0; i < 4; i++)
                doc.Pages.Add(new Page());
            // Only pages 0 and 2 have results. Page 1 lies between two type-a pages and meets the
            // rule.
            doc.Pages[0].DocumentClassificationResult = Final(a, 0.9);
            doc.Pages[2].DocumentClassificationResult = Final(a, 0.8);

            project.PageSequenceValidation.ValidatePages(doc);

            ClassificationResultItem replaced = doc.Pages[1].DocumentClassificationResult.GetFinalResult();
            Assert.Equal(a, replaced.DocumentTypeId);
            Assert.True(replaced.ClassificationStatus.HasFlag(ClassificationStatus.PageIsPageSequenceReplacement));
            Assert.Equal("A", doc.Pages[1].ClassifiedDocumentType);
            Assert.Null(doc.Pages[3].DocumentClassificationResult); // last page has no following page
        }

        [Fact]
        public void PageSequenceRuleWithOptionalPagesUpToTheDocumentStartAndEndAppliesToASinglePage()
        {
            var project = new Project();
            int a = project.AddDocumentType("A", null).DocTypeID;
            var rule = new PageSequenceRule { CurrentPageValue = 0, ReplacementValue = a };
            // DocumentStart and DocumentEnd, combined with zero-or-more-pages entries, let the
            // rule match a page that has no neighbours at all.
            rule.SetPreviousPageValues(new[] { (int)PageClassificationValue.DocumentStart, (int)PageClassificationValue.AnyResultZeroOrMorePages });
            rule.SetFollowingPageValues(new[] { (int)PageClassificationValue.AnyResultZeroOrMorePages, (int)PageClassificationValue.DocumentEnd });
            project.PageSequenceValidation.AddPageSequenceRule(rule);
            var doc = new Document();
            doc.Pages.Add(new Page());

            project.PageSequenceValidation.ValidatePages(doc);

            Assert.Equal("A", doc.Pages[0].ClassifiedDocumentType);
        }

        [Fact]
        public void DocumentTypeAddedAfterMergedTypesGetsAFreshId()
        {
            var project = new Project();
            project.AddDocumentType("A", null);
            // Merging adds B with the fixed id 2 next to A's id 1.
            project.MergeDocumentTypesFromDictionary(new Dictionary<string, int> { { "B", 2 } }, false);

            DocumentType c = project.AddDocumentType("C", null);

            // A new type must get an id above every id in use, here 3. Reusing 2 would collide
            // with B.
            Assert.Equal(3, c.DocTypeID);
            Assert.Equal(3, project.TotalDocumentTypeCount);
        }

        [Fact]
        public void ResultMatrixCountsFinalResults()
        {
            var set = new DocumentSet();
            // assigned -> classified: 1->1, 1->1, 1->2, 2->2, 2->unclassified
            foreach (var (assigned, classified) in new[] { (1, 1), (1, 1), (1, 2), (2, 2), (2, 0) })
            {
                // Only confident documents with a final result count as classified. The last
                // document gets no result and counts as rejected.
                var doc = new Document { AssignedDocumentTypeId = assigned, IsConfidentClassification = true };
                if (classified > 0)
                    doc.ClassificationResult = Final(classified, 0.9);
                set.AddDocument(doc);
            }

            var matrix = new ClassificationResultMatrix(2);
            matrix.CalculateResult(set);

            Assert.Equal(3.0 / 4, matrix.TotalPrecision, 6);
            Assert.Equal(3.0 / 5, matrix.TotalRecall, 6);
            Assert.Equal(2 * 0.75 * 0.6 / 1.35, matrix.TotalF1Score, 6);
            Assert.Equal(1.0 / 5, matrix.TotalRejected, 6);
            Assert.Equal(2.0 / 3, matrix.GetRecall(1), 6);
        }

        [Fact]
        public void ForgedEndUserLicenseFileIsRefused()
        {
            string folder = Path.GetDirectoryName(typeof(Project).Assembly.Location);
            // The file is written into the library's own folder, where the project looks for
            // end-user licenses. The finally block deletes it again so later tests do not see it.
            string file = Path.Combine(folder, "EndUserLicense-forged.lic");
            string fields = "Partner : cs1 : Someone : 2999-01-01:2.1:not the salt";
            // Checksum2 is a SHA-1 hex string that the test computes itself over its own field
            // string. Activation is expected to reject the file.
            string hash = string.Concat(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(fields)).Select(b => b.ToString("x2")));
            File.WriteAllText(file, "<License><PartnerName>Partner</PartnerName><EndUserName>Someone</EndUserName><SoftwareVersion>2.1</SoftwareVersion>"
                + "<ExpirationDate>2999-01-01</ExpirationDate><Checksum1>cs1</Checksum1><Checksum2>" + hash + "</Checksum2></License>");
            try
            {
                var project = new Project();
                Assert.False(project.ActivateEndUserLicense("Partner", "cs1"));
                DateTime expiry;
                // The project still reports an expiration date, but as DateTime.MinValue and not
                // the date written in the file.
                Assert.True(project.HasLicenseExpirationDate(out expiry));
                Assert.Equal(DateTime.MinValue, expiry);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
