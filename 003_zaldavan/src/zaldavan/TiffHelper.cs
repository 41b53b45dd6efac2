/*
 * Combines every frame of several TIFF files into one multi-page TIFF held in memory and returns
 * its bytes. Each frame of each file is saved to its own temporary TIFF and reloaded as a bitmap.
 * The first frame becomes the base bitmap, saved with MultiFrame, each later frame is added with
 * FrameDimensionPage, and a final Flush closes the file. One-bit frames use CCITT4 compression,
 * and other frames use the method named by ColorComp.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace zaldavan
{
    public static class TiffHelper
    {
        /// <summary>
        /// ColorComp affects only frames that are not one-bit, and only the exact values "LZW" and
        /// "RLE" are recognized; anything else means no compression. With no frames the result is
        /// an empty array.
        /// </summary>
        public static byte[] MergeTiff(string ColorComp, params string[] tiffFilesNames)
        {
            byte[] result = null;

            using (var msTiff = new MemoryStream())
            {
                ImageCodecInfo TiffCodecInfo = null;
                // The loop keeps the last encoder whose MIME type is image/tiff.
                foreach (var info in ImageCodecInfo.GetImageEncoders())
                {
                    if (info.MimeType == "image/tiff")
                    {
                        TiffCodecInfo = info;
                    }
                }

                Encoder SaveFlagEncoder = Encoder.SaveFlag;
                Encoder CompressionEncoder = Encoder.Compression;
                // The two slots are reused for every frame: slot 0 holds compression and slot 1
                // holds the save flag.
                EncoderParameters TiffEncoderParameters = new EncoderParameters(2);
                Bitmap MergedBitmap = null;
                int FrameCount = 0;
                int tiffFileNameCount = 0;
                // NoFax turns true as soon as any frame is not one-bit, and it decides the
                // compression passed with the final flush.
                bool NoFax = false;
                foreach (var tiffFileName in tiffFilesNames)
                {
                    System.Console.WriteLine("Loading file: {0}/{1} {2} ", tiffFileNameCount, tiffFilesNames.Count(), tiffFileName);
                    using (var imageMemoryStream = new MemoryStream(System.IO.File.ReadAllBytes(tiffFileName)))
                    {
                        using (var image = Image.FromStream(imageMemoryStream))
                        {
                            foreach (Guid guid in image.FrameDimensionsList)
                            {
                                FrameDimension dimension = new FrameDimension(guid);
                                // Frames are counted per frame dimension, so every dimension
                                // listed by the image is walked.
                                int frameCount = image.GetFrameCount(dimension);
                                for (int XFrame = 0; XFrame < frameCount; XFrame++)
                                {
                                    image.SelectActiveFrame(dimension, XFrame);
                                    using (var tempms = new MemoryStream())
                                    {
                                        // fill tempbitmap with Frame
                                        image.Save(tempms, ImageFormat.Tiff);
                                        EncoderValue EncoderValueType;
                                        // The pixel format is read after SelectActiveFrame, so
                                        // each frame picks its own compression.
                                        if (image.PixelFormat == PixelFormat.Format1bppIndexed)
                                        {
                                            EncoderValueType = EncoderValue.CompressionCCITT4;
                                        }
                                        else
                                        {
                                            if (ColorComp == "LZW")
                                            {
                                                EncoderValueType = EncoderValue.CompressionLZW;
                                            }
                                            else if (ColorComp == "RLE")
                                            {
                                                EncoderValueType = EncoderValue.CompressionRle;
                                            }
                                            else
                                            {
                                                EncoderValueType = EncoderValue.CompressionNone;
                                            }
                                            NoFax = true;
                                        }
                                        TiffEncoderParameters.Param[0] = new EncoderParameter(CompressionEncoder, (long)EncoderValueType);
                                        // FrameCount runs across all files, so only the very first
                                        // frame of the first file becomes the base bitmap that
                                        // later frames are added to.
                                        if (FrameCount == 0)
                                        {
                                            MergedBitmap = (Bitmap)Image.FromStream(tempms);
                                            TiffEncoderParameters.Param[1] = new EncoderParameter(SaveFlagEncoder, (long)EncoderValue.MultiFrame);
                                            MergedBitmap.Save(msTiff, TiffCodecInfo, TiffEncoderParameters);
                                        }
                                        else
                                        {
                                            TiffEncoderParameters.Param[1] = new EncoderParameter(SaveFlagEncoder, (long)EncoderValue.FrameDimensionPage);
                                            Bitmap FrameBitmap = (Bitmap)Image.FromStream(tempms);
                                            MergedBitmap.SaveAdd(FrameBitmap, TiffEncoderParameters);
                                            FrameBitmap.Dispose();
                                        }
                                        tempms.Dispose();
                                        FrameCount++;
                                    }
                                }
                            }
                            image.Dispose();
                        }
                        imageMemoryStream.Dispose();
                    }
                    tiffFileNameCount++;
                }
                // The flush runs only if a frame was written, because MergedBitmap is otherwise
                // null. It uses CCITT4 when every frame was one-bit, and otherwise the method from
                // ColorComp.
                if (FrameCount > 0)
                {
                    EncoderValue EncoderValueType = EncoderValue.CompressionCCITT4;
                    if (NoFax == true)
                    {
                        if (ColorComp == "LZW")
                        {
                            EncoderValueType = EncoderValue.CompressionLZW;
                        }
                        else if (ColorComp == "RLE")
                        {
                            EncoderValueType = EncoderValue.CompressionRle;
                        }
                        else
                        {
                            EncoderValueType = EncoderValue.CompressionNone;
                        }
                    }
                    TiffEncoderParameters.Param[0] = new EncoderParameter(CompressionEncoder, (long)EncoderValueType);
                    TiffEncoderParameters.Param[1] = new EncoderParameter(SaveFlagEncoder, (long)EncoderValue.Flush);
                    MergedBitmap.SaveAdd(TiffEncoderParameters);
                }
                msTiff.Position = 0;
                // ToArray copies the whole stream regardless of Position.
                result = msTiff.ToArray();
            }
            return result;
        }
    }
}
