/*
 * Handles two certificate tasks from the console. GetCertificateColection shows a selection dialog
 * over the current user's personal certificates that are valid now, then prints and displays
 * details for each one chosen. SignPdf reads a request XML and opens the input PDF, retrying from
 * a temporary copy as PDFOpen.LoadPdf does. It then takes a certificate from a file or from the
 * store, places a signature field on the requested page and saves the signed PDF to the output
 * path. SignPdf reports its outcome through Program.WriteOutXml, with status 0 for success and 1
 * for an error.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using O2S.Components.PDF4NET;
using System.Xml;
using O2S.Components.PDF4NET.Forms;
using O2S.Components.PDF4NET.Security;
using System.Security.Cryptography;
using System.Linq;

namespace velbenia
{
    class DigitalSignature
    {
        public bool GetCertificateColection(string outxml)
        {
            X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
            // OpenExistingOnly opens the store read-only and does not create it if it is absent.
            store.Open(OpenFlags.OpenExistingOnly);

            // FindByTimeValid keeps certificates whose validity period covers the current time,
            // the third argument false skips any further validity check, and MultiSelection lets
            // the user pick several.
            X509Certificate2Collection findResult = X509Certificate2UI.SelectFromCollection(store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false), "Test Certificate Select", "Select a certificate from the following list to get information on that certificate", X509SelectionFlag.MultiSelection);

            System.Console.WriteLine("Number of certificates: {0}{1}", findResult.Count, Environment.NewLine);
            
            X509Certificate2Enumerator enumerator = findResult.GetEnumerator();

            // Each chosen certificate is printed and then shown in the system certificate dialog;
            // a CryptographicException on one certificate skips the rest of its output and moves
            // on to the next.
            while (enumerator.MoveNext())
            {
                X509Certificate2 fcert = enumerator.Current;
                try
                {
                    byte[] rawdata = fcert.RawData;
                    System.Console.WriteLine("Content Type: {0}{1}", X509Certificate2.GetCertContentType(rawdata), Environment.NewLine);
                    System.Console.WriteLine("Friendly Name: {0}{1}", fcert.FriendlyName, Environment.NewLine);
                    System.Console.WriteLine("Certificate Verified?: {0}{1}", fcert.Verify(), Environment.NewLine);
                    System.Console.WriteLine("Simple Name: {0}{1}", fcert.GetNameInfo(X509NameType.SimpleName, true), Environment.NewLine);
                    System.Console.WriteLine("Signature Algorithm: {0}{1}", fcert.SignatureAlgorithm.FriendlyName, Environment.NewLine);
                    // Accessing PrivateKey throws a CryptographicException for certificates
                    // without an accessible key, and that exception is caught below. It is null
                    // when the certificate has no private key at all, and an empty value is shown.
                    System.Console.WriteLine("Private Key: {0}{1}", fcert.PrivateKey?.ToXmlString(false), Environment.NewLine);
                    System.Console.WriteLine("Public Key: {0}{1}", fcert.PublicKey.Key.ToXmlString(false), Environment.NewLine);
                    System.Console.WriteLine("Certificate Archived?: {0}{1}", fcert.Archived, Environment.NewLine);
                    System.Console.WriteLine("Length of Raw Data: {0}{1}", fcert.RawData.Length, Environment.NewLine);

                    X509Certificate2UI.DisplayCertificate(fcert);

                    // Reset releases the certificate's resources after it has been shown.
                    fcert.Reset();
                }
                catch (CryptographicException)
                {
                    System.Console.WriteLine("Information could not be written out for this certificate.");
                }
            }
            store.Close();
            // Returns true however many certificates were chosen, including none.
            return true;
        }
        /// <summary>
        /// Returns false only when inxml is missing, an input or output path node is absent, or the
        /// PDF cannot be opened. Once the PDF is open it returns true even when signing fails, and
        /// the outcome is left to the status written to outxml.
        /// </summary>
        public bool SignPdf(string inxml, string outxml)
        {
            if (!File.Exists(inxml))
            {
                return false;
            }
            XmlTextReader xmlReader = null;
            XmlDocument doc = null;

            xmlReader = new XmlTextReader(inxml);
            // A null XmlResolver stops the reader from fetching external entities or DTDs that the
            // request refers to.
            xmlReader.XmlResolver = null;
            doc = new XmlDocument();
            xmlReader.WhitespaceHandling = System.Xml.WhitespaceHandling.None;
            doc.Load(xmlReader);

            // All request values sit under velbenia/certificate; the two path nodes are required,
            // and the rest fall back to the defaults set below.
            XmlNode InputNode = doc.SelectSingleNode("//velbenia/certificate/inputfilename");
            if (InputNode == null)
            {
                Program.WriteOutXml(1, outxml, string.Format("xml error {0}", inxml), null);
                xmlReader.Close();
                return false;
            }

            String InputPath = InputNode.InnerText;
            XmlNode OutputNode = doc.SelectSingleNode("//velbenia/certificate/outputfilename");
            if (OutputNode == null)
            {
                Program.WriteOutXml(1, outxml, string.Format("xml error {0}", inxml), null);
                xmlReader.Close();
                return false;
            }

            String OutputPath = OutputNode.InnerText;
            // Defaults: cert_type "0" reads the certificate from a file, the page is 1, and the
            // rectangle is 100 by 50, placed 200 units back from the page width and 100 back from
            // the page height.
            string cert_type = "0";
            string cert_from_store_name = "";
            string cert_file = "";
            string cert_password = "";
            string sign_location = "";
            string sign_reason = "";
            string sign_contactinfo = "";
            string sign_Page = "1";
            string sign_posx = "-200";
            string sign_posy = "-100";
            string sign_Width = "100";
            string sign_height = "50";

            XmlNode cert_type_node = doc.SelectSingleNode("//velbenia/certificate/cert_type");
            if (cert_type_node != null)
                cert_type = cert_type_node.InnerText;
            XmlNode cert_from_store_name_node = doc.SelectSingleNode("//velbenia/certificate/cert_from_store_name");
            if (cert_from_store_name_node != null)
                cert_from_store_name = cert_from_store_name_node.InnerText;

            XmlNode cert_from_file_node = doc.SelectSingleNode("//velbenia/certificate/cert_from_file");
            if (cert_from_file_node != null)
                cert_file = cert_from_file_node.InnerText;

            XmlNode cert_password_node = doc.SelectSingleNode("//velbenia/certificate/cert_password");
            if (cert_password_node != null)
                cert_password = cert_password_node.InnerText;
            // An empty or absent cert_password falls back to cert_Hiddenpassword.
            if (cert_password == "")
            {
                cert_password_node = doc.SelectSingleNode("//velbenia/certificate/cert_Hiddenpassword");
                if (cert_password_node != null)
                    cert_password = cert_password_node.InnerText;
            }
            // The reader can be closed here because doc already holds the whole tree; the
            // remaining lookups query doc only.
            xmlReader.Close();
            //
            XmlNode sign_location_node = doc.SelectSingleNode("//velbenia/certificate/Sign_Location");
            if (sign_location_node != null)
                sign_location = sign_location_node.InnerText;
            XmlNode sign_reason_node = doc.SelectSingleNode("//velbenia/certificate/Sign_Reason");
            if (sign_reason_node != null)
                sign_reason = sign_reason_node.InnerText;
            XmlNode sign_contactInfo_node = doc.SelectSingleNode("//velbenia/certificate/Sign_ContactInfo");
            if (sign_contactInfo_node != null)
                sign_contactinfo = sign_contactInfo_node.InnerText;

            XmlNode sign_Page_node = doc.SelectSingleNode("//velbenia/certificate/Sign_Page");
            if (sign_Page_node != null)
                sign_Page = sign_Page_node.InnerText;

           //optional

            XmlNode sign_Pos_node = doc.SelectSingleNode("//velbenia/certificate/SignPos");
            // When SignPos is present, all four attributes must be too, since a missing one makes
            // the indexer return null and .Value throws outside the try blocks.
            if (sign_Pos_node != null)
            {
                sign_posx = sign_Pos_node.Attributes["SignPos_x"].Value;
                sign_posy = sign_Pos_node.Attributes["SignPos_y"].Value;
                sign_Width = sign_Pos_node.Attributes["SignPos_width"].Value;
                sign_height = sign_Pos_node.Attributes["SignPos_height"].Value;
            }

            PDFDocument m_doc;
            PDFDocumentLoadOptions loadOptions = new PDFDocumentLoadOptions();
            loadOptions.LoadFormFields=false;
            String tempFile = "";
            PDFSignatureField signatureField;
            try
            {
                // The file is opened directly first; only the retry from a temporary copy uses
                // loadOptions, which skip loading form fields.
                m_doc = new PDFDocument(InputPath);
            }
            catch (Exception ex)
            {
                try
                {
                    // GetTempFileName creates an empty file, which is deleted before File.Copy
                    // because that call does not overwrite.
                    tempFile = System.IO.Path.GetTempFileName();
                    File.Delete(tempFile);
                    System.IO.File.Copy(InputPath, tempFile);
                    m_doc = new PDFDocument(tempFile, loadOptions);
                }
                catch (Exception ex2)
                {
                    Console.WriteLine("Error opening copying: {0} - {1} - {2}", InputPath, tempFile, ex2.Message);
                    Console.WriteLine("Error opening file: " + InputPath + ex.Message);
                    Program.WriteOutXml(1, outxml, string.Format("Error opening pdf file {0}", InputPath), null);
                    return false;
                }
            }
            m_doc.SerialNumber = "PDF4NET-SERIAL-NUMBER";

            // Set signature to field
            signatureField = new PDFSignatureField("Signature");
          
            try
            {

                signatureField.Signature = new PDFDigitalSignature();
                // cert_type "0" loads the certificate from cert_file with cert_password; any other
                // value looks it up by subject name in the current user's personal store.
                if (cert_type == "0") //cert from file
                {
                    if (File.Exists(cert_file))
                    {
                        signatureField.Signature.Certificate = new X509Certificate2(cert_file, cert_password);
                    }
                    else
                    {

                        // A missing certificate file is reported with status 1, yet the method
                        // still returns true after it releases the document and the temporary
                        // copy.
                        Program.WriteOutXml(1, outxml, string.Format("certificate file doesnt exist {0}", cert_file), null);

                        m_doc.Dispose();
                        if (tempFile != "") File.Delete(tempFile);
                        return true;
                    }
                }
                else {
                    //cert from store
                    X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.ReadOnly);
                    // validOnly true keeps only certificates that pass validation; when none
                    // matches, certificates[0] throws and the catch below reports it as a saving
                    // exception.
                    X509Certificate2Collection certificates = store.Certificates.Find(X509FindType.FindBySubjectName, cert_from_store_name, true);
                    signatureField.Signature.Certificate = certificates[0];
                    store.Close();

                }
                signatureField.Signature.Location = sign_location;
                signatureField.Signature.Reason = sign_reason;
                signatureField.Signature.ContactInfo = sign_contactinfo;
                // Sign_Page is one-based, and a negative value counts from the end. In a 5-page
                // document "2" gives index 1, "-1" gives 5 - 1 = 4 (the last page) and "-5" gives
                // 0; "0", "6" and "-6" are rejected as invalid page positions. A non-numeric value
                // throws and is reported by the catch below.
                int Page = Convert.ToInt32(sign_Page);
                if (Page < 0)
                {
                    Page = Page * -1;
                    if (m_doc.Pages.Count() >= Page)
                    {
                        Page = m_doc.Pages.Count() - Page;
                    }
                    else
                    {
                        Program.WriteOutXml(1, outxml, "Invalid page position: " + sign_Page, null);
                        m_doc.Dispose();
                        if (tempFile != "") File.Delete(tempFile);
                        return true;
                    }
                }
                else
                {
                    if (Page <= m_doc.Pages.Count() && Page > 0)
                    {
                        Page--;
                    }
                    else
                    {
                        Program.WriteOutXml(1, outxml, "Invalid page position: " + sign_Page, null);
                        m_doc.Dispose();
                        if (tempFile != "") File.Delete(tempFile);
                        return true;
                        
                    }
                }
                //optional
                int posx = Convert.ToInt32(sign_posx);
                int posy = Convert.ToInt32(sign_posy);
                int width = Convert.ToInt32(sign_Width);
                int height = Convert.ToInt32(sign_height);
              
                PDFPage pag=m_doc.Pages[Page];
                // A negative coordinate is measured back from the page size: the default posx -200
                // on a 612 unit wide page becomes 612 - 200 = 412, and posy -100 on a 792 unit
                // high page becomes 692. Positive values are used as given.
                if(posx<0){
                    posx=(int) pag.Width-(posx*-1);
                }
                 if(posy<0){
                    posy=(int) pag.Height-(posy*-1);
                }
                // The rectangle goes on the new field's first widget, the field is added to the
                // chosen page, and the whole document is saved to OutputPath before status 0 is
                // written.
                signatureField.Widgets[0].DisplayRectangle = new DisplayRectangle(posx, posy, width, height);
                pag.Fields.Add(signatureField);
                m_doc.Save(OutputPath);
                Program.WriteOutXml(0, outxml, "", null);

            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception saving" + ex.Message);
                Program.WriteOutXml(1, outxml, string.Format("Exception saving digital signed pdf {0}", ex.Message), null);
        
            }
             // Runs after both success and a caught exception, releasing the document and deleting
             // any temporary copy before returning true.
             m_doc.Dispose();
             if (tempFile != "") File.Delete(tempFile);
             return true;   
        }
    }
}
