// Stand-in for Xfinium.Pdf (not served): a PDF document opened, decrypted and read by PDFsharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xfinium.Pdf.Forms;
using Sharp = PdfSharp.Pdf;

namespace Xfinium.Pdf
{
    public class PdfDocumentInformation
    {
        public string Author { get; internal set; }
        public string Title { get; internal set; }
        public string Subject { get; internal set; }
        public string Keywords { get; internal set; }
        public string Creator { get; internal set; }
        public string Producer { get; internal set; }
        public DateTime CreationDate { get; internal set; }
        public DateTime ModifyDate { get; internal set; }
    }

    public class PdfPageCollection
    {
        readonly List<PdfPage> pages;

        internal PdfPageCollection(IEnumerable<PdfPage> pages)
        {
            this.pages = pages.ToList();
        }

        public int Count { get { return pages.Count; } }
        public PdfPage this[int index] { get { return pages[index]; } }
    }

    public class PdfPage
    {
        internal PdfPage(Sharp.PdfPage page)
        {
            Width = page.Width.Point;
            Height = page.Height.Point;
            Fields = new PdfFieldCollection(page);
        }

        public double Width { get; private set; }
        public double Height { get; private set; }
        public PdfFieldCollection Fields { get; private set; }
    }

    public class PdfFixedDocument
    {
        public PdfFixedDocument(string fileName) : this(fileName, null)
        {
        }

        public PdfFixedDocument(string fileName, string password)
        {
            using (FileStream stream = File.OpenRead(fileName))
                Load(Core.PdfFile.Open(stream, password));
        }

        internal void Load(Sharp.PdfDocument document)
        {
            Pages = new PdfPageCollection(document.Pages.Cast<Sharp.PdfPage>().Select(p => new PdfPage(p)));
            Sharp.PdfDocumentInformation info = document.Info;
            DocumentInformation = new PdfDocumentInformation
            {
                Author = info.Author, Title = info.Title, Subject = info.Subject, Keywords = info.Keywords,
                Creator = info.Creator, Producer = info.Producer, CreationDate = info.CreationDate, ModifyDate = info.ModificationDate
            };
        }

        public PdfPageCollection Pages { get; private set; }
        public PdfDocumentInformation DocumentInformation { get; private set; }
    }
}

namespace Xfinium.Pdf.Core
{
    // The low-level file: the same document, opened from a stream.
    public class PdfFile
    {
        public PdfFile(Stream stream) : this(stream, null)
        {
        }

        public PdfFile(Stream stream, string password)
        {
            Document = Open(stream, password);
        }

        internal Sharp.PdfDocument Document { get; private set; }

        internal static Sharp.PdfDocument Open(Stream stream, string password)
        {
            return StandIns.PdfReading.Open(stream, password);
        }
    }
}
