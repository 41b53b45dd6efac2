/*
 * Sets the rotation of each page that has text so that most of its text runs read in one chosen
 * direction. It saves to outfile only when some page was changed. Opening uses the same direct
 * attempt and temporary-copy fallback as the extraction classes, but failures go only to the
 * console. For each page with text runs, the rotation is reset to 0 and the runs are re-extracted
 * and counted by orientation. A rotation of 180, 90 or 270 is then chosen when one orientation
 * dominates.
 */
using System;
using O2S.Components.PDF4NET;
using System.IO;
using O2S.Components.PDF4NET.PDFFile;
using O2S.Components.PDF4NET.Text;
using O2S.Components.PDF4NET.Geometry;

namespace velbenia
{
    class PDFOrientate
    {
        public void DoOrientatePDF(string infile, string outfile, string password)
        {
            if (!File.Exists(infile))
            {
                Console.WriteLine("File " + infile + " does not exist.");
                return;
            }

            string tempFn = "";
            PDFDocument doc;
            PDFDocumentLoadOptions loadOptions = new PDFDocumentLoadOptions();
            if (password != "")
            {
                loadOptions.UnicodePassword = password;
            }
            loadOptions.LoadFormFields = false;

            try{
                doc = new PDFDocument(infile);
            }
            catch (Exception ex)
            {
                doc = null;
                try
                {
                    tempFn = System.IO.Path.GetTempFileName();

                    File.Delete(tempFn);
                    File.Copy(infile, tempFn);
                    doc = new PDFDocument(tempFn, loadOptions);

                }
                catch (Exception eee)
                {
                    Console.WriteLine("Error opening copying: {0} - {1} - {2}", infile, tempFn, eee.Message);

                }
                if (doc == null)
                {
                    Console.WriteLine("Error opening file: " + infile + ex.Message);
                    // If the copy was made but could not be opened, it is removed before
                    // returning.
                    if (tempFn != "") File.Delete(tempFn);
                    return;
                }
            }
            bool changed = false;

            doc.SerialNumber = Program.PDF4NET_serial;
			changed = false;

			for (int i = 0; i < doc.Pages.Count; i++)
			{
				//check if we have text on the page
				PDFPage pdfPage = doc.Pages[i];                
				// Both variables come from doc.Pages[i]. The cast one is used for text extraction;
				// pdfPage is used for rotation and size. Pages with no text runs are left as they
				// are.
				PDFImportedPage pdfRegularPage=(PDFImportedPage)doc.Pages[i];
				PDFTextRunCollection txtRuns = pdfRegularPage.ExtractTextRuns();
				if (txtRuns.Count >= 1)
                {
                    //we can evenly reset rotation - it does nothing if it is not neccessary
                    if (pdfPage.Rotation != PDFRotationMode.Rotate0)
                    {
                        pdfPage.Rotation = PDFRotationMode.Rotate0;
                        changed = true;
                        // The runs are extracted again after the reset so that their orientations
                        // are measured on the unrotated page.
                        txtRuns = pdfRegularPage.ExtractTextRuns();
                    }

                    int count90 = 0, count270 = 0, count180 = 0;
                    for (int j = 0; j < txtRuns.Count; j++)
                    {
                        PDFTextRun run = txtRuns[j];
                        // 90 must match exactly, while 270 and 180 are matched within an open
                        // one-degree band. So 269.5 counts as 270, but 89.5 counts toward nothing.
                        if (run.Orientation == 90)
                        {
                            count90++;
                        }
                        else if (run.Orientation > 269 && run.Orientation < 271)
                        {
                            count270++;
                        }
                        else if (run.Orientation > 179 && run.Orientation < 181)
                        {
                            count180++;
                        }
                    }


                    // Each rotation needs its count to beat the competing counts and to exceed 80
                    // percent of all runs, using integer division. With 25 runs the limit is 20,
                    // so 21 runs are needed. With one run the limit is 0, so a single run at 180
                    // turns the page by 180.
                    if (count180 > count90 && count180 > count270 && count180 > txtRuns.Count*80/100)
                    {
                        pdfPage.Rotation = PDFRotationMode.Rotate180;
                        changed = true;
                    }
                    else if (pdfPage.Orientation == PDFPageOrientation.Portrait && count90 > count270 && count90 > txtRuns.Count*80/100)
                    {
                        pdfPage.Rotation = PDFRotationMode.Rotate90;
                        changed = true;
                    }
                    else if (pdfPage.Orientation == PDFPageOrientation.Portrait && count270 > count90 && count270 > txtRuns.Count*80/100)
                    {
                        pdfPage.Rotation = PDFRotationMode.Rotate270;
                        changed = true;
                    }
                    else if (pdfPage.Orientation == PDFPageOrientation.Landscape && count270 > count90 && count270 > txtRuns.Count*80/100)
                    {
                        pdfPage.Rotation = PDFRotationMode.Rotate270;
                        changed = true;
                    }
                    else if (pdfPage.Orientation == PDFPageOrientation.Landscape && count90 > count270 && count90 > txtRuns.Count*80/100)
                    {
                        pdfPage.Rotation = PDFRotationMode.Rotate90;
                        changed = true;
                    }
                    else if (pdfPage.Orientation == PDFPageOrientation.Landscape)
                    {                        
                        // A landscape page with no dominant orientation whose height exceeds its
                        // width is set to 0 and counts as a change. The document is then saved
                        // even when the rotation was already 0.
                        if (pdfPage.Height > pdfPage.Width && txtRuns.Count > 0)
                        {
                            pdfPage.Rotation = PDFRotationMode.Rotate0;
                            changed = true;
                        }
                    }
                }
            }
            // When no page changed, outfile is not written.
            if (changed)
            {
                doc.Save(outfile);
            }
            doc.Dispose();
            if (tempFn != "") File.Delete(tempFn);
        }

    }
}
