/*
 * Runs the NOPActivity through the host on a three-page tree: one root page and one child document
 * with two pages. The checks look at the document the host writes back as JSON, which shows
 * whether the performance test marked and measured every page.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Enterprise.Tests.Activities
{
    public class NopActivityTests
    {
        private const string Document = @"{ ""pages"": [ { ""media"": ""p1.tif"" } ],
            ""childDocuments"": [ { ""pages"": [ { ""media"": ""p2.tif"" }, { ""media"": ""p3.tif"" } ] } ] }";

        /// <summary>
        /// Each call writes the three page files into a new HostRun and returns the root document
        /// as parsed JSON.
        /// </summary>
        private static JObject Run(string config)
        {
            var run = new HostRun();
            foreach (var name in new[] { "p1.tif", "p2.tif", "p3.tif" }) run.Write(name, HostRun.TinyTiff);
            return run.Run("MIVONEX.Nop.NOPActivity", config, Document);
        }

        [Fact]
        public void PerformanceTestMarksEveryPageAndMeasuresTheTree()
        {
            JObject root = Run(@"{ ""PerformanceTest"": true }");
            // The root's page comes first, then the child's two, giving the three pages the
            // activity must have touched.
            var pages = root["pages"].Concat(root["childDocuments"][0]["pages"]).ToList();
            Assert.Equal(3, pages.Count);
            foreach (var page in pages)
            {
                Assert.Equal(new[] { "CV_0", "CV_1", "CV_2", "CV_3", "CV_4" }, ((JObject)page["customValues"]).Properties().Select(p => p.Name));
                Assert.Equal("test", (string)page["extensions"]["MIVONEX.Nop.TestExtension"]["TestValue"]);
            }
            string csv = (string)root["customValues"]["PerfNOPActivityCSV"];
            // The CSV must name each document's ID in a Pages row, and the root's ID in a
            // ChildDocuments row. Rows are split on the literal [EOL] marker, and each operation
            // needs exactly one Page row per page.
            foreach (var doc in new[] { root, root["childDocuments"][0] })
                Assert.Contains("\"Document\",\"" + doc["id"] + "\",\"Pages\"", csv);
            Assert.Contains("\"Document\",\"" + root["id"] + "\",\"ChildDocuments\"", csv);
            foreach (var operation in new[] { "Get", "PageMedia", "CustomValues" })
                Assert.Equal(3, csv.Split(new[] { "[EOL]" }, System.StringSplitOptions.None).Count(l => l.StartsWith("\"Page\"") && l.Contains("\"" + operation + "\"")));
            Assert.Equal("Activity", (string)JObject.Parse((string)root["customValues"]["PerfNOPActivityJSON"])["CodeSegment"]);
            // The config leaves SaveDocInPerformanceTest out, and the CSV must then hold no Save
            // entry.
            Assert.DoesNotContain("\"Save\"", csv);
        }

        [Fact]
        public void WithoutPerformanceTestTheDocumentIsUnchanged()
        {
            // SaveDocInPerformanceTest is set, yet with PerformanceTest off neither the root nor
            // any page may gain a custom value.
            JObject root = Run(@"{ ""PerformanceTest"": false, ""SaveDocInPerformanceTest"": true }");
            Assert.Empty((JObject)root["customValues"]);
            Assert.All(root["pages"].Concat(root["childDocuments"][0]["pages"]), p => Assert.Empty((JObject)p["customValues"]));
        }
    }
}
