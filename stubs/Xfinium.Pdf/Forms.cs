// Stand-in for Xfinium.Pdf (not served): the form fields of a page, read from its widget annotations by PDFsharp.
using System;
using System.Collections.Generic;
using PdfSharp.Pdf;

namespace Xfinium.Pdf.Forms
{
    public enum PdfFieldType
    {
        TextBox,
        CheckBox,
        RadioButton,
        PushButton,
        ComboBox,
        ListBox,
        Signature
    }

    public class PdfField
    {
        public string Name { get; internal set; }
        public PdfFieldType Type { get; internal set; }
    }

    public class PdfDigitalSignature
    {
        public string ContactInfo { get; internal set; }
        public string Location { get; internal set; }
        public string Reason { get; internal set; }
    }

    // Signature is null while the field is not signed; Value is then null too, else the signer's name.
    public class PdfSignatureField : PdfField
    {
        public PdfDigitalSignature Signature { get; internal set; }
        public object Value { get; internal set; }
    }

    public class PdfFieldCollection
    {
        readonly List<PdfField> fields = new List<PdfField>();

        internal PdfFieldCollection(PdfSharp.Pdf.PdfPage page)
        {
            foreach (var field in StandIns.PdfReading.Fields(page))
                fields.Add(Field(field.Item1, field.Item2, field.Item3));
        }

        public int Count { get { return fields.Count; } }
        public PdfField this[int index] { get { return fields[index]; } }

        static PdfField Field(PdfDictionary field, string type, int flags)
        {
            string name = field.Elements.GetString("/T");
            var kind = (PdfFieldType)Enum.Parse(typeof(PdfFieldType), StandIns.PdfReading.Kind(type, flags));
            if (kind != PdfFieldType.Signature)
                return new PdfField { Name = name, Type = kind };
            PdfDictionary value = field.Elements.GetDictionary("/V");
            return new PdfSignatureField
            {
                Name = name, Type = kind, Value = value == null ? null : value.Elements.GetString("/Name"),
                Signature = value == null ? null : new PdfDigitalSignature
                {
                    ContactInfo = value.Elements.GetString("/ContactInfo"), Location = value.Elements.GetString("/Location"), Reason = value.Elements.GetString("/Reason")
                }
            };
        }
    }
}

namespace Xfinium.Pdf.Rendering
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;

    // The renderer is not rebuilt: a page comes out as a white bitmap of its size at the asked resolution.
    public class PdfPageRenderer
    {
        readonly Xfinium.Pdf.PdfPage page;

        public PdfPageRenderer(Xfinium.Pdf.PdfPage page)
        {
            this.page = page;
        }

        public Bitmap ConvertPageToImage(double resolution)
        {
            var image = new Bitmap((int)Math.Round(page.Width / 72 * resolution), (int)Math.Round(page.Height / 72 * resolution), PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(image))
                g.Clear(Color.White);
            image.SetResolution((float)resolution, (float)resolution);
            return image;
        }
    }
}
