/*
 * Writes a summary of an open PDF into an XML file under one root element. FillPdfInfo deletes the
 * target, opens an XmlTextWriter on it and writes its sections in a fixed order, so the output
 * layout depends on call order inside it. ParseXmpMetadata and WriteSafeXmlText write into that
 * same writer. The first copies XMP properties, and the second drops characters XML cannot hold.
 * The signature, form-field, annotation and page-size sections each walk all pages again.
 */
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Forms;
using System;
using System.Xml;
using System.IO;
using O2S.Components.PDF4NET.Annotations;

class PdfInfo
{
    /// <summary>
    /// Writes text one character at a time and drops any character that XmlConvert.IsXmlChar
    /// rejects, such as most control characters. Because surrogate halves fail that
    /// single-character test, characters outside the Basic Multilingual Plane are dropped too.
    /// </summary>
    private static void WriteSafeXmlText(XmlWriter writer, string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (System.Xml.XmlConvert.IsXmlChar(c))
            {
                writer.WriteString(c.ToString());
            }
            else
            {
                writer.WriteString("");
            }
        }
    }

    /// <summary>
    /// Loads the XMP packet and copies each child element of each rdf:Description whose text is not
    /// blank. Each one becomes an element with the child's qualified name and its trimmed text,
    /// with ; replaced by %3B. Nested markup is flattened into InnerText. Malformed XMP throws from
    /// LoadXml, and FillPdfInfo's catch handles it.
    /// </summary>
    private static void ParseXmpMetadata(string xmpMetadataXml, XmlWriter writer)
    {
        XmlDocument doc = new XmlDocument();
        // A null resolver keeps LoadXml from fetching external DTDs or entities that the packet
        // references.
        doc.XmlResolver = null;
        doc.LoadXml(xmpMetadataXml);

        // Namespaces
        XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
        nsmgr.AddNamespace("rdf", "http://www.w3.org/1999/02/22-rdf-syntax-ns#");
        nsmgr.AddNamespace("dc", "http://purl.org/dc/elements/1.1/");
        nsmgr.AddNamespace("custom", "http://example.com/custom/"); // Add more namespaces if needed
        // Only child nodes are copied, so properties written as attributes of rdf:Description do
        // not appear in the output.
        foreach (XmlNode description in doc.SelectNodes("//rdf:Description", nsmgr))
        {
            Console.WriteLine("Found <rdf:Description> Node");

            // Iterate through child nodes of <rdf:Description>
            foreach (XmlNode property in description.ChildNodes)
            {
                if (!string.IsNullOrWhiteSpace(property.InnerText))
                {
                    Console.WriteLine($"{property.Name}: {property.InnerText.Trim()}");
                    writer.WriteStartElement(property.Name);
                    WriteSafeXmlText(writer, property.InnerText.Trim().Replace(";", "%3B"));
                    writer.WriteEndElement();
                }
            }
        }

    }



    /// <summary>
    /// Overwrites xmlfile with a velbenia_info document that holds the info dictionary, XMP,
    /// signatures, non-empty text fields, annotations and page sizes. It returns false and logs on
    /// any failure, and a failed write can leave a partial file.
    /// </summary>
    public bool FillPdfInfo(PDFOpen doc, string xmlfile)
    {
        try
        {
            // File.Delete does not throw for a missing file. A failure here therefore means the
            // file exists but cannot be removed, or the path is invalid, and nothing has been
            // written yet.
            File.Delete(xmlfile);
        }
        catch (Exception ex)
        {
            Console.WriteLine("");
            Console.WriteLine("File delete error: {0}", ex.ToString());
            return false;
        }

        XmlTextWriter writer = null;
        try
        {
            // A null encoding makes XmlTextWriter write UTF-8.
            writer = new XmlTextWriter(xmlfile, null);
        }
        catch (Exception ex)
        {
            Console.WriteLine("");
            Console.WriteLine("Cannot create infoxml " + xmlfile, ex.ToString());
            return false;
        }

        try
        {
            writer.WriteStartElement("velbenia_info");

            writer.WriteStartElement("info");

            // info dictionary
            if (doc.m_PdfFixedDoc.DocumentInformation != null)
            {
                writer.WriteStartElement("Author");
                WriteSafeXmlText(writer, doc.m_PdfFixedDoc.DocumentInformation.Author.Replace(";", "%3B"));
                writer.WriteEndElement();
                writer.WriteStartElement("Title");
                WriteSafeXmlText(writer, doc.m_PdfFixedDoc.DocumentInformation.Title.Replace(";", "%3B"));
                writer.WriteEndElement();
                writer.WriteStartElement("Subject");
                WriteSafeXmlText(writer, doc.m_PdfFixedDoc.DocumentInformation.Subject.Replace(";", "%3B"));
                writer.WriteEndElement();
                writer.WriteStartElement("Keywords");
                WriteSafeXmlText(writer, doc.m_PdfFixedDoc.DocumentInformation.Keywords.Replace(";", "%3B"));
                writer.WriteEndElement();
                writer.WriteStartElement("Creator");
                WriteSafeXmlText(writer, doc.m_PdfFixedDoc.DocumentInformation.Creator.Replace(";", "%3B"));
                writer.WriteEndElement();
                writer.WriteStartElement("Producer");
                WriteSafeXmlText(writer, doc.m_PdfFixedDoc.DocumentInformation.Producer.Replace(";", "%3B"));
                writer.WriteEndElement();
                // The "s" sortable pattern gives yyyy-MM-ddTHH:mm:ss for both dates whatever the
                // culture.
                writer.WriteElementString("CreationDate", doc.m_PdfFixedDoc.DocumentInformation.CreationDate.ToString("s", System.Globalization.CultureInfo.CreateSpecificCulture("en-US")));
                writer.WriteElementString("ModDate", doc.m_PdfFixedDoc.DocumentInformation.ModifyDate.ToString("s", System.Globalization.CultureInfo.CreateSpecificCulture("en-US")));
            }
            // number of pages

            writer.WriteElementString("Pages", doc.m_PdfFixedDoc.Pages.Count.ToString());
            writer.WriteEndElement();

            // XmpMetadata

            writer.WriteStartElement("XmpMetadata");
            if (doc.m_PdfFixedDoc.XmpMetadata != null)
            {
                ParseXmpMetadata(doc.m_PdfFixedDoc.XmpMetadata.Metadata, writer);
            }
            writer.WriteEndElement();

            // digital signature fields info
            writer.WriteStartElement("DigitalSignatures");

            // Page numbers in every section are written 1-based as i + 1.
            for (int i = 0; i < doc.m_PdfFixedDoc.Pages.Count; i++)
            {
                PDFPage pagina = doc.m_PdfFixedDoc.Pages[i];

                // let look for signatures in the actual page             
                for (int j = 0; j < pagina.Fields.Count; j++)
                {
                    if (pagina.Fields[j].Type == PDFFieldType.Signature)
                    {
                        PDFSignatureField fsign = (PDFSignatureField)(pagina.Fields[j]);
                        writer.WriteStartElement("Signature");
                        writer.WriteElementString("Page", (i + 1).ToString());
                        writer.WriteElementString("Name", fsign.Name);
                        writer.WriteElementString("ContactInfo", fsign.Signature.ContactInfo);
                        writer.WriteElementString("Location", fsign.Signature.Location);
                        writer.WriteElementString("Reason", fsign.Signature.Reason);
                        // Uses the same layout as the sortable pattern, spelled out. Signature
                        // strings get neither the %3B replacement nor character filtering.
                        writer.WriteElementString("Date", fsign.Signature.SignatureDate.ToString(@"yyyy'-'MM'-'dd'T'HH':'mm':'ss"));
                        writer.WriteElementString("Value", fsign.Value.ToString());
                        writer.WriteEndElement();

                    }

                }
            }
            writer.WriteEndElement();

            // Form fields xml section
            writer.WriteStartElement("FormFields");

            // recorremos todas las paginas en busca de formularios
            for (int i = 0; i < doc.m_PdfFixedDoc.Pages.Count; i++)
            {
                PDFPage pagina = doc.m_PdfFixedDoc.Pages[i];
                // recorremos todos los campos 
                for (int j = 0; j < pagina.Fields.Count; j++)
                {
                    if (pagina.Fields[j].Type == PDFFieldType.TextBox)
                    {
                        PDFTextBoxField ftext = (PDFTextBoxField)(pagina.Fields[j]);

                        // Only text boxes with a non-empty value are written, as TexField elements
                        // with page, type and name attributes. Their values get %3B but no
                        // character filtering.
                        if (ftext.Value.ToString() != "")
                        {
                            writer.WriteStartElement("TexField");
                            writer.WriteAttributeString("Page", (i + 1).ToString());
                            writer.WriteAttributeString("Type", "TextBox");
                            writer.WriteAttributeString("Name", ftext.Name);
                            writer.WriteString(ftext.Value.ToString().Replace(";", "%3B"));
                            writer.WriteEndElement();

                        }
                    }
                }
            }

            writer.WriteEndElement();


            writer.WriteStartElement("Annotations");

            // recorremos todas las paginas en busca de annotations
            for (int i = 0; i < doc.m_PdfFixedDoc.Pages.Count; i++)
            {
                PDFPage pagina = doc.m_PdfFixedDoc.Pages[i];
                if (pagina.Annotations != null)
                {
                    // recorremos todas las annotations
                    for (int j = 0; j < pagina.Annotations.Count; j++)
                    {
                        PDFAnnotation annot = pagina.Annotations[j];

                        // Annotations with empty Contents are skipped. Contents goes into an
                        // attribute, which the writer escapes, without the %3B replacement.
                        if (annot.Contents != "")

                        {

                            writer.WriteStartElement("Annotation");

                            writer.WriteAttributeString("Page", (i + 1).ToString());
                            writer.WriteAttributeString("Contents", annot.Contents);
                            writer.WriteAttributeString("Type", annot.Type.ToString());
                            writer.WriteEndElement();

                        }
                    }
                }

            }

            writer.WriteEndElement();


            // Pages Info

            writer.WriteStartElement("PagesInfo");
            for (int i = 0; i < doc.m_PdfFixedDoc.Pages.Count; i++)
            {
                PDFPage pagina = doc.m_PdfFixedDoc.Pages[i];
                writer.WriteStartElement("Page");
                writer.WriteAttributeString("Num", (i + 1).ToString());

                writer.WriteAttributeString("Width", pagina.Width.ToString());
                writer.WriteAttributeString("Height", pagina.Height.ToString());
                // 0.35278 is millimetres per PDF point (25.4 / 72). Example: a 595 pt width gives
                // 209.9 mm. ToString follows the current culture, so the decimal separator depends
                // on the machine.
                writer.WriteAttributeString("Widthmm", (pagina.Width * (0.35278)).ToString());
                writer.WriteAttributeString("Heightmm", (pagina.Height * (0.35278)).ToString());
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
            // The first call closes PagesInfo and the second closes the velbenia_info root.
            writer.WriteEndElement();

            writer.Flush();
            writer.Close();
        }
        catch (Exception ex)
        {
            Console.WriteLine("");
            Console.WriteLine("error getting pdf info  ", ex.ToString());
            return false;
        }
        return true;
    }
}
