/*
 * Runs the built zaldavan.exe in the test folder for the commands that build PDFs from job XML
 * files or edit, stamp, sign and convert them. The output is then opened with PdfPig or PdfSharp
 * to check pages, words, images, metadata, outlines and signatures. Generate writes a velbenia job
 * holding a document element and a pages list, runs one command on it, and returns the result XML,
 * or null when none was written. The test folder doubles as installationdir: fonts and colour
 * profiles are copied into it as verdana.ttf and rgb.icc, and ErrorsAreReported shows a missing
 * rgb.icc reported as an error.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using UglyToad.PdfPig;
using Xunit;

namespace Program.Tests
{
    public class ZaldavanGenerationTests : IDisposable
    {
        const string Key = "DEBUG12345";
        const string Exe = "003_zaldavan/bin/Debug/net48/zaldavan.exe";
        readonly string dir = Run.NewFolder();

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        string File(string name)
        {
            return Path.Combine(dir, name);
        }

        XElement Generate(string mode, XElement document, params XElement[] pages)
        {
            // The job and result sit at the same two paths on every call, so a later Generate in
            // the same test overwrites the earlier job.
            string job = File("job.xml"), result = File("result.xml");
            new XElement("velbenia", document, new XElement("pages", pages)).Save(job);
            Run.ExeIn(dir, Exe, mode, job, result, Key, "");
            // A run that writes no result gives null here rather than an exception from Load.
            return System.IO.File.Exists(result) ? XElement.Load(result) : null;
        }

        static XElement Page(string image, params object[] content)
        {
            // The page names its source image or PDF in srcimage, and content adds further
            // attributes such as srchocr or bookmark, or child elements such as Annotations.
            return new XElement("page", new XAttribute("srcimage", image), content);
        }

        [Fact]
        public void GeneratesAnImagePdfWithAnInvisibleTextLayer()
        {
            // TestScans.Scan gives a page image whose hOCR lies beside it with .hocr appended;
            // that file is passed as srchocr.
            string scan = TestScans.Scan(dir, "page.png");

            Generate("GENERATEPDFT", new XElement("document", new XElement("outputfilename", File("out.pdf")), new XElement("installationdir", dir)),
                Page(scan, new XAttribute("srchocr", scan + ".hocr")));

            float dpi;
            // The image's own horizontal resolution sets the scale from pixels to points, so the
            // checks below follow whatever dpi the scan carries.
            using (Image image = Image.FromFile(scan))
                dpi = image.HorizontalResolution;
            using (PdfDocument pdf = PdfDocument.Open(File("out.pdf")))
            {
                UglyToad.PdfPig.Content.Page page = pdf.GetPage(1);
                // The page is as wide as the image at its resolution; at 100 dpi, 850 / 100 * 72 =
                // 612 points. It is compared to one decimal place.
                Assert.Equal(850 / dpi * 72, page.Width, 1);
                Assert.Single(page.GetImages());
                var hello = page.GetWords().Single(w => w.Text == "Hello");
                // Hello's left edge is expected at pixel 100 of the scan: 100 / dpi * 72 points,
                // which is 72 at 100 dpi, checked to whole points.
                Assert.Equal(100 / dpi * 72, hello.BoundingBox.Left, 0);
                // Rendering mode Neither means the glyphs are neither filled nor stroked, so the
                // text can be found and extracted but is not drawn over the image.
                Assert.All(hello.Letters, l => Assert.Equal(UglyToad.PdfPig.Core.TextRenderingMode.Neither, l.RenderingMode));
            }
        }

        [Fact]
        public void GeneratesAPdfAWithAUserPassword()
        {
            string scan = TestScans.Scan(dir, "page.png");
            // The PDF/A job reads its font and colour profile from installationdir, so they are
            // copied in as verdana.ttf and rgb.icc.
            System.IO.File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", File("verdana.ttf"));
            System.IO.File.Copy("/usr/share/color/icc/sRGB.icc", File("rgb.icc"));

            // A PDF/A written over a longer file keeps none of its bytes.
            System.IO.File.WriteAllBytes(File("old.pdf"), new byte[200000]);
            Generate("GENERATEPDFT", new XElement("document", new XElement("outputfilename", File("old.pdf")), new XElement("installationdir", dir), new XElement("pdfa", "true")),
                Page(scan, new XAttribute("srchocr", scan + ".hocr")));
            // 200000 zero bytes were there before; if any had been left beyond the new file's end,
            // the file would end in zeros rather than the %%EOF line.
            Assert.EndsWith("%%EOF\n", Encoding.ASCII.GetString(System.IO.File.ReadAllBytes(File("old.pdf"))), StringComparison.Ordinal);

            string job = File("job.xml");
            new XElement("velbenia", new XElement("document", new XElement("outputfilename", File("out.pdf")), new XElement("installationdir", dir), new XElement("pdfa", "true")),
                new XElement("pages", Page(scan, new XAttribute("srchocr", scan + ".hocr")))).Save(job);

            // The same PDF/A job, this time with a password file as the last argument, so the
            // output opens only with u5er.
            Run.ExeIn(dir, Exe, "GENERATEPDFT", job, File("result.xml"), Key, RenderFiles.PasswordFile(dir, "u5er"));

            using (PdfDocument pdf = PdfDocument.Open(File("out.pdf"), new ParsingOptions { Password = "u5er" }))
                Assert.Equal(new[] { "Hello", "World" }, pdf.GetPage(1).GetWords().Select(w => w.Text).OrderBy(w => w));
            // PDF encryption covers strings and streams but not dictionary keys, so /OutputIntents
            // can still be found in the raw bytes of the encrypted file.
            Assert.Contains("/OutputIntents", Encoding.ASCII.GetString(System.IO.File.ReadAllBytes(File("out.pdf"))));
            // Opening without the password fails, at the latest when the first page is read.
            Assert.ThrowsAny<Exception>(() => PdfDocument.Open(File("out.pdf")).GetPage(1));
        }

        [Fact]
        public void JoinsPdfsWithNestedBookmarksNotesAndMetadata()
        {
            // A two-page text PDF and a one-page PDF give three pages when joined.
            string text = TestPdfs.Raw(dir, "text.pdf", "BT /F1 12 Tf 72 700 Td (First) Tj ET", "BT /F1 12 Tf 72 700 Td (Second) Tj ET");
            string other = TestPdfs.OnePage(dir);

            // The bookmark splits at | into levels. Both pages of text.pdf get their own Chapter 1
            // entry, and all entries go under a single Part, as the outline asserts below show.
            XElement result = Generate("JOINPDFT", new XElement("document", new XElement("outputfilename", File("joined.pdf")), new XElement("installationdir", dir),
                    new XElement("Title", "Joined"), new XElement("CustomMetadata", new XElement("m", new XAttribute("name", "Batch"), new XAttribute("value", "42")))),
                Page(text, new XAttribute("bookmark", "Part|Chapter 1"), new XElement("Annotations", new XElement("a", new XAttribute("Pos_x", "100"), new XAttribute("Pos_y", "100"),
                    new XAttribute("Autor", "Anna"), new XAttribute("Contents", "Check this"), new XAttribute("iconName", "Comment"), new XAttribute("Fontsize", "10")))),
                Page(other, new XAttribute("bookmark", "Part|Chapter 2")));

            Assert.Equal("0", (string)result.Attribute("outcode"));
            using (PdfDocument pdf = PdfDocument.Open(File("joined.pdf")))
            {
                Assert.Equal(3, pdf.NumberOfPages);
                Assert.Equal("Joined", pdf.Information.Title);
                // ToString of the custom entry can wrap the value in parentheses, which Trim
                // strips before the compare.
                Assert.Equal("42", pdf.Information.DocumentInformationDictionary.Data["Batch"].ToString().Trim('(', ')'));
                // The annotation given for text.pdf appears on page 1 of the joined file.
                Assert.Equal("Check this", pdf.GetPage(1).ExperimentalAccess.GetAnnotations().Single().Content);
            }
            using (var outlined = PdfSharp.Pdf.IO.PdfReader.Open(File("joined.pdf"), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            {
                Assert.Equal("Part", outlined.Outlines.Single().Title);
                Assert.Equal(new[] { "Chapter 1", "Chapter 1", "Chapter 2" }, outlined.Outlines.Single().Outlines.Select(o => o.Title));
            }
        }

        [Fact]
        public void SavesTheFirstPageAsPdfA()
        {
            // SAVEASPDFA takes the input and output paths directly and the profile name PDFA2b
            // last. The two-page input comes out as a single page.
            Run.ExeIn(dir, Exe, "SAVEASPDFA", TestPdfs.Raw(dir, "text.pdf", "BT /F1 12 Tf 72 700 Td (First) Tj ET", "BT /F1 12 Tf 72 700 Td (Second) Tj ET"),
                File("pdfa.pdf"), Key, "", "PDFA2b");

            using (PdfDocument pdf = PdfDocument.Open(File("pdfa.pdf")))
            {
                Assert.Equal(1, pdf.NumberOfPages);
                // The program writes the Title IxsaLix into the document information.
                Assert.Equal("IxsaLix", pdf.Information.Title);
            }
            using (var pdfa = PdfSharp.Pdf.IO.PdfReader.Open(File("pdfa.pdf"), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            {
                PdfSharp.Pdf.PdfDictionary catalog = pdfa.Internals.Catalog;
                // The output intent embeds the system sRGB profile byte for byte; it is read back
                // unfiltered to compare with the file on disk.
                Assert.Equal(System.IO.File.ReadAllBytes("/usr/share/color/icc/sRGB.icc"), catalog.Elements.GetArray("/OutputIntents")
                    .Elements.GetDictionary(0).Elements.GetDictionary("/DestOutputProfile").Stream.UnfilteredValue);
                string xmp = Encoding.UTF8.GetString(catalog.Elements.GetDictionary("/Metadata").Stream.Value);
                // PDFA2b shows up in the XMP metadata as part 2, conformance B.
                Assert.Contains("<pdfaid:part>2</pdfaid:part>", xmp);
                Assert.Contains("<pdfaid:conformance>B</pdfaid:conformance>", xmp);
            }
        }

        [Fact]
        public void DrawsTheHocrTextOnTheFirstPage()
        {
            string scan = TestScans.Scan(dir, "page.png");
            // The font is copied into .fonts in the test folder as arial.ttf.
            Directory.CreateDirectory(File(".fonts"));
            System.IO.File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", File(".fonts/arial.ttf"));

            // After the output path come the hOCR file, two values of 100 and the unit Points. The
            // hOCR words end up on page 1 beside the page's own First.
            Run.ExeIn(dir, Exe, "ADD_GCLA_TO_PDF", TestPdfs.Raw(dir, "text.pdf", "BT /F1 12 Tf 72 700 Td (First) Tj ET"), File("gcla.pdf"), Key, "", scan + ".hocr", "100", "100", "Points");

            using (PdfDocument pdf = PdfDocument.Open(File("gcla.pdf")))
                Assert.Equal(new[] { "First", "Hello", "World" }, pdf.GetPage(1).GetWords().Select(w => w.Text).OrderBy(w => w));
        }

        [Fact]
        public void EditsAPdfWithEachKindOfObject()
        {
            using (var logo = new Bitmap(200, 100))
                logo.Save(File("logo.png"), ImageFormat.Png);
            // Every object shares page 1 and a 100 by 40 box at 72,100; only the type and its own
            // attributes differ.
            Func<string, object[], XElement> item = (type, attributes) => new XElement("o", new XAttribute("type", type), new XAttribute("pages", "1"), new XAttribute("Pos_x", "72"),
                new XAttribute("Pos_y", "100"), new XAttribute("Pos_width", "100"), new XAttribute("Pos_height", "40"), attributes);
            new XElement("chronoeditpdf", new XElement("inputfilename", TestPdfs.Raw(dir, "text.pdf", "BT /F1 12 Tf 72 700 Td (First) Tj ET")), new XElement("outputfilename", File("edited.pdf")),
                new XElement("Objs",
                    item("5000", new object[] { new XAttribute("text", "Stamped"), new XAttribute("size", "14") }),
                    item("5001", new object[] { new XAttribute("file", File("logo.png")), new XAttribute("Rotation", "0") }),
                    item("5003", new object[] { new XAttribute("text", "Boxed"), new XAttribute("size", "12"), new XAttribute("HorizontalAlign", "1"), new XAttribute("VerticalAlign", "0"), new XAttribute("Rotation", "0"), new XAttribute("ViewBox", "1") }),
                    item("5002", new object[] { new XAttribute("code", "12345678"), new XAttribute("codeType", "Code39"), new XAttribute("TextPos", "2") }),
                    item("5004", new object[] { new XAttribute("code", "Hello QR"), new XAttribute("codeType", "Qr") }),
                    item("5005", new object[] { new XAttribute("Autor", "Anna"), new XAttribute("Contents", "A note"), new XAttribute("iconName", "Note"), new XAttribute("Fontsize", "10") }))).Save(File("edit.xml"));

            Run.ExeIn(dir, Exe, "EDIT_PDF", File("edit.xml"), File("result.xml"), Key, "");

            using (PdfDocument pdf = PdfDocument.Open(File("edited.pdf")))
            {
                UglyToad.PdfPig.Content.Page page = pdf.GetPage(1);
                string[] words = page.GetWords().Select(w => w.Text).ToArray();
                // The input's content stream draws only the word First. So Stamped, Boxed, the
                // code text, the single image from logo.png and the more than 50 filled paths all
                // come from the added objects.
                Assert.Contains("Stamped", words);
                Assert.Contains("Boxed", words);
                Assert.Contains("12345678", words);
                Assert.Single(page.GetImages());
                Assert.True(page.Paths.Count(p => p.IsFilled) > 50);
                // The object with Autor and Contents becomes the page's only annotation.
                Assert.Equal("A note", page.ExperimentalAccess.GetAnnotations().Single().Content);
            }
        }

        XElement Sign(string certificate, string password)
        {
            // The signing job covers page 1 of a one-page PDF and names the certificate file and
            // its password; the outcome goes to result.xml.
            new XElement("velbenia", new XElement("certificate", new XElement("inputfilename", TestPdfs.OnePage(dir)), new XElement("outputfilename", File("signed.pdf")),
                new XElement("cert_type", "0"), new XElement("cert_from_file", certificate), new XElement("cert_password", password),
                new XElement("Sign_Reason", "Approved"), new XElement("Sign_Location", "Lab"), new XElement("Sign_ContactInfo", "anna@example.com"), new XElement("Sign_Page", "1"))).Save(File("sign.xml"));
            Run.ExeIn(dir, Exe, "DIGITALSIGNATURE_SIGN_PDF", File("sign.xml"), File("result.xml"), Key, "");
            return XElement.Load(File("result.xml"));
        }

        [Fact]
        public void SignsAPdfWithACertificateThatVerifies()
        {
            // The certificate made with password pfx signs with outcode 0.
            Assert.Equal("0", (string)Sign(TestScans.Certificate(dir, "pfx"), "pfx").Attribute("outcode"));

            // CheckSignature returns text from the signed file that holds the signature
            // dictionary's entries, checked here for the reason, the contact info and the field
            // name.
            string text = TestScans.CheckSignature(File("signed.pdf"), "2.16.840.1.101.3.4.2.1");
            Assert.Contains("/Reason(Approved)", text);
            Assert.Contains("/ContactInfo(anna@example.com)", text);
            Assert.Contains("/T(Signature)", text);
        }

        [Fact]
        public void ErrorsAreReported()
        {
            // The wrong certificate password makes signing fail with outcode 1.
            Assert.Equal("1", (string)Sign(TestScans.Certificate(dir, "pfx"), "wrong").Attribute("outcode"));

            // A missing page image fails with outcode 1, and the errortext names the file.
            XElement missingImage = Generate("GENERATEPDFT", new XElement("document", new XElement("outputfilename", File("out.pdf")), new XElement("installationdir", dir)), Page(File("missing.png")));
            Assert.Equal("1", (string)missingImage.Attribute("outcode"));
            Assert.Contains("missing.png", (string)missingImage.Element("errortext"));

            // A document without outputfilename is reported with this exact errortext.
            XElement noOutput = Generate("GENERATEPDFT", new XElement("document", new XElement("installationdir", dir)), Page(TestScans.Scan(dir, "page.png")));
            Assert.Equal("1", (string)noOutput.Attribute("outcode"));
            Assert.Equal("No input docoutputfilename node", (string)noOutput.Element("errortext"));

            // A PDF/A whose colour profile is missing from installationdir.
            System.IO.File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", File("verdana.ttf"));
            // The font is present but rgb.icc is not, so the error names the profile.
            XElement noProfile = Generate("GENERATEPDFT", new XElement("document", new XElement("outputfilename", File("out.pdf")), new XElement("installationdir", dir), new XElement("pdfa", "true")),
                Page(TestScans.Scan(dir, "page.png")));
            Assert.Equal("1", (string)noProfile.Attribute("outcode"));
            Assert.Contains("rgb.icc", (string)noProfile.Element("errortext"));

            // A join whose second page file is missing fails, and the errortext names that file.
            XElement missingPdf = Generate("JOINPDFT", new XElement("document", new XElement("outputfilename", File("joined.pdf")), new XElement("installationdir", dir)),
                Page(TestPdfs.OnePage(dir)), Page(File("missing.pdf")));
            Assert.Equal("1", (string)missingPdf.Attribute("outcode"));
            Assert.Contains("missing.pdf", (string)missingPdf.Element("errortext"));
        }
    }
}
