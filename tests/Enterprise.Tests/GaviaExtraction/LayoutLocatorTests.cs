/*
 * Tests the check box and zone locators on a form page built in memory: a 100 dpi black-and-white
 * image with a drawn box, filled when checked, and two OCR words forming the label to its right.
 * The OMR test trains on a checked and an unchecked tagged page and checks the learned label
 * position, the box width and the values read. The theory expects training of either locator to
 * stop with a layout licence exception and leave nothing extracted.
 */
using System;
using System.Collections.Generic;
using Alnonex.Gavia;
using Alnonex.Taldetro;
using Xunit;
using Document = Alnonex.Gavia.Document;
using Page = Alnonex.Gavia.Page;

namespace Enterprise.Tests.GaviaExtraction
{
    // The locators that read form pages: the check box (OMR) and zone locators
    public class LayoutLocatorTests
    {
        // a 100 dpi form page: a 30 px check box at (100,100), filled when checked, and its label "Express delivery" right of it
        private static Page FormPage(bool isChecked)
        {
            // 827 by 1169 pixels at 100 dpi is 8.27 by 11.69 inches, the A4 size.
            var image = new Image(827, 1169, 100, 100, PixelFormatEnum.BlackWhite);
            byte[] px = image.GetPixels();
            // Black clears bits, so set bits are white and filling every byte with 0xFF gives an
            // all-white page.
            for (int i = 0; i < px.Length; i++) px[i] = 0xFF;
            void Black(int x0, int y0, int w, int h)
            {
                for (int y = y0; y < y0 + h; y++)
                    for (int x = x0; x < x0 + w; x++)
                        px[y * image.Stride + (x >> 3)] &= (byte)~(0x80 >> (x & 7));
            }
            // Four 2 px edges form the 30 px box spanning 100 to 129 on both axes.
            Black(100, 100, 30, 2); Black(100, 128, 30, 2); Black(100, 100, 2, 30); Black(128, 100, 2, 30);
            // The fill covers 106 to 123, leaving 4 white pixels (102 to 105 and 124 to 127)
            // inside the border on each side.
            if (isChecked) Black(106, 106, 18, 18);

            var page = new Page { XResolution = 100, YResolution = 100, PageWidth = 827, PageHeight = 1169 };
            page.SetOCRWords(new List<OCRWord>
            {
                new OCRWord { Text = "Express", Left = 140, Top = 105, Right = 196, Bottom = 125, Baseline = 122 },
                new OCRWord { Text = "delivery", Left = 202, Top = 105, Right = 266, Bottom = 125, Baseline = 122 }
            });
            page.SetPageImage(image);
            return page;
        }

        private static Document FormDocument(bool isChecked, string taggedField = null)
        {
            var document = new Document();
            document.AddPage(FormPage(isChecked));
            if (taggedField != null)
            {
                var location = new EntityLocation();
                // The tagged zone is the drawn box: left 100, top 100, 30 by 30.
                location.SetLocationZone(100, 100, 30, 30, 0);
                // "1" marks a checked box and "0" an empty one; these are also the texts expected
                // back from extraction.
                var field = new Field { Text = isChecked ? "1" : "0" };
                field.AddLocation(location);
                var category = new FieldCategory { CategoryName = taggedField };
                category.AddField(field);
                document.AddFieldCategory(category);
            }
            return document;
        }

        private static string ExtractedField(Project project, bool isChecked)
        {
            Document document = FormDocument(isChecked);
            project.AnalyzeDocument(document);
            // Only the first category is read, and null means it holds no field.
            return document.FieldCategories[0].Fields.Count == 0 ? null : document.FieldCategories[0].Fields[0].Text;
        }

        [Fact]
        public void OMRLocator_LearnsWhereTheCheckBoxIsBesideItsLabel_AndReadsIt()
        {
            var project = new Project();
            var omr = new OMRLocator { LocatorMode = OMRLocatorMode.Labels };
            omr.AddZone("Express").AddLabel("Express delivery");
            // The subfield name matches the zone named "Express".
            ExtractionTests.AddLocator(project.RootDocumentType, "Express", omr, "Express");
            var training = new List<Document> { FormDocument(true, "Express"), FormDocument(false, "Express") };
            // Layout analysis runs on every training page before training.
            training.ForEach(project.RootDocumentType.RunLayoutAnalysis);

            Assert.Equal(TrainingResult.Ok, project.RootDocumentType.GetContentLocatorByName("Express").TrainLocatorMethod(training, null, null));
            OMRLabelDefinition label = omr.ZoneDefinitions[0].LabelDefinitions[0];
            Assert.Equal(OMRLabelPosition.Right, label.LabelPosition);
            // 30 px at 100 dpi is 0.3 inch, which is 7.62 mm; the check is to two decimals.
            Assert.Equal(7.62, label.CheckboxAreaWidth, 2);  // 30 px at 100 dpi
            Assert.Equal("1", ExtractedField(project, true));
            Assert.Equal("0", ExtractedField(project, false));
        }

        [Theory]
        [InlineData("ZoneLocator")]
        [InlineData("OMRLocator")]
        public void FormLayoutTraining_StopsAtTheLayoutClassifierLicence(string methodName)
        {
            var project = new Project();
            IContentLocatorMethod method = MethodFactory.CreateContentLocatorMethod(methodName);
            (method as ZoneLocator)?.AddZone("Express");
            if (method is OMRLocator omr) // with labels too: a refused layout licence leaves them untrained
            {
                omr.LocatorMode = OMRLocatorMode.LayoutAndLabels;
                omr.AddZone("Express").AddLabel("Express delivery");
            }
            ExtractionTests.AddLocator(project.RootDocumentType, "Express", method, "Express");
            Document training = FormDocument(true, "Express");
            project.RootDocumentType.RunLayoutAnalysis(training);

            // Train is called on the method directly, not through the content locator.
            var e = Assert.ThrowsAny<Exception>(() => method.Train(new[] { training }, null, null));
            Assert.Equal("The layout classifier has no valid license.", e.Message);
            // After the refused training, analysis of a checked page yields no field.
            Assert.Null(ExtractedField(project, true));
        }
    }
}
