// Part of the PDF library stand-ins (stubs/): CMS signatures of a whole document (adbe.pkcs7.detached), the CMS made by
// PDFsharp's signer.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Signatures;

namespace StandIns
{
    internal class PdfSigning
    {
        static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        readonly PdfSharpDefaultSigner signer;
        readonly string placeholder;

        // The signature field of that name, its widget on the page of that index at a rectangle from the page's top
        // left corner (null for an invisible one), and its signature dictionary; Finish signs the saved file.
        internal PdfSigning(PdfDocument document, X509Certificate2 certificate, PdfMessageDigestType digest, string name, string contactInfo, string location, string reason,
            int pageIndex, XRect? widget)
        {
            signer = new PdfSharpDefaultSigner(certificate, digest, null);
            placeholder = "<" + new string('0', 2 * signer.GetSignatureSizeAsync().GetAwaiter().GetResult()) + ">";
            PdfPage page = document.Pages[pageIndex];
            var signature = new PdfDictionary(document);
            signature.Elements.SetName("/Type", "/Sig");
            signature.Elements.SetName("/Filter", "/Adobe.PPKLite");
            signature.Elements.SetName("/SubFilter", "/adbe.pkcs7.detached");
            signature.Elements["/ByteRange"] = new PdfLiteral(Range(0, 0, 0));
            signature.Elements["/Contents"] = new PdfLiteral(placeholder);
            signature.Elements.SetString("/Name", signer.CertificateName);
            signature.Elements.SetDateTime("/M", DateTime.Now);
            signature.Elements.SetString("/ContactInfo", contactInfo ?? "");
            signature.Elements.SetString("/Location", location ?? "");
            signature.Elements.SetString("/Reason", reason ?? "");
            document.Internals.AddObject(signature);
            XRect rect = widget == null ? new XRect() : new XRect(widget.Value.X, page.Height.Point - widget.Value.Y - widget.Value.Height, widget.Value.Width, widget.Value.Height);
            var field = new PdfDictionary(document);
            field.Elements.SetName("/FT", "/Sig");
            field.Elements.SetString("/T", name);
            field.Elements["/V"] = signature.Reference;
            field.Elements.SetName("/Type", "/Annot");
            field.Elements.SetName("/Subtype", "/Widget");
            field.Elements.SetInteger("/F", 4);
            field.Elements["/P"] = page.Reference;
            field.Elements["/Rect"] = new PdfRectangle(rect);
            if (widget != null)
                field.Elements["/AP"] = Appearance(document, rect, "Signed by: " + signer.CertificateName, "Location: " + location, "Reason: " + reason, "Date: " + DateTime.Now);
            document.Internals.AddObject(field);
            if (page.Elements.GetArray("/Annots") == null)
                page.Elements["/Annots"] = new PdfArray(document);
            page.Elements.GetArray("/Annots").Elements.Add(field.Reference);
            if (document.Internals.Catalog.Elements.GetDictionary("/AcroForm") == null)
                document.Internals.Catalog.Elements["/AcroForm"] = new PdfDictionary(document);
            PdfDictionary form = document.Internals.Catalog.Elements.GetDictionary("/AcroForm");
            if (form.Elements.GetArray("/Fields") == null)
                form.Elements["/Fields"] = new PdfArray(document);
            form.Elements.GetArray("/Fields").Elements.Add(field.Reference);
            form.Elements.SetInteger("/SigFlags", 3);
        }

        static string Range(long start, long end, long rest)
        {
            return string.Format("[0 {0:D10} {1:D10} {2:D10}]", start, end, rest);
        }

        // The lines of text in Helvetica, from the widget's top left corner.
        static PdfDictionary Appearance(PdfDocument document, XRect rect, params string[] lines)
        {
            var font = new PdfDictionary(document);
            font.Elements.SetName("/Type", "/Font");
            font.Elements.SetName("/Subtype", "/Type1");
            font.Elements.SetName("/BaseFont", "/Helvetica");
            font.Elements.SetName("/Encoding", "/WinAnsiEncoding");
            var fonts = new PdfDictionary(document);
            fonts.Elements["/F1"] = font;
            var resources = new PdfDictionary(document);
            resources.Elements["/Font"] = fonts;
            var form = new PdfDictionary(document);
            form.Elements.SetName("/Type", "/XObject");
            form.Elements.SetName("/Subtype", "/Form");
            form.Elements["/BBox"] = new PdfRectangle(new XRect(0, 0, rect.Width, rect.Height));
            form.Elements["/Resources"] = resources;
            form.CreateStream(Latin1.GetBytes(string.Format(System.Globalization.CultureInfo.InvariantCulture, "BT /F1 7 Tf 8 TL 2 {0} Td ", rect.Height - 9)
                + string.Join(" T* ", lines.Select(l => "(" + l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj")) + " ET"));
            document.Internals.AddObject(form);
            var appearance = new PdfDictionary(document);
            appearance.Elements["/N"] = form.Reference;
            return appearance;
        }

        // The byte range around the placeholder, then the CMS signature of those bytes in its place.
        internal byte[] Finish(byte[] pdf)
        {
            string text = Latin1.GetString(pdf);
            int start = text.IndexOf(placeholder), end = start + placeholder.Length;
            Latin1.GetBytes(Range(start, end, pdf.Length - end)).CopyTo(pdf, text.IndexOf(Range(0, 0, 0)));
            byte[] cms = signer.GetSignatureAsync(new MemoryStream(pdf.Take(start).Concat(pdf.Skip(end)).ToArray())).GetAwaiter().GetResult();
            Latin1.GetBytes(BitConverter.ToString(cms).Replace("-", "")).CopyTo(pdf, start + 1);
            return pdf;
        }
    }
}
