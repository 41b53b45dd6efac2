/*
 * Builds PDF input files in a given folder for the PDF tests, and each method returns the path it
 * wrote. Some methods build with PdfPig's PdfDocumentBuilder and reopen the bytes in PDFsharp to
 * add objects by hand, others use PDFsharp alone, and Raw writes the PDF syntax as text. Each
 * dictionary added by hand is registered with document.Internals.AddObject before its Reference is
 * used. Each method writes a fixed file name, so a second call in the same folder overwrites the
 * first.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Program.Tests
{
    // PDF inputs for the PDF programs.
    static class TestPdfs
    {
        // Three pages titled "Three; pages": a blank A4; a Letter page with text, an unused font beside the used one, a
        // filled text box field of the document's form (its value drawn by its appearance) and a note; and a small page
        // with a filled rectangle.
        public static string ThreePages(string dir)
        {
            // Page sizes are in points: 595 x 842 is A4 and 612 x 792 is Letter.
            var builder = new PdfDocumentBuilder();
            builder.AddPage(595, 842);
            // The text goes on the page at index 1 in the font named /F1 in the page resources,
            // which the field appearance below reuses.
            builder.AddPage(612, 792).AddText("Hello world", 12, new PdfPoint(72, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
            // The rectangle's corner is at (10, 10), it is 100 by 50 points, its line width is 1,
            // and it is filled.
            builder.AddPage(300, 200).DrawRectangle(new PdfPoint(10, 10), 100, 50, 1, true);
            // Modify mode lets PDFsharp change the PdfPig output and save it again.
            PdfDocument document = PdfReader.Open(new MemoryStream(builder.Build()), PdfDocumentOpenMode.Modify);
            document.Info.Title = "Three; pages";
            var annotations = new PdfArray(document);
            // Each array is a subtype followed by key/value pairs: first a text-field widget named
            // Customer whose value is "ACME; Ltd", then a text note.
            foreach (var entries in new[] { new[] { "/Widget", "/FT", "/Tx", "/T", "Customer", "/V", "ACME; Ltd" }, new[] { "/Text", "/Contents", "Check this" } })
            {
                var annotation = new PdfDictionary(document);
                annotation.Elements["/Subtype"] = new PdfName(entries[0]);
                for (int i = 1; i < entries.Length; i += 2)
                    annotation.Elements[entries[i]] = entries[i + 1].StartsWith("/") ? (PdfItem)new PdfName(entries[i + 1]) : new PdfString(entries[i + 1]);
                // Registering the dictionary as an indirect object gives it the Reference that the
                // array stores.
                document.Internals.AddObject(annotation);
                annotations.Elements.Add(annotation.Reference);
            }
            document.Pages[1].Elements["/Annots"] = annotations;
            // Elements[0] holds a reference to the widget, so it is resolved back to the
            // dictionary to give it a rectangle and an appearance.
            var field = (PdfDictionary)((PdfSharp.Pdf.Advanced.PdfReference)annotations.Elements[0]).Value;
            field.Elements["/Rect"] = new PdfSharp.Pdf.PdfRectangle(new XRect(72, 600, 200, 20));
            var appearance = new PdfDictionary(document);
            appearance.Elements["/BBox"] = new PdfSharp.Pdf.PdfRectangle(new XRect(0, 0, 200, 20));
            var fonts = new PdfDictionary(document);
            // The appearance stream needs its own resources, so it copies the page's /F1 entry to
            // draw with the same font.
            fonts.Elements["/F1"] = document.Pages[1].Elements.GetDictionary("/Resources").Elements.GetDictionary("/Font").Elements["/F1"];
            appearance.Elements["/Resources"] = new PdfDictionary(document);
            ((PdfDictionary)appearance.Elements["/Resources"]).Elements["/Font"] = fonts;
            // The content draws the field value at 10 points, 2 points right of and 5 points up
            // from the box's lower-left corner.
            appearance.CreateStream(Encoding.ASCII.GetBytes("BT /F1 10 Tf 2 5 Td (ACME; Ltd) Tj ET"));
            document.Internals.AddObject(appearance);
            var normal = new PdfDictionary(document);
            normal.Elements["/N"] = appearance.Reference;
            field.Elements["/AP"] = normal;
            var form = new PdfDictionary(document);
            // /Fields lists only the widget, so the note is an annotation on the page but not a
            // form field.
            form.Elements["/Fields"] = new PdfArray(document, field.Reference);
            document.Internals.Catalog.Elements["/AcroForm"] = form;
            // This Courier font is listed as /F9 in page 2's resources, but no content stream
            // draws with it.
            var unused = new PdfDictionary(document);
            unused.Elements["/Type"] = new PdfName("/Font");
            unused.Elements["/Subtype"] = new PdfName("/Type1");
            unused.Elements["/BaseFont"] = new PdfName("/Courier");
            document.Internals.AddObject(unused);
            document.Pages[1].Elements.GetDictionary("/Resources").Elements.GetDictionary("/Font").Elements["/F9"] = unused.Reference;
            return Save(document, dir, "in.pdf");
        }

        // One page, encrypted when a user password is given.
        public static string OnePage(string dir, string userPassword = null)
        {
            var document = new PdfDocument();
            document.AddPage();
            // Setting a user password makes PDFsharp encrypt the file when it is saved.
            if (userPassword != null)
                document.SecuritySettings.UserPassword = userPassword;
            return Save(document, dir, userPassword == null ? "one.pdf" : "locked.pdf");
        }

        // Two pages; "notes.txt" embedded in the document and "data.csv" in a file attachment annotation on page 2.
        public static string WithAttachments(string dir)
        {
            var document = new PdfDocument();
            document.AddPage();
            document.AddPage();
            // The names array alternates a key string and a file specification reference.
            var names = new PdfArray(document);
            names.Elements.Add(new PdfString("notes.txt"));
            names.Elements.Add(FileSpecification(document, "notes.txt", "embedded notes").Reference);
            var embedded = new PdfDictionary(document);
            embedded.Elements["/Names"] = names;
            var tree = new PdfDictionary(document);
            tree.Elements["/EmbeddedFiles"] = embedded;
            // /EmbeddedFiles in the catalog's /Names holds the attachments that belong to the
            // document rather than to a page.
            document.Internals.Catalog.Elements["/Names"] = tree;
            var annotation = new PdfDictionary(document);
            annotation.Elements["/Subtype"] = new PdfName("/FileAttachment");
            // This specification is referenced only by the annotation, so data.csv is attached to
            // page 2 and is not in the names tree.
            annotation.Elements["/FS"] = FileSpecification(document, "data.csv", "a;b").Reference;
            document.Internals.AddObject(annotation);
            var annotations = new PdfArray(document);
            annotations.Elements.Add(annotation.Reference);
            document.Pages[1].Elements["/Annots"] = annotations;
            return Save(document, dir, "attachments.pdf");
        }

        // Pages of 612 x 792 points whose content streams are given, with Helvetica as /F1, written by hand.
        public static string Raw(string dir, string name, params string[] contents)
        {
            // Object 1 is the catalog, object 2 the page tree, which is filled in after the loop
            // once the kids are known, and object 3 the Helvetica font.
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            var kids = new StringBuilder();
            foreach (string content in contents)
            {
                // Objects are numbered by their position from 1, so objects.Count + 1 is the
                // number of the page object about to be added; the first page is 4 and its stream
                // 5.
                kids.Append(objects.Count + 1).Append(" 0 R ");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (objects.Count + 2) + " 0 R >>");
                // /Length is a count of characters, which equals the byte count only for ASCII
                // content, and the file is written as ASCII.
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
            }
            objects[1] = "<< /Type /Pages /Kids [" + kids + "] /Count " + contents.Length + " >>";
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                // The offsets are character positions, and they serve as byte offsets because each
                // ASCII character is one byte.
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            // Entry 0 is the head of the free list, and every entry is 20 bytes: ten digits, a
            // space, five digits, a space, a flag, a space and a newline.
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets)
                pdf.Append(offset.ToString("0000000000")).Append(" 00000 n \n");
            // startxref holds the offset of the "xref" keyword, which was recorded before the
            // table was written.
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
            return path;
        }

        // Pages that are each one JPEG image of the whole page, after a blank first page when asked.
        public static string Scanned(string dir, bool blankFirst, params Color[] pages)
        {
            var document = new PdfDocument();
            if (blankFirst)
                document.AddPage().Width = XUnit.FromPoint(200);
            foreach (Color color in pages)
            {
                // One JPEG path is reused for every page; each image is written, drawn and
                // disposed before the next overwrites it.
                string jpeg = Path.Combine(dir, "scan.jpg");
                // 850 x 1100 pixels matches the 8.5 : 11 shape of a Letter page, and the colored
                // rectangle gives each page different content.
                using (var bitmap = new Bitmap(850, 1100))
                {
                    using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
                    {
                        graphics.Clear(Color.White);
                        graphics.FillRectangle(new SolidBrush(color), 100, 100, 600, 200);
                    }
                    bitmap.Save(jpeg, ImageFormat.Jpeg);
                }
                PdfPage page = document.AddPage();
                page.Width = XUnit.FromPoint(612);
                page.Height = XUnit.FromPoint(792);
                using (XGraphics graphics = XGraphics.FromPdfPage(page))
                using (XImage image = XImage.FromFile(jpeg))
                    graphics.DrawImage(image, 0, 0, 612, 792);
            }
            return Save(document, dir, "scan.pdf");
        }

        // One page with two lines of text in an embedded TrueType font (DejaVu Sans).
        public static string EmbeddedFont(string dir)
        {
            var builder = new PdfDocumentBuilder();
            // The font is read from a fixed system path, so the test needs DejaVu Sans installed
            // there.
            PdfDocumentBuilder.AddedFont font = builder.AddTrueTypeFont(File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"));
            PdfPageBuilder page = builder.AddPage(612, 792);
            page.AddText("Invoice number 1234", 14, new PdfPoint(72, 700), font);
            page.AddText("Secret data here", 14, new PdfPoint(72, 600), font);
            string path = Path.Combine(dir, "font.pdf");
            File.WriteAllBytes(path, builder.Build());
            return path;
        }

        /// <summary>
        /// Builds a file specification whose /F is the file name and whose /EF /F is an embedded
        /// stream holding the content as UTF-8, and registers both the stream and the
        /// specification.
        /// </summary>
        static PdfDictionary FileSpecification(PdfDocument document, string name, string content)
        {
            var file = new PdfDictionary(document);
            file.CreateStream(Encoding.UTF8.GetBytes(content));
            document.Internals.AddObject(file);
            var files = new PdfDictionary(document);
            files.Elements["/F"] = file.Reference;
            var specification = new PdfDictionary(document);
            specification.Elements["/F"] = new PdfString(name);
            specification.Elements["/EF"] = files;
            document.Internals.AddObject(specification);
            return specification;
        }

        static string Save(PdfDocument document, string dir, string name)
        {
            string path = Path.Combine(dir, name);
            document.Save(path);
            return path;
        }
    }
}
