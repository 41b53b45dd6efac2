// Part of the PDF library stand-ins (stubs/): what they add to the files that PDFsharp writes.
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace StandIns
{
    internal static class PdfWriting
    {
        // An entry of the catalog's /OutputIntents array, with its ICC profile (three components).
        internal static PdfDictionary OutputIntent(PdfDocument document, string subtype, byte[] profileData, string conditionIdentifier, string info)
        {
            var profile = new PdfDictionary(document);
            profile.CreateStream(profileData);
            profile.Elements.SetInteger("/N", 3);
            document.Internals.AddObject(profile);
            var entry = new PdfDictionary(document);
            entry.Elements.SetName("/Type", "/OutputIntent");
            entry.Elements.SetName("/S", subtype);
            entry.Elements.SetString("/OutputConditionIdentifier", conditionIdentifier ?? "");
            entry.Elements.SetString("/Info", info ?? "");
            entry.Elements["/DestOutputProfile"] = profile.Reference;
            return entry;
        }

        // The content that the page's last XGraphics appended is drawn in text render mode 3 (neither filled nor
        // stroked): its text is extracted at its place and never seen.
        internal static void Invisible(PdfPage page)
        {
            var content = (PdfDictionary)((PdfReference)page.Contents.Elements[page.Contents.Elements.Count - 1]).Value;
            content.Stream.Value = Encoding.ASCII.GetBytes("q 3 Tr\n").Concat(content.Stream.Value).Concat(Encoding.ASCII.GetBytes("\nQ")).ToArray();
        }

        // The widgets of the document's form become page content, each its normal appearance (of its /AS state) drawn
        // at its rectangle; then the widgets and the form are removed. A document without a form stays as it is.
        internal static void Flatten(PdfDocument document)
        {
            if (!document.Internals.Catalog.Elements.ContainsKey("/AcroForm"))
                return;
            foreach (PdfPage page in document.Pages)
            {
                PdfArray annotations = page.Elements.GetArray("/Annots");
                foreach (PdfItem item in annotations == null ? new PdfItem[0] : annotations.Elements.ToArray())
                {
                    var widget = (item is PdfReference ? ((PdfReference)item).Value : item) as PdfDictionary;
                    if (widget == null || widget.Elements.GetName("/Subtype") != "/Widget")
                        continue;
                    PdfDictionary appearances = widget.Elements.GetDictionary("/AP");
                    PdfDictionary normal = appearances == null ? null : appearances.Elements.GetDictionary("/N");
                    if (normal != null && normal.Stream == null)
                        normal = normal.Elements.GetDictionary(widget.Elements.GetName("/AS"));
                    if (normal != null && normal.Stream != null)
                        Draw(page, normal, widget.Elements.GetRectangle("/Rect"));
                    annotations.Elements.Remove(item);
                }
            }
            document.Internals.Catalog.Elements.Remove("/AcroForm");
        }

        // The form XObject drawn with its bounding box fitted to the rectangle.
        static void Draw(PdfPage page, PdfDictionary form, PdfRectangle rectangle)
        {
            if (!form.IsIndirect)
                page.Owner.Internals.AddObject(form);
            form.Elements.SetName("/Type", "/XObject");
            form.Elements.SetName("/Subtype", "/Form");
            if (page.Elements.GetDictionary("/Resources") == null)
                page.Elements["/Resources"] = new PdfDictionary(page.Owner);
            PdfDictionary resources = page.Elements.GetDictionary("/Resources");
            if (resources.Elements.GetDictionary("/XObject") == null)
                resources.Elements["/XObject"] = new PdfDictionary(page.Owner);
            PdfDictionary forms = resources.Elements.GetDictionary("/XObject");
            int number = 0;
            while (forms.Elements.ContainsKey("/Fx" + number))
                number++;
            forms.Elements["/Fx" + number] = form.Reference;
            PdfRectangle box = form.Elements.GetRectangle("/BBox");
            double scaleX = rectangle.Width / box.Width, scaleY = rectangle.Height / box.Height;
            page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "q {0} 0 0 {1} {2} {3} cm /Fx{4} Do Q",
                scaleX, scaleY, rectangle.X1 - box.X1 * scaleX, rectangle.Y1 - box.Y1 * scaleY, number)));
        }

        // PDF/A identification of that part and conformance level in the XMP packet, which PDFsharp writes as the
        // last object before the cross-reference table: the packet's /Length and the table's start move by as much.
        internal static byte[] PdfA(byte[] pdf, int part, string conformance)
        {
            Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
            string text = latin1.GetString(pdf);
            string schema = "      <rdf:Description rdf:about=\"\" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\">\r\n        <pdfaid:part>" + part
                + "</pdfaid:part>\r\n        <pdfaid:conformance>" + conformance + "</pdfaid:conformance>\r\n      </rdf:Description>\r\n";
            int packetEnd = text.LastIndexOf("    </rdf:RDF>");
            Match length = Regex.Matches(text.Substring(0, packetEnd), @"/Type/Metadata/Subtype/XML/Length (\d+)").Cast<Match>().Last();
            Match start = Regex.Match(text, @"startxref\s+(\d+)", RegexOptions.RightToLeft);
            string lengthValue = (int.Parse(length.Groups[1].Value) + schema.Length).ToString();
            int moved = schema.Length + lengthValue.Length - length.Groups[1].Length;
            text = text.Substring(0, start.Groups[1].Index) + (long.Parse(start.Groups[1].Value) + moved) + text.Substring(start.Groups[1].Index + start.Groups[1].Length);
            text = text.Insert(packetEnd, schema);
            text = text.Substring(0, length.Groups[1].Index) + lengthValue + text.Substring(length.Groups[1].Index + length.Groups[1].Length);
            return latin1.GetBytes(text);
        }
    }
}
