// Stand-in for O2S PDF4NET, newer API (not served): the visual objects of a page (text, images, paths), found by PdfPig.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using O2S.Components.PDF4NET.Graphics;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Colors;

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

    // A run of text as PdfPig reads it (a word, its letters grouped along their own direction). Corners go lower left,
    // lower right, upper right, upper left of the text as it runs, in display coordinates: points from the top left
    // corner of the page turned by its rotation now, Y downwards.
    public class PDFTextRun
    {
        public string Text { get; internal set; }
        public PDFPoint[] Corners { get; internal set; }
        public PDFPoint[] TypographicCorners { get { return Corners; } }
        public PDFDisplayRectangle DisplayBounds { get; internal set; }
        public PDFDisplayRectangle TypographicDisplayBounds { get { return DisplayBounds; } }
        public List<PDFTextGlyph> Glyphs { get; internal set; }
        public string PostScriptFontName { get; internal set; }
        public string FriendlyFontName { get; internal set; }
        public double TransformedFontSize { get; internal set; }
        // The fill of the glyphs; null for invisible text.
        public PDFBrush Brush { get; internal set; }
        public PDFPen Pen { get; internal set; }

        internal Func<byte[]> EmbeddedFont;

        // The font program embedded for the run's font (TrueType, OpenType or Type 1), or null.
        public byte[] GetEmbeddedFontData()
        {
            return EmbeddedFont();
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
        public PDFPathVisualObject ClippingPath { get; internal set; }
    }

    public class PDFPathVisualObject : PDFVisualObject
    {
        // The fill of the path; null for a path that is only stroked.
        public PDFBrush Brush { get; internal set; }
        public PDFPen Pen { get; internal set; }
        public PDFDisplayRectangle DisplayBounds { get; internal set; }
        public bool IsClippingPath { get; internal set; }
        public List<PDFPathItem> PathItems { get; internal set; }
        public PDFGraphicsState GraphicsState { get; internal set; }
    }

    // The image's placement: its width and height on the page, negative when drawn mirrored (M11 right to left, M22
    // upside down).
    public class PDFMatrix
    {
        public double M11 { get; internal set; }
        public double M22 { get; internal set; }
        public double XScale { get { return Math.Abs(M11); } }
        public double YScale { get { return Math.Abs(M22); } }
    }

    public class PDFVisualImage
    {
        internal IPdfImage Source;

        public PDFMatrix CTM { get; internal set; }
        public PDFDisplayRectangle DisplayBounds { get; internal set; }
        public double DpiX { get { return DisplayBounds.Width > 0 ? Source.WidthInSamples / (DisplayBounds.Width / 72) : 0; } }
        public bool IsImageMask { get { return Source.IsImageMask; } }

        public Bitmap GetBitmap()
        {
            return StandIns.PdfImages.ToBitmap(Source, DisplayBounds.Width, DisplayBounds.Height);
        }
    }

    public class PDFVisualImageCollection : List<PDFVisualImage>
    {
    }

    public class PDFImageVisualObject : PDFVisualObject
    {
        public PDFVisualImage Image { get; internal set; }
        public PDFMatrix CTM { get { return Image.CTM; } }
        public PDFDisplayRectangle DisplayBounds { get { return Image.DisplayBounds; } }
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
        Page content;

        public PDFContentExtractor(PDFPage page)
        {
            this.page = page;
        }

        T Read<T>(Func<Page, T> read)
        {
            if (page.Content == null)
            {
                // A page made here is read from its document as it is now.
                var saved = new MemoryStream();
                page.Sharp.Owner.Save(saved, false);
                page.Content = Tuple.Create(saved.ToArray(), (string)null, Array.IndexOf(page.Sharp.Owner.Pages.Cast<PdfSharp.Pdf.PdfPage>().ToArray(), page.Sharp));
            }
            // Letters and paths outside the page or a clipping path are kept, with the clipping paths.
            using (PdfDocument document = PdfDocument.Open(page.Content.Item1, new ParsingOptions { Password = page.Content.Item2 ?? "", ClipPaths = false }))
            {
                content = document.GetPage(page.Content.Item3 + 1);
                return read(content);
            }
        }

        PDFPoint Display(PdfPoint point)
        {
            double height;
            PdfPoint turned = StandIns.PdfPositions.Turn(content, page.Rotation, point, out height);
            return new PDFPoint(turned.X, height - turned.Y);
        }

        PDFPoint[] Display(PdfRectangle rectangle)
        {
            return new[] { Display(rectangle.BottomLeft), Display(rectangle.BottomRight), Display(rectangle.TopRight), Display(rectangle.TopLeft) };
        }

        static PDFDisplayRectangle Bounds(PDFPoint[] corners)
        {
            double x = corners.Min(p => p.X), y = corners.Min(p => p.Y);
            return new PDFDisplayRectangle(x, y, corners.Max(p => p.X) - x, corners.Max(p => p.Y) - y);
        }

        static PDFColor Color(IColor color)
        {
            if (color == null)
                return PDFRgbColor.Black;
            var values = color.ToRGBValues();
            if (color.ColorSpace == UglyToad.PdfPig.Graphics.Colors.ColorSpace.DeviceGray)
                return new PDFGrayColor((byte)Math.Round(values.r * 255));
            return new PDFRgbColor((byte)Math.Round(values.r * 255), (byte)Math.Round(values.g * 255), (byte)Math.Round(values.b * 255));
        }

        PDFTextRun Run(Word word)
        {
            Letter first = word.Letters[0];
            TextRenderingMode mode = first.RenderingMode;
            bool filled = mode == TextRenderingMode.Fill || mode == TextRenderingMode.FillClip || mode == TextRenderingMode.FillThenStroke || mode == TextRenderingMode.FillThenStrokeClip;
            bool stroked = mode == TextRenderingMode.Stroke || mode == TextRenderingMode.StrokeClip || mode == TextRenderingMode.FillThenStroke || mode == TextRenderingMode.FillThenStrokeClip;
            PDFPoint[] corners = Display(word.BoundingBox);
            string font = first.FontName ?? "";
            return new PDFTextRun
            {
                Text = word.Text,
                Corners = corners,
                DisplayBounds = Bounds(corners),
                Glyphs = word.Letters.Select(l => new PDFTextGlyph { Text = l.Value, Width = l.GlyphRectangle.Width, Height = l.GlyphRectangle.Height, GlyphCorners = Display(l.GlyphRectangle) }).ToList(),
                PostScriptFontName = font,
                FriendlyFontName = font.Length > 7 && font[6] == '+' ? font.Substring(7) : font,
                TransformedFontSize = first.PointSize,
                Brush = filled ? new PDFBrush(Color(first.FillColor)) : null,
                Pen = stroked ? new PDFPen(Color(first.StrokeColor), 1) : null,
                EmbeddedFont = () => FontProgram(page.Sharp, font)
            };
        }

        static byte[] FontProgram(PdfSharp.Pdf.PdfPage page, string name)
        {
            PdfSharp.Pdf.PdfDictionary resources = page.Elements.GetDictionary("/Resources");
            PdfSharp.Pdf.PdfDictionary fonts = resources == null ? null : resources.Elements.GetDictionary("/Font");
            foreach (string key in fonts == null ? new string[0] : fonts.Elements.Keys.ToArray())
            {
                PdfSharp.Pdf.PdfDictionary font = fonts.Elements.GetDictionary(key);
                if (font == null || font.Elements.GetName("/BaseFont").TrimStart('/') != name)
                    continue;
                PdfSharp.Pdf.PdfArray descendants = font.Elements.GetArray("/DescendantFonts");
                PdfSharp.Pdf.PdfDictionary described = descendants != null ? descendants.Elements.GetDictionary(0) : font;
                PdfSharp.Pdf.PdfDictionary descriptor = described == null ? null : described.Elements.GetDictionary("/FontDescriptor");
                PdfSharp.Pdf.PdfDictionary file = descriptor == null ? null
                    : descriptor.Elements.GetDictionary("/FontFile2") ?? descriptor.Elements.GetDictionary("/FontFile3") ?? descriptor.Elements.GetDictionary("/FontFile");
                if (file != null && file.Stream != null)
                    return file.Stream.UnfilteredValue;
            }
            return null;
        }

        PDFVisualImage Image(IPdfImage image)
        {
            PDFPoint[] corners = Display(image.Bounds);
            PdfRectangle placed = image.Bounds;
            return new PDFVisualImage
            {
                Source = image, DisplayBounds = Bounds(corners),
                CTM = new PDFMatrix { M11 = placed.BottomRight.X < placed.BottomLeft.X ? -placed.Width : placed.Width, M22 = placed.TopLeft.Y < placed.BottomLeft.Y ? -placed.Height : placed.Height }
            };
        }

        PDFPathVisualObject Path(PdfPath path)
        {
            var items = new List<PDFPathItem>();
            foreach (PdfSubpath subpath in path)
            {
                if (subpath.IsDrawnAsRectangle)
                {
                    PdfRectangle? box = subpath.GetBoundingRectangle();
                    if (box != null)
                        items.Add(new PDFPathItem { Type = PDFPathItemType.Rectangle, Points = Display(box.Value) });
                    continue;
                }
                foreach (PdfSubpath.IPathCommand command in subpath.Commands)
                {
                    if (command is PdfSubpath.Move)
                        items.Add(new PDFPathItem { Type = PDFPathItemType.MoveTo, Points = new[] { Display(((PdfSubpath.Move)command).Location) } });
                    else if (command is PdfSubpath.Line)
                        items.Add(new PDFPathItem { Type = PDFPathItemType.LineTo, Points = new[] { Display(((PdfSubpath.Line)command).From), Display(((PdfSubpath.Line)command).To) } });
                    else if (command is PdfSubpath.CubicBezierCurve)
                    {
                        var curve = (PdfSubpath.CubicBezierCurve)command;
                        items.Add(new PDFPathItem { Type = PDFPathItemType.CCurveTo, Points = new[] { Display(curve.FirstControlPoint), Display(curve.SecondControlPoint), Display(curve.EndPoint) } });
                    }
                    else
                        items.Add(new PDFPathItem { Type = PDFPathItemType.CloseSubpath, Points = new PDFPoint[0] });
                }
            }
            PdfRectangle? bounds = path.GetBoundingRectangle();
            var visual = new PDFPathVisualObject
            {
                Type = PDFVisualObjectType.Path, PathItems = items, IsClippingPath = path.IsClipping,
                Brush = path.IsFilled ? new PDFBrush(Color(path.FillColor)) : null,
                Pen = path.IsStroked ? new PDFPen(Color(path.StrokeColor), path.LineWidth) : null,
                DisplayBounds = bounds == null ? null : Bounds(Display(bounds.Value))
            };
            visual.GraphicsState = new PDFGraphicsState { ClippingPath = path.IsClipping ? visual : null };
            return visual;
        }

        // The page's words, each a text run.
        public PDFTextRunCollection ExtractTextRuns()
        {
            var runs = new PDFTextRunCollection();
            runs.AddRange(Read(content => StandIns.PdfPositions.Words(content).Select(Run).ToList()));
            return runs;
        }

        public PDFVisualImageCollection ExtractImages(bool includeInlineImages)
        {
            var images = new PDFVisualImageCollection();
            images.AddRange(Read(content => content.GetImages().Where(i => includeInlineImages || !i.IsInlineImage).Select(Image).ToList()));
            return images;
        }

        // Text runs, images and paths (clipping paths among them).
        public PDFVisualObjectCollection ExtractVisualObjects(bool includeFormXObjects)
        {
            return ExtractVisualObjects(true, true);
        }

        public PDFVisualObjectCollection ExtractVisualObjects(bool extractText, bool extractImages)
        {
            return Read(content =>
            {
                var objects = new List<PDFVisualObject>();
                if (extractText)
                    objects.AddRange(StandIns.PdfPositions.Words(content).Select(w => new PDFTextVisualObject { Type = PDFVisualObjectType.Text, TextRun = Run(w) }));
                if (extractImages)
                    objects.AddRange(content.GetImages().Select(i => new PDFImageVisualObject { Type = PDFVisualObjectType.Image, Image = Image(i) }));
                objects.AddRange(content.Paths.Select(Path));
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
