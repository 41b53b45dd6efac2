// Part of the PDF library stand-ins (stubs/): CMS signatures of a whole document, made by PDFsharp.
using System.Security.Cryptography.X509Certificates;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Signatures;

namespace StandIns
{
    internal static class PdfSigning
    {
        // The signature's widget on the page of that index, at a rectangle from the page's top left corner (null for
        // an invisible one); written when the document is saved.
        internal static void Sign(PdfDocument document, X509Certificate2 certificate, PdfMessageDigestType digest, string contactInfo, string location, string reason,
            int pageIndex, XRect? widget)
        {
            double pageHeight = document.Pages[pageIndex].Height.Point;
            var options = new DigitalSignatureOptions
            {
                ContactInfo = contactInfo, Location = location, Reason = reason, PageIndex = pageIndex,
                Rectangle = widget == null ? new XRect() : new XRect(widget.Value.X, pageHeight - widget.Value.Y - widget.Value.Height, widget.Value.Width, widget.Value.Height)
            };
            StandInFonts.Install();
            DigitalSignatureHandler.ForDocument(document, new PdfSharpDefaultSigner(certificate, digest, null), options);
        }
    }
}
