// Stand-in for O2S PDF4NET, older API (not served): form fields of a page and signatures, read by PDFsharp.
using System;
using System.Collections.Generic;
using System.Linq;
using O2S.Components.PDF4NET.Security;
using PdfSharp.Pdf;

namespace O2S.Components.PDF4NET.Forms
{
    public enum PDFFieldType
    {
        TextBox,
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

    // Signature is null while the field is not signed; Value is then null too, else the signer's name.
    public class PDFSignatureField : PDFField
    {
        internal PDFSignatureField()
        {
        }

        public PDFSignatureField(string name)
        {
            Name = name;
            Type = PDFFieldType.Signature;
        }

        public PDFWidgetCollection Widgets { get; } = new PDFWidgetCollection();
        public PDFDigitalSignature Signature { get; set; }
        public object Value { get; internal set; }
    }

    public class PDFWidget
    {
        public DisplayRectangle DisplayRectangle { get; set; }
    }

    // A new field's one widget.
    public class PDFWidgetCollection
    {
        readonly List<PDFWidget> widgets = new List<PDFWidget> { new PDFWidget() };

        public PDFWidget this[int index] { get { return widgets[index]; } }
    }

    public class PDFFieldCollection
    {
        readonly List<PDFField> fields = new List<PDFField>();

        readonly PDFPage page;

        internal PDFFieldCollection(PDFPage page) : this(new[] { page.Sharp })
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
            if (kind != PDFFieldType.Signature)
                return new PDFField { Name = name, Type = kind };
            PdfDictionary value = field.Elements.GetDictionary("/V");
            return new PDFSignatureField()
            {
                Name = name, Type = kind, Value = value == null ? null : value.Elements.GetString("/Name"),
                Signature = value == null ? null : new PDFDigitalSignature
                {
                    ContactInfo = value.Elements.GetString("/ContactInfo"), Location = value.Elements.GetString("/Location"), Reason = value.Elements.GetString("/Reason")
                }
            };
        }
    }
}

namespace O2S.Components.PDF4NET
{
    using O2S.Components.PDF4NET.Forms;

    // The form fields of all pages.
    public class PDFDocumentForm
    {
        readonly PDFDocument document;

        internal PDFDocumentForm(PDFDocument document)
        {
            this.document = document;
        }

        public PDFFieldCollection Fields { get { return new PDFFieldCollection(document.Pages.Select(p => p.Sharp)); } }

        // The fields of the document's form become page content; widgets outside a form stay as they are.
        public void FlattenFormFields()
        {
            StandIns.PdfWriting.Flatten(document.Sharp);
        }
    }
}

namespace O2S.Components.PDF4NET.Security
{
    public class PDFDigitalSignature
    {
        public System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate { get; set; }
        public string ContactInfo { get; set; }
        public string Location { get; set; }
        public string Reason { get; set; }
    }
}
