using System;
using System.Collections.Generic;
using BC_Errors = PRISAVIA.BarcodeReader.BCErrors;

namespace Alnonex.Taldetro.Barcode
{
    /// <summary>
    /// Holds the result of one barcode read. The constructor leaves ByteValue null and sets the
    /// type to BC_NONE.
    /// </summary>
    public class BarcodeReaderOutputParam
    {
        #region Constructor

        public BarcodeReaderOutputParam()
        {
            new BC_BarcodeResultType2();
            BarcodeValue = String.Empty;
            ErrorMessage = new List<string>();
            InfoMessage = new List<string>();
            BarcodeTypeName = BarcodeTypeName.BC_NONE;
        }

        #endregion

        #region Prop

        /// <summary>
        /// Gets or sets the BC_BarcodeResultType2 (was dekodierten Barcode).
        /// </summary>
        /// <value>
        /// The BC_BarcodeResultType2.
        /// </value>
        public BC_BarcodeResultType2 BC_BarcodeResultType { get; set; }

        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        /// <value>
        /// The error message.
        /// </value>
        public List<String> ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the info message.
        /// </summary>
        /// <value>
        /// The info message.
        /// </value>
        public List<String> InfoMessage { get; set; }

        /// <summary>
        /// Gets or sets the barcode value.
        /// </summary>
        /// <value>
        /// The barcode value.
        /// </value>
        public String BarcodeValue { get; set; }

        /// <summary>
        /// Gets or sets the ByteValue.
        /// </summary>
        /// <value>
        /// The ByteValue.
        /// </value>
        public byte[] ByteValue { get; set; }

        /// <summary>
        /// Gets or sets the BC_Errors.
        /// </summary>
        /// <value>
        /// The BC_Errors.
        /// </value>
        public BC_Errors BarcodeDetectState { get; set; }

        /// <summary>
        /// Gets or sets the barcode type.
        /// </summary>
        /// <value>
        /// The barcode type.
        /// </value>
        public BarcodeTypeName BarcodeTypeName { get; set; }

        #endregion

        #region Functions

        /// <summary>
        /// Returns the text of a read: szBC_Barcode for linear types, or the text behind the global
        /// handle for the four 2D types.
        /// </summary>
        internal string SetBarcodeValue(BC_BarcodeResultType2 dllResult2)
        {
            string ReVal = dllResult2.szBC_Barcode;

            // These are the same bits as in BC_Types. They are compared for equality, so iBC_Type
            // must hold a single type bit.
            const int BC_TYP_AZTEC = 0x08000000;
            const int BC_TYP_QR_CODE = 0x04000000;
            const int BC_TYP_DATAMATRIX = 0x1000;
            const int BC_TYP_PDF417 = 0x100;

            if (dllResult2.iBC_Type == BC_TYP_PDF417 ||
            dllResult2.iBC_Type == BC_TYP_DATAMATRIX ||
            dllResult2.iBC_Type == BC_TYP_QR_CODE ||
            dllResult2.iBC_Type == BC_TYP_AZTEC)
            {
                // The handle is locked only while the ANSI text is copied. A zero pointer from the
                // lock makes PtrToStringAnsi return null.
                IntPtr buffer = NativeMethods.GlobalLock(dllResult2.sBC_2DimRes.hBC_2DimRes);
                ReVal = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(buffer);
                NativeMethods.GlobalUnlock(buffer);
            }

            return ReVal;
        }

        #endregion

    }
}
//##################################################################################################
//###########################     EOF BarcodeReaderOutputParam.cs       ############################
//##################################################################################################
