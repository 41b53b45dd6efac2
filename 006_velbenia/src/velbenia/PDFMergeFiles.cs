/*
 * Merges PDF files with PDFFile.MergeFiles and records the result in the outxml status file.
 * Success writes 0 with an empty message; failure writes 1 with the exception message.
 */
using System;
using O2S.Components.PDF4NET.PDFFile;

namespace velbenia
{
   class PDFMergeFiles
   {
      public void DoMergePDF(string pdf1, string pdfOut, string outxml)
      {
         try
         {
            PDFFile.SerialNumber = Program.PDF4NET_serial;
            // The source list names pdfOut first, so pdfOut's existing pages come before pdf1's in
            // the merged file written back to pdfOut.
            PDFFile.MergeFiles(pdfOut, new string[] { pdfOut, pdf1 });
         }
         catch (Exception ex)
         {
            Console.WriteLine("Error merging files: " + pdf1 + " - " + pdfOut + ex.Message);
            Program.WriteOutXml(1, outxml, ex.Message);
            return;
         }

         Program.WriteOutXml(0, outxml, "", null);
      }
      public void DoMergePDF(string[] pdf1, string pdfOut, string outxml)
      {
         try
         {
            PDFFile.SerialNumber = Program.PDF4NET_serial;
            // The files are merged in array order into pdfOut.
            PDFFile.MergeFiles(pdfOut, pdf1);
         }
         catch (Exception ex)
         {
            Console.WriteLine("Error merging files: " + pdf1 + " - " + pdfOut + ex.Message);
            Program.WriteOutXml(1, outxml, ex.Message);
            return;
         }

         Program.WriteOutXml(0, outxml, "");
      }
   }
}
