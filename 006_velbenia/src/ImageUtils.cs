/*
 * Writes images extracted from PDF pages to disk: 1 bit per pixel images become CCITT Group 4
 * compressed TIFF files and all other images become JPEG. SaveExtractedImage is the entry point.
 * It rotates the image by the page's rotation, and when the page holds a single image it derives a
 * DPI from the pixel size and the page size in points. It then picks a saver. On Windows versions
 * with a major number above 5, the GDI+ TIFF encoder found by GetEncoderInfo is tried first, with
 * the WPF re-encoding in SaveImageInW2008 as a fallback; earlier versions go straight to
 * XP_Save_tiff. The caller's resolution variables are updated through ref parameters.
 */
using System;
using System.Text;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using O2S.Components.PDF4NET.PDFFile;
using System.Windows.Media.Imaging;

public class ImageUtils
{
    /// <summary>
    /// Gets the encoder info.
    /// </summary>
    /// <param name="mimeType">Type of the MIME.</param>
    /// <returns>ImageCodecInfo</returns>
    public static ImageCodecInfo GetEncoderInfo(String mimeType)
    {
        ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
        for (int j = 0; j < encoders.Length; ++j)
        {
            // Compared with ==, so the match is ordinal and case-sensitive; the first matching
            // encoder wins, and null comes back when none matches.
            if (encoders[j].MimeType == mimeType)
                return encoders[j];
        }

        return null;
    }

    /// <summary>
    /// Fallback TIFF writer: GDI+ first writes the bitmap as TIFF into memory, WPF decodes it, and
    /// a TiffBitmapEncoder writes it again with Group 4 compression. Returns true once the file is
    /// written, or false after logging any exception so the caller can try another route; nPagina
    /// and nImage are only logged.
    /// </summary>
    public bool SaveImageInW2008(System.Drawing.Bitmap myBitmap, string strSaveFile, int nPagina, int nImage)
    {
        Console.WriteLine("Saving bitmap: page {0}  image {1} using W Server method", nPagina, nImage);

        try
        {
            using (MemoryStream memory = new MemoryStream())
            {
                myBitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Tiff);
                // Without rewinding, the decoder would start reading at the end of the TIFF
                // written just above.
                memory.Position = 0;
                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memory;
                bitmapImage.EndInit();

                TiffBitmapEncoder tifenc = new TiffBitmapEncoder();
                tifenc.Compression = System.Windows.Media.Imaging.TiffCompressOption.Ccitt4;
                tifenc.Frames.Add(BitmapFrame.Create(bitmapImage));
                
                // The encoded TIFF is built in a second memory stream and then copied to disk;
                // FileMode.Create overwrites any existing file at strSaveFile.
                MemoryStream ms = new MemoryStream();
                tifenc.Save(ms);
                
                FileStream fs = new FileStream(strSaveFile, FileMode.Create, FileAccess.Write);
                
                ms.WriteTo(fs);
                fs.Close();
                ms.Close();
            }
            return true;
        }
        catch (Exception e)
        {
            Console.WriteLine("Exception: page {0}  image {1} - {2} - {3} - {4} - {5} - {6}", nPagina, nImage, e.Message, e.InnerException, e.Source, e.HelpLink, e.StackTrace);
        }
        return false;
    }
    /// <summary>
    /// Same re-encoding as SaveImageInW2008, but the frame is created straight from the GDI+ TIFF
    /// stream and written directly to the file. There is no try block, so failures reach the
    /// caller, and FileMode.CreateNew throws an IOException if strSaveFile already exists.
    /// </summary>
    public static void XP_Save_tiff(System.Drawing.Bitmap myBitmap, string strSaveFile)
    {
        using (MemoryStream memory = new MemoryStream())
        {
            myBitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Tiff);
            // Rewound so the frame decodes from the start of the TIFF just written.
            memory.Position = 0;
            TiffBitmapEncoder t = new TiffBitmapEncoder();
            t.Compression = System.Windows.Media.Imaging.TiffCompressOption.Ccitt4;
            t.Frames.Add(BitmapFrame.Create(memory));
            FileStream fs = new FileStream(strSaveFile, FileMode.CreateNew);
            t.Save(fs);
            fs.Close();
        }
    }

    /// <summary>
    /// ip supplies the page size in points, pdfOrigRotation the page rotation and numImages the
    /// number of images on the page; nPagina is logged plus one and j only appears in log messages.
    /// hresolution and vresolution keep their incoming values unless the image reports a positive
    /// resolution or a DPI is derived below.
    /// </summary>
    public void SaveExtractedImage(PDFImportedPage ip, System.Drawing.Image Imagen, O2S.Components.PDF4NET.PDFRotationMode pdfOrigRotation, ref int hresolution, ref int vresolution, int numImages, int nPagina, int j, string strSaveFile)
    {
        Console.WriteLine("Saving page {0}", (nPagina + 1));
        double pageWidth = ip.Width;
        double pageHeight = ip.Height;
        // For 90 and 270 degree rotations the image is rotated by the same angle and the page
        // width and height are swapped, so the DPI below divides each image axis by the matching
        // page axis; 180 degrees keeps the dimensions.
        if (pdfOrigRotation == O2S.Components.PDF4NET.PDFRotationMode.Rotate270Degrees)
        {
            Imagen.RotateFlip(RotateFlipType.Rotate270FlipNone);
            pageWidth = ip.Height;
            pageHeight = ip.Width;
        }
        else if (pdfOrigRotation == O2S.Components.PDF4NET.PDFRotationMode.Rotate180Degrees)
        {
            Imagen.RotateFlip(RotateFlipType.Rotate180FlipNone);
        }
        else if (pdfOrigRotation == O2S.Components.PDF4NET.PDFRotationMode.Rotate90Degrees)
        {
            Imagen.RotateFlip(RotateFlipType.Rotate90FlipNone);
            pageWidth = ip.Height;
            pageHeight = ip.Width;
        }
        if (Imagen.HorizontalResolution > 0)
        {
            hresolution = Convert.ToInt32(Imagen.HorizontalResolution);
        }
        if (Imagen.VerticalResolution > 0)
        {
            vresolution = Convert.ToInt32(Imagen.VerticalResolution);
        }
        if (Imagen.PixelFormat == System.Drawing.Imaging.PixelFormat.Format1bppIndexed)
        {
            // A major version above 5 means Windows Vista or later; versions 5.x, such as XP and
            // 2000, take the XP_Save_tiff path below.
            if (Environment.OSVersion.Version.Major > 5)
            {
                Console.WriteLine("B/W Image and Windows vista or above");
                ImageCodecInfo ici = GetEncoderInfo("image/tiff");

                System.Drawing.Imaging.Encoder encoder = System.Drawing.Imaging.Encoder.Compression;
                EncoderParameters iece = new EncoderParameters(1);
                EncoderParameter ep = new EncoderParameter(encoder, (long)EncoderValue.CompressionCCITT4);
                iece.Param[0] = ep;
                if (numImages == 1)
                {
                    // Derives the DPI from the page size in points, at 72 points per inch: a 2480
                    // pixel wide image on a 595.2 point page gives 2480 / (595.2 / 72) = 2480 /
                    // 8.2667 = 300. This is done only when the page holds one image.
                    hresolution = Convert.ToInt32(Imagen.Width / (pageWidth / 72d));
                    vresolution = Convert.ToInt32(Imagen.Height / (pageHeight / 72d));
                    // The resolution is set on a copy, which leaves Imagen unchanged for the
                    // fallback save below.
                    System.Drawing.Bitmap nueva = new System.Drawing.Bitmap(Imagen);
                    nueva.SetResolution(hresolution, vresolution);
                    try
                    {
                        nueva.Save(strSaveFile, ici, iece);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Exception: page {0}  image {1} - {2}", nPagina, j, ex.Message);
                        ImageUtils im = new ImageUtils();

                        // Fallback order: a GDI+ save of the copy, then the WPF re-encode of the
                        // copy, then a GDI+ save of the original at its own resolution. An
                        // exception from that last save is not caught here.
                        if (!im.SaveImageInW2008(nueva, strSaveFile, nPagina, j))
                        {
                            Imagen.Save(strSaveFile, ici, iece);
                        }

                    }

                    Console.WriteLine("Image saved sucessfully {0}", strSaveFile);
                    nueva.Dispose();
                }
                else
                {
                    Console.WriteLine("Extracting without resolution");
                    // With several images on the page, no DPI is derived and the image keeps its
                    // own resolution.
                    Imagen.Save(strSaveFile, ici, iece);
                }
            }
            else
            {
                Console.WriteLine("B/W Image and Windows xp, w2k, ect");

                Bitmap nueva = new System.Drawing.Bitmap(Imagen);
                if (numImages == 1)
                {
                    hresolution = Convert.ToInt32(Imagen.Width / (pageWidth / 72d));
                    vresolution = Convert.ToInt32(Imagen.Height / (pageHeight / 72d));
                    nueva.SetResolution(hresolution, vresolution);
                }
                XP_Save_tiff(nueva, strSaveFile);
                nueva.Dispose();
            }
        }
        //colour
        else
        {
            Console.WriteLine("Color image");
            // Colour images get a derived DPI only when the page holds one image and the image
            // reports exactly 96 DPI horizontally; any other resolution is kept as is. The output
            // is always JPEG, whatever extension strSaveFile has.
            if (numImages == 1 && Imagen.HorizontalResolution == 96)
            {
                hresolution = Convert.ToInt32(Imagen.Width / (pageWidth / 72d));
                vresolution = Convert.ToInt32(Imagen.Height / (pageHeight / 72d));
                System.Drawing.Bitmap nueva = new System.Drawing.Bitmap(Imagen);
                nueva.SetResolution(hresolution, vresolution);
                try
                {
                    nueva.Save(strSaveFile, System.Drawing.Imaging.ImageFormat.Jpeg);
                    nueva.Dispose();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Exception {0}", ex.Message);
                    // If saving the resized copy fails, the original is saved at its own
                    // resolution instead.
                    Imagen.Save(strSaveFile, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
            }
            else
                Imagen.Save(strSaveFile, System.Drawing.Imaging.ImageFormat.Jpeg);
        }
    }
}
