using System;
using System.Collections.Generic;
using QSBarDll_H;
using BC_Errors = PRISAVIA.BarcodeReader.BCErrors;

namespace Alnonex.Taldetro.Barcode
{
    /// <summary>
    /// Runs the engine on a DIB. The first result is the status record of the read (type BC_NONE); one record per barcode follows.
    /// </summary>
    internal static class Detector
    {
        /// <summary>
        /// Reads the barcodes of the asked types: the linear ones together, else the first 2D type (the engine reads one 2D type at a time).
        /// The licence was checked by <see cref="BCDetection"/>.
        /// </summary>
        internal static List<BarcodeReaderOutputParam> Run(IntPtr hDib, BarcodeReaderInputParam barcodeReaderInputParam, int qsLicence, string licFile)
        {
            List<BarcodeTypeName> typeNames = barcodeReaderInputParam.BarcodeTypeNames;
            BC_BarcodeParamType2 param = barcodeReaderInputParam.BC_BarcodeParamType2;
            // If any linear type is listed, the combined linear flags are used and the 2D types
            // are not read. Otherwise the first 2D type in list order is used, or BC_NONE.
            param.iBC_Type = (int)(CommonFunctions.IsLinearBarcode(typeNames) ? CommonFunctions.Set1DBarcodeType(typeNames) : Get2DBarcodeType(typeNames));

            QSBarcodeResult[] found;
            int error = NativeMethods.QSReadBarcodes(hDib, param, barcodeReaderInputParam.BarcodeMaxResults, out found);

            BarcodeReaderOutputParam state = new BarcodeReaderOutputParam();
            state.BarcodeDetectState = (BC_Errors)error;
            state.BC_BarcodeResultType = new BC_BarcodeResultType2 { iBC_Status = error };
            (error > (int)BC_Errors.BC_NO_BARCODE ? state.ErrorMessage : state.InfoMessage).Add(CommonFunctions.GetQSErrorMessage(error));
            // The status record comes first. Codes above BC_NO_BARCODE went to ErrorMessage, the
            // others to InfoMessage.
            List<BarcodeReaderOutputParam> results = new List<BarcodeReaderOutputParam> { state };

            foreach (QSBarcodeResult barcode in found)
            {
                BC_BarcodeResultType2 dllResult = new BC_BarcodeResultType2
                {
                    szBC_Barcode = barcode.Text, iBC_Type = barcode.Type, iBC_Status = barcode.Status, iBC_Orientation = barcode.Orientation,
                    iBC_StartX = barcode.StartX, iBC_StartY = barcode.StartY, iBC_SizeX = barcode.SizeX, iBC_SizeY = barcode.SizeY,
                    sBC_2DimRes = new BC_2DimRes { hBC_2DimRes = barcode.Text2D }
                };
                BarcodeReaderOutputParam result = new BarcodeReaderOutputParam();
                result.BC_BarcodeResultType = dllResult;
                result.BarcodeTypeName = CommonFunctions.GetBarcodeTypeName(dllResult.iBC_Type);
                // SetBarcodeValue has to read the 2D result before its handle is freed below.
                // Afterwards sBC_2DimRes.hBC_2DimRes still holds the freed handle and must not be
                // read.
                result.BarcodeValue = result.SetBarcodeValue(dllResult);
                result.BarcodeDetectState = (BC_Errors)dllResult.iBC_Status;
                result.InfoMessage.Add(CommonFunctions.GetQSErrorMessage(dllResult.iBC_Status));
                if (barcode.Text2D != IntPtr.Zero)
                {
                    NativeMethods.GlobalFree(barcode.Text2D);
                }
                results.Add(result);
            }
            return results;
        }

        /// <summary>
        /// Returns the first 2D type in list order. Linear and unknown names are passed over, and a
        /// list without 2D types gives BC_NONE.
        /// </summary>
        private static BC_Types Get2DBarcodeType(List<BarcodeTypeName> typeNames)
        {
            foreach (BarcodeTypeName typeName in typeNames)
            {
                switch (typeName)
                {
                    case BarcodeTypeName.BC_PDF417: return BC_Types.BC_PDF417;
                    case BarcodeTypeName.BC_DATAMATRIX: return BC_Types.BC_DATAMATRIX;
                    case BarcodeTypeName.BC_CODABLOCK: return BC_Types.BC_CODABLOCK;
                    case BarcodeTypeName.BC_QRCode: return BC_Types.BC_QR_CODE;
                    case BarcodeTypeName.BC_AZTEC: return BC_Types.BC_AZTEC;
                }
            }
            return BC_Types.BC_NONE;
        }
    }
}
