// Stand-in for O2S PDF4NET, older API (not served): drawing on a page, fonts, bookmarks, metadata and output intents.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using O2S.Components.PDF4NET.Actions;
using O2S.Components.PDF4NET.Graphics;
using O2S.Components.PDF4NET.Graphics.ColorSpaces;
using O2S.Components.PDF4NET.Graphics.Fonts;
using O2S.Components.PDF4NET.Graphics.Shapes;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using StandIns;

namespace O2S.Components.PDF4NET.Graphics
{
    // The unit of the canvas coordinates, in points.
    public class PDFLogicalUnit
    {
        internal virtual double Points { get { return 1; } }
    }

    public class PDFMMLogicalUnit : PDFLogicalUnit
    {
        internal override double Points { get { return 72 / 25.4; } }
    }

    public class PDFPointLogicalUnit : PDFLogicalUnit
    {
    }

    public class PDFPen
    {
    }

    // Drawing on a page in its logical unit, which scales coordinates and font sizes alike.
    public class PDFCanvas
    {
        readonly PDFPage page;

        internal PDFCanvas(PDFPage page)
        {
            this.page = page;
        }

        void Draw(Action<XGraphics> draw, bool invisible = false)
        {
            using (XGraphics graphics = XGraphics.FromPdfPage(page.Sharp, XGraphicsPdfPageOptions.Append))
            {
                graphics.ScaleTransform(page.Unit.Points);
                draw(graphics);
            }
            if (invisible)
                StandIns.PdfWriting.Invisible(page.Sharp);
        }

        public void SetLogicalUnit(PDFLogicalUnit unit)
        {
            page.Unit = unit;
        }

        // The image stretched over the rectangle (TIFF, BMP and GIF files drawn as PNG).
        public void DrawImage(string fileName, double x, double y, double width, double height, double angle, PDFKeepAspectRatio keepAspectRatio)
        {
            Draw(g =>
            {
                using (XImage image = XImage.FromStream(new MemoryStream(StandIns.PdfImages.Drawable(File.ReadAllBytes(fileName)))))
                    g.DrawImage(image, x, y, width, height);
            });
        }

        // The text from its top left corner; with neither pen nor brush it is invisible.
        public void DrawText(string text, PDFFont font, PDFPen pen, PDFBrush brush, double x, double y)
        {
            Draw(g => g.DrawString(text, font.XFont, XBrushes.Black, x, y, XStringFormats.TopLeft), brush == null && pen == null);
        }
    }
}

namespace O2S.Components.PDF4NET.Graphics.Shapes
{
    public enum PDFKeepAspectRatio
    {
        AnisotropicDistort
    }
}

namespace O2S.Components.PDF4NET.Graphics.Fonts
{
    public enum PDFFontFace
    {
        Helvetica
    }

    public enum CJKFontFace
    {
        HeiseiKakuGothicW5,
        HeiseiMinchoW3,
        HYGothicMedium,
        HYSMyeongJoMedium,
        MHeiMedium,
        MSungLight,
        STSongLight
    }

    // The standard faces are drawn with a sans-serif font of the system (DejaVu Sans or Arial), the CJK ones with Droid
    // Sans Fallback.
    public class PDFFont
    {
        internal PDFFont()
        {
        }

        public PDFFont(PDFFontFace face, double size)
        {
            Size = size;
            Family = StandInFonts.Register(StandInFonts.SystemSans);
        }

        internal double Size;
        internal string Family;
        internal bool Unicode;

        internal XFont XFont
        {
            get { return new XFont(Family, Size, XFontStyleEx.Regular, new XPdfFontOptions(Unicode ? PdfFontEncoding.Unicode : PdfFontEncoding.WinAnsi)); }
        }

        // The width of the text in the unit of the font size.
        public double MeasureString(string text)
        {
            return XGraphics.CreateMeasureContext(new XSize(100, 100), XGraphicsUnit.Point, XPageDirection.Downwards).MeasureString(text, XFont).Width;
        }
    }

    public class TrueTypeFont : PDFFont
    {
        public TrueTypeFont(string fileName, double size, bool embed, bool subset)
        {
            Size = size;
            Family = StandInFonts.RegisterUsable(File.ReadAllBytes(fileName), size);
            Unicode = true;
        }
    }

    public class CJKFont : PDFFont
    {
        public CJKFont(CJKFontFace face, double size)
        {
            Size = size;
            Family = StandInFonts.Register(StandInFonts.SystemCjk);
            Unicode = true;
        }
    }
}

namespace O2S.Components.PDF4NET.Graphics.ColorSpaces
{
    public class PDFICCColorSpace
    {
        public byte[] ProfileData { get; set; }
    }
}

namespace O2S.Components.PDF4NET
{
    public enum PDFDisplayMode
    {
        UseNone,
        UseOutlines
    }

    public enum PDFOutputIntentType
    {
        GTS_PDFA1
    }

    public class PDFOutputIntent
    {
        public PDFOutputIntentType Type { get; set; }
        public string Info { get; set; }
        public string OutputConditionIdentifier { get; set; }
        public PDFICCColorSpace DestinationOutputProfile { get; set; }

        // The catalog's /OutputIntents array, each with its ICC profile (three components).
        internal static PdfArray Write(PdfDocument document, IEnumerable<PDFOutputIntent> intents)
        {
            var array = new PdfArray(document);
            foreach (PDFOutputIntent intent in intents)
                array.Elements.Add(PdfWriting.OutputIntent(document, "/GTS_PDFA1", intent.DestinationOutputProfile.ProfileData, intent.OutputConditionIdentifier, intent.Info));
            return array;
        }
    }

    public class PDFOutputIntentCollection : List<PDFOutputIntent>
    {
    }

    // Custom properties of the document.
    public class PDFMetadataSchema
    {
        internal readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        public string this[string name]
        {
            get { return properties[name]; }
            set { properties[name] = value; }
        }

        public bool StoreSchemaInDocInfo { get; set; }
    }

    public class PDFXMPMetadata
    {
        public List<PDFMetadataSchema> MetadataSchemas { get; } = new List<PDFMetadataSchema>();

        // PDFsharp writes the XMP packet itself, from the document information: the properties of a schema stored in
        // the document information go there, the others are dropped.
        internal void Write(PdfDocument document)
        {
            foreach (PDFMetadataSchema schema in MetadataSchemas.Where(m => m.StoreSchemaInDocInfo))
                foreach (KeyValuePair<string, string> property in schema.properties)
                    document.Info.Elements.SetString("/" + property.Key, property.Value);
        }
    }

    public enum PDFBookmarkDisplayStyle
    {
        Regular
    }

    public class PDFBookmark
    {
        public string Title { get; set; }
        public PDFRgbColor Color { get; set; }
        public PDFBookmarkDisplayStyle DisplayStyle { get; set; }
        public PDFAction Action { get; set; }
    }

    public class PDFBookmarkCollection : List<PDFBookmark>
    {
    }
}

namespace O2S.Components.PDF4NET.Actions
{
    public class PDFAction
    {
    }

    public class PDFPageDestination
    {
        public PDFPage Page { get; set; }
        public double Top { get; set; }
        public double Zoom { get; set; }
    }

    public class PDFGoToAction : PDFAction
    {
        public PDFPageDestination Destination { get; set; }
    }
}

// Callers import these namespaces; nothing of them is called.
namespace O2S.Components.PDF4NET.IO
{
    internal static class NamespaceMarker
    {
    }
}

namespace O2S.Components.PDF4NET.ModificationHistory
{
    internal static class NamespaceMarker
    {
    }
}

namespace O2S.Components.PDF4NET.Geometry
{
    internal static class NamespaceMarker
    {
    }
}
