/*
 * End-to-end tests of the BelsavoSmtp program. Each test writes a job XML (connect, message and
 * attachments elements) into its own folder and runs the program with that job, a result path and
 * a key. It then reads the outcode attribute and errormessage element of the result XML. Sending
 * tests point the connect element at a local SmtpListener and check the envelope recipients and
 * raw message data it captured. Failing tests give a job with no connect node, a port nobody
 * listens on, or a wrong key.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Xunit;

namespace Program.Tests
{
    public class BelsavoSmtpTests : IDisposable
    {
        const string Key = "<DEBUG_PASSWORD>";
        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so every test gets
        /// a fresh folder that Dispose deletes.
        /// </summary>
        readonly string dir = Run.NewFolder();

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        string Job(XElement connect, XElement message, params XElement[] attachments)
        {
            string path = Path.Combine(dir, "job.xml");
            // A null connect element is dropped from the content by LINQ to XML, which is how
            // JobWithoutConnectNodeFails builds a job with no connect node.
            new XElement("job", connect, message, new XElement("attachments", attachments)).Save(path);
            return path;
        }

        static XElement Connect(int port)
        {
            return new XElement("connect", new XAttribute("strSMTPserver", "127.0.0.1"), new XAttribute("strSMTPport", port), new XAttribute("strSMTPtimeout", "20"));
        }

        static XElement Message(string body, bool html)
        {
            // The To list ends with a stray semicolon; the tests expect exactly two recipients
            // from it, plus the CC and BCC addresses in the envelope.
            return new XElement("message", new XAttribute("strMsgFrom", "sender@example.com"), new XAttribute("strMsgFromName", "Sender"),
                new XAttribute("strMsgTo", "a@example.com; b@example.com;"), new XAttribute("strMsgCC", "c@example.com"), new XAttribute("strMsgBCC", "d@example.com"),
                new XAttribute("strMsgSubject", "Monthly report"), new XAttribute("strMsgBody", body), new XAttribute("strMsgUseHtml", html ? "true" : "false"));
        }

        XElement Result(string job)
        {
            string result = Path.Combine(dir, "result.xml");
            // XElement.Load throws if the program wrote no result file, so WrongKeyWritesNoResult
            // checks the file directly instead of calling this.
            Run.Main(typeof(BelsavoSmtp.Program), job, result, Key);
            return XElement.Load(result);
        }

        [Fact]
        public void SendsHtmlMailWithLinkedImagesAndAttachments()
        {
            string image = Path.Combine(dir, "logo.jpg");
            using (var bitmap = new Bitmap(8, 8))
                bitmap.Save(image, ImageFormat.Jpeg);
            string missing = Path.Combine(dir, "missing.jpg");
            File.WriteAllText(Path.Combine(dir, "note.txt"), "note");
            File.WriteAllText(Path.Combine(dir, "data.csv"), "a;b");
            // The same image is linked twice and a missing file once, to check that one file gets
            // one content ID and that an unreadable file is left as written.
            string body = "<p><img src=\"cid:DISKFILE(" + image + ")\"/><img src=\"cid:DISKFILE(" + image + ")\"/><img src=\"cid:DISKFILE(" + missing + ")\"/></p>";

            using (var smtp = new SmtpListener())
            {
                XElement result = Result(Job(Connect(smtp.Port), Message(body, true),
                    new XElement("attachment", new XAttribute("file", Path.Combine(dir, "note.txt")), new XAttribute("desc", "")),
                    new XElement("attachment", new XAttribute("file", Path.Combine(dir, "data.csv")), new XAttribute("desc", "report.csv"))));

                Assert.Equal("0", (string)result.Attribute("outcode"));
                Assert.Equal(new[] { "<a@example.com>", "<b@example.com>", "<c@example.com>", "<d@example.com>" }, smtp.Recipients);
                Assert.Contains("Subject: Monthly report", smtp.Data);
                Assert.Contains("cid:ID00000", smtp.Data);
                Assert.DoesNotContain("ID00001", smtp.Data);
                // Removing "=" plus a newline undoes quoted-printable soft line breaks, so the
                // long path is found even where the encoded body wraps it.
                Assert.Contains("DISKFILE(" + missing, smtp.Data.Replace("=" + Environment.NewLine, ""));
                Assert.Matches("(?i)content-id: <ID00000>", smtp.Data);
                Assert.Matches("(?i)content-type: image/jpg", smtp.Data);
                // An empty desc keeps the file's own name; a non-empty one renames the attachment,
                // here data.csv to report.csv.
                Assert.Contains("filename=note.txt", smtp.Data);
                Assert.Contains("filename=report.csv", smtp.Data);
            }
        }

        [Fact]
        public void SendsPlainBody()
        {
            using (var smtp = new SmtpListener())
            {
                XElement result = Result(Job(Connect(smtp.Port), Message("Hello <b>there</b>", false)));

                Assert.Equal("0", (string)result.Attribute("outcode"));
                Assert.Matches("(?i)content-type: text/plain", smtp.Data);
                Assert.Contains("Hello <b>there</b>", smtp.Data);
            }
        }

        [Fact]
        public void JobWithoutConnectNodeFails()
        {
            XElement result = Result(Job(null, Message("x", false)));

            Assert.Equal("1", (string)result.Attribute("outcode"));
            Assert.StartsWith("Node connect cannot be null", (string)result.Element("errormessage"));
        }

        [Fact]
        public void RefusedConnectionFails()
        {
            // Port 0 lets the system pick a free port; stopping the listener at once leaves that
            // port closed, so the connection is refused.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            XElement result = Result(Job(Connect(port), Message("x", false)));

            Assert.Equal("1", (string)result.Attribute("outcode"));
            Assert.NotEmpty((string)result.Element("errormessage"));
        }

        [Fact]
        public void WrongKeyWritesNoResult()
        {
            string result = Path.Combine(dir, "result.xml");
            // With any other key the program writes no result file at all, not even one with a
            // failing outcode.
            Run.Main(typeof(BelsavoSmtp.Program), Job(Connect(25), Message("x", false)), result, "0123456789ABCDEF0123456789ABCDEF");

            Assert.False(File.Exists(result));
        }
    }
}
