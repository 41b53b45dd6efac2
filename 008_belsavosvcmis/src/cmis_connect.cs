/*
 * Reads an XML request file, connects to a CMIS server over the AtomPub binding with the host,
 * user and password it names, and writes an XML response file whose root element belsavo_cmis
 * carries an outcode and an errorinfo attribute. The three public entry points follow one pattern:
 * load the input, check the required nodes one at a time, connect, write a success document, and
 * on a missing node or a failed connection reach the saliendo label, which writes an error
 * document while found is still 0. cmis_connect_info lists repositories. cmis_repository_info
 * describes one repository and its folder tree through the recursive WriteFoldersAndChilds.
 * upload_batch opens a session and calls UploadDocument once per listed file; UploadDocument
 * relies on CreateFolder, GetMimeType and CreateData.
 */
using System;
using System.Xml;
using DotCMIS;
using DotCMIS.Client;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DotCMIS.Client.Impl;
using DotCMIS.Enums;
using System.Globalization;
using System.Reflection;
using DotCMIS.Data.Impl;
using DotCMIS.Data.Extensions;
using DotCMIS.Data;
using DotCMIS.Exceptions;

namespace belsavo_svcmis
{
    /// <summary>
    /// Holds only static methods and no fields, so each entry point opens its own reader, session
    /// and output writer, and calls share no state.
    /// </summary>
    class cmis_connect
    {
        /// <summary>
        /// Writes the id and name of each repository the server reports to xout. Otherwise it
        /// writes an error document that names the first missing connect node or carries the
        /// connection error. If the input cannot be parsed, only a console message is produced and
        /// xout is not written.
        /// </summary>
        public static void cmis_connect_info(string xin, string xout)
        {
            XmlTextWriter xmlw = null;
            XmlTextReader xmlr = null;
            XmlDocument xmld = null;

            // Each entry point builds its reader the same way. With a null XmlResolver the reader
            // resolves no external resources, such as DTDs or entities, that the input refers to.
            xmlr = new XmlTextReader(xin);
            xmld = new XmlDocument();
            // Whitespace-only nodes are dropped while loading. Text inside elements is kept as
            // written, so the InnerText values read later are not trimmed.
            xmlr.WhitespaceHandling = WhitespaceHandling.None;
            xmlr.XmlResolver = null;

            try
            {
                // A parse failure returns at once, before any output writer exists, so a malformed
                // request leaves the caller with no response file at all.
                xmld.Load(xmlr);
            }
            catch (Exception)
            {
                Console.WriteLine("Invalid input file");
                return;
            }

            // found becomes 1 only after the success document has been written completely. The
            // saliendo block checks it to decide whether to write the error document, and desc
            // carries the reason shown there.
            int found = 0;
            string desc = "";



            // The nodes are checked in the order host, User, Password. The first absent node sets
            // desc and skips all later steps, so the error names only that node. XPath is case
            // sensitive: User and Password must be capitalized and host must be lower case.
            var hostnode = xmld.SelectSingleNode("//chronocmis/connect/host");
            if (hostnode == null) desc = "//chronocmis/connect/host node";
            else
            {

                var usernode = xmld.SelectSingleNode("//chronocmis/connect/User");
                if (usernode == null) desc = "//chronocmis/connect/user node";
                else
                {

                    var passnode = xmld.SelectSingleNode("//chronocmis/connect/Password");
                    if (passnode == null) desc = "//chronocmis/connect/Password node";
                    else
                    {

                        Dictionary<string, string> parameters = new Dictionary<string, string>();

                        string host = hostnode.InnerText;
                        string user = usernode.InnerText;
                        string password = passnode.InnerText;


                        parameters[SessionParameter.User] = user;
                        parameters[SessionParameter.Password] = password;

                        // Only the AtomPub binding is used, so host has to be the AtomPub service
                        // URL that DotCMIS connects to.
                        parameters[SessionParameter.BindingType] = "atompub";


                        parameters[SessionParameter.AtomPubUrl] = host;




                        Console.WriteLine("Connecting to CMIS server repository {0}", host);
                        IList<IRepository> repositories = null;
                        



                        try
                        {
                            // GetRepositories is the first call that contacts the server. Any
                            // exception it throws, such as a rejected login or an unreachable
                            // host, becomes a Connection Error message, and control jumps to
                            // saliendo with found still 0.
                            repositories = SessionFactory.NewInstance().GetRepositories(parameters);

                        }
                        catch (Exception ex)
                        {
                            desc = "Connection Error: " + ex.Message;
                            goto saliendo;

                        }

                        // The output writer is created only after the connection succeeds, so a
                        // failed connection leaves xout entirely to the error branch. A null
                        // encoding makes the writer use UTF-8.
                        xmlw = new XmlTextWriter(xout, null);

                        // Abriendo Documento
                        xmlw.WriteStartDocument();
                        xmlw.WriteStartElement("belsavo_cmis");
                        xmlw.WriteAttributeString("outcode", "ok");
                        xmlw.WriteAttributeString("errorinfo", "");
                        xmlw.WriteAttributeString("version", Assembly.GetExecutingAssembly().GetName().Version.ToString());

                        xmlw.WriteStartElement("repositories");

                        // Each repository becomes an empty repository element with name and id
                        // attributes. An empty list still gives an empty repositories element, and
                        // the outcome still counts as ok.
                        foreach (IRepository repoit in repositories)
                        {
                            xmlw.WriteStartElement("repository");
                            xmlw.WriteAttributeString("name", repoit.Name);
                            xmlw.WriteAttributeString("id", repoit.Id);
                            xmlw.WriteEndElement();

                        }
                        // These end calls close repositories and then belsavo_cmis, matching the
                        // two start elements above in reverse order.
                        xmlw.WriteEndElement();


                        xmlw.WriteEndElement();
                        xmlw.WriteEndDocument();

                        xmlw.Close();
                        found = 1;
                    }
                }
            }
        // This label is reached both by falling through after the nesting and by the goto on a
        // connection failure. When found is 0, xout is created anew and holds only the root
        // element with outcode error and desc. This error document also carries the version
        // attribute, which the other two methods leave out of theirs.
        saliendo:
            if (found == 0)
            {
                xmlw = new XmlTextWriter(xout, null);

                // Abriendo Documento
                xmlw.WriteStartDocument();
                xmlw.WriteStartElement("belsavo_cmis");
                xmlw.WriteAttributeString("outcode", "error");
                xmlw.WriteAttributeString("errorinfo", desc);
                xmlw.WriteAttributeString("version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                xmlw.WriteEndElement();
                xmlw.WriteEndDocument();

                xmlw.Close();


            }

        }

        /// <summary>
        /// Writes one folder element for each direct child folder of folder and recurses into each
        /// child before closing its element, so the nesting of the XML follows the folder tree
        /// depth first. Every level needs its own server call, because GetFolderTree is asked for a
        /// depth of 1. Any exception at a level is caught and logged, and the method returns
        /// quietly so the caller keeps going.
        /// </summary>
        static void WriteFoldersAndChilds(XmlTextWriter xmlw, IFolder folder)
        {
            try
            {
                Console.WriteLine("Populating folder {0}", folder.Path);

                // A depth of 1 asks only for the immediate child folders. The recursive call
                // further down supplies the deeper levels.
                IList<ITree<IFileableCmisObject>> children = folder.GetFolderTree(1);
                
                Console.WriteLine("Populating 1.1");

                if (children == null) return;

                Console.WriteLine("Populating 1.2");

                foreach (var child in children)
                {


                    Console.WriteLine("Populating 1.3");


                    // The base type is compared through its string form. Only items whose base
                    // type object is the library's FolderType class pass, and everything else is
                    // skipped without output.
                    if (child.Item.BaseType.ToString() == "DotCMIS.Client.Impl.FolderType")
                    {
                        Console.WriteLine("Populating 1.4");
                        IFolder childFolder = (IFolder)child.Item;
                        // A direct cast throws, rather than yielding null, when the item is not a
                        // folder. Such an exception would be handled by the catch at the end of
                        // this method.
                        if (childFolder != null)
                        {
                            Console.WriteLine("Populating 1.5");
                            xmlw.WriteStartElement("folder");
                            Console.WriteLine("Folder id {0}", childFolder.Id);
                            xmlw.WriteAttributeString("Id", childFolder.Id);
                            Console.WriteLine("Folder Name {0}", childFolder.Name);
                            xmlw.WriteAttributeString("Name", childFolder.Name.ToString());
                            Console.WriteLine("Folder BaseType {0}", childFolder.BaseType);
                            xmlw.WriteAttributeString("BaseType", childFolder.BaseType.ToString());
                            Console.WriteLine("Folder CreatedBy {0}", childFolder.CreatedBy);
                            xmlw.WriteAttributeString("CreatedBy", childFolder.CreatedBy);
                            Console.WriteLine("Folder CreationDate {0}", childFolder.CreationDate);
                            // CreationDate goes through the default ToString, so the date text
                            // follows the culture settings of the machine running the tool.
                            xmlw.WriteAttributeString("CreationDate", childFolder.CreationDate.ToString());
                            Console.WriteLine("Folder Path {0}", childFolder.Path);
                            xmlw.WriteAttributeString("Path", childFolder.Path);

                            // Each allowed action becomes an empty element named after the action.
                            // For example, an action named canGetChildren gives <canGetChildren/>,
                            // so action names must be valid XML element names.
                            if (childFolder.AllowableActions.Actions != null)
                            {
                                xmlw.WriteStartElement("AllowableActions");

                                foreach (var s in childFolder.AllowableActions.Actions)
                                {
                                    Console.WriteLine("Allow action {0}", s);

                                    xmlw.WriteStartElement(s);
                                    xmlw.WriteEndElement();

                                }
                                xmlw.WriteEndElement();


                            }

                            // Only the name of each extension is written. Extension values and
                            // children are not written.
                            if (childFolder.AllowableActions.Extensions != null)
                            {
                                xmlw.WriteStartElement("Extensions");

                                var extensions = (IList<ICmisExtensionElement>)childFolder.AllowableActions.Extensions;

                                foreach (ICmisExtensionElement extension in extensions)
                                {
                                    Console.WriteLine("Extension {0}", extension.Name);
                                    xmlw.WriteStartElement("Extension");
                                    xmlw.WriteAttributeString("name", extension.Name);

                                    xmlw.WriteEndElement();
                                }
                                xmlw.WriteEndElement();

                            }
                            // The recursion runs before WriteEndElement, which places the child's
                            // own subfolders inside the child's folder element.
                            WriteFoldersAndChilds(xmlw, childFolder);
                            xmlw.WriteEndElement();


                        }
                    }



                }
                Console.WriteLine("End Populating folder {0}", folder.Name);
            }
            catch (Exception)
            {
                // Errors are only logged to the console; the output contains no marker showing
                // that this level was cut short.
                Console.WriteLine("Error populating folder {0}", folder.Name);

                return;

            }
            return;
        }

        /// <summary>
        /// Writes the identity of one repository, chosen by query/repositoryid, together with its
        /// root folder and the whole folder tree beneath it, or writes an error document. It reads
        /// the same three connect nodes as cmis_connect_info and adds the repository id. Its error
        /// document has no version attribute.
        /// </summary>
        public static void cmis_repository_info(string xin, string xout)
        {
            XmlTextWriter xmlw = null;
            XmlTextReader xmlr = null;
            XmlDocument xmld = null;

            xmlr = new XmlTextReader(xin);
            xmld = new XmlDocument();
            xmlr.WhitespaceHandling = WhitespaceHandling.None;
            xmlr.XmlResolver = null;

            try
            {
                xmld.Load(xmlr);
            }
            catch (Exception)
            {
                Console.WriteLine("Invalid input file");
                return;
            }

            int found = 0;
            string desc = "";



            var hostnode = xmld.SelectSingleNode("//chronocmis/connect/host");
            if (hostnode == null) desc = "//chronocmis/connect/host node";
            else
            {

                var usernode = xmld.SelectSingleNode("//chronocmis/connect/User");
                if (usernode == null) desc = "//chronocmis/connect/user node";
                else
                {

                    var passnode = xmld.SelectSingleNode("//chronocmis/connect/Password");
                    if (passnode == null) desc = "//chronocmis/connect/Password node";
                    else
                    {

                        // The repository id is read from the query section here, while
                        // upload_batch reads it from the connect section.
                        var repoidnode = xmld.SelectSingleNode("//chronocmis/query/repositoryid");
                        if (repoidnode == null) desc = "//chronocmis/connect/repositoryid node";
                        else
                        {

                            Dictionary<string, string> parameters = new Dictionary<string, string>();


                            string host = hostnode.InnerText;
                            string user = usernode.InnerText;
                            string password = passnode.InnerText;

                            parameters[SessionParameter.User] = user;
                            parameters[SessionParameter.Password] = password;

                            parameters[SessionParameter.BindingType] = "atompub";
                            parameters[SessionParameter.AtomPubUrl] = host;



                            Console.WriteLine("Connecting to CMIS repository server {0}", host);
                            SessionFactory factory = null;
                            IList<IRepository> repositories = null;



                            try
                            {
                                // The factory is kept in a variable because it is used again below
                                // to open the session.
                                factory = SessionFactory.NewInstance();
                                repositories = factory.GetRepositories(parameters);

                            }
                            catch (Exception ex)
                            {
                                desc = "Connection Error: " + ex.Message;
                                goto saliendo;

                            }
                            Console.WriteLine("Connection Ok");

                            // nr is the position of the first repository whose Id equals the
                            // requested text exactly, and the comparison is case sensitive. A
                            // value of -1 means no repository matched. For example, with ids A, B
                            // and C and a request for B, n counts 0 then 1, and nr becomes 1.
                            int nr = -1;
                            int n = 0;
                            foreach (IRepository repo in repositories)
                            {

                                if (repo.Id == repoidnode.InnerText)
                                {
                                    nr = n;
                                    break;
                                }
                                n++;
                            }


                            if (nr >= 0)
                            {

                                // The repository list is fetched a second time and the entry at
                                // index nr opens the session. This relies on the server returning
                                // the repositories in the same order both times.
                                ISession session = factory.GetRepositories(parameters)[nr].CreateSession();

                                xmlw = new XmlTextWriter(xout, null);

                                // Abriendo Documento
                                xmlw.WriteStartDocument();
                                xmlw.WriteStartElement("belsavo_cmis");
                                xmlw.WriteAttributeString("outcode", "ok");
                                xmlw.WriteAttributeString("errorinfo", "");
                                xmlw.WriteAttributeString("version", Assembly.GetExecutingAssembly().GetName().Version.ToString());


                                // Repository information
                                xmlw.WriteStartElement("repository");

                                // Each repository detail is echoed to the console before it is
                                // written as an attribute of the repository element.
                                Console.WriteLine("Repository id {0}", session.RepositoryInfo.Id);
                                xmlw.WriteAttributeString("Id", session.RepositoryInfo.Id);
                                Console.WriteLine("Repository Name {0}", session.RepositoryInfo.Name);
                                xmlw.WriteAttributeString("Name", session.RepositoryInfo.Name);
                                Console.WriteLine("Repository VendorName {0}", session.RepositoryInfo.VendorName);
                                xmlw.WriteAttributeString("Vendor", session.RepositoryInfo.VendorName);
                                Console.WriteLine("Repository ProductName {0}", session.RepositoryInfo.ProductName);
                                xmlw.WriteAttributeString("ProductName", session.RepositoryInfo.ProductName);
                                Console.WriteLine("Repository ProductVersion {0}", session.RepositoryInfo.ProductVersion);
                                xmlw.WriteAttributeString("ProductVersion", session.RepositoryInfo.ProductVersion);

                                xmlw.WriteStartElement("folders");


                                Console.WriteLine("Populating root folders");

                                // If no root folder is returned, the folders element is written
                                // empty and the outcome still counts as ok.
                                IFolder rootFolder = session.GetRootFolder();

                                if (rootFolder != null)
                                {
                                    xmlw.WriteStartElement("rootfolder");

                                    Console.WriteLine("Repository rootFolder.Id {0}", rootFolder.Id);
                                    xmlw.WriteAttributeString("Id", rootFolder.Id);
                                    Console.WriteLine("Repository rootFolder.Name {0}", rootFolder.Name);
                                    xmlw.WriteAttributeString("Name", rootFolder.Name.ToString());
                                    Console.WriteLine("Repository rootFolder.BaseType {0}", rootFolder.BaseType.ToString());
                                    xmlw.WriteAttributeString("BaseType", rootFolder.BaseType.ToString());

                                    // For the root, CreatedBy and CreationDate are written only
                                    // when present. CreationDate is a nullable date, and its text
                                    // follows the current culture.
                                    if (rootFolder.CreatedBy != null)
                                        xmlw.WriteAttributeString("CreatedBy", rootFolder.CreatedBy);
                                    
                                    if (rootFolder.CreationDate != null)
                                        xmlw.WriteAttributeString("CreationDate", rootFolder.CreationDate.ToString());

                                    xmlw.WriteAttributeString("Path", rootFolder.Path);

                                    // Actions and extensions for the root use the same element
                                    // layout as the child folders written by
                                    // WriteFoldersAndChilds.
                                    if (rootFolder.AllowableActions.Actions != null)
                                    {
                                        xmlw.WriteStartElement("AllowableActions");

                                        foreach (var s in rootFolder.AllowableActions.Actions)
                                        {
                                            xmlw.WriteStartElement(s);
                                            xmlw.WriteEndElement();

                                        }
                                        xmlw.WriteEndElement();


                                    }
                                    if (rootFolder.AllowableActions.Extensions != null)
                                    {

                                        xmlw.WriteStartElement("Extensions");

                                        var extensions = (IList<ICmisExtensionElement>)rootFolder.AllowableActions.Extensions;

                                        foreach (ICmisExtensionElement extension in extensions)
                                        {
                                            xmlw.WriteStartElement("Extension");
                                            xmlw.WriteAttributeString("name", extension.Name);

                                            xmlw.WriteEndElement();
                                        }
                                        xmlw.WriteEndElement();
                                    }



                                    Console.WriteLine("Populating folders");

                                    // The child folders are written inside rootfolder, because the
                                    // rootfolder end tag follows this call.
                                    WriteFoldersAndChilds(xmlw, rootFolder);
                                    Console.WriteLine("End populating folders");
                                    xmlw.WriteEndElement();



                                }

                                // The end tags close, in order, the folders, repository and
                                // belsavo_cmis elements. The last one has to match the start tags
                                // above, or WriteEndDocument closes whatever is still open.
                                xmlw.WriteEndElement();

                                xmlw.WriteEndElement();
                                xmlw.WriteEndElement();
                                xmlw.WriteEndDocument();

                                xmlw.Close();
                                found = 1;


                            }
                            else desc = "Repository Id not Found";

                        }
                    }
                }
            }
        // Here the error document carries only outcode and errorinfo.
        saliendo:
            if (found == 0)
            {
                xmlw = new XmlTextWriter(xout, null);

                // Abriendo Documento
                xmlw.WriteStartDocument();
                xmlw.WriteStartElement("belsavo_cmis");
                xmlw.WriteAttributeString("outcode", "error");
                xmlw.WriteAttributeString("errorinfo", desc);
                xmlw.WriteEndElement();
                xmlw.WriteEndDocument();

                xmlw.Close();


            }

        }


        /// <summary>
        /// Uploads every uploadfile listed under upload to the repository named by
        /// connect/repositoryid and records one upload element per file in a document whose outcode
        /// is exported. All seven nodes must exist before any connection is made. The ExistAction,
        /// DirType, DocumentType and VersioningState settings apply to every file in the batch. A
        /// problem with one file is written into that file's upload element and the batch
        /// continues. Only a return other than 1 from UploadDocument ends the batch, and the
        /// partial output is then replaced by an error document.
        /// </summary>
        public static void upload_batch(string xin, string xout)
        {


            XmlTextWriter xmlw = null;
            XmlTextReader xmlr = null;
            XmlDocument xmld = null;

            xmlr = new XmlTextReader(xin);
            xmld = new XmlDocument();
            xmlr.WhitespaceHandling = WhitespaceHandling.None;
            xmlr.XmlResolver = null;

            try
            {
                xmld.Load(xmlr);
            }
            catch (Exception)
            {
                Console.WriteLine("Invalid input file");
                return;
            }

            int found = 0;
            string desc = "";



            var hostnode = xmld.SelectSingleNode("//chronocmis/connect/host");
            if (hostnode == null) desc = "//chronocmis/connect/host node";
            else
            {

                var usernode = xmld.SelectSingleNode("//chronocmis/connect/User");
                if (usernode == null) desc = "//chronocmis/connect/user node";
                else
                {

                    var passnode = xmld.SelectSingleNode("//chronocmis/connect/Password");
                    if (passnode == null) desc = "//chronocmis/connect/Password node";
                    else
                    {

                        // In this method the repository id comes from the connect section, not
                        // from query.
                        var repoidnode = xmld.SelectSingleNode("//chronocmis/connect/repositoryid");
                        if (repoidnode == null) desc = "//chronocmis/connect/repositoryid node";
                        else
                        {
                            var existactionnode = xmld.SelectSingleNode("//chronocmis/upload/ExistAction");
                            if (existactionnode == null) desc = "//chronocmis/upload/ExistAction node";
                            else
                            {

                                // DirType holds the object type id for any folders created on the
                                // way to a destination. UploadDocument passes it on to
                                // CreateFolder.
                                var foldertypenode = xmld.SelectSingleNode("//chronocmis/upload/DirType");
                                if (foldertypenode == null) desc = "//chronocmis/upload/FoderType node";
                                else
                                {
                                    // An empty DocumentType falls back to cmis:document when
                                    // UploadDocument builds the properties.
                                    var documenttypenode = xmld.SelectSingleNode("//chronocmis/upload/DocumentType");
                                    if (documenttypenode == null) desc = "//chronocmis/upload/DocumentType node";
                                    else
                                    {


                                        // VersioningState is compared exactly, including case. For
                                        // a new document, Major, Minor and CheckedOut are
                                        // recognized and anything else means none. For a new
                                        // version of an existing document, only Major gives a
                                        // major version and everything else gives a minor one.
                                        var versioningstatenode = xmld.SelectSingleNode("//chronocmis/upload/VersioningState");
                                        if (versioningstatenode == null) desc = "//chronocmis/upload/VersioningState node";
                                        else
                                        {

                                            Dictionary<string, string> parameters = new Dictionary<string, string>();


                                            string host = hostnode.InnerText;
                                            string user = usernode.InnerText;
                                            string password = passnode.InnerText;

                                            parameters[SessionParameter.User] = user;
                                            parameters[SessionParameter.Password] = password;

                                            parameters[SessionParameter.BindingType] = "atompub";
                                            parameters[SessionParameter.AtomPubUrl] = host;



                                            Console.WriteLine("Connecting to repositories at CMIS {0}", host);
                                            SessionFactory factory = null;
                                            IList<IRepository> repositories = null;



                                            try
                                            {
                                                factory = SessionFactory.NewInstance();
                                                repositories = factory.GetRepositories(parameters);

                                            }
                                            catch (Exception ex)
                                            {
                                                desc = "Connection Error: " + ex.Message;
                                                goto saliendo;

                                            }


                                            int nr = -1;
                                            int n = 0;
                                            foreach (IRepository repo in repositories)
                                            {

                                                if (repo.Id == repoidnode.InnerText)
                                                {
                                                    nr = n;
                                                    break;
                                                }
                                                n++;
                                            }

                                            if (nr >= 0)
                                            {

                                                ISession session = factory.GetRepositories(parameters)[nr].CreateSession();




                                                // With no uploadfile nodes the loop does not run,
                                                // and an empty uploads element is still written with
                                                // outcode exported.
                                                XmlNodeList uploads = xmld.SelectNodes("//chronocmis/upload/uploadfile");
                                                if (uploads == null) desc = "//chronocmis/upload/uploads node";
                                                else
                                                {
                                                    int n_uploads = 0;
                                                    xmlw = new XmlTextWriter(xout, null);
                                                    xmlw.WriteStartDocument();
                                                    xmlw.WriteStartElement("belsavo_cmis");
                                                    // errorinfo is always empty here, because desc is
                                                    // set only when an earlier check fails, and this
                                                    // line is reached only after all checks pass.
                                                    xmlw.WriteAttributeString("outcode", "exported");
                                                    xmlw.WriteAttributeString("errorinfo", desc);
                                                    xmlw.WriteStartElement("uploads");


                                                    foreach (XmlNode upload in uploads)
                                                    {
                                                        // Yellow marks the progress header of each file;
                                                        // green is restored once that file has been handled.
                                                        Console.ForegroundColor = ConsoleColor.Yellow;

                                                        string localpath = "";

                                                        XmlAttribute srcatr = (XmlAttribute)upload.Attributes.GetNamedItem("src");
                                                        if (srcatr != null)
                                                        {
                                                            localpath = srcatr.Value;
                                                        }

                                                        // A missing src or a file that doesn't exist is counted
                                                        // as 0 bytes here; UploadDocument reports it as not found
                                                        // and the batch goes on.
                                                        long fsize = File.Exists(localpath) ? new FileInfo(localpath).Length : 0;

                                                        Console.WriteLine("-->Uploading {0}/{1} {2} Bytes", ++n_uploads, uploads.Count, fsize);

                                                        // UploadDocument writes and closes its own upload
                                                        // element. It returns 1 whenever the batch may go
                                                        // on, including for per-file errors. The only return
                                                        // -1 in UploadDocument follows a CMIS error raised
                                                        // while fetching the destination folder as the
                                                        // parent, and that aborts the batch here.
                                                        if(1 != UploadDocument(xmlw, session, upload, existactionnode.InnerText, foldertypenode.InnerText, documenttypenode.InnerText, versioningstatenode.InnerText, ref desc))
                                                        {
                                                            // The writer is closed so the error branch can
                                                            // create xout again. Everything written so far for
                                                            // this batch is replaced by the error document.
                                                            xmlw.Close();
                                                            goto saliendo;


                                                        }

                                                        Console.ForegroundColor = ConsoleColor.Green;
                                                    }



                                                    Console.WriteLine("    Upload finished");

                                                    xmlw.WriteEndElement();

                                                    xmlw.WriteEndElement();
                                                    xmlw.WriteEndDocument();

                                                    xmlw.Close();

                                                    // found is set only after the last end tag, so any
                                                    // failure before this point produces the error
                                                    // document instead.
                                                    found = 1;

                                                }
                                            }
                                            else desc = "Repository Id not Found";
                                        }
                                    }

                                }

                            }
                        }
                    }
                }
            }
        // This label is reached both by falling through and by a goto after a connection failure
        // or an aborted batch. The error document it writes has no version attribute.
        saliendo:
            if (found == 0)
            {
                xmlw = new XmlTextWriter(xout, null);
                xmlw.WriteStartDocument();
                xmlw.WriteStartElement("belsavo_cmis");
                xmlw.WriteAttributeString("outcode", "error");
                xmlw.WriteAttributeString("errorinfo", desc);
                xmlw.WriteEndElement();
                xmlw.WriteEndDocument();

                xmlw.Close();

            }
        }

        /// <summary>
        /// Returns the Content Type value stored in the Windows registry, under HKEY_CLASSES_ROOT,
        /// for the lower-cased extension of fileName. For example, FILE.PDF is looked up as .pdf.
        /// An extension with no key, or a key without a Content Type value, gives
        /// application/unknown. The result therefore depends on what is registered on the machine
        /// running the upload.
        /// </summary>
        private static string GetMimeType(string fileName)
        {
            string mimeType = "application/unknown";


            string ext = Path.GetExtension(fileName).ToLower();
            Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(ext);
            if (regKey != null && regKey.GetValue("Content Type") != null)
                mimeType = regKey.GetValue("Content Type").ToString();

            return mimeType;


        }

        /// <summary>
        /// Creates each missing folder along folderPath, one level at a time from the root. For
        /// each non-empty segment it tries to fetch base plus name. A CMIS error there is taken to
        /// mean the folder is absent, so the parent at base is fetched and name is created under it
        /// with type folderType. Empty segments from leading, trailing or doubled slashes are
        /// skipped. Returns false with descerror set only when a create call fails.
        /// </summary>
        public static bool CreateFolder(ISession session, string folderPath, string folderType, ref string descerror)
        {
            string[] folders = folderPath.Split('/');
            if (folders == null)
            {

                descerror = "Invalide destination path";
                return false;

            }

            string strfolderbase = "/";
            int n = 0;
            int nmax = folders.Count();

            for (n = 0; n < nmax; n++)
            {
                IFolder folder = null;
                string name = folders[n];
                // A leading slash, as in /a/b, yields an empty first segment. That segment is
                // skipped here, so the walk starts at the root.
                if (name == "") continue;

                try
                {
                    // strfolderbase always ends with a slash, so base plus name is the full path
                    // of this level. For example, it tries /a first and then /a/b.
                    folder = (IFolder)session.GetObjectByPath(strfolderbase + name);
                }
                catch (CmisBaseException)
                {
                    folder = (IFolder)session.GetObjectByPath(strfolderbase);
                    var prop = new Dictionary<string, object>();

                    prop["cmis:name"] = name;
                    // folderType comes from the DirType node and must be a folder type id the
                    // server accepts; otherwise the create call fails and the error is reported.
                    prop["cmis:objectTypeId"] = folderType;

                    try
                    {
                        var subfolder = folder.CreateFolder(prop);

                        Console.WriteLine("        Folder Created: " + subfolder.Id);
                    }
                    catch(CmisBaseException ex)
                    {
                        descerror = "CmisBaseException: error creating folder \"" + name + "\",  type: \"" + folderType + "\" - " + ex.Message;
                        return false;
                    }

                }
                // The base grows whether the folder was found or just created. For /a/b it goes
                // from / to /a/ to /a/b/.
                strfolderbase += name + "/";

            }//for n

            return true;
        }

        /// <summary>
        /// Uploads one file described by an uploadfile node and writes one upload element with src,
        /// dest, doc_p, file_p and a result. It splits dest into folder and name, creates a missing
        /// folder path, and applies ExistAction to a name that is already taken. It then creates
        /// the document or checks in a new version, sets linked properties and aspects, and closes
        /// the element. It returns 1 both on success and on per-file errors so the batch goes on,
        /// and -1 when the parent folder lookup fails with a CMIS error.
        /// </summary>
        public static int UploadDocument(XmlTextWriter xmlw, ISession session, XmlNode upload, string ExistAction, string FolderType, string DocumentType, string sVersioningState, ref string descerror)
        {

            string localpath = "";
            string destpath = "";
            string doc_p = "";
            string file_p = "";

            // A missing attribute leaves its value as an empty string. An empty src later fails
            // when the file is opened and is reported as not found.
            XmlAttribute srcatr = (XmlAttribute)upload.Attributes.GetNamedItem("src");
            if (srcatr != null)
            {
                localpath = srcatr.Value;
            }

            XmlAttribute destatr = (XmlAttribute)upload.Attributes.GetNamedItem("dest");
            if (destatr != null)
            {
                destpath = destatr.Value;
            }

            XmlAttribute docatr = (XmlAttribute)upload.Attributes.GetNamedItem("doc_p");
            if (docatr != null)
            {
                doc_p = docatr.Value;
            }

            XmlAttribute fileatr = (XmlAttribute)upload.Attributes.GetNamedItem("file_p");
            if (fileatr != null)
            {
                file_p = fileatr.Value;
            }

            // ExistAction is compared in lower case, so its casing in the input does not matter.
            // The recognized values are create new version, overwrite, add _n and add _nnn; any
            // other text skips a file whose name is taken.
            ExistAction = ExistAction.ToLower();

            xmlw.WriteStartElement("upload");
            xmlw.WriteAttributeString("src", localpath);
            xmlw.WriteAttributeString("dest", destpath);
            // doc_p and file_p are read only to be copied into the output element.
            xmlw.WriteAttributeString("doc_p", doc_p);
            xmlw.WriteAttributeString("file_p", file_p);

            string destfolder = "";
            string destdocument = "";

            // Splits "dest" at its last slash into folder and document name. For example,
            // "/a/b/doc.pdf" gives "/a/b" and "doc.pdf". A dest without a slash, or with its only
            // slash at the start, such as "/doc.pdf", puts the document in the root.
            if (destpath.LastIndexOf('/') >= 0)
            {
                destfolder = destpath.Substring(0, destpath.LastIndexOf('/'));
                destdocument = destpath.Substring(destpath.LastIndexOf('/') + 1, destpath.Length - destpath.LastIndexOf('/') - 1);
                if (destfolder == "") destfolder = "/";
            }
            else
            {
                destfolder = "/";
                destdocument = destpath;
            }


       
            Console.WriteLine("    Folder: {0}", destfolder);
            Console.WriteLine("    Document: {0}", destdocument);

            try
            {
                // A CMIS error here is taken to mean the destination folder is missing. For the
                // root itself this is reported as this file's error. For any other folder, the
                // path is created and the upload goes on. In both error cases the method returns
                // 1, so the batch continues.
                session.GetObjectByPath(destfolder);
            }
            catch (CmisBaseException ex)
            {

                if (destfolder == "/")
                {
                    descerror = "CmisBaseException: " + ex.Message;
                    xmlw.WriteAttributeString("result", "error");
                    xmlw.WriteAttributeString("desc", descerror);
                    Console.WriteLine(descerror);


                    xmlw.WriteEndElement();
                    return 1;
                }
                else
                {
                    if (!CreateFolder(session, destfolder, FolderType, ref descerror))
                    {
                        xmlw.WriteAttributeString("result", "error");
                        xmlw.WriteAttributeString("desc", descerror);
                        xmlw.WriteEndElement();

                        return 1;
                    }
                }

            }


            try
            {
                // The folder is fetched again because it may have just been created. A CMIS error
                // here reaches the outermost catch, which returns -1 and stops the batch.
                IFolder parentFolder = (IFolder)session.GetObjectByPath(destfolder);




                try
                {
                    // File.OpenRead throws for a missing file or an empty path. The catch near the
                    // end of this method turns such failures into a File not found entry. Once the
                    // stream is open, each return path below closes it.
                    Stream stream = File.OpenRead(localpath);
                    var contentStream = new ContentStream();
                    contentStream.FileName = destdocument;
                    // The MIME type is taken from the local file's extension. The file name sent
                    // with the content is the destination name.
                    contentStream.MimeType = GetMimeType(localpath);
                    contentStream.Length = stream.Length;
                    contentStream.Stream = stream;

                    
                    // sufix stays empty unless an add _n or add _nnn collision occurs. It is
                    // inserted between the base name and the extension.
                    string sufix = "";

                    IDocument existingDocument = null;

                    try
                    {

                        try
                        {
                            ICmisObject existingObject;
                            int n = 1;
                            string strfilename;

                            // The loop probes candidate names until GetObjectByPath throws, and
                            // the empty catch below takes that as a sign the name is free. For
                            // example, with add _n and doc.pdf taken, it probes doc.pdf and sets
                            // _1, probes doc_1.pdf and sets _2, and if doc_2.pdf is free the throw
                            // ends the loop with sufix _2. add _nnn gives doc_001.pdf, doc_002.pdf
                            // and so on.
                            while (true)
                            {
                                strfilename = destfolder + "/";
                                if (sufix == "") strfilename += destdocument;
                                else strfilename += System.IO.Path.GetFileNameWithoutExtension(destdocument) + sufix +
                                    System.IO.Path.GetExtension(destdocument);

                                existingObject = session.GetObjectByPath(strfilename);

                                // create new version stops after the first probe and keeps the
                                // found object as the document to check out. The cast requires
                                // that object to be a document.
                                if (ExistAction == "create new version")
                                {
                                    //File already exists & Create_New_Version --> recupera documento
                                    existingDocument = (IDocument)existingObject;
                                    Console.ForegroundColor = ConsoleColor.Cyan;
                                    xmlw.WriteAttributeString("updated", "true");
                                    Console.WriteLine("        Already Exist uploading a new version: " + strfilename + "...");
                                    Console.ForegroundColor = ConsoleColor.Green;
                                    break;
                                }

                                if (ExistAction == "overwrite")
                                {
                                    // Delete(true) removes every version of the existing object,
                                    // and the upload below then creates a fresh document under the
                                    // same name.
                                    existingObject.Delete(true);

                                    Console.ForegroundColor = ConsoleColor.Cyan;
                                    xmlw.WriteAttributeString("updated", "true");
                                    Console.WriteLine("        Deleting previous version: " + strfilename + "...");
                                    Console.ForegroundColor = ConsoleColor.Green;

                                    break;
                                }
                                else if (ExistAction == "add _n")
                                {
                                    Console.WriteLine("        Already Exist, adding _n " + strfilename + "...");
                                    sufix = string.Format("_{0}", n);
                                    n++;
                                }
                                else if (ExistAction == "add _nnn")
                                {
                                    Console.WriteLine("        Already Exist, adding _nnn " + strfilename + "...");
                                    sufix = string.Format("_{0:000}", n);
                                    n++;

                                }
                                else
                                {
                                    // For any unrecognized action, the file counts as ok but is
                                    // marked ignored. The element is closed and the stream is
                                    // released before returning.
                                    xmlw.WriteAttributeString("ignored", "true");
                                    xmlw.WriteAttributeString("result", "ok");
                                    Console.WriteLine("        Already Exist, ignoring: " + strfilename + "...");
                                    xmlw.WriteEndElement();

                                    if (contentStream != null)
                                    {
                                        contentStream.Stream.Close();
                                        contentStream.Stream.Dispose();
                                    }
                                    stream.Close();
                                    return 1;
                                }


                            }
                        }
                        catch (CmisBaseException)
                        {
                        }

                        // Once a suffix has been chosen, the document name and the stream's file
                        // name both switch to the suffixed form. For example, doc.pdf with _2
                        // becomes doc_2.pdf.
                        if (sufix != "")
                        {
                            destdocument = Path.GetFileNameWithoutExtension(destdocument) + sufix + Path.GetExtension(destdocument);
                            contentStream.FileName = destdocument;
                        }

                        Console.WriteLine("        Uploading: " + destdocument + "...");

                        // Upload document
                        var prop = new Dictionary<string, object>();
                        prop["cmis:objectTypeId"] = "cmis:document";
                        // The same prop dictionary serves both paths. A check-in sends only the
                        // type id, while a new document also gets cmis:name below.
                        if (DocumentType != "") prop["cmis:objectTypeId"] = DocumentType;
                        else prop["cmis:objectTypeId"] = "cmis:document";

                        IDocument document;

                        // An existing document gets a new version through check-out and check-in.
                        // CheckOut returns only an id, so the working copy is fetched by that id.
                        // The check-in sends prop, the new content and an empty comment.
                        if (existingDocument != null)
                        {
                            Console.ForegroundColor = ConsoleColor.Cyan;
                            Console.WriteLine("        checking out version : " + existingDocument.VersionLabel + "...");
                            var newDocId = existingDocument.CheckOut();
                            var workingCopyDoc = (IDocument)session.GetObject(newDocId);

                            //Checkin Working Version
                            bool vers = (sVersioningState == "Major");

                            IObjectId checkedInId;
                            try
                            {
                                checkedInId = workingCopyDoc.CheckIn(vers, prop, contentStream, "");
                            }
                            catch (Exception)
                            {
                                // A failed check-in gives the working copy up, so the document
                                // is not left checked out.
                                workingCopyDoc.CancelCheckOut();
                                throw;
                            }

                            // The checked-in id names the new version. That version becomes the
                            // document whose properties and aspects are set below.
                            document = (IDocument)session.GetObject(checkedInId);
                            Console.WriteLine("        checking in version : " + document.VersionLabel + "...");

                            Console.ForegroundColor = ConsoleColor.Green;

                        }
                        else
                        {

                            // The text must match Major, Minor or CheckedOut exactly; anything
                            // else creates the document with no versioning state.
                            VersioningState vstate = VersioningState.None;
                            if (sVersioningState == "Major") vstate = VersioningState.Major;
                            if (sVersioningState == "Minor") vstate = VersioningState.Minor;
                            if (sVersioningState == "CheckedOut") vstate = VersioningState.CheckedOut;


                            prop["cmis:name"] = destdocument;

                            // The document is created in the parent folder under destdocument,
                            // which may carry the suffix chosen above.
                            document = parentFolder.CreateDocument(prop, contentStream, vstate);
                        

                        }

                        //::::::::::::::::EXTENSIONS::::::::::::::::

                        if (document != null)
                        {
                            string docid = document.Id;

                            // The value of each linked_prop may start with a type prefix. date: is
                            // parsed by Convert.ToDateTime in the current culture. int: and long:
                            // both become Int64. decimal: is parsed with en-US rules, so a dot is
                            // the decimal mark. Any other value stays a string. For example,
                            // int:42 gives 42 as Int64 and decimal:3.50 gives 3.50 as decimal.
                            // Nodes lacking a name or a value are skipped.
                            var linked_docprops = upload.SelectNodes("linked_props/linked_prop");
                            if (linked_docprops != null)
                            {
                                Dictionary<string, object> docprops = new Dictionary<string, object>();

                                foreach(XmlNode xnode in linked_docprops)
                                {
                                    XmlAttribute name = (XmlAttribute)xnode.Attributes.GetNamedItem("name");
                                    if (name != null)
                                    {
                                        XmlAttribute value = (XmlAttribute)xnode.Attributes.GetNamedItem("value");
                                        if (value != null)
                                        {
                                            string strvalue = value.Value;

                                            // A value that fails to parse, such as int:abc, is
                                            // dropped by the empty catch, and the other properties
                                            // are still sent.
                                            try
                                            {
                                                if ((strvalue.Length >= 5) && (strvalue.Substring(0, 5).Equals("date:")))
                                                {
                                                    String sdate = strvalue.Substring(5, strvalue.Length - 5);
                                                    DateTime fecha = Convert.ToDateTime(sdate);

                                                    docprops[name.Value] = fecha;


                                                }
                                                else if ((strvalue.Length >= 4) && (strvalue.Substring(0, 4).Equals("int:")))
                                                {
                                                    Int64 ivalue = Convert.ToInt64((strvalue.Substring(4, strvalue.Length - 4)));

                                                    docprops[name.Value] = ivalue;

                                                }
                                                else if ((strvalue.Length >= 5) && (strvalue.Substring(0, 5).Equals("long:")))
                                                {
                                                    Int64 lvalue = Convert.ToInt64((strvalue.Substring(5, strvalue.Length - 5)));

                                                    docprops[name.Value] = lvalue;

                                                }
                                                else if ((strvalue.Length >= 8) && (strvalue.Substring(0, 8).Equals("decimal:")))
                                                {

                                                    decimal dvalue = Convert.ToDecimal((strvalue.Substring(8, strvalue.Length - 8)), new CultureInfo("en-US"));

                                                    docprops[name.Value] = dvalue;

                                                }

                                                else docprops[name.Value] = value.Value;
                                            }
                                            catch(Exception){  }
                                        }


                                    }

                                }
                                // Properties are sent only when at least one was kept. When the
                                // returned object is a document, docid takes its id, so the aspect
                                // update below targets the object the update returned.
                                if(docprops.Count >= 1)
                                {
                                    var result = document.UpdateProperties(docprops) as IDocument;
                                    if (result != null)
                                    {
                                        docid = result.Id;
                                    }
                                }
                            }

                            {

                                // Aspect values are collected as raw strings, and CreateData
                                // interprets their type prefixes. A repeated name overwrites the
                                // earlier value.
                                var linked_aspects = upload.SelectNodes("linked_aspects/linked_aspect");
                                if (linked_aspects != null)
                                {
                                    Dictionary<string, string> aspectprops = new Dictionary<string, string>();

                                    foreach (XmlNode xnode in linked_aspects)
                                    {
                                        XmlAttribute name = (XmlAttribute)xnode.Attributes.GetNamedItem("name");
                                        if (name != null)
                                        {
                                            XmlAttribute value = (XmlAttribute)xnode.Attributes.GetNamedItem("value");
                                            if (value != null)
                                            {
                                                aspectprops[name.Value] = value.Value;
                                            }


                                        }

                                    }
                                    // The update is sent whenever linked_aspect nodes exist, even
                                    // if none of them had both a name and a value. In that case
                                    // the extension holds an empty properties element.
                                    if (linked_aspects.Count >= 1)
                                    {
                                        string changeToken = null;

                                        // The Properties object holds no regular properties; the
                                        // aspect data travels only in its extensions. It is sent
                                        // through the low-level object service, with docid and a
                                        // null change token passed by reference.
                                        Properties properties = new Properties();
                                        properties.Extensions = CreateData(aspectprops).Extensions;

                                        session.Binding.GetObjectService().UpdateProperties(session.RepositoryInfo.Id, ref docid, ref changeToken, properties, null);

                                    }

                                }

                                xmlw.WriteAttributeString("result", "ok");
                                // The id written is the id of the document that was created or
                                // checked in, taken from document rather than from docid.
                                xmlw.WriteAttributeString("id", document.Id);
                                xmlw.WriteEndElement();

                                if (contentStream != null)
                                {
                                    contentStream.Stream.Close();
                                    contentStream.Stream.Dispose();
                                }
                                stream.Close();
                                return 1;
                            }

                        }


                        // This point is reached only when creation or check-in returned null. The
                        // file is then reported with the error CreateDocument fail.
                        if (contentStream != null)
                        {
                            contentStream.Stream.Close();
                            contentStream.Stream.Dispose();
                        }
                        stream.Close();


                        xmlw.WriteAttributeString("result", "error");
                        xmlw.WriteAttributeString("desc", "CreateDocument fail");
                        xmlw.WriteEndElement();
                        return 1;

                    }
                    catch (CmisBaseException ex)
                    {
                        if (contentStream != null)
                        {
                            contentStream.Stream.Close();
                            contentStream.Stream.Dispose();
                        }

                        stream.Close();


                        descerror = "CmisBaseException: " + ex.Message;
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine(descerror);
                        Console.ForegroundColor = ConsoleColor.Green;


                        if (contentStream != null) contentStream.Stream.Close();

                        xmlw.WriteAttributeString("result", "error");
                        xmlw.WriteAttributeString("desc", descerror);
                        // The server's error content is added as CDATA inside the upload element,
                        // after the result and desc attributes.
                        xmlw.WriteCData(ex.ErrorContent);

                        xmlw.WriteEndElement();
                        return 1;
                    }

                    catch (Exception ex)
                    {
                        if (contentStream != null)
                        {
                            contentStream.Stream.Close();
                            contentStream.Stream.Dispose();
                        }

                        stream.Close();


                        // The full exception text, including its stack trace, goes into desc, and
                        // with it into the output file.
                        descerror = "SynchronizedFolder | Upload failed: " + destpath + " " + ex;
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine(descerror);
                        Console.ForegroundColor = ConsoleColor.Green;




                        if (contentStream != null) contentStream.Stream.Close();
                        xmlw.WriteAttributeString("result", "error");
                        xmlw.WriteAttributeString("desc", descerror);

                        xmlw.WriteEndElement();
                        return 1;
                    }

                }
                catch (Exception ex)
                {
                    // Only IO failures, such as a missing source file or an empty src, are turned
                    // into an error entry. Any other exception here is swallowed with no result
                    // written, the upload element is left open, and the method returns 1.
                    if ((ex is FileNotFoundException) || (ex is IOException) || (ex is ArgumentException))
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        descerror = "File not found";
                        Console.WriteLine(descerror);

                        xmlw.WriteAttributeString("result", "error");
                        xmlw.WriteAttributeString("desc", descerror);
                        xmlw.WriteEndElement();

                        Console.ForegroundColor = ConsoleColor.Green;
                        return 1;
                    }
                }
            }
            catch(CmisBaseException ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                descerror = "Connection Error: " + ex.Message;
                Console.WriteLine(descerror);

                xmlw.WriteAttributeString("result", "error");
                xmlw.WriteAttributeString("desc", descerror);
                xmlw.WriteEndElement();

                Console.ForegroundColor = ConsoleColor.Green;
                return -1;

            }




            return 1;

        }

        /// <summary>
        /// Builds the extension tree for aspect properties. One setAspects element holds a
        /// properties element, which holds one typed property element per entry, each with a
        /// propertyDefinitionId attribute and a single value child. A prefix picks the type: date:
        /// is reformatted to yyyy-MM-ddTHH:mm:ss, int: and long: both become integer, decimal:
        /// becomes decimal with the text passed as written, and anything else becomes a string with
        /// the value unchanged. For example, an entry with value int:7 gives a propertyInteger with
        /// value 7.
        /// </summary>
        private static ExtensionsData CreateData(Dictionary<string, string> aspects)
        {

            var data = new ExtensionsData();
            data.Extensions = new List<ICmisExtensionElement>();


            // The outer and inner elements use the server's own extension namespace. The property
            // elements below use the CMIS core namespace.
            ICmisExtensionElement setAspectsExtensionElement = new CmisExtensionElement() { Name = "alf:setAspects", Namespace = "http://www.alfresco.org", Children = new List<ICmisExtensionElement>() };
            ICmisExtensionElement setAspectsPropertiesExtensionElement = new CmisExtensionElement() { Name = "alf:properties", Namespace = "http://www.alfresco.org", Children = new List<ICmisExtensionElement>() };



            foreach (KeyValuePair<string, string> item in aspects)
            {
                var prop = item.Value;

                string strtype = "cmis:propertyString";

                if ((prop.Length >= 5) && (prop.Substring(0, 5).Equals("date:")))
                {
                    String sdate = prop.Substring(5, prop.Length - 5);
                    // A prefix with nothing after it, such as date: on its own, skips that entry
                    // rather than sending an empty value.
                    if (sdate == "") continue;
                    DateTime fecha = Convert.ToDateTime(sdate);
                    // Convert.ToDateTime reads the text in the current culture. The reformatted
                    // text carries no time zone.
                    prop = fecha.ToString("yyyy-MM-ddTHH:mm:ss");

                    strtype = "cmis:propertyDateTime";
                }
                else if ((prop.Length >= 4) && (prop.Substring(0, 4).Equals("int:")))
                {
                    String svalue = prop.Substring(4, prop.Length - 4);
                    if (svalue == "") continue;
                    prop = svalue;

                    strtype = "cmis:propertyInteger";

                }
                else if ((prop.Length >= 5) && (prop.Substring(0, 5).Equals("long:")))
                {
                    var value = prop.Substring(5, prop.Length - 5);
                    if (value == "") continue;
                    prop = value;

                    strtype = "cmis:propertyInteger";


                }
                else if ((prop.Length >= 8) && (prop.Substring(0, 8).Equals("decimal:")))
                {
                    var value = prop.Substring(8, prop.Length - 8);
                    if (value == "") continue;

                    prop = value;

                    strtype = "cmis:propertyDecimal";

                }

                // propertyDefinitionId ties the value to the property named by the linked_aspect
                // node, and the child element carries the value as text.
                ICmisExtensionElement valueElement = new CmisExtensionElement()
                {

                    Name = strtype,
                    Namespace = "http://docs.oasis-open.org/ns/cmis/core/200908/",
                    Attributes = new Dictionary<string, string>
                                {
                                    {"propertyDefinitionId", item.Key }
                                },
                    Children = new List<ICmisExtensionElement>
                        {
                            new CmisExtensionElement
                            {
                                Name = "cmis:value",
                                Namespace = "http://docs.oasis-open.org/ns/cmis/core/200908/",
                                Value = prop
                            }
                        }
                };

                // Entries are added in dictionary order, so one element is produced per distinct
                // aspect property name.
                setAspectsPropertiesExtensionElement.Children.Add(valueElement);
            }
            ((IList<ICmisExtensionElement>)setAspectsExtensionElement.Children).Add(setAspectsPropertiesExtensionElement);
            // The properties element is attached after the loop, so it holds every entry
            // collected. The result contains this one top-level extension.
            data.Extensions.Add(setAspectsExtensionElement);

            return data;
        }



    }
}
