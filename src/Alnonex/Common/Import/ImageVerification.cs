/*
 * Checks whether an input file can be opened or decoded, and reports the result in a
 * VerificationInfo instead of throwing. Each method catches any exception and stores its message
 * with IsValid false. On success, IsValid is set last, after the page count and any per-page
 * resolution data. Unknown files are only opened, images go through ImageDecoder and PDFs through
 * PDFDocument, with per-page decoding controlled by decodeAllPages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Alnonex.Taldetro;
using Alnonex.Taldetro.PDF;

namespace Alnonex.Common.Import
{
    public static class ImageVerification
    {
        public static VerificationInfo VerifyUnknownFile(string filename)
        {
            VerificationInfo retval = new VerificationInfo();
            try
            {
                // Success only means the file could be opened for shared reading; no content is
                // read, and PageCount and ResolutionInfos are left at their defaults.
                using (BinaryReader reader = new BinaryReader(File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    retval.IsValid = true;
                }
            }
            catch (Exception e)
            {
                retval.IsValid = false;
                retval.ErrorMessage = e.Message;
            }
            return retval;
        }

        public static VerificationInfo VerifyImageFile(string filename, bool decodeAllPages)
        {
            VerificationInfo retval = new VerificationInfo();
            try
            {
                using (ImageDecoder decoder = new ImageDecoder(filename))
                {
                    retval.PageCount = decoder.FrameCount;
                    retval.ResolutionInfos = new List<ResolutionInfo>();
                    // When this is false, ResolutionInfos stays an empty list while PageCount
                    // still holds the frame count, so a lookup by frame index finds nothing.
                    if (decodeAllPages)
                    {
                        for (int i = 0; i < decoder.FrameCount; i++)
                        {
                            // Decoding every frame makes a corrupt frame throw here, and that
                            // marks the whole file invalid.
                            Alnonex.Taldetro.Image decodedImage = decoder.GetImageFromFrame(i);
                            ResolutionInfo resInfo = new ResolutionInfo();
                            resInfo.FrameIndex = i;
                            resInfo.DpiX = decodedImage.XResolution;
                            resInfo.DpiY = decodedImage.YResolution;
                            resInfo.Width = decodedImage.Width;
                            resInfo.Height = decodedImage.Height;
                            retval.ResolutionInfos.Add(resInfo);
                        }
                    }
                    retval.IsValid = true;
                }
            }
            catch (Exception e)
            {
                retval.IsValid = false;
                retval.ErrorMessage = e.Message;
            }
            return retval;
        }

        public static VerificationInfo VerifyPDFFile(string filename, bool decodeAllPages)
        {
            VerificationInfo retval = new VerificationInfo();

            // Pages are rendered at a fixed 150×150 DPI, and these constants, not any resolution
            // stored in the PDF, are reported as DpiX and DpiY.
            const int hResolution = 150;
            const int vResolution = 150;

            FileStream fileStream = null;
            try
            {
                fileStream = System.IO.File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
                using (PDFDocument doc = new PDFDocument(fileStream))
                {
                    // Clearing the local once the constructor succeeds means the finally block
                    // disposes the stream only when File.Open succeeded but the PDFDocument
                    // constructor threw.
                    fileStream = null;

                    retval.PageCount = doc.PageCount;
                    retval.ResolutionInfos = new List<ResolutionInfo>();
                    if (decodeAllPages)
                    {
                        for (int i = 0; i < doc.PageCount; i++)
                        {
                            PDFImage image = doc.Pages[i].CreatePageImage(hResolution, vResolution);
                            ResolutionInfo resInfo = new ResolutionInfo { FrameIndex = i, DpiX = hResolution, DpiY = vResolution, Height = image.Height, Width = image.Width };
                            retval.ResolutionInfos.Add(resInfo);
                        }
                    }
                    retval.IsValid = true;
                }
            }
            catch (Exception e)
            {
                retval.IsValid = false;
                retval.ErrorMessage = e.Message;
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Dispose();
                }
            }
            return retval;
        }
    }
}
