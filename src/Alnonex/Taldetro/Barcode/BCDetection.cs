/*
 * Runs barcode detection on an image given as a file path, a memory stream or an Image. The first
 * construction finds _loader null and creates the engine loader, which loads the native library
 * and sets the licence file path. It then stores the licence status in static fields that every
 * later instance reuses. Each StartDetection overload turns its input into a Bitmap and copies it
 * into a global-memory DIB through CommonFunctions.BitmapToDib. It passes that handle, with the
 * cached licence values, to Detector.Run and frees the handle in a finally block, even when the
 * run throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
namespace Alnonex.Taldetro.Barcode
{
    public class BCDetection
    {

        #region Feld

        /// <summary>
        /// Shared by all instances. If BCEngineLoader's constructor throws, the assignment never
        /// happens and this stays null, so the next construction tries the load again.
        /// </summary>
        private static BCEngineLoader _loader = null;
        /// <summary>
        /// Licence status from CommonFunctions.QSLicenseActive. It is -1 until the first successful
        /// loader creation sets it.
        /// </summary>
        private static int _qsLicence = -1;
        /// <summary>
        /// Licence file path passed on to Detector.Run. It stays empty when no licence file was
        /// found beside the DLL at first construction.
        /// </summary>
        private static string _qsLicenceFile = String.Empty;
        private string _Fielname;

        #endregion

        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="BCDetection"/> class.
        /// </summary>
        public BCDetection()
        {
            if (_loader == null)
            {
                _loader = new BCEngineLoader();
                //QSLicence Überprüfen.... 

                if (File.Exists(_loader.QslicFile))
                {
                    // A licence file beside the DLL is activated and its path is kept; otherwise
                    // the licence is activated without a file.
                    _qsLicence = CommonFunctions.QSLicenseActive(_loader.QslicFile);
                    _qsLicenceFile = _loader.QslicFile;
                }
                else
                {
                    _qsLicence = CommonFunctions.QSLicenseActive();
                }

            }
            // Checked on every construction, not only the first. The status is never re-read once
            // the loader exists, so a cached value such as 3 (bit 0 set) throws each time, while 2
            // passes each time.
            if ((_qsLicence & 0x1) == 0x1)
            {
                throw new Exception("Barcode licence file is missing. File: " + _loader.QslicFile);
            }
        }

        #endregion

        #region Methodes

        /// <summary>
        /// starter method.
        /// Starts the detection.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <param name="barcodeReaderInputParam">The barcode reader input parameter.</param>
        /// <returns></returns>
        public List<BarcodeReaderOutputParam> StartDetection(string filename, BarcodeReaderInputParam barcodeReaderInputParam)
        {
            List<BarcodeReaderOutputParam> dllResults = null;
            IntPtr memoryPointer = IntPtr.Zero;
            try
            {
                _Fielname = filename;
                
                // The Bitmap can be disposed right after conversion because BitmapToDib copies
                // header, palette and pixels into its own global block. That conversion also flips
                // this Bitmap in place.
                using (System.Drawing.Bitmap mBitmap = new System.Drawing.Bitmap(_Fielname))
                {
                    memoryPointer = CommonFunctions.BitmapToDib(mBitmap);
                }
                
                dllResults = Detector.Run(memoryPointer, barcodeReaderInputParam, _qsLicence, _qsLicenceFile);
            }
            finally
            {
                // BitmapToDib returns IntPtr.Zero when allocation or locking fails, so only a real
                // handle is passed to GlobalFree.
                if (memoryPointer != IntPtr.Zero)
                {
                    NativeMethods.GlobalFree(memoryPointer);
                }
            }

            return dllResults;
        }
        /// <summary>
        /// starter method.
        /// Starts the detection.
        /// </summary>
        /// <param name="memoryStream">The memoryStream.</param>
        /// <param name="barcodeReaderInputParam">The barcode reader input parameter.</param>
        /// <returns></returns>
        public List<BarcodeReaderOutputParam> StartDetection(MemoryStream memoryStream, BarcodeReaderInputParam barcodeReaderInputParam)
        {
            List<BarcodeReaderOutputParam> dllResults = null;
            IntPtr memoryPointer = IntPtr.Zero;
            try
            {
                // GDI+ reads from the stream while the Bitmap is alive, so the stream must stay
                // open until this using block ends.
                using (System.Drawing.Bitmap bitmapClone = new System.Drawing.Bitmap(memoryStream))
                {
                    memoryPointer = CommonFunctions.BitmapToDib(bitmapClone);
                }
                
                dllResults = Detector.Run(memoryPointer, barcodeReaderInputParam, _qsLicence, _qsLicenceFile);
            }
            finally
            {
                if ( memoryPointer != IntPtr.Zero)
                {
                    NativeMethods.GlobalFree(memoryPointer);
                }
            }

            return dllResults;
        }
        /// <summary>
        /// starter method.
        /// Starts the detection.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="barcodeReaderInputParam">The barcode reader input parameter.</param>
        /// <returns></returns>
        public List<BarcodeReaderOutputParam> StartDetection(Image image, BarcodeReaderInputParam barcodeReaderInputParam)
        {
            List<BarcodeReaderOutputParam> dllResults = null;
            IntPtr memoryPointer = IntPtr.Zero;
            try
            {
                using (System.Drawing.Bitmap bitmap = BitmapConversion.ToBitmap(image))
                {
                    memoryPointer = CommonFunctions.BitmapToDib(bitmap);
                }
                dllResults = Detector.Run(memoryPointer, barcodeReaderInputParam, _qsLicence, _qsLicenceFile);
            }
            finally
            {
                if (memoryPointer != IntPtr.Zero)
                {
                    NativeMethods.GlobalFree(memoryPointer);
                }
            }

            return dllResults;
        }
        #endregion
    }
}
//##################################################################################################
//################################         EOF BCDetection.cs         ##############################
//##################################################################################################
