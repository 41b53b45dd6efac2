/*
 * Rewrites the visible text of a PDF: it applies string substitutions to each extracted text run,
 * paints a white rectangle over the run and draws the substituted text in its place. ReplaceText
 * opens the input, passes the document to ExtractTextAndHighlight for the per-page work, then
 * saves the modified document to the output path. ExtractTextAndHighlight also builds a second
 * document that holds only the redrawn text, on pages with the source geometry.
 */
using System;
using System.Collections.Generic;
using O2S.Components.PDF4NET;    
using O2S.Components.PDF4NET.Graphics;
using O2S.Components.PDF4NET.Content;

namespace zaldavan
{
    class PDFReplaceText 
    {

        /// <summary>
        /// replaces holds search and replacement pairs; hides holds x, y, width and height for each
        /// white rectangle. The method returns false when it completes, and problems opening or
        /// saving files come out as exceptions.
        /// </summary>
        public static bool ReplaceText(string infile ,string outFile,List<Tuple<string,string>> replaces , List <Tuple<double,double,double,double>>hides)
        {
           
            PDFFixedDocument doc = new PDFFixedDocument(new System.IO.FileStream(infile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)); 
            ExtractTextAndHighlight(doc, replaces,hides);
            var fs =System.IO.File.Create(outFile);
            doc.Save(fs);
            fs.Flush();
            fs.Dispose();
            return false;
        }
        /// <summary>
        /// Covers the hide areas and each text run on the original pages with white rectangles, and
        /// redraws the replaced text over them and on new pages of a second document.
        /// </summary>
        private static void ExtractTextAndHighlight(PDFFixedDocument document, List<Tuple<string, string>> replaces, List<Tuple<double, double, double, double>> hides)
        {
            // doc2 copies each source page's boxes, rotation and size, so redrawn text lands at
            // the same coordinates as on the source page.
            PDFFixedDocument doc2 = new PDFFixedDocument();

            doc2.PageLayout = document.PageLayout;
            int iPage = 0;

            foreach (PDFPage page1 in document.Pages)
            {
                PDFPage page2 = new PDFPage();
                page2.Viewports = page1.Viewports;
                page2.Rotation = page1.Rotation;
                page2.Width = page1.Width;
                page2.Height = page1.Height;
                page2.BleedBox = page1.BleedBox;
                page2.TrimBox = page1.TrimBox;
                page2.ArtBox = page1.ArtBox;
                page2.CropBox = page1.CropBox;
                page2.MediaBox = page1.MediaBox;
                doc2.Pages.Add(page2);


                // Runs are extracted before anything is drawn on page1, so the white boxes and new
                // strings are not themselves picked up as runs.
                PDFTextRunCollection textRuns = new PDFContentExtractor(page1).ExtractTextRuns();
               
                PDFBrush black = new PDFBrush(new PDFRgbColor(0, 0, 0));
                PDFBrush brush = new PDFBrush(new PDFRgbColor(255, 255, 255));

                for (int runIndex = 0; runIndex < textRuns.Count; runIndex++)
                {
                    string text = textRuns[runIndex].Text;

                    // Pairs are applied in list order to the running result, so later pairs see
                    // earlier output: with ("a","b") then ("b","c"), "a" ends as "c". An empty
                    // search string makes String.Replace throw ArgumentException.
                    foreach (var r in replaces)
                    {
                        text = text.Replace(r.Item1, r.Item2);
                    }


                    PDFStringAppearanceOptions options = new PDFStringAppearanceOptions();

                    PDFStringLayoutOptions layoutOptions = new PDFStringLayoutOptions();
                    // The run's embedded font is reused at its transformed size when it has one;
                    // otherwise a TrueType file at a fixed path is loaded, and a missing file
                    // there throws.
                    if (textRuns[runIndex].GetEmbeddedFontData() != null)
                    {
                        System.IO.MemoryStream stream = new System.IO.MemoryStream(textRuns[runIndex].GetEmbeddedFontData());
                        PDFAnsiTrueTypeFont font = new PDFAnsiTrueTypeFont(stream, textRuns[runIndex].TransformedFontSize, true);
                        stream.Dispose();
                        options.Font = font;
                    }
                    else
                    {
                        System.IO.FileStream ft = new System.IO.FileStream("c:\\temp\\verdana.ttf", System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                        PDFAnsiTrueTypeFont font = new PDFAnsiTrueTypeFont(ft, textRuns[runIndex].TransformedFontSize, true);
                        ft.Dispose();
                        options.Font = font;
                    }
                    // Text is always redrawn in black with the run's pen, whatever its original
                    // fill colour.
                    options.Brush = black;
                    options.Pen = textRuns[runIndex].Pen;
                    layoutOptions.HorizontalAlign = PDFStringHorizontalAlign.Left;
                    layoutOptions.VerticalAlign = PDFStringVerticalAlign.Top;
                    // A fixed layout width of 1000 keeps the replaced text from being held to the
                    // run's original width.
                    layoutOptions.Width = 1000;

                    // Corner 3 anchors both the new text, moved in by 0.1, and the white box;
                    // corner 1 gives the box's far extent. With corner 3 at (100, 200) and corner
                    // 1 at (150, 210), the box starts at (99.9, 199.0) and is 50.2 by 13.0, and
                    // the text starts at (100.1, 200.1).
                    layoutOptions.X = textRuns[runIndex].Corners[3].X + 0.1;
                    layoutOptions.Y = textRuns[runIndex].Corners[3].Y + 0.1;
                    // The box is painted before the string, so the new text sits on top of it.
                    document.Pages[iPage].Canvas.DrawRectangle(brush, textRuns[runIndex].Corners[3].X - 0.1, textRuns[runIndex].Corners[3].Y - 1.0, textRuns[runIndex].Corners[1].X - textRuns[runIndex].Corners[3].X + 0.2, textRuns[runIndex].Corners[1].Y - textRuns[runIndex].Corners[3].Y + 3.0);
                    document.Pages[iPage].Canvas.DrawString(text, options, layoutOptions);
                    // doc2 gets the same string at the same position but no white box, since its
                    // new page has no source text to cover.
                    doc2.Pages[iPage].Canvas.DrawString(text, options, layoutOptions);
                }

                foreach (var hide in hides)
                {
                    // Every hide rectangle applies to every page in the same coordinates, over the
                    // redrawn text too.
                    document.Pages[iPage].Canvas.DrawRectangle(brush, hide.Item1, hide.Item2, hide.Item3, hide.Item4);
                }
                iPage++;
            }
                  // The new text document is also written to a fixed path, separate from the
                  // output file the caller saves.
                  System.IO.FileStream fs = System.IO.File.Create("C:\\TEMP\\TEST.PDF");
            doc2.Save(fs);
            fs.Flush();
            fs.Dispose();
        }
    }
}
