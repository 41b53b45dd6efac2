// Stand-in for O2S PDF4NET, newer API (not served): the visual objects of a page (text, images, paths), found by PdfPig.
using System.Collections.Generic;
using System.Linq;
using O2S.Components.PDF4NET.Graphics;
using UglyToad.PdfPig;

namespace O2S.Components.PDF4NET.Content
{
    public enum PDFVisualObjectType
    {
        Unknown,
        Text,
        Raster,
        Vector,
        Path
    }

    public class PDFVisualObject
    {
        public PDFVisualObjectType Type { get; internal set; }
    }

    public class PDFTextRun
    {
        public string Text { get; internal set; }
    }

    public class PDFTextVisualObject : PDFVisualObject
    {
        public PDFTextRun TextRun { get; internal set; }
    }

    public class PDFPathVisualObject : PDFVisualObject
    {
        // The fill of the path; null for a path that is only stroked.
        public PDFBrush Brush { get; internal set; }
    }

    public class PDFVisualObjectCollection
    {
        readonly List<PDFVisualObject> objects;

        internal PDFVisualObjectCollection(IEnumerable<PDFVisualObject> objects)
        {
            this.objects = objects.ToList();
        }

        public int Count { get { return objects.Count; } }
        public PDFVisualObject this[int index] { get { return objects[index]; } }
    }

    public class PDFContentExtractor
    {
        readonly PDFPage page;

        public PDFContentExtractor(PDFPage page)
        {
            this.page = page;
        }

        // The page's words as text runs, its images and its paths.
        public PDFVisualObjectCollection ExtractVisualObjects(bool extractText, bool extractImages)
        {
            using (PdfDocument document = PdfDocument.Open(page.Document.Bytes, new ParsingOptions { Password = page.Document.Password ?? "" }))
            {
                UglyToad.PdfPig.Content.Page content = document.GetPage(page.Index + 1);
                var objects = new List<PDFVisualObject>();
                if (extractText)
                    objects.AddRange(content.GetWords().Select(w => new PDFTextVisualObject { Type = PDFVisualObjectType.Text, TextRun = new PDFTextRun { Text = w.Text } }));
                if (extractImages)
                    objects.AddRange(content.GetImages().Select(i => new PDFVisualObject { Type = PDFVisualObjectType.Raster }));
                objects.AddRange(content.Paths.Select(p => new PDFPathVisualObject { Type = PDFVisualObjectType.Path, Brush = p.IsFilled ? new PDFBrush() : null }));
                return new PDFVisualObjectCollection(objects);
            }
        }
    }
}

namespace O2S.Components.PDF4NET.Graphics
{
    public class PDFBrush
    {
    }
}

// Callers import these namespaces; nothing of them is called.
namespace O2S.Components.PDF4NET.Text
{
    internal static class NamespaceMarker
    {
    }
}

namespace O2S.Components.PDF4NET.PDFFile
{
    internal static class NamespaceMarker
    {
    }
}
