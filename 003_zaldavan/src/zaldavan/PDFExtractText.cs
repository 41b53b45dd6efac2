/*
 * Extracts text page by page from a PDF by handing each selected page to TextExtractor.ExtractOCR,
 * which writes output under a numbered prefix. The document is loaded as a fixed document, and any
 * form fields are flattened first. Pages are chosen from the PagesToExtractAnalizer2 list or taken
 * in order, and a file named outFile plus ".end" stops the run after the current page. Load
 * failures and out-of-range pages are reported through Program.WriteOutXml with status 1.
 */
using System;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Utilities;
using System.IO;
using O2S.Components.PDF4NET.Core;
using O2S.Components.PDF4NET.Core.Cos;
using O2S.Components.PDF4NET.Content;
using O2S.Components.PDF4NET.Graphics;
using System.Reflection;
using System.Collections.Specialized;
using System.ComponentModel.Design;
using System.Security.Policy;
using O2S.Components.PDF4NET.Forms;

namespace zaldavan
{
   class PDFExtractText
   {
      /// <summary>
      /// Resolution, size limits, scale and the omit flags are passed unchanged to ExtractOCR for
      /// every page. Returns false on a load failure or a bad page index.
      /// </summary>
      public bool ExtractText(string inPdfFile, string outFile, string outxml, string PagesToExtract, int resX, int resY, int minCharacters, int maxFont, double scaleFactor, string password, bool omitTextOutsideCanvas, bool omitTransparent, bool omitHidden)
      {
         CreateLogFiles.LogFile log = new CreateLogFiles.LogFile("zaldavan.exe", "zaldavan", MethodBase.GetCurrentMethod().Name);
         log.WriteLog(inPdfFile);

         string xml = "";
         string message = "";

         // load pdf

         PDFOpen pdfOpen = new PDFOpen();
         if (!pdfOpen.LoadPDFFixedDocument(inPdfFile, password, ref message))
         {
            Program.WriteOutXml(1, outxml, message, null, null);
            Console.WriteLine(message);
            return false;
         }

         // make forms fields not editable

         string outFileFlat = "";
         if (pdfOpen.m_PdfFixedDoc.Form != null )
         {
            // Flattening turns field values into ordinary page content, so the extractor sees them
            // like other text.
            if (pdfOpen.m_PdfFixedDoc.Form.Fields.Count > 0)
            {
               //makefields uneditable
               pdfOpen.m_PdfFixedDoc.Form.FlattenFields();
            }
         }

         // set extrators

         StringCollection PagesToextractList = PagesToExtractAnalizer2.GetPages(PagesToExtract, pdfOpen.m_PdfFixedDoc.Pages.Count);
         // As in page splitting, the total is used only in the output prefix and falls back to the
         // page count.
         int totalPagesToextract= PagesToextractList.Count;
         if ( totalPagesToextract == 0 )
         {
            totalPagesToextract = pdfOpen.m_PdfFixedDoc.Pages.Count;
         }

         int page = 0;
         for (int fileCount = 0; ; ++fileCount)
         {
            if (PagesToExtract != "")
            {
               if (PagesToextractList.Count <= 0 )
                  break;
               else
               {
                  // Entries are one-based, so "1" selects index 0.
                  page = int.Parse(PagesToextractList[0]) - 1;
                  PagesToextractList.RemoveAt(0);
               }
            }
 
            if (pdfOpen.m_PdfFixedDoc.Pages.Count > page)
            {
               PDFPage pdfPage = pdfOpen.m_PdfFixedDoc.Pages[page];

               TextExtractor PDFTextExtractor = new TextExtractor();
               // The prefix is built from sequence number, zero-based page index and total; for
               // example outFile_00001_00004_00010.
               PDFTextExtractor.ExtractOCR(inPdfFile, pdfPage, outFile + "_" + string.Format("{0:00000}_{1:00000}_{2:00000}", fileCount, page, totalPagesToextract), resX, resY, minCharacters, maxFont, scaleFactor, omitTextOutsideCanvas, omitTransparent, omitHidden);

               // Finish
               if (File.Exists(outFile + ".end"))
               {
                  File.Delete(outFile + ".end");
                  break;
               }
            }
            else
            {
               Console.WriteLine("File {0}, page {1} does not exist.", inPdfFile, page );
               Program.WriteOutXml(1, outxml, string.Format ("File {0}, page {1} does not exist.", inPdfFile, page), null, null);
               if (xml != "") File.Delete(xml);
               if (outFileFlat != "") File.Delete(outFileFlat);
               return false;
            }

            // read for loop
            page += 1;
            // In list mode the list alone ends the loop, so pages listed after the last one are
            // still extracted.
            if (PagesToExtract == "" && page >= pdfOpen.m_PdfFixedDoc.Pages.Count) break;
         }

         if (xml != "") File.Delete(xml);
         if (outFileFlat != "") File.Delete(outFileFlat);
         return true;
      }


   }
}
