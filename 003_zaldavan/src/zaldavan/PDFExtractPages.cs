/*
 * Splits a PDF into single-page PDF files, either for a given list of pages or for every page in
 * order. The document is loaded through PDFOpen, the page list comes from PagesToExtractAnalizer2,
 * and each selected page is extracted, optionally stripped of image and font resource entries its
 * content never names, and saved as its own document. Problems are reported through
 * Program.WriteOutXml with status 1. A file named outFile plus ".end" stops the run after the page
 * currently being saved.
 */
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Content;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;

namespace zaldavan
{
   class PDFExtractPages
   {
      /// <summary>
      /// Returns false if the input cannot be loaded or a page index falls outside the document,
      /// and true otherwise. An empty PagesToExtract means every page, and resource pruning runs
      /// only when removeUnusedResources is exactly "true".
      /// </summary>
      public bool ExtractPages(string infile, string outFile, string outxml, string PagesToExtract, string password, string removeUnusedResources)
      {
         string xml = "";
         string message = "";

         PDFOpen pdfOpen = new PDFOpen();
         if (!pdfOpen.LoadPDFFile(infile, password, ref message))
         {
            Program.WriteOutXml(1, outxml, message, null, null);
            Console.WriteLine(message);
            return false;
         }

         StringCollection PagesToextractList = PagesToExtractAnalizer2.GetPages(PagesToExtract, pdfOpen.m_PdfFile.PageCount);
         // The total only feeds the output file name, so it falls back to the document's page
         // count when no list was produced.
         int totalPagesToextract = PagesToextractList.Count;
         if (totalPagesToextract == 0)
         {
            totalPagesToextract = pdfOpen.m_PdfFile.PageCount;
         }
         int page = 0;
         // With a page list, entries are consumed in order until none remain. Without one, pages
         // are walked from index 0 until the last page of the document has been written.
         for (int fileCount = 0; ; ++fileCount)
         {
            if (PagesToExtract != "")
            {
               if (PagesToextractList.Count <= 0)
                  break;
               else
               {
                  // List entries are one-based page numbers, so "3" becomes index 2, and int.Parse
                  // throws on a non-numeric entry.
                  page = int.Parse(PagesToextractList[0]) - 1;
                  PagesToextractList.RemoveAt(0);
               }
            }

            // An index past the last page ends the whole run with false, and files already written
            // are left in place.
            if (pdfOpen.m_PdfFile.PageCount > page)
            {
               int hasText = 0;
               PDFPage pdfPage = pdfOpen.m_PdfFile.ExtractPage(page);
               PDFContentExtractor extractor = new PDFContentExtractor(pdfPage);
               PDFTextRunCollection OCRText = extractor.ExtractTextRuns();
               // hasText becomes 1 when the page yields at least one text run, and it is the last
               // field of the file name.
               if (OCRText.Count > 0)
               {
                  hasText = 1;
               }

               // For example, fileCount 0, page index 2, total 5 and text present give
               // outFile_00000_00002_00005_1.pdf.
               string outputFileName = outFile + "_" + string.Format("{0:00000}_{1:00000}_{2:00000}_{3}", fileCount, page, totalPagesToextract, hasText) + ".pdf";
               PDFFixedDocument pageDocument = new PDFFixedDocument();
               if (removeUnusedResources == "true")
               {
                  // Contents may be an array of streams or a single stream, so a single stream is
                  // wrapped in a one-element array and one loop handles both cases.
                  O2S.Components.PDF4NET.Core.Cos.PDFCosArray PageContents = pdfPage.CosDictionary[O2S.Components.PDF4NET.Core.PDFNames.Contents] as O2S.Components.PDF4NET.Core.Cos.PDFCosArray;
                  if (PageContents == null)
                  {
                     O2S.Components.PDF4NET.Core.Cos.PDFCosStream stream = pdfPage.CosDictionary[O2S.Components.PDF4NET.Core.PDFNames.Contents] as O2S.Components.PDF4NET.Core.Cos.PDFCosStream;
                     PageContents = new O2S.Components.PDF4NET.Core.Cos.PDFCosArray();
                     PageContents.Add(stream);
                  }

                  MemoryStream streamBytes = new MemoryStream();
                  for (int i = 0; i < PageContents.Length; i++)
                  {
                     O2S.Components.PDF4NET.Core.Cos.PDFCosStream stream = PageContents[i] as O2S.Components.PDF4NET.Core.Cos.PDFCosStream;
                     if (stream == null) continue;
                     stream.DecodedStream.WriteTo(streamBytes);
                     // The space keeps the last token of one stream from joining the first token
                     // of the next.
                     streamBytes.WriteByte((byte)' ');
                  }

                  byte[] streamContents = streamBytes.ToArray();
                  // The decoded text is used only for substring searches on resource names.
                  string streamText = Encoding.Default.GetString(streamContents);


                  O2S.Components.PDF4NET.Core.Cos.PDFCosDictionary Resource = (O2S.Components.PDF4NET.Core.Cos.PDFCosDictionary)pdfPage.CosDictionary[O2S.Components.PDF4NET.Core.PDFNames.Resources];


                  O2S.Components.PDF4NET.Core.Cos.PDFCosDictionary XObjects = (O2S.Components.PDF4NET.Core.Cos.PDFCosDictionary)Resource?["/XObject"];
                  if (XObjects != null)
                  {
                     foreach (string key in XObjects.Keys)
                     {
                        // The test is a plain substring match, so a name that appears anywhere in
                        // the content, even inside a longer name, keeps its entry.
                        if (!streamText.Contains(key))
                        {
                           XObjects[key] = null;
                        }
                     }
                  }
                  O2S.Components.PDF4NET.Core.Cos.PDFCosDictionary Fonts = (O2S.Components.PDF4NET.Core.Cos.PDFCosDictionary)Resource?["/Font"];
                  if (Fonts != null)
                  {
                     foreach (string key in Fonts.Keys)
                     {
                        if (!streamText.Contains(key))
                        {
                           Fonts[key] = null;
                        }
                     }
                  }
               }
               // The page is added after pruning, so the saved file carries the pruned resource
               // dictionaries.
               pageDocument.Pages.Add(pdfPage);
               
               Console.WriteLine("Saving {0}", outputFileName);
               pageDocument.Save(outputFileName);

               // Finish
               if (File.Exists(outFile + ".end"))
               {
                  File.Delete(outFile + ".end");
                  break;
               }
            }
            else
            {
               Console.WriteLine("File {0}, page {1} does not exist.", infile, page );
               Program.WriteOutXml(1, outxml, string.Format ("File {0}, page {1} does not exist.", infile, page), null, null);
               if (xml != "") File.Delete(xml);
               return false;
            }

            // clear temps

            if (xml != "") File.Delete(xml);

            // read for loop
            page += 1;
            // Without a list the run ends after the last page; with a list only an empty list ends
            // it, because the next entry overwrites page.
            if (PagesToExtract == "" && page >= pdfOpen.m_PdfFile.PageCount) break;
         }

         return true;
      }
   }
}
