/*
 * Converts the text of one PDF page, read through PDF4NET's content extractor, into an hOCR-style
 * XHTML file of word and rectangle spans with pixel bounding boxes, and can also print a run's
 * geometry to the console. ExtractOCR drives the work. A first pass counts glyphs and rejected
 * runs to decide whether the page is worth writing. A second pass filters runs, joins following
 * runs that continue the same word, splits the gathered glyphs into words and hands each word to
 * AddPalabra. Annotation contents are then written as extra words and path outlines as ocrx_rect
 * spans through AddRect, which shares PdfPtToPx and the optional scaleFactor division with
 * AddPalabra. The word counter passed by ref numbers the ids and also tells ExtractOCR afterwards
 * whether any word was written; when none was, only an empty "_NoOCR.html" file is left.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Annotations;
using O2S.Components.PDF4NET.Content;
using O2S.Components.PDF4NET.Graphics;

namespace zaldavan
{
    /// <summary>
    /// Has no fields: the console printers are static, and ExtractOCR creates its own extractor and
    /// helper object on each call.
    /// </summary>
    class TextExtractor
    {
        /// <summary>
        /// Prints the rectangle as left, top, right and bottom edges plus its size, with right and
        /// bottom derived by adding width and height; for example Left 10 and Width 5 print R=15.
        /// Numbers use the current culture's format, unlike the labelled overload.
        /// </summary>
        public static void PrintDisplayRectangle(PDFDisplayRectangle rect)
        {
            var right = rect.Left + rect.Width;
            var bottom = rect.Top + rect.Height;

            Console.WriteLine($"  Bounds : [L={rect.Left}, T={rect.Top}, R={right}, B={bottom}]");
            Console.WriteLine($"  Size   : (W={rect.Width}, H={rect.Height})");
        }

        /// <summary>
        /// Same output as the overload above, but with a caller-chosen label on the bounds line and
        /// numbers formatted with the invariant culture, so decimals print with a dot whatever the
        /// machine's locale.
        /// </summary>
        public static void PrintDisplayRectangle(PDFDisplayRectangle rect, string label)
        {
            var right = rect.Left + rect.Width;
            var bottom = rect.Top + rect.Height;

            // Prepare numeric strings with invariant culture
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;

            Console.WriteLine($"  {label} : [L={rect.Left.ToString(ci)}, T={rect.Top.ToString(ci)}, R={right.ToString(ci)}, B={bottom.ToString(ci)}]");
            Console.WriteLine($"  Size   : (W={rect.Width.ToString(ci)}, H={rect.Height.ToString(ci)})");
        }

        public static void PrintCorners(PDFPoint[] corners, string label)
        {
            string[] cornerLabels = { "UpperLeft", "UpperRight", "LowerRight", "LowerLeft" };
            int[] cornerOrder = { 3, 2, 1, 0 }; // Corners 1-indexed mapped to 0-indexed array: UL=3, UR=2, LR=1, LL=0

            // Prepare numeric strings with invariant culture
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;

            Console.WriteLine($"  {label}:");

            // Print named corners
            for (int j = 0; j < cornerOrder.Length && j < corners.Length; j++)
            {
                int idx = cornerOrder[j];
                Console.WriteLine($"    {cornerLabels[j],-10}: ({corners[idx].X.ToString(ci)}, {corners[idx].Y.ToString(ci)})");
            }

            // Print remaining corners if any
            for (int j = 4; j < corners.Length; j++)
            {
                // Any corners past the fourth are labelled by their 1-based position, so
                // corners[4] prints as Corner5.
                Console.WriteLine($"    Corner{j + 1,-7}: ({corners[j].X.ToString(ci)}, {corners[j].Y.ToString(ci)})");
            }
        }

        /// <summary>
        /// Dumps one run's text, both bounding rectangles and both corner sets, using the labelled
        /// rectangle overload so every number is culture-invariant.
        /// </summary>
        public static void PrintTextRunDetails(PDFTextRun run)
        {
            Console.WriteLine($"\n--- {run.Text} ---");
            Console.WriteLine($"Text   : {run.Text}");
            PrintDisplayRectangle(run.DisplayBounds, "DisplayBounds");
            PrintDisplayRectangle(run.TypographicDisplayBounds, "TypoBounds");
            PrintCorners(run.Corners, "Corners (baseline)");
            PrintCorners(run.TypographicCorners, "TypoCorners");
        }


        /// <summary>
        /// Checks if each character in the text contains only those Unicode categories which are expected to be on PDF.
        /// </summary>
        /// <param name="run">the text run to be checked</param>
        /// <returns>True, if every char in the text contains only expected Unicode categories.</returns>
        public bool IsValidRun(PDFTextRun run)
        {

            // Accepted up front because the control-character check below would otherwise reject a
            // lone carriage return.
            if (run.Text == "\r") //para generar saltos de línea
                return true;

            string name = run.Text;


            // A single control character, or a character in the surrogate, unassigned or
            // private-use categories, rejects the whole run at once; because
            // char.GetUnicodeCategory classifies each UTF-16 half of a character outside the BMP
            // as Surrogate, such characters always reject the run, while empty text falls through
            // to true.
            foreach (var ch in name)
            {
                if (char.IsControl(ch)) return false;
                var cat = char.GetUnicodeCategory(ch);
                switch (cat)
                {
                    case UnicodeCategory.Surrogate:
                    case UnicodeCategory.OtherNotAssigned:
                    case UnicodeCategory.PrivateUse:
                        // reject these categories
                        return false;

                    default:
                        break;
                }
            }

            return true;
        }


        /// <summary>
        /// returns the transformed font size of the text run
        /// </summary>
        /// <param name="frase"></param>
        /// <returns></returns>
        public double GetValidFontSize(PDFTextRun frase)
        {
            // Returns TransformedFontSize unchanged, sign included; callers apply Math.Abs where
            // they need a magnitude.
            return frase.TransformedFontSize;
        }

        private bool IsInsideCanvas(PDFPoint pt, double width, double height)
        {
            // Bounds are inclusive and the canvas spans 0 to width and 0 to height, so a point
            // lying exactly on the page edge counts as inside.
            return pt.X >= 0 && pt.X <= width && pt.Y >= 0 && pt.Y <= height;
        }

        private bool AreClose(double a, double b, double tolerance = 0.5)
        {
            // The tolerance is inclusive: with the default 0.5, the values 10.0 and 10.5 are
            // close, while 10.0 and 10.6 are not.
            return Math.Abs(a - b) <= tolerance;
        }

        /// <summary>
        /// Writes the page's words to file + ".html", or leaves an empty file + "_NoOCR.html" when
        /// the page has too little usable text. hResolution and vResolution are the pixel densities
        /// of the x and y axes. A nonzero scaleFactor divides both font sizes and pixel
        /// coordinates, and maxFont drops runs whose scaled size exceeds it. omitOutsideCanvas
        /// filters both text and rectangles, while omitTransparent and omitHidden filter text only.
        /// </summary>
        public void ExtractOCR(string inPdfFile, PDFPage pdfpage, string file, int hResolution, int vResolution, int minCharacters, int maxFont, double scaleFactor, bool omitOutsideCanvas, bool omitTransparent, bool omitHidden)
        {


            PDFContentExtractor pdfContentExtractor = new PDFContentExtractor(pdfpage);

            PDFTextRunCollection pdfTextRunCollection = pdfContentExtractor.ExtractTextRuns();


            // Set when any annotation's Contents differs from the empty string; such a page skips
            // the emptiness test below, since annotation text is written as words later.
            bool existeOCR = false;

            if (pdfpage.Annotations != null)
                for (int i = 0; i < pdfpage.Annotations.Count; i++)
                {
                    if (pdfpage.Annotations[i].Contents != "")
                    {
                        existeOCR = true;
                        break;
                    }
                }

            //se mira si la página no tiene ningún carácter o son caracteres emulados tipo MAFIBLData-0 de quuick draw
            int maxLength = 0;
            // noLostchars counts runs that fail IsValidRun and maxLength sums glyph counts, both
            // only over runs that pass the glyph, corner and font-size filters of the loop below.
            int noLostchars = 0;
            // Its clipping and transparency checks are used only when omitHidden or
            // omitTransparent is set.
            TextExtractorUtils utils = new TextExtractorUtils();

            // Analyze runs and suggest vertical margin parameter used by downstream rendering/ocr
            double suggestedVerticalMarginPercent = PDFTextRunUtils.DetectAndSuggestVerticalMarginPercent(pdfTextRunCollection, 0.5, 0.2, 0.5, 0.1, 0.9);

            // Measuring pass only: nothing is written, and the canvas, clipping, transparency and
            // NaN-height filters of the writing pass are not applied here.
            for (int i = 0; i < pdfTextRunCollection.Count; i++)
            {
                PDFTextRun pdftextrun = pdfTextRunCollection[i];

                // Runs without glyphs or corners are skipped before any corner is read.
                if (pdftextrun.Glyphs.Count < 1)
                    continue;

                if (pdftextrun.Corners == null)
                    continue;

                double fontsize = pdftextrun.TransformedFontSize;


                // A scaleFactor of 0 means no scaling; otherwise, for example, TransformedFontSize
                // 24 with scaleFactor 2 becomes 12 and is kept when maxFont is 14.
                if (scaleFactor != 0)
                    fontsize = fontsize / scaleFactor;

                if (fontsize > maxFont)
                    continue;


                // The glyph total also includes runs that fail IsValidRun, which are counted in
                // noLostchars as well.
                maxLength = maxLength + pdftextrun.Glyphs.Count;

                if (!IsValidRun(pdfTextRunCollection[i]))
                    noLostchars++;


            }

            // Without annotation text, the page gets no OCR output when it has no runs, when
            // minCharacters is set and the glyph total falls short of it, or when rejected runs
            // exceed a third of all runs in the collection (integer division: with 10 runs, 4
            // rejected are enough) or exceed 50.
            if (!existeOCR)
            {
                //Si tiene menos de minCountRun) sólo es fondo o un gráfico
                if (pdfTextRunCollection.Count < 1 || (minCharacters > 0 && maxLength < minCharacters) || (noLostchars > (pdfTextRunCollection.Count / 3) || noLostchars > 50))
                {
                    // The marker is created empty and closed at once, and no .html is written for
                    // this page.
                    StreamWriter swvax = new StreamWriter(file + "_NoOCR.html");
                    swvax.Close();
                    return;
                }
            }

            {
                // Visual objects are read only for the rectangle pass at the end.
                PDFVisualObjectCollection VisualObjects = pdfContentExtractor.ExtractVisualObjects(false);

                // Stays null unless omitHidden is set, and it is only read inside the omitHidden
                // check, so IsHiddenByClippingPaths is never given the null.
                List<PDFPathItem> clippingPaths = null;
                if (omitHidden)
                    clippingPaths = utils.GetClippingPathsInCanvas(pdfContentExtractor, pdfpage);


                // Counts written words: it numbers the word ids through AddPalabra, and after the
                // file closes a value of zero means no text or annotation word was written.
                int articlenumber = 0;
                //Create the ocr info



                using (StreamWriter writer = new StreamWriter(file + ".html", false, Encoding.UTF8))
                {
                    writer.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                    writer.WriteLine("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\"");
                    writer.WriteLine("\t\"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">");
                    writer.WriteLine("<html xmlns=\"http://www.w3.org/1999/xhtml\" xml:lang=\"en\" lang=\"en\">");
                    writer.WriteLine("<head>");
                    writer.WriteLine("<title></title>");
                    writer.WriteLine("\t<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" />");
                    writer.WriteLine("\t<meta name='ocr-system' content='belsavo_ascii2hocr'/>");
                    writer.WriteLine("\t<meta name='ocr-capabilities' content='ocr_page ocrx_word'/>");
                    writer.WriteLine("</head>");
                    writer.WriteLine("<body>");
                    // The page box is the page size converted from points to pixels at each axis'
                    // resolution; for example, a page 612 points wide at 150 dpi gives 1275.
                    writer.WriteLine(@"<div class='ocr_page' id='page_1' title='bbox 0 0 {0} {1}; ppageno 0'>",
                                  PdfPtToPx(pdfpage.Width, hResolution), PdfPtToPx(pdfpage.Height, vResolution));



                    //*********************************************  TEXT **************************

                    for (int inds = 0; inds < pdfTextRunCollection.Count; inds++)
                    {
                        // Writing pass: each run that survives the filters below is joined with
                        // following runs of the same word and split into words; inds may jump
                        // ahead inside the merge loop so that merged runs are not visited again.
                        PDFTextRun pdftextrun = pdfTextRunCollection[inds];
                        if (pdftextrun.Glyphs.Count < 1)
                            continue;

                        if (pdftextrun.Corners == null)
                            continue;

                        if (pdftextrun.DisplayBounds == null)
                            continue;

                        // Double.Equals, unlike ==, treats NaN as equal to NaN, so this skips runs
                        // whose display height is NaN.
                        if (Double.Equals(Double.NaN, pdftextrun.DisplayBounds.Height))
                            continue;

                        if (omitOutsideCanvas)//las palanbras fuera del pdf se omiten
                        {
                            // A run is dropped when Corners[3] has an X outside 0 to the page
                            // width or a negative Y, or when Corners[0] has a Y beyond the page
                            // height; no other corner is tested.
                            if (pdftextrun.Corners[3].X > pdfpage.Width || pdftextrun.Corners[0].Y > pdfpage.Height || pdftextrun.Corners[3].Y < 0 || pdftextrun.Corners[3].X < 0)
                                continue;
                        }
                        // Hidden runs are judged against the clipping paths gathered once for the
                        // page above.
                        if (omitHidden)
                        {
                            if (utils.IsHiddenByClippingPaths(pdftextrun, clippingPaths))
                                continue;

                        }
                        // The && stops before IsTransparent is called when omitTransparent is
                        // false.
                        if (omitTransparent && utils.IsTransparent(pdftextrun))
                            continue;

                        double fontsize = pdftextrun.TransformedFontSize;

                        if (scaleFactor != 0)
                            fontsize = fontsize / scaleFactor;

                        if (fontsize > maxFont)
                            continue;

                        // Runs failing IsValidRun are dropped here, the same runs the measuring
                        // pass counted in noLostchars.
                        if (IsValidRun(pdfTextRunCollection[inds]))
                        {
                            //Format the words to be inserted on OCR
                            double angle = 0;
                            // Rotation is read from the corner layout. Corners 0 and 1 sharing an
                            // X (within 0.01), with corner 2 left of corner 1, give 270. Otherwise
                            // corners 0 and 3 sharing a Y, with corner 0 left of corner 3, give
                            // 90; any other layout is treated as 0.
                            if (Math.Abs(pdftextrun.Corners[0].X - pdftextrun.Corners[1].X) < 0.01 && pdftextrun.Corners[2].X < pdftextrun.Corners[1].X)
                            {
                                angle = 270;
                            }
                            else if (Math.Abs(pdftextrun.Corners[0].Y - pdftextrun.Corners[3].Y) < 0.01 && pdftextrun.Corners[0].X < pdftextrun.Corners[3].X)
                            {
                                angle = 90;
                            }

                            // These two spans and the first corner are used only to drop runs with
                            // any value above 50000 and to compare against the previous run for
                            // duplicates.
                            double offsetx = pdftextrun.Corners[0].Y - pdftextrun.Corners[3].Y;
                            double offsety = pdftextrun.Corners[1].X - pdftextrun.Corners[3].X;
                            double upperleftx = pdftextrun.Corners[0].X;
                            double upperlefty = pdftextrun.Corners[0].Y;

                            if (!(offsetx > 50000) && !(offsety > 50000) && !(upperleftx > 50000) && !(upperlefty > 50000))
                            {


                                // When the previous run has no corners, only the duplicate
                                // check is skipped.
                                if (inds > 0 && pdfTextRunCollection[inds - 1].Corners != null)
                                {
                                    PDFTextRun runbfore = pdfTextRunCollection[inds - 1];

                                    double offsetxframe = runbfore.Corners[0].Y - runbfore.Corners[3].Y;
                                    double offsetyframe = runbfore.Corners[1].X - runbfore.Corners[3].X;
                                    double uplx = runbfore.Corners[0].X;
                                    double uply = runbfore.Corners[0].Y;

                                    // A run with the same text whose first corner and both spans
                                    // each lie within 0.5 of the previous run's values is taken as
                                    // a repeat and skipped; for example, two "Total" runs at X
                                    // 100.0 and 100.3 with equal spans yield one word.
                                    if (pdftextrun.Text == runbfore.Text &&
                                       AreClose(upperleftx, uplx, 0.5) &&
                                       AreClose(upperlefty, uply, 0.5) &&
                                       AreClose(offsetx, offsetxframe, 0.5) &&
                                       AreClose(offsety, offsetyframe, 0.5))
                                    {
                                        continue;
                                    }
                                }

                                string valor = "";
                                // Runs in the AdobeSansMM font produce no words at all; every
                                // other run goes through the merge and the split below.
                                if (pdftextrun.PostScriptFontName !=
                                    "AdobeSansMM") //confused with adobe metric
                                {
                                    List<PDFTextGlyph> glyphsets = new List<PDFTextGlyph>();
                                    double fontsizefint = 0;
                                    // Gathers glyphs from this run and from any following runs
                                    // that continue the same word, stopping at the first run that
                                    // fails a test. Each accepted run advances inds, so afterwards
                                    // pdftextrun and fontsizefint describe the last merged run,
                                    // and those values feed the height and font-name checks in the
                                    // split.
                                    while (true)
                                    {
                                        fontsizefint = GetValidFontSize(pdftextrun);
                                        // All glyphs of each run are collected, blanks included;
                                        // blanks are sorted out later, when the glyphs are split
                                        // into words.
                                        for (int j = 0; j < pdftextrun.Glyphs.Count; j++)
                                        {
                                            PDFTextGlyph glyph = pdftextrun.Glyphs[j];
                                            string est = glyph.Text.ToString();
                                            glyphsets.Add(pdftextrun.Glyphs[j]);
                                        }

                                        // Stops at the end of the collection or before a run with
                                        // no corners, so the next run's corners are always present
                                        // when they are read.
                                        if (pdfTextRunCollection.Count <= inds + 1) break;
                                        PDFTextRun nexfr = pdfTextRunCollection[inds + 1];
                                        if (nexfr.Corners == null)
                                            break;
                                        //check is it next run is on same text line height,top is equals the fontsize to
                                        double fontsizefintnext = GetValidFontSize(nexfr);
                                        int angle1 = 0;
                                        // Same corner rule as for angle above; a next run with a
                                        // different rotation ends the merge.
                                        if (Math.Abs(nexfr.Corners[0].X - nexfr.Corners[1].X) < 0.01 && nexfr.Corners[2].X < nexfr.Corners[1].X)
                                        {
                                            angle1 = 270;
                                        }
                                        else if (Math.Abs(nexfr.Corners[0].Y - nexfr.Corners[3].Y) < 0.01 && nexfr.Corners[0].X < nexfr.Corners[3].X)
                                        {
                                            angle1 = 90;
                                        }


                                        // Two runs count as the same size when their absolute font
                                        // sizes are exactly equal or, failing that, when their
                                        // display boxes share both top and height.
                                        bool fontsizbool = false;
                                        if (Math.Abs(fontsizefint) == Math.Abs(fontsizefintnext))
                                        {
                                            fontsizbool = true;
                                        }
                                        else if (pdftextrun.DisplayBounds.Top == nexfr.DisplayBounds.Top && pdftextrun.DisplayBounds.Height == nexfr.DisplayBounds.Height)
                                        {
                                            fontsizbool = true;
                                        }
                                        if (angle != angle1 || fontsizbool != true)
                                            break;

                                        // When the run ends with a corner-less space, the glyph
                                        // before it is used as the left side of the gap, so the
                                        // trailing space does not decide the join.
                                        PDFTextGlyph lastone = pdftextrun.Glyphs[pdftextrun.Glyphs.Count - 1];
                                        if (lastone.GlyphCorners == null && lastone.Text == " " && pdftextrun.Glyphs.Count > 1)
                                        {
                                            lastone = pdftextrun.Glyphs[pdftextrun.Glyphs.Count - 2];
                                        }
                                        // A last glyph that is a colon, ASCII or full-width, ends
                                        // the word, and so do missing corners on either boundary
                                        // glyph or a next run with no glyphs.
                                        if (lastone.GlyphCorners == null || lastone.Text == ":" || lastone.Text == "：" || nexfr.Glyphs.Count() <= 0)
                                            break;
                                        PDFTextGlyph nextglyph = nexfr.Glyphs[0];
                                        if (nextglyph.GlyphCorners == null)
                                            break;

                                        // offsdiff is the horizontal gap from the end of the last
                                        // glyph (its Corners[3].X plus Width) to the start of the
                                        // next one, and offsdiffup is the difference between their
                                        // Corners[3].Y values.
                                        double offsdiff = nextglyph.GlyphCorners[3].X - (lastone.GlyphCorners[3].X + lastone.Width);
                                        double offsdiffup = Math.Abs(nextglyph.GlyphCorners[3].Y - lastone.GlyphCorners[3].Y);
                                        double tolerancetext = 0.8;
                                        if (pdftextrun.FriendlyFontName == "GlyphLessFont")
                                            tolerancetext = 0.88;

                                        // spacelimit is the font size times (1 - tolerance): 2 for
                                        // size 10 with the usual 0.8, or 1.2 for GlyphLessFont
                                        // runs with 0.88.
                                        double spacelimit = Math.Abs(fontsizefint - (fontsizefint * tolerancetext));
                                        bool isequal = false;
                                        // Fonts match when the PostScript names are equal, or when
                                        // this run's name starts with one of two prefixes whatever
                                        // the next run's name is; every branch also needs the size
                                        // test to pass. The length guards keep Substring in range,
                                        // so a name that is exactly SVFont fails the length check.
                                        if (pdftextrun.PostScriptFontName == nexfr.PostScriptFontName && fontsizbool)
                                        {
                                            isequal = true;
                                        }
                                        else if (fontsizbool && pdftextrun.PostScriptFontName.Length > 15 && pdftextrun.PostScriptFontName.Substring(0, 16) == "HelveticaLTMM_1_")
                                        {
                                            isequal = true;
                                        }
                                        else if (fontsizbool && pdftextrun.PostScriptFontName.Length > 6 && pdftextrun.PostScriptFontName.Substring(0, 6) == "SVFont")
                                        {
                                            isequal = true;
                                        }


                                        // Joins when the fonts match, the Y difference is under
                                        // 1.5, the gap is from -2 up to but not including
                                        // spacelimit, and neither boundary glyph is a space. At
                                        // size 10, a last glyph at X 100 with width 6 and a next
                                        // glyph at 107 leave a gap of 1, below 2, so the runs
                                        // join; at 109 the gap is 3 and the loop stops.
                                        if (isequal && (offsdiffup < 1.5) && (offsdiff >= -2 && offsdiff < spacelimit) &&
                                        nextglyph.Text != " " && lastone.Text != " ")
                                        {
                                            //merge both runs into a single word
                                            inds++;
                                            // inds is the outer loop's index, so the merged run is
                                            // consumed here and the for loop resumes after it.
                                            pdftextrun = pdfTextRunCollection[inds];
                                        }
                                        else
                                            break;
                                    }
                                    // Splits the gathered glyphs into words. Each word starts at a
                                    // glyph with corners that is not a blank (space, no-break
                                    // space or ³); the inner loop then appends glyphs and extends
                                    // the box until a blank or a colon boundary ends the word.
                                    for (int u = 0; u < glyphsets.Count; u++)
                                    {
                                        PDFTextGlyph glyph = glyphsets[u];
                                        if (glyph.GlyphCorners != null && (glyph.Text != "\u00A0" && glyph.Text != " " && glyph.Text != "³"))
                                        {
                                            double cornerx;
                                            double cornery;
                                            double cornerxa;
                                            double cornerya;
                                            string strPalabra = "";
                                            // The starting box depends on rotation: cornerx and
                                            // cornery become x0 y0 of the written bbox, and
                                            // cornerxa and cornerya become x1 y1. For angle 0
                                            // these are Corners[3].X and .Y, then Corners[2].X and
                                            // Corners[1].Y.
                                            if (angle == 270)
                                            {
                                                cornerx = glyph.GlyphCorners[2].X;
                                                cornery = glyph.GlyphCorners[2].Y;
                                                cornerxa = glyph.GlyphCorners[0].X;
                                                cornerya = glyph.GlyphCorners[0].Y;
                                            }
                                            else if (angle == 90)
                                            {
                                                cornerx = glyph.GlyphCorners[0].X;
                                                cornery = glyph.GlyphCorners[0].Y;
                                                cornerxa = glyph.GlyphCorners[2].X;
                                                cornerya = glyph.GlyphCorners[2].Y;
                                            }
                                            else
                                            {
                                                cornerx = glyph.GlyphCorners[3].X;
                                                cornery = glyph.GlyphCorners[3].Y;
                                                cornerxa = glyph.GlyphCorners[2].X;
                                                cornerya = glyph.GlyphCorners[1].Y;
                                            }

                                            // A glyph with zero height gets its y set to the font
                                            // size above its Corners[3].Y. A glyph taller than 1.8
                                            // times the font size (0.8 times for the MAPArial_0_0
                                            // and MAPLucidaConsole_0_0 fonts) has one edge reset
                                            // to the font size from the opposite edge: at 270
                                            // cornerx moves, at 90 cornerxa moves, and for every
                                            // angle other than 90 cornery is set from cornerya.
                                            // Example: size 10 and height 19 exceed 18, so cornery
                                            // becomes cornerya - 10.
                                            var vala = glyph.Height;
                                            if (vala == 0)
                                            {
                                                cornery = glyph.GlyphCorners[3].Y - Math.Abs(fontsizefint);
                                            }
                                            else if ((vala > (fontsizefint * 2) - (fontsizefint * 20) / 100) ||//for letters is a little bigger
                                                (pdftextrun.FriendlyFontName == "MAPArial_0_0" || pdftextrun.FriendlyFontName == "MAPLucidaConsole_0_0") && vala > fontsizefint - (fontsizefint * 20) / 100
                                                )
                                            {
                                                if (angle == 270)
                                                    cornerx = cornerxa - Math.Abs(fontsizefint);
                                                if (angle == 90)
                                                    cornerxa = cornerx - Math.Abs(fontsizefint);
                                                else
                                                    cornery = cornerya - Math.Abs(fontsizefint);//normal lengthwise text orientation

                                            }

                                            // Walks forward from u, and u advances once for each
                                            // glyph appended and each close blank absorbed, so
                                            // that the outer loop's own increment lands past the
                                            // glyph that ended the word. For glyphs a, b, a wide
                                            // blank and c, the inner loop appends a and b (u goes
                                            // from 0 to 2), stops at the blank, and the outer
                                            // increment moves u to 3, where the next word starts
                                            // at c.
                                            for (int j = u; j < glyphsets.Count; j++)
                                            {
                                                glyph = glyphsets[j];
                                                if (glyph.GlyphCorners != null)
                                                {
                                                    string ts = glyph.Text;
                                                    // A word never continues past a colon: when the
                                                    // previous glyph is ":" and text is already
                                                    // collected, the word ends here, and u steps back
                                                    // one so that the outer increment restarts at this
                                                    // glyph instead of skipping it.
                                                    if (j > 0 && strPalabra != "" && glyphsets[j - 1].Text == ":")
                                                    {
                                                        u--;
                                                        break;
                                                    }

                                                    // This normalisation serves only the blank test; ts
                                                    // is reset to the raw glyph text before appending,
                                                    // so carriage returns and tabs reach strPalabra and
                                                    // are stripped before writing.
                                                    ts = ts.Replace("\u00A0", " ");
                                                    ts = ts.Replace("\r", "");
                                                    ts = ts.Replace("\t", "");
                                                    ts = ts.Replace("\n", "");
                                                    ts = ts.Replace("  ", " ");
                                                    if (ts != " " && ts != "³")
                                                    {
                                                        ts = glyph.Text;

                                                        // Get UTF-8 backing bytes for this char
                                                        byte[] utf8Bytes = Encoding.UTF8.GetBytes(ts);
                                                        // Two specific UTF-8 byte sequences are written as
                                                        // an ASCII hyphen; every other character is appended
                                                        // unchanged.
                                                        if (utf8Bytes.Count() == 2 && utf8Bytes[0] == 0xc2 && utf8Bytes[1] == 0xad)
                                                        {
                                                            ts = "-";
                                                        }
                                                        if (utf8Bytes.Count() == 3 && utf8Bytes[0] == 0xe2 && utf8Bytes[1] == 0x88 && utf8Bytes[2] == 0x92)
                                                        {
                                                            ts = "-";
                                                        }
                                                        strPalabra = strPalabra + ts;

                                                        // Each appended glyph moves the far edge along the
                                                        // reading direction, cornery for 270, cornerya for
                                                        // 90 and cornerxa for unrotated text, so the box
                                                        // ends at the last glyph of the word.
                                                        if (angle == 270)
                                                        {
                                                            cornery = glyph.GlyphCorners[2].Y;
                                                        }
                                                        else if (angle == 90)
                                                        {
                                                            cornerya = glyph.GlyphCorners[1].Y;
                                                        }
                                                        else
                                                        {
                                                            cornerxa = glyph.GlyphCorners[2].X;
                                                        }
                                                        u++;
                                                    }
                                                    else
                                                        break;
                                                }
                                                else if ((glyph.Text == "\u00A0" || glyph.Text == " " || glyph.Text == "³"))
                                                {
                                                    //detect the distance to the following word inside the run
                                                    bool breakmult = true;
                                                    // A corner-less blank between two glyphs with
                                                    // corners is measured from the left glyph's
                                                    // Corners[2].X to the right glyph's Corners[3].X. A
                                                    // gap under a fifth of the font size (2 at size 10)
                                                    // keeps the word going, and the blank itself is not
                                                    // appended, so "ab" and "cd" become "abcd". A blank
                                                    // at either end of the list, or next to a
                                                    // corner-less glyph, ends the word.
                                                    if (j > 0 && j < glyphsets.Count - 1 && glyphsets[j - 1].GlyphCorners != null && glyphsets[j + 1].GlyphCorners != null)
                                                    {
                                                        PDFTextGlyph blanksig = glyphsets[j + 1];
                                                        PDFTextGlyph blankbfr = glyphsets[j - 1];
                                                        double diffwhitespace = blanksig.GlyphCorners[3].X - blankbfr.GlyphCorners[2].X;
                                                        var fontsisetolerance = Math.Abs(fontsizefint) * 0.8;
                                                        if (diffwhitespace < Math.Abs(fontsizefint) - fontsisetolerance)
                                                        {
                                                            //is really close
                                                            breakmult = false;
                                                            // The space is consumed with the word, so u
                                                            // advances past it as for a written glyph.
                                                            u++;
                                                        }
                                                    }
                                                    if (breakmult)
                                                    {
                                                        break;
                                                    }
                                                }

                                            }
                                            valor = "";
                                            if (strPalabra != "")
                                            {
                                                string primerchar = strPalabra.Substring(0, 1);
                                                string tophprpalabra = strPalabra.TrimStart();
                                                tophprpalabra = tophprpalabra.TrimEnd();
                                                // Words of up to 5 trimmed characters are always
                                                // written. Longer ones must start with a digit or
                                                // contain a character different from the first. They
                                                // must also be at most 30 long, contain a space, or
                                                // have at least length/7 distinct characters
                                                // (integer division). So "aaaaaaa" is dropped,
                                                // "1111111" is kept, and a 40-character word without
                                                // spaces needs 5 distinct characters.
                                                if (tophprpalabra.Length <= 5 ||
                                                    (Char.IsDigit(tophprpalabra, 0) || tophprpalabra.Replace(tophprpalabra.Substring(0, 1), "") != "") &&
                                                    (tophprpalabra.Length <= 30 || tophprpalabra.IndexOf(' ') >= 0 ||
                                                    tophprpalabra.ToCharArray().Distinct().ToArray().Length >= (tophprpalabra.Length / 7)))
                                                {

                                                    strPalabra = strPalabra.Replace("\r", "");
                                                    strPalabra = strPalabra.Replace("\t", "");
                                                    // Copied because AddPalabra takes the angle by ref;
                                                    // its value selects the rotation tag written with
                                                    // the word.
                                                    double angle1 = angle;

                                                    AddPalabra(strPalabra, writer, cornerx, cornery, cornerxa, cornerya, hResolution, vResolution, ref articlenumber, ref angle1, scaleFactor, suggestedVerticalMarginPercent);




                                                }
                                            }


                                        }
                                        else
                                        {
                                            valor = valor + glyph.Text;
                                        }
                                    }

                                }

                            }
                        }
                    }

                    // ****************************************  ANNOTATIONS

                    if (pdfpage.Annotations != null)
                    {
                        for (int i = 0; i < pdfpage.Annotations.Count; i++)
                        {
                            PDFAnnotation annot = pdfpage.Annotations[i];
                            // Each annotation whose Contents differs from the empty string becomes
                            // one unrotated word boxed by its display rectangle, with ids
                            // continuing after the text words.
                            if (pdfpage.Annotations[i].Contents != "")
                            {

                                double angle1 = 0;
                                AddPalabra(pdfpage.Annotations[i].Contents, writer, annot.DisplayRectangle.Left, annot.DisplayRectangle.Top, annot.DisplayRectangle.Left + annot.DisplayRectangle.Width, annot.DisplayRectangle.Top + annot.DisplayRectangle.Height, hResolution, vResolution, ref articlenumber, ref angle1, scaleFactor, suggestedVerticalMarginPercent);

                            }

                        }

                    }


                    int nWord = 0;
                    // Caps the rectangle pass: nWord is checked before each rectangle, so at most
                    // 801 rectangles (ids 0 to 800) are written, and a path object with 800 or
                    // more items is skipped whole.
                    int maxtext = 800;
                    for (int i = 0; i < VisualObjects.Count; i++)
                    {
                        if (nWord > maxtext)
                            break;

                        switch (VisualObjects[i].Type)
                        {
                            case PDFVisualObjectType.Text:
                                PDFVisualObject textObj = VisualObjects[i] as PDFVisualObject;
                                break;

                            case PDFVisualObjectType.Path:
                            case PDFVisualObjectType.ClippingObject:
                                PDFPathVisualObject pathItem = VisualObjects[i] as PDFPathVisualObject;
                                if (pathItem != null)
                                    if (pathItem.PathItems.Count < maxtext)
                                    {
                                        // point is kept for the whole path object: the first point
                                        // that passes the canvas check becomes the anchor, and
                                        // each later point yields a rectangle from the anchor to
                                        // that point plus one unit on each axis.
                                        PDFPoint point = null;
                                        for (int j = 0; j < pathItem.PathItems.Count; j++)
                                        {
                                            PDFPathItem pathpItem = pathItem.PathItems[j];
                                            if (nWord > maxtext)
                                                break;

                                            // Only path items with at most four points are used;
                                            // items without points are skipped.
                                            if (pathpItem.Points != null && pathpItem.Points.Length <= 4)
                                                for (int k = 0; k < pathpItem.Points.Length; k++)
                                                {

                                                    if (omitOutsideCanvas)
                                                    {
                                                        // Check if all points in path item are inside the canvas
                                                        bool allInside = pathpItem.Points.All(pt => IsInsideCanvas(pt, pdfpage.Width, pdfpage.Height));
                                                        if (!allInside)
                                                        {
                                                            continue; // Skip adding this rectangle
                                                        }
                                                    }

                                                    if (nWord > maxtext)
                                                        break;
                                                    if (point == null)
                                                    { point = pathpItem.Points[k]; continue; }

                                                    // Clipping paths still set the anchor but never
                                                    // write a rectangle.
                                                    if (!pathItem.IsClippingPath)
                                                    {
                                                        double angle = 0;
                                                        AddRect(writer, point.X, point.Y, pathpItem.Points[k].X + 1, pathpItem.Points[k].Y + 1, hResolution, vResolution, ref nWord, ref angle, scaleFactor, "ocrx_rect");
                                                    }

                                                }

                                        }
                                    }
                                break;
                        }
                    }



                    writer.WriteLine("</div>");
                    writer.WriteLine("</body>");
                    writer.WriteLine("</html>");

                    writer.Close();



                }

                // Rectangles do not count here: a page that produced rectangles but no words still
                // has its .html deleted and gets the empty _NoOCR marker.
                if (articlenumber == 0)//no hay palabras
                {
                    File.Delete(file + ".html");
                    StreamWriter swvax = new StreamWriter(file + "_NoOCR.html");
                    swvax.Close();
                }

            }
        }

        /// <summary>
        /// Writes one span with the given class and the id rect_N, converting both corners to
        /// pixels and, when scaleFactor is nonzero, dividing each by it with truncation. For
        /// example, 72 points at 300 dpi is 300 px, and scaleFactor 2 gives 150.
        /// </summary>
        private static void AddRect(StreamWriter writer, double x, double y, double sx, double sy,
                                    int hResolution, int vResolution, ref int nWord, ref double angle, double scaleFactor, string type)
        {
            int posx = PdfPtToPx(x, hResolution);
            int posy = PdfPtToPx(y, vResolution);
            int sizex = PdfPtToPx(sx, hResolution);
            int sizey = PdfPtToPx(sy, vResolution);

            if (scaleFactor != 0)
            {
                posx = (int)(posx / scaleFactor);
                posy = (int)(posy / scaleFactor);
                sizex = (int)(sizex / scaleFactor);
                sizey = (int)(sizey / scaleFactor);
            }

            writer.WriteLine(@"		<span class='{0}' id='rect_{1}' title=""bbox {2} {3} {4} {5};""/>",
                type, nWord, posx, posy, sizex, sizey);
            nWord++;
        }


        /// <summary>
        /// Writes one word span with the id word_N and confidence 100, then increments the shared
        /// counter. sx and sy are the far corner, not a size, so the bbox reads x0 y0 x1 y1, as the
        /// annotation call shows by passing Left + Width and Top + Height.
        /// </summary>
        private static void AddPalabra(string strPalabra, StreamWriter writer, double x, double y, double sx, double sy,
                                              int hResolution, int vResolution, ref int nWord, ref double angle, double scaleFactor, double verticalMarginPercent)
        {

            // The text is encoded before it is placed between the span tags; the coordinates are
            // integers and are written as they are.
            strPalabra = XmlTextEncoder.Encode(strPalabra);


            // 90 appends R_RIGHTTEXT and 270 or -90 appends R_LEFTTEXT to the title, after the
            // confidence; any other angle appends nothing.
            string angle1 = "";
            if (angle == 90)
            {
                angle1 = "; R_RIGHTTEXT";
            }
            else if (angle == 270 || angle == -90)
            {
                angle1 = "; R_LEFTTEXT";
            }

            int posx = PdfPtToPx(x, hResolution);
            int posy = PdfPtToPx(y, vResolution);
            int sizex = PdfPtToPx(sx, hResolution);
            int sizey = PdfPtToPx(sy, vResolution);

            // posy grows by the given fraction of the box height, computed in pixels before
            // scaling: top 100, bottom 140 and 0.25 give a margin of 10 and a top of 110. The
            // bottom edge is left unchanged.
            if (verticalMarginPercent != 0)
            {
                int margin = (int)((sizey - posy) * verticalMarginPercent);
                posy = posy + margin;
            }

            // Division happens after rounding to pixels, and the int cast truncates, so 301 px
            // with scaleFactor 2 becomes 150.
            if (scaleFactor != 0)
            {
                posx = (int)(posx / scaleFactor);
                posy = (int)(posy / scaleFactor);
                sizex = (int)(sizex / scaleFactor);
                sizey = (int)(sizey / scaleFactor);
            }


            writer.WriteLine(@"		<span class='ocrx_word' id='word_{0}' title=""bbox {1} {2} {3} {4}; x_wconf 100{6}"">{5}</span>",
                nWord, posx, posy, sizex, sizey, strPalabra, angle1);
            nWord++;

        }

        #region управление dimension worspace

        /// <summary>
        /// Converts points (72 per inch) to pixels at the given dpi in single precision.
        /// Convert.ToInt32 rounds to nearest with ties to even: 612 points at 150 dpi give 1275,
        /// and 18 points at 10 dpi, exactly 2.5, give 2.
        /// </summary>
        private static int PdfPtToPx(double pdfpt, int resolution)
        {
            return Convert.ToInt32((float)pdfpt / 72f * resolution);
        }

        private static float PxToPdfPt(double px, int resolution)
        {
            return (float)((px / resolution) * 72f);

        }
    }
    #endregion управление dimension worspace
}
