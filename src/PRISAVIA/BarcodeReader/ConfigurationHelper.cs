/*
 * Turns a BarcodeReaderConfig into the work lists for barcode detection and provides two logging
 * helpers. SplitConfiguration1D2D sorts the configured selections into 2D types and everything
 * else. It adds one full-page selection for the single barcode type when one is chosen, then
 * groups each side by read area so each area maps to the selections read there. SaveParam writes
 * the fields of a prepared BarcodeReaderInputParam to the activity debug log, one line each, and
 * WriteEventLog writes one message to the Windows Application event log. The enums below give the
 * numeric codes for orientations, checksums, detection modes, barcode types, skew angles, error
 * results and document levels.
 */
using Alnonex.Taldetro.Barcode;
using System.Collections.Generic;
using System.Linq;

namespace PRISAVIA.BarcodeReader
{
    static class ConfigurationHelper
    {
        /// <summary>
        /// Each configured selection goes to exactly one side, because the two predicates are exact
        /// complements over the five codes BC_CODABLOCK, BC_PDF417, BC_QRCode, BC_AZTEC and
        /// BC_DATAMATRIX, compared case-sensitively. A side that receives nothing comes back as an
        /// empty dictionary.
        /// </summary>
        public static void SplitConfiguration1D2D(BarcodeReaderConfig activityconfiguration, out Dictionary<string, List<BarcodeSelection>> brSel1DReadAreaList, out Dictionary<string, List<BarcodeSelection>> brSel2DReadAreaList)
        {
            // FindAll returns a new list, so adding the single-type selection below leaves the
            // configuration's own list unchanged.
            List<BarcodeSelection> barcodeSelectionList1D = activityconfiguration.BarcodeSelectionList.FindAll(s => s.BarcodeType != "BC_CODABLOCK" && s.BarcodeType != "BC_PDF417" &&
                s.BarcodeType != "BC_QRCode" && s.BarcodeType != "BC_AZTEC" && s.BarcodeType != "BC_DATAMATRIX").ToList();
            List<BarcodeSelection> barcodeSelectionList2D = activityconfiguration.BarcodeSelectionList.FindAll(s => s.BarcodeType == "BC_CODABLOCK" || s.BarcodeType == "BC_PDF417" ||
                s.BarcodeType == "BC_QRCode" || s.BarcodeType == "BC_AZTEC" || s.BarcodeType == "BC_DATAMATRIX").ToList();
            // BC_NONE is the default and means no single type is chosen, so only the list entries
            // are used.
            if (activityconfiguration.BarcodeTypeToDetect != BarcodeTypeToDetect.BC_NONE)
            {
                BarcodeSelection bcseletion = SingleItemToBarcodeSeletion(activityconfiguration);
                // BarcodeTypeToDetect has no QR member, so this tests the four 2D members it does
                // have. Every other value, for example BC_CODE128, joins the 1D side.
                if (activityconfiguration.BarcodeTypeToDetect == BarcodeTypeToDetect.BC_CODABLOCK || activityconfiguration.BarcodeTypeToDetect == BarcodeTypeToDetect.BC_PDF417 ||
                    activityconfiguration.BarcodeTypeToDetect == BarcodeTypeToDetect.BC_AZTEC || activityconfiguration.BarcodeTypeToDetect == BarcodeTypeToDetect.BC_DATAMATRIX)
                {
                    barcodeSelectionList2D.Add(bcseletion);
                }
                else
                {
                    barcodeSelectionList1D.Add(bcseletion);
                }
            }
            // Example: 1D entries CODE39 at "1/2 page horizontal upper" and CODE128 at "Full
            // page", plus the single item at "Full page", give two keys, with "Full page" mapping
            // to [CODE128, single item]. GroupBy keeps the first-seen key order and the item order
            // within each group. A null ReadArea makes ToDictionary throw, while the empty string
            // set by BarcodeSelection's constructor is a valid key.
            brSel1DReadAreaList = barcodeSelectionList1D.GroupBy(sel => sel.ReadArea).ToDictionary(g => g.Key, g => g.ToList());
            brSel2DReadAreaList = barcodeSelectionList2D.GroupBy(sel => sel.ReadArea).ToDictionary(g => g.Key, g => g.ToList());
        }

        /// <summary>
        /// EnumToString gives the member name, so BC_EAN13 becomes "BC_EAN13", the same form the
        /// 1D/2D filters compare against. ReadArea is the text "Full page", which is the Label, not
        /// the Type, of the first MappingData.READAREAS entry. Id is fixed at 1000, while a new
        /// BarcodeSelection starts at 0.
        /// </summary>
        private static BarcodeSelection SingleItemToBarcodeSeletion(BarcodeReaderConfig activityconfiguration)
        {
            
            return new BarcodeSelection()
            {
                BarcodeType = activityconfiguration.BarcodeTypeToDetect.EnumToString(),
                FieldName = activityconfiguration.FieldName,
                Pattern = string.Empty,
                ManualSettings = false,
                ReadArea = "Full page",
                Id = 1000
            };
        }
        /// <summary>
        /// The first line names the selection being detected. The remaining lines log the
        /// advanced-mode and type-2 parameter objects field by field, with BarcodeTypeNames joined
        /// by ", " into a single line.
        /// </summary>
        public static void SaveParam(ActivityDebugLogger debugLogger, BarcodeReaderInputParam barcodeReaderInputParam, string barcodesToDetect)
        {
            debugLogger.Log("Start BCDetection  for selection {0}:", barcodesToDetect);
            debugLogger.Log("BarcodeMaxResults {0}:", barcodeReaderInputParam.BarcodeMaxResults);
            debugLogger.Log("BarcodeTypeNames {0}:", string.Join(", ", barcodeReaderInputParam.BarcodeTypeNames.ToArray()));
            debugLogger.Log("AdvancedSearch {0}:", barcodeReaderInputParam.BC_AdvancedModeParam.AdvancedSearch);
            debugLogger.Log("DynamicThreshold {0}:", barcodeReaderInputParam.BC_AdvancedModeParam.DynamicThreshold);
            debugLogger.Log("iBC_LightMargin1 {0}:", barcodeReaderInputParam.BC_AdvancedModeParam.iBC_LightMargin1);
            debugLogger.Log("iBC_LightMargin2 {0}:", barcodeReaderInputParam.BC_AdvancedModeParam.iBC_LightMargin2);
            debugLogger.Log("iBC_LightMargin3 {0}:", barcodeReaderInputParam.BC_AdvancedModeParam.iBC_LightMargin3);
            debugLogger.Log("iBC_RemovePixel {0}:", barcodeReaderInputParam.BC_AdvancedModeParam.iBC_RemovePixel);
            debugLogger.Log("iBC_ScanDistance2 {0}:", barcodeReaderInputParam.BC_AdvancedModeParam.iBC_ScanDistance2);
            debugLogger.Log("iBC_ScanDistBarcode2 {0}:", barcodeReaderInputParam.BC_AdvancedModeParam.iBC_ScanDistBarcode2);
            debugLogger.Log("iBC_Threshold {0}:", barcodeReaderInputParam.BC_AdvancedModeParam.iBC_Threshold);
            debugLogger.Log("iBC_Checksum {0}:", barcodeReaderInputParam.BC_BarcodeParamType2.iBC_Checksum);
            debugLogger.Log("iBC_LaengeBis {0}:", barcodeReaderInputParam.BC_BarcodeParamType2.iBC_LaengeBis);
            debugLogger.Log("iBC_LaengeVon {0}:", barcodeReaderInputParam.BC_BarcodeParamType2.iBC_LaengeVon);
            debugLogger.Log("iBC_Length {0}:", barcodeReaderInputParam.BC_BarcodeParamType2.iBC_Length);
            debugLogger.Log("iBC_LightMargin {0}:", barcodeReaderInputParam.BC_BarcodeParamType2.iBC_LightMargin);
            debugLogger.Log("iBC_MaxHeight {0}:", barcodeReaderInputParam.BC_BarcodeParamType2.iBC_MaxHeight);
            debugLogger.Log("iBC_MaxNoVal {0}:", barcodeReaderInputParam.BC_BarcodeParamType2.iBC_MaxNoVal);
            debugLogger.Log("iBC_MinHeight {0}:", barcodeReaderInputParam.BC_BarcodeParamType2.iBC_MinHeight);
            debugLogger.Log("iBC_Orientation {0}:", barcodeReaderInputParam.BC_BarcodeParamType2.iBC_Orientation);
            debugLogger.Log("iBC_Percent {0}:", barcodeReaderInputParam.BC_BarcodeParamType2.iBC_Percent);
            debugLogger.Log("iBC_ReadMultiple {0}:", barcodeReaderInputParam.BC_BarcodeParamType2.iBC_ReadMultiple);
            debugLogger.Log("iBC_ScanDistance {0}:", barcodeReaderInputParam.BC_BarcodeParamType2.iBC_ScanDistance);
            debugLogger.Log("iBC_ScanDistBarcode {0}:", barcodeReaderInputParam.BC_BarcodeParamType2.iBC_ScanDistBarcode);
            debugLogger.Log("iBC_SizeX {0}:", barcodeReaderInputParam.BC_BarcodeParamType2.iBC_SizeX);
            debugLogger.Log("iBC_SizeY {0}:", barcodeReaderInputParam.BC_BarcodeParamType2.iBC_SizeY);
            debugLogger.Log("iBC_StartX {0}:", barcodeReaderInputParam.BC_BarcodeParamType2.iBC_StartX);
            debugLogger.Log("iBC_StartY {0}:", barcodeReaderInputParam.BC_BarcodeParamType2.iBC_StartY);
            debugLogger.Log("iBC_Tolerance {0}:", barcodeReaderInputParam.BC_BarcodeParamType2.iBC_Tolerance);
            debugLogger.Log("iBC_Type {0}:", barcodeReaderInputParam.BC_BarcodeParamType2.iBC_Type);
            debugLogger.Log("iBC_Type2 {0}:", barcodeReaderInputParam.BC_BarcodeParamType2.iBC_Type2);
            debugLogger.Log("UseDefaultParam {0}:", barcodeReaderInputParam.UseDefaultParam);
        }
        /// <summary>
        /// Tags the entry with the PRISAVIA-BarcodeReader source in the Application log; the using
        /// block disposes the EventLog after the single write. The entry type is Information unless
        /// a caller passes another.
        /// </summary>
        public static void WriteEventLog(string message, System.Diagnostics.EventLogEntryType type = System.Diagnostics.EventLogEntryType.Information)
        {
            using (System.Diagnostics.EventLog eventLog = new System.Diagnostics.EventLog("Application"))
            {
                eventLog.Source = "PRISAVIA-BarcodeReader";
                eventLog.WriteEntry(message, type);
            }
        }
    }

    /// <summary>
    /// Four members, a normal and an expert form for each of 1D and 2D, numbered 0 to 3 in
    /// declaration order.
    /// </summary>
    public enum InputParamArt
    {
        OneDim,
        OneDimExpert,
        TwoDim,
        TwoDimExpert
    }

    /// <summary>
    /// BC_0 through BC_90_270 are the single bits 1 to 32, so they can be combined with OR.
    /// BC_LAST_ORIENT is 48, the two bits 16 | 32. The skew values are the bits 1&lt;&lt;16 to
    /// 1&lt;&lt;19 and lie above every orientation bit, so one int can carry an orientation and a
    /// skew setting together.
    /// </summary>
    public enum Orientations
    {
        BC_0 = 1,
        BC_90 = 2,
        BC_180 = 4,
        BC_270 = 8,
        BC_0_180 = 16,
        BC_90_270 = 32,
        BC_LAST_ORIENT = 48,
        BC_SKEW_LIGHT = 65536,
        BC_SKEW_MEDIUM = 131072,
        BC_SKEW_HEAVY = 262144,
        BC_SKEW_DENSE_SEARCH = 524288
    }

    /// <summary>
    /// BC_NONE is 0 and the others are the single bits 1 to 64, so several options can be combined
    /// with OR. EnumToString returns null for such a combination, because it has no name.
    /// </summary>
    public enum CheckSum
    {
        BC_NONE = 0,
        BC_MOD10 = 1,
        BC_MOD10_EXT = 2,
        BC_EXISTENCE = 4,
        BC_MOD43 = 8,
        BC_REPORT_CHECKSUM = 16,
        BC_CODE11_C = 32,
        BC_CODE11_C_K = 64
    }

    /// <summary>
    /// The values are not consecutive (0, 1, 2, 10, 12, 14), so casting an arbitrary int to this
    /// enum can give an unnamed value.
    /// </summary>
    public enum DetectionMode
    {
        BC_ONE = 0,
        BC_MULTI = 1,
        BC_ONE_BREAK = 2,
        BC_MULTI_ONE = 10,
        BC_MULTI_MULTI = 12,
        BC_MULTI_BESTGUESS = 14
    }
    public enum BarcodeFamilyFilter
    {
        Family_2of5 = 0,
        Family_code39 = 1,
        Family_GS1 = 2,
        Family_2D = 3
    }

    /// <summary>
    /// Numbered 0 to 31 in declaration order. Every member except BC_NONE and BC_DATAMATRIX has a
    /// Type string of the same name in MappingData's four family lists, so EnumToString output
    /// lines up with those strings.
    /// </summary>
    public enum BarcodeTypeToDetect
    {
        BC_NONE = 0,
        BC_INTERLEAVED25 = 1,
        BC_INDUSTRIE25 = 2,
        BC_25_IATA = 3,
        BC_25_3MATRIX = 4,
        BC_25_3DATALOGIC = 5,
        BC_25_BCDMATRIX = 6,
        BC_25_INVERTIERT = 7,
        BC_CODE39 = 8,
        BC_CODE39EXT = 9,
        BC_CODE32 = 10,
        BC_CODE93 = 11,
        BC_CODE93EXT = 12,
        BC_CODABAR = 13,
        BC_CODE128 = 14,
        BC_DATAMATRIX = 15,
        BC_EAN128 = 16,
        BC_CODE11 = 17,
        BC_PATCHCODE = 18,
        BC_GS1_EAN13 = 19,
        BC_GS1_DATABAR = 20,
        BC_GS1_DATABAR_STACKED = 21,
        BC_GS1_DATABAR_EXP = 22,
        BC_GS1_DATABAR_EXP_STACKED = 23,
        BC_GS1_DATABAR_LIMITED = 24,
        BC_EAN13 = 25,
        BC_EAN8 = 26,
        BC_UPC_A = 27,
        BC_UPC_E = 28,
        BC_CODABLOCK = 29,
        BC_PDF417 = 30,
        BC_AZTEC = 31
    }


    /// <summary>
    /// ANGLE_8 (0) is the value setDefaultBarcodeSettings assigns.
    /// </summary>
    public enum MaxSkewAngle
    {
        ANGLE_8 = 0,
        ANGLE_21 = 1,
        ANGLE_34 = 2,
        ANGLE_46 = 3
    }

    /// <summary>
    /// 0 is success, 1 to 22 are general results, and the DM_ codes start at 256.
    /// </summary>
    public enum BCErrors
    {
        BC_OK = 0,
        BC_NO_BARCODE = 1,
        BC_RESOLUTION_LOW = 2,
        BC_NO_ENDCODE = 3,
        BC_WRONG_PARAMETERS = 4,
        BC_MORE_BARCODES = 5,
        BC_LOW_MEMORY = 6,
        BC_NO_MEMORY = 7,
        BC_INVALID_DIMENSION = 8,
        BC_INVALID_OFFSET = 9,
        BC_INVALID_FIELDSIZE = 10,
        BC_INVALID_LENGTH = 11,
        BC_EXISTS = 12,
        BC_NOT_EXIST = 13,
        BC_WRONG_VERSION = 14,
        BC_ERRORCOR_FAIL = 15,
        BC_INVALID_BMP = 16,
        BC_GUESS = 17,
        BC_GUESS_MULTI = 18,
        BC_NO_SUCH_PAGE = 19,
        BC_FOPEN_ERROR = 20,
        BC_QSBCINI_NOT_EXISTS = 21,
        BC_TOO_MANY_THREADS = 22,
        DM_ERROR_WRONG_ECC = 256,
        DM_ERROR_WRONG_CRC = 257,
        DM_ERROR_TIMEOUT = 258,
        DM_ERROR_STEP_LIMIT = 260,
        DM_ERROR_ECC_FAILED = 264,
        BC_ERROR = 2147483647 // 0x7FFFFFFF
    }

    /// <summary>
    /// AllLevels is 0, so it is the value of any unset property of this type.
    /// </summary>
    public enum DocumentClassificationLevel
    {
        AllLevels = 0,
        RootLevel = 1,
        ChildLevel = 2
    }
}
