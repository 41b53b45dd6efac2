/*
 * Runs this VellaRex executable in RENDER mode at 150 dpi over PDFs built here with PdfSharp, then
 * checks image sizes, the info XML, the .end marker, password handling and failures. Pdf makes the
 * input each test needs, and Render passes the fixed arguments plus any resize values and returns
 * the root of result.xml.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Xunit;

namespace Program.Tests
{
    public class VellaRexXfiniumTests : IDisposable
    {
        const string Exe = "001_VellaRex/bin/Debug/net48/VellaRex.exe";
        const string Key = "DEBUG_BYPASS_PLACEHOLDER";
        readonly string dir = Run.NewFolder();
        readonly string pdf;

        public VellaRexXfiniumTests()
        {
            // The pages are 595 x 842, 612 x 792 and 300 x 200 points.
            pdf = Pdf(null, 595, 842, 612, 792, 300, 200);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // A PDF with a title, one page of each size (points) and an unsigned signature field on the first; encrypted when a
        // password is given.
        string Pdf(string password, params double[] sizes)
        {
            // Encrypted and plain inputs get different names so both can exist in one folder.
            string path = Path.Combine(dir, password == null ? "in.pdf" : "locked.pdf");
            var document = new PdfDocument();
            document.Info.Title = "Three; sizes";
            // sizes is read in width and height pairs, so it must have an even length.
            for (int i = 0; i < sizes.Length; i += 2)
            {
                PdfPage page = document.AddPage();
                page.Width = XUnit.FromPoint(sizes[i]);
                page.Height = XUnit.FromPoint(sizes[i + 1]);
            }
            // A widget with /FT /Sig and no value is an unsigned signature field. It is registered
            // as an indirect object so the first page's /Annots can refer to it.
            var field = new PdfDictionary(document);
            field.Elements["/Subtype"] = new PdfName("/Widget");
            field.Elements["/FT"] = new PdfName("/Sig");
            field.Elements["/T"] = new PdfString("Approval");
            document.Internals.AddObject(field);
            document.Pages[0].Elements["/Annots"] = new PdfArray(document, field.Reference);
            if (password != null)
                document.SecuritySettings.UserPassword = password;
            document.Save(path);
            return path;
        }

        XElement Render(string format, string input, string pages = "", string passwordFile = "", params string[] resize)
        {
            string result = Path.Combine(dir, "result.xml");
            // At 150 dpi, 595 x 842 pt becomes 1239.6 x 1754.2, expected as 1240 x 1754, and 300 x
            // 200 pt becomes 625 x 417.
            Run.Exe(Exe, new[] { "RENDER", format, "150", "color", input, Path.Combine(dir, "out"), pages, result, Key, passwordFile, "x" }.Concat(resize).ToArray());
            return XElement.Load(result);
        }

        [Theory]
        [InlineData("JPG", "jpg")]
        [InlineData("TIF", "tif")]
        [InlineData("PNG", "png")]
        public void RendersEveryPageAtItsSize(string format, string extension)
        {
            XElement result = Render(format, pdf);

            Assert.Equal("0", (string)result.Attribute("outcode"));
            Assert.Equal(new Size(1240, 1754), RenderFiles.ImageSize(dir, "out_00000_00000_00003." + extension));
            Assert.Equal(new Size(1275, 1650), RenderFiles.ImageSize(dir, "out_00001_00001_00003." + extension));
            Assert.Equal(new Size(625, 417), RenderFiles.ImageSize(dir, "out_00002_00002_00003." + extension));
            XElement info = XElement.Load(Path.Combine(dir, "result.xml.info.xml"));
            Assert.Equal("Three%3B sizes", (string)info.Element("info").Element("Title"));
            Assert.Equal("3", (string)info.Element("info").Element("Pages"));
            // The unsigned field still appears under DigitalSignatures by its /T name.
            Assert.Equal("Approval", (string)info.Element("DigitalSignatures").Element("Signature").Element("Name"));
        }

        [Fact]
        public void RendersTheListedPagesResizedAboveTheWidthLimit()
        {
            // Entries that are no page numbers or ranges are skipped.
            Assert.Equal("0", (string)Render("PNG", pdf, "1,x2,2a-3,2-3b,3", "", "150", "100").Attribute("outcode"));

            // Of 1,x2,2a-3,2-3b,3, only pages 1 and 3 are kept. Page 1, 595 pt or about 210 mm, is
            // over the 150 limit and is scaled to about 100 mm, which is 590 px at 150 dpi with a
            // height of about 834; page 3 keeps 625 x 417.
            Assert.Equal(new Size(590, 834), RenderFiles.ImageSize(dir, "out_00000_00000_00002.png"));
            Assert.Equal(new Size(625, 417), RenderFiles.ImageSize(dir, "out_00001_00002_00002.png"));
            Assert.Equal(2, Directory.GetFiles(dir, "out_*").Length);
        }

        [Fact]
        public void TheEndFileStopsTheRendering()
        {
            File.WriteAllText(Path.Combine(dir, "out.end"), "");

            Assert.Equal("0", (string)Render("PNG", pdf).Attribute("outcode"));

            // Once out.end exists, only the first page is rendered, and the file is gone
            // afterwards.
            Assert.Equal(new[] { "out_00000_00000_00003.png" }, Directory.GetFiles(dir, "out_*").Select(Path.GetFileName));
            Assert.False(File.Exists(Path.Combine(dir, "out.end")));
        }

        [Theory]
        [InlineData("s3cret", "0")]
        [InlineData("wrong", "-2")]
        public void APasswordFileOpensAnEncryptedPdf(string password, string outcode)
        {
            string passwordFile = RenderFiles.PasswordFile(dir, password);

            // The locked input is a single 200 x 100 pt page encrypted with s3cret.
            XElement result = Render("PNG", Pdf("s3cret", 200, 100), "", passwordFile);

            Assert.Equal(outcode, (string)result.Attribute("outcode"));
            // The run deletes the password file whether or not the password was right.
            Assert.False(File.Exists(passwordFile));
        }

        [Fact]
        public void AFileThatIsNoPdfFails()
        {
            string input = Path.Combine(dir, "no.pdf");
            File.WriteAllText(input, "no pdf");

            XElement result = Render("PNG", input);

            Assert.Equal("1", (string)result.Attribute("outcode"));
            // A non-PDF input reports outcode 1 with this fixed errortext.
            Assert.Equal("Error rendering pages", (string)result.Element("errortext"));
        }
    }
}
