/*
 * Runs this VellaRex executable in RENDER mode over a three-page PDF made for each test, then
 * checks the images, the .empty and .end marker files, the info XML and the outcode. Render builds
 * the fixed argument list (format, 100 dpi, color mode, input, output base out, page list, result
 * path, Key, password file and GDI) and appends any resize values.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Program.Tests
{
    public class VellaRexPdf4NetTests : IDisposable
    {
        const string Exe = "009_VellaRex/bin/Debug/net48/VellaRex.exe";
        const string Key = "DEBUG_TOKEN_PLACEHOLDER";
        readonly string dir = Run.NewFolder();
        readonly string pdf;

        public VellaRexPdf4NetTests()
        {
            // The input is built per test instance, because each instance has its own folder.
            pdf = TestPdfs.ThreePages(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        XElement Render(string format, string color, string input, string pages = "", string passwordFile = "", params string[] resize)
        {
            string result = Path.Combine(dir, "result.xml");
            // Pixel sizes follow from 100 dpi: a 595 x 842 pt page gives 595 / 72 * 100 = 826.4 by
            // 1169.4, which the test expects as 826 x 1169.
            Run.Exe(Exe, new[] { "RENDER", format, "100", color, input, Path.Combine(dir, "out"), pages, result, Key, passwordFile, "GDI" }.Concat(resize).ToArray());
            return XElement.Load(result);
        }

        [Theory]
        [InlineData("JPG", "jpg")]
        [InlineData("TIF", "tif")]
        [InlineData("PNG", "png")]
        public void RendersEveryPageAndMarksTheEmptyOne(string format, string extension)
        {
            Assert.Equal("0", (string)Render(format, "color", pdf).Attribute("outcode"));

            Assert.Equal(new Size(826, 1169), RenderFiles.ImageSize(dir, "out_00000_00000_00003." + extension));
            Assert.Equal(new Size(850, 1100), RenderFiles.ImageSize(dir, "out_00001_00001_00003." + extension));
            Assert.Equal(new Size(417, 278), RenderFiles.ImageSize(dir, "out_00002_00002_00003." + extension));
            // Only the first page is marked empty, by a .empty file named like its image.
            Assert.Equal(new[] { "out_00000_00000_00003.empty" }, Directory.GetFiles(dir, "*.empty").Select(Path.GetFileName));
        }

        [Fact]
        public void TheInfoFileHoldsTheDocumentFieldsAnnotationsAndPageSizes()
        {
            Render("PNG", "color", pdf);

            System.Xml.XmlDocument info = RenderFiles.Info(Path.Combine(dir, "result.xml.info.xml"));
            // The semicolon is written as %3B in both the info entry and the XMP title.
            Assert.Equal("Three%3B pages", info.SelectSingleNode("//info/Title").InnerText);
            Assert.Equal("Three%3B pages", info.SelectSingleNode("//XmpMetadata/*[name()='dc:title']").InnerText);
            Assert.Equal("Customer", info.SelectSingleNode("//FormFields/TexField/@Name").Value);
            Assert.Equal("ACME%3B Ltd", info.SelectSingleNode("//FormFields/TexField").InnerText);
            Assert.Equal("Check this", info.SelectSingleNode("//Annotations/Annotation/@Contents").Value);
            // The widths are the page sizes in points.
            Assert.Equal(new[] { "595", "612", "300" }, info.SelectNodes("//PagesInfo/Page/@Width").Cast<System.Xml.XmlNode>().Select(n => n.Value));
        }

        [Fact]
        public void RendersInBlackAndWhiteTheListedPagesFromTheEndResized()
        {
            // The last page, then page 2; only page 2 is wider than 200 mm.
            Assert.Equal("0", (string)Render("PNG", "BW", pdf, "-1,2", "", "200", "100").Attribute("outcode"));

            // -1 counts from the end, so the last page is output first. Page 2, 612 pt or about
            // 216 mm wide, is over the 200 limit and is scaled to about 100 mm, which is 393 px at
            // 100 dpi, with a height of 1100 * 393 / 850 ≈ 508.
            Assert.Equal(new[] { "out_00000_00002_00002.png", "out_00001_00001_00002.png" }, Directory.GetFiles(dir, "out_*").Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(new Size(393, 508), RenderFiles.ImageSize(dir, "out_00001_00001_00002.png"));
        }

        [Fact]
        public void TheEndFileStopsTheRendering()
        {
            // An out.end file that exists before the run lets only one page be rendered, and it is
            // removed afterwards while the outcode stays 0.
            File.WriteAllText(Path.Combine(dir, "out.end"), "");

            Assert.Equal("0", (string)Render("PNG", "color", pdf).Attribute("outcode"));

            Assert.Single(Directory.GetFiles(dir, "out_*.png"));
            Assert.False(File.Exists(Path.Combine(dir, "out.end")));
        }

        [Theory]
        [InlineData("s3cret", "0")]
        [InlineData("wrong", "-2")]
        public void APasswordFileOpensAnEncryptedPdf(string password, string outcode)
        {
            string locked = TestPdfs.OnePage(dir, "s3cret");

            // A wrong password gives -2, which differs from the 1 reported for a file that is not
            // a PDF.
            Assert.Equal(outcode, (string)Render("PNG", "color", locked, "", RenderFiles.PasswordFile(dir, password)).Attribute("outcode"));
        }

        [Fact]
        public void AFileThatIsNoPdfFails()
        {
            string input = Path.Combine(dir, "no.pdf");
            File.WriteAllText(input, "no pdf");

            Assert.Equal("1", (string)Render("PNG", "color", input).Attribute("outcode"));
        }
    }
}
