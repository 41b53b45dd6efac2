// Stand-in for O2S PDF4NET, newer API (not served): the visual objects of a page (text, images, paths), found by PdfPig.
using System;
using System.Collections.Generic;
using System.Linq;
using O2S.Components.PDF4NET.Graphics;
using UglyToad.PdfPig;

namespace O2S.Components.PDF4NET.Content
{
    // Each type as the callers spell it.
    public enum PDFVisualObjectType
    {
        Unknown,
        Text,
        Raster,
        Image = Raster,
        Vector,
        Path,
        ClippingObject,
        ShadingPattern
    }

    public class PDFVisualObject
    {
        public PDFVisualObjectType Type { get; internal set; }
    }

    public class PDFTextGlyph
    {
        public string Text { get; internal set; }
        public double Width { get; internal set; }
        public double Height { get; internal set; }
        public PDFPoint[] GlyphCorners { get; internal set; }
    }

    public class PDFTextRun
    {
        public string Text { get; internal set; }

        public PDFPoint[] Corners { get { throw new NotImplementedException(); } }
        public PDFPoint[] TypographicCorners { get { throw new NotImplementedException(); } }
        public PDFDisplayRectangle DisplayBounds { get { throw new NotImplementedException(); } }
        public PDFDisplayRectangle TypographicDisplayBounds { get { throw new NotImplementedException(); } }
        public List<PDFTextGlyph> Glyphs { get { throw new NotImplementedException(); } }
        public string PostScriptFontName { get { throw new NotImplementedException(); } }
        public string FriendlyFontName { get { throw new NotImplementedException(); } }
        public double TransformedFontSize { get { throw new NotImplementedException(); } }
        public PDFBrush Brush { get { throw new NotImplementedException(); } }
        public PDFPen Pen { get { throw new NotImplementedException(); } }

        public byte[] GetEmbeddedFontData()
        {
            throw new NotImplementedException();
        }
    }

    public class PDFTextRunCollection : List<PDFTextRun>
    {
    }

    public class PDFTextVisualObject : PDFVisualObject
    {
        public PDFTextRun TextRun { get; internal set; }
    }

    public enum PDFPathItemType
    {
        MoveTo,
        LineTo,
        CCurveTo,
        Rectangle,
        CloseSubpath
    }

    public class PDFPathItem
    {
        public PDFPathItemType Type { get; internal set; }
        public PDFPoint[] Points { get; internal set; }
    }

    public class PDFGraphicsState
    {
        public PDFPathVisualObject ClippingPath { get { throw new NotImplementedException(); } }
    }

    public class PDFPathVisualObject : PDFVisualObject
    {
        // The fill of the path; null for a path that is only stroked.
        public PDFBrush Brush { get; internal set; }
        public PDFPen Pen { get { throw new NotImplementedException(); } }
        public PDFDisplayRectangle DisplayBounds { get { throw new NotImplementedException(); } }
        public bool IsClippingPath { get { throw new NotImplementedException(); } }
        public List<PDFPathItem> PathItems { get { throw new NotImplementedException(); } }
        public PDFGraphicsState GraphicsState { get { throw new NotImplementedException(); } }
    }

    public class PDFMatrix
    {
        public double M11 { get; internal set; }
        public double M22 { get; internal set; }
        public double XScale { get; internal set; }
        public double YScale { get; internal set; }
    }

    public class PDFVisualImage
    {
        public PDFMatrix CTM { get { throw new NotImplementedException(); } }
        public PDFDisplayRectangle DisplayBounds { get { throw new NotImplementedException(); } }
        public double DpiX { get { throw new NotImplementedException(); } }
        public bool IsImageMask { get { throw new NotImplementedException(); } }

        public System.Drawing.Bitmap GetBitmap()
        {
            throw new NotImplementedException();
        }
    }

    public class PDFVisualImageCollection : List<PDFVisualImage>
    {
    }

    public class PDFImageVisualObject : PDFVisualObject
    {
        public PDFVisualImage Image { get { throw new NotImplementedException(); } }
        public PDFMatrix CTM { get { throw new NotImplementedException(); } }
        public PDFDisplayRectangle DisplayBounds { get { throw new NotImplementedException(); } }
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

        T Read<T>(Func<UglyToad.PdfPig.Content.Page, T> read)
        {
            if (page.Content == null)
                throw new NotImplementedException();
            using (PdfDocument document = PdfDocument.Open(page.Content.Item1, new ParsingOptions { Password = page.Content.Item2 ?? "" }))
                return read(document.GetPage(page.Content.Item3 + 1));
        }

        // The page's words, each a text run.
        public PDFTextRunCollection ExtractTextRuns()
        {
            var runs = new PDFTextRunCollection();
            runs.AddRange(Read(content => content.GetWords().Select(w => new PDFTextRun { Text = w.Text }).ToList()));
            return runs;
        }

        public PDFVisualObjectCollection ExtractVisualObjects(bool includeClippingPaths)
        {
            throw new NotImplementedException();
        }

        public PDFVisualImageCollection ExtractImages(bool includeInlineImages)
        {
            throw new NotImplementedException();
        }

        // The page's words as text runs, its images and its paths.
        public PDFVisualObjectCollection ExtractVisualObjects(bool extractText, bool extractImages)
        {
            return Read(content =>
            {
                var objects = new List<PDFVisualObject>();
                if (extractText)
                    objects.AddRange(content.GetWords().Select(w => new PDFTextVisualObject { Type = PDFVisualObjectType.Text, TextRun = new PDFTextRun { Text = w.Text } }));
                if (extractImages)
                    objects.AddRange(content.GetImages().Select(i => new PDFVisualObject { Type = PDFVisualObjectType.Raster }));
                objects.AddRange(content.Paths.Select(p => new PDFPathVisualObject { Type = PDFVisualObjectType.Path, Brush = p.IsFilled ? new PDFBrush() : null }));
                return new PDFVisualObjectCollection(objects);
            });
        }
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
