/*
 * Straightens pages whose text runs mostly read sideways or upside down by setting the page
 * rotation. Each page with text is first reset to rotation 0, then each run is sorted by the
 * geometry of its corners into one of three orientation classes. When one class wins and covers
 * more than 80 percent of the runs, the page gets a matching rotation. The output file is written
 * only if at least one page changed; otherwise no file is created.
 */
using System;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Content;
using O2S.Components.PDF4NET.Core.Cos;

namespace zaldavan
{
    class PDFOrientate
    {
        public void DoOrientatePDF(string infile, string outfile, string password)
        {
            // load pdf

            string message = "";
            PDFOpen pdfOpen = new PDFOpen();
            if (!pdfOpen.LoadPDFFixedDocument(infile, password, ref message))
            {
                Console.WriteLine(message);
                return;
            }
            bool save = false;

            for (int j = 0; j < pdfOpen.m_PdfFixedDoc.Pages.Count; j++)
            {
                PDFPage pdfPage = pdfOpen.m_PdfFixedDoc.Pages[j];


                PDFContentExtractor extractor = new PDFContentExtractor(pdfPage);
                PDFTextRunCollection runs = extractor.ExtractTextRuns();

                if (runs.Count >= 1)
                {

                    // Runs are extracted again after the reset, and the page counts as changed
                    // even if no new rotation is chosen later, so it is saved at 0.
                    if (pdfPage.Rotation != 0)
                    {
                        pdfPage.Rotation = 0;
                        save = true;
                        runs = extractor.ExtractTextRuns();
                    }

                    int up = 0, down = 0, flipped = 0;

                    for (int i = 0; i < runs.Count; i++)
                    {
                        PDFTextRun run = runs[i];


                        // The tests use a tolerance of 0.01 and run in order, so each run is
                        // counted in at most one class, and a run that matches none is counted
                        // nowhere but still enlarges the total.
                        if (Math.Abs(run.Corners[0].X - run.Corners[1].X) < .01 && run.Corners[2].X < run.Corners[1].X)
                        {
                            down++;
                        }
                        else if (Math.Abs(run.Corners[0].Y - run.Corners[3].Y) < .01 && run.Corners[0].X < run.Corners[3].X)
                        {
                            up++;
                        }
                        else if (Math.Abs(run.Corners[1].X - run.Corners[2].X) < .01 && run.Corners[2].X < run.Corners[3].X)
                        {
                            flipped++;
                        }

                    }

                    // The threshold uses integer math: with 10 runs, 10 * 80 / 100 is 8, so at
                    // least 9 runs must agree.
                    if (flipped > up && flipped > down && flipped > runs.Count * 80 / 100)
                    {
                        pdfPage.Rotation = 180;
                        save = true;
                    }
                    else if (up > down && up > runs.Count * 80 / 100)
                    {
                        pdfPage.Rotation = 270;
                        save = true;
                    }
                    else if (down > up && down > runs.Count * 80 / 100)
                    {
                        pdfPage.Rotation = 90;
                        save = true;
                    }
                }
            }

            if (save)
            {
                pdfOpen.m_PdfFixedDoc.Save(outfile);
            }
        }
    }
}
