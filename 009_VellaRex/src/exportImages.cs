/*
 * Turns PDF documents into page lists, XML reports and saved images, using the PDF4NET and
 * PDFRender4NET libraries. PDFOpen and PDFOpenRender load a file by trying each password candidate
 * in turn, then fall back to a temporary copy; the loaded objects stay in public fields that later
 * code reads. PdfInfo.FillPdfInfo takes a PDFOpen whose fixed document is already loaded and
 * writes its metadata, XMP properties, signatures, filled text boxes, annotations and page sizes
 * to an XML file. PagesToExtractAnalizer2.GetPages expands a page-selection string against a page
 * count. ImageUtils rotates an image taken from a page, sets its resolution and saves it as CCITT
 * Group 4 TIFF or as JPEG.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using O2S.Components.PDF4NET;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Interop;
using System.Collections.Generic;
using System.Text.RegularExpressions;
/// <summary>
/// Util for information and create preview
/// </summary>
class PagesToExtractAnalizer2
{
       /// <summary>
       /// Expand a page list like 1,3-5,7- into single page numbers;
       /// -N means the N-th page counted from the end of the document
       /// </summary>
       /// <param name="PagesToExtract"></param>
       /// <param name="numPdfPages"></param>
       /// <returns></returns>
       public static StringCollection  GetPages(string PagesToExtract, int numPdfPages)
       {

        
                    // The result holds page numbers as strings, in the order they are found;
                    // duplicates from overlapping entries are kept, so "2,1-3" gives 2,1,2,3.
                    StringCollection c = new StringCollection();
                   
                    // An empty selection returns an empty collection, not every page.
                    if (PagesToExtract != "")
                    {
                        //split with "," in case more than one pages
                        //sepparated by ","
                        string[] strpages = PagesToExtract.Split(new char[] { ',' });

                        // Each comma entry is one of a single page, "a-b", "a-" or "-N". Example
                        // with 10 pages: "1,3-5,-2" yields 1,3,4,5,9.
                        for (int i = 0; i < strpages.Length; i++)
                        {
                            //if it's a range of pages, splitt
                            //with "-"
                            if (strpages[i].IndexOf("-") > -1)
                            {
                                string[] strpages2 = strpages[i].Split(new char[] { '-' });
                                // A List copy is taken so the open-ended case can drop its empty
                                // second part while strpages2 keeps the original split.
                                List<String> pages = new List<String>(strpages2);
                               
                                //if the first element in the range does not exists
                                //count the page from the end of the document
                                if (pages[0]=="")
                                {
                                    //get the second element
                                    string check = strpages2[1];

                                    if (Regex.IsMatch(check, @"\d"))
                                    {
                                        int temp = int.Parse(check);
                                        // "-N" counts backward: with 10 pages, "-1" gives 10+1-1 =
                                        // 10 and "-2" gives 9; "-11" gives 0 and larger N give
                                        // negatives, and the range check drops both.
                                        temp = numPdfPages + 1- temp;
                                        if (temp > 0 && temp <= numPdfPages)
                                            c.Add(temp.ToString());
                                    }
                                    // A "-N" entry never falls through to range handling, whether
                                    // or not a page was added.
                                    continue;
                                }
                                //if the second element in the range does not exists uses end of document
                                if (pages[1] == "")
                                {
                                    // Removing the empty end makes pages.Count 1, which sends this
                                    // range into the open-ended else branch below.
                                    pages.RemoveAt(1);
                                 }

                                //get first element in the range
                                string check1 = strpages2[0];

                                if (Regex.IsMatch(check1, @"\d"))
                                {
                                    int temp = int.Parse(check1);
                                    //strart after end of document
                                    if (temp > numPdfPages)
                                    {
                                        // A range that starts beyond the document adds nothing,
                                        // e.g. "12-15" with 10 pages.
                                        continue;
                                    }

                                    //probably will end after end ofdocument
                                    int fin1 = numPdfPages;
                                    // A count of 1 means the range had no end. The else branch
                                    // then adds every page from the start to the last page and
                                    // breaks out of the entry loop, so entries after an open range
                                    // are not read: "7-,2" with 10 pages gives 7 to 10 only.
                                    if (pages.Count > 1)
                                    {
                                        //get the second elemtn of the range
                                        string check2 = pages[1];

                                        if (Regex.IsMatch(check2, @"\d"))
                                        {
                                            // The end is clamped to the page count, so "3-20" on
                                            // 10 pages gives 3 through 10. An end below the start,
                                            // as in "5-3", makes the loop below run zero times.
                                            fin1 = int.Parse(check2);
                                            //if it's after then end of docment
                                            //asume the end of document
                                            if (fin1 > numPdfPages)
                                            {
                                                fin1 = numPdfPages;
                                            }

                                            for (int j = temp; j <= fin1; j++)
                                            {
                                                //add to collection of pages to extract
                                                c.Add(j.ToString());
                                            }
                                            //next range
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        //it's the last range
                                        for (int j = temp; j <= numPdfPages; j++)
                                        {
                                            //add pages to extract until the end of the document
                                            c.Add(j.ToString());
                                        }
                                        //break the loop
                                        break;
                                    }
                                }
                                // Reached when the start or an explicit end has no digit, e.g.
                                // "x-3" or "3-x"; the entry adds nothing.
                                continue;
                            }
                            //it's probably a number
                            if (Regex.IsMatch(strpages[i], @"\d"))
                            {
                                // Single pages above the count are skipped. The entry is added as
                                // written, and int.Parse accepts surrounding spaces, so " 4" is
                                // added with its space.
                                if (int.Parse(strpages[i]) <= numPdfPages)
                                {
                                    c.Add(strpages[i]);
                                }
                            }
                        }
                    }
                    return c;
         }
}
/// <summary>
/// Infop about PDFs
/// </summary>
class PdfInfo
{
        /// <summary>
        /// Writes text one character at a time and drops each character XmlConvert.IsXmlChar
        /// rejects, such as most control characters. Surrogate halves are also rejected one by one,
        /// so characters stored as surrogate pairs are dropped from the output.
        /// </summary>
        private static void WriteSafeXmlText(System.Xml.XmlWriter writer, string text)
        {
            foreach (char c in text)
            {
                if (System.Xml.XmlConvert.IsXmlChar(c))
                    writer.WriteString(c.ToString());
                else
                    writer.WriteString("");
            }
        }


    /// <summary>
    /// Copies each non-blank child of every rdf:Description in the XMP packet into writer as an
    /// element of the same name, trimmed and with ';' replaced by %3B. The caller opens and closes
    /// the enclosing element.
    /// </summary>
    private static void ParseXmpMetadata(string xmpMetadataXml, System.Xml.XmlWriter writer)
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            // With no resolver, DTDs or external entities referenced by the packet are not fetched
            // while loading.
            doc.XmlResolver = null;
            // LoadXml throws on malformed XMP; the exception reaches the catch in FillPdfInfo,
            // which then returns false.
            doc.LoadXml(xmpMetadataXml);

            // The prefixes registered here are only lookup names for XPath; the query below uses
            // only rdf.
            System.Xml.XmlNamespaceManager nsmgr = new System.Xml.XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("rdf", "http://www.w3.org/1999/02/22-rdf-syntax-ns#");
            nsmgr.AddNamespace("dc", "http://purl.org/dc/elements/1.1/");
            nsmgr.AddNamespace("custom", "http://example.com/custom/");
            
            // Select the rdf:Description node
            var descriptionNodes = doc.SelectNodes("//rdf:Description", nsmgr);

            // Every Description node writes to the same output level, so a property repeated in
            // two of them gives two sibling elements.
            foreach (System.Xml.XmlNode description in descriptionNodes)
            {
                Console.WriteLine("Found <rdf:Description> Node");
                // Iterate over child nodes within the rdf:Description node
                foreach (System.Xml.XmlNode node in description.ChildNodes)
                {
                    // InnerText joins all descendant text. A property with a nested value, such as
                    // an rdf:Alt list, therefore becomes one element holding that text run
                    // together.
                    if (!string.IsNullOrWhiteSpace(node.InnerText))
                    {
                        Console.WriteLine(node.Name + ": " + node.InnerText.Trim());
                        // node.Name is the qualified name from the packet, e.g. "dc:title", used
                        // unchanged as the element name.
                        writer.WriteStartElement(node.Name);
                        WriteSafeXmlText(writer,node.InnerText.Trim().Replace(";", "%3B"));

                        writer.WriteEndElement();
                    }
                }
            }
        }
        /// <summary>
        /// Writes an xml file with lot of information about the PDF document
        /// </summary>
        /// <param name="doc">input PDFOpen with doc opened</param>
        /// <param name="xmlfile">output filename</param>
        /// <returns></returns>
    public bool FillPdfInfo(PDFOpen doc, string xmlfile)
    {
        
        // Removes any older report first. File.Delete does not throw when the file is absent, so
        // only a path that cannot be deleted returns false here.
        try
        {
            File.Delete(xmlfile);
        }
        catch (Exception e1)
        {
            Console.WriteLine("");
            Console.WriteLine("File delete error: {0}", e1.ToString());
            return false;
        }

        System.Xml.XmlTextWriter tr = null;
        try
        {
            // A null encoding makes the writer use UTF-8. WriteStartDocument is never called, so
            // the file begins directly with the root element.
            tr = new System.Xml.XmlTextWriter(xmlfile, null);
        }
        catch (Exception e1)
        {
            Console.WriteLine("");
            Console.WriteLine("Cannot create infoxml " + xmlfile, e1.ToString());
            return false;
        }
       
        try
        {
            // The output has one velbenia_info root with six children in this fixed order: info,
            // XmpMetadata, DigitalSignatures, FormFields, Annotations, PagesInfo. Each section is
            // opened and closed in turn, so a misplaced WriteEndElement nests later sections
            // wrongly.
            tr.WriteStartElement("velbenia_info");

            tr.WriteStartElement("info");
            // Without a DocumentInformation dictionary, the info element holds only Pages.
            if (doc.m_PdfFixedDoc.DocumentInformation != null)
            {
                tr.WriteStartElement("Author");
                // Semicolons become %3B in these metadata strings, in XMP values and in text box
                // values. Signature and annotation strings are written as they are.
                WriteSafeXmlText(tr,doc.m_PdfFixedDoc.DocumentInformation.Author.Replace(";", "%3B"));
                tr.WriteEndElement();

                tr.WriteStartElement("Title");
                WriteSafeXmlText(tr,doc.m_PdfFixedDoc.DocumentInformation.Title.Replace(";", "%3B"));
                tr.WriteEndElement();

                tr.WriteStartElement("Subject");
                WriteSafeXmlText(tr,doc.m_PdfFixedDoc.DocumentInformation.Subject.Replace(";", "%3B"));
                tr.WriteEndElement();

                tr.WriteStartElement("Keywords");
                WriteSafeXmlText(tr,doc.m_PdfFixedDoc.DocumentInformation.Keywords.Replace(";", "%3B"));
                tr.WriteEndElement();

                tr.WriteStartElement("Creator");
                WriteSafeXmlText(tr,doc.m_PdfFixedDoc.DocumentInformation.Creator.Replace(";", "%3B"));
                tr.WriteEndElement();

                tr.WriteStartElement("Producer");
                WriteSafeXmlText(tr,doc.m_PdfFixedDoc.DocumentInformation.Producer.Replace(";", "%3B"));
                tr.WriteEndElement();

                // The "s" format is culture-invariant and gives yyyy-MM-ddTHH:mm:ss.
                tr.WriteElementString("CreationDate",doc.m_PdfFixedDoc.DocumentInformation.CreationDate.ToString("s", System.Globalization.CultureInfo.CreateSpecificCulture("en-US")));
                tr.WriteElementString("ModDate", doc.m_PdfFixedDoc.DocumentInformation.ModifyDate.ToString("s", System.Globalization.CultureInfo.CreateSpecificCulture("en-US")));
            }
            // The page count is written whether or not metadata exists.
            tr.WriteElementString("Pages", doc.m_PdfFixedDoc.Pages.Count.ToString());
            tr.WriteEndElement();

            //xmp match
            tr.WriteStartElement("XmpMetadata");

            // An absent XMP stream leaves an empty XmpMetadata element.
            if (doc.m_PdfFixedDoc.XmpMetadata != null)
            {
                ParseXmpMetadata(doc.m_PdfFixedDoc.XmpMetadata.Metadata, tr);
            }
            tr.WriteEndElement();
            //
            //  Signatures
            //
            tr.WriteStartElement("DigitalSignatures");
            // Signatures are found by scanning each page's fields; Page is the 1-based page index.
            for (int i = 0; i < doc.m_PdfFixedDoc.Pages.Count; i++)
            {
                PDFPage ip = (PDFPage)doc.m_PdfFixedDoc.Pages[i];
                for (int j = 0; j < ip.Fields.Count; j++)
                {
                    if (ip.Fields[j].Type == O2S.Components.PDF4NET.Forms.PDFFieldType.Signature)
                    {
                        // The cast is guarded by the Type check just above.
                        O2S.Components.PDF4NET.Forms.PDFSignatureField signature = (O2S.Components.PDF4NET.Forms.PDFSignatureField)ip.Fields[j];
                        tr.WriteStartElement("Signature");
                        tr.WriteElementString("Page",(i+1).ToString());
                        tr.WriteElementString("Name",signature.Name);
                        tr.WriteElementString("ContactInfo", signature.Signature.ContactInfo);
                        tr.WriteElementString("Location", signature.Signature.Location);
                        tr.WriteElementString("Reason", signature.Signature.Reason);
                        // The explicit pattern with quoted separators gives the same
                        // yyyy-MM-ddTHH:mm:ss shape as the "s" dates above, whatever the current
                        // culture.
                        tr.WriteElementString("Date", signature.Signature.SignatureDate.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss"));
                        tr.WriteElementString("Value", signature.Value.ToString() );
                        tr.WriteEndElement();
                    }
                }

            }
            tr.WriteEndElement();
            //
            //  Forms
            //
            tr.WriteStartElement("FormFields");
            for (int i = 0; i < doc.m_PdfFixedDoc.Pages.Count; i++)
            {
                PDFPage ip = (PDFPage)doc.m_PdfFixedDoc.Pages[i];
                for (int j = 0; j < ip.Fields.Count; j++)
                {
                    // Only text boxes are listed; other field types are ignored.
                    if (ip.Fields[j].Type == O2S.Components.PDF4NET.Forms.PDFFieldType.TextBox)
                    {
                        O2S.Components.PDF4NET.Forms.PDFTextBoxField textField = (O2S.Components.PDF4NET.Forms.PDFTextBoxField)ip.Fields[j];
                        // Empty text boxes are left out. Readers of the file must match the
                        // element name TexField exactly.
                        if (textField.Value.ToString() != "")
                        {
                            tr.WriteStartElement("TexField");
                            tr.WriteAttributeString("Page", (i+1).ToString());
                            tr.WriteAttributeString("Type", "TextBox");
                            tr.WriteAttributeString("Name", textField.Name);
                            tr.WriteString(textField.Value.ToString().Replace(";", "%3B"));
                            tr.WriteEndElement();
                        }
                    }
                }

            }
            tr.WriteEndElement();
            //
            //  Annotations
            //
            tr.WriteStartElement("Annotations");
            for (int i = 0; i < doc.m_PdfFixedDoc.Pages.Count; i++)
            {
                PDFPage ip = (PDFPage)doc.m_PdfFixedDoc.Pages[i];
                // Pages without annotations are skipped, and annotations with empty Contents are
                // left out.
                if (ip.Annotations != null)
                {
                    for (int j = 0; j < ip.Annotations.Count; j++)
                    {
                        O2S.Components.PDF4NET.Annotations.PDFAnnotation note = (O2S.Components.PDF4NET.Annotations.PDFAnnotation)ip.Annotations[j];
                        if (note.Contents != "")
                        {
                            tr.WriteStartElement("Annotation");
                            tr.WriteAttributeString("Page", (i+1).ToString());
                            tr.WriteAttributeString("Contents", note.Contents);
                            tr.WriteAttributeString("Type", note.Type.ToString());
                            tr.WriteEndElement();
                        }
                    }
                }

            }
            tr.WriteEndElement();
            //
            //  Pages
            //
            tr.WriteStartElement("PagesInfo");
            for (int i = 0; i < doc.m_PdfFixedDoc.Pages.Count; i++)
            {
                PDFPage ip = (PDFPage)doc.m_PdfFixedDoc.Pages[i];
                tr.WriteStartElement("Page");
                tr.WriteAttributeString("Num", (i+1).ToString());
                tr.WriteAttributeString("Width", ip.Width.ToString());
                tr.WriteAttributeString("Height", ip.Height.ToString());
                // 0.35278 converts points to millimetres (25.4/72). An A4 page of 595 by 842
                // points gives about 209.9 by 297.0 mm. These values use the current culture's
                // ToString, so the decimal separator follows the machine.
                tr.WriteAttributeString("Widthmm", (ip.Width *0.35278).ToString());
                tr.WriteAttributeString("Heightmm", (ip.Height * 0.35278).ToString());
                tr.WriteEndElement();

            }
            tr.WriteEndElement();


            tr.WriteEndElement();

            // Flush and then Close write the buffered output and release the file; only this path
            // reaches the true return.
            tr.Flush();
            tr.Close();

        }
        catch (Exception e1)
        {
            Console.WriteLine("");
            Console.WriteLine("error getting pdf info  ", e1.ToString());
            return false;
        }
        return true;
    }
}
/// <summary>
/// Different methods for resizing, encoding or saving an image.
/// Many methods dont work well in W 2003, Xp, Vista in win 7 decoding is different 
/// and not compatible with vista code
/// </summary>
public class ImageUtils
{
    /// <summary>
    /// Returns the first GDI+ encoder whose MIME type equals mimeType exactly, e.g. "image/tiff",
    /// or null when none matches. Callers pass the result straight to Image.Save.
    /// </summary>
    public static ImageCodecInfo GetEncoderInfo(string mimeType)
    {

        // Get image codecs for all image formats
        ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();
        // Find the correct image codec
        for (int i = 0; i < codecs.Length; i++)
            if (codecs[i].MimeType == mimeType)
                return codecs[i];
        return null;
    }


    /// <summary>
    /// Re-encodes a bitmap through WPF. GDI+ first writes a TIFF into memory, WPF decodes it, and a
    /// TiffBitmapEncoder writes it again with Ccitt4 compression to a second memory stream, which
    /// is then copied to strSaveFile. Returns true on success. Any exception is logged with the
    /// page and image numbers and gives false, leaving the caller to pick another save path.
    /// </summary>
    public bool SaveImageInW2008(System.Drawing.Bitmap myBitmap, string strSaveFile, int nPagina, int nImage)
    {
        System.Console.WriteLine("Saving bitmap: page {0}  image {1} using W Server method", nPagina, nImage);
        try
        {
            using (MemoryStream ms = new MemoryStream())
            {
                myBitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Tiff);

                // Rewinding is required: after Save the stream position is at the end, and
                // decoding would start there.
                ms.Position = 0;

                BitmapImage etiff = new BitmapImage();
                etiff.BeginInit();
                etiff.StreamSource = ms;
                // The frame below is built and saved inside the using block, while ms is still
                // open for the decoder.
                etiff.EndInit();

                TiffBitmapEncoder tiffBitmapEncoder = new TiffBitmapEncoder();

                // Ccitt4 is a bilevel compression; SaveExtractedImage calls this method only for
                // 1-bit indexed images.
                tiffBitmapEncoder.Compression = TiffCompressOption.Ccitt4;

                tiffBitmapEncoder.Frames.Add(BitmapFrame.Create(etiff));

                MemoryStream finalms = new MemoryStream();

                tiffBitmapEncoder.Save(finalms);

                // FileMode.Create replaces an existing file of the same name.
                FileStream foutms = new FileStream(strSaveFile,
                                             FileMode.Create,
                                             System.IO.FileAccess.Write);
                finalms.WriteTo(foutms);
                foutms.Close();
                finalms.Close();
            }

            return true;

        }
        catch (Exception e1)
        {
            Console.WriteLine("Exception: page {0}  image {1} - {2} - {3} - {4} - {5} - {6}", nPagina, nImage, e1.Message, e1.InnerException, e1.Source, e1.HelpLink, e1.StackTrace);

        }
        return false;
    }
    /// <summary>
    /// Save image in W XP.. but also work in W2008
    /// </summary>
    /// <param name="myBitmap"></param>
    /// <param name="strSaveFile"></param>
    public static void XP_Save_tiff(System.Drawing.Bitmap myBitmap, string strSaveFile)
    {


        // Produces the same Ccitt4 TIFF as SaveImageInW2008, but the WPF frame is created directly
        // from the GDI+ stream and the encoder writes straight to the file. Nothing is caught
        // here, so a failure reaches the caller.
        using (MemoryStream ms = new MemoryStream())
        {


            //make stream
            myBitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Tiff);
            // Rewound so the frame decodes from the start of the TIFF just written.
            ms.Position = 0;

            //convert to tiff ccit4
            TiffBitmapEncoder tiffBitmapEncoder = new TiffBitmapEncoder();
            tiffBitmapEncoder.Compression = TiffCompressOption.Ccitt4;

            tiffBitmapEncoder.Frames.Add(BitmapFrame.Create(ms));

            // save file to disc.
            FileStream foutms = new FileStream(strSaveFile,
                                                       FileMode.Create);
            // The file stream is closed right after encoding; FileMode.Create above truncates any
            // existing file.
            tiffBitmapEncoder.Save(foutms);
            foutms.Close();
        }

    }
    /// <summary>
    /// resize, encode and save an image
    /// </summary>
    /// <param name="ip">input PDFPage page with extracted image</param>
    /// <param name="Imagen">image to save</param>
    /// <param name="pdfOrigRotation">pdf page rotation, to adjust image</param>
    /// <param name="hresolution">do not put always hresolution, if it's 0 don't use it</param>
    /// <param name="vresolution">do not put always vresolution, if it's 0 don't use it</param>
    /// <param name="numImages">how many images are in this page, or may be the image is the whole page</param>
    /// <param name="nPagina">num page, for log</param>
    /// <param name="j">num image, fo log</param>
    /// <param name="strSaveFile"></param>
    public void SaveExtractedImage(PDFPage ip, System.Drawing.Image Imagen, int pdfOrigRotation, ref int hresolution, ref int vresolution, int numImages, int nPagina, int j, string strSaveFile)
    {
        // The log shows nPagina + 1, so nPagina is the zero-based page index; the exception logs
        // below print it unchanged.
        System.Console.WriteLine("Saving page {0}", nPagina + 1);

        double w = ip.Width;
        double h = ip.Height;
        // Page size in points, used to derive resolution. For quarter turns it is swapped below so
        // it matches the rotated image.
        double pageWidth = w;
        double pageHeight = h;

        // Imagen is rotated in place, so the caller's image object changes too. Only 90, 180 and
        // 270 are handled; any other value leaves the image and the sizes as they are.
        if (pdfOrigRotation == 270)
        {
            Imagen.RotateFlip(System.Drawing.RotateFlipType.Rotate270FlipNone);
            pageWidth = ip.Height;
            pageHeight = ip.Width;
        }
        else if (pdfOrigRotation == 180)
        {

            Imagen.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipNone);
        }
        else if (pdfOrigRotation == 90)
        {
            Imagen.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipNone);
            pageWidth = ip.Height;
            pageHeight = ip.Width;
        }

        // The ref resolutions take the image's own DPI when it reports one and otherwise keep the
        // caller's values. The branches below may overwrite them again, and the caller sees the
        // final values.
        if (Imagen.HorizontalResolution > 0)
        {
            hresolution = System.Convert.ToInt32(Imagen.HorizontalResolution);
        }

        if (Imagen.VerticalResolution > 0)
        {
            vresolution = System.Convert.ToInt32(Imagen.VerticalResolution);
        }

        // 1-bit indexed images are saved as CCITT Group 4 TIFF; any other pixel format is saved as
        // JPEG.
        if (Imagen.PixelFormat == System.Drawing.Imaging.PixelFormat.Format1bppIndexed)
        {

            if (Environment.OSVersion.Version.Major > 5)
            {
                Console.WriteLine("B/W Image and Windows vista or above");
                // One encoder parameter is set: Compression = CCITT4 for the TIFF encoder.
                ImageCodecInfo encoderInfo = GetEncoderInfo("image/tiff");
                System.Drawing.Imaging.Encoder _enc = System.Drawing.Imaging.Encoder.Compression;

                EncoderParameters encoderParams = new EncoderParameters(1);
                EncoderParameter encoderParam = new EncoderParameter(_enc, (long)EncoderValue.CompressionCCITT4);
                encoderParams.Param[0] = encoderParam;
                // A single image is taken to cover the whole page, so its DPI is pixels divided by
                // page inches (points / 72). Example: 2480 px across a 595-point page gives 595/72
                // = 8.26 in, and 2480/8.26 ≈ 300 dpi.
                if (numImages == 1)
                {
                    hresolution = System.Convert.ToInt32(Imagen.Width / (pageWidth / 72));
                    vresolution = System.Convert.ToInt32(Imagen.Height / (pageHeight / 72));
                    // Working on a new Bitmap copy means SetResolution leaves Imagen unchanged,
                    // and Imagen stays available for the last fallback below.
                    System.Drawing.Bitmap image1 = new System.Drawing.Bitmap(Imagen);
                    image1.SetResolution(hresolution, vresolution);
                    try
                    {
                        image1.Save(strSaveFile, encoderInfo, encoderParams);
                    }
                    catch (Exception e1)
                    {
                        // On failure the fallbacks run in order. First the WPF re-encode in
                        // SaveImageInW2008 is tried on the copy. If that returns false, GDI+ saves
                        // the original Imagen without the derived resolution, and exceptions from
                        // that last save propagate.
                        Console.WriteLine("Exception: page {0}  image {1} - {2}", nPagina, j, e1.Message);
                        ImageUtils im = new ImageUtils();
                        if (!(im.SaveImageInW2008(image1, strSaveFile, nPagina, j)))
                            Imagen.Save(strSaveFile, encoderInfo, encoderParams);
                    }
                    Console.WriteLine("Image saved sucessfully {0}", strSaveFile);
                    image1.Dispose();
                }
                else
                {
                    // With several images on the page, none is assumed to fill it, so each keeps
                    // its stored resolution.
                    Console.WriteLine("Extracting without resolution");
                    Imagen.Save(strSaveFile, encoderInfo, encoderParams);

                }
            }
            else
            {
                Console.WriteLine("B/W Image and Windows xp, w2k, ect");
                // On these systems the image always goes through XP_Save_tiff. The copy gets the
                // page-derived resolution only when it is the page's single image.
                System.Drawing.Bitmap image1 = new System.Drawing.Bitmap(Imagen);
                if (numImages == 1)
                {
                    hresolution = System.Convert.ToInt32(Imagen.Width / (pageWidth / 72));
                    vresolution = System.Convert.ToInt32(Imagen.Height / (pageHeight / 72));
                    image1.SetResolution(hresolution, vresolution);
                }
                // Exceptions from XP_Save_tiff propagate to the caller.
                XP_Save_tiff(image1, strSaveFile);
                image1.Dispose();
            }
        }
        else
        {
            Console.WriteLine("Color image");
            // Only a single image reporting exactly 96 horizontal DPI gets its resolution
            // recomputed from the page size; any other value is kept.
            if (numImages == 1 && Imagen.HorizontalResolution==96)
            {
                hresolution = System.Convert.ToInt32(Imagen.Width / (pageWidth / 72));
                vresolution = System.Convert.ToInt32(Imagen.Height / (pageHeight / 72));
                System.Drawing.Bitmap image1 = new System.Drawing.Bitmap(Imagen);
                image1.SetResolution(hresolution, vresolution);
                try
                {
                    // Saved as JPEG with the GDI+ default encoder settings.
                    image1.Save(strSaveFile, System.Drawing.Imaging.ImageFormat.Jpeg);
                    image1.Dispose();
                }
                catch (Exception e1)
                {
                    Console.WriteLine("Exception {0}", e1.Message);
                    // If the copy fails to save, the original is saved without the derived
                    // resolution.
                    Imagen.Save(strSaveFile, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
            }
            else
            {
                // Several images, or a single image whose DPI is not 96, are saved at their stored
                // resolution.
                Imagen.Save(strSaveFile, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
        }

    }
}
/// <summary>
/// Opens pdf documents for reading pages and information
/// </summary>
public class PDFOpen
{
    /// <summary>
    /// Set by LoadPDFFixedDocument and read directly by PdfInfo.FillPdfInfo; null until a load
    /// succeeds.
    /// </summary>
    public PDFFixedDocument m_PdfFixedDoc;

    /// <summary>
    /// Set by LoadPDFFile and built on instream, which stays open for this object's lifetime.
    /// </summary>
    public O2S.Components.PDF4NET.Core.PDFFile m_PdfFile;
    
    /// <summary>
    /// Opened by LoadPDFFile and disposed only in the finalizer.
    /// </summary>
    private FileStream instream;
    /// <summary>
    /// Codes set in this class: 1 for a missing file, 2 for a failed open, 3 for an invalid
    /// password. LoadPDFFile sets only 3, and a successful load does not reset the field.
    /// </summary>
    public int lastErrorCode;
    /// <summary>
    /// Path of the temporary copy made when opening the original failed. Empty means no copy was
    /// made; the finalizer deletes any copy.
    /// </summary>
    private string tempFile ="";
    /// <summary>
    /// Open with comments and forms fields
    /// </summary>
    /// <param name="infile">input document</param>
    /// <param name="password"> maybe password</param>
    /// <param name="result"></param>
    /// <returns></returns>
    public bool LoadPDFFixedDocument(string infile, string password, ref string result)
    {
        // result is written only here; the other failures only log.
        if (!File.Exists(infile))
        {
            result = "File " + infile + " does not exist.";
            Console.WriteLine(result);
            lastErrorCode = 1;
            return false;
        }
        
        // These features, with form-field loading turned off, are applied only when the temporary
        // copy is opened below; the direct opens use the library defaults.
        PDFDocumentFeatures pdfFeatures = new PDFDocumentFeatures();
      
        //disable for speed...
        pdfFeatures.EnableDocumentFormFields = false;

        // password may hold several candidates joined by "**SPLIT**", which are tried in order.
        // Empty parts are dropped, so "**SPLIT**" alone gives no candidates and leads straight to
        // a no-password open.
        string[] codes = password.Split(new string[] { "**SPLIT**" },StringSplitOptions.RemoveEmptyEntries);
        int jj=0;
        // Each pass tries one candidate. Trace "a**SPLIT**b" where neither fits: a fails and jj
        // becomes 1; b fails and jj becomes 2, past the last index 1. password is then cleared and
        // the file is tried once with no password; if that is rejected too, code 3 is set and
        // false returned.
        while (true)
        {
            try
            {
                if (password == "")
                {
                    m_PdfFixedDoc = new PDFFixedDocument(infile);
                  
                }
                else
                {
                    // Once the candidates run out, clearing password switches the next pass to the
                    // no-password open.
                    if (jj > codes.GetUpperBound(0))
                    {
                        password = "";
                        continue;
                    }
                   
                    m_PdfFixedDoc = new PDFFixedDocument(infile, codes[jj]);
                }
            }
            catch (Exception e1)
            {
                // Password failures are recognised only by message text; any other exception goes
                // to the copy fallback.
                if (e1.Message.IndexOf("Invalid password") > -1 || e1.Message.IndexOf("Invalid PDF password.") > -1)
                {
                    if (password != "" && jj <= codes.GetUpperBound(0))
                    {
                        jj++;
                        continue;
              
                    }
                    lastErrorCode = 3;
                    Console.WriteLine("Invalid password: " + infile + e1.Message);
                    return false;
                }
                else
                {
                    try
                    {
                        //sometimes chinese names or other special characters brakes the open function
                        //try to copy the file and open the copy
                        tempFile = Path.GetTempFileName();

                        // GetTempFileName creates an empty file at that path. It is deleted first
                        // because File.Copy without overwrite throws when the target exists.
                        File.Delete(tempFile);
                        File.Copy(infile, tempFile);

                        if (password == "")
                        {
                            m_PdfFixedDoc = new PDFFixedDocument(tempFile, pdfFeatures);
                         
                        }
                        else
                        {
                            // codes[jj] is the candidate that was being tried when the error
                            // occurred.
                            m_PdfFixedDoc = new PDFFixedDocument(tempFile, codes[jj], pdfFeatures);
                            
                        }
                        // On this path tempFile is kept so the finalizer can delete it.
                        return true;
                    }
                    catch (Exception e11)
                    {
                          Console.WriteLine("Error opening copying: {0} - {1} - {2}", infile, tempFile, e11.Message);
                    }
                    Console.WriteLine("Error opening file: " + infile + e1.Message);
                    lastErrorCode = 2;
                }
                // Reached when a non-password error is followed by a failed copy attempt, with
                // lastErrorCode set to 2.
                return false;
            }
            // Reaching the break means the open in the try block succeeded.
            break;
        }
        return true;
    }
    /// <summary>
    /// Opens the file for all purposes
    /// </summary>
    /// <param name="infile"></param>
    /// <param name="password"></param>
    /// <param name="result"></param>
    /// <returns></returns>
    public bool LoadPDFFile(string infile, string password, ref string result)
    {
        // Unlike LoadPDFFixedDocument, a missing file here sets no lastErrorCode.
        if (!File.Exists(infile))
        {
            result = "File " + infile + " does not exist.";
            Console.WriteLine(result);
            return false;
        }
        bool isinvalidpassword = false;
        string[] codes = password.Split(new string[] { "**SPLIT**" }, StringSplitOptions.RemoveEmptyEntries);
        int jj = 0;
        while (true)
        {
            try
            {
                // A fresh stream is opened on every pass, including after a candidate is rejected.
                instream = new
                   FileStream(infile, FileMode.Open, FileAccess.Read, FileShare.Read);

                if (password == "")
                {
                    m_PdfFile = new O2S.Components.PDF4NET.Core.PDFFile(instream);
                }
                else
                {
                    if (jj > codes.GetUpperBound(0))
                    {
                        password = "";
                        continue;
                    }
                    m_PdfFile = new O2S.Components.PDF4NET.Core.PDFFile(instream, codes[jj]);
                }
            }
            catch (Exception e1)
            {

                // The flag is kept so that code 3 can be set if the copy fallback also fails.
                isinvalidpassword = (e1.Message.IndexOf("Invalid password") > -1 || e1.Message.IndexOf("Invalid PDF password.") > -1);

                // A rejected candidate moves jj on to the next one. Trace a single candidate "a":
                // a fails and jj becomes 1; the next pass finds jj past index 0, clears password
                // and opens without one. If that is also rejected, the copy fallback runs, and its
                // failure sets code 3.
                if (password != "" && isinvalidpassword)
                {
                    if (jj > codes.GetUpperBound(0))
                    {
                        return false;
                    }
                    jj++;
                    continue;
                    
                }
                try
                {
                    // The stream on the original is released before switching to the copy.
                    if (instream != null)
                    {
                        instream.Dispose();
                    }
                    //sometimes chinese names or other special characters brakes the open function
                    //try to copy the file and open the copy
                    tempFile = Path.GetTempFileName();
                    
                    File.Delete(tempFile);
                    File.Copy(infile, tempFile);

                    // On success this stream stays open on the temporary copy, which is why the
                    // finalizer disposes it before deleting tempFile.
                    instream = new FileStream(tempFile, FileMode.Open, FileAccess.Read, FileShare.Read);

                    if (password == "")
                    {
                        m_PdfFile = new O2S.Components.PDF4NET.Core.PDFFile(instream);
                    }
                    else
                    {
                        m_PdfFile = new O2S.Components.PDF4NET.Core.PDFFile(instream, codes[jj]);
                    }
                    return true;
                }
                catch (Exception e11)
                {
                    Console.WriteLine("Error opening copying: {0} - {1} - {2}", infile, tempFile, e11.Message);
                }
                Console.WriteLine("Error opening file: " + infile + e1.Message);
                if (isinvalidpassword)
                {
                    lastErrorCode = 3;
                }

                return false;
            }
            break;
        }
        return true;
    }
    /// <summary>
    /// The stream is disposed before the copy is deleted, because it was opened with FileShare.Read
    /// only and would block File.Delete while open. The finalizer runs at a time the garbage
    /// collector chooses, so the temporary file can outlive any use of this object.
    /// </summary>
    ~PDFOpen()
    {

      
        if (instream != null)
        {
            instream.Dispose();
        }

        if (tempFile != "")
        {
            File.Delete(tempFile);
        }
    }
}




/// <summary>
/// Open rendering for normal paint or rendering
/// </summary>
public class PDFOpenRender
{
    /// <summary>
    /// Used to render a page
    /// </summary>
    public O2S.Components.PDFRender4NET.PDFFile m_PdfFile;
  
    public int lastErrorCode;
    private string tempFile ="";
    /// <summary>
    /// Uses the same candidate loop and copy fallback as PDFOpen.LoadPDFFile, but opens by path
    /// through the rendering library. Each candidate is passed as ASCII bytes, so characters
    /// outside ASCII become '?'. result receives the latest exception message.
    /// </summary>
    public bool LoadPDFFile(string infile, string password, ref string result)
    {
        if (!File.Exists(infile))
        {
            result = "File " + infile + " does not exist.";
            Console.WriteLine(result);
            return false;
        }

        // Candidates are split on "**SPLIT**" with empty parts dropped, as in PDFOpen.
        string[] codes = password.Split(new string[] { "**SPLIT**" }, StringSplitOptions.RemoveEmptyEntries);
        int jj = 0;
        while (true)
        {
            try
            {
                if (password == "")
                {
                    m_PdfFile = O2S.Components.PDFRender4NET.PDFFile.Open(infile);
                }
                else
                {
                    if (jj > codes.GetUpperBound(0))
                    {
                        password = "";
                        continue;
                    }
                    m_PdfFile = O2S.Components.PDFRender4NET.PDFFile.Open(infile, System.Text.Encoding.ASCII.GetBytes(codes[jj]));
                }
            }
            catch (Exception e1)
            {
                result = e1.Message;
                // A rejected candidate moves jj on. An error of any other kind, or a password
                // error after password was cleared, goes to the copy fallback.
                if (password != "" )
                {
                    if (e1.Message.IndexOf("Invalid password") > -1 || e1.Message.IndexOf("Invalid PDF password") > -1)
                    {
                        if (jj > codes.GetUpperBound(0))
                        {
                            return false;
                        }
                        jj++;
                        continue;

                    }
                }
                try
                {
                    //sometimes chinese names or other special characters brakes the open function
                    //try to copy the file and open the copy
                    tempFile = Path.GetTempFileName();
                    // The empty file made by GetTempFileName is removed so that File.Copy can
                    // create the target.
                    File.Delete(tempFile);
                    File.Copy(infile, tempFile);

                    if (password == "")
                    {
                        m_PdfFile = O2S.Components.PDFRender4NET.PDFFile.Open(tempFile);
                    }
                    else
                    {
                        m_PdfFile = O2S.Components.PDFRender4NET.PDFFile.Open(tempFile, System.Text.Encoding.ASCII.GetBytes(codes[jj]));
                    }
                    return true;
                }
                catch (Exception e11)
                {
                    Console.WriteLine("Error opening copying: {0} - {1} - {2}", infile, tempFile, e11.Message);
                    // result is replaced with the copy error, so the original error remains only
                    // in the console log.
                    result = e11.Message;
                }
                Console.WriteLine("Error opening file: " + infile + e1.Message);
                return false;
            }
            break;
        }
        return true;
    }
    /// <summary>
    /// m_PdfFile is disposed before the temporary copy is deleted, the same order PDFOpen uses for
    /// its stream.
    /// </summary>
    ~PDFOpenRender()
    {

        if (m_PdfFile != null)
        {
            m_PdfFile.Dispose();
        }

        if (tempFile != "")
        {
            File.Delete(tempFile);
        }
    }
}
