// Stand-in for O2S PDF4NET, newer API (not served): merging files and the file attachments of a document, by PDFsharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace O2S.Components.PDF4NET.Utilities
{
    // Appends the pages of whole files, in order.
    public class PDFMerger
    {
        readonly PdfDocument output = new PdfDocument();

        public void AppendFile(string fileName)
        {
            using (PdfDocument input = StandIns.PdfReading.Open(new MemoryStream(File.ReadAllBytes(fileName)), null))
                foreach (PdfPage page in input.Pages)
                    output.AddPage(page);
        }

        public void Save(string fileName)
        {
            output.Save(fileName);
        }

        // The inputs are read whole first, so the output may be one of them.
        public static void MergeFiles(string outputFile, params string[] inputFiles)
        {
            var merger = new PDFMerger();
            foreach (string input in inputFiles)
                merger.AppendFile(input);
            merger.Save(outputFile);
        }
    }
}

namespace O2S.Components.PDF4NET.Attachments
{
    public class PDFFileAttachment
    {
        public string FileName { get; internal set; }
        public byte[] Payload { get; internal set; }
    }

    // The embedded files of the document's /Names /EmbeddedFiles tree.
    public class PDFFileAttachmentCollection
    {
        readonly List<PDFFileAttachment> attachments = new List<PDFFileAttachment>();

        internal PDFFileAttachmentCollection(PdfDocument document)
        {
            PdfDictionary names = document.Internals.Catalog.Elements.GetDictionary("/Names");
            Walk(names == null ? null : names.Elements.GetDictionary("/EmbeddedFiles"));
        }

        void Walk(PdfDictionary node)
        {
            if (node == null)
                return;
            PdfArray names = node.Elements.GetArray("/Names");
            for (int i = 0; names != null && i + 1 < names.Elements.Count; i += 2)
            {
                PdfDictionary spec = names.Elements.GetDictionary(i + 1);
                PDFFileAttachment attachment = StandIns.PdfAttachments.Read(spec);
                if (attachment != null)
                    attachments.Add(attachment);
            }
            PdfArray kids = node.Elements.GetArray("/Kids");
            for (int i = 0; kids != null && i < kids.Elements.Count; i++)
                Walk(kids.Elements.GetDictionary(i));
        }

        public int Count { get { return attachments.Count; } }
        public PDFFileAttachment this[int index] { get { return attachments[index]; } }
    }
}

namespace StandIns
{
    using O2S.Components.PDF4NET.Attachments;

    internal static class PdfAttachments
    {
        // A file specification's name (/UF, else /F) and embedded file content.
        internal static PDFFileAttachment Read(PdfDictionary spec)
        {
            if (spec == null)
                return null;
            PdfDictionary files = spec.Elements.GetDictionary("/EF");
            PdfDictionary file = files == null ? null : files.Elements.GetDictionary("/F") ?? files.Elements.GetDictionary("/UF");
            string name = spec.Elements.GetString("/UF");
            return new PDFFileAttachment { FileName = name != "" ? name : spec.Elements.GetString("/F"), Payload = file == null || file.Stream == null ? new byte[0] : file.Stream.UnfilteredValue };
        }
    }
}
