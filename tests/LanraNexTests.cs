/*
 * Tests a converter program by running its Main in-process on files in a temporary folder and
 * loading the XML result file it writes, whose outcode attribute is "0" on success and "1" on
 * failure. One test builds an EML with MimeKit, converts it to MSG with the "EmlToMsg" argument,
 * checks the MSG with MsgReader, and then converts it back without that argument. Another test
 * builds an MSG with MsgKit and checks the EML that comes out. A third test gives an input that
 * does not exist and expects the error text to name it.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MimeKit;
using Xunit;

namespace Program.Tests
{
    public class LanraNexTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder, and
        /// Dispose deletes it with every converted file.
        /// </summary>
        readonly string dir = Run.NewFolder();

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The arguments are input, output, result XML and an optional direction, and args[2] is
        /// loaded as the result, so every call must pass at least three.
        /// </summary>
        XElement Convert(params string[] args)
        {
            Run.Main(typeof(LanraNex.Program), args);
            return XElement.Load(args[2]);
        }

        [Fact]
        public void ConvertsEmlToMsg()
        {
            var mail = new MimeMessage();
            mail.From.Add(new MailboxAddress("Alice", "alice@example.com"));
            mail.To.Add(new MailboxAddress("Bob", "bob@example.com"));
            mail.To.Add(new MailboxAddress("Carol", "carol@example.com"));
            mail.Subject = "Quarterly figures";
            var body = new BodyBuilder { TextBody = "The figures are attached." };
            // The content is three bytes that are compared byte for byte after conversion, so both
            // the attachment's data and its name must survive.
            body.Attachments.Add("figures.csv", new byte[] { 49, 59, 50 });
            mail.Body = body.ToMessageBody();
            string eml = Path.Combine(dir, "in.eml"), msg = Path.Combine(dir, "out.msg");
            mail.WriteTo(eml);

            XElement result = Convert(eml, msg, Path.Combine(dir, "result.xml"), "EmlToMsg");

            Assert.Equal("0", (string)result.Attribute("outcode"));
            using (var read = new MsgReader.Outlook.Storage.Message(msg))
            {
                Assert.Equal("Quarterly figures", read.Subject);
                Assert.Equal("alice@example.com", read.Sender.Email);
                // The sequence comparison is ordered, so both To recipients must come back in the
                // order they were added.
                Assert.Equal(new[] { "bob@example.com", "carol@example.com" }, read.Recipients.Select(r => r.Email));
                Assert.Contains("The figures are attached.", read.BodyText);
                var attachment = Assert.IsType<MsgReader.Outlook.Storage.Attachment>(Assert.Single(read.Attachments));
                Assert.Equal("figures.csv", attachment.FileName);
                Assert.Equal(new byte[] { 49, 59, 50 }, attachment.Data);
            }
            // This is the round trip without a direction argument; only the priority of the result
            // is checked, and it must be Normal.
            Convert(msg, Path.Combine(dir, "back.eml"), Path.Combine(dir, "back.xml"));
            Assert.Equal(MessagePriority.Normal, MimeMessage.Load(Path.Combine(dir, "back.eml")).Priority);
        }

        [Fact]
        public void ConvertsMsgToEml()
        {
            string msg = Path.Combine(dir, "in.msg"), eml = Path.Combine(dir, "out.eml"), csv = Path.Combine(dir, "figures.csv");
            File.WriteAllText(csv, "1;2");
            using (var email = new MsgKit.Email(new MsgKit.Sender("alice@example.com", "Alice"), "Quarterly figures"))
            {
                email.Recipients.AddTo("bob@example.com", "Bob");
                // Carol is a Cc here, unlike in the EML test, so the EML's Cc header is checked
                // apart from To.
                email.Recipients.AddCc("carol@example.com", "Carol");
                email.BodyText = "The figures are attached.";
                email.Attachments.Add(csv);
                email.Save(msg);
            }

            XElement result = Convert(msg, eml, Path.Combine(dir, "result.xml"));

            Assert.Equal("0", (string)result.Attribute("outcode"));
            MimeMessage read = MimeMessage.Load(eml);
            Assert.Equal("Quarterly figures", read.Subject);
            Assert.Equal("alice@example.com", read.From.Mailboxes.Single().Address);
            Assert.Equal("bob@example.com", read.To.Mailboxes.Single().Address);
            Assert.Equal("carol@example.com", read.Cc.Mailboxes.Single().Address);
            Assert.Contains("The figures are attached.", read.TextBody);
            // Single throws unless there is exactly one attachment, and only its file name is
            // compared.
            var attachment = (MimePart)read.Attachments.Single();
            Assert.Equal("figures.csv", attachment.FileName);
        }

        [Fact]
        public void MissingInputFails()
        {
            // The input is never created, yet Convert still loads args[2], so the test needs the
            // program to write the result file on failure rather than throw.
            XElement result = Convert(Path.Combine(dir, "missing.msg"), Path.Combine(dir, "out.eml"), Path.Combine(dir, "result.xml"));

            Assert.Equal("1", (string)result.Attribute("outcode"));
            Assert.Contains("missing.msg", (string)result.Element("errortext"));
        }
    }
}
