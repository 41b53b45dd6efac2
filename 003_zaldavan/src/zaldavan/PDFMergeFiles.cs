/*
 * Merges PDF files with PDFMerger and reports the outcome through Program.WriteOutXml: status 0
 * with an empty message on success, or status 1 with the exception message. Exceptions are caught
 * and printed rather than passed to the caller.
 */
using System;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Utilities;

namespace zaldavan
{
   class PDFMergeFiles
   {
      public void DoMergePDF(string pdf1, string pdfOut, string outxml)
      {
         try
         {
            // pdfOut is listed first and is also the target, so pdf1 is appended to the existing
            // contents of pdfOut.
            PDFMerger.MergeFiles(pdfOut, new string[] { pdfOut, pdf1 });
         }
         catch (Exception ex)
         {
            Console.WriteLine("Error merging files: " + pdf1 + " - " + pdfOut + ex.Message);
            Program.WriteOutXml(1, outxml, ex.Message, null, null);
            return;
         }

         Program.WriteOutXml(0, outxml, "", null, null);
         return;

      }

      /// <summary>
      /// The files in pdf1 are merged in array order into pdfOut.
      /// </summary>
      public void DoMergePDF(string[] pdf1, string pdfOut, string outxml)
      {
         try
         {
            PDFMerger.MergeFiles(pdfOut, pdf1);
         }
         catch (Exception ex)
         {
            Console.WriteLine("Error merging files: " + (pdf1 == null ? null : string.Join(", ", pdf1)) + " - " + pdfOut + ex.Message);
            Program.WriteOutXml(1, outxml, ex.Message, null, null);
            return;
         }

         Program.WriteOutXml(0, outxml, "", null, null);
         return;

      }
   }

}
