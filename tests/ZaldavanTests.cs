/*
 * Runs zaldavan's Main in process for the commands that test, describe, lock, split, join and
 * unpack PDFs, then checks the result XML and the output files in a fresh folder. Most calls pass
 * the command, an input or output path, a result path, the key and a password file, followed by
 * the command's own values; an empty password argument means none. PageCount opens the outputs
 * with PdfSharp to count their pages, using a password when given. The debug dialog test drives
 * the form from a timer while Main waits on it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Program.Tests
{
    // zaldavan keeps its state in static fields, so the tests that run it in this process take turns.
    [Collection("zaldavan")]
    public class ZaldavanTests : IDisposable
    {
        const string Key = "DEBUG12345";
        readonly string dir = Run.NewFolder();

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        string File(string name)
        {
            return Path.Combine(dir, name);
        }

        void Zaldavan(params string[] args)
        {
            Run.Main(typeof(zaldavan.Program), args);
        }

        static int PageCount(string pdf, string password = null)
        {
            // Import mode reads the file without allowing changes. A null password opens
            // unencrypted files, and a locked file opened without its password throws, as
            // SetsAnAes256UserPassword expects.
            using (PdfDocument document = PdfReader.Open(pdf, password, PdfDocumentOpenMode.Import))
                return document.PageCount;
        }

        [Fact]
        public void ChecksWhetherAFileIsAPdf()
        {
            System.IO.File.WriteAllText(File("no.pdf"), "no pdf");

            Zaldavan("CHECK_ISPDF", TestPdfs.ThreePages(dir), File("yes.xml"), Key, "");
            Zaldavan("CHECK_ISPDF", File("no.pdf"), File("no.xml"), Key, "");

            // 1 marks a PDF, and -1 a file that is no PDF.
            Assert.Equal("1", (string)XElement.Load(File("yes.xml")).Attribute("outcode"));
            Assert.Equal("-1", (string)XElement.Load(File("no.xml")).Attribute("outcode"));
        }

        [Fact]
        public void WritesAndChangesTheDocumentInformation()
        {
            string pdf = TestPdfs.ThreePages(dir);

            // After the key and an empty password file come author, title, subject, keywords,
            // creator and producer. The NULL given for the creator comes back as an empty Creator.
            Zaldavan("SET_DOC_INFO", pdf, File("out.pdf"), Key, "", "Anna", "New; title", "", "k1 k2", "NULL", "Scanner");
            Zaldavan("GET_DOC_INFO", File("out.pdf"), File("result.xml"), Key, "");

            // GET_DOC_INFO writes its fields to a second file named after the result with
            // .info.xml appended.
            System.Xml.XmlDocument info = RenderFiles.Info(File("result.xml.info.xml"));
            Func<string, string> field = name => info.SelectSingleNode("//info/" + name).InnerText;
            Assert.Equal("Anna", field("Author"));
            // The semicolon in the title is stored percent-encoded, so ; becomes %3B.
            Assert.Equal("New%3B title", field("Title"));
            Assert.Equal("", field("Subject"));
            Assert.Equal("k1 k2", field("Keywords"));
            Assert.Equal("", field("Creator"));
            // Producer is only checked for containing Scanner, so other text around it is allowed.
            Assert.Contains("Scanner", field("Producer"));
            Assert.Equal("3", field("Pages"));
        }

        [Fact]
        public void SetsAnAes256UserPassword()
        {
            string passwordFile = RenderFiles.PasswordFile(dir, "u5er");

            Zaldavan("SETPASSWORD", TestPdfs.ThreePages(dir), File("locked.pdf"), Key, passwordFile);

            Assert.Equal(3, PageCount(File("locked.pdf"), "u5er"));
            // /V 5 in the encryption dictionary marks AES-256 encryption, and dictionary keys stay
            // readable in the raw bytes.
            Assert.Contains("/V 5", Encoding.ASCII.GetString(System.IO.File.ReadAllBytes(File("locked.pdf"))));
            Assert.ThrowsAny<Exception>(() => PageCount(File("locked.pdf")));
        }

        [Fact]
        public void ExtractsEachPageDroppingUnusedResources()
        {
            string pdf = TestPdfs.ThreePages(dir);
            using (PdfDocument shared = PdfReader.Open(pdf, PdfDocumentOpenMode.Modify))
            {
                // All pages share the second page's resources: its font and an unused one.
                PdfDictionary resources = shared.Pages[1].Elements.GetDictionary("/Resources");
                // A reference needs an indirect object, so resources stored inline are first added
                // to the document's objects.
                if (!resources.IsIndirect)
                    shared.Internals.AddObject(resources);
                foreach (PdfPage page in shared.Pages)
                    page.Elements["/Resources"] = resources.Reference;
                shared.Save(pdf);
            }

            Zaldavan("EXTRACT_PAGES", pdf, File("page"), Key, "", "", "0", "0", File("result.xml"), "true");

            Assert.Equal("0", (string)XElement.Load(File("result.xml")).Attribute("outcode"));
            // The names hold the output position, the zero-based page index and the page count. A
            // last digit follows that is 1 only for the second page, the one whose resources the
            // others share.
            Assert.Equal(new[] { "page_00000_00000_00003_0.pdf", "page_00001_00001_00003_1.pdf", "page_00002_00002_00003_0.pdf" },
                Directory.GetFiles(dir, "page_*").Select(Path.GetFileName).OrderBy(n => n));
            string second = Encoding.ASCII.GetString(System.IO.File.ReadAllBytes(File("page_00001_00001_00003_1.pdf")));
            // The second page's file keeps the Helvetica it uses and drops the unused Courier.
            Assert.Contains("/Helvetica", second);
            Assert.DoesNotContain("/Courier", second);
            Assert.Equal(1, PageCount(File("page_00001_00001_00003_1.pdf")));

            Zaldavan("EXTRACT_PAGES", pdf, File("listed"), Key, "", "3,1", "0", "0", File("listed.xml"));
            // For 3,1, page 3 (index 2) is written first and page 1 second, and the count is the
            // two pages listed.
            Assert.Equal(new[] { "listed_00000_00002_00002_0.pdf", "listed_00001_00000_00002_0.pdf" }, Directory.GetFiles(dir, "listed_*").Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void JoinsAndMergesFiles()
        {
            string pdf = TestPdfs.ThreePages(dir), single = TestPdfs.OnePage(dir);

            // JOINPDFS takes the output first and then the inputs in order. JOINPDFS2 writes to
            // its output name with _2.pdf added. MERGEPDF adds single's page to pdf itself, which
            // grows from 3 to 4 pages.
            Zaldavan("JOINPDFS", File("joined.pdf"), File("joined.xml"), Key, "", pdf, single);
            Zaldavan("JOINPDFS2", File("joined2.pdf"), File("joined2.xml"), Key, "", single, pdf);
            Zaldavan("MERGEPDF", single, File("merge.xml"), Key, "", pdf);

            Assert.Equal("0", (string)XElement.Load(File("joined.xml")).Attribute("outcode"));
            Assert.Equal(4, PageCount(File("joined.pdf")));
            Assert.Equal(4, PageCount(File("joined2.pdf_2.pdf")));
            Assert.Equal("0", (string)XElement.Load(File("merge.xml")).Attribute("outcode"));
            Assert.Equal(4, PageCount(pdf));
        }

        [Fact]
        public void ExtractsEmbeddedAndAnnotationAttachments()
        {
            Zaldavan("EXTRACT_ATTACHMENTS", TestPdfs.WithAttachments(dir), File("out"), Key, "", File("result.xml"));

            XElement result = XElement.Load(File("result.xml"));
            Assert.Equal("notes.txt", (string)result.Element("file_attachments").Element("att").Element("file"));
            Assert.Equal("embedded notes", System.IO.File.ReadAllText(File("out__file_attachment_00000.txt")));
            Assert.Equal("2", (string)result.Element("annotation_attachments").Element("att").Element("page"));
            // The XML reports page 2, while the file name carries the zero-based page index 00001
            // followed by 00000.
            Assert.Equal("a;b", System.IO.File.ReadAllText(File("out__file_annotation_00001_00000.csv")));
        }

        [Fact]
        public void TheDebugDialogRunsTheTypedCommandLine()
        {
            string pdf = TestPdfs.ThreePages(dir);
            // A Windows Forms timer ticks on the thread that runs the dialog's message loop, so it
            // can reach the dialog while the Zaldavan call below has not yet returned. It checks
            // every 200 ms until the dialog is open.
            var timer = new Timer { Interval = 200 };
            timer.Tick += (sender, e) =>
            {
                Form dialog = Application.OpenForms.OfType<zaldavan.DebugDialog>().FirstOrDefault();
                if (dialog == null)
                    return;
                // Stopping first keeps later ticks from filling in the line and clicking again.
                timer.Stop();
                ((TabControl)dialog.Controls[0]).SelectedIndex = 0;
                // The typed line quotes the paths and the empty password file, as a command line
                // would.
                dialog.Controls.Find("GeneralCommandline", true)[0].Text = "CHECK_ISPDF \"" + pdf + "\" \"" + File("result.xml") + "\" " + Key + " \"\"";
                ((Button)dialog.Controls.Find("ok", true)[0]).PerformClick();
            };
            timer.Start();

            Zaldavan("DEBUGDIALOG");

            // The click ran CHECK_ISPDF, whose result marks the three-page PDF as a PDF.
            Assert.Equal("1", (string)XElement.Load(File("result.xml")).Attribute("outcode"));
        }

        [Theory]
        [InlineData("u5er", "0123456789ABCDEF0123456789ABCDEF")]
        [InlineData("wrong", Key)]
        public void AWrongKeyOrPasswordWritesNoInformation(string password, string key)
        {
            string pdf = TestPdfs.OnePage(dir, "u5er");

            // One case passes the right password with an unknown key; the other passes the wrong
            // password with Key.
            Zaldavan("GET_DOC_INFO", pdf, File("result.xml"), key, RenderFiles.PasswordFile(dir, password));

            Assert.False(System.IO.File.Exists(File("result.xml.info.xml")));
            // Neither case writes the info file. result.xml appears only with Key, so an unknown
            // key leaves no result at all.
            Assert.Equal(key == Key, System.IO.File.Exists(File("result.xml")));
        }
    }
}
