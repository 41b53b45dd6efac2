/*
 * Tests EvreLin.Program's GENERATE_MULTIPAGE_TIFF and FIX_TIFF modes and MultipageTiff.FixTiff by
 * building input images in a temporary folder, running the program and reading the output back
 * with LibTiff. TiffPage writes single-strip LZW TIFF pages of a chosen bit depth and photometric,
 * and Image writes solid blue PNG or JPEG files through System.Drawing. Job writes the velbenia
 * job that Generate hands to the program. Most checks compare the output's compression,
 * photometric and every scanline against the source, so a page kind that must stay lossless is
 * caught if it changes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BitMiracle.LibTiff.Classic;
using EvreLin;
using Xunit;

namespace Program.Tests
{
    public class EvreLinTests : IDisposable
    {
        /// <summary>
        /// Key passed on every run; WrongKeyWritesNothing uses a different one.
        /// </summary>
        const string Key = "DEBUG12345";
        readonly string dir = Run.NewFolder();

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // Writes a one-strip TIFF page whose row r is rows(r), with the colour map ramp r when given.
        string TiffPage(string name, int width, int height, int bits, int samples, Photometric photometric, Func<int, byte[]> rows, short[] ramp = null)
        {
            string path = Path.Combine(dir, name);
            using (Tiff tiff = Tiff.Open(path, "w"))
            {
                tiff.SetField(TiffTag.IMAGEWIDTH, width);
                tiff.SetField(TiffTag.IMAGELENGTH, height);
                tiff.SetField(TiffTag.BITSPERSAMPLE, bits);
                tiff.SetField(TiffTag.SAMPLESPERPIXEL, samples);
                tiff.SetField(TiffTag.PHOTOMETRIC, photometric);
                tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                tiff.SetField(TiffTag.COMPRESSION, Compression.LZW);
                tiff.SetField(TiffTag.ROWSPERSTRIP, height);
                if (ramp != null)
                    tiff.SetField(TiffTag.COLORMAP, ramp, ramp.Reverse().ToArray(), ramp);
                // rows(r) must supply one full scanline for row r, written in order from 0.
                for (int r = 0; r < height; r++)
                    tiff.WriteScanline(rows(r), r);
            }
            return path;
        }

        string Bilevel()
        {
            // A 64 x 16 page at 1 bit per pixel has 8-byte rows. The first and last bytes vary
            // with r (row 3 starts 0x03 and ends 0xFC), so every row differs, and the fixed middle
            // bytes mix solid, empty and alternating bit patterns.
            return TiffPage("bw.tif", 64, 16, 1, 1, Photometric.MINISWHITE, r => new byte[] { (byte)r, 0xF0, 0x0F, 0xFF, 0, 0xAA, 0x55, (byte)(255 - r) });
        }

        string Page(string kind)
        {
            // 40 x 30 indices where row r is all r*8 (row 29 is 232, still below 256); the ramp
            // scales each index by 257 into the 16-bit colour range.
            if (kind == "palette")
                return TiffPage("palette.tif", 40, 30, 8, 1, Photometric.PALETTE, r => Enumerable.Repeat((byte)(r * 8), 40).ToArray(), Enumerable.Range(0, 256).Select(i => (short)(i * 257)).ToArray());
            // A 40-pixel RGB row holds 40*3 = 120 bytes at 8 bits and 240 at 16, which 15*bits
            // yields.
            int bits = kind == "rgb16" ? 16 : 8;
            return kind == "bilevel" ? Bilevel() : TiffPage("rgb.tif", 40, 30, bits, 3, Photometric.RGB, r => Enumerable.Repeat((byte)(r * 8), 15 * bits).ToArray());
        }

        /// <summary>
        /// Saves a width x height bitmap cleared to solid blue in the given format; the merge test
        /// checks that the blue survives on its page.
        /// </summary>
        string Image(string name, ImageFormat format, int width, int height)
        {
            string path = Path.Combine(dir, name);
            using (var bitmap = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                    g.Clear(Color.Blue);
                bitmap.Save(path, format);
            }
            return path;
        }

        /// <summary>
        /// Always writes dir/job.xml, replacing any earlier job. Each path becomes a page srcimage
        /// in the order given.
        /// </summary>
        string Job(string colorcomp, string output, params string[] pages)
        {
            string job = Path.Combine(dir, "job.xml");
            new XElement("velbenia",
                new XElement("document", new XElement("outputfilename", output), new XElement("colorcomp", colorcomp), new XElement("JpgQuality", 80)),
                new XElement("pages", pages.Select(p => new XElement("page", new XAttribute("srcimage", p))))).Save(job);
            return job;
        }

        XElement Generate(string colorcomp, string output, params string[] pages)
        {
            string result = Path.Combine(dir, "result.xml");
            // Arguments are mode, job path, result path and key; in these tests outcode is "0" on
            // success and "1" on failure.
            Run.Main(typeof(EvreLin.Program), "GENERATE_MULTIPAGE_TIFF", Job(colorcomp, output, pages), result, Key);
            return XElement.Load(result);
        }

        /// <summary>
        /// Reads one scanline of the current directory into a ScanlineSize buffer, failing the test
        /// if LibTiff cannot read it.
        /// </summary>
        static byte[] Row(Tiff tiff, int row)
        {
            var buffer = new byte[tiff.ScanlineSize()];
            Assert.True(tiff.ReadScanline(buffer, row));
            return buffer;
        }

        [Theory]
        [InlineData("JPEG", Compression.JPEG)]
        [InlineData("RLE", Compression.LZW)]
        public void MergesTiffPngAndJpegPagesIntoOneTiff(string colorcomp, Compression expected)
        {
            // An 8-bit RGB page whose rows are 120 zero bytes each.
            string rgb = TiffPage("rgb.tif", 40, 30, 8, 3, Photometric.RGB, r => new byte[120]);
            string output = Path.Combine(dir, "out.tif");

            // The widths 40, 50 and 24 let the loop below check that the pages keep the job's
            // order.
            XElement result = Generate(colorcomp, output, rgb, Image("p.png", ImageFormat.Png, 50, 20), Image("j.jpg", ImageFormat.Jpeg, 24, 16));

            Assert.Equal("0", (string)result.Attribute("outcode"));
            using (Tiff tiff = Tiff.Open(output, "r"))
            {
                Assert.Equal(3, tiff.NumberOfDirectories());
                int[] widths = { 40, 50, 24 };
                for (short page = 0; page < 3; page++)
                {
                    tiff.SetDirectory(page);
                    Assert.Equal(widths[page], tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt());
                    // With JPEG every page, the TIFF one included, is JPEG-compressed; with RLE
                    // these colour pages fall back to LZW.
                    Assert.Equal(expected, (Compression)tiff.GetField(TiffTag.COMPRESSION)[0].ToInt());
                }
                tiff.SetDirectory(1);
                byte[] blue = Row(tiff, 0);
                // Samples are interleaved red, green, blue, so index 0 is the first pixel's red
                // and 2 its blue; loose bounds allow for lossy compression.
                Assert.True(blue[2] > 200 && blue[0] < 50, "the PNG page is blue");
            }
        }

        /// <summary>
        /// Bilevel pages never get JPEG and become CCITT RLE only under RLE. Colour pages under
        /// RLE, and 16-bit or palette pages under JPEG, stay LZW.
        /// </summary>
        [Theory]
        [InlineData("LZW", "bilevel", Compression.LZW)]
        [InlineData("JPEG", "bilevel", Compression.LZW)]
        [InlineData("RLE", "bilevel", Compression.CCITTRLE)]
        [InlineData("RLE", "rgb", Compression.LZW)]
        [InlineData("JPEG", "rgb16", Compression.LZW)]
        [InlineData("JPEG", "palette", Compression.LZW)]
        [InlineData("NONE", "bilevel", Compression.NONE)]
        public void BilevelAndColourPagesKeepTheirPixels(string colorcomp, string kind, Compression expected)
        {
            string page = Page(kind);
            string output = Path.Combine(dir, "out.tif");

            Assert.Equal("0", (string)Generate(colorcomp, output, page).Attribute("outcode"));

            using (Tiff input = Tiff.Open(page, "r"))
            using (Tiff tiff = Tiff.Open(output, "r"))
            {
                Assert.Equal(expected, (Compression)tiff.GetField(TiffTag.COMPRESSION)[0].ToInt());
                // Photometric must carry over, so a MINISWHITE page is not inverted and a palette
                // page stays indexed.
                Assert.Equal(input.GetField(TiffTag.PHOTOMETRIC)[0].ToInt(), tiff.GetField(TiffTag.PHOTOMETRIC)[0].ToInt());
                // Every scanline must match byte for byte.
                for (int r = 0; r < input.GetField(TiffTag.IMAGELENGTH)[0].ToInt(); r++)
                    Assert.Equal(Row(input, r), Row(tiff, r));
            }
        }

        [Fact]
        public void MissingPageFileFails()
        {
            // The first page is readable and only the second is missing, yet the whole job fails.
            XElement result = Generate("LZW", Path.Combine(dir, "out.tif"), Bilevel(), Path.Combine(dir, "missing.png"));

            Assert.Equal("1", (string)result.Attribute("outcode"));
            Assert.Contains("missing.png", (string)result.Element("errortext"));
            // No partial one-page output is left behind.
            Assert.False(File.Exists(Path.Combine(dir, "out.tif")));
        }

        [Fact]
        public void FixTiffWritesEveryReadablePage()
        {
            string merged = Path.Combine(dir, "merged.tif");
            // merged.tif holds an RGB, a bilevel and a palette page, so FIX_TIFF has to copy three
            // different layouts.
            Generate("LZW", merged, Page("rgb"), Bilevel(), Page("palette"));
            string output = Path.Combine(dir, "fixed.tif");

            // FIX_TIFF takes the source file, result path and key, then the output path as a fifth
            // argument.
            Run.Main(typeof(EvreLin.Program), "FIX_TIFF", merged, Path.Combine(dir, "fixed.xml"), Key, output);

            Assert.Equal("0", (string)XElement.Load(Path.Combine(dir, "fixed.xml")).Attribute("outcode"));
            using (Tiff input = Tiff.Open(merged, "r"))
            using (Tiff tiff = Tiff.Open(output, "r"))
            {
                Assert.Equal(3, tiff.NumberOfDirectories());
                for (short page = 0; page < 3; page++)
                {
                    input.SetDirectory(page);
                    tiff.SetDirectory(page);
                    // Each rewritten page must have strip offsets as well as matching photometric,
                    // height and rows.
                    Assert.NotNull(tiff.GetField(TiffTag.STRIPOFFSETS));
                    Assert.Equal(input.GetField(TiffTag.PHOTOMETRIC)[0].ToInt(), tiff.GetField(TiffTag.PHOTOMETRIC)[0].ToInt());
                    int height = input.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
                    Assert.Equal(height, tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt());
                    for (int r = 0; r < height; r++)
                        Assert.Equal(Row(input, r), Row(tiff, r));
                }
            }
        }

        [Fact]
        public void FixTiffCropsAPageCutShortToItsReadableRows()
        {
            // Three 40 x 30 grey pages, a strip a row; the third page's directory is written before its rows, and the
            // file is cut inside that page's eleventh row.
            string whole = Path.Combine(dir, "whole.tif"), cut = Path.Combine(dir, "cut.tif"), output = Path.Combine(dir, "fixed.tif");
            using (Tiff tiff = Tiff.Open(whole, "w"))
                for (int page = 0; page < 3; page++)
                {
                    tiff.SetField(TiffTag.IMAGEWIDTH, 40);
                    tiff.SetField(TiffTag.IMAGELENGTH, 30);
                    tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
                    tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                    tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                    tiff.SetField(TiffTag.ROWSPERSTRIP, 1);
                    if (page == 2)
                        tiff.CheckpointDirectory();
                    for (int r = 0; r < 30; r++)
                        tiff.WriteScanline(Enumerable.Repeat((byte)(r * 8 + page), 40).ToArray(), r);
                    tiff.WriteDirectory();
                }
            int rows;
            using (Tiff tiff = Tiff.Open(whole, "r"))
            {
                tiff.SetDirectory(2);
                // Despite its name, rows holds the byte offset of the third page's first strip.
                // With no compression and one 40-byte row per strip, that page's rows follow one
                // another from there.
                rows = tiff.GetField(TiffTag.STRIPOFFSETS)[0].ToIntArray()[0];
            }
            // Keeping offset + 10*40 + 20 bytes leaves ten whole rows of the third page and 20 of
            // the eleventh row's 40 bytes.
            File.WriteAllBytes(cut, File.ReadAllBytes(whole).Take(rows + 10 * 40 + 20).ToArray());

            // This run goes through the built executable, and its returned text is searched.
            string report = Run.Exe("007_EvreLin/bin/Debug/net48/EvreLin.exe", "FIX_TIFF", cut, Path.Combine(dir, "result.xml"), Key, output);

            // The report numbers pages and rows from 1, so row 11 is the one the cut falls in.
            Assert.Contains("gina 3: corrupta a partir de la fila 11", report);
            using (Tiff tiff = Tiff.Open(output, "r"))
            {
                // All three pages are still written. The damaged one is cropped to its ten whole
                // rows, and its last kept row (index 9) holds 9*8+2 = 74.
                Assert.Equal(3, tiff.NumberOfDirectories());
                tiff.SetDirectory(2);
                Assert.Equal(10, tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt());
                Assert.Equal(Enumerable.Repeat((byte)(9 * 8 + 2), 40), Row(tiff, 9));
            }
        }

        [Fact]
        public void FixTiffOfMissingFileFails()
        {
            // Called directly, FixTiff reports failure with no recovered pages and creates no
            // output file; the same input through Main gives outcode "1".
            var result = MultipageTiff.FixTiff(Path.Combine(dir, "missing.tif"), Path.Combine(dir, "fixed.tif"));

            Assert.False(result.Success);
            Assert.Equal(0, result.RecoveredPages);
            Assert.False(File.Exists(Path.Combine(dir, "fixed.tif")));
            Run.Main(typeof(EvreLin.Program), "FIX_TIFF", Path.Combine(dir, "missing.tif"), Path.Combine(dir, "result.xml"), Key, Path.Combine(dir, "fixed.tif"));
            Assert.Equal("1", (string)XElement.Load(Path.Combine(dir, "result.xml")).Attribute("outcode"));
        }

        [Fact]
        public void WrongKeyWritesNothing()
        {
            string output = Path.Combine(dir, "out.tif");
            string result = Path.Combine(dir, "result.xml");

            // With a key other than Key, the program writes neither the TIFF nor the result file.
            Run.Main(typeof(EvreLin.Program), "GENERATE_MULTIPAGE_TIFF", Job("LZW", output, Bilevel()), result, "0123456789ABCDEF0123456789ABCDEF");

            Assert.False(File.Exists(output));
            Assert.False(File.Exists(result));
        }
    }
}
