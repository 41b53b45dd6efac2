// Stand-in for O2S PDF4NET, newer API (not served): a PDF document read and written by PDFsharp (structure) and read
// by PdfPig (content).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using O2S.Components.PDF4NET.Annotations;
using O2S.Components.PDF4NET.Attachments;
using O2S.Components.PDF4NET.Core.Cos;
using O2S.Components.PDF4NET.Core.Security;
using O2S.Components.PDF4NET.Forms;
using O2S.Components.PDF4NET.Graphics;
using O2S.Components.PDF4NET.Standards;
using StandIns;
using Sharp = PdfSharp.Pdf;

namespace O2S.Components.PDF4NET
{
    public enum PDFVersion
    {
        PDF10,
        PDF11,
        PDF12,
        PDF13,
        PDF14,
        PDF15,
        PDF16,
        PDF17,
        PDF20
    }

    public enum PDFDisplayMode
    {
        UseNone,
        UseBookmark,
        UseThumbs,
        FullScreen
    }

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

        // Entries beyond the standard ones, written into the information dictionary.
        internal readonly Sharp.PdfDictionary Custom = new Sharp.PdfDictionary();

        public PDFCosDictionary CosDictionary { get { return new PDFCosDictionary(Custom); } }
    }

    public class PDFXmpMetadata
    {
        public string Metadata { get; set; }
    }

    public class PDFPageCollection : IEnumerable<PDFPage>
    {
        readonly PDFFixedDocument document;
        readonly List<PDFPage> pages = new List<PDFPage>();

        internal PDFPageCollection(PDFFixedDocument document)
        {
            this.document = document;
        }

        public int Count { get { return pages.Count; } }
        public PDFPage this[int index] { get { return pages[index]; } }

        public IEnumerator<PDFPage> GetEnumerator()
        {
            return pages.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public PDFPage Add()
        {
            var page = new PDFPage();
            Add(page);
            return page;
        }

        internal void Load(IEnumerable<PDFPage> loaded)
        {
            pages.AddRange(loaded);
        }

        // A page of another document is imported into this one.
        public void Add(PDFPage page)
        {
            page.Sharp = document.Sharp.AddPage(page.Sharp.Owner != null && page.Sharp.Owner != document.Sharp ? page.ImportablePage : page.Sharp);
            page.Content = null;
            pages.Add(page);
        }
    }

    public class PDFPage
    {
        internal Sharp.PdfPage Sharp;
        // The page as an import source: the page itself when its document was opened for import.
        internal Sharp.PdfPage ImportablePage;
        // The file bytes and password the page comes from, for reading its content; null for a page made here.
        internal Tuple<byte[], string, int> Content;

        internal PDFPage(Sharp.PdfPage page, Sharp.PdfPage importable, Tuple<byte[], string, int> content)
        {
            Sharp = page;
            ImportablePage = importable;
            Content = content;
        }

        public PDFPage()
        {
            Sharp = new Sharp.PdfPage();
        }

        public double Width
        {
            get { return Sharp.Width.Point; }
            set { Sharp.Width = PdfSharp.Drawing.XUnit.FromPoint(value); }
        }

        public double Height
        {
            get { return Sharp.Height.Point; }
            set { Sharp.Height = PdfSharp.Drawing.XUnit.FromPoint(value); }
        }

        public int Rotation
        {
            get { return Sharp.Rotate; }
            set { Sharp.Rotate = value; }
        }

        // The page's /VP entry.
        public object Viewports
        {
            get { return Sharp.Elements["/VP"]; }
            set
            {
                if (value == null)
                    Sharp.Elements.Remove("/VP");
                else
                    Sharp.Elements["/VP"] = (Sharp.PdfItem)value;
            }
        }

        public PDFRectangle MediaBox
        {
            get { return new PDFRectangle { Sharp = Sharp.MediaBox }; }
            set { Sharp.MediaBox = value.Sharp; }
        }

        public PDFRectangle CropBox
        {
            get { return Box("/CropBox"); }
            set { Box("/CropBox", value); }
        }

        public PDFRectangle BleedBox
        {
            get { return Box("/BleedBox"); }
            set { Box("/BleedBox", value); }
        }

        public PDFRectangle TrimBox
        {
            get { return Box("/TrimBox"); }
            set { Box("/TrimBox", value); }
        }

        public PDFRectangle ArtBox
        {
            get { return Box("/ArtBox"); }
            set { Box("/ArtBox", value); }
        }

        // A box the page does not have is read as none, and setting none removes the page's box.
        PDFRectangle Box(string key)
        {
            return new PDFRectangle { Sharp = Sharp.Elements.ContainsKey(key) ? Sharp.Elements.GetRectangle(key) : null };
        }

        void Box(string key, PDFRectangle box)
        {
            if (box == null || box.Sharp == null)
                Sharp.Elements.Remove(key);
            else
                Sharp.Elements[key] = box.Sharp;
        }

        public PDFFieldCollection Fields { get { return new PDFFieldCollection(this); } }

        // A signature field added to the page, to sign with when the document is saved.
        internal PDFSignatureField Signature;
        public PDFAnnotationCollection Annotations { get { return new PDFAnnotationCollection(Sharp); } }
        public PDFCosDictionary CosDictionary { get { return new PDFCosDictionary(Sharp); } }
        public PDFPageCanvas Canvas { get { return new PDFPageCanvas(this); } }
    }

    public class PDFFixedDocument
    {
        internal Sharp.PdfDocument Sharp;
        internal byte[] Bytes;
        internal string Password;
        Sharp.PdfDocument importSource;

        public PDFFixedDocument()
        {
            Sharp = new Sharp.PdfDocument();
            Pages = new PDFPageCollection(this);
            DocumentInformation = new PDFDocumentInformation();
        }

        public PDFFixedDocument(string fileName) : this(fileName, null, null)
        {
        }

        public PDFFixedDocument(Stream stream) : this(StandInFonts.Read(stream), null)
        {
        }

        public PDFFixedDocument(string fileName, string password) : this(fileName, password, null)
        {
        }

        public PDFFixedDocument(string fileName, PDFDocumentFeatures features) : this(fileName, null, features)
        {
        }

        // An encrypted file that opens with its user password only can't be modified: its pages are then copied
        // into a new document.
        public PDFFixedDocument(string fileName, string password, PDFDocumentFeatures features) : this(File.ReadAllBytes(fileName), password)
        {
        }

        PDFFixedDocument(byte[] bytes, string password)
        {
            Bytes = bytes;
            Password = password;
            Sharp = StandIns.PdfReading.OpenToChange(Bytes, password, out importSource);
            Pages = new PDFPageCollection(this);
            Pages.Load(Sharp.Pages.Cast<Sharp.PdfPage>().Select((p, i) => new PDFPage(p, importSource.Pages[i], Tuple.Create(Bytes, password, i))));
            Sharp.PdfDocumentInformation info = importSource.Info;
            DocumentInformation = new PDFDocumentInformation
            {
                Author = info.Author, Title = info.Title, Subject = info.Subject, Keywords = info.Keywords,
                Creator = info.Creator, Producer = info.Producer, CreationDate = info.CreationDate, ModifyDate = info.ModificationDate
            };
            Sharp.PdfDictionary metadata = importSource.Internals.Catalog.Elements.GetDictionary("/Metadata");
            if (metadata != null && metadata.Stream != null)
                XmpMetadata = new PDFXmpMetadata { Metadata = System.Text.Encoding.UTF8.GetString(metadata.Stream.UnfilteredValue) };
        }

        public PDFPageCollection Pages { get; private set; }
        public PDFDocumentInformation DocumentInformation { get; set; }
        public PDFXmpMetadata XmpMetadata { get; set; }
        public PDFFileAttachmentCollection FileAttachments { get { return new PDFFileAttachmentCollection(importSource ?? Sharp); } }

        public PDFVersion PDFVersion
        {
            get { return (PDFVersion)Array.IndexOf(Versions, Sharp.Version); }
            set { Sharp.Version = Versions[(int)value]; }
        }

        static readonly int[] Versions = { 10, 11, 12, 13, 14, 15, 16, 17, 20 };

        public PDFDisplayMode DisplayMode
        {
            get { return (PDFDisplayMode)Sharp.PageMode; }
            set { Sharp.PageMode = (PdfSharp.Pdf.PdfPageMode)value; }
        }

        public PDFOutputIntentCollection OutputIntents { get; set; }
        public PDFOutlineItemCollection Outline { get; } = new PDFOutlineItemCollection();

        public Sharp.PdfPageLayout PageLayout
        {
            get { return Sharp.PageLayout; }
            set { Sharp.PageLayout = value; }
        }

        public PDFDocumentForm Form { get { return new PDFDocumentForm(this); } }

        // The pages' content is read from the document as it is now.
        internal void Reload()
        {
            var saved = new MemoryStream();
            Sharp.Save(saved, false);
            byte[] bytes = saved.ToArray();
            for (int i = 0; i < Pages.Count; i++)
                Pages[i].Content = Tuple.Create(bytes, (string)null, i);
        }

        public void Save(string fileName)
        {
            Save(fileName, null);
        }

        public void Save(Stream stream)
        {
            Save(stream, null);
        }

        // PDFsharp writes no object streams.
        public void Save(string fileName, bool useObjectStreams)
        {
            Save(fileName, null);
        }

        /// <summary>
        /// As in the overload above, this stub ignores useObjectStreams, while PDF4NET packs
        /// objects into object streams when it is true.
        /// </summary>
        public void Save(string fileName, PDFSecurityHandler securityHandler, bool useObjectStreams)
        {
            Save(fileName, securityHandler);
        }

        public void Save(string fileName, PDFSecurityHandler securityHandler)
        {
            using (FileStream stream = File.Create(fileName))
                Save(stream, securityHandler);
        }

        // The document information is written as set (PDFsharp puts itself first in the producer); a security
        // handler encrypts the output.
        public void Save(Stream stream, PDFSecurityHandler securityHandler)
        {
            Sharp.PdfDocumentInformation info = Sharp.Info;
            info.Author = DocumentInformation.Author ?? "";
            info.Title = DocumentInformation.Title ?? "";
            info.Subject = DocumentInformation.Subject ?? "";
            info.Keywords = DocumentInformation.Keywords ?? "";
            info.Creator = DocumentInformation.Creator ?? "";
            info.Elements.SetString("/Producer", DocumentInformation.Producer ?? "");
            foreach (string key in DocumentInformation.Custom.Elements.Keys.ToArray())
                info.Elements[key] = DocumentInformation.Custom.Elements[key];
            Outlines(Outline, Sharp.Outlines);
            Outline.Clear();
            if (OutputIntents != null && OutputIntents.Count > 0)
                Sharp.Internals.Catalog.Elements["/OutputIntents"] = PDFOutputIntent.Write(Sharp, OutputIntents);
            if (securityHandler != null)
                securityHandler.Apply(Sharp);
            PDFPage signed = Pages.FirstOrDefault(p => p.Signature != null);
            PdfSigning signing = signed == null ? null : Sign(signed);
            var saved = new MemoryStream();
            Sharp.Save(saved, false);
            byte[] bytes = signing == null ? saved.ToArray() : signing.Finish(saved.ToArray());
            stream.Write(bytes, 0, bytes.Length);
        }

        static void Outlines(IEnumerable<PDFOutlineItem> items, PdfSharp.Pdf.PdfOutlineCollection outlines)
        {
            foreach (PDFOutlineItem item in items)
            {
                var goTo = item.Action as O2S.Components.PDF4NET.Actions.PDFGoToAction;
                var destination = goTo == null ? null : goTo.Destination as O2S.Components.PDF4NET.Destinations.PDFPageDirectDestination;
                PdfSharp.Pdf.PdfOutline outline = outlines.Add(item.Title, destination == null ? null : destination.Page.Sharp, true,
                    item.VisualStyle == PDFOutlineItemVisualStyle.Bold ? PdfSharp.Pdf.PdfOutlineStyle.Bold : item.VisualStyle == PDFOutlineItemVisualStyle.Italic ? PdfSharp.Pdf.PdfOutlineStyle.Italic : PdfSharp.Pdf.PdfOutlineStyle.Regular);
                if (item.Color != null)
                    outline.TextColor = item.Color.XColor;
                Outlines(item.Items, outline.Outlines);
            }
        }

        // A CMS signature of the whole document with the field's certificate, its widget on the page.
        PdfSigning Sign(PDFPage page)
        {
            var signature = (O2S.Components.PDF4NET.DigitalSignatures.PDFCmsDigitalSignature)page.Signature.Signature;
            PDFDisplayRectangle widget = page.Signature.Widgets[0].DisplayRectangle;
            var digest = signature.SignatureDigestAlgorithm == O2S.Components.PDF4NET.DigitalSignatures.PDFDigitalSignatureDigestAlgorithm.Sha1 ? PdfSharp.Pdf.Signatures.PdfMessageDigestType.SHA1
                : signature.SignatureDigestAlgorithm == O2S.Components.PDF4NET.DigitalSignatures.PDFDigitalSignatureDigestAlgorithm.Sha384 ? PdfSharp.Pdf.Signatures.PdfMessageDigestType.SHA384
                : signature.SignatureDigestAlgorithm == O2S.Components.PDF4NET.DigitalSignatures.PDFDigitalSignatureDigestAlgorithm.Sha512 ? PdfSharp.Pdf.Signatures.PdfMessageDigestType.SHA512
                : PdfSharp.Pdf.Signatures.PdfMessageDigestType.SHA256;
            return new PdfSigning(Sharp, signature.Certificate, digest, page.Signature.Name, signature.ContactInfo, signature.Location, signature.Reason, Pages.ToList().IndexOf(page),
                widget == null ? (PdfSharp.Drawing.XRect?)null : new PdfSharp.Drawing.XRect(widget.Left, widget.Top, widget.Width, widget.Height));
        }
    }
}

namespace O2S.Components.PDF4NET.Core
{
    // The low-level file, opened for reading and page extraction.
    public class PDFFile
    {
        readonly Sharp.PdfDocument document;
        readonly byte[] bytes;
        readonly string password;

        public PDFFile(Stream stream) : this(stream, null)
        {
        }

        public PDFFile(Stream stream, string password)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            bytes = copy.ToArray();
            this.password = password;
            document = Open(new MemoryStream(bytes), password);
        }

        internal static Sharp.PdfDocument Open(Stream stream, string password)
        {
            return StandIns.PdfReading.Open(stream, password);
        }

        public int PageCount { get { return document.PageCount; } }

        // A page of its own, read anew from the file: changing it leaves the objects of the other pages alone.
        public PDFPage ExtractPage(int pageIndex)
        {
            Sharp.PdfPage page = Open(new MemoryStream(bytes), password).Pages[pageIndex];
            return new PDFPage(page, page, Tuple.Create(bytes, password, pageIndex));
        }
    }

    // Names of the page dictionary entries.
    public static class PDFNames
    {
        public const string Contents = "/Contents";
        public const string Resources = "/Resources";
    }
}
