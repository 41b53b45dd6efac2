/*
 * Splits a PDF into one-page PDF files. It writes either every page or the pages named by a
 * selection string, which PagesToExtractAnalizer turns into a list of 1-based page numbers. The
 * input is opened directly; if that throws, it is copied to a temporary file and opened again with
 * the password. A status entry goes to outxml through Program.WriteOutXml when the input is
 * missing, cannot be opened or names a page past the end. Each saved file's name records its
 * position in the run, its page index, the total and whether the page holds text.
 */
using System;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.PDFFile;
using System.IO;
using System.Collections.Specialized;

namespace velbenia
{
    class PDFExtractPages
    {
        public bool ExtractPages(string infile, string outFile, string outxml, string PagesToExtract, string password)
        {
            if (!File.Exists(infile))
            {
                Console.WriteLine("File " + infile + " does not exist.");
                Program.WriteOutXml(1, outxml, "File " + infile + " does not exist", null);
                return false;
            }

            string tempFn = "";
            PDFDocument doc;
            // These load options are used only by the fallback open of the temporary copy; the
            // direct open below does not take them.
            PDFDocumentLoadOptions loadOptions = new PDFDocumentLoadOptions();
            if (password != "")
            {
                loadOptions.UnicodePassword = password;
            }
            loadOptions.LoadFormFields = false;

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

                    // GetTempFileName creates an empty file, and File.Copy without overwrite
                    // throws when the target exists, so the empty file is deleted first.
                    File.Delete(tempFn);
                    File.Copy(infile, tempFn);
                    doc = new PDFDocument(tempFn, loadOptions);

                }
                catch (Exception eee)
                {
                    Console.WriteLine("Error opening copying: {0} - {1} - {2}", infile, tempFn, eee.Message);

                }
                // doc is still null only when copying or opening the copy failed; the message
                // reported is the one from the first, direct open.
                if (doc == null)
                {
                    Console.WriteLine("Error opening file: " + infile + ex.Message);
                    Program.WriteOutXml(1, outxml, ex.Message);
                    return false;
                }
            }
            doc.SerialNumber = Program.PDF4NET_serial;

            StringCollection pageNums = PagesToExtractAnalizer.GetPages(PagesToExtract, doc.Pages.Count);
            // count is the total written into every file name: the size of the selection, or the
            // page count when the selection list is empty.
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
                // A non-empty selection that yields no valid page breaks out on the first pass, so
                // the method returns true with no file written.
                if (PagesToExtract != "")
                {
                    if (pageNums.Count <= 0) break;
                    i = int.Parse(pageNums[0]) - 1;
                    pageNums.RemoveAt(0);
                }

                // With no selection and a document of zero pages, index 0 fails this test, so page
                // 0 is reported missing and the method returns false.
                if (doc.Pages.Count > i)
                {
                    // HaveText becomes the last field of the file name, set to 1 when the page has
                    // at least one text run. For example, outFile "out", the third page written,
                    // zero-based index 6, count 10 and text present give
                    // "out_00002_00006_00010_1.pdf".
                    int HaveText = 0;
                    if (((PDFImportedPage)doc.Pages[i]).ExtractTextRuns().Count > 0)
                    {
                        HaveText = 1;
                    }

                    // save the page as a separate pdf
                    string saveTo = outFile
                        + "_"
                        + String.Format("{0:00000}_{1:00000}_{2:00000}_{3}", pageIterator, i, count, HaveText)
                        + ".pdf";

                    PDFDocument doc2 = new PDFDocument() {SerialNumber = Program.PDF4NET_serial};
                    doc2.Pages.Add(doc.Pages[i]);
                    doc2.Save(saveTo);

                    // If outFile + ".end" exists, the loop stops after the current page is saved.
                    // The marker is deleted so that it stops only this run.
                    if (File.Exists(outFile + ".end"))
                    {
                        File.Delete(outFile + ".end");
                        break;
                    }
                }
                else
                {
                    // i is zero-based here, so a missing selected page 12 is reported as page 11.
                    Console.WriteLine("File {0}, page {1} does not exist.", infile, i);
                    Program.WriteOutXml(1, outxml, String.Format("File {0}, page {1} does not exist.", infile, i));
                    if (tempFn != "") File.Delete(tempFn);

                    return false;
                }
                if (tempFn != "") File.Delete(tempFn);

                i = i + 1;
                // With no selection this walks every page; with a selection the index is reset
                // from the list on the next pass, and the list alone ends the loop.
                if (PagesToExtract == "" && i >= doc.Pages.Count) break;
                pageIterator++;
            }

            return true;
        }
    }
}
