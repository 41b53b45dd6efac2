/*
 * Runs Ixvovan.Program procedures against a site folder whose site.xml the constructor writes: two
 * users, two site content types and three lists (a document library, a generic list and a hidden
 * list). Query writes an IxvoVan request with connection settings and a procedure element, runs
 * the program and returns the parsed response. In these tests outcode is "0" on success and "1" on
 * failure. Uploads are checked on disk: documents land under the library's folder, item fields
 * come from .items/<id>.xml and attachments from .items/<id>/.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Program.Tests
{
    public class IxvovanTests : IDisposable
    {
        readonly string dir = Run.NewFolder();
        /// <summary>
        /// site is dir/sites/dev, the folder named by the connect site attribute; documents is the
        /// library's Shared Documents folder inside it.
        /// </summary>
        readonly string site, documents;

        public IxvovanTests()
        {
            site = Path.Combine(dir, "sites", "dev");
            documents = Path.Combine(site, "Shared Documents");
            Directory.CreateDirectory(site);
            // Builds a field whose id is a fixed GUID string ending in the given digit, so Title,
            // InvoiceDate and ContentType get distinct ids.
            Func<string, string, string, XElement> field = (name, type, id) =>
                new XElement("field", new XAttribute("name", name), new XAttribute("type", type), new XAttribute("id", "00000000-0000-0000-0000-00000000000" + id));
            Func<string, string, XElement> contentType = (id, name) => new XElement("contenttype", new XAttribute("id", id), new XAttribute("name", name));
            // User 1 has the password and is the account that connects, by email; user 2 has none
            // and serves only as an editor. In the library, Editor and ContentTypeId are
            // read-only. Invoice has the content type id 0x010100AA, and Hidden carries the hidden
            // flag.
            new XElement("site", new XAttribute("title", "Dev team"),
                new XElement("user", new XAttribute("id", 1), new XAttribute("login", "anna"), new XAttribute("email", "anna@example.com"), new XAttribute("password", "secret")),
                new XElement("user", new XAttribute("id", 2), new XAttribute("login", "bob"), new XAttribute("email", "bob@example.com")),
                contentType("0x0101", "Document"), contentType("0x010100AA", "Invoice"),
                new XElement("list", new XAttribute("title", "Documents"), new XAttribute("id", Guid.NewGuid()), new XAttribute("basetype", "DocumentLibrary"), new XAttribute("url", "Shared Documents"),
                    field("Title", "Text", "1"), field("InvoiceDate", "DateTime", "2"), field("ContentType", "Computed", "3"),
                    new XElement("field", new XAttribute("name", "Editor"), new XAttribute("type", "User"), new XAttribute("readonly", true), new XAttribute("id", Guid.NewGuid())),
                    new XElement("field", new XAttribute("name", "ContentTypeId"), new XAttribute("type", "ContentTypeId"), new XAttribute("readonly", true), new XAttribute("id", Guid.NewGuid())),
                    contentType("0x0101", "Document"), contentType("0x010100AA", "Invoice")),
                new XElement("list", new XAttribute("title", "Tasks"), new XAttribute("id", Guid.NewGuid()), new XAttribute("basetype", "GenericList"), new XAttribute("url", "Lists/Tasks"),
                    field("Title", "Text", "1"), contentType("0x0100", "Item")),
                new XElement("list", new XAttribute("title", "Hidden"), new XAttribute("id", Guid.NewGuid()), new XAttribute("basetype", "GenericList"), new XAttribute("url", "Lists/Hidden"), new XAttribute("hidden", true))
            ).Save(Path.Combine(site, "site.xml"));
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // The program keeps the procedure's attributes in static fields: a query that leaves one out (null) runs in a
        // process of its own.
        XElement Query(string procedure, string list, string folder = "", string name = "", string file = "", string exists = "true", string action = "",
            string editor = "", string password = "secret", params XElement[] extra)
        {
            // A new query file each run: the program leaves its reader open.
            string query = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".xml"), response = Path.Combine(dir, "response.xml");
            // The connect element targets dir as a file URI with one retry and no wait. The
            // procedure passes list, folder, name and file as param1 to param4, and overwrite flag
            // and action as strings. extra elements such as a fieldset or additionalfiles follow
            // the procedure.
            new XElement("IxvoVan",
                new XElement("connect", new XAttribute("server", new Uri(dir).AbsoluteUri), new XAttribute("site", "sites/dev"), new XAttribute("OAuth2", "false"),
                    new XAttribute("credentialstype", "SharePoint Online"), new XAttribute("user", "anna@example.com"), new XAttribute("password", password),
                    new XAttribute("domain", ""), new XAttribute("retries", 1), new XAttribute("retrysec", 0)),
                new XElement("procedure", new XAttribute("name", procedure), new XAttribute("param1", list), folder == null ? null : new XAttribute("param2", folder),
                    name == null ? null : new XAttribute("param3", name), new XAttribute("param4", file), editor == null ? null : new XAttribute("Editor", editor),
                    new XAttribute("FileExistOverWrite", exists), new XAttribute("FileExistOverWriteAction", action)),
                extra).Save(query);
            // Both runners take the query path and the response path.
            if (folder == null || name == null || editor == null)
                Run.Exe("005_CreateLogFiles/bin/Debug/net48/Ixvovan.exe", query, response);
            else
                Run.Main(typeof(Ixvovan.Program), query, response);
            return XElement.Load(response);
        }

        string Source(string name, string content)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Pairs the arguments as internal name and value, so Fields("Title", "x") makes one field;
        /// integer division drops an odd trailing argument. InvoiceDate also gets FieldType
        /// DateTime.
        /// </summary>
        static XElement Fields(params string[] nameValues)
        {
            return new XElement("fieldset", Enumerable.Range(0, nameValues.Length / 2).Select(i =>
                new XElement("field", new XAttribute("internalname", nameValues[2 * i]), new XAttribute("value", nameValues[2 * i + 1]),
                    nameValues[2 * i] == "InvoiceDate" ? new XAttribute("FieldType", "DateTime") : null)));
        }

        /// <summary>
        /// Loads the stored record of item id from the list folder's .items subfolder.
        /// </summary>
        XElement Item(string listFolder, int id)
        {
            return XElement.Load(Path.Combine(listFolder, ".items", id + ".xml"));
        }

        /// <summary>
        /// Returns the text of the item's single field with that name; Single throws if the field
        /// is missing or repeated.
        /// </summary>
        static string Field(XElement item, string name)
        {
            return (string)item.Elements("field").Single(f => (string)f.Attribute("name") == name);
        }

        [Fact]
        public void ListsTheVisibleLists()
        {
            XElement response = Query("getapplist", "");

            Assert.Equal("0", (string)response.Attribute("outcode"));
            // Hidden is left out, and the lists keep their site.xml order.
            Assert.Equal(new[] { "Documents", "Tasks" }, response.Elements("sharepoint_list").Select(l => (string)l.Attribute("Title")));
            // RootFolder is reported as the library's folder path on disk.
            Assert.Equal(documents, (string)response.Element("sharepoint_list").Attribute("RootFolder"));
        }

        [Fact]
        public void DescribesTheFieldsAndContentTypesOfAList()
        {
            XElement response = Query("getappdescription", "Documents");

            Assert.Equal("0", (string)response.Attribute("outcode"));
            // Editor is not described, while the equally read-only ContentTypeId is.
            Assert.Equal(new[] { "Title", "InvoiceDate", "ContentType", "ContentTypeId" }, response.Elements("appfield").Select(f => (string)f.Attribute("Name")));
            Assert.Equal(new[] { "Document", "Invoice" }, response.Descendants("ContentType").Select(c => (string)c.Attribute("Name")));
        }

        [Fact]
        public void CreatesAFolderPath()
        {
            // None of the three levels exists yet; one call creates them all.
            XElement response = Query("createfolder", "Documents", "Projects/2026/Q4");

            Assert.Equal("0", (string)response.Attribute("outcode"));
            Assert.Equal(Path.Combine(documents, "Projects", "2026", "Q4"), (string)response.Attribute("ServerRelativeUrl"));
            Assert.True(Directory.Exists(Path.Combine(documents, "Projects", "2026", "Q4")));
        }

        [Fact]
        public void UploadsADocumentWithItsFieldsContentTypeAndEditor()
        {
            // The folder has leading and trailing slashes, the editor is given by email, and the
            // content type by name.
            XElement response = Query("uploaddocument", "Documents", "/Invoices/2026/", "inv.pdf", Source("in.pdf", "invoice"), editor: "bob@example.com",
                extra: Fields("Title", "Invoice one", "InvoiceDate", "2026-12-01", "ContentType", "Invoice"));

            Assert.Equal("0", (string)response.Attribute("outcode"));
            // Both sides go through Uri, so a plain path and a file URI compare equal.
            Assert.Equal(new Uri(Path.Combine(documents, "Invoices", "2026", "inv.pdf")).AbsoluteUri, new Uri((string)response.Attribute("desturl")).AbsoluteUri);
            Assert.Equal("invoice", File.ReadAllText(Path.Combine(documents, "Invoices", "2026", "inv.pdf")));
            XElement item = Item(documents, 1);
            Assert.Equal("Invoice one", Field(item, "Title"));
            Assert.StartsWith("2026-12-01T00:00:00", Field(item, "InvoiceDate"));
            // The content type name is stored as its id, and the editor email as that user's id,
            // 2.
            Assert.Equal("0x010100AA", Field(item, "ContentTypeId"));
            Assert.Equal("2", Field(item, "Editor"));
        }

        [Fact]
        public void UploadsADocumentToTheListRootWithNoFolderOrEditorGiven()
        {
            // A null folder and editor omit param2 and Editor, so this run uses a separate
            // process, and the document goes to the library root.
            XElement response = Query("uploaddocument", "Documents", null, "inv.pdf", Source("in.pdf", "invoice"), editor: null);

            Assert.Equal("0", (string)response.Attribute("outcode"));
            Assert.Equal("invoice", File.ReadAllText(Path.Combine(documents, "inv.pdf")));
        }

        /// <summary>
        /// FileExistOverWrite is "false", so the action code decides. 0 keeps the stored file and
        /// reports info. 2 to 5 store the new file under the suffixed names _0, _000, -0 and -000.
        /// 9 replaces the stored file.
        /// </summary>
        [Theory]
        [InlineData("0", "inv.pdf", "first")]
        [InlineData("2", "inv_0.pdf", "second")]
        [InlineData("3", "inv_000.pdf", "second")]
        [InlineData("4", "inv-0.pdf", "second")]
        [InlineData("5", "inv-000.pdf", "second")]
        [InlineData("9", "inv.pdf", "second")]
        public void AnExistingDocumentIsHandledByFileExistOverWriteAction(string action, string written, string content)
        {
            Query("uploaddocument", "Documents", "In", "inv.pdf", Source("first.pdf", "first"), "false", action);

            XElement response = Query("uploaddocument", "Documents", "In", "inv.pdf", Source("second.pdf", "second"), "false", action);

            Assert.Equal("0", (string)response.Attribute("outcode"));
            Assert.Equal(content, File.ReadAllText(Path.Combine(documents, "In", written)));
            // Only action 0 sets the info text; the others leave it empty.
            Assert.Equal(action == "0" ? "File exists, do nothing" : "", (string)response.Attribute("info"));
        }

        [Fact]
        public void AnExistingDocumentFailsWithAction1()
        {
            Query("uploaddocument", "Documents", "In", "inv.pdf", Source("first.pdf", "first"), "false", "1");

            XElement response = Query("uploaddocument", "Documents", "In", "inv.pdf", Source("second.pdf", "second"), "false", "1");

            // Action 1 fails the upload, reports stopOnError "0" and leaves the first file
            // untouched.
            Assert.Equal("1", (string)response.Attribute("outcode"));
            Assert.Equal("0", (string)response.Attribute("stopOnError"));
            Assert.Equal("first", File.ReadAllText(Path.Combine(documents, "In", "inv.pdf")));
        }

        [Fact]
        public void ALargeDocumentGoesUpInChunks()
        {
            // 5 MiB plus 123 bytes, 5,243,003 in all; seed 7 makes the content the same on every
            // run.
            var content = new byte[5 * 1024 * 1024 + 123];
            new Random(7).NextBytes(content);
            string source = Path.Combine(dir, "big.bin");
            File.WriteAllBytes(source, content);

            XElement response = Query("uploaddocument", "Documents", "Big", "big.bin", source);

            Assert.Equal("0", (string)response.Attribute("outcode"));
            // The stored file must match the source byte for byte.
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(documents, "Big", "big.bin")));
        }

        [Fact]
        public void UploadsAListItemWithItsAttachments()
        {
            // With no param3, the source file keeps its own name.
            XElement response = Query("uploadlistItem", "Tasks", "", null, Source("a.txt", "a"), extra: new[] { Fields("Title", "Call Bob"),
                new XElement("additionalfiles", new XElement("adddoc", new XAttribute("file", Source("b.txt", "b"))),
                    new XElement("adddoc", new XAttribute("name", "c-renamed.txt"), new XAttribute("file", Source("c.txt", "c")))) });

            Assert.Equal("0", (string)response.Attribute("outcode"));
            // The new item is the list's first, so it gets ID 1.
            Assert.Equal("1", (string)response.Attribute("ID"));
            string tasks = Path.Combine(site, "Lists", "Tasks");
            Assert.Equal("Call Bob", Field(Item(tasks, 1), "Title"));
            // The request has an empty Editor attribute; the item's Editor is user 1, the account
            // that connected.
            Assert.Equal("1", Field(Item(tasks, 1), "Editor"));
            // The main source file and both additional files are stored in .items/1. b.txt keeps
            // its own name, and the third file takes its name attribute.
            Assert.Equal(new[] { "a.txt", "b.txt", "c-renamed.txt" }, Directory.GetFiles(Path.Combine(tasks, ".items", "1")).Select(Path.GetFileName).OrderBy(n => n));
        }

        /// <summary>
        /// Every case also sends a fieldset with a column Missing that no list has. The message
        /// expected depends on the case: an unknown list, that column, an unknown editor email, or
        /// a failed login.
        /// </summary>
        [Theory]
        [InlineData("getappdescription", "Missing", "", "secret", "The list 'Missing' was not found.")]
        [InlineData("uploaddocument", "Documents", "", "secret", "Column 'Missing' does not exist.")]
        [InlineData("uploaddocument", "Documents", "nobody@example.com", "secret", "nobody@example.com cannot be found")]
        [InlineData("getapplist", "", "", "wrong", "Access denied. Please check your username and password.")]
        public void ErrorsAreAnsweredWithOutcode1(string procedure, string list, string editor, string password, string error)
        {
            // Folder is empty and the name is doc.pdf; only the procedure, list, editor and
            // password vary.
            XElement response = Query(procedure, list, "", "doc.pdf", Source("doc.pdf", "x"), editor: editor, password: password, extra: Fields("Missing", "1"));

            Assert.Equal("1", (string)response.Attribute("outcode"));
            // errorinfo is a child element here and is matched by substring.
            Assert.Contains(error, (string)response.Element("errorinfo"));
        }
    }
}
