/*
 * Exercises belsavo_svcmis.Program end to end against a repository kept in a temporary folder. The
 * constructor writes server.xml with one user, two repositories and the docs repository's invoice
 * type and typed properties. Each test then builds a chronocmis job, runs the program in-process
 * through Run.Main and reads back the result XML. Upload tests check three things: the stored
 * file, a hidden .cmis.xml sidecar beside it with properties, type, aspect and version label, and
 * the per-file upload element's result and flags. xUnit creates a new instance per test, so each
 * test gets its own folder and server.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Program.Tests
{
    public class BelsavoSvcmisTests : IDisposable
    {
        /// <summary>
        /// Per-test working folder; Dispose deletes it recursively, together with the server
        /// folder, job files, sources and results written under it.
        /// </summary>
        readonly string dir = Run.NewFolder();
        /// <summary>
        /// Root of the docs repository on disk (dir/server/docs); tests read uploaded files and
        /// sidecars straight from here.
        /// </summary>
        readonly string repository;

        public BelsavoSvcmisTests()
        {
            repository = Path.Combine(dir, "server", "docs");
            // Only Archive/2025 exists before any upload, which gives the folder-tree test a root
            // with a single chain of two folders beneath it.
            Directory.CreateDirectory(Path.Combine(repository, "Archive", "2025"));
            // Each property declares its type (integer, decimal, datetime, string), which decides
            // how prefixed values are parsed. cm:title carries an aspect attribute, so setting it
            // also attaches P:cm:titled, as the upload test expects. The other repository has no
            // types and is used only by the listing test.
            new XElement("cmisserver", new XAttribute("vendor", "Local"), new XAttribute("product", "Folder CMIS"), new XAttribute("version", "1.0"),
                new XElement("user", new XAttribute("name", "admin"), new XAttribute("password", "secret")),
                new XElement("repository", new XAttribute("id", "docs"), new XAttribute("name", "Documents"),
                    new XElement("type", new XAttribute("id", "D:inv:invoice"), new XAttribute("base", "cmis:document")),
                    new XElement("property", new XAttribute("id", "inv:number"), new XAttribute("type", "integer")),
                    new XElement("property", new XAttribute("id", "inv:amount"), new XAttribute("type", "decimal")),
                    new XElement("property", new XAttribute("id", "inv:date"), new XAttribute("type", "datetime")),
                    new XElement("property", new XAttribute("id", "cm:title"), new XAttribute("type", "string"), new XAttribute("aspect", "P:cm:titled"))),
                new XElement("repository", new XAttribute("id", "other"), new XAttribute("name", "Other"))).Save(Path.Combine(dir, "server", "server.xml"));
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Writes a chronocmis job and runs it. The connect block points at the server folder as a
        /// file URI and carries the given password and repository id. The upload arguments become
        /// children of the upload element; info modes pass none. result.xml is reused on every
        /// call, so each call reads the latest run's output.
        /// </summary>
        XElement Job(string mode, string password, string repositoryId, params object[] upload)
        {
            // A new job file each run: the program leaves its reader open.
            string job = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".xml"), result = Path.Combine(dir, "result.xml");
            new XElement("chronocmis",
                new XElement("connect", new XElement("host", new Uri(Path.Combine(dir, "server")).AbsoluteUri), new XElement("User", "admin"),
                    new XElement("Password", password), new XElement("repositoryid", repositoryId)),
                new XElement("query", new XElement("repositoryid", repositoryId)),
                new XElement("upload", upload)).Save(job);
            // The program takes mode, job file, result file and key as positional arguments in
            // this order.
            Run.Main(typeof(belsavo_svcmis.Program), mode, job, result, "DEBUG12345");
            return XElement.Load(result);
        }

        /// <summary>
        /// The default upload uses the D:inv:invoice type declared in server.xml; the other
        /// overload lets a test send a different type.
        /// </summary>
        XElement Upload(string existAction, params XElement[] files)
        {
            return Upload(existAction, "D:inv:invoice", files);
        }

        XElement Upload(string existAction, string documentType, params XElement[] files)
        {
            // ExistAction picks how an already stored document is treated; DirType, DocumentType
            // and VersioningState are batch settings, and the files follow as uploadfile elements.
            return Job("UPLOAD_BATCH", "secret", "docs", new XElement("ExistAction", existAction), new XElement("DirType", "cmis:folder"),
                new XElement("DocumentType", documentType), new XElement("VersioningState", "Major"), files);
        }

        /// <summary>
        /// Writes content to a uniquely named source file in dir and returns an uploadfile element
        /// mapping it to the repository path dest; links may carry linked_props or linked_aspects.
        /// </summary>
        XElement File(string content, string dest, params XElement[] links)
        {
            string src = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".txt");
            System.IO.File.WriteAllText(src, content);
            return new XElement("uploadfile", new XAttribute("src", src), new XAttribute("dest", dest), links);
        }

        [Fact]
        public void ListsTheRepositories()
        {
            XElement result = Job("GET_CMIS_INFO", "secret", "docs");

            Assert.Equal("ok", (string)result.Attribute("outcode"));
            // Repositories come back in server.xml order.
            Assert.Equal(new[] { "docs", "other" }, result.Descendants("repository").Select(r => (string)r.Attribute("id")));
        }

        [Fact]
        public void GivesRepositoryInfoAndFolderTreeWithAllowableActions()
        {
            XElement result = Job("GET_REPOSITORY_INFO", "secret", "docs");

            Assert.Equal("ok", (string)result.Attribute("outcode"));
            XElement repositoryInfo = result.Element("repository");
            Assert.Equal("Documents", (string)repositoryInfo.Attribute("Name"));
            Assert.Equal("Folder CMIS", (string)repositoryInfo.Attribute("ProductName"));
            // The tree nests as rootfolder, then Archive, then 2025, each folder carrying its own
            // AllowableActions.
            XElement root = repositoryInfo.Element("folders").Element("rootfolder");
            XElement archive = root.Element("folder");
            XElement year = archive.Element("folder");
            Assert.Equal("/Archive/2025", (string)year.Attribute("Path"));
            // The empty leaf folder may be deleted, while Archive, which holds a child, may not,
            // and the root has no parent to fetch.
            Assert.NotNull(year.Element("AllowableActions").Element("canDeleteObject"));
            Assert.Null(archive.Element("AllowableActions").Element("canDeleteObject"));
            Assert.Null(root.Element("AllowableActions").Element("canGetFolderParent"));
        }

        [Fact]
        public void UploadsIntoNewFoldersWithTypedPropertiesAndAspects()
        {
            // Neither Invoices nor 2026 exists yet, so the upload must create both. Each value
            // carries a type prefix (int:, decimal:, date:), and cm:title goes in linked_aspects
            // rather than linked_props.
            XElement result = Upload("ignore", File("invoice", "/Invoices/2026/inv1.pdf",
                new XElement("linked_props",
                    new XElement("linked_prop", new XAttribute("name", "inv:number"), new XAttribute("value", "int:42")),
                    new XElement("linked_prop", new XAttribute("name", "inv:amount"), new XAttribute("value", "decimal:1234.50")),
                    new XElement("linked_prop", new XAttribute("name", "inv:date"), new XAttribute("value", "date:2026-12-01"))),
                new XElement("linked_aspects", new XElement("linked_aspect", new XAttribute("name", "cm:title"), new XAttribute("value", "First invoice")))));

            // An upload batch reports outcode exported, where the info modes report ok.
            Assert.Equal("exported", (string)result.Attribute("outcode"));
            XElement upload = result.Descendants("upload").Single();
            Assert.Equal("ok", (string)upload.Attribute("result"));
            // The per-file id is the repository path the file was stored at.
            Assert.Equal("/Invoices/2026/inv1.pdf", (string)upload.Attribute("id"));
            Assert.Equal("invoice", System.IO.File.ReadAllText(Path.Combine(repository, "Invoices", "2026", "inv1.pdf")));
            // Metadata is kept in a hidden sidecar named "." + file name + ".cmis.xml" in the same
            // folder.
            XElement sidecar = XElement.Load(Path.Combine(repository, "Invoices", "2026", ".inv1.pdf.cmis.xml"));
            Func<string, string> property = id => (string)sidecar.Elements("property").Single(p => (string)p.Attribute("id") == id);
            Assert.Equal("42", property("inv:number"));
            // The decimal keeps its two fraction digits as sent.
            Assert.Equal("1234.50", property("inv:amount"));
            // The date is stored with a time part; StartsWith leaves any zone suffix after it
            // unchecked.
            Assert.StartsWith("2026-12-01T00:00:00", property("inv:date"));
            Assert.Equal("First invoice", property("cm:title"));
            Assert.Equal("P:cm:titled", (string)sidecar.Element("aspect").Attribute("id"));
            Assert.Equal("D:inv:invoice", (string)sidecar.Attribute("type"));
            // A Major first version is labelled 1.0.
            Assert.Equal("1.0", (string)sidecar.Attribute("label"));
        }

        /// <summary>
        /// Each row gives the action, the content expected at doc.txt after a second upload,
        /// whether doc_1.txt must exist, and which upload attribute must be "true" (none for add
        /// _n).
        /// </summary>
        [Theory]
        [InlineData("Create New Version", "second", false, "updated")]
        [InlineData("overwrite", "second", false, "updated")]
        [InlineData("add _n", "first", true, null)]
        [InlineData("ignore", "first", false, "ignored")]
        public void ExistingDocumentIsHandledByExistAction(string existAction, string content, bool suffixed, string flag)
        {
            // The first upload only seeds doc.txt; its result is not checked.
            Upload(existAction, File("first", "/In/doc.txt"));

            XElement upload = Upload(existAction, File("second", "/In/doc.txt")).Descendants("upload").Single();

            Assert.Equal("ok", (string)upload.Attribute("result"));
            Assert.Equal(content, System.IO.File.ReadAllText(Path.Combine(repository, "In", "doc.txt")));
            // add _n keeps the stored file and writes the new one under the first free suffix, _1
            // here.
            Assert.Equal(suffixed, System.IO.File.Exists(Path.Combine(repository, "In", "doc_1.txt")));
            if (flag != null)
                Assert.Equal("true", (string)upload.Attribute(flag));
            if (existAction == "Create New Version")
            {
                // A new major version bumps the label to 2.0 and keeps the previous content in a
                // hidden copy named after its old label.
                Assert.Equal("2.0", (string)XElement.Load(Path.Combine(repository, "In", ".doc.txt.cmis.xml")).Attribute("label"));
                Assert.Equal("first", System.IO.File.ReadAllText(Path.Combine(repository, "In", ".doc.txt.1.0")));
            }
        }

        [Fact]
        public void AFailedCheckInGivesTheWorkingCopyUp()
        {
            Upload("Create New Version", File("first", "/In/doc.txt"));

            // Sending cmis:document for a document stored as D:inv:invoice makes this new version
            // fail.
            XElement failed = Upload("Create New Version", "cmis:document", File("second", "/In/doc.txt")).Descendants("upload").Single();
            // The next version must succeed, so the failed attempt leaves no working copy behind
            // that would block it.
            XElement next = Upload("Create New Version", File("third", "/In/doc.txt")).Descendants("upload").Single();

            Assert.Equal("error", (string)failed.Attribute("result"));
            Assert.Equal("ok", (string)next.Attribute("result"));
            Assert.Equal("third", System.IO.File.ReadAllText(Path.Combine(repository, "In", "doc.txt")));
        }

        [Fact]
        public void UnknownPropertyIsRefused()
        {
            // inv:unknown is not among the repository's declared properties.
            XElement upload = Upload("ignore", File("x", "/In/a.txt",
                new XElement("linked_props", new XElement("linked_prop", new XAttribute("name", "inv:unknown"), new XAttribute("value", "x"))))).Descendants("upload").Single();

            Assert.Equal("error", (string)upload.Attribute("result"));
            // The error description names the refused property.
            Assert.Contains("inv:unknown", (string)upload.Attribute("desc"));
        }

        [Fact]
        public void AMissingFileIsReportedAndTheBatchGoesOn()
        {
            // The first entry's src file does not exist, the second has no src at all, and the
            // third is valid and goes to the repository root.
            XElement[] uploads = Upload("ignore", new XElement("uploadfile", new XAttribute("src", Path.Combine(dir, "missing.txt")), new XAttribute("dest", "/In/a.txt")),
                new XElement("uploadfile", new XAttribute("dest", "/In/c.txt")), File("second", "/b.txt")).Descendants("upload").ToArray();

            // Each file gets its own result in batch order; the two failures do not stop the third
            // upload.
            Assert.Equal(new[] { "error", "error", "ok" }, uploads.Select(u => (string)u.Attribute("result")));
            Assert.Equal(new[] { "File not found", "File not found" }, uploads.Take(2).Select(u => (string)u.Attribute("desc")));
            Assert.Equal("second", System.IO.File.ReadAllText(Path.Combine(repository, "b.txt")));
        }

        [Theory]
        [InlineData("wrong", "docs", "Connection Error: Unauthorized")]
        [InlineData("secret", "missing", "Repository Id not Found")]
        public void ConnectionErrorsAreReported(string password, string repositoryId, string error)
        {
            // A wrong password fails at connection time; an unknown repository id fails after the
            // login succeeds.
            XElement result = Job("GET_REPOSITORY_INFO", password, repositoryId);

            Assert.Equal("error", (string)result.Attribute("outcode"));
            // The reason is in the result's errorinfo attribute.
            Assert.Equal(error, (string)result.Attribute("errorinfo"));
        }
    }
}
