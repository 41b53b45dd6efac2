// Part of the PDF library stand-ins (stubs/): what they add to the files that PDFsharp writes.
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace StandIns
{
    internal static class PdfWriting
    {
        // The content that the page's last XGraphics appended is drawn in text render mode 3 (neither filled nor
        // stroked): its text is extracted at its place and never seen.
        internal static void Invisible(PdfPage page)
        {
            var content = (PdfDictionary)((PdfReference)page.Contents.Elements[page.Contents.Elements.Count - 1]).Value;
            content.Stream.Value = Encoding.ASCII.GetBytes("q 3 Tr\n").Concat(content.Stream.Value).Concat(Encoding.ASCII.GetBytes("\nQ")).ToArray();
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
