using System.Collections.Generic;

namespace Alnonex.Taldetro.Barcode
{
    /// <summary>
    /// Holds the inputs for one barcode read, with usable defaults set by the constructor.
    /// </summary>
    public class BarcodeReaderInputParam
    {
        #region Constructor

        public BarcodeReaderInputParam()
        {
            // The parameter structures and the type list start non-null, so callers can fill them
            // without creating them first.
            BC_BarcodeParamType2 = new BC_BarcodeParamType2();
            BC_AdvancedModeParam = new BC_AdvancedModeParam();
            BarcodeTypeNames = new List<BarcodeTypeName>();
            // At most 20 results unless the caller changes it.
            BarcodeMaxResults = 20;
            // Defaults to true, so a new instance asks for the default parameters.
            UseDefaultParam = true;
        }

        #endregion

        #region Prop

        /// <summary>
        /// Gets or sets the BC_ADVANCEDMODE parameter structure.
        /// </summary>       
        /// <value>
        /// The BC_ADVANCEDMODE parameter structure.
        /// </value>
        public BC_AdvancedModeParam BC_AdvancedModeParam { get; set; }

        /// <summary>
        /// Gets or sets the BC_BarcodeParamType2 parameter structure.
        /// </summary>      
        /// <value>
        /// The BC_BarcodeParamType2 parameter.
        /// </value>
        public BC_BarcodeParamType2 BC_BarcodeParamType2 { get; set; }

        /// <summary>
        /// Gets or sets the barcode type names.
        /// </summary>
        /// <value>
        /// The barcode type names.
        /// </value>
        public List<BarcodeTypeName> BarcodeTypeNames { get; set; }

        /// <summary>
        /// Gets or sets the BarcodeMaxResults.
        /// </summary>
        /// <value>
        /// The BarcodeMaxResults.
        /// </value>
        public int BarcodeMaxResults { get; set; }

        /// <summary>
        /// Gets or sets the UseDefaultParam.
        /// </summary>
        /// <value>
        /// The UseDefaultParam.
        /// </value>
        public bool UseDefaultParam { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Determines whether a 2D barcode type is requested.
        /// </summary>
        /// <returns></returns>
        public bool Has2DBarcode()
        {
            // Reads the current BarcodeTypeNames list, so the answer follows any later changes to
            // it.
            return CommonFunctions.Set2DBarcodeType(BarcodeTypeNames);
        }

        #endregion
    }
}
