/*
 * Rasterizes one PDF page to an image file. SaveRasterPage first scans the page's visual objects
 * through the PDF4NET document to decide whether the page is blank, and marks a blank page with a
 * zero-length sidecar file. It then renders the page through the separately loaded render object,
 * in colour or black and white, and shrinks over-wide renders with ResizeBitmap. Finally it saves
 * the image with format-specific encoder settings looked up by GetEncoderInfo. The caller must
 * load both documents first, and the same page index is used against each.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Content;
using O2S.Components.PDF4NET.PDFFile;
using O2S.Components.PDF4NET.Text;
using O2S.Components.PDFRender4NET.Printing;
using System.Threading;


namespace VellaRex
{
    class PDFRender
    {

       static Mutex mut = new Mutex();


       /// <summary>
       /// Draws bmp scaled onto a new bitmap of the given pixel size, which the Bitmap constructor
       /// creates in its default 32-bit ARGB format. The source is left untouched, and the caller
       /// owns and must dispose both bitmaps.
       /// </summary>
       public static Bitmap ResizeBitmap(Bitmap bmp, int width, int height)
       {
	       Bitmap result = new Bitmap(width, height);
	       using (Graphics g = Graphics.FromImage(result)){
            g.DrawImage(bmp, 0, 0, width, height);
        }
	       return result;
       }

        /// <summary>
        /// Linear search of the installed GDI+ encoders for an exact MIME type match such as
        /// "image/tiff". Returns null when no encoder matches.
        /// </summary>
        private static ImageCodecInfo GetEncoderInfo(String mimeType)
        {
            int j;
            ImageCodecInfo[] encoders;
            encoders = ImageCodecInfo.GetImageEncoders();
            for (j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }

        /// <summary>
        /// Returns true only when both the render and the save succeed, and any exception there is
        /// logged and turned into false. The blank-page check never fails the call. page is
        /// zero-based and indexes both mypdf and mypdfRender. The two resize arguments are widths
        /// in millimetres.
        /// </summary>
        public bool SaveRasterPage(PDFOpen mypdf, PDFOpenRender mypdfRender, int page, string sFileout, int resolution, string color, System.Drawing.Imaging.ImageFormat imgFormat, string infile,
            int resizeimagesbiggerthan_width, int resizeimagesbiggerthan_newwidth)
        {
            Bitmap bitmap;

            // Starts true, so a page with no objects, or one whose extraction throws before any
            // content is found, counts as blank.
            bool IsAnEmptyPage = true;

            PDFPage pgg = mypdf.m_PdfFixedDoc.Pages[page];
            try
            {


                bool HasTextSelectable = false;
                PDFVisualObjectCollection visLst = (new PDFContentExtractor(pgg)).ExtractVisualObjects(true, true);
                // Non-blank text, raster or vector objects make the page non-blank. A path counts
                // only if it has a brush, so unfilled outline paths alone leave the page blank.
                // The loop stops at the first hit.
                for (int neti = 0; neti < visLst.Count; neti++)
                {
                    if (visLst[neti].Type == O2S.Components.PDF4NET.Content.PDFVisualObjectType.Text)
                    {
                        PDFTextVisualObject txtNet = visLst[neti] as PDFTextVisualObject;
                        if (txtNet != null && txtNet.TextRun != null)
                        {
                            if (txtNet.TextRun.Text.Trim() != "") IsAnEmptyPage = false;
                        }
                    }
                    else
                    if (visLst[neti].Type == O2S.Components.PDF4NET.Content.PDFVisualObjectType.Raster)
                    {
                        IsAnEmptyPage = false;
                    }
                    else
                    if (visLst[neti].Type == O2S.Components.PDF4NET.Content.PDFVisualObjectType.Vector)
                    {
                        IsAnEmptyPage = false;
                    }
                    else
                    if (visLst[neti].Type == O2S.Components.PDF4NET.Content.PDFVisualObjectType.Path ||
                        visLst[neti].Type == O2S.Components.PDF4NET.Content.PDFVisualObjectType.Unknown)
                    {
                        PDFPathVisualObject pathNet = visLst[neti] as PDFPathVisualObject;
                        if (pathNet != null)
                        {
                            if (pathNet.Brush != null) IsAnEmptyPage = false;
                        }
                    }
                    if (!IsAnEmptyPage) break;
                }
            }
            catch(Exception ee)
            {
                System.Console.WriteLine("Waring, exception checking visual objects {0}", ee.Message);
            }
            if (IsAnEmptyPage)
            {
                // A blank page gets an empty file named like sFileout but with extension "empty"
                // (doc_00000_00003_00010.jpg gives doc_00000_00003_00010.empty). The page is still
                // rendered and saved below.
                System.IO.StreamWriter st = new System.IO.StreamWriter(System.IO.Path.ChangeExtension(sFileout, "empty"));
                st.Close();
            }

                try
            {
                PDFPrintContent pdfContent = PDFPrintContent.Page;

                if (color=="BW")
                   bitmap = (Bitmap)mypdfRender.m_PdfFile.GetBWPageImage(page, resolution, pdfContent);
                else
                   bitmap = (Bitmap)mypdfRender.m_PdfFile.GetPageImage(page, resolution, pdfContent);

                // Stamps the render resolution as the image's DPI. The millimetre width below is
                // derived from the pixel count and this same resolution.
                bitmap.SetResolution(resolution, resolution);

                // Pixels divided by dpi give inches, and 25.4 converts to millimetres. For
                // example, a 2480-pixel render at 300 dpi is 2480 / 300 * 25.4 ≈ 210 mm.
                double widthMM = (double)bitmap.Width / resolution * 25.4;

                // Resizing is off unless the threshold exceeds 100 mm and the target exceeds 50
                // mm, so Main's default zeros disable it. Example: with threshold 250 and target
                // 200, an A3 landscape page rendered at 300 dpi is 4961 px (420 mm), which is over
                // 250, so it is shrunk.
                if (resizeimagesbiggerthan_width > 100 && resizeimagesbiggerthan_newwidth > 50 && widthMM > resizeimagesbiggerthan_width)
                {
                    // Target 200 mm at 300 dpi is 200 / 25.4 * 300 = 2362 px after truncation. The
                    // height keeps the aspect ratio with integer division: 3508 * 2362 / 4961 =
                    // 1670.
                    int newwidth  = (int)(resizeimagesbiggerthan_newwidth / 25.4 * resolution);
	   			   int newheight = bitmap.Height * newwidth / bitmap.Width;
					// The bitmap this replaces is disposed once the resized copy is made.
					Bitmap resized = ResizeBitmap(bitmap, newwidth, newheight);
					bitmap.Dispose();
					bitmap = resized;
					// The bitmap from ResizeBitmap does not carry the source's DPI, so it is set
					// again to the render resolution.
					bitmap.SetResolution(resolution, resolution);	
				}

				if (imgFormat == System.Drawing.Imaging.ImageFormat.Tiff)
               {
                   System.Drawing.Imaging.EncoderParameters encoderParameters = null;
                   System.Drawing.Imaging.ImageCodecInfo imageCodecInfo = null;
                   encoderParameters = new System.Drawing.Imaging.EncoderParameters(1);
                   // CCITT Group 4 is a bilevel compression, so it suits BW renders; other pages,
                   // colour or resized (32-bit), are written with LZW.
                   encoderParameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (long)(bitmap.PixelFormat == PixelFormat.Format1bppIndexed ? EncoderValue.CompressionCCITT4 : EncoderValue.CompressionLZW));
                   imageCodecInfo = PDFRender.GetEncoderInfo("image/tiff");
                   bitmap.Save(sFileout, imageCodecInfo, encoderParameters);
               }else
               if (imgFormat == System.Drawing.Imaging.ImageFormat.Jpeg)
               {
                   ImageCodecInfo jpegCodec = PDFRender.GetEncoderInfo("image/jpeg");
                   // Create an Encoder object based on the GUID
                   // for the Quality parameter category.
                   System.Drawing.Imaging.Encoder myEncoder =
                   System.Drawing.Imaging.Encoder.Quality;
// Create an EncoderParameters object.
// An EncoderParameters object has an array of EncoderParameter
// objects. In this case, there is only one
// EncoderParameter object in the array.
EncoderParameters myEncoderParameters =  new EncoderParameters(1);
// JPEG quality 98 on the encoder's 0–100 scale.
EncoderParameter myEncoderParameter =  new EncoderParameter(myEncoder, 98L);
myEncoderParameters.Param[0] = myEncoderParameter;
                   bitmap.Save(sFileout, jpegCodec, myEncoderParameters);
               }
               else
                   bitmap.Save(sFileout, imgFormat);
                bitmap.Dispose();

                System.Console.WriteLine("Page saved: {0} ", sFileout);
            }
            catch (Exception exc)
            {
                // Failure returns false; a blank marker written above is left in place.
                System.Console.WriteLine("Error saving: {0} - {1} - {2}", infile, sFileout, exc.Message);
                return false;
            }
            return true;
        }
    }
}
