/*
 * Re-encodes GDI+ bitmaps as CCITT Group 4 TIFF files through the WPF imaging encoder, and looks
 * up GDI+ encoders by MIME type. Both save methods write the bitmap as TIFF into a memory stream,
 * rewind it, decode it into a WPF frame and encode that frame with Ccitt4 compression. They differ
 * in how the frame is built, how the output file is opened and how failures reach the caller.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

public class ImageUtils
{
    /// <summary>
    /// Returns the first installed GDI+ encoder whose MIME type matches exactly, such as
    /// "image/tiff", or null when none does.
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
	/// Logs any exception and returns false; nPagina and nImage are used only in the log lines.
	/// </summary>
	public bool SaveImageInW2008(Bitmap myBitmap, string strSaveFile, int nPagina, int nImage)
	{
            Console.WriteLine("Saving bitmap: page {0}  image {1} using W Server method", nPagina, nImage);
	    try
	    {
            using (MemoryStream stream = new MemoryStream()) {
            myBitmap.Save(stream, ImageFormat.Tiff);
            stream.Position = 0;
            var source = new System.Windows.Media.Imaging.BitmapImage();
            source.BeginInit();
            source.StreamSource = stream;
            source.EndInit();
 
            System.Windows.Media.Imaging.TiffBitmapEncoder encoder = new System.Windows.Media.Imaging.TiffBitmapEncoder();
            encoder.Compression = System.Windows.Media.Imaging.TiffCompressOption.Ccitt4;
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));

            MemoryStream outputms = new MemoryStream();
            encoder.Save(outputms);
            // FileMode.Create overwrites a file that already exists at strSaveFile.
            FileStream outputFile = new FileStream(strSaveFile, FileMode.Create, FileAccess.Write);
            outputms.WriteTo(outputFile);
            outputFile.Close();
            outputms.Close();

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
/// Unlike SaveImageInW2008, this method lets exceptions reach the caller, and FileMode.CreateNew
/// makes the save throw an IOException if the target file already exists.
/// </summary>
static public void XP_Save_tiff(Bitmap myBitmap, string strSaveFile)
{

using (var stream = new MemoryStream())
{
      myBitmap.Save(stream, ImageFormat.Tiff);
      // Rewind so the frame decodes from the start of the TIFF just written.
      stream.Position = 0;

      System.Windows.Media.Imaging.TiffBitmapEncoder encoder = new System.Windows.Media.Imaging.TiffBitmapEncoder();
      encoder.Compression = System.Windows.Media.Imaging.TiffCompressOption.Ccitt4;
      // The encoder must run before the using block disposes the stream.
      encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(stream));
      FileStream outputFile = new FileStream(
       strSaveFile,
       FileMode.CreateNew);
      encoder.Save(outputFile);
      outputFile.Close();
}

}

}
