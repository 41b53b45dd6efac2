using System;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Actions;
using O2S.Components.PDF4NET.Annotations;
using O2S.Components.PDF4NET.DigitalSignatures;
using O2S.Components.PDF4NET.Exceptions;
using O2S.Components.PDF4NET.Forms;
using O2S.Components.PDF4NET.Graphics;
using O2S.Components.PDF4NET.Graphics.Fonts;
using O2S.Components.PDF4NET.IO;
using O2S.Components.PDF4NET.Xmp;
using System.IO;
using System.Xml;
using System.Linq;

namespace zaldavan
{
    /// <summary>
    /// Signs a PDF with a CMS digital signature whose settings come from an XML request file, and
    /// reports the outcome through Program.WriteOutXml into a result XML file. SignPdf reads the
    /// input and output names, certificate source, password, reason, location, contact, page and
    /// rectangle from elements under velbenia/certificate. It opens the input through PDFOpen with
    /// no password, loads the certificate from a file or from the current user's personal store,
    /// adds a signature field to the chosen page and saves. GetCertificateColection stands apart:
    /// it lets the user pick certificates in a dialog and prints details of each one to the
    /// console.
    /// </summary>
    class DigitalSignature
    {
        /// <summary>
        /// Interactive: shows a selection dialog over the current user's personal certificates that
        /// are valid at this moment, then prints details of each selected certificate and opens the
        /// certificate viewer for it; returns true once the loop ends.
        /// </summary>
        public bool GetCertificateColection(string outxml)
        {
            X509Store st = new X509Store("MY", StoreLocation.CurrentUser);
            st.Open(OpenFlags.OpenExistingOnly);
            // FindByTimeValid with the current time keeps certificates whose validity period
            // covers now; validOnly false means no chain check is applied.
            X509Certificate2Collection fcollection = st.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
            X509Certificate2Collection scollection = X509Certificate2UI.SelectFromCollection(fcollection, "Test Certificate Select",
                "Select a certificate from the following list to get information on that certificate",
                 X509SelectionFlag.MultiSelection);
            Console.WriteLine("Number of certificates: {0}{1}",
                scollection.Count, Environment.NewLine);
            X509Certificate2Enumerator enumerator = scollection.GetEnumerator();
            while (enumerator.MoveNext())
            {
                X509Certificate2 x509 = enumerator.Current;
                try {
                    byte[] rawdata = x509.RawData;
                    Console.WriteLine("Content Type: {0}{1}",
                       X509Certificate2.GetCertContentType(rawdata), Environment.NewLine);
                    Console.WriteLine("Friendly Name: {0}{1}",
                       x509.FriendlyName, Environment.NewLine);
                    Console.WriteLine("Certificate Verified?: {0}{1}",
                       x509.Verify(), Environment.NewLine);
                    Console.WriteLine("Simple Name: {0}{1}",
                       x509.GetNameInfo(X509NameType.SimpleName, true), Environment.NewLine);
                           Console.WriteLine("Signature Algorithm: {0}{1}",
                               x509.SignatureAlgorithm.FriendlyName, Environment.NewLine);
                                  // ToXmlString(false) exports public parameters only; with no
                                  // private key the null-conditional prints an empty value.
                                  Console.WriteLine("Private Key: {0}{1}",
                               x509.PrivateKey?.ToXmlString(false), Environment.NewLine);
                                      Console.WriteLine("Public Key: {0}{1}",
                               x509.PublicKey.Key.ToXmlString(false), Environment.NewLine);
                    Console.WriteLine("Certificate Archived?: {0}{1}",
                       x509.Archived, Environment.NewLine);
                    Console.WriteLine("Length of Raw Data: {0}{1}",
                       x509.RawData.Length, Environment.NewLine);
                    // DisplayCertificate opens a modal viewer, so the loop waits for the user on
                    // each certificate before Reset releases it.
                    X509Certificate2UI.DisplayCertificate(x509);
                    x509.Reset();
                }
                catch (CryptographicException)
                {
                    Console.WriteLine("Information could not be written out for this certificate.");
                }
            }
            st.Close();
            return true;
        }



        /// <summary>
        /// Returns false when the request file is missing, an input or output name is absent, or
        /// the input PDF cannot be opened; after that, errors are written to outxml with code 1 and
        /// the method still returns true, while success writes code 0.
        /// </summary>
        public bool SignPdf(string inxml, string outxml)
        {
            if (!File.Exists(inxml))
            {
                return false;
            }
            XmlTextReader xmlr = null;
            XmlDocument xdoc = null;
            xmlr = new XmlTextReader(inxml);
            // A null resolver stops the reader from fetching external DTDs or entities referenced
            // by the request file.
            xmlr.XmlResolver = null;
            xdoc = new XmlDocument();
            xmlr.WhitespaceHandling = WhitespaceHandling.None;
            xdoc.Load(xmlr);

            //inputfilename
            XmlNode xmlnoderoot = xdoc.SelectSingleNode("//velbenia/certificate/inputfilename");
            if (xmlnoderoot == null)
            {
                Program.WriteOutXml(1, outxml, string.Format("xml error {0}", inxml), null, null);
                xmlr.Close();
                return false;
            }

            string myfilein = xmlnoderoot.InnerText;

            //outputfilename
            xmlnoderoot = xdoc.SelectSingleNode("//velbenia/certificate/outputfilename");
            if (xmlnoderoot == null)
            {
                Program.WriteOutXml(1, outxml, string.Format("xml error {0}", inxml), null, null);
                xmlr.Close();
                return false;
            }

            string myfileout = xmlnoderoot.InnerText;

            //Type of certificate use 0 for file certificate; 1 for Windows certificate
            string cert_type = "0";
            XmlNode xmlnode = xdoc.SelectSingleNode("//velbenia/certificate/cert_type");
            if (xmlnode != null)
                cert_type = xmlnode.InnerText;
            // certificate name when type=1
            string cert_from_store_name = "";
            xmlnode = xdoc.SelectSingleNode("//velbenia/certificate/cert_from_store_name");
            if (xmlnode != null)
                cert_from_store_name = xmlnode.InnerText;
            //  certificate path name when type=0
            string cert_from_file = "";
            xmlnode = xdoc.SelectSingleNode("//velbenia/certificate/cert_from_file");
            if (xmlnode != null)
                cert_from_file = xmlnode.InnerText;
            //Password to open certificate when type=0
            string cert_Hiddenpassword = "";
            xmlnode = xdoc.SelectSingleNode("//velbenia/certificate/cert_password");
            if (xmlnode != null)
                cert_Hiddenpassword = xmlnode.InnerText;
            // cert_password wins; cert_Hiddenpassword is read only when cert_password is absent or
            // empty.
            if (cert_Hiddenpassword == "")
            {
                xmlnode = xdoc.SelectSingleNode("//velbenia/certificate/cert_Hiddenpassword");
                if (xmlnode != null)
                    cert_Hiddenpassword = xmlnode.InnerText;
            }
            // The reader is closed here, but the loaded XmlDocument stays in memory for the
            // lookups that follow.
            xmlr.Close();
            //Sign Location (for text output)
            string Sign_Location = "";
            xmlnode = xdoc.SelectSingleNode("//velbenia/certificate/Sign_Location");
            if (xmlnode != null)
                Sign_Location = xmlnode.InnerText;
            //Sign Reason (for text output)
            string Sign_Reason = "";
            xmlnode = xdoc.SelectSingleNode("//velbenia/certificate/Sign_Reason");
            if (xmlnode != null)
                Sign_Reason = xmlnode.InnerText;
            //Sign ContactInfo (for text output)
            string Sign_ContactInfo = "";
            xmlnode = xdoc.SelectSingleNode("//velbenia/certificate/Sign_ContactInfo");
            if (xmlnode != null)
                Sign_ContactInfo = xmlnode.InnerText;
            //page to sign , one is the first, negative counts from the end
            string Sign_Page = "1";
            xmlnode = xdoc.SelectSingleNode("//velbenia/certificate/Sign_Page");
            if (xmlnode != null)
                Sign_Page = xmlnode.InnerText;
            //signature position rectangle
            string SignPos_x = "-200";
            string SignPos_y = "-100";
            string SignPos_width = "100";
            string SignPos_height = "50";
            //SignPos_width
            xmlnode = xdoc.SelectSingleNode("//velbenia/certificate/SignPos");
            if (xmlnode != null)
            {
                // When SignPos is present, all four attributes are read from it and replace the
                // defaults.
                SignPos_x = xmlnode.Attributes["SignPos_x"].Value;
                SignPos_y = xmlnode.Attributes["SignPos_y"].Value;
                SignPos_width = xmlnode.Attributes["SignPos_width"].Value;
                SignPos_height = xmlnode.Attributes["SignPos_height"].Value;
            }
            string result = "";
            PDFOpen pdfOpen = new PDFOpen();
            // The input is opened with no password; a failure is reported with code 1 and returns
            // false.
            if (!pdfOpen.LoadPDFFixedDocument(myfilein, "", ref result))
            {
                Program.WriteOutXml(1, outxml, result, null, null);
                Console.WriteLine(result);
                return false;
            }
            // A single field named Signature receives the CMS signature and a display rectangle,
            // and is added to the chosen page.
            PDFSignatureField oField = new PDFSignatureField("Signature");

            try
            {
                PDFCmsDigitalSignature signature = new PDFCmsDigitalSignature();
                if (cert_type == "0")
                {
                    //Read certificate from file
                    if (!File.Exists(cert_from_file))
                    {
                        Program.WriteOutXml(1, outxml, string.Format("certificate file doesnt exist {0}", cert_from_file), null, null);
                        // A missing certificate file is reported with code 1, yet returns true
                        // like the other errors found after the PDF is opened.
                        return true;
                    }
                    signature.Certificate = new
                     X509Certificate2(cert_from_file,
                       cert_Hiddenpassword,
                       X509KeyStorageFlags.Exportable);
                }
                else
                {
                    //open from certificate store
                    X509Store store = new
                      X509Store(StoreName.My, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.ReadOnly);
                    // The first search keeps only valid certificates whose subject matches; if
                    // none are found, the second search accepts any match, and the first match is
                    // used.
                    X509Certificate2Collection certCollection =
                      store.Certificates.Find(X509FindType.FindBySubjectName,
                        cert_from_store_name,
                        true);
                    if (certCollection.Count == 0)
                    {
                        certCollection =
                         store.Certificates.Find(X509FindType.FindBySubjectName,
                           cert_from_store_name,
                           false);
                    }
                    signature.Certificate = certCollection[0];
                    store.Close();
                }
                // When the certificate itself is signed with the given identifier or reports
                // sha1RSA, the signature digest is set to SHA-1 too; otherwise the library's
                // default digest stays.
                if ((signature.Certificate.SignatureAlgorithm.Value == "1.2.840.113549.1.1.5") || (signature.Certificate.SignatureAlgorithm.FriendlyName == "sha1RSA"))
                {
                    signature.SignatureDigestAlgorithm = PDFDigitalSignatureDigestAlgorithm.Sha1;
                }
                signature.Location = Sign_Location;
                signature.Reason = Sign_Reason;
                signature.ContactInfo = Sign_ContactInfo;
                oField.Signature = signature;


                //Get page to sign
                int ipage = Convert.ToInt32(Sign_Page);
                if (ipage < 0)
                {
                    //take negative count starting from end document
                    ipage = ipage * -1;
                    if (pdfOpen.m_PdfFixedDoc.Pages.Count() >= ipage)
                    {
                        ipage = pdfOpen.m_PdfFixedDoc.Pages.Count() - ipage;
                    }
                    else
                    {
                        Program.WriteOutXml(1, outxml, "Invalid page position: " + Sign_Page, null, null);
                        return true;
                    }
                }
                else
                    if ((ipage <= pdfOpen.m_PdfFixedDoc.Pages.Count()) && (ipage > 0))
                {
                    ipage = ipage - 1;
                }

                else
                {
                    Program.WriteOutXml(1, outxml, "Invalid page position: " + Sign_Page, null, null);
                    return true;
                }

                //put the signature is the document
                int x = Convert.ToInt32(SignPos_x);
                int y = Convert.ToInt32(SignPos_y);
                int width = Convert.ToInt32(SignPos_width);
                int height = Convert.ToInt32(SignPos_height);
                PDFPage oPage = pdfOpen.m_PdfFixedDoc.Pages[ipage];
                if (x < 0)
                {
                    x = (int)oPage.Width - (x * -1);
                }
                if (y < 0)
                {
                    y = (int)oPage.Height - (y * -1);
                }

                // The field's first widget receives the rectangle that sets where the signature
                // appears on the page.
                oField.Widgets[0].DisplayRectangle = new
                  PDFDisplayRectangle(x,
                    y,
                    width,
                    height);
                oPage.Fields.Add(oField);
                try
                {
                    //save
                    pdfOpen.m_PdfFixedDoc.Save(myfileout);
                }
                catch (System.Security.Cryptography.CryptographicException cex)
                {
                    // at the 15th sep 2016 i find some certificates then works only with sha1
                    // erros: 
                    //System.Security.Cryptography.CryptographicException: Invalid algorithm specified.
                       // at System.Security.Cryptography.X509Certificates.X509Utils._SignWithKey(PrivateKey keyHandle, Byte[] encodedToBeSigned, Int32 hashType)
                       // at System.Security.Cryptography.X509Certificates.X509Utils.SignWithKey(RSA rsa, Byte[] encodedToBeSigned, Int32 hashAlgId, Boolean publicOnly)
                       // at O2S.Components.PDF4NET.DigitalSignatures.PDFBaseDigitalSignature.SignData(RSACryptoServiceProvider rsa, PDFDigitalSignatureDigestAlgorithm signatureDigestAlgorithm, Byte[] digestedData)
                       // at O2S.Components.PDF4NET.DigitalSignatures.PDFCmsDigitalSignature.ComputeSignature(Stream data, RSACryptoServiceProvider rsa, PDFDigitalSignatureDigestAlgorithm signatureDigestAlgorithm)
                       // at O2S.Components.PDF4NET.DigitalSignatures.PDFBaseDigitalSignature.ComputeSignatureDictionary(Stream data, PDFDigitalSignatureDigestAlgorithm signatureDigestAlgorithm)
                       // at O2S.Components.PDF4NET.DigitalSignatures.PDFCmsDigitalSignature.ComputeSignatureDictionary(Stream data)
                       // at O2S.Components.PDF4NET.Forms.PDFSignatureField.ComputeSignature(Stream metaDataStream)
                       // at O2S.Components.PDF4NET.Forms.PDFSignatureField.WillSaveField(PDFPage inPage)
                       // at O2S.Components.PDF4NET.PDFDocument.Save(ISerializationContext serializationContext)
                       // at O2S.Components.PDF4NET.PDFDocument.Save(String filePath)
                    if (cex.Message.IndexOf("Invalid algorithm specified.")> -1)
                    {
                        // Retries the save once with a SHA-1 digest; a second failure goes on to
                        // the outer catch.
                        signature.SignatureDigestAlgorithm = PDFDigitalSignatureDigestAlgorithm.Sha1;
                        pdfOpen.m_PdfFixedDoc.Save(myfileout);

                    }
                    else
                    {
                        // Other cryptographic errors are rethrown to the outer catch, which writes
                        // code 1.
                        throw cex;
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }


                // Success is written with code 0 and an empty message.
                Program.WriteOutXml(0, outxml, "", null, null);
            }
            catch (Exception ae)
            {
                // Any exception after the PDF is opened, including bad numbers or a failed save,
                // is printed and written to outxml with code 1.
                Console.WriteLine("Exception saving" + ae.Message);
                Program.WriteOutXml(1, outxml, string.Format("Exception saving digital signed pdf {0}", ae.Message), null, null);
            }


            return true;
        }
    }
}
