/*
 * Reads an XML job file that names an input PDF, an output PDF and a list of objects, then draws
 * each object onto chosen pages and saves the result. Edit drives the work: it loads the XML and
 * the PDF, resolves each object's page number and coordinates, and picks a Print helper from the
 * object's type code. Each helper reads its own attributes from the same XML node and draws on the
 * page canvas or adds an annotation. Every object goes into the one document held by PDFOpen,
 * which is saved once after the loop. Outcomes are passed to Program.WriteOutXml, with status 1 on
 * errors and 0 after a successful save.
 */
using System;
using System.Linq;
using System.Xml;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Graphics;
using O2S.Components.PDF4NET.Annotations;
using System.Drawing;
using System.IO; 

namespace zaldavan
{
    /// <summary>
    /// Holds no state of its own; each Edit call builds its own reader and loads its own document.
    /// </summary>
    class PDFEdit
    {
        /// <summary>
        /// Draws one line of Helvetica text at (x, y) from the node's text and integer size
        /// attributes. A missing attribute throws NullReferenceException and a non-integer size
        /// throws FormatException; both reach the catch in Edit.
        /// </summary>
        private static void PrintText(PDFPage pdfpage, XmlNode node, int page, double x, double y)
        {
           string sText = node.Attributes["text"].Value;
           int fontsize = Convert.ToInt32(node.Attributes["size"].Value);
           PDFStandardFont font = new PDFStandardFont(PDFStandardFontFace.Helvetica, fontsize);
           PDFBrush brush = new PDFBrush();
           pdfpage.Canvas.DrawString(sText, font, brush, x, y); 

        }
        /// <summary>
        /// Lays out text inside a w-by-h box at (x, y), with alignment and rotation taken from the
        /// node. All six attributes are required, ViewBox included, even when no frame is wanted.
        /// </summary>
        private static void PrintTextBox(PDFPage pdfpage, XmlNode node, int page, double x, double y,double w , double h)
        {
           string sText = node.Attributes["text"].Value;
           int fontsize = Convert.ToInt32(node.Attributes["size"].Value);
           // The alignment attributes are integers cast straight to the library's enums, so they
           // must give the enum's numeric values, not its names.
           int alignhori = Convert.ToInt32(node.Attributes["HorizontalAlign"].Value);
           int alignvert = Convert.ToInt32(node.Attributes["VerticalAlign"].Value);
           int rotation = Convert.ToInt32(node.Attributes["Rotation"].Value); 
           int FrameBorder = Convert.ToInt32(node.Attributes["ViewBox"].Value);
           PDFStandardFont font = new PDFStandardFont(PDFStandardFontFace.Helvetica, fontsize);
           PDFBrush brush = new PDFBrush();
           PDFStringAppearanceOptions stringAppearanceOptions = new PDFStringAppearanceOptions();
           stringAppearanceOptions.Brush = brush;
           stringAppearanceOptions.Font = font;
           PDFStringLayoutOptions options = new PDFStringLayoutOptions();
           options.HorizontalAlign = (PDFStringHorizontalAlign)alignhori;
           options.VerticalAlign = (PDFStringVerticalAlign)alignvert;
           options.X = x;
           options.Y = y;
           options.Width = w;
           options.Height = h;
           options.Rotation = rotation;
            pdfpage.Canvas.DrawString(sText, stringAppearanceOptions, options);
            // A ViewBox of 1 outlines the layout box in red with a 0.5-wide pen and the same
            // rotation as the text; any other value draws no frame.
            if (FrameBorder == 1)
            {
                var pen = new PDFPen(PDFRgbColor.Red, 0.5);
                pdfpage.Canvas.DrawRectangle(pen, x, y, w, h, rotation);
            }
        }
        /// <summary>
        /// Adds a text annotation at (x, y) carrying the node's Autor, Contents and iconName
        /// values. Fontsize must also be present and must parse as an integer, because it is
        /// converted before the annotation is built.
        /// </summary>
        public static void PrintAnnotationText(PDFPage pdfpage, XmlNode node, int page, double x, double y)
        {
            string sAuthor = node.Attributes["Autor"].Value;
            string sText = node.Attributes["Contents"].Value;
            string sIcon = node.Attributes["iconName"].Value;
            int fontsize = Convert.ToInt32(node.Attributes["Fontsize"].Value); 
            PDFStandardFont font = new PDFStandardFont(PDFStandardFontFace.Helvetica, fontsize);
            PDFBrush brush = new PDFBrush();
            var anno = new PDFTextAnnotation();
            anno.Author = sAuthor;
            anno.Contents = sText;
            anno.Icon = sIcon;
            pdfpage.Annotations.Add(anno);
            anno.Location = new PDFPoint(x, y );   
        }
        /// <summary>
        /// Draws the image file named by the node's file attribute into the w-by-h box at (x, y)
        /// with the node's rotation.
        /// </summary>
        private static void PrintImage(PDFPage pdfpage, XmlNode node, int page, double x, double y, double w, double h)
        {
            string sImageFile = node.Attributes["file"].Value;
            int rotation = Convert.ToInt32(node.Attributes["Rotation"].Value);
            PDFImage img = new PDFImage(sImageFile);
            pdfpage.Canvas.DrawImage(img, x, y, w, h , rotation);

        }


        /// <summary>
        /// Draws a two-dimensional barcode at (x, y). Its size comes from the symbology's own
        /// settings, not from the node's width and height. codeType is matched case-sensitively
        /// against four exact strings, and any other value draws nothing and raises no error.
        /// </summary>
        private static void PrintBarcode2D(PDFPage pdfpage, XmlNode node, int page, double x, double y)
        {
            string sText = node.Attributes["code"].Value;
            string codetype = node.Attributes["codeType"].Value;
            if (codetype == "pdf417")
            {
                PDF417RegularBarcode barcode = new PDF417RegularBarcode();
                barcode.Data = sText;
                // PDF417 is fixed at a 10-by-10 grid of columns and rows, whatever the data
                // length.
                barcode.Columns = 10;
                barcode.Rows = 10;
                pdfpage.Canvas.DrawBarcode(barcode, x, y);
            }
            if (codetype == "microPDF417")
            {
                PDF417MicroBarcode barcode = new PDF417MicroBarcode();
                barcode.Data = sText;
                barcode.BarcodeSize = (PDF417MicroBarcodeSize)24; 
                pdfpage.Canvas.DrawBarcode(barcode, x, y);
            }
            if (codetype == "datamatrix")
            {
                PDFDataMatrixBarcode barcode = new PDFDataMatrixBarcode();
                barcode.Data = sText;
                // Data Matrix and QR both use a module width (XDimension) of 2.0, and Data Matrix
                // chooses its symbol size from the data.
                barcode.XDimension = 2.0;
                barcode.BarcodeSize = DataMatrixBarcodeSize.Auto;  
                pdfpage.Canvas.DrawBarcode(barcode, x, y);
            }

            if (codetype ==  "Qr")
            {
                PDFQrBarcode barcode = new PDFQrBarcode();
                barcode.XDimension = 2.0;
                barcode.Data = sText;
                // Byte mode lets QR encode any characters, not only digits or alphanumerics.
                barcode.CharacterSet = PDFQrBarcodeCharacterSet.Byte;
                pdfpage.Canvas.DrawBarcode(barcode, x, y);
            }
        }
        /// <summary>
        /// Draws a linear barcode at (x, y) for one of nine exact, case-sensitive codeType names,
        /// and unmatched names draw nothing. TextPos is parsed before the type is checked, so every
        /// 1D object needs it. Its integer value is cast to PDFBarcodeTextPosition to place the
        /// human-readable text.
        /// </summary>
        private static void PrintBarcode1D(PDFPage pdfpage, XmlNode node, int page, double x, double y)
        {
            string sText = node.Attributes["code"].Value;
            string codetype = node.Attributes["codeType"].Value;
            int textpos = Convert.ToInt32(node.Attributes["TextPos"].Value);
            // Each branch differs only in the barcode class, so a new symbology is another branch
            // with the same three steps.
            if (codetype == "Code25")
            {
                PDFCode25Barcode barcode = new PDFCode25Barcode();
                barcode.Data = sText;
                barcode.BarcodeTextPosition = (PDFBarcodeTextPosition)textpos ;
                pdfpage.Canvas.DrawBarcode(barcode, x, y);
            }
            if (codetype == "Code25Interleaved")
            {
                PDFCode25InterleavedBarcode barcode = new PDFCode25InterleavedBarcode();
                barcode.Data = sText;
                barcode.BarcodeTextPosition = (PDFBarcodeTextPosition)textpos;
                pdfpage.Canvas.DrawBarcode(barcode, x, y);
            }
            if (codetype == "Code39")
            {
                PDFCode39Barcode barcode = new PDFCode39Barcode();
                barcode.Data = sText;
                barcode.BarcodeTextPosition = (PDFBarcodeTextPosition)textpos;
                pdfpage.Canvas.DrawBarcode(barcode, x, y);
            }
            if (codetype == "Code39Extended")
            {
                PDFCode39ExtendedBarcode barcode = new PDFCode39ExtendedBarcode();
                barcode.Data = sText;
                barcode.BarcodeTextPosition = (PDFBarcodeTextPosition)textpos;
                pdfpage.Canvas.DrawBarcode(barcode, x, y);
            }
            if (codetype ==  "Code93")
            {
                PDFCode93Barcode barcode = new PDFCode93Barcode();
                barcode.Data = sText;
                barcode.BarcodeTextPosition = (PDFBarcodeTextPosition)textpos;
                pdfpage.Canvas.DrawBarcode(barcode, x, y);
            }
            if (codetype == "Code93Extended")
            {
                PDFCode93ExtendedBarcode barcode = new PDFCode93ExtendedBarcode();
                barcode.Data = sText;
                barcode.BarcodeTextPosition = (PDFBarcodeTextPosition)textpos;
                pdfpage.Canvas.DrawBarcode(barcode, x, y);
            }
            if (codetype == "Code128A")
            {
                PDFCode128ABarcode barcode = new PDFCode128ABarcode();
                barcode.Data = sText;
                barcode.BarcodeTextPosition = (PDFBarcodeTextPosition)textpos;
                pdfpage.Canvas.DrawBarcode(barcode, x, y);
            }
            if (codetype == "Code128B")
            {
                PDFCode128BBarcode barcode = new PDFCode128BBarcode();
                barcode.Data = sText;
                barcode.BarcodeTextPosition = (PDFBarcodeTextPosition)textpos;
                pdfpage.Canvas.DrawBarcode(barcode, x, y);
            }
            if (codetype == "Code128C")
            {
                PDFCode128CBarcode barcode = new PDFCode128CBarcode();
                barcode.Data = sText;
                barcode.BarcodeTextPosition = (PDFBarcodeTextPosition)textpos; 
                pdfpage.Canvas.DrawBarcode(barcode, x, y);
            }

        }
        /// <summary>
        /// Runs one edit job. It returns false only when the job XML does not exist, lacks an input
        /// or output file name, or the PDF fails to load. Every other outcome returns true with its
        /// status written to outxml, including invalid page numbers, bad coordinates and exceptions
        /// while drawing or saving. A missing inxml returns false without writing anything to
        /// outxml.
        /// </summary>
        public bool Edit( string inxml, string outxml)
        {
            if (!File.Exists(inxml))
            {
                return false;
            }
            XmlTextReader xmlReader = null;
            XmlDocument doc = null;
            xmlReader = new XmlTextReader(inxml);
            // With no resolver, external DTDs and entities referenced by the job file are not
            // fetched.
            xmlReader.XmlResolver = null;
            doc = new XmlDocument();
            // Dropping whitespace nodes keeps indentation out of Objs.ChildNodes. Whitespace text
            // nodes have no attributes and would throw when the loop reads type.
            xmlReader.WhitespaceHandling = WhitespaceHandling.None;
            doc.Load(xmlReader);

            // inputfilename must be a direct child of chronoeditpdf, while the double slash below
            // matches outputfilename at any depth under it.
            XmlNode inputfilename = doc.SelectSingleNode("//chronoeditpdf/inputfilename"); 
            if (inputfilename == null)
            {               
                Program.WriteOutXml(1, outxml, string.Format("xml error {0}", inxml));
              
                // Every exit path closes the reader by hand, so any new return has to do the same.
                xmlReader.Close();
                return false;
            }
            string inpdf = inputfilename.InnerText;
            XmlNode outputfilename = doc.SelectSingleNode("//chronoeditpdf//outputfilename");    
            if (outputfilename == null)
            {
                Program.WriteOutXml(1, outxml, string.Format("xml error {0}", inxml));
                xmlReader.Close();
                return false;
            }
            string outpdf = outputfilename.InnerText;
            // If Objs is absent this is null, and the foreach below throws inside the try, which
            // reports it as an exception saving the edited pdf.
            XmlNode xmlnodeObjs = doc.SelectSingleNode("//chronoeditpdf/Objs");         
            string sError = "";

            PDFOpen pdf = new PDFOpen();  
            // When loading fails, the text the loader put in sError becomes the status message and
            // is also echoed to the console.
            if (!pdf.LoadPDFFixedDocument(inpdf, "", ref sError))
            {
                Program.WriteOutXml(1, outxml, sError);
              
                System.Console.WriteLine(sError);
                xmlReader.Close();
                return false ;  
            }
            try
            {// Edit contents 
                foreach (XmlNode node in xmlnodeObjs.ChildNodes)
                {//node type page pos ,sizes
                    
                    string type;
                    string pages = "1";
                    string pos_x = "-200";
                    string pos_y = "-100";
                    string w = "100";
                    string h = "50";
                   
                    // Every object node must carry type, pages and all four position attributes. A
                    // missing one throws NullReferenceException into the outer catch.
                    type = node.Attributes["type"].Value;
                    pages = node.Attributes["pages"].Value;  
                    pos_x = node.Attributes["Pos_x"].Value;
                    pos_y = node.Attributes["Pos_y"].Value;
                    w = node.Attributes["Pos_width"].Value;
                    h = node.Attributes["Pos_height"].Value;
                    // The pages value is read twice: multi keeps the raw number to choose between
                    // all pages (0) and a single page, while ipage becomes a zero-based index.
                    int multi = Convert.ToInt32(pages);
                    int ipage = Convert.ToInt32(pages);
                    // A negative value counts back from the end. With 5 pages, -1 gives index 4
                    // (the last page) and -5 gives index 0; -6 or lower is rejected.
                    if (ipage < 0)
                    {
                        ipage = ipage * -1;
                        if (pdf.m_PdfFixedDoc.Pages.Count() >= ipage)
                        {
                            ipage = pdf.m_PdfFixedDoc.Pages.Count() - ipage;
                        }
                        else
                        {
                            Program.WriteOutXml(1, outxml, "Invalid page position: " + pages );

                            xmlReader.Close();
                            return true;
                        }
                    }
                    else if (ipage <= pdf.m_PdfFixedDoc.Pages.Count() && ipage > 0)
                    {
                        // Positive values are one-based, so 1 through the page count become
                        // indexes 0 through count-1.
                        ipage--;  
                    }
                    else if (ipage == 0)
                    {
                        
                    }
                    else
                    {
                        // A value above the page count stops the whole job with status 1 and
                        // returns true. Objects already drawn are lost, because Save is never
                        // reached.
                        Program.WriteOutXml(1, outxml, "Invalid page position: " + pages );
                        xmlReader.Close();
                        return true;
                    }
                    int pages2 = ipage ; 
                    // A pages value of 0 starts at the first page and the loop below visits every
                    // page; any other value edits only the resolved page, once.
                    if (multi == 0)
                    {
                     pages2 = 0;  
                    }
                    else
                    {
                        pages2 = ipage;  
                    }
                    do
                    {
                        PDFPage page = pdf.m_PdfFixedDoc.Pages[pages2];
                       
                        double x = 0.0;
                        double y = 0.0;
                        double width = 100;
                        double height = 100;
                        try
                        {
                            x = Convert.ToDouble(pos_x);
                            y = Convert.ToDouble(pos_y);
                            width = Convert.ToDouble(w);
                            height = Convert.ToDouble(h); 

                  
                        }
                        catch(Exception exx)
                        {
                            Console.WriteLine("Invalid coordinates"+exx.Message);
                            Program.WriteOutXml(1, outxml, "Invalid coordinates: " + exx.Message);
                            xmlReader.Close();
                            return true;
                        }
                            // Negative coordinates are measured back from the page's width or
                            // height, truncated to whole units. On a page 595.3 wide, x = -200
                            // becomes 595 - 200 = 395. With pages = 0 this runs per page, so pages
                            // of different sizes each get their own offset.
                            if (x < 0)
                            {
                                x = (int)page.Width - (x * -1);
                            }
                            if (y < 0)
                            {
                                y = (int)page.Height - (y * -1);
                            }
                            // Type codes pick the helper: 5000 text, 5001 image, 5002 1D barcode,
                            // 5003 text box, 5004 2D barcode, 5005 annotation. Any other type is
                            // skipped without an error. Only the image and the text box receive
                            // width and height.
                            if (type == "5001")
                            {
                                PrintImage(page, node, pages2, x, y, width, height);
                               
                            }
                            else if (type == "5000")
                            {
                                PrintText(page, node, pages2, x, y);
                                
                            }
                            else if (type == "5003")
                            {
                                PrintTextBox(page, node, pages2, x, y, width, height);
                                
                            }

                            else if (type == "5002")
                            {
                                PrintBarcode1D(page, node, pages2, x, y);
                                
                            }
                            else if (type == "5004")
                            {
                                PrintBarcode2D(page, node, pages2, x, y);
                               
                            }
                            else if (type == "5005")
                            {
                                PrintAnnotationText(page, node, pages2, x, y);
                                
                            }
                        
                        // In all-pages mode the index moves on and the loop stops after the last
                        // page; in single-page mode one pass ends it.
                        if (multi == 0)
                        {
                            pages2++;
                            if (pages2 >= pdf.m_PdfFixedDoc.Pages.Count())
                                break;
                        }
                       else
                        {
                            break;  
                        }

                    } while (pages2 < pdf.m_PdfFixedDoc.Pages.Count());
                    
                }
                // The document is saved once, after every object has been applied. Status 0 is
                // written only if Save returns; any exception before that goes to the catch below
                // with status 1.
                pdf.m_PdfFixedDoc.Save(outpdf);
                

                    Program.WriteOutXml(0, outxml, "");
  

            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception saving"+ex.Message);
                Program.WriteOutXml(1, outxml, string.Format("Exception saving edited pdf {0}", ex.Message));
            }
            
            xmlReader.Close();
            return true;

        }
    }
}
