/*
 * Saves images extracted from PDF pages to disk: 1-bit images as CCITT Group 4 TIFF, all others as
 * JPEG. SaveExtractedImage is the entry point. It rotates the image to undo the page rotation and
 * derives dots per inch from pixel size against the page size in points. It then may cap the dpi,
 * may shrink wide images with ResizeBitmap, and hands the final resolution back through its ref
 * parameters. For TIFF it uses the GDI+ encoder found by GetEncoderInfo and falls back to
 * SaveImageInW2008. On OS major version 5 or lower it uses XP_Save_tiff instead.
 */
using O2S.Components.PDF4NET;
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Drawing.Imaging;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.Security.Permissions;

public class ImageUtils
{
    /// <summary>
    /// Scans the installed GDI+ encoders in order and returns the first whose MIME type equals
    /// mimeType exactly, or null when none matches.
    /// </summary>
    public static ImageCodecInfo GetEncoderInfo(String mimeType)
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
    /// Re-encodes through WPF rather than GDI+. The bitmap is written as TIFF to memory, decoded
    /// into a BitmapImage and encoded as one CCITT Group 4 frame, and then the file is created or
    /// overwritten. Any exception is logged and gives false, which tells SaveExtractedImage to use
    /// its last fallback.
    /// </summary>
    public bool SaveImageInW2008(Bitmap myBitmap, string strSaveFile, int nPagina, int nImage)
    {

        Console.WriteLine("Saving bitmap: page {0}  image {1} using W Server method", nPagina, nImage);

        try
        {
            using (var ms = new MemoryStream())
            {
                myBitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Tiff);
                // Rewound so BitmapImage decodes from the first byte instead of from the end left
                // by Save.
                ms.Position = 0;
                var src = new BitmapImage();
                src.BeginInit();
                src.StreamSource = ms;
                src.EndInit();
                var encoder = new TiffBitmapEncoder();
                encoder.Compression = TiffCompressOption.Ccitt4;
                encoder.Frames.Add(BitmapFrame.Create(src));

                // Encoding goes to a second memory stream first, so the target file is opened only
                // after encoding has succeeded.
                MemoryStream outStream = new System.IO.MemoryStream();
                encoder.Save(outStream);
                FileStream stream = new FileStream(strSaveFile, FileMode.Create, FileAccess.Write);
                outStream.WriteTo(stream);
                stream.Close();
                outStream.Close();
            }
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Exception: page {0}  image {1} - {2} - {3} - {4} - {5} - {6}", nPagina, nImage, ex.Message, ex.InnerException, ex.Source, ex.HelpLink, ex.StackTrace);
        }
        return false;
    }


    /// <summary>
    /// Does the same Group 4 re-encode as SaveImageInW2008, but builds the frame straight from the
    /// stream and catches nothing. FileMode.CreateNew makes it throw when strSaveFile already
    /// exists.
    /// </summary>
    public static void XP_Save_tiff(Bitmap myBitmap, string strSaveFile)
    {
        using (var ms = new MemoryStream())
        {
            myBitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Tiff);
            // Rewound so the frame decodes from the start of the TIFF just written.
            ms.Position = 0;
            var encoder = new TiffBitmapEncoder();
            encoder.Compression = TiffCompressOption.Ccitt4;
            encoder.Frames.Add(BitmapFrame.Create(ms));
            System.IO.FileStream outStream = new FileStream(strSaveFile, FileMode.CreateNew);
            encoder.Save(outStream);
            outStream.Close();            
        }
    }


    /// <summary>
    /// Scales bmp into a new bitmap of exactly width × height without keeping the aspect ratio, and
    /// the caller owns the result. The new bitmap does not take bmp's resolution, so callers set it
    /// again.
    /// </summary>
    public static Bitmap ResizeBitmap(Bitmap bmp, int width, int height)
    {
        Bitmap result = new Bitmap(width, height);
        using (Graphics g = Graphics.FromImage(result))
        {
            g.DrawImage(bmp, 0, 0, width, height);
        }
        return result;
    }

    /// <summary>
    /// Imagen is rotated in place, so the caller's image is changed. The dpi is derived from the
    /// page size only when numImages is 1, and color images also need a reported resolution of 96
    /// or less. The millimetre width thresholds apply only when they are above 100 and 50.
    /// </summary>
    public void SaveExtractedImage(PDFPage ip, System.Drawing.Image Imagen, int pdfOrigRotation, 
        ref int hresolution, ref int vresolution, int numImages, 
        int nPagina, int j, string strSaveFile, int MaxResolution, 
        int MaxResolutionResizeTo, int resizeimagesbiggerthan_width, int resizeimagesbiggerthan_newwidth)
    {
        Console.WriteLine("Saving page {0}", nPagina + 1);

        // rotated images 
        double ancho = ip.Width;
        double alto = ip.Height;
        double pagewidth = ancho;
        double pageheight = alto;


        // For 90 and 270 the page's width and height are swapped, so the dpi below pairs the
        // rotated image's width with the page's visible width. Values other than 90, 180 and 270
        // leave the image unrotated.
        if (pdfOrigRotation == 270)
        {
            Imagen.RotateFlip(RotateFlipType.Rotate270FlipNone);
            pagewidth = ip.Height;
            pageheight = ip.Width;
        }
        else
            if (pdfOrigRotation == 180)
            {
                Imagen.RotateFlip(RotateFlipType.Rotate180FlipNone);
            }
            else
                if (pdfOrigRotation == 90)
                {
                    Imagen.RotateFlip(RotateFlipType.Rotate90FlipNone);
                    pagewidth = ip.Height;
                    pageheight = ip.Width;
                }

        // let's save image resolution

        if (Imagen.HorizontalResolution > 0)
        {
            // A non-positive resolution keeps the value the caller passed in; Convert.ToInt32
            // rounds to the nearest integer.
            hresolution = Convert.ToInt32(Imagen.HorizontalResolution);

        }
        if (Imagen.VerticalResolution > 0)
        {
            vresolution = Convert.ToInt32(Imagen.VerticalResolution);
        }
        // B/W images

        if (Imagen.PixelFormat == PixelFormat.Format1bppIndexed)
        {
            // if the OS is Vista or above
            if (System.Environment.OSVersion.Version.Major > 5)
            {
                Console.WriteLine("B/W Image and Windows vista or above");
                // let's save the image with Ccitt4 compression if os is windows vista
                ImageCodecInfo myImageCodecInfo;
                System.Drawing.Imaging.Encoder myEncoder;
                EncoderParameter myEncoderParameter;
                EncoderParameters myEncoderParameters;

                // Get an ImageCodecInfo object that represents the TIFF codec.
                myImageCodecInfo = GetEncoderInfo("image/tiff");
                // Create an Encoder object based on the GUID
                // for the Compression parameter category.
                myEncoder = System.Drawing.Imaging.Encoder.Compression;

                // Create an EncoderParameters object.
                // An EncoderParameters object has an array of EncoderParameter
                // objects. In this case, there is only one
                // EncoderParameter object in the array.
                myEncoderParameters = new EncoderParameters(1);

                // Save the bitmap as a TIFF file with CCITT4 compression.
                myEncoderParameter = new EncoderParameter(myEncoder, (long)EncoderValue.CompressionCCITT4);
                myEncoderParameters.Param[0] = myEncoderParameter;

                // si extraemos todas las paginas la resolcuion sera la original en otro caso calculamos la resolution
                if (numImages == 1)
                {
                    // Pixels divided by page inches (points / 72) give dpi. Example: 2480 px
                    // across a 595 pt page is 2480 / 8.26 ≈ 300.
                    hresolution = System.Convert.ToInt32(Imagen.Width / (pagewidth / 72));
                    vresolution = System.Convert.ToInt32(Imagen.Height / (pageheight / 72));

                    int width = Imagen.Width;
                    int height = Imagen.Height;
                    if (MaxResolution > 0)
                    {
                        // Capping scales pixels by MaxResolutionResizeTo / dpi in integer
                        // arithmetic, which keeps the printed size. Example: 2480 px at 300 dpi
                        // with a target of 200 gives 2480 × 200 / 300 = 1653 px at 200 dpi.
                        if (hresolution >= MaxResolution)
                        {
                            width = (Imagen.Width * MaxResolutionResizeTo) / hresolution;
                            height = (Imagen.Height * MaxResolutionResizeTo) / vresolution;
                            hresolution = MaxResolutionResizeTo;
                            vresolution = MaxResolutionResizeTo;
                        }
                    }

                    Bitmap imgnueva = new Bitmap(Imagen, width, height);
                    imgnueva.SetResolution(hresolution, vresolution);

                    // check resize image condition
                    double widthmm = ((double)imgnueva.Width / hresolution) * 25.4;
                    if (resizeimagesbiggerthan_width > 100 &&
                        resizeimagesbiggerthan_newwidth > 50 &&
                        widthmm > resizeimagesbiggerthan_width)
                    {
                        int newimagewidth = (int)((resizeimagesbiggerthan_newwidth / 25.4) * hresolution);
                        int newimagehheight = (imgnueva.Height * newimagewidth) / imgnueva.Width;
                        imgnueva = (ResizeBitmap(imgnueva, newimagewidth, newimagehheight));
                        // Restored because ResizeBitmap does not carry the resolution over.
                        imgnueva.SetResolution(hresolution, vresolution);
                    }

                    try
                    {                                                 
                        // If this save throws, SaveImageInW2008 retries with the same bitmap. If
                        // that returns false, the unscaled Imagen is saved with the same encoder
                        // settings and keeps its own pixel size and resolution.
                        imgnueva.Save(strSaveFile, myImageCodecInfo, myEncoderParameters);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Exception: page {0}  image {1} - {2}", nPagina, j, ex.Message);
                        ImageUtils iu = new ImageUtils();
                        if (iu.SaveImageInW2008(imgnueva, strSaveFile, nPagina, j))
                        {
                            // if the codec in windows server 2008 is ok
                        }
                        else
                        {
                            Imagen.Save(strSaveFile, myImageCodecInfo, myEncoderParameters);
                        }
                    }

                    Console.WriteLine("Image saved sucessfully {0}", strSaveFile);

                    imgnueva.Dispose();
                }
                else  // save image extracting all the pages
                {
                    Console.WriteLine("Extracting without resolution");
                    Imagen.Save(strSaveFile, myImageCodecInfo, myEncoderParameters);
                }
            }
            else
            {
                Console.WriteLine("B/W Image and Windows xp, w2k, ect");
                // if os is windows xp
                Bitmap imgnueva = new Bitmap(Imagen);
                if (numImages == 1)
                {
                    hresolution = System.Convert.ToInt32(Imagen.Width / (pagewidth / 72));
                    vresolution = System.Convert.ToInt32(Imagen.Height / (pageheight / 72));
                    imgnueva.SetResolution(hresolution, vresolution);
                }
                XP_Save_tiff(imgnueva, strSaveFile);
                imgnueva.Dispose();
            }
        }
        else
        {
            Console.WriteLine("Color image");
            // color images to jpeg
            // WAIT!!!! it could be b/w with 8-bit color depth

            if (numImages == 1 && Imagen.HorizontalResolution <= 96)
            {
                hresolution = System.Convert.ToInt32(Imagen.Width / (pagewidth / 72));
                vresolution = System.Convert.ToInt32(Imagen.Height / (pageheight / 72));
            }

            int width2 = Imagen.Width;
            int height2 = Imagen.Height;
            if (MaxResolution > 0)
            {
                if (hresolution >= MaxResolution)
                {
                    width2 = (Imagen.Width * MaxResolutionResizeTo) / hresolution;
                    height2 = (Imagen.Height * MaxResolutionResizeTo) / vresolution;
                    hresolution = MaxResolutionResizeTo;
                    vresolution = MaxResolutionResizeTo;

                }

            }

            Bitmap imgnueva2 = new Bitmap(Imagen, width2, height2);

            // check resize bitmap img condition  
            double widthmm2 = ((double)imgnueva2.Width / hresolution) * 25.4;
            if (resizeimagesbiggerthan_width > 100 &&
                resizeimagesbiggerthan_newwidth > 50 &&
                widthmm2 > resizeimagesbiggerthan_width)
            {
                // when rendering a color image at 96dpi from a color image with poor resolution 
                // we can generate an image of only 8x11mm 
                if (hresolution <= 96)
                {
                    // Here the dpi becomes the value at which the current pixel width equals the
                    // target width. Example: 800 px at 96 dpi is 211.7 mm. With a 200 mm threshold
                    // and a 180 mm target, the dpi becomes 800 / 7.09 = 112 and widthmm2 becomes
                    // about 181 mm. The check below then fails, so no pixels are resampled.
                    hresolution = 200;
                    vresolution = 200;
                    int newres = (int)((imgnueva2.Width / (resizeimagesbiggerthan_newwidth / 25.4)));
                    hresolution = newres;
                    vresolution = newres;

                    imgnueva2.SetResolution(hresolution, vresolution);
                    widthmm2 = ((double)imgnueva2.Width / hresolution) * 25.4;
                }
                // if the image is still larger than resizeimagesbiggerthan_width 
                if (resizeimagesbiggerthan_width > 100 &&
                    resizeimagesbiggerthan_newwidth > 50 &&
                    widthmm2 > resizeimagesbiggerthan_width)
                {
                    int newimagewidth = (int)((resizeimagesbiggerthan_newwidth / 25.4) * hresolution);
                    int newimagehheight = (imgnueva2.Height * newimagewidth) / imgnueva2.Width;
                    imgnueva2 = (ResizeBitmap(imgnueva2, newimagewidth, newimagehheight));
                    imgnueva2.SetResolution(hresolution, vresolution);
                }
            }
            // Applies the final dpi in every case, including when no resize has set it.
            imgnueva2.SetResolution(hresolution, vresolution);
            try
            {
                imgnueva2.Save(strSaveFile, System.Drawing.Imaging.ImageFormat.Jpeg);
                imgnueva2.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception {0}", ex.Message);
                // The fallback writes the rotated but unscaled Imagen as JPEG; an exception here
                // is not caught and reaches the caller.
                Imagen.Save(strSaveFile, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
        }
    }


}
