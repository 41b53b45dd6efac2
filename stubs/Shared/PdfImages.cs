// Part of the PDF library stand-ins (stubs/): images of a page, as PdfPig reads them, made System.Drawing bitmaps.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using UglyToad.PdfPig.Content;

namespace StandIns
{
    internal static class PdfImages
    {
        // 1-bit images come as 1 bpp bitmaps, JPEG ones as decoded, others through PNG; the resolution is that of the
        // image drawn at the given size in points.
        internal static Bitmap ToBitmap(IPdfImage source, double width, double height)
        {
            Bitmap bitmap;
            Memory<byte> samples;
            if (source.BitsPerComponent == 1 && source.TryGetBytesAsMemory(out samples))
            {
                bitmap = new Bitmap(source.WidthInSamples, source.HeightInSamples, PixelFormat.Format1bppIndexed);
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
                byte[] bytes = samples.ToArray();
                int rowLength = (bitmap.Width + 7) / 8;
                for (int row = 0; row < bitmap.Height && (row + 1) * rowLength <= bytes.Length; row++)
                    Marshal.Copy(bytes, row * rowLength, data.Scan0 + row * data.Stride, rowLength);
                bitmap.UnlockBits(data);
            }
            else if (source.ImageDictionary.Data.ContainsKey("Filter") && source.ImageDictionary.Data["Filter"].ToString().Contains("DCTDecode"))
            {
                bitmap = new Bitmap(new MemoryStream(source.RawBytes.ToArray()));
            }
            else
            {
                byte[] png;
                if (!source.TryGetPng(out png))
                    throw new NotSupportedException("The image cannot be decoded");
                bitmap = new Bitmap(new MemoryStream(png));
            }
            double dpiX = width > 0 ? source.WidthInSamples / (width / 72) : 0;
            double dpiY = height > 0 ? source.HeightInSamples / (height / 72) : 0;
            if (dpiX > 0 && dpiY > 0)
                bitmap.SetResolution((float)dpiX, (float)dpiY);
            return bitmap;
        }

        // An image file as PDFsharp draws it: JPEG and PNG as they are, others (TIFF, BMP, GIF) made a 24-bit PNG.
        internal static byte[] Drawable(byte[] bytes)
        {
            using (var bitmap = new Bitmap(new MemoryStream(bytes)))
                return bitmap.RawFormat.Equals(ImageFormat.Jpeg) || bitmap.RawFormat.Equals(ImageFormat.Png) ? bytes : Png(bitmap);
        }

        internal static byte[] Png(Bitmap bitmap)
        {
            using (var rgb = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(rgb))
                    g.DrawImage(bitmap, 0, 0, bitmap.Width, bitmap.Height);
                var png = new MemoryStream();
                rgb.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }
    }
}
