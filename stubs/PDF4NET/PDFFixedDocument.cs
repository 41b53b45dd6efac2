// Stand-in for O2S PDF4NET, newer API (not served): a PDF document read by PDFsharp (structure) and PdfPig (content).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using O2S.Components.PDF4NET.Annotations;
using O2S.Components.PDF4NET.Forms;
using Sharp = PdfSharp.Pdf;

namespace O2S.Components.PDF4NET
{
    public class PDFDocumentFeatures
    {
        public bool EnableDocumentFormFields { get; set; } = true;
    }

    public class PDFDocumentInformation
    {
        public string Author { get; set; }
        public string Title { get; set; }
        public string Subject { get; set; }
        public string Keywords { get; set; }
        public string Creator { get; set; }
        public string Producer { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime ModifyDate { get; set; }
    }

    public class PDFXmpMetadata
    {
        public string Metadata { get; set; }
    }

    public class PDFPageCollection
    {
        readonly List<PDFPage> pages;

        internal PDFPageCollection(IEnumerable<PDFPage> pages)
        {
            this.pages = pages.ToList();
        }

        public int Count { get { return pages.Count; } }
        public PDFPage this[int index] { get { return pages[index]; } }
    }

    public class PDFPage
    {
        internal readonly PDFFixedDocument Document;
        internal readonly int Index;

        internal PDFPage(PDFFixedDocument document, Sharp.PdfPage page, int index)
        {
            Document = document;
            Index = index;
            Width = page.Width.Point;
            Height = page.Height.Point;
            Fields = new PDFFieldCollection(page);
            Annotations = new PDFAnnotationCollection(page);
        }

        public double Width { get; private set; }
        public double Height { get; private set; }
        public PDFFieldCollection Fields { get; private set; }
        public PDFAnnotationCollection Annotations { get; private set; }
    }

    public class PDFFixedDocument
    {
        internal byte[] Bytes;
        internal string Password;

        public PDFFixedDocument(string fileName) : this(fileName, null, null)
        {
        }

        public PDFFixedDocument(string fileName, string password) : this(fileName, password, null)
        {
        }

        public PDFFixedDocument(string fileName, PDFDocumentFeatures features) : this(fileName, null, features)
        {
        }

        public PDFFixedDocument(string fileName, string password, PDFDocumentFeatures features)
        {
            Bytes = File.ReadAllBytes(fileName);
            Password = password;
            Sharp.PdfDocument document = Core.PDFFile.Open(new MemoryStream(Bytes), password);
            Pages = new PDFPageCollection(document.Pages.Cast<Sharp.PdfPage>().Select((p, i) => new PDFPage(this, p, i)));
            Sharp.PdfDocumentInformation info = document.Info;
            DocumentInformation = new PDFDocumentInformation
            {
                Author = info.Author, Title = info.Title, Subject = info.Subject, Keywords = info.Keywords,
                Creator = info.Creator, Producer = info.Producer, CreationDate = info.CreationDate, ModifyDate = info.ModificationDate
            };
            Sharp.PdfDictionary metadata = document.Internals.Catalog.Elements.GetDictionary("/Metadata");
            if (metadata != null && metadata.Stream != null)
                XmpMetadata = new PDFXmpMetadata { Metadata = System.Text.Encoding.UTF8.GetString(metadata.Stream.UnfilteredValue) };
        }

        public PDFPageCollection Pages { get; private set; }
        public PDFDocumentInformation DocumentInformation { get; private set; }
        public PDFXmpMetadata XmpMetadata { get; private set; }
    }
}

namespace O2S.Components.PDF4NET.Core
{
    // The low-level file: the same document, opened from a stream.
    public class PDFFile
    {
        public PDFFile(Stream stream) : this(stream, null)
        {
        }

        public PDFFile(Stream stream, string password)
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
