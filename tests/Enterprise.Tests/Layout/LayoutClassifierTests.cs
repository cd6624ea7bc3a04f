/*
 * Tests the layout classifier on two synthetic bitonal A4 forms drawn box by box. The non-public
 * work is reached by reflection through Call: training calls TrainSingleImage once per document
 * type id, then CreateThumbnailSet is built from a large thumbnail, and that set is passed to the
 * linear or tree classification. Other tests cover thumbnail matching, rotation after save and
 * load, feature highlighting, ID-card mode, forms registration of zones on a shifted page, zone
 * validation, and the public path ending in the licence error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Alnonex.Taldetro;
using Alnonex.Taldetro.Classification;
using Alnonex.Taldetro.Classification.Layout;
using Alnonex.Taldetro.ImageProcessing;
using Xunit;
using DocumentLayout = Alnonex.Taldetro.Classification.Layout.DocumentLayout;

namespace Enterprise.Tests.Layout
{
    // LayoutClassifier's public training and classification calls need a licence (placeholder salt, no key here):
    // the work behind the check is called directly, the public calls are seen to end in the licence error.
    public class LayoutClassifierTests
    {
        /// <summary>
        /// Public training and classification are expected to fail with exactly this message.
        /// </summary>
        private const string LicenceError = "The layout classifier has no valid license.";

        // A4 at 100 dpi, bitonal (set bit = white); boxes are x, y, width, height, filled unless 'outline'
        private static Image Page(int dx, int dy, params (int x, int y, int w, int h, bool outline)[] boxes)
        {
            // 8.27 x 11.69 inches at 100 dpi, so one inch is 100 pixels in every test below.
            var img = new Image(827, 1169, 100, 100, PixelFormatEnum.BlackWhite);
            byte[] px = img.GetPixels();
            for (int i = 0; i < px.Length; i++) px[i] = 0xFF;
            // Clears the bit of each pixel to make it black, most significant bit first, with
            // every box moved by dx and dy. For example x = 10 lies in byte 10 >> 3 = 1 of its
            // row, under mask 0x80 >> 2 = 0x20.
            void Fill(int x0, int y0, int w, int h)
            {
                for (int y = y0 + dy; y < y0 + dy + h; y++)
                    for (int x = x0 + dx; x < x0 + dx + w; x++)
                        px[y * img.Stride + (x >> 3)] &= (byte)~(0x80 >> (x & 7));
            }
            foreach (var b in boxes)
            {
                if (!b.outline) { Fill(b.x, b.y, b.w, b.h); continue; }
                // An outline box is four 3-pixel-wide strokes: top, bottom, left and right.
                Fill(b.x, b.y, b.w, 3); Fill(b.x, b.y + b.h - 3, b.w, 3); Fill(b.x, b.y, 3, b.h); Fill(b.x + b.w - 3, b.y, 3, b.h);
            }
            return img;
        }

        /// <summary>
        /// Draws count bars 8 pixels high, step pixels apart, with widths cycling w, w-40, w-80 so
        /// they look like ragged text lines. For example Lines(500, 80, 250, 7, 20) draws bars at y
        /// = 80 to 200, 250, 210, 170, 250... wide.
        /// </summary>
        private static IEnumerable<(int, int, int, int, bool)> Lines(int x, int y, int w, int count, int step) =>
            Enumerable.Range(0, count).Select(i => (x, y + i * step, w - (i % 3) * 40, 8, false));

        // form A: logo, address block, a table with rows, text at the bottom; form B: title, two text columns, signature box
        private static Image FormA(int dx = 0, int dy = 0) => Page(dx, dy, new[] { (60, 60, 200, 100, false), (60, 400, 700, 400, true) }
            .Concat(Lines(500, 80, 250, 7, 20)).Concat(Enumerable.Range(1, 7).Select(i => (60, 400 + i * 50, 700, 3, false)))
            .Concat(Lines(60, 900, 500, 7, 25)).ToArray());

        /// <summary>
        /// Two columns of 28 lines, each starting at y = 250 with a step of 20, so the last bars
        /// sit at y = 790, above the signature box at 950.
        /// </summary>
        private static Image FormB() => Page(0, 0, new[] { (200, 100, 430, 40, false), (450, 950, 300, 120, true) }
            .Concat(Lines(60, 250, 320, 28, 20)).Concat(Lines(440, 250, 320, 28, 20)).ToArray());

        /// <summary>
        /// offset % 2 and offset / 2 pick the x and y phase of the 2:1 downscale, so offsets 0 to 3
        /// give the four half-pixel shifts of the same page.
        /// </summary>
        private static ImageThumbnail Thumbnail(Image page, int offset = 0)
        {
            ImageThumbnail large = ImageScaling.CreateLargeThumbnailFromImage(page);
            large.Deskew();
            ImageThumbnail thumbnail = ImageScaling.DownScaleThumbnailByFactor2(large, offset % 2, offset / 2);
            thumbnail.RescaleIntensity(false);
            return thumbnail;
        }

        /// <summary>
        /// Calls a non-public instance method by name. An exception thrown inside it arrives
        /// wrapped in a TargetInvocationException.
        /// </summary>
        private static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);

        [Fact]
        public void ThumbnailsOfTheSameLayoutMatchFarBetterThanOfAnother()
        {
            var cluster = new ClusterThumbnail();
            // The cluster holds only the thumbnail of the unshifted form A.
            cluster.AddImageThumbnail(Thumbnail(FormA()), 0, 0);
            // Both variables are passed by ref to every MatchFullPage call, so a shift written by
            // one call is the starting value of the next.
            int shiftX = 0, shiftY = 0;
            // best of the thumbnails shifted by half a pixel, as the classifier compares
            double Match(Image page) => Enumerable.Range(0, 4).Max(offset => cluster.MatchFullPage(Thumbnail(page, offset),
                Alnonex.Taldetro.ImageProcessing.DocumentLayout.Form, 0.15, ref shiftX, ref shiftY, null));

            double other = Match(FormB());
            // Form A is drawn shifted 15 pixels right and 10 down, and must still score above
            // 0.95, while form B must stay below 0.2.
            double same = Match(FormA(15, 10));

            Assert.True(same > 0.95, "same layout " + same);
            Assert.True(other < 0.2, "other layout " + other);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RotatedCopyIsRecognisedWithItsRotationAfterSaveAndLoad(bool hierarchic)
        {
            var trained = new LayoutClassifier { LayoutMode = DocumentLayout.Form, HierarchicPatternMatching = hierarchic };
            Call(trained, "TrainSingleImage", 1, FormA());
            Call(trained, "TrainSingleImage", 2, FormB());
            var xml = new MemoryStream();
            var bin = new MemoryStream();
            // The model is split across an XML stream and a binary stream. Load reads fresh copies
            // so both start at position zero.
            trained.Save(xml, bin);
            var classifier = new LayoutClassifier();
            classifier.Load(new MemoryStream(xml.ToArray()), new MemoryStream(bin.ToArray()));

            // the page lies turned counterclockwise: it has to be turned clockwise to match
            ImageThumbnail large = ImageScaling.CreateLargeThumbnailFromImage(FormA(15, 10).Rotate(RotationType.Counterclockwise));
            large.Deskew();
            // The flag is true here, as in the highlighting test's "turned" set that is compared
            // with the upright one.
            object set = Call(classifier, "CreateThumbnailSet", large, true);
            // The hierarchic flag chooses tree or linear classification, so the same check covers
            // both modes.
            var result = (LayoutClassifier._LayoutClassifierResult)Call(classifier, hierarchic ? "PerformTreeClassification" : "PerformLinearClassification", set);

            ClassificationResultItem best = result.ClassificationResult.GetSortedResults().First();
            Assert.Equal(1, best.DocumentTypeId);
            Assert.True(best.Confidence > 0.9, "confidence " + best.Confidence);
            // Masking with the three rotation flags compares only the rotation part of the status,
            // which must be exactly Rotation90CW.
            Assert.Equal(ClassificationStatus.Rotation90CW, best.ClassificationStatus & (ClassificationStatus.Rotation90CW | ClassificationStatus.Rotation90CCW | ClassificationStatus.RotationUpsideDown));
        }

        [Fact]
        public void HighlightedFeaturesAreThoseOfTheBestRotationOnly()
        {
            var classifier = new LayoutClassifier { LayoutMode = DocumentLayout.Form, HierarchicPatternMatching = false, AdvancedShiftCorrection = false, SaveFeatureHighlighting = true };
            Call(classifier, "TrainSingleImage", 1, FormA());
            ImageThumbnail large = ImageScaling.CreateLargeThumbnailFromImage(FormA(15, 10));
            large.Deskew();

            // Both sets come from the same upright, shifted page and differ only in the flag, so
            // the feature count of type 1 must not change between them.
            var turned = (LayoutClassifier._LayoutClassifierResult)Call(classifier, "PerformLinearClassification", Call(classifier, "CreateThumbnailSet", large, true));
            var upright = (LayoutClassifier._LayoutClassifierResult)Call(classifier, "PerformLinearClassification", Call(classifier, "CreateThumbnailSet", large, false));

            Assert.Equal(upright.LayoutFeatures[1].Count, turned.LayoutFeatures[1].Count);
        }

        [Fact]
        public void FreshIdCardClassifierRecognisesItsFirstTrainedImage()
        {
            // ID-card mode, with no Deskew of the large thumbnail, unlike the form tests.
            var classifier = new LayoutClassifier { LayoutMode = DocumentLayout.IDCard, HierarchicPatternMatching = false };
            Call(classifier, "TrainSingleImage", 1, FormA());
            Call(classifier, "TrainSingleImage", 2, FormB());

            object set = Call(classifier, "CreateThumbnailSet", ImageScaling.CreateLargeThumbnailFromImage(FormA()), false);
            var result = (LayoutClassifier._LayoutClassifierResult)Call(classifier, "PerformLinearClassification", set);

            ClassificationResultItem best = result.ClassificationResult.GetSortedResults().First();
            Assert.Equal(1, best.DocumentTypeId);
            Assert.True(best.Confidence > 0.9, "confidence " + best.Confidence);
        }

        [Fact]
        public void TrainedZoneIsFoundAgainOnTheShiftedPage()
        {
            // The table zone is the outlined box of form A. The address zone covers its seven
            // lines at x = 500, y = 80 to 208.
            var zones = new RegistrationZones { Image = FormA(), DocTypeID = 1 };
            zones.AddZone(new ZoneRectangle(60, 400, 700, 400, "Table"));
            zones.AddZone(new ZoneRectangle(500, 80, 250, 130, "Address"));
            var classified = new ClassificationResult(1);
            // Registration looks up the zones by the document type id set here.
            classified.SetIndexedResult(1, 0.95, ClassificationStatus.HasConfidence);

            // The page is form A shifted by 15, 10. The original coordinates of each zone stay as
            // trained, and only the corrected ones move.
            FormsRegistrationFeatureHighlighting found = FormsRegistration.PerformFormsRegistration(classified, FormA(15, 10), 0.7, new List<RegistrationZones> { zones });

            var table = (FormsRegistrationFeature)found.GetFeature(0);
            var address = (FormsRegistrationFeature)found.GetFeature(1);
            Assert.Equal(new[] { 60, 400, 700, 400 }, new[] { table.OriginalLeft, table.OriginalTop, table.OriginalWidth, table.OriginalHeight });
            // The expected corrected positions are the trained ones plus the shift, within 2
            // pixels: 60+15 = 75, 400+10 = 410, 500+15 = 515, 80+10 = 90.
            Assert.InRange(table.CorrectedLeft, 73, 77);
            Assert.InRange(table.CorrectedTop, 408, 412);
            Assert.InRange(address.CorrectedLeft, 513, 517);
            Assert.InRange(address.CorrectedTop, 88, 92);
        }

        [Theory]
        [InlineData(60, 400, 700, 400, "")]
        [InlineData(60, 400, 90, 400, "The zone must be at least one inch wide.")]
        [InlineData(60, 400, 150, 150, "The zone must cover at least four square inches.")]
        [InlineData(300, 820, 400, 60, "The zone must be at least one inch high.")]
        [InlineData(560, 230, 260, 160, "The zone cannot be found again on the page: it holds too little distinctive content.")]
        public void ValidateZoneAcceptsAZoneWithContentOnly(int left, int top, int width, int height, string message)
        {
            string error;
            // ValidateZone is public, and the expected messages show it runs without the licence.
            // At 100 dpi: 90 pixels is under one inch wide, 150x150 is 2.25 square inches, 60
            // pixels is under one inch high, and 560,230 260x160 lies in the empty band between
            // the address lines and the table.
            bool valid = new LayoutClassifier().ValidateZone(FormA(), new ZoneRectangle(left, top, width, height), out error);

            Assert.Equal(message == "", valid);
            Assert.Equal(message, error);
        }

        [Fact]
        public void PublicCallsEndInTheLicenceErrorAndTheProjectKeepsTheClassifier()
        {
            var doc = new Document();
            doc.Pages.Add(new Page());
            doc.Pages[0].SetPageImage(FormA());
            // Assert.Throws needs the exact type Exception, not a subclass.
            Assert.Equal(LicenceError, Assert.Throws<Exception>(() => new LayoutClassifier().ClassifyPage(doc, 0)).Message);

            var project = new Project();
            project.AddDocumentType("Form A", null);
            project.AddClassificationModule("layout", ClassificationModuleType.SimpleClassificationModule).AddClassifier(new LayoutClassifier());
            // A feature licence with a forged key leaves the project without all licences
            // activated.
            project.AddFeatureLicense(1, "user", "company", "", "key", "forged");
            Assert.False(project.HasAllLicensesActivated());
            // ClassifyDocument does not throw. The licence error is left in the document's
            // classification result.
            project.ClassifyDocument(doc);
            Assert.StartsWith(LicenceError, doc.ClassificationResult.ErrorMessage);

            // Project.Load finds the classifier type "VisualClassifier": the program registers it before projects load
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".clsprj");
            // The classifier must survive a save to a temporary project file and a load back, and
            // the file is deleted afterwards.
            project.Save(path);
            var back = new Project();
            back.Load(path);
            File.Delete(path);
            Assert.IsType<LayoutClassifier>(back.ClassificationModules[0].Classifiers.Single());
        }
    }
}
