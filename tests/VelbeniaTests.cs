/*
 * Runs velbenia's Program through Run.Main, one mode per call, with input, output, Key and
 * password-file arguments, then checks the outcode in result XML files or the PDFs written. Inputs
 * come from TestPdfs in a folder owned by each test. Rotations opens a PDF with PdfSharp and also
 * serves as a page counter through the length of its result.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Program.Tests
{
    public class VelbeniaTests : IDisposable
    {
        const string Key = "DEBUG12345";
        /// <summary>
        /// Each test instance gets its own folder, and Dispose deletes it with its contents.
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

        static void Velbenia(params string[] args)
        {
            Run.Main(typeof(velbenia.Program), args);
        }

        static string Outcode(string resultXml)
        {
            // Yields null when the root has no outcode attribute.
            return (string)XElement.Load(resultXml).Attribute("outcode");
        }

        /// <summary>
        /// Returns each page's /Rotate in page order. A null password opens unencrypted files, and
        /// the array length is the page count.
        /// </summary>
        static int[] Rotations(string pdf, string password = null)
        {
            using (PdfDocument document = PdfReader.Open(pdf, password, PdfDocumentOpenMode.Import))
                return document.Pages.Cast<PdfPage>().Select(p => p.Rotate).ToArray();
        }

        [Fact]
        public void ChecksWhetherAFileIsAPdfAndAScan()
        {
            System.IO.File.WriteAllText(File("no.pdf"), "no pdf");

            Velbenia("CHECK_ISPDF", TestPdfs.ThreePages(dir), File("yes.xml"), Key, "");
            Velbenia("CHECK_ISPDF", File("no.pdf"), File("no.xml"), Key, "");
            Velbenia("CHECK_TYPE", TestPdfs.ThreePages(dir), File("text.xml"), Key, "");
            Velbenia("CHECK_TYPE", TestPdfs.Scanned(dir, false, Color.Black, Color.Blue), File("scan.xml"), Key, "");

            // CHECK_ISPDF answers 1 for a PDF and -1 otherwise; CHECK_TYPE answers 0 for the text
            // PDF and 1 for the scanned one.
            Assert.Equal(new[] { "1", "-1", "0", "1" }, new[] { "yes.xml", "no.xml", "text.xml", "scan.xml" }.Select(f => Outcode(File(f))));
        }

        [Fact]
        public void WritesAndChangesTheDocumentInformation()
        {
            // The positional values after the password file fill Author, an empty Title, Keywords
            // and Subject, as the lookup below reads them back.
            Velbenia("SET_DOC_INFO", TestPdfs.ThreePages(dir), File("out.pdf"), Key, "", "Anna", "", "k1; k2", "Invoices", "NULL", "");
            Velbenia("GET_DOC_INFO", File("out.pdf"), File("result.xml"), Key, "");

            XElement info = XElement.Load(File("result.xml.info.xml")).Element("info");
            // Semicolons are written as %3B in the info file, so k1; k2 comes back as k1%3B k2,
            // and Pages counts the three input pages.
            Assert.Equal(new[] { "Anna", "", "k1%3B k2", "Invoices", "3" }, new[] { "Author", "Title", "Keywords", "Subject", "Pages" }.Select(n => (string)info.Element(n)));
        }

        [Fact]
        public void SetsA128BitUserPasswordAndOpensWithIt()
        {
            Velbenia("SETPASSWORD", TestPdfs.ThreePages(dir), File("locked.pdf"), Key, RenderFiles.PasswordFile(dir, "u5er"));
            // The same password file is needed again to read the locked output.
            Velbenia("GET_DOC_INFO", File("locked.pdf"), File("result.xml"), Key, RenderFiles.PasswordFile(dir, "u5er"));

            Assert.Equal("3", (string)XElement.Load(File("result.xml.info.xml")).Element("info").Element("Pages"));
            using (PdfDocument locked = PdfReader.Open(File("locked.pdf"), "u5er", PdfDocumentOpenMode.Import))
                Assert.Equal(128, locked.SecurityHandler.Elements.GetInteger("/Length"));
            Assert.Throws<PdfReaderException>(() => PdfReader.Open(File("locked.pdf"), PdfDocumentOpenMode.Import));
        }

        [Fact]
        public void ExtractsEachPageNamedWithItsTextFlag()
        {
            // 2- runs from page 2 to the end, which for three pages means pages 2 and 3. Files are
            // named base_sequence_page_count_flag with zero-based numbers, and the flag marks
            // text: page 2 has text and page 3 has none.
            Velbenia("EXTRACT_PAGES", TestPdfs.ThreePages(dir), File("page"), Key, "", "2-", "0", "0", File("result.xml"));

            Assert.Equal("0", Outcode(File("result.xml")));
            Assert.Equal(new[] { "page_00000_00001_00002_1.pdf", "page_00001_00002_00002_0.pdf" }, Directory.GetFiles(dir, "page_*").Select(Path.GetFileName).OrderBy(f => f));

            // Listed pages come in their order, and what is no page number is skipped.
            Velbenia("EXTRACT_PAGES", TestPdfs.ThreePages(dir), File("listed"), Key, "", "3,1a,2", "0", "0", File("listed.xml"));
            // 3,1a,2 keeps page 3 and then page 2, so page 3 comes first in the sequence.
            Assert.Equal(new[] { "listed_00000_00002_00002_0.pdf", "listed_00001_00001_00002_1.pdf" }, Directory.GetFiles(dir, "listed_*").Select(Path.GetFileName).OrderBy(f => f));
        }

        [Fact]
        public void JoinsMergesAndCopiesFiles()
        {
            string three = TestPdfs.ThreePages(dir), one = TestPdfs.OnePage(dir);
            System.IO.File.Copy(one, File("base.pdf"));

            // For JOINPDFS the output comes before the inputs, and 3 + 1 + 3 pages give 7.
            Velbenia("JOINPDFS", File("joined.pdf"), File("joined.xml"), Key, "", three, one, three);
            // MERGEPDF adds the three pages into base.pdf itself, which grows from 1 page to 4.
            Velbenia("MERGEPDF", three, File("merged.xml"), Key, "", File("base.pdf"));
            Velbenia("SETFASTWEBVIEW", three, File("fast.pdf"), Key, "");
            // One missing input makes the whole join fail with outcode 1 and no output file.
            Velbenia("JOINPDFS", File("none.pdf"), File("none.xml"), Key, "", three, File("missing.pdf"));

            Assert.Equal(new[] { "0", "0", "1" }, new[] { "joined.xml", "merged.xml", "none.xml" }.Select(f => Outcode(File(f))));
            Assert.Equal(new[] { 7, 4, 3 }, new[] { "joined.pdf", "base.pdf", "fast.pdf" }.Select(f => Rotations(File(f)).Length));
            Assert.False(System.IO.File.Exists(File("none.pdf")));
        }

        [Fact]
        public void TurnsPagesWhoseTextRunsSidewaysOrUpsideDown()
        {
            // Builds five text objects whose Tm matrix, placed at x 300, sets the text direction,
            // while y steps by 40 from 100 to 260.
            Func<string, string> words = matrix => string.Concat(Enumerable.Range(0, 5).Select(i => "BT /F1 12 Tf " + matrix + " " + (100 + 40 * i) + " Tm (Word" + i + ") Tj ET\n"));
            // The four pages carry text turned 90 degrees counter-clockwise, 90 degrees clockwise,
            // 180 degrees and upright.
            string pdf = TestPdfs.Raw(dir, "turned.pdf", words("0 1 -1 0 300"), words("0 -1 1 0 300"), words("-1 0 0 -1 300"), words("1 0 0 1 300"));
            // Pages that already carry a rotation are measured as they are turned now.
            using (PdfDocument turned = PdfReader.Open(pdf, PdfDocumentOpenMode.Modify))
            {
                turned.Pages[0].Rotate = 180;
                turned.Pages[3].Rotate = 90;
                turned.Save(pdf);
            }

            Velbenia("ORIENTATE_PDF", pdf, File("upright.pdf"), Key, "");

            // Each expected value is the clockwise /Rotate that makes that page's text upright.
            // Page 1 gets 90 although it was set to 180, and page 4, whose text is already
            // upright, goes back to 0 from 90.
            Assert.Equal(new[] { 90, 270, 180, 0 }, Rotations(File("upright.pdf")));
        }

        [Theory]
        [InlineData("wrong", Key)]
        [InlineData("u5er", "0123456789ABCDEF0123456789ABCDEF")]
        public void AWrongPasswordOrKeyGivesNoInformation(string password, string key)
        {
            string pdf = TestPdfs.OnePage(dir, "u5er");

            // The two cases are the right key with a wrong password, and a key other than Key with
            // the right password.
            Velbenia("GET_DOC_INFO", pdf, File("result.xml"), key, RenderFiles.PasswordFile(dir, password));

            Assert.False(System.IO.File.Exists(File("result.xml.info.xml")));
            // A wrong password still writes result.xml with outcode 1, while a wrong key leaves no
            // outcode, whether or not result.xml exists.
            Assert.Equal(key == Key ? "1" : null, System.IO.File.Exists(File("result.xml")) ? Outcode(File("result.xml")) : null);
        }
    }
}
