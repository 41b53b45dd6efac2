// Stand-in for O2S PDF4NET, older API (not served): drawing on a page, fonts, bookmarks, metadata and output intents.
using System;
using System.Collections.Generic;
using O2S.Components.PDF4NET.Actions;
using O2S.Components.PDF4NET.Graphics;
using O2S.Components.PDF4NET.Graphics.ColorSpaces;
using O2S.Components.PDF4NET.Graphics.Fonts;
using O2S.Components.PDF4NET.Graphics.Shapes;

namespace O2S.Components.PDF4NET.Graphics
{
    public class PDFLogicalUnit
    {
    }

    public class PDFMMLogicalUnit : PDFLogicalUnit
    {
    }

    public class PDFPointLogicalUnit : PDFLogicalUnit
    {
    }

    public class PDFPen
    {
    }

    public class PDFCanvas
    {
        public void SetLogicalUnit(PDFLogicalUnit unit)
        {
            throw new NotImplementedException();
        }

        public void DrawImage(string fileName, double x, double y, double width, double height, double angle, PDFKeepAspectRatio keepAspectRatio)
        {
            throw new NotImplementedException();
        }

        public void DrawText(string text, PDFFont font, PDFPen pen, PDFBrush brush, double x, double y)
        {
            throw new NotImplementedException();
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

    public class PDFFont
    {
        internal PDFFont()
        {
        }

        public PDFFont(PDFFontFace face, double size)
        {
            Size = size;
        }

        public double Size { get; internal set; }

        public double MeasureString(string text)
        {
            throw new NotImplementedException();
        }
    }

    public class TrueTypeFont : PDFFont
    {
        public TrueTypeFont(string fileName, double size, bool embed, bool subset)
        {
            Size = size;
        }
    }

    public class CJKFont : PDFFont
    {
        public CJKFont(CJKFontFace face, double size)
        {
            Size = size;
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
    }

    public class PDFOutputIntentCollection : List<PDFOutputIntent>
    {
    }

    public class PDFMetadataSchema
    {
        readonly Dictionary<string, string> properties = new Dictionary<string, string>();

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
    }

    public enum PDFBookmarkDisplayStyle
    {
        Regular,
        Italic,
        Bold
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
