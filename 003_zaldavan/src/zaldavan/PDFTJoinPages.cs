/*
 * Builds one PDF by joining the pages of a list of source PDFs described in an XML job file, then
 * reports the outcome. DoGeneratePDFt first reads document-wide settings: output path, PDF
 * version, info fields, display mode, PDF/A options and compression. It then walks the page nodes
 * in order, appending every page of each source and attaching bookmarks and annotations to those
 * pages. The result is saved either through the PDF/A formatter with an sRGB output intent or as a
 * plain PDF, and may then be re-saved with AES encryption. Outcomes go to outxml through
 * Program.WriteOutXml: code 0 on success, code 1 with a message when a source fails to load or
 * saving fails.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;

using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Graphics;
using O2S.Components.PDF4NET.Graphics.Shadings;
using O2S.Components.PDF4NET.Destinations;
using O2S.Components.PDF4NET.Actions;
using O2S.Components.PDF4NET.Fonts.OpenType;
using O2S.Components.PDF4NET.Fonts;

namespace zaldavan
{
    /// <summary>
    /// Holds no state between calls; everything the join needs comes from the job file and the
    /// arguments of DoGeneratePDFt.
    /// </summary>
    class PDFTJoinPages
    {
        /// <summary>
        /// infile is the job XML, outxml receives the result report, and an empty password means no
        /// encryption. If outputfilename is missing, the method returns before writing any report.
        /// </summary>
        public void DoGeneratePDFt(string infile, string outxml, string password)
        {
            string outpdf = "";
            XmlTextReader reader = null;
            XmlDocument doc = null;
            reader = new XmlTextReader(infile);
            doc = new XmlDocument();
            // Dropping whitespace nodes keeps indentation out of the child lists that the
            // CustomMetadata and Annotations loops read attributes from.
            reader.WhitespaceHandling = System.Xml.WhitespaceHandling.None;
            doc.Load(reader);
            XmlNode node = doc.SelectSingleNode("//velbenia/document/outputfilename");
            if (node == null)
            {
                Console.WriteLine("No input docoutputfilename node");
                return;
            }
            outpdf = node.InnerText;
            Console.WriteLine("Generating PDF: " + outpdf);
            // Pages are emitted in the document order of these nodes, and each source keeps its
            // own page order within that.
            XmlNodeList nodelist = doc.SelectNodes("//velbenia/pages/page");
            if (nodelist == null)
            {
                Console.WriteLine("No input pages");
                return;
            }
            PDFFixedDocument PDFDoc = new PDFFixedDocument();

            // Only the exact strings "1.0" to "1.7" and "2.0" change the version; any other text
            // keeps the library's default.
            var pdfVersionNode = doc.SelectSingleNode("//velbenia/document/PDFVersion");
            if (pdfVersionNode != null)
            {
                string pdfVersion = pdfVersionNode.InnerText;
                if(pdfVersion == "1.0")
                    PDFDoc.PDFVersion = O2S.Components.PDF4NET.PDFVersion.PDF10;
                if (pdfVersion == "1.1")
                    PDFDoc.PDFVersion = O2S.Components.PDF4NET.PDFVersion.PDF11;
                if (pdfVersion == "1.2")
                    PDFDoc.PDFVersion = O2S.Components.PDF4NET.PDFVersion.PDF12;
                if (pdfVersion == "1.3")
                    PDFDoc.PDFVersion = O2S.Components.PDF4NET.PDFVersion.PDF13;
                if (pdfVersion == "1.4")
                    PDFDoc.PDFVersion = O2S.Components.PDF4NET.PDFVersion.PDF14;
                if (pdfVersion == "1.5")
                    PDFDoc.PDFVersion = O2S.Components.PDF4NET.PDFVersion.PDF15;
                if (pdfVersion == "1.6")
                    PDFDoc.PDFVersion = O2S.Components.PDF4NET.PDFVersion.PDF16;
                if (pdfVersion == "1.7")
                    PDFDoc.PDFVersion = O2S.Components.PDF4NET.PDFVersion.PDF17;
                if (pdfVersion == "2.0")
                    PDFDoc.PDFVersion = O2S.Components.PDF4NET.PDFVersion.PDF20;
            }

            // Title, Author and Subject fall back to fixed defaults when their nodes are absent.
            // Creator and Producer are always fixed, and Keywords is set only when its node
            // exists.
            PDFDoc.DocumentInformation = new PDFDocumentInformation();
            XmlNode titleNode = doc.SelectSingleNode("//velbenia/document/Title");
            if (titleNode != null)
            {
                PDFDoc.DocumentInformation.Title = titleNode.InnerText;
            }
            else
            {
                PDFDoc.DocumentInformation.Title = "IxsaLix";
            }
            XmlNode author = doc.SelectSingleNode("//velbenia/document/Author");
            if (author != null)
            {
                PDFDoc.DocumentInformation.Author = author.InnerText;
            }
            else
            {
                PDFDoc.DocumentInformation.Author = "IxsaLix Capture";
            }
            XmlNode subject = doc.SelectSingleNode("//velbenia/document/Subject");
            if (subject != null)
            {
                PDFDoc.DocumentInformation.Subject = subject.InnerText;
            }
            else
            {
                PDFDoc.DocumentInformation.Subject = "IxsaLixExport";
            }
            PDFDoc.DocumentInformation.Creator = "IxsaLix Capture";
            PDFDoc.DocumentInformation.Producer = "IxsaLix Capture (http://www.ixsalix.example)";

            XmlNode keywords = doc.SelectSingleNode("//velbenia/document/Keywords");
            if (keywords != null)
            {
                PDFDoc.DocumentInformation.Keywords = keywords.InnerText;
            }

            // Each child must carry name and value attributes. Each pair becomes a custom entry in
            // the info dictionary keyed by a slash plus the name, so name "Dept" becomes key
            // "/Dept". A repeated name overwrites the earlier value, and a child lacking either
            // attribute throws out of the method uncaught, with no report written.
            XmlNode meta = doc.SelectSingleNode("//velbenia/document/CustomMetadata");
            if (meta != null)
            {
                PDFDoc.XmpMetadata = new PDFXmpMetadata();
                foreach (XmlNode n in meta)
                {
                    String metaname = n.Attributes["name"].Value;
                    String metavalue = n.Attributes["value"].Value;
                    PDFDoc.DocumentInformation.CosDictionary["/" + metaname] = new O2S.Components.PDF4NET.Core.Cos.PDFCosString(metavalue);
                }
            }

            // The bookmark panel opens when the node is absent or reads "true"; any other text
            // leaves the display mode at the library default.
            XmlNode bookmarkopen = doc.SelectSingleNode("//velbenia/document/bookmarkopen");
            if(bookmarkopen != null)
            {
                if(bookmarkopen.InnerText == "true")
                    PDFDoc.DisplayMode = O2S.Components.PDF4NET.PDFDisplayMode.UseBookmark;
            }
            else
                PDFDoc.DisplayMode = O2S.Components.PDF4NET.PDFDisplayMode.UseBookmark;

            //Set dir to base install
            string instdir = "";
            // instdir is the folder expected to hold rgb.icc for PDF/A output. With no node, the
            // path becomes "\rgb.icc" at the root of the current drive.
            XmlNode installDirNode = doc.SelectSingleNode("//velbenia/document/installationdir");
            if (installDirNode != null)
            {
                instdir = installDirNode.InnerText;
            } 
            
            //is it pdfa
            bool ispdfa = false;
            // The pdfa node takes precedence. The compatibility node is consulted only when pdfa
            // is absent, and only its exact value "PDF-A" turns PDF/A on.
            XmlNode pdfaNode = doc.SelectSingleNode("//velbenia/document/pdfa");
            if (pdfaNode != null)
            {
                ispdfa = pdfaNode.InnerText == "true";
            }
            else
            {
                //check this way
                pdfaNode = doc.SelectSingleNode("//velbenia/document/Nuance_Compatibility");
                if (pdfaNode != null)
                {
                    ispdfa = pdfaNode.InnerText == "PDF-A";
                }
            }

            //pdfa version level
            O2S.Components.PDF4NET.Standards.PDFAFormat pdfaFormat = O2S.Components.PDF4NET.Standards.PDFAFormat.PdfAVersion1bLevel;
            // Both a missing node and an unrecognised value leave the level at 1b.
            XmlNode pdfaVersionNode = doc.SelectSingleNode("//velbenia/document/PDFaVersion");
            if (pdfaVersionNode != null)
            {
                if(pdfaVersionNode.InnerText == "PDFA1b")
                    pdfaFormat = O2S.Components.PDF4NET.Standards.PDFAFormat.PdfAVersion1bLevel;
                else if (pdfaVersionNode.InnerText == "PDFA2a")
                    pdfaFormat = O2S.Components.PDF4NET.Standards.PDFAFormat.PdfAVersion2aLevel;
                else if (pdfaVersionNode.InnerText == "PDFA2b")
                    pdfaFormat = O2S.Components.PDF4NET.Standards.PDFAFormat.PdfAVersion2bLevel;
                else if (pdfaVersionNode.InnerText == "PDFA2u")
                    pdfaFormat = O2S.Components.PDF4NET.Standards.PDFAFormat.PdfAVersion2uLevel;
                else if (pdfaVersionNode.InnerText == "PDFA3a")
                    pdfaFormat = O2S.Components.PDF4NET.Standards.PDFAFormat.PdfAVersion3aLevel;
                else if (pdfaVersionNode.InnerText == "PDFA3b")
                    pdfaFormat = O2S.Components.PDF4NET.Standards.PDFAFormat.PdfAVersion3bLevel;
                else if (pdfaVersionNode.InnerText == "PDFA3u")
                    pdfaFormat = O2S.Components.PDF4NET.Standards.PDFAFormat.PdfAVersion3uLevel;
            }

            String pdfamandatory = "";
            // The value "2" means a PDF/A validation failure falls back to a plain save; any other
            // value makes that failure an error.
            XmlNode pdfaMandatoryNode = doc.SelectSingleNode("//velbenia/document/PDFaMandatory");
            if (pdfaMandatoryNode != null)
            {
                pdfamandatory = pdfaMandatoryNode.InnerText;
            }


            XmlNode linearizedNode = doc.SelectSingleNode("//velbenia/document/PDFLinearized");
            if (linearizedNode != null)
            {
                bool ispdflinear = linearizedNode.InnerText == "true";
            }

            //enable object compression
            bool enableObjectCompression = false;
            // The compression flag goes to each plain Save call, including the encrypted re-save,
            // but not to the PDF/A formatter.
            XmlNode objectCompressionNode = doc.SelectSingleNode("//velbenia/document/EnableObjectCompression");
            if (objectCompressionNode != null)
            {
                enableObjectCompression = objectCompressionNode.InnerText == "true";
            }


            int pagecounter = 1;
            foreach (XmlNode n in nodelist)
            {
                // srcimage names the source PDF; a page node without it throws, and the exception
                // leaves the method unreported.
                string pictopdf = n.Attributes["srcimage"].Value;
                string error = "";

                //Add image to current template
                PDFOpen pdfOpen = new PDFOpen();
                // A source file that fails to load ends the job with its error in the report.
                if(pdfOpen.LoadPDFFile(pictopdf, "", ref error))
                {
                    for (int i = 0; i < pdfOpen.m_PdfFile.PageCount; i++)
                    {
                        PDFPage currPage = null;
                        // The extracted page object is the one added to the output, so the
                        // bookmark destination and the annotations below refer to the page as
                        // placed in the joined document.
                        currPage = pdfOpen.m_PdfFile.ExtractPage(i);

                        PDFDoc.Pages.Add(currPage);

                        try
                        {
                            if (n.Attributes["bookmark"] != null)
                            {

                                String bookmark = n.Attributes["bookmark"].Value;
                                if (bookmark != "")
                                {
                                    // The attribute is a path of outline titles separated by '|'.
                                    // For example, "Chapter|Part A" finds or creates a top-level
                                    // "Chapter", then under it finds or creates "Part A", and only
                                    // the last segment gets a link to this page.
                                    String[] strs = bookmark.Split('|');
                                    int curr = 0;
                                    PDFOutlineItemCollection currCollection = PDFDoc.Outline;
                                    foreach (String s in strs)
                                    {
                                        PDFOutlineItem newOutLineItem = null;
                                        // foundMatch starts true, so a segment with no title match
                                        // among the current children creates a new item.
                                        Boolean foundMatch = true;
                                        foreach (PDFOutlineItem existItem in currCollection)
                                        {
                                            if (existItem.Title == s)
                                            {
                                                // When the last segment matches an item that already
                                                // links somewhere, a new sibling with the same title
                                                // is created instead. A second page with
                                                // "Chapter|Part A" therefore gets its own "Part A"
                                                // entry, as does every further page extracted from
                                                // one source file with the same bookmark.
                                                if (curr == strs.GetUpperBound(0) && existItem.Action != null)
                                                {
                                                    foundMatch = true;
                                                    break;
                                                }
                                                else
                                                {
                                                    // A matching intermediate segment, or a last segment
                                                    // whose match has no link yet, reuses the existing
                                                    // item and descends into its children.
                                                    currCollection = existItem.Items;
                                                    newOutLineItem = existItem;
                                                    foundMatch = false;
                                                    break;
                                                }
                                            }
                                        }
                                        if (foundMatch)
                                        {
                                            newOutLineItem = new PDFOutlineItem();
                                            newOutLineItem.Title = s;
                                            newOutLineItem.Color = PDFRgbColor.Black;
                                            newOutLineItem.VisualStyle = PDFOutlineItemVisualStyle.Normal;
                                            currCollection.Add(newOutLineItem);
                                            currCollection = newOutLineItem.Items;
                                        }
                                        // Only the final segment links to a page and is shown
                                        // bold. Intermediate items created along the path stay
                                        // plain, with no action.
                                        if (curr == strs.GetUpperBound(0) && newOutLineItem.Action == null)
                                        {
                                            PDFGoToAction goToAction1 = new PDFGoToAction();
                                            goToAction1.Destination = new PDFPageDirectDestination();
                                            (goToAction1.Destination as PDFPageDirectDestination).Page = currPage;
                                            newOutLineItem.Action = goToAction1;
                                            newOutLineItem.VisualStyle = PDFOutlineItemVisualStyle.Bold;
                                        }
                                        curr++;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A bookmark failure is logged, and the page stays in the output
                            // without it.
                            Console.WriteLine("Exception adding bookmarks: " + ex.Message);
                        }

                        //Add annotations
                        try
                        {
                            XmlNode annNode = n.SelectSingleNode("Annotations");
                            if (annNode != null)
                            {
                                foreach (XmlNode annotChild in annNode.ChildNodes)
                                {
                                    String x1 = annotChild.Attributes["Pos_x"].Value;
                                    String y1 = annotChild.Attributes["Pos_y"].Value;
                                    double x2 = Convert.ToDouble(x1);
                                    double y2 = Convert.ToDouble(y1);
                                    // Negative coordinates count back from the far edge after
                                    // truncating the page size. For example, x = -20 on a page
                                    // 595.3 wide gives 595 - 20 = 575.
                                    if (x2 < 0) x2 = (int)currPage.Width - x2 * -1;
                                    if (y2 < 0) y2 = (int)currPage.Height - y2 * -1;
                                    // i is the page's index within its own source file, not its
                                    // position in the joined document.
                                    PDFEdit.PrintAnnotationText(currPage, annotChild, i, x2, y2);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Exception adding annotations: " + ex.Message);
                        }
                        pagecounter++;
                    }
                }
                else
                {
                    // Pages already appended from earlier sources are discarded, and no output
                    // file is saved.
                    Program.WriteOutXml(1, outxml, string.Format("Error loading {0} {1}", pictopdf, error), null, null);
                    return;
                }
            }
            //save the pdfa or pdf
            try
            {
                if (ispdfa)
                {
                    //open file and create a fix doc which goes into this
                    var fs = File.Create(outpdf);

                    // The whole ICC profile is read into memory and embedded as the destination
                    // profile of the PDF/A output intent.
                    FileStream stream = new FileStream(instdir + "\\rgb.icc", FileMode.Open, FileAccess.Read, FileShare.Read);

                    try
                    {
                        stream.Position = 0;
                        PDFIccColorSpace iccColorSpace = new PDFIccColorSpace();
                        byte[] destinationFileContent = new byte[stream.Length];

                        stream.Read(destinationFileContent, 0, destinationFileContent.Length);
                        iccColorSpace.IccProfile = destinationFileContent;

                        PDFOutputIntent outputIntent = new PDFOutputIntent();
                        outputIntent.Type = PDFOutputIntentType.PdfA;
                        outputIntent.Info = "sRGB IEC61966-2.1";
                        outputIntent.OutputConditionIdentifier = "Custom";
                        outputIntent.DestinationOutputProfile = iccColorSpace;
                        PDFDoc.OutputIntents = new PDFOutputIntentCollection();
                        PDFDoc.OutputIntents.Add(outputIntent);

                        stream.Dispose();
                        
                        //save to the create pdf
                        O2S.Components.PDF4NET.Standards.PDFAFormatter.Save(PDFDoc, fs, pdfaFormat);

                        // The formatter writes into the file created above, so the in-memory
                        // document itself is not the PDF/A form.
                        fs.Flush();
                        fs.Dispose();
                    }
                    catch (O2S.Components.PDF4NET.Standards.PDFAAggregateException exn)
                    {
                        fs.Dispose();
                        stream.Dispose();
                        // In the fallback, the plain save reopens outpdf by path, which is why fs
                        // is disposed first.
                        if (pdfamandatory == "2")
                        {
                            PDFDoc.Save(outpdf, enableObjectCompression);
                        }
                        else
                        {
                            // The rethrown failure reaches the outer handler below, which reports
                            // its ErrorCode.
                            throw exn;
                        }
                    }
                    catch (Exception exn)
                    {
                        stream.Dispose();
                        fs.Dispose();
                        throw exn;
                    }
                    
                }
                else
                {
                    PDFDoc.Save(outpdf, enableObjectCompression);
                }

                //encrypt it
                if (password != "")
                {
                    //Encrypt it
                    O2S.Components.PDF4NET.Core.Security.PDFAesSecurityHandler secHandler = new O2S.Components.PDF4NET.Core.Security.PDFAesSecurityHandler();
                    secHandler.KeySize = 256;
                    secHandler.UseEnhancedPasswordValidation = true;
                    secHandler.UserPassword = password;
                    secHandler.OwnerPassword = "OWNER_PASSWORD_PLACEHOLDER";
                    // The document is reloaded from the file just written, so the encrypted copy
                    // carries exactly what was saved, PDF/A output included. It is then
                    // overwritten in place with AES-256 protection.
                    PDFDoc = new PDFFixedDocument(outpdf);
                    PDFDoc.Save(outpdf, secHandler, enableObjectCompression);
                }
            }
            catch (O2S.Components.PDF4NET.Standards.PDFAAggregateException fail1)
            {
                // PDF/A failures are reported with the formatter's error code; all other failures
                // are reported with the exception type.
                string strerr = string.Format("Exception saving pdf {0} - {1} - {2}", outpdf, fail1.Message, fail1.ErrorCode);
                Console.WriteLine("Exception saving pdf" + fail1.Message);
                Program.WriteOutXml(1, outxml, strerr, null, null);
                return;
            }
            catch (Exception fail)
            {
                string strerr = string.Format("Exception saving pdf {0} - {1} - {2}", outpdf, fail.Message, fail.GetType());
                Console.WriteLine("Exception saving pdf" + fail.Message);
                Program.WriteOutXml(1, outxml, strerr, null, null);
                return;
            }
            // Reached only when saving, and encryption if requested, both complete.
            Program.WriteOutXml(0, outxml, "", null, null);
        }


        /// <summary>
        /// Returns an outline item that opens destinationPage, styled with the given colour and
        /// visual style. The caller is left to add the item to an outline collection.
        /// </summary>
        public static PDFOutlineItem CreateBookmark(string title, PDFRgbColor bookmarkColor, PDFOutlineItemVisualStyle visualStyle, PDFPage destinationPage)
        {
            PDFOutlineItem newOutLineItem = new PDFOutlineItem()
            {
                Title = title,
                Color = bookmarkColor,
                VisualStyle = visualStyle

            };

            //Specifying destination for Outline
            PDFGoToAction goToAction = new PDFGoToAction();
            goToAction.Destination = new PDFPageDirectDestination();
            (goToAction.Destination as PDFPageDirectDestination).Page = destinationPage;
            newOutLineItem.Action = goToAction;

            return newOutLineItem;
        }
    }
}
