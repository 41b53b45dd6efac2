// Stand-in for O2S PDF4NET, newer API (not served): form fields and annotations of a page, read by PDFsharp.
using System;
using System.Collections.Generic;
using System.Linq;
using O2S.Components.PDF4NET.DigitalSignatures;
using PdfSharp.Pdf;

namespace O2S.Components.PDF4NET.Forms
{
    public enum PDFFieldType
    {
        TextBox,
        TextField = TextBox,
        CheckBox,
        RadioButton,
        PushButton,
        ComboBox,
        ListBox,
        Signature
    }

    public class PDFField
    {
        public string Name { get; set; }
        public PDFFieldType Type { get; internal set; }
    }

    public class PDFTextBoxField : PDFField
    {
        public object Value { get; set; }
    }

    // Signature is null while the field is not signed; Value is then null too, else the signer's name.
    public class PDFSignatureField : PDFField
    {
        internal PDFSignatureField()
        {
        }

        // A new field, signed when the document is saved.
        public PDFSignatureField(string name)
        {
            Name = name;
            Type = PDFFieldType.Signature;
        }

        public PDFWidgetCollection Widgets { get; } = new PDFWidgetCollection();

        public PDFDigitalSignature Signature { get; set; }
        public object Value { get; internal set; }
    }

    public class PDFFieldCollection
    {
        readonly List<PDFField> fields = new List<PDFField>();

        readonly O2S.Components.PDF4NET.PDFPage page;

        internal PDFFieldCollection(O2S.Components.PDF4NET.PDFPage page) : this(new[] { page.Sharp })
        {
            this.page = page;
        }

        internal PDFFieldCollection(IEnumerable<PdfSharp.Pdf.PdfPage> pages)
        {
            foreach (var field in pages.SelectMany(StandIns.PdfReading.Fields))
                fields.Add(Field(field.Item1, field.Item2, field.Item3));
        }

        public int Count { get { return fields.Count; } }
        public PDFField this[int index] { get { return fields[index]; } }

        // Only signature fields are added: the page's document is signed with it when saved.
        public void Add(PDFField field)
        {
            var signature = field as PDFSignatureField;
            if (signature == null || page == null)
                throw new NotSupportedException("Only a signature field can be added to a page");
            page.Signature = signature;
            fields.Add(field);
        }

        static PDFField Field(PdfDictionary field, string type, int flags)
        {
            string name = field.Elements.GetString("/T");
            var kind = (PDFFieldType)Enum.Parse(typeof(PDFFieldType), StandIns.PdfReading.Kind(type, flags));
            if (kind == PDFFieldType.TextBox)
                return new PDFTextBoxField { Name = name, Type = kind, Value = field.Elements.GetString("/V") };
            if (kind != PDFFieldType.Signature)
                return new PDFField { Name = name, Type = kind };
            PdfDictionary value = field.Elements.GetDictionary("/V");
            return new PDFSignatureField()
            {
                Name = name, Type = kind, Value = value == null ? null : value.Elements.GetString("/Name"),
                Signature = value == null ? null : new PDFDigitalSignature
                {
                    ContactInfo = value.Elements.GetString("/ContactInfo"), Location = value.Elements.GetString("/Location"), Reason = value.Elements.GetString("/Reason"),
                    SignatureDate = value.Elements.GetDateTime("/M", DateTime.MinValue)
                }
            };
        }
    }
}

namespace O2S.Components.PDF4NET.Forms
{
    public class PDFWidget
    {
        public O2S.Components.PDF4NET.Graphics.PDFDisplayRectangle DisplayRectangle { get; set; }
    }

    // A new field's one widget.
    public class PDFWidgetCollection
    {
        readonly List<PDFWidget> widgets = new List<PDFWidget> { new PDFWidget() };

        public PDFWidget this[int index] { get { return widgets[index]; } }
    }
}

namespace O2S.Components.PDF4NET
{
    using O2S.Components.PDF4NET.Forms;

    // The form fields of all pages.
    public class PDFDocumentForm
    {
        readonly PDFFixedDocument document;

        internal PDFDocumentForm(PDFFixedDocument document)
        {
            this.document = document;
        }

        public PDFFieldCollection Fields { get { return new PDFFieldCollection(document.Pages.Select(p => p.Sharp)); } }

        // The fields become page content, which is read anew.
        public void FlattenFields()
        {
            StandIns.PdfWriting.Flatten(document.Sharp);
            document.Reload();
        }
    }
}

namespace O2S.Components.PDF4NET.DigitalSignatures
{
    public enum PDFDigitalSignatureDigestAlgorithm
    {
        Sha1,
        Sha256,
        Sha384,
        Sha512
    }

    public class PDFDigitalSignature
    {
        public string ContactInfo { get; set; }
        public string Location { get; set; }
        public string Reason { get; set; }
        public DateTime SignatureDate { get; set; }
    }

    public class PDFCmsDigitalSignature : PDFDigitalSignature
    {
        public System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate { get; set; }
        public PDFDigitalSignatureDigestAlgorithm SignatureDigestAlgorithm { get; set; } = PDFDigitalSignatureDigestAlgorithm.Sha256;
    }
}

namespace O2S.Components.PDF4NET.Annotations
{
    // The annotation subtypes of the PDF specification; Unknown for any other.
    public enum PDFAnnotationType
    {
        Unknown,
        Text,
        Link,
        FreeText,
        Line,
        Square,
        Circle,
        Polygon,
        PolyLine,
        Highlight,
        Underline,
        Squiggly,
        StrikeOut,
        Stamp,
        Caret,
        Ink,
        Popup,
        FileAttachment,
        Sound,
        Movie,
        Widget,
        Screen,
        PrinterMark,
        TrapNet,
        Watermark,
        Redact
    }

    public class PDFAnnotation
    {
        public O2S.Components.PDF4NET.Graphics.PDFDisplayRectangle DisplayRectangle { get; set; }
        public string Contents { get; set; }
        public PDFAnnotationType Type { get; internal set; }
    }

    public class PDFFileAttachmentAnnotation : PDFAnnotation
    {
        public string FileName { get; internal set; }
        public byte[] Payload { get; internal set; }
    }

    public class PDFTextAnnotation : PDFAnnotation
    {
        public PDFTextAnnotation()
        {
            Type = PDFAnnotationType.Text;
        }

        internal PdfSharp.Pdf.Annotations.PdfTextAnnotation Sharp;
        internal double PageHeight;
        O2S.Components.PDF4NET.Graphics.PDFPoint location;

        public string Author { get; set; }
        public string Icon { get; set; }

        // In points from the page's top left corner; a note on a page moves with it.
        public O2S.Components.PDF4NET.Graphics.PDFPoint Location
        {
            get { return location; }
            set
            {
                location = value;
                if (Sharp != null && value != null)
                    Sharp.Rectangle = new PdfRectangle(new PdfSharp.Drawing.XPoint(value.X, PageHeight - value.Y - 20), new PdfSharp.Drawing.XPoint(value.X + 20, PageHeight - value.Y));
            }
        }
    }

    public class PDFAnnotationCollection
    {
        readonly List<PDFAnnotation> annotations;

        readonly PdfSharp.Pdf.PdfPage page;

        internal PDFAnnotationCollection(PdfSharp.Pdf.PdfPage page)
        {
            this.page = page;
            annotations = page.Annotations.OfType<PdfDictionary>().Select(a =>
            {
                PDFAnnotationType type;
                Enum.TryParse(a.Elements.GetName("/Subtype").TrimStart('/'), out type);
                if (type == PDFAnnotationType.FileAttachment)
                {
                    O2S.Components.PDF4NET.Attachments.PDFFileAttachment file = StandIns.PdfAttachments.Read(a.Elements.GetDictionary("/FS"));
                    return new PDFFileAttachmentAnnotation { Contents = a.Elements.GetString("/Contents"), Type = type, FileName = file == null ? "" : file.FileName, Payload = file == null ? new byte[0] : file.Payload };
                }
                return new PDFAnnotation { Contents = a.Elements.GetString("/Contents"), Type = type };
            }).ToList();
        }

        public int Count { get { return annotations.Count; } }
        public PDFAnnotation this[int index] { get { return annotations[index]; } }

        // A note (text annotation) at its location, in points from the page's top left corner.
        public void Add(PDFAnnotation annotation)
        {
            var note = annotation as PDFTextAnnotation;
            if (note == null)
                throw new NotSupportedException("Only notes can be added to a page");
            PdfSharp.Pdf.Annotations.PdfTextAnnotationIcon icon;
            Enum.TryParse(note.Icon, true, out icon);
            note.Sharp = new PdfSharp.Pdf.Annotations.PdfTextAnnotation { Title = note.Author ?? "", Contents = note.Contents ?? "", Icon = icon };
            note.PageHeight = page.Height.Point;
            note.Location = note.Location ?? new O2S.Components.PDF4NET.Graphics.PDFPoint(0, 0);
            page.Annotations.Add(note.Sharp);
            annotations.Add(annotation);
        }
    }
}
