// Stand-in for O2S PDF4NET, newer API (not served): PDF/A output, output intents, AES security and outlines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using O2S.Components.PDF4NET.Graphics;

namespace O2S.Components.PDF4NET.Standards
{
    // Each PDF/A level as the callers spell it.
    public enum PDFAFormat
    {
        PDFA_1B,
        PDFA1b = PDFA_1B,
        PdfAVersion1bLevel = PDFA_1B,
        PDFA_2A,
        PDFA2a = PDFA_2A,
        PdfAVersion2aLevel = PDFA_2A,
        PDFA_2B,
        PDFA2b = PDFA_2B,
        PdfAVersion2bLevel = PDFA_2B,
        PDFA_2U,
        PDFA2u = PDFA_2U,
        PdfAVersion2uLevel = PDFA_2U,
        PDFA_3A,
        PDFA3a = PDFA_3A,
        PdfAVersion3aLevel = PDFA_3A,
        PDFA_3B,
        PDFA3b = PDFA_3B,
        PdfAVersion3bLevel = PDFA_3B,
        PDFA_3U,
        PDFA3u = PDFA_3U,
        PdfAVersion3uLevel = PDFA_3U
    }

    public class PDFAAggregateException : Exception
    {
        public PDFAAggregateException(string message) : base(message)
        {
        }

        public int ErrorCode { get; private set; }
    }

    // The document with its output intents and the XMP identification of the format asked (part and level, as
    // "1B" for PDFA_1B); nothing is validated, so no PDFAAggregateException comes.
    public static class PDFAFormatter
    {
        public static void Save(PDFFixedDocument document, Stream stream, PDFAFormat format)
        {
            var saved = new MemoryStream();
            document.Save(saved);
            string level = "1B2A2B2U3A3B3U".Substring(2 * (int)format, 2);
            byte[] bytes = StandIns.PdfWriting.PdfA(saved.ToArray(), level[0] - '0', level.Substring(1));
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}

namespace O2S.Components.PDF4NET.Graphics
{
    // Each intent type as the callers spell it.
    public enum PDFOutputIntentType
    {
        GTS_PDFA1,
        PdfA = GTS_PDFA1,
        GTS_PDFX
    }

    public class PDFOutputIntent
    {
        public PDFOutputIntentType Type { get; set; }
        public string Info { get; set; }
        public string OutputConditionIdentifier { get; set; }
        public PDFIccColorSpace DestinationOutputProfile { get; set; }

        // The catalog's /OutputIntents array, each with its ICC profile (three components).
        internal static PdfSharp.Pdf.PdfArray Write(PdfSharp.Pdf.PdfDocument document, IEnumerable<PDFOutputIntent> intents)
        {
            var array = new PdfSharp.Pdf.PdfArray(document);
            foreach (PDFOutputIntent intent in intents)
                array.Elements.Add(StandIns.PdfWriting.OutputIntent(document, intent.Type == PDFOutputIntentType.GTS_PDFX ? "/GTS_PDFX" : "/GTS_PDFA1",
                    intent.DestinationOutputProfile.IccProfile, intent.OutputConditionIdentifier, intent.Info));
            return array;
        }
    }

    public class PDFOutputIntentCollection : List<PDFOutputIntent>
    {
    }
}

namespace O2S.Components.PDF4NET.Core.Security
{
    public abstract class PDFSecurityHandler
    {
        public string UserPassword { get; set; }
        public string OwnerPassword { get; set; }

        internal abstract void Apply(PdfSharp.Pdf.PdfDocument document);
    }

    // AES encryption: 256-bit keys (PDF 2.0, /V 5 /R 6) or 128-bit ones.
    public class PDFAesSecurityHandler : PDFSecurityHandler
    {
        public int KeySize { get; set; } = 128;
        public bool UseEnhancedPasswordValidation { get; set; }

        internal override void Apply(PdfSharp.Pdf.PdfDocument document)
        {
            document.SecuritySettings.UserPassword = UserPassword;
            document.SecuritySettings.OwnerPassword = OwnerPassword;
            if (KeySize == 256)
                document.SecurityHandler.SetEncryptionToV5();
            else
                document.SecurityHandler.SetEncryptionToV4UsingAES();
        }
    }
}

namespace O2S.Components.PDF4NET
{
    public enum PDFOutlineItemVisualStyle
    {
        Normal,
        Italic,
        Bold
    }

    public class PDFOutlineItem
    {
        public string Title { get; set; }
        public PDFRgbColor Color { get; set; }
        public PDFOutlineItemVisualStyle VisualStyle { get; set; }
        public O2S.Components.PDF4NET.Actions.PDFAction Action { get; set; }
        public PDFOutlineItemCollection Items { get; } = new PDFOutlineItemCollection();
    }

    public class PDFOutlineItemCollection : List<PDFOutlineItem>
    {
    }
}

namespace O2S.Components.PDF4NET.Destinations
{
    public class PDFDestination
    {
    }

    public class PDFPageDirectDestination : PDFDestination
    {
        public PDFPage Page { get; set; }
    }
}

namespace O2S.Components.PDF4NET.Actions
{
    public class PDFAction
    {
    }

    public class PDFGoToAction : PDFAction
    {
        public O2S.Components.PDF4NET.Destinations.PDFDestination Destination { get; set; }
    }
}
