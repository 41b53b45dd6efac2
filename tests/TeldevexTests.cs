/*
 * Tests a SharePoint client program against a local file-backed server. The constructor writes a
 * site.xml under sites/dev that describes a user, a document library and a task list, reserves a
 * loopback port and starts SharePointServer.Server on the temporary folder. Query writes a request
 * XML with connect and procedure elements, runs the program's Main with it and a response path,
 * and returns the parsed response, where outcode is "0" on success and "1" on error with an
 * errorinfo element. The tests then check the response and the files the server leaves, such as
 * uploaded documents under a list's url folder and item XML under .items.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Xunit;

namespace Program.Tests
{
    public class TeldevexTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so every test gets a fresh site and server.
        /// </summary>
        readonly string dir = Run.NewFolder();
        readonly string documents;
        readonly HttpListener server;
        readonly int port;

        public TeldevexTests()
        {
            // The folder path matches the /sites/dev path in the server URL, and the library's url
            // "Shared Documents" is the folder that documents are uploaded into.
            string site = Path.Combine(dir, "sites", "dev");
            documents = Path.Combine(site, "Shared Documents");
            Directory.CreateDirectory(site);
            // The name attribute is the internal name and title is the display name, and each
            // field gets a fresh GUID id.
            Func<string, string, string, XElement> field = (name, title, type) =>
                new XElement("field", new XAttribute("name", name), new XAttribute("title", title), new XAttribute("type", type), new XAttribute("id", Guid.NewGuid()));
            // Invoice's id 0x010100AA starts with Document's 0x0101, and the upload test expects
            // it stored as ContentTypeId.
            Func<string, string, XElement> contentType = (id, name) => new XElement("contenttype", new XAttribute("id", id), new XAttribute("name", name));
            new XElement("site", new XAttribute("title", "Dev team"),
                new XElement("user", new XAttribute("id", 1), new XAttribute("login", "anna"), new XAttribute("email", "anna@example.com"), new XAttribute("password", "secret")),
                new XElement("list", new XAttribute("title", "Documents"), new XAttribute("id", Guid.NewGuid()), new XAttribute("basetype", "DocumentLibrary"), new XAttribute("url", "Shared Documents"),
                    field("Title", "Title", "Text"), field("InvoiceDate", "Invoice date", "DateTime"), field("ContentType", "Content Type", "Computed"),
                    field("ContentTypeId", "Content Type ID", "ContentTypeId"),
                    contentType("0x0101", "Document"), contentType("0x010100AA", "Invoice")),
                new XElement("list", new XAttribute("title", "Tasks"), new XAttribute("id", Guid.NewGuid()), new XAttribute("basetype", "GenericList"), new XAttribute("url", "Lists/Tasks"),
                    field("Title", "Title", "Text"), contentType("0x0100", "Item"))
            ).Save(Path.Combine(site, "site.xml"));

            // Binding port 0 makes the system pick a free port, and stopping the probe lets the
            // server bind that same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = SharePointServer.Server.Serve(dir, port);
        }

        public void Dispose()
        {
            // The server is closed first because it serves from dir, which is deleted next.
            server.Close();
            Directory.Delete(dir, true);
        }

        // Every attribute but param6 and param7 (left for the program to look up) is given, since the program keeps the
        // procedure's attributes in static fields.
        XElement Query(string procedure, string list, string folder = "", string name = "", string file = "", string action = "", string password = "secret",
            string credentials = "RegularAccount", params XElement[] extra)
        {
            // Some tests call Query twice, so each call gets a new query file name, while the
            // response path is the same each time.
            string query = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".xml"), response = Path.Combine(dir, "response.xml");
            // An empty action sends FileExistOverWrite="true"; any action code sends "false"
            // together with that code.
            new XElement("Teldevex",
                new XElement("connect", new XAttribute("server", "http://127.0.0.1:" + port + "/sites/dev"), new XAttribute("credentialstype", credentials),
                    new XAttribute("user", "anna@example.com"), new XAttribute("password", password), new XAttribute("domain", ""), new XAttribute("retries", 1), new XAttribute("retrysec", 0)),
                new XElement("procedure", new XAttribute("name", procedure), new XAttribute("param1", list), new XAttribute("param2", folder), new XAttribute("param3", name),
                    new XAttribute("param4", file), new XAttribute("param5", ""),
                    new XAttribute("FileExistOverWrite", action == "" ? "true" : "false"), new XAttribute("FileExistOverWriteAction", action)),
                extra).Save(query);
            // The response file is loaded whatever the outcome, so the program must write it on
            // errors as well.
            Run.Main(typeof(Teldevex.Program), query, response);
            return XElement.Load(response);
        }

        string Source(string name, string content)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, content);
            return path;
        }

        static XElement Item(string list, int id)
        {
            // Items are stored as <list folder>/.items/<id>.xml, and the first item added to a
            // list gets id 1 in these tests.
            return XElement.Load(Path.Combine(list, ".items", id + ".xml"));
        }

        static string Field(XElement item, string name)
        {
            // Single throws if the field is missing or repeated, and the cast returns the
            // element's text.
            return (string)item.Elements("field").Single(f => (string)f.Attribute("name") == name);
        }

        [Theory]
        [InlineData("RegularAccount")]
        [InlineData("Office 365")]
        public void ListsTheLists(string credentials)
        {
            // The credential types differ only in the credentialstype attribute; the user and
            // password are the same for both.
            XElement response = Query("getapplist", "", credentials: credentials);

            Assert.Equal("0", (string)response.Attribute("outcode"));
            Assert.Equal(new[] { "Documents", "Tasks" }, response.Elements("sharepoint_list").Select(l => (string)l.Attribute("Title")));
            // Element returns the first list, Documents, whose RootFolder is the server-relative
            // path with the site prefix.
            Assert.Equal("/sites/dev/Shared Documents", (string)response.Element("sharepoint_list").Attribute("RootFolder"));
        }

        [Fact]
        public void DescribesTheFieldsAndContentTypesOfAList()
        {
            XElement response = Query("getappdescription", "Documents");

            Assert.Equal("0", (string)response.Attribute("outcode"));
            // The fields come back in site.xml order under their internal names.
            Assert.Equal(new[] { "Title", "InvoiceDate", "ContentType", "ContentTypeId" }, response.Elements("appfield").Select(f => (string)f.Attribute("Name")));
            Assert.Equal(new[] { "Document", "Invoice" }, response.Descendants("ContentType").Select(c => (string)c.Attribute("Name")));
        }

        [Fact]
        public void CreatesACleanedFolderPathLevelByLevel()
        {
            // The expected result drops the empty segments, the ':' and the '*' and the "_files"
            // ending, so "/Projects:2026//Q4*_files/" becomes Projects2026/Q4.
            XElement response = Query("createfolder", "Documents", "/Projects:2026//Q4*_files/");

            Assert.Equal("0", (string)response.Attribute("outcode"));
            Assert.True(Directory.Exists(Path.Combine(documents, "Projects2026", "Q4")));
        }

        [Fact]
        public void UploadsADocumentWithFieldsByDisplayName()
        {
            // Both fields carry their display name and their internal name, and the content type
            // is given by its name, Invoice.
            XElement response = Query("uploaddocument", "Documents", "Invoices/2026", "inv.pdf", Source("in.pdf", "invoice"), extra: new XElement("fieldset",
                new XElement("field", new XAttribute("name", "Title"), new XAttribute("internalname", "Title"), new XAttribute("value", "Invoice one")),
                new XElement("field", new XAttribute("name", "Content Type"), new XAttribute("internalname", "ContentType"), new XAttribute("value", "Invoice"))));

            Assert.Equal("0", (string)response.Attribute("outcode"));
            // desturl is the absolute URL made of the server, the library's url, the folder path
            // and the name, not the source file's name.
            Assert.Equal("http://127.0.0.1:" + port + "/sites/dev/Shared Documents/Invoices/2026/inv.pdf", (string)response.Attribute("desturl"));
            Assert.Equal("invoice", File.ReadAllText(Path.Combine(documents, "Invoices", "2026", "inv.pdf")));
            Assert.Equal("Invoice one", Field(Item(documents, 1), "Title"));
            Assert.Equal("0x010100AA", Field(Item(documents, 1), "ContentTypeId"));
        }

        /// <summary>
        /// For the action codes, 0 keeps the first file and succeeds, 1 keeps it and fails, and 2
        /// to 5 write the second file beside it as inv_0, inv_000, inv-0 or inv-000.
        /// </summary>
        [Theory]
        [InlineData("0", "inv.pdf", "first", "0")]
        [InlineData("1", "inv.pdf", "first", "1")]
        [InlineData("2", "inv_0.pdf", "second", "0")]
        [InlineData("3", "inv_000.pdf", "second", "0")]
        [InlineData("4", "inv-0.pdf", "second", "0")]
        [InlineData("5", "inv-000.pdf", "second", "0")]
        public void AnExistingDocumentIsHandledByFileExistOverWriteAction(string action, string written, string content, string outcode)
        {
            // The first upload finds no existing file, so only the second upload meets one; both
            // uploads pass the same action.
            Query("uploaddocument", "Documents", "In", "inv.pdf", Source("first.pdf", "first"), action);

            XElement response = Query("uploaddocument", "Documents", "In", "inv.pdf", Source("second.pdf", "second"), action);

            Assert.Equal(outcode, (string)response.Attribute("outcode"));
            Assert.Equal(content, File.ReadAllText(Path.Combine(documents, "In", written)));
        }

        [Fact]
        public void UploadsAListItemWithItsAttachments()
        {
            // The main file and each adddoc become files in .items/1/ under the names given in the
            // query, not the source file names.
            XElement response = Query("uploadlistItem", "Tasks", "", "first.txt", Source("a.txt", "a"), extra: new[] {
                new XElement("fieldset", new XElement("field", new XAttribute("internalname", "Title"), new XAttribute("value", "Call Bob"))),
                new XElement("additionalfiles", new XElement("adddoc", new XAttribute("name", "second.txt"), new XAttribute("file", Source("b.txt", "b")))) });

            Assert.Equal("0", (string)response.Attribute("outcode"));
            // ID is the id of the new item, which is 1 in the empty Tasks list.
            Assert.Equal("1", (string)response.Attribute("ID"));
            // The Tasks list's url is Lists/Tasks, so its folder is nested under the site.
            string tasks = Path.Combine(dir, "sites", "dev", "Lists", "Tasks");
            Assert.Equal("Call Bob", Field(Item(tasks, 1), "Title"));
            Assert.Equal(new[] { "first.txt", "second.txt" }, Directory.GetFiles(Path.Combine(tasks, ".items", "1")).Select(Path.GetFileName).OrderBy(n => n));
        }

        /// <summary>
        /// A missing list is expected to be reported with the server's message, and a wrong
        /// password as an error containing "WebException".
        /// </summary>
        [Theory]
        [InlineData("Missing", "secret", "List does not exist.")]
        [InlineData("Documents", "wrong", "WebException")]
        public void ErrorsAreAnsweredWithOutcode1(string list, string password, string error)
        {
            XElement response = Query("getappdescription", list, password: password);

            Assert.Equal("1", (string)response.Attribute("outcode"));
            Assert.Contains(error, (string)response.Element("errorinfo"));
        }
    }
}
