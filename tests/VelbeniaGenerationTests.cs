/*
 * Runs the velbenia executable on jobs written as XML in a per-test folder and checks the files it
 * produces with PdfPig, PdfSharp and System.Drawing. Generate and Sign build the job file and call
 * Run.ExeIn with the mode, job, result path, Key and a password file. The outcome lands in
 * result.xml, which each later run overwrites, so a test reads it right after the call it checks.
 * The tests cover image PDFs with an invisible hOCR text layer, joining with bookmarks, signing,
 * text and image extraction, and failures that must leave no PDF behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using UglyToad.PdfPig;
using Xunit;

namespace Program.Tests
{
    // velbenia's generation keeps its settings in static fields, so each run is its own process.
    public class VelbeniaGenerationTests : IDisposable
    {
        const string Key = "DEBUG12345";
        const string Exe = "006_velbenia/bin/Debug/net48/velbenia.exe";
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder, and
        /// Dispose deletes it with everything in it.
        /// </summary>
        readonly string dir = Run.NewFolder();

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Joins a name onto the test folder. Because this method is named File, the tests write
        /// System.IO.File for the framework class.
        /// </summary>
        string File(string name)
        {
            return Path.Combine(dir, name);
        }

        void Generate(string mode, XElement document, string passwordFile, params XElement[] pages)
        {
            // The job root holds the document settings followed by a pages element with one page
            // element per input.
            new XElement("velbenia", document, new XElement("pages", pages)).Save(File("job.xml"));
            // Every run reuses job.xml and result.xml, so a later Generate replaces the earlier
            // result.
            Run.ExeIn(dir, Exe, mode, File("job.xml"), File("result.xml"), Key, passwordFile);
        }

        static XElement Page(string source, params object[] content)
        {
            // content carries extra attributes such as srchocr or bookmark next to the source
            // path.
            return new XElement("page", new XAttribute("srcimage", source), content);
        }

        [Fact]
        public void GeneratesAJapaneseImagePdfAWithAnInvisibleTextLayerAndAUserPassword()
        {
            string scan = TestScans.Scan(dir, "page.png");
            // The hOCR words are swapped for Japanese ones, while their boxes stay at x 100 and x
            // 320.
            System.IO.File.WriteAllText(scan + ".hocr", System.IO.File.ReadAllText(scan + ".hocr").Replace(">Hello<", ">日本語<").Replace(">World<", ">テキスト<"));
            // The folder is also installationdir, so the profile copied here as rgb.icc is the one
            // PDF/A output embeds; the last check compares the embedded bytes with it.
            System.IO.File.Copy("/usr/share/color/icc/sRGB.icc", File("rgb.icc"));

            Generate("GENERATEPDFT", new XElement("document", new XElement("outputfilename", File("out.pdf")), new XElement("installationdir", dir), new XElement("pdfa", "true"),
                new XElement("PDFFonts", "Heisei Kaku Gothic W5 japanese font face (UniJIS-UCS2-H encoding)")), RenderFiles.PasswordFile(dir, "u5er"), Page(scan, new XAttribute("srchocr", scan + ".hocr")));

            // The page size is checked against the scan's own resolution: 850 px at 100 dpi gives
            // 850 / 100 * 72 = 612 points, compared to one decimal place.
            float dpi;
            using (System.Drawing.Image image = System.Drawing.Image.FromFile(scan))
                dpi = image.HorizontalResolution;
            using (PdfDocument pdf = PdfDocument.Open(File("out.pdf"), new ParsingOptions { Password = "u5er" }))
            {
                UglyToad.PdfPig.Content.Page page = pdf.GetPage(1);
                Assert.Equal(850 / dpi * 72, page.Width, 1);
                Assert.Single(page.GetImages());
                // Words are sorted by left edge so their order does not depend on extraction
                // order. The left edges are 100 * 0.72 = 72 and 320 * 0.72 = 230.4, which rounds
                // to 230.
                var words = page.GetWords().OrderBy(w => w.BoundingBox.Left).ToArray();
                Assert.Equal(new[] { "日本語", "テキスト" }, words.Select(w => w.Text));
                Assert.Equal(new[] { Math.Round(100 / dpi * 72), Math.Round(320 / dpi * 72) }, words.Select(w => Math.Round(w.BoundingBox.Left)));
                // TextRenderingMode.Neither means the glyphs are neither filled nor stroked, so
                // the text layer stays invisible over the image.
                Assert.All(page.Letters, l => Assert.Equal(UglyToad.PdfPig.Core.TextRenderingMode.Neither, l.RenderingMode));
            }
            // PdfSharp opens the encrypted file to reach the first /OutputIntents entry in the
            // catalog and compares its unfiltered profile stream with rgb.icc byte for byte.
            using (var encrypted = PdfSharp.Pdf.IO.PdfReader.Open(File("out.pdf"), "u5er", PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
                Assert.Equal(System.IO.File.ReadAllBytes(File("rgb.icc")), encrypted.Internals.Catalog.Elements.GetArray("/OutputIntents")
                    .Elements.GetDictionary(0).Elements.GetDictionary("/DestOutputProfile").Stream.UnfilteredValue);
            // Without the password, opening the file or reading its first page must fail.
            Assert.ThrowsAny<Exception>(() => PdfDocument.Open(File("out.pdf")).GetPage(1));
        }

        [Fact]
        public void JoinsPdfsWithBookmarksAndMetadataTheOutlinesHiddenWhenAsked()
        {
            string text = TestPdfs.Raw(dir, "text.pdf", "BT /F1 12 Tf 72 700 Td (First) Tj ET", "BT /F1 12 Tf 72 700 Td (Second) Tj ET");

            // bookmarkopen false is expected to leave the outline panel closed, which is checked
            // below as PageMode.UseNone. The password file argument is empty.
            Generate("JOINPDFT", new XElement("document", new XElement("outputfilename", File("joined.pdf")), new XElement("Title", "Joined"), new XElement("bookmarkopen", "false"),
                    new XElement("CustomMetadata", new XElement("m", new XAttribute("name", "Batch"), new XAttribute("value", "42")))), "",
                Page(text, new XAttribute("bookmark", "Letters")), Page(TestPdfs.OnePage(dir), new XAttribute("bookmark", "Blank")));

            using (PdfDocument pdf = PdfDocument.Open(File("joined.pdf")))
            {
                Assert.Equal(3, pdf.NumberOfPages);
                Assert.Equal("Joined", pdf.Information.Title);
                // Custom metadata goes into the document information dictionary, and its value
                // prints as a PDF string in parentheses, which are trimmed before comparing.
                Assert.Equal("42", pdf.Information.DocumentInformationDictionary.Data["Batch"].ToString().Trim('(', ')'));
            }
            using (var outlined = PdfSharp.Pdf.IO.PdfReader.Open(File("joined.pdf"), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            {
                // Each source page gets its source's bookmark, so both pages of text.pdf appear as
                // Letters and the page of the one-page file appears as Blank.
                Assert.Equal(new[] { "Letters", "Letters", "Blank" }, outlined.Outlines.Select(o => o.Title));
                // Each outline's destination is found by reference in the page list, which gives
                // zero-based positions 0, 1 and 2.
                Assert.Equal(new[] { 0, 1, 2 }, outlined.Outlines.Select(o => Array.IndexOf(outlined.Pages.Cast<PdfSharp.Pdf.PdfPage>().ToArray(), o.DestinationPage)));
                Assert.Equal(PdfSharp.Pdf.PdfPageMode.UseNone, outlined.PageMode);
            }
        }

        /// <summary>
        /// Writes sign.xml asking for the three-page test PDF to be signed into signed.pdf with the
        /// .pfx and its password on Sign_Page -1, then returns the root of result.xml so callers
        /// can read outcode. The certificate password is carried in the XML, and the program's own
        /// password file argument is empty.
        /// </summary>
        XElement Sign(string certificate, string password)
        {
            new XElement("velbenia", new XElement("certificate", new XElement("inputfilename", TestPdfs.ThreePages(dir)), new XElement("outputfilename", File("signed.pdf")),
                new XElement("cert_type", "0"), new XElement("cert_from_file", certificate), new XElement("cert_password", password),
                new XElement("Sign_Reason", "Approved"), new XElement("Sign_Location", "Lab"), new XElement("Sign_ContactInfo", "anna@example.com"), new XElement("Sign_Page", "-1"),
                new XElement("SignPos", new XAttribute("SignPos_x", "-200"), new XAttribute("SignPos_y", "50"), new XAttribute("SignPos_width", "150"), new XAttribute("SignPos_height", "40")))).Save(File("sign.xml"));
            Run.ExeIn(dir, Exe, "DIGITALSIGNATURE_SIGN_PDF", File("sign.xml"), File("result.xml"), Key, "");
            return XElement.Load(File("result.xml"));
        }

        [Fact]
        public void SignsTheLastPageWithACertificateThatVerifies()
        {
            // outcode 0 means success here; the failure test expects 1 for a wrong certificate
            // password.
            Assert.Equal("0", (string)Sign(TestScans.Certificate(dir, "pfx"), "pfx").Attribute("outcode"));

            // CheckSignature throws if the CMS does not match the signed byte ranges. After that,
            // the raw text is searched for the signature dictionary's entries and the field name.
            string text = TestScans.CheckSignature(File("signed.pdf"));
            Assert.Contains("/Reason(Approved)", text);
            Assert.Contains("/ContactInfo(anna@example.com)", text);
            Assert.Contains("/T(Signature)", text);
            // GET_DOC_INFO writes its details to the output path plus .info.xml. A Page of 3 there
            // shows that Sign_Page -1 picked the last of the three pages.
            Run.ExeIn(dir, Exe, "GET_DOC_INFO", File("signed.pdf"), File("info.xml"), Key, "");
            XElement signature = XElement.Load(File("info.xml.info.xml")).Element("DigitalSignatures").Element("Signature");
            Assert.Equal(new[] { "3", "Lab", "Approved" }, new[] { "Page", "Location", "Reason" }.Select(n => (string)signature.Element(n)));
        }

        [Fact]
        public void ExtractsTheWordsAsHocrAndTheImagesOfEachPage()
        {
            // Output files are named base_sequence_page_count, with zero-based sequence and page
            // numbers. Page 2, listed second of two, therefore becomes
            // text_00001_00001_00002.html.
            Run.ExeIn(dir, Exe, "EXTRACT_TEXT", TestPdfs.ThreePages(dir), File("text"), Key, "", "3,2", "72", "72", File("text.xml"));
            // The text matrix 0 1 -1 0 turns this word 90 degrees, and it must still come out as
            // one hOCR word.
            Run.ExeIn(dir, Exe, "EXTRACT_TEXT", TestPdfs.Raw(dir, "sideways.pdf", "BT /F1 12 Tf 0 1 -1 0 300 100 Tm (Sideways) Tj ET"), File("side"), Key, "", "", "72", "72", File("side.xml"));
            Run.ExeIn(dir, Exe, "EXTRACT_IMAGES", TestPdfs.Scanned(dir, true, System.Drawing.Color.Black), File("img"), Key, "", "1", File("img.xml"), "", "1");

            string text = System.IO.File.ReadAllText(File("text_00001_00001_00002.html"));
            Assert.Contains("title=\"bbox 73 83 ", text);
            // The semicolon stays literal in hOCR, unlike the %3B used in the info files.
            Assert.Contains(">ACME;</span>", text);
            Assert.Contains(">Sideways</span>", System.IO.File.ReadAllText(File("side_00000_00000_00001.html")));
            Assert.Equal("0", (string)XElement.Load(File("img.xml")).Attribute("outcode"));
            // Each image comes with a one-page PDF and a NoOCR html file, and the image file
            // itself has no extension.
            Assert.Equal(new[] { "img_00000_00000.00000000", "img_00000_00000.00000000_0.pdf", "img_00000_00000.00000000_NoOCR.html" },
                Directory.GetFiles(dir, "img_*").Select(Path.GetFileName).OrderBy(f => f));
            using (var image = System.Drawing.Image.FromFile(File("img_00000_00000.00000000")))
                Assert.Equal(850, image.Width);
        }

        [Fact]
        public void AMissingImageOutputNodeOrProfileWritesNoPdfAndAWrongCertificatePasswordFails()
        {
            // Neither a missing source image nor a document without outputfilename may produce any
            // PDF.
            Generate("GENERATEPDFT", new XElement("document", new XElement("outputfilename", File("out.pdf"))), "", Page(File("missing.png")));
            Generate("GENERATEPDFT", new XElement("document"), "", Page(TestScans.Scan(dir, "page.png")));

            Assert.Empty(Directory.GetFiles(dir, "*.pdf"));

            // PDF/A needs rgb.icc in installationdir.
            System.IO.File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", File("Verdana.ttf"));
            Generate("GENERATEPDFT", new XElement("document", new XElement("outputfilename", File("out.pdf")), new XElement("installationdir", dir), new XElement("pdfa", "true")), "",
                Page(TestScans.Scan(dir, "page.png")));
            Assert.Equal("1", (string)XElement.Load(File("result.xml")).Attribute("outcode"));
            // Joining fails the same way, and its errortext names the missing rgb.icc.
            Generate("JOINPDFT", new XElement("document", new XElement("outputfilename", File("joined.pdf")), new XElement("installationdir", dir), new XElement("pdfa", "true")), "",
                Page(TestPdfs.OnePage(dir)));
            Assert.Contains("rgb.icc", (string)XElement.Load(File("result.xml")).Element("errortext"));
            // Only the one.pdf input made by TestPdfs.OnePage remains, because neither failed
            // PDF/A run wrote its output.
            Assert.Equal(new[] { "one.pdf" }, Directory.GetFiles(dir, "*.pdf").Select(Path.GetFileName));
            // The certificate is made with the password pfx but the signing job gives wrong, so
            // signing must report outcode 1.
            Assert.Equal("1", (string)Sign(TestScans.Certificate(dir, "pfx"), "wrong").Attribute("outcode"));
        }
    }
}
