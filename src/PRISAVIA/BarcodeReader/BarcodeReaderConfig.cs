/*
 * Holds the settings of the barcode reading activity: page range, document level, media name, one
 * single barcode type with its target field, and a list of per-barcode selections. The
 * parameterless constructor fills in defaults, including fixed values for the older scalar
 * detection settings. The JSON constructor leaves every property at its type default, so only
 * values present in the JSON are set. ConfigurationHelper later reads BarcodeSelectionList and
 * BarcodeTypeToDetect from an instance to build its 1D and 2D work lists. The private helpers add
 * list entries or read them back through MappingData.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Alnonex.Taldetro.Barcode;
using MIVONEX.Common.DTO.Metadata;
using MIVONEX.RT.API.Activity;

namespace PRISAVIA.BarcodeReader
{
    /// <summary>
    /// The Display attributes place each property in the General Settings, Setup Barcode Types or
    /// Single Barcode Settings group, ordered by its Order value within that group.
    /// </summary>
    public class BarcodeReaderConfig : ActivityConfigBase<BarcodeReaderConfig>
    {

        #region General Settings 
        /// <summary>
        /// The enumeration keys 0, 1 and 2 match AllLevels, RootLevel and ChildLevel in
        /// DocumentClassificationLevel. No constructor sets this property, so it starts at 0,
        /// AllLevels.
        /// </summary>
        [Display(Name = "Document level",
             Description = "select docuemnt level",
             GroupName = "General Settings",
             Order = 1)]
        [InputType(InputType.Enumeration,$"[{{'Key':0, 'Value':'Root + Children'}},{{'Key':1,'Value':'Root only'}},{{'Key':2,'Value':'Children only'}}]")]
        [VariableInput(true, InputType.Enumeration)]
        public DocumentClassificationLevel DocumentClassificationLevel { get; set; }


        /// <summary>
        /// Defaults to true in the parameterless constructor; with the JSON constructor it stays
        /// false unless the JSON supplies it.
        /// </summary>
        [InputType(InputType.Boolean), Display(Name = "Ignore hidden pages", Description = "select page attribute", GroupName = "General Settings", Order = 2)]
        [VariableInput(true, InputType.Boolean)]
        public bool IgnoreHiddenPages { get; set; }


        [Display(Name = "Media name (empty for default media)",
            Description = "Enter specific reserved media name. If empty,the activity will be processed with default media.",
            GroupName = "General Settings",
            Order = 3)]
        [InputType(InputType.Text)]
        [VariableInput(true, InputType.Text)]
        public string MediaName { get; set; }

        /// <summary>
        /// Stored as text, not a number. The parameterless constructor puts "-1" here; the JSON
        /// constructor leaves null, which fails the Required attribute if the object is validated.
        /// </summary>
        [InputType(InputType.Text), Display(Name = "Start page index (-1 for all)",
            Order = 4, GroupName = "General Settings",
            Description = "Start page for the barcode detection.")]
        [Required(ErrorMessage = "Starting page is required.")]
        [VariableInput(true, InputType.Text)]
        public string StartPage { get; set; }

        [InputType(InputType.Text), Display(Name = "End page index (-1 for all)",
            Order = 5, GroupName = "General Settings",
            Description = "End page for the barcode detection.")]
        [Required(ErrorMessage = "End page is required.")]
        [VariableInput(true, InputType.Text)]
        public string EndPage { get; set; }

        #endregion

        #region Setup Barcode Types

        /// <summary>
        /// Neither constructor sets this, so it starts at BC_NONE (0). ConfigurationHelper adds a
        /// single-type selection only when the value is not BC_NONE.
        /// </summary>
        [Display(Name = "Single barcode type using default setting",
             Description = "select Barcode type",
             GroupName = "Setup Barcode Types",
             Order = 1)]
        [InputType(InputType.Enumeration, typeof(BarcodeTypeToDetect))]
        [VariableInput(true, InputType.Text)]
        public BarcodeTypeToDetect BarcodeTypeToDetect { get; set; }


        /// <summary>
        /// Copied into the FieldName of the single-type selection that ConfigurationHelper builds
        /// from BarcodeTypeToDetect.
        /// </summary>
        [Display(Name = "Save result to a field or custom value",
            Description = "Enter field name or custom value",
            GroupName = "Setup Barcode Types",
            Order = 2)]
        [InputType(InputType.Text)]
        [VariableInput(true, InputType.Text)]
        public string FieldName { get; set; }
        #endregion

        #region Single Barcode type settings

        [Display(Name = "Save full result",
            Order = 1, GroupName = "Single Barcode Settings",
            Description = "The full barcode result will be stored as barcode extension on the corresponded page.")]
        [InputType(InputType.Boolean)]
        [VariableInput(true, InputType.Boolean)]
        public bool SaveFullResult { get; set; }

        /// <summary>
        /// Created empty by the parameterless constructor. The JSON constructor does not create it,
        /// so it is null unless the JSON contains it. ConfigurationHelper calls FindAll on it, so
        /// it must be non-null by then.
        /// </summary>
        [Ignore]
        public List<BarcodeSelection> BarcodeSelectionList { get; set; }

        #region not used anymore replaced by barcode list

        [Ignore]
        public bool DynamicThreshold { get; set; }

        [Ignore]
        public int ManualTreshold { get; set; }

        [Ignore]
        public string DetectionMode { get; set; }

        [Ignore]
        public string CheckSum { get; set; }

        [Ignore]
        public bool ReportCheckSum { get; set; }

        [Ignore]
        public bool IntensiveSearch { get; set; }

        [Ignore]
        public bool Orientation0 { get; set; }

        [Ignore]
        public bool Orientation90 { get; set; }

        [Ignore]
        public bool Orientation180 { get; set; }

        [Ignore]
        public bool Orientation270 { get; set; }

        [Ignore]
        public MaxSkewAngle MaxSkewAngle { get; set; }
        #endregion

        [Ignore]
        public int LightMargin { get; set; }

        [Ignore]
        public int Percent { get; set; }

        [Ignore]
        public int ScanDistance { get; set; }

        [Ignore]
        public int ScanDistanceBarcode { get; set; }

        [Ignore]
        public int Tolerance { get; set; }

        [Ignore]
        public int MaxGap { get; set; }

        [Ignore]
        public int MinimumHeight { get; set; }

        [Ignore]
        public int MaximumHeight { get; set; }

        #region advanced settings not used anymore
        [Ignore]
        public bool AdanceSettings { get; set; }

        [Ignore]
        public int RemovePixel { get; set; }

        [Ignore]
        public int LightMargin1 { get; set; }

        [Ignore]
        public int LightMargin2 { get; set; }

        [Ignore]
        public int LightMargin3 { get; set; }

        [Ignore]
        public int ScanDistance2 { get; set; }

        [Ignore]
        public int ScanDistanceBarcode2 { get; set; }

        #endregion
        #endregion


        /// <summary>
        /// Example: a new instance covers pages "-1" to "-1", skips hidden pages, saves full
        /// results, has an empty selection list and keeps BarcodeTypeToDetect at BC_NONE.
        /// </summary>
        public BarcodeReaderConfig()
        {
            BarcodeSelectionList = new List<BarcodeSelection>();
            IgnoreHiddenPages = true;
            EndPage = "-1";
            StartPage = "-1";
            SaveFullResult = true;
            setDefaultBarcodeSettings();
        }

        /// <summary>
        /// Gives the older scalar settings fixed starting values. Of the four orientation flags
        /// only Orientation0 is on, and MaxSkewAngle gets ANGLE_8, the enum's 0 member. The
        /// detection mode and checksum are stored as the strings "BC_MULTI" and "BC_NONE", both of
        /// which appear as Type values in MappingData.DETECTIONMODES and CHECKSUMES.
        /// </summary>
        private void setDefaultBarcodeSettings()
        {
            DynamicThreshold = true;
            ManualTreshold = 160;
            DetectionMode = "BC_MULTI";
            CheckSum = "BC_NONE";
            ReportCheckSum = false;
            IntensiveSearch = false;
            Orientation0 = true;
            Orientation90 = false;
            Orientation180 = false;
            Orientation270 = false;
            MaxSkewAngle = MaxSkewAngle.ANGLE_8;
            LightMargin = 30;
            Percent = 100;
            ScanDistance = 15;
            ScanDistanceBarcode = 3;
            Tolerance = 20;
            MaxGap = 10;
            MinimumHeight = 15;
            MaximumHeight = 400;
            AdanceSettings = false;
            RemovePixel = 2;
            LightMargin1 = 30;
            LightMargin2 = 45;
            LightMargin3 = 15;
            ScanDistance2 = 1;
            ScanDistanceBarcode2 = 5;
        }

        /// <summary>
        /// Marked for Newtonsoft.Json deserialization and has an empty body, so none of the other
        /// constructor's defaults apply. Properties absent from the JSON stay false, 0 or null,
        /// including BarcodeSelectionList.
        /// </summary>
        [JsonConstructor]
        public BarcodeReaderConfig(string forJson)
        {
        }

        /// <summary>
        /// Appends one sample selection. Its BarcodeType holds the display label "Code 128", which
        /// MappingData.GetBCTypeFromLabel maps to "BC_CODE128". Its pattern matches text ending in
        /// six digits.
        /// </summary>
        private void fakeAdvancedSettings()
        {
            var singlebarsetting = new BarcodeSelection();
            singlebarsetting.BarcodeType = "Code 128";
            singlebarsetting.Pattern = "\\d{6}$";
            singlebarsetting.FieldName = "BarcodeResult1";
            singlebarsetting.ReadArea = "1/2 page horizontal upper";
            singlebarsetting.ManualSettings = false;
            singlebarsetting.Id = 0;
            singlebarsetting.IsRecordSave = true;
            BarcodeSelectionList.Add(singlebarsetting);
        }

        private void setFirstinList()
        { }

        /// <summary>
        /// Returns an empty string when the list has no entries. Otherwise it treats the first
        /// entry's BarcodeType as a display label and returns the matching type code; for example,
        /// "PDF417" gives "BC_PDF417".
        /// </summary>
        private string getFirstFromList()
        {
            if (BarcodeSelectionList.FirstOrDefault() == null)
            {
                return string.Empty;
            }
            return MappingData.GetBCTypeFromLabel(BarcodeSelectionList.FirstOrDefault().BarcodeType);
        }


    }
}
