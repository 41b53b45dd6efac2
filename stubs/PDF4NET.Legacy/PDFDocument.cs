// Stand-in for O2S PDF4NET, older API (not served): a PDF document read and written by PDFsharp (structure) and read
// by PdfPig (content).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using O2S.Components.PDF4NET.Annotations;
using O2S.Components.PDF4NET.Forms;
using O2S.Components.PDF4NET.Graphics;
using O2S.Components.PDF4NET.PDFFile;
using O2S.Components.PDF4NET.Security;
using Sharp = PdfSharp.Pdf;

namespace O2S.Components.PDF4NET
{
    // Each value as the callers spell it.
    public enum PDFRotationMode
    {
        RotateNone = 0,
        Rotate0 = 0,
        Rotate90 = 90,
        Rotate180 = 180,
        Rotate270 = 270,
        Rotate90Degrees = 90,
        Rotate180Degrees = 180,
        Rotate270Degrees = 270
    }

    public enum PDFPageOrientation
    {
        Portrait,
        Landscape
    }

    public class PDFDocumentLoadOptions
    {
        public string UnicodePassword { get; set; }
        public bool LoadFormFields { get; set; } = true;
    }

    public class PDFDocumentInformation
    {
        public string Author { get; set; } = "";
        public string Title { get; set; } = "";
        public string Subject { get; set; } = "";
        public string Keywords { get; set; } = "";
        public string Creator { get; set; } = "";
        public string Producer { get; set; } = "";
        public DateTime CreationDate { get; set; }
        public DateTime ModDate { get; set; }
    }

    public class PDFPageCollection : IEnumerable<PDFPage>
    {
        readonly PDFDocument document;
        readonly List<PDFPage> pages = new List<PDFPage>();

        internal PDFPageCollection(PDFDocument document)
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

        internal PDFPage Add(Sharp.PdfPage page)
        {
            var added = new PDFImportedPage(page, page, null);
            pages.Add(added);
            return added;
        }

        internal void Load(IEnumerable<PDFPage> loaded)
        {
            pages.AddRange(loaded);
        }

        // A page of another document is imported as a copy; the given page stays with its own document.
        public void Add(PDFPage page)
        {
            Sharp.PdfPage added = document.Sharp.AddPage(page.Sharp.Owner != null && page.Sharp.Owner != document.Sharp ? page.ImportablePage : page.Sharp);
            page.Added = new PDFImportedPage(added, added, null);
            pages.Add(page.Added);
        }
    }

    public class PDFPage
    {
        internal Sharp.PdfPage Sharp;
        // The page as an import source: the page of its document opened for import, with the /Rotate it had then.
        internal Sharp.PdfPage ImportablePage;
        // The file bytes and password the page comes from, for reading its content; null for a page made or added here.
        internal Tuple<byte[], string, int> Content;
        // The copy that adding the page to a document made, which a bookmark to the page goes to.
        internal PDFPage Added;
        internal PDFLogicalUnit Unit = new PDFPointLogicalUnit();
        // A signature field added to the page, to sign with when the document is saved.
        internal PDFSignatureField Signature;

        internal PDFPage(Sharp.PdfPage page, Sharp.PdfPage importable, Tuple<byte[], string, int> content)
        {
            Sharp = page;
            ImportablePage = importable;
            Content = content;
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

        // Set on the page and on its import source, so a copy made afterwards takes it too.
        public PDFRotationMode Rotation
        {
            get { return (PDFRotationMode)(((Sharp.Rotate % 360) + 360) % 360); }
            set
            {
                Sharp.Rotate = (int)value;
                if (ImportablePage != null)
                    ImportablePage.Rotate = (int)value;
            }
        }

        public PDFPageOrientation Orientation
        {
            get { return Width > Height ? PDFPageOrientation.Landscape : PDFPageOrientation.Portrait; }
        }

        public PDFAnnotationCollection Annotations { get { return new PDFAnnotationCollection(Sharp); } }
        public PDFFieldCollection Fields { get { return new PDFFieldCollection(this); } }
        public PDFCanvas Canvas { get { return new PDFCanvas(this); } }
    }

    public class PDFDocument : IDisposable
    {
        internal Sharp.PdfDocument Sharp;

        public PDFDocument()
        {
            Sharp = new Sharp.PdfDocument();
            Pages = new PDFPageCollection(this);
            DocumentInformation = new PDFDocumentInformation();
        }

        public PDFDocument(string fileName) : this(File.ReadAllBytes(fileName), null)
        {
        }

        public PDFDocument(string fileName, PDFDocumentLoadOptions loadOptions) : this(File.ReadAllBytes(fileName), loadOptions.UnicodePassword)
        {
        }

        internal PDFDocument(byte[] bytes, string password)
        {
            Sharp.PdfDocument importSource;
            Sharp = StandIns.PdfReading.OpenToChange(bytes, password, out importSource);
            Pages = new PDFPageCollection(this);
            Pages.Load(Sharp.Pages.Cast<Sharp.PdfPage>().Select((p, i) => new PDFImportedPage(p, importSource.Pages[i], Tuple.Create(bytes, password, i))));
            Sharp.PdfDocumentInformation info = importSource.Info;
            DocumentInformation = new PDFDocumentInformation
            {
                Author = info.Author, Title = info.Title, Subject = info.Subject, Keywords = info.Keywords,
                Creator = info.Creator, Producer = info.Producer, CreationDate = info.CreationDate, ModDate = info.ModificationDate
            };
        }

        // Just stored.
        public string SerialNumber { get; set; }
        public PDFPageCollection Pages { get; private set; }
        public PDFDocumentInformation DocumentInformation { get; set; }
        public PDFDocumentForm Form { get { return new PDFDocumentForm(this); } }
        public PDFXMPMetadata Metadata { get; set; }
        public PDFDisplayMode DisplayMode { get; set; }
        public PDFBookmarkCollection Bookmarks { get; } = new PDFBookmarkCollection();
        public PDFOutputIntentCollection OutputIntents { get; set; }

        // A security manager set here encrypts the output.
        internal PDFSecurityManager Security;

        public PDFPage AddPage()
        {
            return Pages.Add(Sharp.AddPage());
        }

        public void Save(string fileName)
        {
            Save(fileName, false);
        }

        // PDFsharp writes no linearized files: the document is saved whole, every page in it.
        public void Save(string fileName, bool enableFastWebView)
        {
            Sharp.PdfDocumentInformation info = Sharp.Info;
            info.Author = DocumentInformation.Author ?? "";
            info.Title = DocumentInformation.Title ?? "";
            info.Subject = DocumentInformation.Subject ?? "";
            info.Keywords = DocumentInformation.Keywords ?? "";
            info.Creator = DocumentInformation.Creator ?? "";
            info.Elements.SetString("/Producer", DocumentInformation.Producer ?? "");
            if (Metadata != null)
                Metadata.Write(Sharp);
            // PDFsharp shows the outlines of a document whose page mode is not set.
            if (DisplayMode == PDFDisplayMode.UseOutlines || Bookmarks.Count > 0)
                Sharp.PageMode = (PdfSharp.Pdf.PdfPageMode)DisplayMode;
            foreach (PDFBookmark bookmark in Bookmarks)
            {
                var goTo = bookmark.Action as O2S.Components.PDF4NET.Actions.PDFGoToAction;
                PDFPage page = goTo == null || goTo.Destination == null ? null : goTo.Destination.Page.Added ?? goTo.Destination.Page;
                PdfSharp.Pdf.PdfOutline outline = Sharp.Outlines.Add(bookmark.Title, page == null ? null : page.Sharp, true, (PdfSharp.Pdf.PdfOutlineStyle)bookmark.DisplayStyle);
                if (bookmark.Color != null)
                    outline.TextColor = PdfSharp.Drawing.XColor.FromArgb(bookmark.Color.R, bookmark.Color.G, bookmark.Color.B);
            }
            Bookmarks.Clear();
            if (OutputIntents != null && OutputIntents.Count > 0)
                Sharp.Internals.Catalog.Elements["/OutputIntents"] = PDFOutputIntent.Write(Sharp, OutputIntents);
            PDFPage signed = Pages.FirstOrDefault(p => p.Signature != null);
            StandIns.PdfSigning signing = null;
            if (signed != null)
            {
                var signature = signed.Signature.Signature;
                DisplayRectangle widget = signed.Signature.Widgets[0].DisplayRectangle;
                signing = new StandIns.PdfSigning(Sharp, signature.Certificate, PdfSharp.Pdf.Signatures.PdfMessageDigestType.SHA256, signed.Signature.Name, signature.ContactInfo, signature.Location,
                    signature.Reason, Pages.ToList().IndexOf(signed), widget == null ? (PdfSharp.Drawing.XRect?)null : new PdfSharp.Drawing.XRect(widget.Left, widget.Top, widget.Width, widget.Height));
            }
            if (Security != null)
                Security.Apply(Sharp);
            var saved = new MemoryStream();
            Sharp.Save(saved, false);
            byte[] bytes = pdfA ? StandIns.PdfWriting.PdfA(saved.ToArray(), 1, "B") : saved.ToArray();
            File.WriteAllBytes(fileName, signing == null ? bytes : signing.Finish(bytes));
        }

        bool pdfA;

        // PDF/A-1b: the output intents and the XMP identification, with no validation.
        public void Save(string fileName, PDFDocumentSaveOptions saveOptions)
        {
            pdfA = saveOptions.SaveFormat == PDFDocumentSaveFormat.PDFA;
            Save(fileName, saveOptions.FastWebView);
        }

        public void Dispose()
        {
            Sharp.Dispose();
        }
    }

    public enum PDFDocumentSaveFormat
    {
        PDF,
        PDFA
    }

    public class PDFDocumentSaveOptions
    {
        public PDFDocumentSaveFormat SaveFormat { get; set; }
        public bool FastWebView { get; set; }
    }
}

namespace O2S.Components.PDF4NET.PDFFile
{
    // A page of a file, its content readable.
    public partial class PDFImportedPage : PDFPage
    {
        internal PDFImportedPage(Sharp.PdfPage page, Sharp.PdfPage importable, Tuple<byte[], string, int> content) : base(page, importable, content)
        {
        }
    }

    // The low-level file: opening, page extraction, merging and encryption.
    public class PDFFile
    {
        readonly byte[] bytes;
        readonly Sharp.PdfDocument document;

        PDFFile(byte[] bytes)
        {
            this.bytes = bytes;
            document = StandIns.PdfReading.Open(new MemoryStream(bytes), null);
        }

        // Just stored.
        public static string SerialNumber { get; set; }

        public static PDFFile FromFile(string fileName)
        {
            return new PDFFile(File.ReadAllBytes(fileName));
        }

        public int PagesCount { get { return document.PageCount; } }

        public PDFImportedPage ExtractPage(int pageIndex)
        {
            return new PDFImportedPage(document.Pages[pageIndex], document.Pages[pageIndex], Tuple.Create(bytes, (string)null, pageIndex));
        }

        // The pages of the files in order, written to the output (which may be one of them).
        public static void MergeFiles(string outputFile, string[] inputFiles)
        {
            var merged = new Sharp.PdfDocument();
            foreach (string input in inputFiles)
            {
                Sharp.PdfDocument source = StandIns.PdfReading.Open(new MemoryStream(File.ReadAllBytes(input)), null);
                foreach (Sharp.PdfPage page in source.Pages)
                    merged.AddPage(page);
            }
            merged.Save(outputFile);
        }

        // The file as a document that is encrypted when saved.
        public static PDFDocument EncryptFile(PDFSecurityManager securityManager, string fileName)
        {
            var document = new PDFDocument(File.ReadAllBytes(fileName), null);
            document.Security = securityManager;
            return document;
        }
    }
}

namespace O2S.Components.PDF4NET.Security
{
    // Each value as the callers spell it.
    public enum EncryptionKeySize
    {
        Key128Bit,
        Encryption128Bit = Key128Bit
    }

    public class PDFSecurityManager
    {
        public EncryptionKeySize KeySize { get; set; }
        public byte[] UserPassword { get; set; }

        // RC4 with a 128-bit key; the user password stands for the owner's too.
        internal void Apply(Sharp.PdfDocument document)
        {
            string user = UserPassword == null ? "" : System.Text.Encoding.ASCII.GetString(UserPassword);
            document.SecuritySettings.UserPassword = user;
            document.SecuritySettings.OwnerPassword = user;
            document.SecurityHandler.SetEncryptionToV2With128Bits();
        }
    }
}
