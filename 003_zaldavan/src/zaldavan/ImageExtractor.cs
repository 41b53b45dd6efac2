/*
 * Classifies PDF documents as scanned images and extracts page images to numbered files.
 * CheckIsPdf, CheckHasText and CheckIsPdfImage each open the document through PDFOpen and report
 * through return codes and ref parameters. CheckIsPdfImage walks the pages and calls
 * HasImagesFillingCanvas on each, then rejects the document on annotations, visible text, shading,
 * stroked or filled paths, or text fields. ExtractImages loads the document as both a fixed
 * document and a file, writes an info XML, then loops over pages (all of them, or a list) and
 * saves each image through ImageUtils, optionally with single-page PDFs and OCR text.
 */
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Annotations;
using O2S.Components.PDF4NET.Content;
using O2S.Components.PDF4NET.Content.Objects;
using O2S.Components.PDF4NET.Forms;
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;

namespace zaldavan
{
    /// <summary>
    /// Holds no fields, so every method works only on the document it opens or the page it is
    /// given.
    /// </summary>
    class ImageExtractor
    {
        /// <summary>
        /// Tests whether any non-mask image on the page, once scaled to the page width, matches the
        /// page height. For example, a 2550x3300 pixel image on a 612x792 page gives a scale of
        /// 0.24 and a height of 792, so the difference is 0 and the page fills. The ref flags are
        /// only ever set to true, never reset, so values the caller passed in carry through.
        /// </summary>
        public bool HasImagesFillingCanvas(PDFPage page, PDFContentExtractor ce, ref bool Singleimagefitcanvas, ref int SingleImageResolution, ref bool HasText, ref int totalimages)
        {
            int canvasWidth = (int)page.Width;
            int canvasHeight = (int)page.Height;
            bool fillsCanvas = false;
            try
            {


                PDFVisualImageCollection images = ce.ExtractImages(true);
                // totalimages is set before the loop and counts every extracted image, image masks
                // included.
                totalimages = images.Count;

                for (int i = 0; i < images.Count; i++)
                {


                    PDFVisualImage image = images[i];
                    if (image.IsImageMask) continue;
                    Image Img = image.GetBitmap();
                    // The rotation is changed on the page object itself, so the caller's page
                    // keeps rotation 0 after this call.
                    if (page.Rotation != 0)
                    {
                        page.Rotation = 0;
                      
                    }

                    // Image width is in pixels and page width in page units, so the ratio maps the
                    // bitmap onto the page width before the heights are compared.
                    double ScaleFactor = (double)page.Width / Img.Width;
                    double newHeight = Img.Height * ScaleFactor;
                    double diffheightOfImageCanvas = Math.Abs(page.Height - newHeight);

                    // The tolerance is 1% of the page height. For example, on a 792-point page it
                    // is (int)7.92 = 7, so the scaled image height must lie within 7 points of the
                    // page height.
                    int onePercentHeight = (int)(page.Height * 1.0 / 100);
                    if (diffheightOfImageCanvas <= onePercentHeight)
                    {

                        // The page's visual objects are read once for each matching image. The
                        // text flags and this image's horizontal DPI are recorded only when there
                        // is more than one object and one of them is text.
                        PDFVisualObjectCollection objects = ce.ExtractVisualObjects(true, true);
                        if(objects.Count > 1)
                        {
                            for(int j = 0; j < objects.Count; j++)
                            {
                                if(objects[j].Type != PDFVisualObjectType.Image)
                                    if(objects[j].Type == PDFVisualObjectType.Text)
                                    {
                                        Singleimagefitcanvas = true;
                                        SingleImageResolution = (int)image.DpiX;
                                        HasText = true;

                                        
                                    }
                            }
                        }
                        // A single matching image is enough, and once true the result stays true
                        // for the remaining images.
                        fillsCanvas = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while extracting or decoding counts as not filling. totalimages may
                // already hold the image count at that point.
                Console.WriteLine("Is not a image {0}", ex.Message);
                return false;
            }
            return fillsCanvas;
        }
        /// <summary>
        /// Returns -1 when the file is missing or fails to load and 1 otherwise, with no separate
        /// code for lastErrorCode 3, unlike the other checks.
        /// </summary>
        public int CheckIsPdf(String infile , String password)
        {
            if (!File.Exists(infile))
            {
                return -1;
            }
            string lasterror = "";
            PDFOpen pdfOpen = new PDFOpen();
            if (!pdfOpen.LoadPDFFixedDocument(infile, password, ref lasterror))
            {

                Console.WriteLine(lasterror);


                return -1;
            }
            return 1;
        }


        /// <summary>
        /// Returns 1 if any page has text runs and 0 otherwise, or -1 or -2 when the open fails.
        /// numWords counts text runs rather than words.
        /// </summary>
        public int CheckHasText(String infile,String password,ref bool Singleimagefitcanvas,ref int SingleImageResolution,ref bool HasText,ref int numPages,ref int numWords)
        {

            
            string lasterror = "";
            PDFOpen pdfOpen = new PDFOpen();
            if (!pdfOpen.LoadPDFFixedDocument(infile,password,ref lasterror))
            {


                Console.WriteLine(lasterror);
                // An open failure with lastErrorCode 3 gives -2. Every other failure gives -1.
                if (pdfOpen.lastErrorCode==3)
                {
                    return -2;
                }
                return -1;
            }

            int HasTextInt = 0;

            // numPages and numWords are written only after a successful open. HasText is only ever
            // set to true.
            numPages = pdfOpen.m_PdfFixedDoc.Pages.Count;
            numWords = 0;

            for (int i = 0; i < pdfOpen.m_PdfFixedDoc.Pages.Count; i++)
            {
                


                // Every page is scanned with no early exit, so numWords is a sum over all pages.
                // Runs of 3, 0 and 5 on three pages give 8.
                PDFContentExtractor CE = new PDFContentExtractor(pdfOpen.m_PdfFixedDoc.Pages[i]);
                PDFTextRunCollection textRuns = CE.ExtractTextRuns();
                if (textRuns.Count > 0)
                {
                    HasTextInt = 1;
                    numWords = numWords + textRuns.Count;
                    HasText = true;
                }

            }

           
            return HasTextInt;

        }
        /// <summary>
        /// Returns 1 only when every page it scans holds exactly one image filling the canvas, with
        /// no visible text and no other disqualifier. Otherwise it returns 0. An open failure gives
        /// -2 when lastErrorCode is 3 (lasterror untouched), or -1 with lasterror set. Every
        /// rejection jumps to NextPdfFile with HasImage at 0.
        /// </summary>
        public int CheckIsPdfImage(String infile, String password , ref string lasterror,ref bool Singleimagefitcanvas, ref int SingleImageResolution, ref bool HasText, ref PDFDocumentInformation DocumentInformation,ref int numpages, ref bool isMRCcompression)
        {


            string stacktraceclass = GetType().Name;
            string stacktracemethod = System.Reflection.MethodBase.GetCurrentMethod().Name;

            CreateLogFiles.LogFile log = new CreateLogFiles.LogFile("zaldavan.exe", stacktraceclass, stacktracemethod);

            string openerror = "";
            PDFOpen pdfOpen = new PDFOpen();
            if (!pdfOpen.LoadPDFFixedDocument(infile, password, ref openerror))
            {
                

                Console.WriteLine(openerror);

                if (pdfOpen.lastErrorCode == 3)
                {

                    return -2;
                }

                lasterror = openerror;
                return -1;
            }
            // Document information is handed back before any check, so the caller receives it even
            // when the result is 0 or the scan stops early.
            DocumentInformation = pdfOpen.m_PdfFixedDoc.DocumentInformation;

            int HasImage = 0;

         
            try
            {
                //Fist check for anotations
                numpages = pdfOpen.m_PdfFixedDoc.Pages.Count;
                for (int i = 0; i < pdfOpen.m_PdfFixedDoc.Pages.Count; i++)
                {

                    PDFPage page = pdfOpen.m_PdfFixedDoc.Pages[i];
                    if(page.Annotations != null)
                    {
                        for (int j = 0; j < page.Annotations.Count; j++)
                        {


                            PDFAnnotation CurAnotation = page.Annotations[j];
                            // The comparison is also true when Contents is null, so an annotation
                            // without contents ends the check as well.
                            if (CurAnotation.Contents != "") // has text anotation text is not reliable
                            {
                                HasImage = 0;
                                goto NextPdfFile; // next pdf
                            }
                            if (CurAnotation.Type == PDFAnnotationType.Polygon) // has text anotation text is not reliable
                            {
                                HasImage = 0;
                                goto NextPdfFile; // next pdf
                            }


                        }
                    }
                }


            }
            catch (Exception ex )
            {
                // A failure in the annotation pass is only logged, and the page scan below still
                // runs.
                Console.WriteLine("Error checking anotations: {0} -  {1}", infile, ex.Message);

            }


            //skip documents created by omnipage
            if (pdfOpen.m_PdfFixedDoc.DocumentInformation != null)
            {
                // Documents whose Creator contains this marker return 0 without any page being
                // scanned.
                if (pdfOpen.m_PdfFixedDoc.DocumentInformation.Creator.IndexOf("OmniPage CSDK") > -1)
                {
                    goto NextPdfFile;
                }
            }
            
                
            for (int i = 0; i < pdfOpen.m_PdfFixedDoc.Pages.Count; i++)
            {

                // Documents with more than 13 pages are sampled: pages 0 to 9, then the last
                // three. With 20 pages, i jumps from 10 to 17 and scans 17, 18 and 19. With 14
                // pages it scans 11 to 13, so index 10 is skipped.
                if(i == 10 && pdfOpen.m_PdfFixedDoc.Pages.Count > 13)
                {
                    i = pdfOpen.m_PdfFixedDoc.Pages.Count - 3;
                }

                PDFPage page = pdfOpen.m_PdfFixedDoc.Pages[i];
                PDFContentExtractor CE = new PDFContentExtractor(page);

                int totalimages = 0; // Inicialize here, to prevent previus values to propagate
                bool fillsCanvas = HasImagesFillingCanvas(page, CE, ref Singleimagefitcanvas, ref SingleImageResolution, ref HasText, ref totalimages);

                // A filling image among several images flags MRC compression. The page then fails
                // the single-image test, so the result still becomes 0.
                if (fillsCanvas && totalimages > 1)
                {
                    isMRCcompression = true;
                }



                if (fillsCanvas && totalimages == 1)
                {

                    HasImage = 1;

                    // Text runs are split by whether TextExtractorUtils reports them as
                    // transparent. Only invisible text, such as a hidden layer, keeps the page an
                    // image page, and one visible run rejects it.
                    PDFTextRunCollection textRuns = CE.ExtractTextRuns();
                    int textRendermodeVisible = 0;
                    if(textRuns.Count > 0)
                    {
                        TextExtractorUtils tu = new TextExtractorUtils();

                        int textRendermodeInVisible = 0;
                        for (int t = 0; t < textRuns.Count; t ++)
                        {
                            if (tu.IsTransparent(textRuns[t]))
                            {
                                textRendermodeInVisible++;
                            }
                            else
                            {
                                textRendermodeVisible++;

                            }
                        }
                        if (textRendermodeVisible > 0)
                        {
                            HasImage = 0;
                            goto NextPdfFile;
                        }
                        
                    }
                }
                else
                {
                    
                    // The first page that is not a single canvas-filling image ends the scan with
                    // 0. Breaking out has the same effect as the jump, since the loop is the last
                    // step.
                    HasImage = 0;

                    break;
                }
                // With more than one visual object, any text object, shading pattern, or path with
                // a pen or brush whose bounds start at top and left zero or more rejects the
                // document.
                PDFVisualObjectCollection objects = CE.ExtractVisualObjects(true, true);
                if (objects.Count > 1)
                {

                    for (int j = 0; j < objects.Count; j++)
                    {
                        if (objects[j].Type != PDFVisualObjectType.Image)
                            if (objects[j].Type == PDFVisualObjectType.Text)
                            {

                                HasImage = 0;
                                goto NextPdfFile; // next pdf
                            }
                        if (objects[j].Type == PDFVisualObjectType.ShadingPattern)
                        {

                            HasImage = 0;
                            goto NextPdfFile; // next pdf
                        }
                        //if there are any shapes at position top lefto 0 , 0 or above means it is an overlayed text
                        if(objects[j].Type == PDFVisualObjectType.Path)
                        {

                            PDFPathVisualObject pathobj = objects[j] as PDFPathVisualObject;
                            if (pathobj != null)
                            {
                                if(pathobj.DisplayBounds != null)
                                {
                                    if((pathobj.Pen != null) ||(pathobj.Brush != null))
                                    {

                                        if (pathobj.DisplayBounds.Top >= 0 && pathobj.DisplayBounds.Left >= 0)
                                        {
                                            HasImage = 0;
                                            goto NextPdfFile; // next pdf

                                        }
                                    }
                                }
                            }

                        }
                    }
                }

                // has text fields
                if(HasImage == 1)
                {
                    // Only pages that have passed every earlier test reach this point. A text form
                    // field on them still gives 0.
                    for (int t = 0; t < page.Fields.Count; t++)
                    {
                        if (page.Fields[t].Type == PDFFieldType.TextField)
                        {
                            HasImage = 0;
                            goto NextPdfFile; // next pdf
                        }
                    }

                }

            }
            // All rejection paths meet here and return HasImage, which is 1 only if every scanned
            // page passed.
            NextPdfFile:

            return HasImage;
        }

        /// <summary>
        /// Returns false after writing the out XML when opening fails, and true otherwise. Each
        /// pass of the loop handles one page and stops when a stop file appears, when the page list
        /// runs out, or after the last page in sequential mode.
        /// </summary>
        public bool ExtractImages(string inPdfFile, string outFiles, int extractText,string outxml ,string PagesToExtract , bool bExtractOriginalPages ,int minCharacters , int maxFont , string password , int MaxResolution ,int MaxResolutionResizeTo , int resizeimagesbiggerthan_width ,int resizeimagesbiggerthan_newwidth ,bool omitTextOutsideCanvas ,bool omitTransparent , bool omitHidden )
        {


            string lasterror = "";
            PDFOpen pdfOpen = new PDFOpen();
            // Both loads must succeed. The second supplies m_PdfFile, from which single pages are
            // copied into their own PDFs below.
            if (!pdfOpen.LoadPDFFixedDocument(inPdfFile, password, ref lasterror) || !pdfOpen.LoadPDFFile(inPdfFile, password, ref lasterror))
            {

                if (pdfOpen.lastErrorCode == 3)
                {
                    // Error code 3 is written as -2. Any other open failure is written as 1.
                    Program.WriteOutXml(-2, outxml, lasterror, null, null);
                }
                else
                {

                    Program.WriteOutXml(1, outxml, lasterror, null, null);
                }
                Console.WriteLine(lasterror);

                return false;
            }



            PdfInfo pdfinfo = new PdfInfo();
            pdfinfo.FillPdfInfo(pdfOpen, outxml + @".info.xml");
            // Page numbers come back as strings and are 1-based. The list head "3" becomes page
            // index 2 below.
            StringCollection pagestoExtractCol = PagesToExtractAnalizer2.GetPages(PagesToExtract, pdfOpen.m_PdfFixedDoc.Pages.Count);
            int pageNumber = 0; 
            int numberOfImages = 0;
            while (true)
            {
                // A file named outFiles plus ".end" acts as a stop signal. It is checked before
                // each page and deleted when found.
                if (File.Exists(outFiles + ".end"))
                {
                    File.Delete(outFiles + ".end");
                    break;
                }
                // With an empty PagesToExtract, pages run in order from 0. Otherwise pageNumber is
                // replaced by the next listed page on every pass.
                if(PagesToExtract != "")
                {
                    if(pagestoExtractCol.Count > 0)
                    {
                        pageNumber = int.Parse(pagestoExtractCol[0]) -1;
                        pagestoExtractCol.RemoveAt(0);
                    }
                    else
                    {
                        break;
                    }
                }
                PDFPage page = pdfOpen.m_PdfFixedDoc.Pages[pageNumber];
                string ImageFileName = "";
                // The original rotation is kept before the page is reset to 0. It is passed to
                // SaveExtractedImage and restored on the single-page PDF.
                int pageRotation = page.Rotation;
                if (pageRotation != 0)
                {
                    page.Rotation = 0;
                }
                PDFContentExtractor ce = new PDFContentExtractor(page);
                PDFVisualImageCollection images = null;

                PDFVisualObjectCollection visualObjects =  ce.ExtractVisualObjects(true);
                int nrImages = 0;
                try
                {
                    // We take the visual object image ok, and extra false positive from ce.ExtractImages(true), extracts false positives from a page with a single image as background
                    if (visualObjects != null && visualObjects.Count > 0)
                    {

                        for (int i = 0; i < visualObjects.Count; i++)
                        {

                            if (visualObjects[i].Type == PDFVisualObjectType.Image)
                            {
                                PDFImageVisualObject image = (PDFImageVisualObject)visualObjects[i];

                                // images lying outside the page are not counted
                                if (image.DisplayBounds.Top + image.DisplayBounds.Height <= 2 || image.DisplayBounds.Left + image.DisplayBounds.Width <= 2)
                                {
                                    continue;
                                }

                                nrImages++;
                            }
                        }
                    }
                    // The raw image list is used only when no visual image object passed the
                    // bounds test.
                    if (nrImages == 0)
                    {
                        images = ce.ExtractImages(true);
                        nrImages = images.Count;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error extracting objects: " + pageNumber.ToString() + " " + inPdfFile + " " + ex.Message);
                    // A page that fails extraction is skipped. In list mode the next listed page
                    // replaces this increment at the top of the loop, and the list alone ends it.
                    pageNumber++;
                    if (PagesToExtract == "" && pageNumber >= pdfOpen.m_PdfFixedDoc.Pages.Count)
                    {
                        break;
                    }
                    continue;
                }
               

                // With 3 images saved so far, 12 pages, page index 4 and image 0, the suffix is
                // "_00003_00012.00040000". numberOfImages keeps counting across all pages of the
                // run.
                ImageFileName = outFiles + string.Format("_{0:00000}_{1:00000}.{2:0000}{3:0000}", numberOfImages, pdfOpen.m_PdfFixedDoc.Pages.Count, pageNumber, 0);
                // A page with exactly one image is also saved as a one-page PDF. The name ends in
                // _1 when the page has text runs and _0 otherwise.
                if (bExtractOriginalPages && nrImages == 1)
                {
                    int hasText = 0;
                    if (ce.ExtractTextRuns().Count > 0) { hasText = 1; }
                    PDFFixedDocument doc = new PDFFixedDocument();
                    PDFPage fpage = pdfOpen.m_PdfFile.ExtractPage(pageNumber);
                    fpage.Rotation = pageRotation;
                    doc.Pages.Add(fpage);
                    
                    string fileName = string.Format("{0}_{1}.pdf", ImageFileName, hasText);
                    doc.Save(fileName);

                }

                // These 200 defaults are filled in by SaveExtractedImage and then passed to the
                // OCR text extraction.
                int pageWidth = 200;
                int pageHeight = 200;
                // The raw image list is set only as the fallback, and then its images are saved.
                if (images == null && visualObjects != null && visualObjects.Count > 0)
                {
                    // imcount numbers only the saved images for the file name, while the loop
                    // index i goes to SaveExtractedImage.
                    int imcount = 0;
                    for (int i = 0; i < visualObjects.Count; i++)
                    {

                        if (visualObjects[i].Type == PDFVisualObjectType.Image)
                        {
                            pageWidth = 200;
                            pageHeight = 200;
                            try
                            {
                                PDFImageVisualObject image = (PDFImageVisualObject)visualObjects[i];
                                // This is the same bounds test used for counting, so the saved
                                // images match nrImages.
                                if (image.DisplayBounds.Top + image.DisplayBounds.Height > 2 && image.DisplayBounds.Left + image.DisplayBounds.Width > 2)
                                {
                                    Image Img = image.Image.GetBitmap();



                                    ImageFileName = outFiles + string.Format("_{0:00000}_{1:00000}.{2:0000}{3:0000}", numberOfImages, pdfOpen.m_PdfFixedDoc.Pages.Count, pageNumber, imcount);
                                    if (File.Exists(ImageFileName))
                                    {

                                        File.Delete(ImageFileName);
                                    }
                                    imcount++;
                                    // An image whose M22 is within 1 of the negated YScale is
                                    // flipped vertically, and one whose M11 is within 1 of the
                                    // negated XScale is flipped horizontally. Both flips can apply
                                    // to the same image.
                                    if (Math.Abs(image.CTM.M22 - image.CTM.YScale * -1) < 1)
                                    {

                                        Img.RotateFlip(RotateFlipType.Rotate180FlipX);
                                    }
                                    if (Math.Abs(image.CTM.M11 - image.CTM.XScale * -1) < 1)
                                    {
                                        Img.RotateFlip(RotateFlipType.RotateNoneFlipX);
                                    }

                                    ImageUtils imeUt = new ImageUtils();
                                    imeUt.SaveExtractedImage(page, Img, pageRotation, ref pageWidth, ref pageHeight, nrImages, pageNumber, i, ImageFileName, MaxResolution, MaxResolutionResizeTo, resizeimagesbiggerthan_width, resizeimagesbiggerthan_newwidth);

                                    numberOfImages++;
                                    Img.Dispose();
                                    // In this branch, an empty _NoOCR.html marker is written for
                                    // every image on a multi-image page, whatever extractText is.
                                    if (nrImages > 1)
                                    {
                                        StreamWriter streamWriter = new StreamWriter(ImageFileName + "_NoOCR.html");
                                        streamWriter.Close();
                                        streamWriter.Dispose();
                                    }
                                }
                            }
                            catch (Exception EX)
                            {
                                // A failing image is logged and skipped without being counted, and
                                // the rest of the page continues.
                                System.Console.WriteLine("Exception: page {0}  image {1} - {2}", pageNumber, i, EX.Message);
                            }
                        }
                    }

                }
                else if (images != null && images.Count > 0)
                {
                    // Every image in the raw list is saved with no bounds filter, and the file
                    // name is indexed by j.
                    for (int j = 0; j < images.Count; j++)
                    {
                        Image Img = images[j].GetBitmap();



                        ImageFileName = outFiles + string.Format("_{0:00000}_{1:00000}.{2:0000}{3:0000}", numberOfImages, pdfOpen.m_PdfFixedDoc.Pages.Count, pageNumber, j);
                        if (File.Exists(ImageFileName))
                        {

                            File.Delete(ImageFileName);
                        }

                        ImageUtils imeUt = new ImageUtils();

                        imeUt.SaveExtractedImage(page, Img, pageRotation, ref pageWidth, ref pageHeight, nrImages, pageNumber, j, ImageFileName, MaxResolution, MaxResolutionResizeTo, resizeimagesbiggerthan_width, resizeimagesbiggerthan_newwidth);
                        numberOfImages++;
                        // Here the _NoOCR.html marker needs extractText equal to 1 as well as more
                        // than one image.
                        if (nrImages > 1 && extractText == 1)
                        {

                            StreamWriter streamWriter = new StreamWriter(ImageFileName + "_NoOCR.html");
                            streamWriter.Close();
                            streamWriter.Dispose();
                        }
                    }
                }
                // OCR text is extracted only for single-image pages, using the last image file
                // name and the page size that SaveExtractedImage returned.
                if (nrImages == 1 && extractText == 1)
                {
                    zaldavan.TextExtractor textextractor = new zaldavan.TextExtractor();
                    textextractor.ExtractOCR(inPdfFile, page, ImageFileName, pageWidth, pageHeight, minCharacters, maxFont, 0, omitTextOutsideCanvas, omitTransparent, omitHidden);
                }


                // In list mode this increment is replaced by the next listed page at the top of
                // the loop.
                pageNumber++;
                if (PagesToExtract == "" && pageNumber >= pdfOpen.m_PdfFixedDoc.Pages.Count)
                {
                    break;
                }
            }
            return true;
        }
    }
}
