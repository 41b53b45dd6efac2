/*
 * Builds one multipage TIFF in memory from a list of image files, and separately rebuilds a
 * damaged TIFF page by page, using LibTiff.Net for page copying and System.Drawing as a fallback
 * decoder. MergeTiffs reads each input into a read-only byte-array stream and first sends files
 * with old-style JPEG (OJPEG) pages through the external magick.exe converter. It then copies
 * every page's tags and scanlines into the output, choosing compression per page. Inputs LibTiff
 * cannot open are decoded with GDI+ and written as one 24-bit RGB page, with the helpers below
 * locking the bitmap and swapping its blue and red bytes. FixTiff works file to file and keeps
 * only pages whose rows could be read, optionally cropping a damaged page to its readable rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using BitMiracle.LibTiff.Classic;
using System.Diagnostics;


namespace EvreLin
{
#pragma warning disable S3776
    internal class MultipageTiff
    {
        /// <summary>
        /// Returns the merged bytes with a null error, or null bytes with the exception text;
        /// nothing is thrown to the caller. ColorComp is compared case-sensitively with "LZW",
        /// "RLE" and "JPEG", iJpgQuality only matters for JPEG pages, and installationdir is only
        /// used when an OJPEG input needs magick.exe.
        /// </summary>
        public static (byte[] ByteImage, string Error) MergeTiffs(string ColorComp, int iJpgQuality, string installationdir, params string[] tiffFilesNames)
        {
            // Collects converter outputs so the outer finally can delete them on success, on early
            // return and on exceptions alike.
            var tempFiles = new List<string>();
            try
            {
                using (var ms = new MemoryStream())
                {
                    // LibTiff writes the whole output into this MemoryStream, so the bytes are
                    // taken only after tiffOut has been disposed at the end of this block.
                    using (var tiffOut = Tiff.ClientOpen("InMemory", "w", ms,
                               new TiffStream()))
                    {
                        // Counts output pages across all inputs: a three-page file followed by a
                        // one-page file yields pages 0 to 3.
                        int page = 0;
                        foreach (var inputFile in tiffFilesNames)
                        {
                            Tiff tiffIn = null;
                            TiffStreamForBytes tiffStreamForBytes = null;
                            // Stays false only when LibTiff could not open the bytes, which sends
                            // the file to the GDI+ fallback below. A missing file or an exception
                            // while copying ends the whole merge through the outer catch instead.
                            bool processed = false;

                            try
                            {
                                if (!File.Exists(inputFile))
                                    throw new FileNotFoundException("File not found: " + inputFile);

                                // The whole file is read into memory and served to LibTiff through
                                // the read-only stream class at the end of this file.
                                tiffStreamForBytes = new TiffStreamForBytes(File.ReadAllBytes(inputFile));
                                tiffIn = Tiff.ClientOpen("bytes", "r", null, tiffStreamForBytes);

                                if (tiffIn != null)
                                {
                                    int numberDirectories = tiffIn.NumberOfDirectories();
                                    bool hasOjpeg = false;

                                    // Detectar OJPEG 
                                    for (short i = 0; i < numberDirectories; ++i)
                                    {
                                        // Only the COMPRESSION tag is checked per directory; one
                                        // OJPEG page is enough to send the whole file through
                                        // conversion.
                                        tiffIn.SetDirectory(i);
                                        var comp = tiffIn.GetField(TiffTag.COMPRESSION);
                                        // A directory without a COMPRESSION tag counts as
                                        // uncompressed.
                                        int compVal = comp?[0].ToInt() ?? (int)Compression.NONE;
                                        if (compVal == (int)Compression.OJPEG)
                                        {
                                            Console.WriteLine("OJPEG compression detected, File: {0} page: {1}  ", inputFile, page);
                                            hasOjpeg = true;
                                            break;
                                        }
                                    }

                                    if (hasOjpeg)
                                    {
                                        // The original reader is released before the converted
                                        // copy replaces it, and its byte stream is dropped with
                                        // it.
                                        tiffIn.Dispose();
                                        tiffIn = null;
                                        tiffStreamForBytes = null;

                                        // Convert to JPEG
                                        string tempOut = ConvertTiffToJpegTiffMagick(inputFile, installationdir);
                                        // Registered right away so the temporary TIFF is deleted
                                        // by the outer finally even if reopening it fails.
                                        tempFiles.Add(tempOut);


                                        tiffStreamForBytes = new TiffStreamForBytes(File.ReadAllBytes(tempOut));
                                        tiffIn = Tiff.ClientOpen("bytes", "r", null, tiffStreamForBytes);

                                        // Returning here still runs the inner finally and the
                                        // outer finally, so the temporary file is deleted.
                                        if (tiffIn == null)
                                            return (null, "No se pudo abrir el TIFF temporal reparado: " + tempOut);

                                        // The count is re-read because tiffIn now reads the
                                        // converted file rather than the source.
                                        numberDirectories = tiffIn.NumberOfDirectories();
                                    }

                                    // Multipage page copy
                                    for (short i = 0; i < numberDirectories; ++i)
                                    {
                                        tiffIn.SetDirectory(i);

                                        // Width and height are required: without them GetField
                                        // returns null and the indexer throws, failing the merge.
                                        // The other tags fall back to one sample, 8 bits,
                                        // contiguous planes and photometric 1 (black is zero).
                                        int width = tiffIn.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
                                        int height = tiffIn.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
                                        int samplesPerPixel = tiffIn.GetField(TiffTag.SAMPLESPERPIXEL)?[0].ToInt() ?? 1;
                                        int bitsPerSample = tiffIn.GetField(TiffTag.BITSPERSAMPLE)?[0].ToInt() ?? 8;
                                        int planar = tiffIn.GetField(TiffTag.PLANARCONFIG)?[0].ToInt() ?? 1;
                                        int photometric = tiffIn.GetField(TiffTag.PHOTOMETRIC)?[0].ToInt() ?? 1;

                                        tiffOut.SetField(TiffTag.IMAGEWIDTH, width);
                                        tiffOut.SetField(TiffTag.IMAGELENGTH, height);
                                        tiffOut.SetField(TiffTag.SAMPLESPERPIXEL, samplesPerPixel);
                                        tiffOut.SetField(TiffTag.BITSPERSAMPLE, bitsPerSample);
                                        tiffOut.SetField(TiffTag.PLANARCONFIG, planar);
                                        tiffOut.SetField(TiffTag.PHOTOMETRIC, photometric);
                                        // A palette is copied as its three red, green and blue
                                        // arrays so palette pages keep their colours.
                                        if (tiffIn.GetField(TiffTag.COLORMAP) != null)
                                            tiffOut.SetField(TiffTag.COLORMAP, tiffIn.GetField(TiffTag.COLORMAP)[0].ToShortArray(), tiffIn.GetField(TiffTag.COLORMAP)[1].ToShortArray(), tiffIn.GetField(TiffTag.COLORMAP)[2].ToShortArray());

                                        //Compresión (JPEG solo admite páginas de 8 bits sin paleta y RLE las de 1 bit: las demás, LZW)
                                        if (((bitsPerSample != 8 || photometric == (int)Photometric.PALETTE) && ColorComp == "JPEG") || (bitsPerSample != 1 && ColorComp == "RLE"))
                                        {
                                            // Examples: a 1-bit page with JPEG requested, or an
                                            // 8-bit page with RLE requested, both land here and
                                            // get LZW.
                                            tiffOut.SetField(TiffTag.COMPRESSION, Compression.LZW);
                                        }
                                        else if (ColorComp == "LZW")
                                        {
                                            tiffOut.SetField(TiffTag.COMPRESSION, Compression.LZW);
                                        }
                                        else if (ColorComp == "RLE")
                                        {
                                            tiffOut.SetField(TiffTag.COMPRESSION, Compression.CCITTRLE);
                                        }
                                        else if (ColorComp == "JPEG")
                                        {
                                            // Only 8-bit pages without a palette reach this
                                            // branch; JPEGQUALITY receives iJpgQuality as given.
                                            tiffOut.SetField(TiffTag.COMPRESSION, Compression.JPEG);
                                            tiffOut.SetField(TiffTag.JPEGQUALITY, iJpgQuality);
                                        }
                                        else
                                        {
                                            // Any ColorComp other than the three known values
                                            // writes the page uncompressed.
                                            tiffOut.SetField(TiffTag.COMPRESSION, Compression.NONE);
                                        }

                                        // Resolution is copied only when present, otherwise the
                                        // output page has none.
                                        if (tiffIn.GetField(TiffTag.XRESOLUTION) != null)
                                            tiffOut.SetField(TiffTag.XRESOLUTION, tiffIn.GetField(TiffTag.XRESOLUTION)[0].ToFloat());
                                        if (tiffIn.GetField(TiffTag.YRESOLUTION) != null)
                                            tiffOut.SetField(TiffTag.YRESOLUTION, tiffIn.GetField(TiffTag.YRESOLUTION)[0].ToFloat());

                                        // Each page is one strip holding all its rows, matching
                                        // the row-by-row copy below.
                                        tiffOut.SetField(TiffTag.ROWSPERSTRIP, height);
                                        tiffOut.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
                                        // The second value is the number of input files, not of
                                        // pages, so it differs from the page total whenever an
                                        // input holds several pages.
                                        tiffOut.SetField(TiffTag.PAGENUMBER, page, tiffFilesNames.Length);

                                        // Bytes per row rounded up to whole bytes: a 1-bit page
                                        // 1700 pixels wide gives (1700 + 7) / 8 = 213, and a
                                        // three-sample 8-bit page 100 pixels wide gives 300.
                                        int bytesPerLine = (width * samplesPerPixel * bitsPerSample + 7) / 8;
                                        byte[] buffer = new byte[bytesPerLine];
                                        for (int row = 0; row < height; ++row)
                                        {
                                            // Rows are copied as decoded bytes, so the output
                                            // keeps the input's pixel layout and only the
                                            // compression may change.
                                            tiffIn.ReadScanline(buffer, row);
                                            tiffOut.WriteScanline(buffer, row);
                                        }

                                        // Closes this page in the output and starts a new
                                        // directory, which is why every tag is set again for each
                                        // page.
                                        tiffOut.WriteDirectory();
                                        page++;
                                    }

                                    processed = true;
                                }
                            }
                            finally
                            {
                                // Runs on success, on early return and on exceptions, so each
                                // input's reader is released before the next file or before the
                                // error reaches the outer catch.
                                tiffIn?.Dispose();
                                tiffIn = null;
                                tiffStreamForBytes = null;
                            }

                            if (!processed)
                            {
                                // Fallback: page by page
                                page++;

                                // Image.FromStream needs its stream open while the bitmap is in
                                // use, hence the nested usings. Only one frame is written per
                                // input on this path, even for a multi-frame file.
                                using (var memStream = new MemoryStream(File.ReadAllBytes(inputFile)))
                                using (var bitmap = (Bitmap)Image.FromStream(memStream))
                                {
                                    tiffOut.SetField(TiffTag.IMAGEWIDTH, bitmap.Width);
                                    tiffOut.SetField(TiffTag.IMAGELENGTH, bitmap.Height);
                                    // The page is always three 8-bit samples, because the raster
                                    // is fetched as 24bpp below whatever the source format was.
                                    tiffOut.SetField(TiffTag.BITSPERSAMPLE, 8);
                                    tiffOut.SetField(TiffTag.ORIENTATION, Orientation.TOPLEFT);
                                    tiffOut.SetField(TiffTag.SAMPLESPERPIXEL, 3);
                                    tiffOut.SetField(TiffTag.ROWSPERSTRIP, bitmap.Height);
                                    //Compresión (la página es RGB de 8 bits, y RLE solo admite 1 bit: LZW)
                                    if (ColorComp == "LZW")
                                    {
                                        tiffOut.SetField(TiffTag.COMPRESSION, Compression.LZW);
                                    }
                                    else if (ColorComp == "RLE")
                                    {
                                        tiffOut.SetField(TiffTag.COMPRESSION, Compression.LZW);
                                    }
                                    else if (ColorComp == "JPEG")
                                    {
                                        tiffOut.SetField(TiffTag.COMPRESSION, Compression.JPEG);
                                        tiffOut.SetField(TiffTag.JPEGQUALITY, iJpgQuality);
                                    }

                                    // Unlike the main path, a ColorComp outside the three known
                                    // values sets no COMPRESSION tag above. Resolution comes from
                                    // the bitmap's DPI values.
                                    tiffOut.SetField(TiffTag.XRESOLUTION, bitmap.HorizontalResolution);
                                    tiffOut.SetField(TiffTag.YRESOLUTION, bitmap.VerticalResolution);
                                    tiffOut.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
                                    tiffOut.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                                    tiffOut.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
                                    // The counter was advanced before this point, so this page's
                                    // number is one higher than a page copied by the main path at
                                    // the same position.
                                    tiffOut.SetField(TiffTag.PAGENUMBER, page, tiffFilesNames.Length);

                                    // The raster includes GDI+ row padding, so bytesPerLineBitmap
                                    // is the stride rather than width × 3: a 101-pixel row holds
                                    // 303 pixel bytes padded to 304.
                                    byte[] rasterArray = GetImageRasterBytes(bitmap, PixelFormat.Format24bppRgb);
                                    int bytesPerLineBitmap = rasterArray.Length / bitmap.Height;

                                    // GDI+ stores 24-bit pixels as blue, green, red; swapping to
                                    // red, green, blue matches the RGB photometric set above.
                                    ConvertRgbSamples(rasterArray, bitmap.Width, bitmap.Height);

                                    int lineIndex = 0;
                                    for (int i = 0; i < bitmap.Height; i++)
                                    {
                                        // Each row is written from its offset in the padded
                                        // raster, one scanline's worth of bytes, so padding at the
                                        // end of a row is not written.
                                        tiffOut.WriteScanline(rasterArray, lineIndex, i, 0);
                                        lineIndex += bytesPerLineBitmap;
                                    }

                                    tiffOut.WriteDirectory();
                                }
                            }
                        }
                    }

                    return (ms.ToArray(), null);
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a missing file, a magick.exe failure or a page without
                // width, becomes the error string with its stack trace; no partial output is
                // returned.
                return (null, ex.ToString());
            }
            finally
            {
                foreach (var temp in tempFiles)
                {
                    // Each delete is attempted on its own and failures are ignored, so one locked
                    // file neither stops the others nor replaces the method's result.
                    try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                }
            }
        }




        /// <summary>
        /// Copies inputFile to outputFile page by page, keeping each page's tags and compression. A
        /// page is written only if all its rows copy, or, with croppedOutput, if at least one row
        /// copied before the first failure, in which case its height shrinks to the good rows.
        /// Other pages are skipped and described in Details, and success requires at least one
        /// written page.
        /// </summary>
        public static (bool Success, string Message, int RecoveredPages, string Details) FixTiff(string inputFile, string outputFile, bool croppedOutput = false)
        {
            int recoveredPages = 0;
            var details = new List<string>();

            if (!File.Exists(inputFile))
                return (false, $"El archivo {inputFile} no existe.", 0, "");

            try
            {
                // Both files are opened before either is checked, so the output file is created
                // even when the input cannot be opened.
                using (Tiff inTiff = Tiff.Open(inputFile, "r"))
                using (Tiff outTiff = Tiff.Open(outputFile, "w"))
                {
                    if (inTiff == null)
                        return (false, $"No se pudo abrir: {inputFile}", 0, "");
                    if (outTiff == null)
                        return (false, $"No se pudo crear archivo de salida: {outputFile}", 0, "");

                    // Zero-based counter; messages report pageIndex + 1, so the first directory is
                    // page 1.
                    int pageIndex = 0;

                    // The first directory is current after opening; ReadDirectory at the bottom
                    // advances and returns false after the last one, so each page is visited once.
                    do
                    {
                        // Defaults used only when a tag is missing: one 1-bit sample, black is
                        // zero, uncompressed, 300 by 300 resolution.
                        int width = 0, height = 0;
                        int bitsPerSample = 1, samplesPerPixel = 1;
                        Photometric photometric = Photometric.MINISBLACK;
                        Compression compression = Compression.NONE;
                        double res_x = 300, res_y = 300;
                        int validRows = 0;

                        try
                        {
                            // A page lacking width or height makes GetField return null and the
                            // indexer throw; the per-page catch records it and the loop moves on.
                            width = inTiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
                            height = inTiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
                            bitsPerSample = inTiff.GetField(TiffTag.BITSPERSAMPLE)?[0].ToInt() ?? 1;
                            samplesPerPixel = inTiff.GetField(TiffTag.SAMPLESPERPIXEL)?[0].ToInt() ?? 1;
                            photometric = (Photometric)(inTiff.GetField(TiffTag.PHOTOMETRIC)?[0].ToInt() ?? (int)Photometric.MINISBLACK);
                            compression = (Compression)(inTiff.GetField(TiffTag.COMPRESSION)?[0].ToInt() ?? (int)Compression.NONE);
                            res_x = inTiff.GetField(TiffTag.XRESOLUTION)?[0].ToDouble() ?? 300.0;
                            res_y = inTiff.GetField(TiffTag.YRESOLUTION)?[0].ToDouble() ?? 300.0;

                            // ScanlineSize is the decoded size of one row in bytes, so one buffer
                            // serves every row of this page.
                            byte[] buffer = new byte[inTiff.ScanlineSize()];

                            bool pageCorrupted = false;

                            // Los campos de la página se fijan antes de escribir las filas
                            outTiff.SetField(TiffTag.IMAGEWIDTH, width);
                            outTiff.SetField(TiffTag.IMAGELENGTH, height);
                            outTiff.SetField(TiffTag.BITSPERSAMPLE, bitsPerSample);
                            outTiff.SetField(TiffTag.SAMPLESPERPIXEL, samplesPerPixel);
                            outTiff.SetField(TiffTag.PHOTOMETRIC, photometric);
                            if (inTiff.GetField(TiffTag.COLORMAP) != null)
                                outTiff.SetField(TiffTag.COLORMAP, inTiff.GetField(TiffTag.COLORMAP)[0].ToShortArray(), inTiff.GetField(TiffTag.COLORMAP)[1].ToShortArray(), inTiff.GetField(TiffTag.COLORMAP)[2].ToShortArray());
                            outTiff.SetField(TiffTag.COMPRESSION, compression);
                            // One strip for the whole page, as in MergeTiffs.
                            outTiff.SetField(TiffTag.ROWSPERSTRIP, height);
                            // Planar configuration is set to contiguous whatever the input uses.
                            outTiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                            outTiff.SetField(TiffTag.XRESOLUTION, res_x);
                            outTiff.SetField(TiffTag.YRESOLUTION, res_y);
                            // When the input has no resolution unit, inches are written.
                            outTiff.SetField(TiffTag.RESOLUTIONUNIT, inTiff.GetField(TiffTag.RESOLUTIONUNIT)?[0].ToInt() ?? (int)ResUnit.INCH);

                            for (int row = 0; row < height; row++)
                            {
                                try
                                {
                                    // LibTiff informa de una fila ilegible o no escrita devolviendo false
                                    if (!inTiff.ReadScanline(buffer, 0, row, 0) || !outTiff.WriteScanline(buffer, 0, row, 0))
                                        throw new IOException("no se pudo leer la fila");

                                    // Counts rows copied so far: if row index 1200 is the first
                                    // failure on a 3000-row page, validRows stays 1200 and the
                                    // detail names row 1201.
                                    validRows = row + 1;
                                }
                                catch (Exception ex)
                                {
                                    pageCorrupted = true;
                                    details.Add($"Página {pageIndex + 1}: corrupta a partir de la fila {row + 1}: {ex.Message}");
                                    break;
                                }
                            }

                            // IMAGELENGTH is lowered after the rows were written, so the directory
                            // covers only the rows that copied. A page that fails at its first row
                            // has validRows 0 and is not written.
                            if (croppedOutput && pageCorrupted && validRows > 0)
                            {
                                // Escribir página mínima válida
                                outTiff.SetField(TiffTag.IMAGELENGTH, validRows);

                                outTiff.WriteDirectory();
                                recoveredPages++;
                            }
                            else if (!pageCorrupted && validRows == height)
                            {
                                // Página completa

                                outTiff.WriteDirectory();
                                recoveredPages++;
                            }
                        }
                        catch (Exception exPage)
                        {
                            // A failure outside the row loop, such as a missing tag or a rejected
                            // SetField, is recorded and the loop goes on to the next directory.
                            details.Add($"Página {pageIndex + 1}: {exPage.Message}");
                        }

                        // Reached for every directory, written or not, so numbering in Details
                        // follows the input's page order.
                        pageIndex++;
                    } while (inTiff.ReadDirectory());

                    // Flushes buffered data before both files are disposed.
                    outTiff.FlushData();
                }

                // Losing every page counts as failure even though the output file exists.
                if (recoveredPages == 0)
                    return (false, "No se pudo recuperar ninguna página", 0, string.Join("\n", details));

                return (true, "", recoveredPages, string.Join("\n", details));
            }
            catch (Exception ex)
            {
                // Exceptions outside the per-page handling, such as a failure while flushing,
                // still report the pages recovered so far.
                return (false, ex.Message, recoveredPages, string.Join("\n", details));
            }
        }



        /// <summary>
        /// Runs magick.exe from installationDir to rewrite the whole input as a JPEG-compressed
        /// TIFF in the temp folder and returns that path; the caller owns and deletes the file.
        /// Throws if the tool is missing, exits non-zero (with its error output in the message) or
        /// leaves no output file.
        /// </summary>
        public static string ConvertTiffToJpegTiffMagick(string inputPath, string installationDir)
        {
            string magickPath = Path.Combine(installationDir, "magick.exe");
            if (!File.Exists(magickPath))
                throw new FileNotFoundException("No se encuentra magick.exe en: " + magickPath);

            // A GUID in N format gives a 32-hex-digit name, so concurrent runs do not collide.
            string tempOut = Path.Combine(
                Path.GetTempPath(),
                Guid.NewGuid().ToString("N") + ".tif"
            );

            string args =
                "\"" + inputPath + "\" " +
                "-compress jpeg " +
                "\"" + tempOut + "\"";

            using (var proc = Process.Start(new ProcessStartInfo
            {
                FileName = magickPath,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = installationDir
            }))
            {
                // Las dos salidas se vacían mientras el conversor trabaja, para que no se quede
                // esperando con la tubería llena
                proc.StandardOutput.ReadToEndAsync();
                // Standard error is read to its end before WaitForExit, so the message is complete
                // when the exit code is checked.
                string err = proc.StandardError.ReadToEnd();
                proc.WaitForExit();

                if (proc.ExitCode != 0)
                {
                    throw new Exception("Error ejecutando magick.exe:\n" + err);
                }

                if (!File.Exists(tempOut))
                    throw new Exception("La conversión no produjo el fichero de salida esperado.");
            }

            return tempOut;
        }



        /// <summary>
        /// Decodes inputPath with GDI+ and saves it through the system TIFF encoder with no
        /// compression to a new temp file, returning its path for the caller to delete. Throws when
        /// no encoder reports the image/tiff MIME type.
        /// </summary>
        public static string ConvertToUncompressedTiff(string inputPath)
        {
            string tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".tif");

            ImageCodecInfo tiffEncoder = ImageCodecInfo.GetImageEncoders()
                .FirstOrDefault(c => c.MimeType == "image/tiff");
            if (tiffEncoder == null)
                throw new Exception("TIFF encoder not found on this system.");

            var encParams = new EncoderParameters(1);
            encParams.Param[0] = new EncoderParameter(
                Encoder.Compression,
                (long)EncoderValue.CompressionNone
            );

            using (Bitmap bmp = new Bitmap(inputPath))
            {
                bmp.Save(tempPath, tiffEncoder, encParams);
            }

            return tempPath;
        }



        /// <summary>
        /// Locks the whole bitmap in the requested pixel format, letting GDI+ convert if needed,
        /// and copies Stride × Height bytes including row padding. Any exception gives null instead
        /// of an array.
        /// </summary>
        private static byte[] GetImageRasterBytes(Bitmap bmp, PixelFormat format)
        {
            Rectangle r = new Rectangle(0, 0, bmp.Width, bmp.Height);
            byte[] rasterArray;

            try
            {
                var bmd = bmp.LockBits(r, ImageLockMode.ReadWrite, format);
                rasterArray = new byte[bmd.Stride * bmd.Height];
                System.Runtime.InteropServices.Marshal.Copy(bmd.Scan0, rasterArray, 0, rasterArray.Length);
                bmp.UnlockBits(bmd);
            }
            catch
            {
                return null;
            }

            return rasterArray;
        }



        /// <summary>
        /// Swaps the first and third byte of each 3-byte pixel in every row, in place. data must
        /// hold exactly stride × height bytes, as GetImageRasterBytes returns, because the stride
        /// is recovered by division: 304 × 50 bytes with height 50 gives 304.
        /// </summary>
        private static void ConvertRgbSamples(IList<byte> data, int width, int height)
        {
            int stride = data.Count / height;

            for (int i = 0; i < height; i++)
            {
                int x = stride * i;
                int end = x + width * 3;

                // Only the first width × 3 bytes of a row are touched, leaving padding as it was;
                // bytes 10, 20, 30 become 30, 20, 10.
                for (int px = x; px < end; px += 3)
                {
                    byte val = data[px + 2];
                    data[px + 2] = data[px];
                    data[px] = val;
                }
            }
        }


        /// <summary>
        /// Read-only LibTiff stream over a byte array; the position is its only state, and Close
        /// has nothing to release.
        /// </summary>
        private class TiffStreamForBytes : TiffStream
        {
            private byte[] m_bytes;
            private int m_position;

            public TiffStreamForBytes(byte[] bytes)
            {
                m_bytes = bytes;
                m_position = 0;
            }

            public override int Read(Object clientData, byte[] buffer, int offset, int count)
            {
                // A read that would cross the end copies nothing and returns -1 rather than a
                // short count.
                if (m_position + count > m_bytes.Length)
                    return -1;

                System.Buffer.BlockCopy(m_bytes, m_position, buffer, offset, count);
                m_position += count;
                return count;
            }

            public override void Write(Object clientData, byte[] buffer, int offset, int count)
            {
                // Both readers in this file open it with "r", so writes are rejected.
                throw new InvalidOperationException("This stream is read-only");
            }

            public override long Seek(Object clientData, long offset, SeekOrigin origin)
            {
                switch (origin)
                {
                    case SeekOrigin.Begin:
                        // Begin accepts any offset up to the length, so positioning exactly at the
                        // end is allowed.
                        if (offset > m_bytes.Length)
                            return -1;
                        m_position = (int)offset;
                        return m_position;
                    case SeekOrigin.Current:
                        // Current moves relative to the position, under the same upper bound.
                        if (offset + m_position > m_bytes.Length)
                            return -1;
                        m_position += (int)offset;
                        return m_position;
                    case SeekOrigin.End:
                        // End places the position offset bytes before the end: with 1000 bytes and
                        // offset 10 the position becomes 990.
                        if (m_bytes.Length - offset < 0)
                            return -1;
                        m_position = (int)(m_bytes.Length - offset);
                        return m_position;
                    default:
                        return -1;
                }
            }

            public override void Close(object clientData)
            {
            }

            /// <summary>
            /// Reports the full array length regardless of position.
            /// </summary>
            public override long Size(object clientData)
            {
                return m_bytes.Length;
            }
        }
    }
#pragma warning restore S3776
}
