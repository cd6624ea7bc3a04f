/*
 * Draws a page with ZXing, with a Code 128 in the upper left and a QR code in the lower right, and
 * checks three things. The activity, run through the host, stops on the missing licence file. The
 * detector, given a read area from the activity's own setting conversion, reports the QR code and
 * its box but finds no Code 128 outside its area. Engine type numbers map to configuration and
 * layer names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Alnonex.Taldetro;
using Alnonex.Taldetro.Barcode;
using Alnonex.Taldetro.ImageProcessing;
using PRISAVIA.BarcodeReader;
using Xunit;
using ZXing;
using BC_Errors = PRISAVIA.BarcodeReader.BCErrors;

namespace Enterprise.Tests.Barcode
{
    public class BarcodeTests
    {
        // drawn at 2 px per module, 80 rows / 4 px per module
        private static readonly System.Drawing.Rectangle Code128Box = new System.Drawing.Rectangle(20, 60, 2 * 123, 80);
        private static readonly System.Drawing.Rectangle QrBox = new System.Drawing.Rectangle(400, 550, 4 * 21, 4 * 21);

        /// <summary>A bitonal 600 x 800 page with a Code 128 in the upper left and a QR code in the lower right quarter.</summary>
        private static Image Page()
        {
            var page = new Image(600, 800, 200, 200, PixelFormatEnum.Gray8);
            byte[] pixels = page.GetPixels();
            for (int i = 0; i < pixels.Length; i++) pixels[i] = 255;
            foreach (var (format, text, box) in new[] { (BarcodeFormat.CODE_128, "PAGE-0001", Code128Box), (BarcodeFormat.QR_CODE, "Invoice 4711", QrBox) })
            {
                // Margin 0 leaves only the modules in the matrix, so scaling it to the box puts
                // the symbol's edges on the box's edges.
                var code = new MultiFormatWriter().encode(text, format, 0, 0, new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = 0 });
                for (int y = 0; y < box.Height; y++)
                    for (int x = 0; x < box.Width; x++)
                        if (code[x * code.Width / box.Width, y * code.Height / box.Height]) pixels[(box.Y + y) * page.Stride + box.X + x] = 0;
            }
            return ColorConversion.ConvertToBitonal(page);
        }

        [Fact]
        public void ActivityEndsInTheLicenceErrorOnAPageWithABarcode()
        {
            var run = new HostRun();
            using (var encoder = new ImageEncoder(ImageEncodingType.ImageEncodingTypeTiff))
            using (var tif = new MemoryStream())
            {
                encoder.AddFrame(Page());
                encoder.Save(tif);
                run.Write("p1.tif", tif.ToArray());
            }
            var error = Assert.ThrowsAny<Exception>(() => run.Run("PRISAVIA.BarcodeReader.BarcodeReaderActivity",
                "{ 'BarcodeSelectionList': [ { 'BarcodeType': 'BC_CODE128', 'ReadArea': 'Full page', 'FieldName': 'Number' } ] }",
                "{ 'documentTypes': [ { 'name': 'Invoice', 'fields': { 'Number': 'String' } } ], 'documentType': 'Invoice', 'pages': [ { 'media': 'p1.tif' } ] }"));
            // The message is read from the inner exception, so the licence error must arrive
            // wrapped in what the run throws. Its path ends in the x64 or x86 folder, picked by
            // pointer size.
            Assert.StartsWith("Barcode licence file is missing. File: ", error.InnerException.Message);
            Assert.EndsWith(Path.Combine(IntPtr.Size == 8 ? "x64" : "x86", "qsbc.lic"), error.InnerException.Message);
        }

        [Theory]
        [InlineData("1/2 page horizontal lower", BarcodeTypeName.BC_CODE128, null)]
        [InlineData("1/4 page lower right", BarcodeTypeName.BC_QRCode, "Invoice 4711")]
        public void DetectorReadsValueTypeAndBoxInTheReadArea(string readArea, BarcodeTypeName type, string value)
        {
            Image page = Page();
            var input = new BarcodeReaderInputParam();
            input.BarcodeTypeNames.Add(type);
            // The area comes from the activity's private static conversion, found by reflection,
            // so renaming it breaks this test. The lower half misses the Code 128 at rows 60 to
            // 139. The lower right quarter holds the QR code at 400,550.
            var area = (System.Drawing.Rectangle)typeof(BarcodeReaderActivity).GetMethod("GetRectAngleFromSetting", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { readArea, page });
            input.BC_BarcodeParamType2.iBC_StartX = area.X;
            input.BC_BarcodeParamType2.iBC_StartY = area.Y;
            input.BC_BarcodeParamType2.iBC_SizeX = area.Width;
            input.BC_BarcodeParamType2.iBC_SizeY = area.Height;

            IntPtr dib = CommonFunctions.BitmapToDib(BitmapConversion.ToBitmap(page));
            List<BarcodeReaderOutputParam> results;
            try { results = Detector.Run(dib, input, CommonFunctions.QSLicenseActive(), string.Empty); }
            finally { NativeMethods.GlobalFree(dib); }

            // The first result is a BC_NONE entry carrying the overall state. Each barcode found
            // follows it, hence one or two entries.
            Assert.Equal(BarcodeTypeName.BC_NONE, results[0].BarcodeTypeName);
            Assert.Equal(value == null ? BC_Errors.BC_NO_BARCODE : BC_Errors.BC_OK, results[0].BarcodeDetectState);
            Assert.Equal(value == null ? 1 : 2, results.Count);
            if (value == null) return;
            BarcodeReaderOutputParam barcode = results[1];
            Assert.Equal(value, barcode.BarcodeValue);
            Assert.Equal(type, barcode.BarcodeTypeName);
            Assert.Equal(0, barcode.BC_BarcodeResultType.iBC_Status);
            var box = new System.Drawing.Rectangle(barcode.BC_BarcodeResultType.iBC_StartX, barcode.BC_BarcodeResultType.iBC_StartY, barcode.BC_BarcodeResultType.iBC_SizeX, barcode.BC_BarcodeResultType.iBC_SizeY);
            var drawn = type == BarcodeTypeName.BC_QRCode ? QrBox : Code128Box;
            // The box must lie inside the drawn one and cover more than two thirds of its width
            // and height. For the 84 px QR code, that means over 56 px each way.
            Assert.True(drawn.Contains(box) && box.Width * 3 > drawn.Width * 2 && box.Height * 3 > drawn.Height * 2, box + " in " + drawn);
        }

        [Theory]
        [InlineData("BC_EAN128", BC_Types.BC_EAN128, "UCCEAN128")]
        [InlineData("BC_QRCode", BC_Types.BC_QR_CODE, "QR")]
        public void EngineTypesMapToConfigurationAndLayerNames(string configName, BC_Types engineType, string layerName)
        {
            BarcodeTypeName type = CommonFunctions.GetBarcodeTypeName((int)engineType);
            Assert.Equal(configName, type.EnumToString());
            // getBarcodeLayerBCType is a private instance method, so a new activity is built only
            // to call it through reflection.
            Assert.Equal(layerName, typeof(BarcodeReaderActivity).GetMethod("getBarcodeLayerBCType", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new BarcodeReaderActivity(), new object[] { type }));
        }
    }
}
