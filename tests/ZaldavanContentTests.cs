/*
 * Runs zaldavan's Main inside the test process against PDFs built for each test, then checks the
 * XML result it writes and the HTML, image and PDF files it leaves in a fresh folder. Each test
 * passes a command name followed by positional arguments: paths, the key, and a password file,
 * where an empty string stands for no password file. Zaldavan runs a command and loads the result
 * XML back from the path it was given. Every test gets its own folder, which Dispose deletes with
 * all its files.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using UglyToad.PdfPig;
using Xunit;

namespace Program.Tests
{
    // zaldavan keeps its state in static fields, so the tests that run it in this process take turns.
    [Collection("zaldavan")]
    public class ZaldavanContentTests : IDisposable
    {
        const string Key = "DEBUG12345";
        /// <summary>
        /// xUnit builds one instance per test, so each test gets a folder of its own.
        /// </summary>
        readonly string dir = Run.NewFolder();

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        string File(string name)
        {
            return Path.Combine(dir, name);
        }

        string Text()
        {
            // Two pages: the first draws Hello PDF world upright at 72,700 with a plain Td move,
            // and the second sets a text matrix turned a quarter turn, so its words run up the
            // page.
            return TestPdfs.Raw(dir, "text.pdf", "BT /F1 12 Tf 72 700 Td (Hello PDF world) Tj ET", "BT /F1 12 Tf 0 1 -1 0 300 100 Tm (Second page) Tj ET");
        }

        /// <summary>
        /// The result path appears twice: once among the arguments the program writes to, and once
        /// as the file read back here.
        /// </summary>
        XElement Zaldavan(string result, params string[] args)
        {
            Run.Main(typeof(zaldavan.Program), args);
            return XElement.Load(result);
        }

        [Theory]
        [InlineData(true, "1", "true", "5")]
        [InlineData(false, "0", "false", "0")]
        public void ChecksWhetherPagesHaveText(bool text, string outcode, string hasText, string words)
        {
            // The text PDF has five words over two pages (Hello PDF world, Second page), which
            // gives NumWords 5; the scanned one holds only a black image and has no words.
            string pdf = text ? Text() : TestPdfs.Scanned(dir, false, Color.Black);

            XElement result = Zaldavan(File("result.xml"), "CHECK_HAS_TEXT", pdf, File("result.xml"), Key, "");

            Assert.Equal(outcode, (string)result.Attribute("outcode"));
            Assert.Equal(hasText, (string)result.Element("HasText"));
            Assert.Equal(words, (string)result.Element("NumWords"));
        }

        [Theory]
        [InlineData(false, "1")]
        [InlineData(true, "0")]
        public void TellsAScannedImagePdfFromATextPdf(bool text, string outcode)
        {
            string pdf = text ? Text() : TestPdfs.Scanned(dir, false, Color.Black);

            // CHECK_TYPE has the opposite sense to CHECK_HAS_TEXT: 1 for the scanned image PDF and
            // 0 for the text one. The document information's Creator element is written in both
            // cases.
            XElement result = Zaldavan(File("result.xml"), "CHECK_TYPE", pdf, File("result.xml"), Key, "");

            Assert.Equal(outcode, (string)result.Attribute("outcode"));
            Assert.NotNull(result.Element("PdfDocumentInformation").Element("Creator"));
        }

        [Fact]
        public void ExtractsTheWordsOfEachPageAsHocr()
        {
            // The two 300s set the rendering resolution: a 612 by 792 point page at 300/72 pixels
            // per point gives the 2550 by 3300 pixel page box asserted next.
            XElement result = Zaldavan(File("result.xml"), "EXTRACT_TEXT", Text(), File("text"), Key, "", "", "300", "300", File("result.xml"), "1", "1", "1", "0", "80", "0");

            Assert.Equal("0", (string)result.Attribute("outcode"));
            // Output names carry three five-digit numbers: the position in the output, the
            // zero-based page index and the number of pages written. So text_00000_00000_00002 is
            // the first of two pages.
            string html = System.IO.File.ReadAllText(File("text_00000_00000_00002.html"));
            Assert.Contains("bbox 0 0 2550 3300", html);
            // "Hello" stands on the baseline at 700 points from the bottom of the page, 72 from the left, capitals 8.6 high.
            int[] hello = System.Text.RegularExpressions.Regex.Match(html, "bbox (\\d+) (\\d+) (\\d+) (\\d+); x_wconf 100\">Hello<").Groups.Cast<System.Text.RegularExpressions.Group>().Skip(1).Select(g => int.Parse(g.Value)).ToArray();
            // Traced at 300/72 pixels per point: the left edge at 72 points gives 300 px, and the
            // baseline sits 792 - 700 = 92 points from the top, about 383 px. The capital top at
            // 92 - 8.6 = 83.4 points is about 347 px, and the right edge near 414 px matches
            // Hello's width of about 27 points at 12 point size. Each range allows a few pixels
            // for font metrics.
            Assert.InRange(hello[0], 300, 308);
            Assert.InRange(hello[1], 342, 350);
            Assert.InRange(hello[2], 410, 418);
            Assert.InRange(hello[3], 380, 388);
            // The second page's words, drawn with the turned text matrix, are tagged with the
            // R_LEFTTEXT class.
            Assert.Contains("R_LEFTTEXT\">Second</span>", System.IO.File.ReadAllText(File("text_00001_00001_00002.html")));
        }

        [Theory]
        [InlineData("2,1", "text_00000_00001_00002.html text_00001_00000_00002.html")]
        [InlineData("1a,2", "text_00000_00001_00001.html")]
        public void ExtractsTheListedPagesInTheirOrderSkippingWhatIsNoPageNumber(string pages, string files)
        {
            // At 72 by 72 the page renders at one pixel per point, and the pages argument lists
            // one-based page numbers in the order they are wanted.
            XElement result = Zaldavan(File("result.xml"), "EXTRACT_TEXT", Text(), File("text"), Key, "", pages, "72", "72", File("result.xml"), "0", "0", "0", "0", "80", "0");

            Assert.Equal("0", (string)result.Attribute("outcode"));
            // For "2,1", page 2 (index 1) comes out first and page 1 second, both out of a count
            // of two. For "1a,2", the entry 1a is skipped and page 2 is left alone, so the count
            // is 1.
            Assert.Equal(files, string.Join(" ", Directory.GetFiles(dir, "text_*").Select(Path.GetFileName).OrderBy(n => n)));
        }

        [Theory]
        [InlineData("0", "0", "Inside Edge Outside Offpage")]
        [InlineData("1", "0", "Inside Edge Outside")]
        [InlineData("0", "1", "Inside Edge")]
        public void LeavesOutTextOutsideThePageOrItsClippingPathOnlyWhenAsked(string omitOutside, string omitHidden, string words)
        {
            // "Edge" runs over the right side of the clipping path, so part of it shows.
            string pdf = TestPdfs.Raw(dir, "clipped.pdf", "q 100 100 200 200 re W n BT /F1 12 Tf 150 150 Td (Inside) Tj ET BT /F1 12 Tf 280 200 Td (Edge) Tj ET BT /F1 12 Tf 400 600 Td (Outside) Tj ET Q BT /F1 12 Tf 700 700 Td (Offpage) Tj ET");

            // The clip rectangle spans 100 to 300 points in both directions. Inside at 150,150
            // lies within it, Outside at 400,600 is on the page but outside the clip, and Offpage
            // at 700,700 lies past the 612 point page width. Omitting outside text drops only
            // Offpage, while omitting hidden text also drops Outside but keeps the partly visible
            // Edge.
            Zaldavan(File("result.xml"), "EXTRACT_TEXT", pdf, File("text"), Key, "", "", "72", "72", File("result.xml"), omitOutside, "0", omitHidden, "0", "80", "0");

            // Only words reported with x_wconf 100 are collected, in the order they appear in the
            // file.
            Assert.Equal(words, string.Join(" ", System.Text.RegularExpressions.Regex.Matches(System.IO.File.ReadAllText(File("text_00000_00000_00001.html")), "x_wconf 100\">(\\w+)<")
                .Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Value)));
        }

        [Fact]
        public void ExtractsTheImagesAndTheOnePagePdfsOfTheirPages()
        {
            // A scanned PDF whose pages hold a red and a blue image.
            string pdf = TestPdfs.Scanned(dir, true, Color.Red, Color.Blue);

            // Besides the result XML, the command writes an info file named after the result with
            // .info.xml appended.
            XElement result = Zaldavan(File("result.xml"), "EXTRACT_IMAGES", pdf, File("img"), Key, "", "1", File("result.xml"), "", "1", "0", "80");

            Assert.Equal("0", (string)result.Attribute("outcode"));
            Assert.True(System.IO.File.Exists(File("result.xml.info.xml")));
            // Each image is saved at its full 850 pixel width, together with a _NoOCR.html file
            // and a one-page PDF ending in _0.pdf that is 612 points wide and holds only that
            // image.
            foreach (string image in new[] { "img_00000_00003.00010000", "img_00001_00003.00020000" })
            {
                using (var bitmap = new Bitmap(File(image)))
                    Assert.Equal(850, bitmap.Width);
                Assert.True(System.IO.File.Exists(File(image + "_NoOCR.html")));
                using (PdfDocument page = PdfDocument.Open(File(image + "_0.pdf")))
                {
                    Assert.Equal(612, page.GetPage(1).Width);
                    Assert.Single(page.GetPage(1).GetImages());
                }
            }
        }

        [Fact]
        public void ExtractsTheListedImagesNarrowedAndAnImageOffThePage()
        {
            // Pages 3 and 2, each an 850 pixel image 8.5 inches (216 mm) wide, are narrowed to 100 mm when over 210 mm.
            Zaldavan(File("result.xml"), "EXTRACT_IMAGES", TestPdfs.Scanned(dir, true, Color.Red, Color.Blue), File("img"), Key, "", "0", File("result.xml"), "3,2", "0", "0", "80", "0", "0", "210", "100");

            // The listed pages come out in the order given: page 3's image at position 0, then
            // page 2's at position 1.
            Assert.Equal(new[] { "img_00000_00003.00020000", "img_00001_00003.00010000" }, Directory.GetFiles(dir, "img_*").Select(Path.GetFileName).OrderBy(n => n));
            // 850 pixels over 8.5 inches is 100 pixels per inch, and 216 mm is over the 210 mm
            // limit, so the width becomes 100 mm: 100 / 25.4 * 100 = 393.7, cut to 393 pixels.
            Assert.Equal(393, RenderFiles.ImageSize(dir, "img_00000_00003.00020000").Width);

            // A black and white page image of the same size is narrowed too.
            string bw = TestPdfs.Raw(dir, "bw.pdf", "q 612 0 0 792 0 0 cm BI /W 850 /H 1100 /BPC 1 /CS /G ID " + new string('\0', 107 * 1100) + " EI Q");
            Zaldavan(File("bw.xml"), "EXTRACT_IMAGES", bw, File("bw"), Key, "", "0", File("bw.xml"), "", "0", "0", "80", "0", "0", "210", "100");
            Assert.Equal(393, RenderFiles.ImageSize(dir, "bw_00000_00001.00000000").Width);

            // An image left of the page is not counted among its images, and is saved from the page's plain image list.
            var document = new PdfSharp.Pdf.PdfDocument();
            using (PdfSharp.Drawing.XGraphics graphics = PdfSharp.Drawing.XGraphics.FromPdfPage(document.AddPage()))
            using (PdfSharp.Drawing.XImage image = PdfSharp.Drawing.XImage.FromFile(File("scan.jpg")))
                graphics.DrawImage(image, -620, 0, 612, 792);
            document.Save(File("off.pdf"));
            Zaldavan(File("off.xml"), "EXTRACT_IMAGES", File("off.pdf"), File("off"), Key, "", "0", File("off.xml"), "", "0", "0", "80");

            Assert.True(System.IO.File.Exists(File("off_00000_00001.00000000")));
        }

        [Fact]
        public void TurnsSidewaysAndUpsideDownPagesUpright()
        {
            // Builds five words at y = 100, 140, ..., 260, each drawn with the given text matrix
            // followed by x = 300.
            Func<string, string> words = matrix => string.Concat(Enumerable.Range(0, 5).Select(i => "BT /F1 12 Tf " + matrix + " " + (100 + 40 * i) + " Tm (Word" + i + ") Tj ET\n"));
            // The four pages turn their text a quarter turn counterclockwise, a quarter turn
            // clockwise, a half turn and not at all. The program answers with page rotations of
            // 90, 270, 180 and 0.
            string pdf = TestPdfs.Raw(dir, "turned.pdf", words("0 1 -1 0 300"), words("0 -1 1 0 300"), words("-1 0 0 -1 300"), words("1 0 0 1 300"));

            Run.Main(typeof(zaldavan.Program), "ORIENTATE_PDF", pdf, File("upright.pdf"), Key, "");
            // Running again on its own output must leave every rotation as it is, so a page
            // already turned upright is not turned a second time.
            Run.Main(typeof(zaldavan.Program), "ORIENTATE_PDF", File("upright.pdf"), File("again.pdf"), Key, "");

            foreach (string output in new[] { "upright.pdf", "again.pdf" })
                using (var upright = PdfSharp.Pdf.IO.PdfReader.Open(File(output), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
                    Assert.Equal(new[] { 90, 270, 180, 0 }, upright.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(p => p.Rotate));
        }

        [Fact]
        public void CoversAndReplacesText()
        {
            // File places this C:/TEMP folder inside the test folder, where the run below leaves
            // TEST.PDF with the replaced text. The folder is made before the run.
            Directory.CreateDirectory(File("C:/TEMP"));
            string job = File("replace.xml");
            // The job asks to replace 1234 with 9999 and to hide a 300 by 30 box whose left edge
            // is at 60.5.
            new XElement("velbenia", new XElement("replaces", new XElement("replace", new XAttribute("s", "1234"), new XAttribute("d", "9999"))),
                new XElement("hides", new XElement("hide", new XAttribute("x", "60.5"), new XAttribute("y", "180"), new XAttribute("sx", "300"), new XAttribute("sy", "30")))).Save(job);

            // On a machine that writes a decimal comma, the job's numbers keep their decimal point.
            string pdf = TestPdfs.EmbeddedFont(dir);
            Run.ExeInLanguage("de_DE.UTF-8", dir, "003_zaldavan/bin/Debug/net48/zaldavan.exe", "REPLACE_PDF_TEXT", pdf, File("covered.pdf"), Key, "", job);

            using (PdfDocument replaced = PdfDocument.Open(File("C:/TEMP/TEST.PDF")))
                Assert.Equal(new[] { "9999", "Invoice", "Secret", "data", "here", "number" }, replaced.GetPage(1).GetWords().Select(w => w.Text).OrderBy(w => w, StringComparer.Ordinal));
            using (PdfDocument original = PdfDocument.Open(pdf))
            using (PdfDocument covered = PdfDocument.Open(File("covered.pdf")))
            {
                // The filled paths are the cover boxes. One of them is the requested hide box,
                // whose left edge of 60.5 kept its decimal point under the German locale.
                var boxes = covered.GetPage(1).Paths.Where(p => p.IsFilled).Select(p => p.GetBoundingRectangle().Value).ToList();
                Assert.Equal(7, boxes.Count);
                Assert.Contains(boxes, b => Math.Abs(b.Left - 60.5) < 0.01 && Math.Abs(b.Width - 300) < 0.01);
                Assert.Contains("9999", covered.GetPage(1).GetWords().Select(w => w.Text));
                // Each word of the original page must lie wholly inside one of the filled boxes.
                Assert.All(original.GetPage(1).GetWords(), w => Assert.Contains(boxes, b => b.Left <= w.BoundingBox.Left && b.Right >= w.BoundingBox.Right
                    && b.Bottom <= w.BoundingBox.Bottom && b.Top >= w.BoundingBox.Top));
            }
        }

        [Theory]
        [InlineData("wrong", "-2")]
        [InlineData(null, "-1")]
        public void AWrongPasswordOrAFileThatIsNoPdfFails(string password, string outcode)
        {
            string pdf = File("no.pdf");
            // A null password stands for a text file that is no PDF, read without a password file.
            // Otherwise a PDF locked with u5er is opened with a password file holding the wrong
            // password.
            if (password == null)
                System.IO.File.WriteAllText(pdf, "no pdf");
            else
                pdf = TestPdfs.OnePage(dir, "u5er");

            XElement result = Zaldavan(File("result.xml"), "CHECK_HAS_TEXT", pdf, File("result.xml"), Key, password == null ? "" : RenderFiles.PasswordFile(dir, password));

            // A wrong password gives -2, and a file that is no PDF gives -1.
            Assert.Equal(outcode, (string)result.Attribute("outcode"));
        }
    }
}
