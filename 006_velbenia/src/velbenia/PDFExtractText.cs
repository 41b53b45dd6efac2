/*
 * Passes selected pages of a PDF one at a time to ImageExtractor.ExtractOCR, with the given
 * horizontal and vertical resolutions. Opening with the temporary-copy fallback, the page
 * selection, the ".end" stop marker and error reporting to outxml work as in PDFExtractPages. A
 * document with form fields is first flattened, saved to a second temporary file and reopened.
 * Both temporary files are deleted when the loop ends or a selected page is missing.
 */
using System;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.PDFFile;
using System.IO;
using System.Collections.Specialized;

namespace velbenia
{
   class PDFExtractText
   {
      public bool ExtractText(string infile, string outFile, string outxml, string PagesToExtract, int resX, int resY, string password)
      {
         if (!File.Exists(infile))
         {
            Console.WriteLine("File " + infile + " does not exist.");
            Program.WriteOutXml(1, outxml, "File " + infile + " does not exist");
            return false;
         }

         string tempFn = ""; // fn of temporary copy of the input pdf
         PDFDocument doc;
         // Set password if in file
         PDFDocumentLoadOptions loadOptions = new PDFDocumentLoadOptions();
         if (password != "")
         {
            loadOptions.UnicodePassword = password;
         }
         loadOptions.LoadFormFields = false;
         // Load pdf
         try
         {
            doc = new PDFDocument(infile);
         }
         catch (Exception ex)
         {
            doc = null;
            try
            {
               tempFn = System.IO.Path.GetTempFileName();

               // The empty file that GetTempFileName creates is removed so that File.Copy, which
               // does not overwrite, can use the name.
               File.Delete(tempFn);
               File.Copy(infile, tempFn);
               doc = new PDFDocument(tempFn, loadOptions);
            }
            catch (Exception eee)
            {
               Console.WriteLine("Error opening copying: {0} - {1} - {2}", infile, tempFn, eee.Message);

            }

            // doc is null only if copying or opening the copy failed; the exception reported is
            // the one from the first, direct open.
            if (doc == null)
            {
               Console.WriteLine("Error opening file: " + infile + ex.Message);
               Program.WriteOutXml(1, outxml, ex.Message);
               return false;
            }
         }
         doc.SerialNumber = Program.PDF4NET_serial;
         string flattened="";
         // After flattening, the document is saved and reopened, so the pages read below come from
         // the flattened file. The old document is disposed before the variable is replaced.
         if (doc.Form.Fields.Count > 0)
         {
            doc.Form.FlattenFormFields();
            flattened = System.IO.Path.GetTempFileName();
            File.Delete(flattened);
            doc.Save(flattened);
            doc.Dispose();
            doc = new PDFDocument(flattened);
         }

         StringCollection pageNums = PagesToExtractAnalizer.GetPages(PagesToExtract, doc.Pages.Count);
         // count goes into each output name: the selection size, or the page count when no valid
         // page was selected.
         int count = pageNums.Count;
         if (count == 0)
         {
            count = doc.Pages.Count;
         }

         // page index iterator
         int i = 0;

         int pageIterator = 0; // number of pages extracted
         while (true)
         {
            // With a selection, the next number is taken from the front of the list and turned
            // from 1-based into a zero-based index. An empty list ends the loop.
            if (PagesToExtract != "")
            {
               if (pageNums.Count <= 0) break;
               i = int.Parse(pageNums[0]) - 1;
               pageNums.RemoveAt(0);
            }

            if (doc.Pages.Count > i)
            {
               PDFImportedPage pdfpage = (PDFImportedPage)doc.Pages[i];
               ImageExtractor ie = new ImageExtractor();
               // The base name passed on has no extension and no text flag. For the first page
               // written, at index 4 of a 12-page document, it is outFile + "_00000_00004_00012".
               ie.ExtractOCR(pdfpage,outFile
                        + "_"
                        + String.Format("{0:00000}_{1:00000}_{2:00000}", pageIterator, i, count ), resX, resY);
              

               // The marker is checked after each page and deleted, so it stops this loop once
               // without also stopping a later run.
               if (File.Exists(outFile + ".end"))
               {
                  File.Delete(outFile + ".end");
                  break;
               }
            }
            else
            {
               Console.WriteLine("File {0}, page {1} does not exist.", infile, i);
               Program.WriteOutXml(1, outxml, String.Format("File {0}, page {1} does not exist.", infile, i));
               // The document is disposed before the temporary files it was opened from are
               // deleted.
               doc.Dispose();
               if (tempFn != "") File.Delete(tempFn);
               if (flattened != "") File.Delete(flattened);
               return false;
            }

            i = i + 1;
            if (PagesToExtract == "" && i >= doc.Pages.Count) break;
            pageIterator++;
         }
         doc.Dispose();
         if (tempFn != "") File.Delete(tempFn);
         if (flattened != "") File.Delete(flattened);
         return true;
      }
   }
}
