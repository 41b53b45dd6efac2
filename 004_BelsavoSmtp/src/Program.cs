/*
 * Sends one email described by an XML request file and records the outcome in an XML result file.
 * Main first checks the third argument against a fixed constant or against the MD5 hex digest that
 * CalculateMD5Hash2 computes from a fixed prefix plus the input path. It then reads the first
 * connect and message elements into local settings and builds a MailMessage with recipients, a
 * body and attachments. An HTML body's cid:DISKFILE(path) references become embedded images. After
 * SmtpClient sends the message, the out file gets a Belsavo_SMTP_conn element with outcode 0, and
 * any exception inside the try writes outcode 1 with the error text instead.
 */
using System;
using System.Net.Mail;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace BelsavoSmtp
{
    class Program
    {
        /// <summary>
        /// Arguments are, in order, the input XML path, the output XML path and the password; any
        /// arguments after the third are ignored.
        /// </summary>
        static void Main(string[] args)
        {
            // With fewer than three arguments, Main only prints a message and writes no out file.
            if (args == null || args.GetLength(0) < 3)
            {
                Console.WriteLine("Invalid params");
                return;
            }

            string strFileParam = args[0];
            string strOutFile = args[1];
            string strPasswordParam = args[2];
            Console.WriteLine("input file: \t" + strFileParam);
            Console.WriteLine("out file: \t" + strOutFile);
            // Because the input path string is part of the hashed text, the same file named by a
            // different path, such as a relative one, needs a different password.
            if (strPasswordParam != "<DEBUG_PASSWORD>")
            {
                string strHashtoCheckComputed = CalculateMD5Hash2("<HASH_SALT>" + strFileParam);
                // CalculateMD5Hash2 returns uppercase hex, so uppercasing the argument lets a
                // lowercase digest match too.
                strPasswordParam = strPasswordParam.ToUpper();
                if (strHashtoCheckComputed != strPasswordParam)
                {
                    // This failure returns before the try, so no out file is written.
                    Console.WriteLine("");
                    Console.WriteLine("Security error");
                    return;
                }
            }

            XmlTextWriter xtw = null;
            XmlTextReader tr = null;
            XmlDocument doc = null;
            
            try
            {
                // WhitespaceHandling.None keeps whitespace-only text out of the loaded tree, so
                // the attachments loop below does not see the indentation between child elements;
                // a null XmlResolver stops external resources from being fetched.
                tr = new XmlTextReader(strFileParam) { WhitespaceHandling = WhitespaceHandling.None, XmlResolver = null };
                doc = new XmlDocument();
                doc.Load(tr);

                // The "//" path matches the first element of that name anywhere in the document,
                // and any later duplicates are ignored.
                XmlNode node_cnn = doc.SelectSingleNode("//connect");
                XmlNode node_msg = doc.SelectSingleNode("//message");
                if (node_cnn == null)
                    throw new ArgumentException("Node connect cannot be null", "original");
                if (node_msg == null)
                    throw new ArgumentException("Node message cannot be null", "original");

                MailMessage msg = new MailMessage();

                //Connessione SMTP
                XmlAttribute attr;
                attr = (XmlAttribute)node_cnn.Attributes.GetNamedItem("strSMTPserver");
                if (attr == null)
                    throw new ArgumentException("Parameter SMTPserver cannot be null", "original");
                string strSMTPserver = attr.Value;

                attr = (XmlAttribute)node_cnn.Attributes.GetNamedItem("strSMTPport");
                if (attr == null)
                    throw new ArgumentException("Parameter SMTPport cannot be null", "original");
                // The port stays a string until Convert.ToInt32 in the SmtpClient initializer, so
                // a non-numeric value only fails there, with a FormatException that the catch
                // reports as outcode 1.
                string strSMTPport = attr.Value;

                //Autenticazione
                string strSMTPUser = "";
                attr = (XmlAttribute)node_cnn.Attributes.GetNamedItem("strSMTPUser");
                if (attr != null) strSMTPUser = attr.Value;

                string strSMTPPassword = "";
                attr = (XmlAttribute)node_cnn.Attributes.GetNamedItem("strSMTPPassword");
                if (attr != null) strSMTPPassword = attr.Value;

                bool bSMTPssl = false;
                attr = (XmlAttribute)node_cnn.Attributes.GetNamedItem("strSMTPssl");
                // Only the exact lowercase text "true" enables a flag; "True" or "1" leave it
                // false.
                if (attr != null) bSMTPssl = (attr.Value == "true");

                bool bSMTPtls = false;
                attr = (XmlAttribute)node_cnn.Attributes.GetNamedItem("strSMTPtls");
                if (attr != null) bSMTPtls = (attr.Value == "true");

                // The timeout is in seconds and defaults to 180; it is multiplied by 1000 later
                // because SmtpClient.Timeout is in milliseconds, so "30" becomes 30000.
                string strSMTPtimeout = "180";
                attr = (XmlAttribute)node_cnn.Attributes.GetNamedItem("strSMTPtimeout");
                if (attr != null) strSMTPtimeout = attr.Value;

                //Messaggi
                attr = (XmlAttribute)node_msg.Attributes.GetNamedItem("strMsgFrom");
                if (attr == null)
                    throw new ArgumentException("Parameter MsgFrom cannot be null", "original");
                string strMsgFrom = attr.Value;

                attr = (XmlAttribute)node_msg.Attributes.GetNamedItem("strMsgFromName");
                string strMsgFromName = "";
                if (attr != null) strMsgFromName = attr.Value;

                attr = (XmlAttribute)node_msg.Attributes.GetNamedItem("strMsgTo");
                if (attr == null)
                    throw new ArgumentException("Parameter MsgTo cannot be null", "original");
                string strMsgTo = attr.Value;

                string strMsgCC = "";
                attr = (XmlAttribute)node_msg.Attributes.GetNamedItem("strMsgCC");
                if (attr != null) strMsgCC = attr.Value;

                string strMsgBCC = "";
                attr = (XmlAttribute)node_msg.Attributes.GetNamedItem("strMsgBCC");
                if (attr != null) strMsgBCC = attr.Value;

                string strMsgSubject = "";
                attr = (XmlAttribute)node_msg.Attributes.GetNamedItem("strMsgSubject");
                if (attr != null) strMsgSubject = attr.Value;

                string strMsgBody = "";
                attr = (XmlAttribute)node_msg.Attributes.GetNamedItem("strMsgBody");
                if (attr != null) strMsgBody = attr.Value;

                bool bMsgUseHtml = false;
                attr = (XmlAttribute)node_msg.Attributes.GetNamedItem("strMsgUseHtml");
                if (attr != null) bMsgUseHtml = (attr.Value == "true");

                //Corpo del messaggio
                msg.From = new MailAddress(strMsgFrom, strMsgFromName);

                string[] arrAddresses = strMsgTo.Split(new char[] { ';' });
                foreach (string el in arrAddresses)
                    if (el.Trim() != "")
                        msg.To.Add(el);

                arrAddresses = strMsgCC.Split(new char[] { ';' });
                foreach (string el in arrAddresses)
                    if (el.Trim() != "")
                        msg.CC.Add(el);

                arrAddresses = strMsgBCC.Split(new char[] { ';' });
                foreach (string el in arrAddresses)
                    if (el.Trim() != "")
                        msg.Bcc.Add(el);

                msg.Subject = strMsgSubject;
                msg.IsBodyHtml = bMsgUseHtml;

                int iIdImgCount = 0;
                if (msg.IsBodyHtml)
                {
                    List<string> lsFilePath = new List<string>();
                    // For a body containing cid:DISKFILE(c:\a.jpg), strSrc starts after "cid:" and
                    // runs through ")", giving "DISKFILE(c:\a.jpg)". Substring(9, length - 10)
                    // strips the 9-character "DISKFILE(" and the closing ")", leaving c:\a.jpg.
                    int iIdx = strMsgBody.IndexOf("cid:DISKFILE(");
                    while (iIdx > -1)
                    {
                        int iEnd = strMsgBody.IndexOf(")", iIdx);
                        if (iEnd > -1)
                        {
                            string strSrc = strMsgBody.Substring(iIdx + 4, (iEnd + 1) - (iIdx + 4));

                            //cid:DISKFILE(c:\images\castello.jpg)
                            string strFilePath = strSrc.Substring(9, strSrc.Length - 10);

                            if (System.IO.File.Exists(strFilePath))
                            {
                                // The counter only advances for files that exist, so the n-th
                                // listed file gets ID0000n. This matches the index i that the
                                // LinkedResource loop uses to rebuild the same id.
                                string strValue = string.Format("ID{0:00000}", iIdImgCount);

                                // Replace rewrites every occurrence of the same reference, so an
                                // image referenced twice becomes a single content id and is read
                                // only once. The body keeps "cid:ID00000", which no longer matches
                                // the search text.
                                strMsgBody = strMsgBody.Replace(strSrc, strValue);

                                lsFilePath.Add(strFilePath);
                                iIdImgCount++;
                            }
                        }
                        // Searching from iIdx + 4 moves past the current match, so a reference to
                        // a missing file, or one with no closing ")", is left unchanged in the
                        // body and the loop still ends.
                        iIdx = strMsgBody.IndexOf("cid:DISKFILE(", iIdx + 4);
                    }

                    if (lsFilePath.Count > 0)
                    {
                        // The body text is not changed back if no referenced file exists; the else
                        // branch then sends it with any unresolved cid:DISKFILE references left as
                        // written.
                        AlternateView avHtmlBody = AlternateView.CreateAlternateViewFromString(strMsgBody, null, "text/html");

                        for (int i = 0; i < lsFilePath.Count; i++)
                        {
                            // Each image is read fully into memory and labelled as JPEG whatever
                            // its real format.
                            LinkedResource lrImage = new LinkedResource(new System.IO.MemoryStream(System.IO.File.ReadAllBytes(lsFilePath[i])), "image/jpeg");

                            lrImage.ContentId = string.Format("ID{0:00000}", i);
                            lrImage.ContentType = new System.Net.Mime.ContentType("image/jpg");
                            avHtmlBody.LinkedResources.Add(lrImage);
                        }

                        msg.AlternateViews.Add(avHtmlBody);
                        // Mono's SmtpClient drops the linked resources of a single view when the
                        // body is null; an empty body adds no part on .NET.
                        msg.Body = "";
                    }
                    else
                    {
                        msg.Body = (strMsgBody);
                    }
                    
                }
                else
                {
                    msg.Body = (strMsgBody);
                }

                //Allegati
                XmlNode node_att = doc.SelectSingleNode("//attachments");
                // Each child element of the first attachments element must carry desc and file
                // attributes. An empty desc sends the file under its own name, and any other desc
                // becomes the attachment name with an octet-stream media type.
                for (int i = 0; i < node_att.ChildNodes.Count; i++)
                {
                    XmlNode node = node_att.ChildNodes[i];

                    string desc = node.Attributes["desc"].Value;
                    if (desc != "")
                    {
                        System.Net.Mime.ContentType type = new System.Net.Mime.ContentType();
                        type.MediaType = "application/octet-stream";
                        type.Name = desc;

                        Attachment attachment = new Attachment(node.Attributes["file"].Value, type);
                        // Mono names the attachment after the file; desc is the name to send.
                        attachment.Name = desc;
                        msg.Attachments.Add(attachment);
                    }
                    else
                    {
                        Attachment attachment = new Attachment(node.Attributes["file"].Value);
                        msg.Attachments.Add(attachment);
                    }
                }


                // The document is already fully loaded into doc, so the reader can be closed
                // before the potentially slow send.
                tr.Close();

                // The initializer runs its assignments in the order written, so Credentials is
                // assigned after UseDefaultCredentials. SmtpClient has one EnableSsl switch, so
                // the ssl and tls flags both turn it on.
                SmtpClient smtpClient = new SmtpClient()
                    {
                        UseDefaultCredentials = Environment.OSVersion.Platform == PlatformID.Win32NT
                        ,Host = strSMTPserver
                        ,Port = Convert.ToInt32(strSMTPport)
                        ,EnableSsl = (bSMTPssl || bSMTPtls)
                        ,Credentials = new System.Net.NetworkCredential(strSMTPUser, strSMTPPassword)
                    };
                int iTimeout = Convert.ToInt32(strSMTPtimeout);
                smtpClient.Timeout = iTimeout * 1000;
                // Send blocks until the server accepts the message or the timeout passes, and any
                // failure goes to the catch below.
                smtpClient.Send(msg);

                //OK Response
                xtw = new XmlTextWriter(strOutFile, null);
                xtw.WriteStartDocument();
                xtw.WriteStartElement("Belsavo_SMTP_conn");
                xtw.WriteAttributeString("outcode", "0");
                xtw.WriteEndElement(); //Belsavo_SMTP_conn
                xtw.WriteEndDocument();
                xtw.Close();

                //Dispose Attachments
                foreach (Attachment a in msg.Attachments)
                {
                    a.Dispose();
                }

                msg.Dispose();
            }
            catch (Exception ex)
            {
                // If writing the success file is what failed, the writer is closed first so the
                // file can be recreated with outcode 1.
                if (xtw != null) xtw.Close();

                xtw = new XmlTextWriter(strOutFile, null);
                xtw.WriteStartDocument();
                xtw.WriteStartElement("Belsavo_SMTP_conn");
                    xtw.WriteAttributeString("outcode", "1");
                    // errormessage holds only the outer exception's message. errorinfo, written
                    // only when an inner exception exists, holds that inner exception's full text,
                    // including its stack trace.
                    xtw.WriteElementString("errormessage", ex.Message);
                    if (ex.InnerException != null)
                    xtw.WriteElementString("errorinfo", ex.InnerException.ToString());
                xtw.WriteEndElement(); //Belsavo_SMTP_conn
                xtw.WriteEndDocument();
                xtw.Close();
                Console.WriteLine("");
                Console.WriteLine("error: \r\n{0}", ex.ToString());
            }
        }

        /// <summary>
        /// The input is encoded as UTF-8 and hashed to 16 bytes. BitConverter.ToString gives pairs
        /// such as "9E-10-..." and removing the dashes leaves 32 uppercase hex characters.
        /// </summary>
        public static string CalculateMD5Hash2(string input)
        {
            //step 1, calculate MD5 hash from input
            System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            //step 2, convert byte array to hex string
            return BitConverter.ToString(hash).Replace("-", "");
        }
    }
}
