// Part of the PDF library stand-ins (stubs/): reading with PDFsharp that they share.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace StandIns
{
    internal static class PdfReading
    {
        // A wrong or missing password of an encrypted file fails with "Invalid PDF password.".
        internal static PdfDocument Open(Stream stream, string password)
        {
            try
            {
                return PdfReader.Open(stream, password, PdfDocumentOpenMode.Import);
            }
            catch (PdfReaderException e) when (e.Message.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                throw new InvalidOperationException("Invalid PDF password.", e);
            }
        }

        // The file opened to be changed, and opened for import too. An encrypted file that opens with its user password
        // only can't be modified: its pages are then copied into a new document.
        internal static PdfDocument OpenToChange(byte[] bytes, string password, out PdfDocument importSource)
        {
            importSource = Open(new MemoryStream(bytes), password);
            try
            {
                return PdfReader.Open(new MemoryStream(bytes), password, PdfDocumentOpenMode.Modify);
            }
            catch (PdfReaderException)
            {
                var copy = new PdfDocument();
                foreach (PdfPage page in importSource.Pages)
                    copy.AddPage(page);
                return copy;
            }
        }

        // The form fields of a page's widgets, each with its /FT type and /Ff flags, inherited from its parents.
        internal static IEnumerable<Tuple<PdfDictionary, string, int>> Fields(PdfPage page)
        {
            foreach (PdfDictionary widget in page.Annotations.OfType<PdfDictionary>().Where(a => a.Elements.GetName("/Subtype") == "/Widget"))
            {
                PdfDictionary field = widget.Elements.ContainsKey("/T") ? widget : widget.Elements.GetDictionary("/Parent") ?? widget;
                PdfDictionary inherited = field;
                while (!inherited.Elements.ContainsKey("/FT") && inherited.Elements.GetDictionary("/Parent") != null)
                    inherited = inherited.Elements.GetDictionary("/Parent");
                yield return Tuple.Create(field, inherited.Elements.GetName("/FT"), inherited.Elements.GetInteger("/Ff"));
            }
        }

        // A field's kind from its /FT type and /Ff flags, as the libraries' field type enumerations name it.
        internal static string Kind(string type, int flags)
        {
            switch (type)
            {
                case "/Sig":
                    return "Signature";
                case "/Btn":
                    return (flags & 0x10000) != 0 ? "PushButton" : (flags & 0x8000) != 0 ? "RadioButton" : "CheckBox";
                case "/Ch":
                    return (flags & 0x20000) != 0 ? "ComboBox" : "ListBox";
                default:
                    return "TextBox";
            }
        }
    }
}
