using System.IO;
using System.Text;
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
        // text box field and a note; and a small page with a filled rectangle.
        public static string ThreePages(string dir)
        {
            var builder = new PdfDocumentBuilder();
            builder.AddPage(595, 842);
            builder.AddPage(612, 792).AddText("Hello world", 12, new PdfPoint(72, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
            builder.AddPage(300, 200).DrawRectangle(new PdfPoint(10, 10), 100, 50, 1, true);
            PdfDocument document = PdfReader.Open(new MemoryStream(builder.Build()), PdfDocumentOpenMode.Modify);
            document.Info.Title = "Three; pages";
            var annotations = new PdfArray(document);
            foreach (var entries in new[] { new[] { "/Widget", "/FT", "/Tx", "/T", "Customer", "/V", "ACME; Ltd" }, new[] { "/Text", "/Contents", "Check this" } })
            {
                var annotation = new PdfDictionary(document);
                annotation.Elements["/Subtype"] = new PdfName(entries[0]);
                for (int i = 1; i < entries.Length; i += 2)
                    annotation.Elements[entries[i]] = entries[i + 1].StartsWith("/") ? (PdfItem)new PdfName(entries[i + 1]) : new PdfString(entries[i + 1]);
                document.Internals.AddObject(annotation);
                annotations.Elements.Add(annotation.Reference);
            }
            document.Pages[1].Elements["/Annots"] = annotations;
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
            var names = new PdfArray(document);
            names.Elements.Add(new PdfString("notes.txt"));
            names.Elements.Add(FileSpecification(document, "notes.txt", "embedded notes").Reference);
            var embedded = new PdfDictionary(document);
            embedded.Elements["/Names"] = names;
            var tree = new PdfDictionary(document);
            tree.Elements["/EmbeddedFiles"] = embedded;
            document.Internals.Catalog.Elements["/Names"] = tree;
            var annotation = new PdfDictionary(document);
            annotation.Elements["/Subtype"] = new PdfName("/FileAttachment");
            annotation.Elements["/FS"] = FileSpecification(document, "data.csv", "a;b").Reference;
            document.Internals.AddObject(annotation);
            var annotations = new PdfArray(document);
            annotations.Elements.Add(annotation.Reference);
            document.Pages[1].Elements["/Annots"] = annotations;
            return Save(document, dir, "attachments.pdf");
        }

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
