/*
 * Reads a request XML file, works with a CMIS server through PortCMIS over the AtomPub binding,
 * and writes a response XML file. Each public entry point takes an input path and an output path,
 * checks the required nodes under chronocmis one after another, and builds the same connection
 * parameter dictionary. Each entry point ends at its own finreg label, which writes an error
 * document while its result flag is still 0. cmis_connect_info lists repositories;
 * cmis_repository_info describes one repository and walks its folders through
 * WriteFoldersAndChilds. upload_batch hands each uploadfile node to UploadDocument, which relies
 * on the folder, path, lookup, MIME and secondary-type helpers below.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System;
using PortCMIS;
using PortCMIS.Client;
using PortCMIS.Client.Impl;
using PortCMIS.Data;
using PortCMIS.Enums;
using System.Linq;
using PortCMIS.Exceptions;
using PortCMIS.Data.Extensions;
using System.Security.Cryptography;
using Action = PortCMIS.Enums.Action;

namespace zenvato
{
    /// <summary>
    /// All members are static and the class has no fields, so every call gets its state from its
    /// arguments and the request file. Each entry point opens its own SessionFactory and session,
    /// and nothing is kept between calls.
    /// </summary>
    class cmis_connect
    {
        /// <summary>
        /// Produces a response listing every repository reachable at the configured AtomPub URL.
        /// The only side effects are the output file, console lines and log lines.
        /// </summary>
        public static void cmis_connect_info(string xin, string xout)
        {
            // The log object is labelled with the name of the running method, so its lines can be
            // told apart from those of the other entry points.
            CreateLogFiles.LogFile oLog = new CreateLogFiles.LogFile("zenvato.exe", "zenvato", System.Reflection.MethodBase.GetCurrentMethod().Name);

            oLog.WriteLog("BEGIN");

            XmlTextWriter xw = null;
            XmlTextReader xr = null;
            XmlDocument xd = null;

            xr = new XmlTextReader(xin);
            xd = new XmlDocument();
            // Whitespace-only nodes are dropped while reading. With no resolver, no external
            // resource named by the file is fetched during the load.
            xr.WhitespaceHandling = System.Xml.WhitespaceHandling.None;
            xr.XmlResolver = null;
            try
            {
                // If the file cannot be read or parsed, the method prints a message and returns
                // before any output is written, so the caller gets no response file from this
                // call.
                xd.Load(xr);
            }
            catch (Exception e)
            {
                Console.WriteLine("Invalid input file");
                return;
            }

            // The value of resul decides the ending: 0 makes finreg write an error document, and 1
            // means the success document has already been written and closed.
            int resul = 0;
            String descerror = "";

            // The nodes are checked in the order host, User, Password. The first one missing sets
            // descerror to its XPath text and skips every later step. XPath names are
            // case-sensitive, so a lower-case "user" element would not be found.
            XmlNode xhost = xd.SelectSingleNode("//chronocmis/connect/host");
            if (xhost == null)
            {
                descerror = "//chronocmis/connect/host node";
            }
            else
            {
                XmlNode xUser = xd.SelectSingleNode("//chronocmis/connect/User");
                if (xUser == null)
                {
                    descerror = "//chronocmis/connect/user node";
                }
                else
                {
                    XmlNode xpassword = xd.SelectSingleNode("//chronocmis/connect/Password");
                    if (xpassword == null)
                    {
                        descerror = "//chronocmis/connect/Password node";
                    }
                    else
                    {


                        // These keys select the AtomPub binding at the host text and pass the
                        // credentials. With preemptive HTTP authentication, the credentials go
                        // with the first request instead of waiting for a challenge.
                        Dictionary<string, string> parameter = new Dictionary<string, string>();
                        String atompuburl = xhost.InnerText;

                        parameter["org.apache.chemistry.portcmis.user"] = xUser.InnerText;
                        parameter["org.apache.chemistry.portcmis.password"] = xpassword.InnerText;
                        parameter["org.apache.chemistry.portcmis.binding.spi.type"] = "atompub";
                        parameter["org.apache.chemistry.portcmis.binding.atompub.url"] = atompuburl;
                        parameter["org.apache.chemistry.portcmis.binding.auth.http.preemptive"] = "true";

                        Console.WriteLine("Connecting to CMIS server repository {0}", atompuburl);
                        oLog.WriteLog("Connecting to CMIS server repository " + atompuburl);
                        IList<IRepository> repos = null;
                        try
                        {
                            // Any failure to reach or authenticate with the server becomes
                            // descerror "Connection Error: <message>". Control then jumps to
                            // finreg with resul still 0.
                            repos = SessionFactory.NewInstance().GetRepositories(parameter);
                        }
                        catch (Exception e)
                        {
                            descerror = "Connection Error: " + e.Message;
                            oLog.WriteLog(descerror);
                            goto finreg;
                        }

                        oLog.WriteLog("Connection Ok ");

                        // A null encoding makes XmlTextWriter write UTF-8 and leave out the
                        // encoding declaration. The file at xout is created, or replaced if it
                        // already exists.
                        xw = new XmlTextWriter(xout, null);
                        xw.WriteStartDocument();
                        xw.WriteStartElement("belsavo_cmis");
                        xw.WriteAttributeString("outcode", "ok");
                        xw.WriteAttributeString("errorinfo", "");
                        // The version attribute carries the version of the running assembly, so a
                        // caller can tell which build produced the response.
                        xw.WriteAttributeString("version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
                        xw.WriteStartElement("repositories");

                        oLog.WriteLog("Begin get repositories");
                        // Each repository becomes one empty repository element with name and id
                        // attributes. An empty list still gives outcode "ok", with an empty
                        // repositories element.
                        foreach (IRepository repo in repos)
                        {
                            oLog.WriteLog("Repository: " + repo.Name);
                            oLog.WriteLog("Repository id: " + repo.Id.ToString());
                            oLog.WriteLog("Description: " + repo.Description);
                            oLog.WriteLog("VendorName: " + repo.VendorName);
                            oLog.WriteLog("ProductName: " + repo.ProductName);
                            oLog.WriteLog("ProductVersion: " + repo.ProductVersion);
                            oLog.WriteLog("RootFolderId: " + repo.RootFolderId);
                            xw.WriteStartElement("repository");
                            xw.WriteAttributeString("name", repo.Name);
                            xw.WriteAttributeString("id", repo.Id);

                            xw.WriteEndElement();
                        }

                        // These two calls close repositories and then belsavo_cmis, so the
                        // document is complete before it is closed.
                        xw.WriteEndElement();
                        xw.WriteEndElement();
                        xw.WriteEndDocument();
                        xw.Close();
                        // Setting resul after the file is closed keeps finreg from replacing the
                        // success document with an error document.
                        resul = 1;
                        oLog.WriteLog("End get repositories");
                    }
                }
            }
        // Reached by falling through or by the goto after a connection failure. The error document
        // is a single belsavo_cmis element with outcode, errorinfo and version and no children.
        // For example, a missing Password node gives errorinfo "//chronocmis/connect/Password
        // node".
        finreg:
            if (resul == 0)
            {
                xw = new XmlTextWriter(xout, null);
                xw.WriteStartDocument();
                xw.WriteStartElement("belsavo_cmis");
                xw.WriteAttributeString("outcode", "error");
                xw.WriteAttributeString("errorinfo", descerror);
                xw.WriteAttributeString("version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
                xw.WriteEndElement();
                xw.WriteEndDocument();
                xw.Close();
            }


        }

        /// <summary>
        /// Writes one folder element for each child folder of folder and recurses to a fixed depth,
        /// with level shared by reference across all calls. For example, the root is passed with
        /// level 0. Inside that call level is 1, which is below 2, so each child recurses. Inside a
        /// child level is 2, so the grandchildren are written without going deeper. As a result,
        /// two levels below the root appear in the XML.
        /// </summary>
        private static void WriteFoldersAndChilds(ISession session, XmlTextWriter xmlw, IFolder folder, ref int level)
        {
            // Every return path below decrements level again, so after each call the caller's
            // counter is back to its value on entry.
            level++;
            CreateLogFiles.LogFile oLog = new CreateLogFiles.LogFile("zenvato.exe", "zenvato",
                                              System.Reflection.MethodBase.GetCurrentMethod().Name);
            // A folder element still open when an error ends the listing is closed by the catch.
            bool folderOpen = false;
            try
            {
                Console.WriteLine("Populating folder {0}", folder.Path);
                IOperationContext oc = null;
                oc = session.CreateOperationContext();
                // Only these five properties are requested for each tree node, and ACLs and
                // policies are not fetched.
                oc.FilterString = "cmis:objectId,cmis:name,cmis:createdBy,cmis:creationDate,cmis:path";
                oc.IncludeAcls = false;
                oc.IncludePolicies = false;
                oLog.WriteLog("GetFolderTree");
                // A depth of 1 returns only the direct children of this folder, each wrapped in a
                // tree node. The recursion below is what goes deeper.
                IList<ITree<IFileableCmisObject>> folders = folder.GetFolderTree(1, oc);
                Console.WriteLine("Populating 1.1");
                // A null tree ends the call without writing anything. The counter is restored
                // first.
                if (folders == null)
                {
                    level--;
                    return;
                }
                Console.WriteLine("Populating 1.2");
                int nfolders = 0;
                // Whenever the tree comes back, this log line records the folder path and the
                // number of entries returned.
                oLog.WriteLog("loop folders for: " + folder.Path + ",  folders: " + folders.Count.ToString());
                foreach (ITree<IFileableCmisObject> Item in folders)
                {
                    Console.WriteLine("Populating 1.3");
                    // Only nodes whose base type is folder are written. Any other node type is
                    // passed over without counting.
                    if (Item.Item.BaseTypeId == BaseTypeId.CmisFolder)
                    {
                        Console.WriteLine("Populating 1.4");
                        IFolder childFolder = (IFolder)Item.Item;
                        oLog.WriteLog("folder: " + childFolder.Path);
                        nfolders++;
                        // The count rises before the check, so the tenth folder ends the loop
                        // without being written. As a result, at most nine child folders appear
                        // under any one folder.
                        if (nfolders >= 10)  //essential!!!
                        {
                            break;
                        }

                        // Writes the node if it is a folder
                        if (childFolder != null)
                        {
                            Console.WriteLine("Populating 1.5");
                            // folderOpen is set as soon as the element starts, so if a later
                            // attribute or the recursion throws, the catch can still balance the
                            // nesting.
                            xmlw.WriteStartElement("folder");
                            folderOpen = true;

                            // Attribute Id
                            Console.WriteLine("Folder id {0}", childFolder.Id);
                            xmlw.WriteAttributeString("Id", childFolder.Id);

                            // Attribute Name
                            Console.WriteLine("Folder Name {0}", childFolder.Name);
                            // The attributes are written in a fixed order: Id, Name, BaseType,
                            // CreatedBy, CreationDate and Path. The date is written with ToString,
                            // so its text follows the current culture.
                            xmlw.WriteAttributeString("Name", childFolder.Name.ToString());

                            // Attribute BaseType
                            Console.WriteLine("Folder BaseType {0}", childFolder.BaseType);
                            xmlw.WriteAttributeString("BaseType", childFolder.BaseType.ToString());

                            // Attribute Created by
                            Console.WriteLine("Folder CreatedBy {0}", childFolder.CreatedBy);
                            xmlw.WriteAttributeString("CreatedBy", childFolder.CreatedBy);

                            // Attribute CreationDate
                            Console.WriteLine("Folder CreationDate {0}", childFolder.CreationDate);
                            xmlw.WriteAttributeString("CreationDate", childFolder.CreationDate.ToString());

                            // Attribute Path
                            Console.WriteLine("Folder Path {0}", childFolder.Path);
                            xmlw.WriteAttributeString("Path", childFolder.Path);

                            // Node AllowableActions
                            if (childFolder.AllowableActions.Actions != null)
                            {
                                xmlw.WriteStartElement("AllowableActions");

                                ISet<Action> oActions = childFolder.AllowableActions.Actions;
                                // The loop goes over every Action enum value in declaration order
                                // and writes only those in the set. This gives the actions a
                                // stable order instead of the set's own order. Each allowed action
                                // becomes an empty element named after the enum value.
                                var values = Enum.GetValues(typeof(Action));
                                foreach (var value in values)
                                {
                                    Action caction = (Action)Enum.ToObject(typeof(Action), value);

                                    if (oActions.Contains(caction))
                                    {
                                        Console.WriteLine("Allow action {0}", caction);
                                        xmlw.WriteStartElement(caction.ToString());
                                        xmlw.WriteEndElement();
                                    }
                                }
                                xmlw.WriteEndElement();
                            }

                            if (childFolder.AllowableActions.Extensions != null)
                            {
                                xmlw.WriteStartElement("Extensions");

                                // Each extension element is written by its name only. Its
                                // namespace, value and children are not written.
                                foreach (var cmisExtonsionElement in childFolder.AllowableActions.Extensions)
                                {
                                    Console.WriteLine("Extension {0}", cmisExtonsionElement.Name);
                                    xmlw.WriteStartElement("Extension");
                                    xmlw.WriteAttributeString("name", cmisExtonsionElement.Name);

                                    xmlw.WriteEndElement();
                                }

                                xmlw.WriteEndElement();
                            }


                            // Recursing before the closing WriteEndElement nests the grandchildren
                            // inside this folder element.
                            if (level < 2)
                            {
                                WriteFoldersAndChilds(session, xmlw, childFolder, ref level);
                            }

                            // After this, nothing is left open for this child, so the flag is
                            // cleared before the next child starts.
                            xmlw.WriteEndElement();
                            folderOpen = false;
                        }
                    }
                }
                Console.WriteLine("End Populating folder {0}", folder.Name);
            }
            catch (PortCMIS.Exceptions.CmisBaseException)
            {
                Console.WriteLine("Error populating folder {0}", folder.Name);
                oLog.WriteLog("Error populating folder " + folder.Name);
                if (folderOpen) xmlw.WriteEndElement();
                level--;
                return;
            }
            catch (Exception)
            {
                Console.WriteLine("Error populating folder {0}", folder.Name);
                oLog.WriteLog("Error populating folder " + folder.Name);
                if (folderOpen) xmlw.WriteEndElement();
                level--;
                return;
            }

            level--;
            return;
        }

        /// <summary>
        /// Produces a response describing one repository: its identity, its root folder and up to
        /// two levels of subfolders. The repository is chosen by the id in the request.
        /// </summary>
        public static void cmis_repository_info(string xin, string xout)
        {
            CreateLogFiles.LogFile oLog = new CreateLogFiles.LogFile("zenvato.exe", "zenvato",
                                              System.Reflection.MethodBase.GetCurrentMethod().Name);

            XmlTextWriter xw = null;
            XmlTextReader xr = null;
            XmlDocument xd = null;

            xr = new XmlTextReader(xin);
            xd = new XmlDocument();
            xr.WhitespaceHandling = System.Xml.WhitespaceHandling.None;
            xr.XmlResolver = null;
            try
            {
                xd.Load(xr);
            }
            catch (Exception e)
            {
                Console.WriteLine("Invalid input file");
                return;
            }

            int resul = 0;
            String descerror = "";

            XmlNode xhost = xd.SelectSingleNode("//chronocmis/connect/host");
            if (xhost == null)
            {
                descerror = "//chronocmis/connect/host node";
            }
            else
            {
                XmlNode xUser = xd.SelectSingleNode("//chronocmis/connect/User");
                if (xUser == null)
                {
                    descerror = "//chronocmis/connect/user node";
                }
                else
                {
                    XmlNode xpassword = xd.SelectSingleNode("//chronocmis/connect/Password");
                    if (xpassword == null)
                    {
                        descerror = "//chronocmis/connect/Password node";
                    }
                    else
                    {
                        // The repository id is read from the query section of the request.
                        // upload_batch reads its id from the connect section.
                        XmlNode xrepositoryid = xd.SelectSingleNode("//chronocmis/query/repositoryid");
                        if (xrepositoryid == null)
                        {
                            descerror = "//chronocmis/connect/repositoryid node";
                        }
                        else
                        {

                            Dictionary<string, string> parameter = new Dictionary<string, string>();
                            String atompuburl = xhost.InnerText;

                            parameter["org.apache.chemistry.portcmis.user"] = xUser.InnerText;
                            parameter["org.apache.chemistry.portcmis.password"] = xpassword.InnerText;
                            parameter["org.apache.chemistry.portcmis.binding.spi.type"] = "atompub";
                            parameter["org.apache.chemistry.portcmis.binding.atompub.url"] = atompuburl;
                            parameter["org.apache.chemistry.portcmis.binding.auth.http.preemptive"] = "true";

                            // The connection step below follows the same path as in
                            // cmis_connect_info. A failure jumps to finreg with descerror
                            // "Connection Error: <message>".
                            Console.WriteLine("Connecting to CMIS repository server {0}", atompuburl);
                            {
                                oLog.WriteLog("Connecting to CMIS server repository " + atompuburl);
                            }

                            SessionFactory sessionFactory = null;
                            IList<IRepository> repos  = null;
                            try
                            {
                                sessionFactory = SessionFactory.NewInstance();
                                repos = sessionFactory.GetRepositories(parameter);
                            }
                            catch (Exception e)
                            {
                                descerror = "Connection Error: " + e.Message;
                                oLog.WriteLog(descerror);
                                goto finreg;
                            }

                            Console.WriteLine("Connection Ok");
                            oLog.WriteLog("Connection Ok ");

                            // The lookup is an exact, case-sensitive string comparison. For
                            // example, with repositories [A, B, C] and requested id B, irepo
                            // becomes 1. With no match, irepo stays -1 and the result is
                            // "Repository Id not Found".
                            int irepo = -1;
                            int npos = 0;
                            foreach (IRepository repo in repos)
                            {
                                oLog.WriteLog("Repository: " + repo.Name);
                                oLog.WriteLog("Repository id: " + repo.Id.ToString());
                                if (repo.Id == xrepositoryid.InnerText)
                                {
                                    irepo = npos;
                                    break;
                                }
                                npos++;
                            }

                            if (irepo >= 0)
                            {

                                // The index found in the first list is applied to the list from a
                                // second GetRepositories call. This relies on the server returning
                                // the repositories in the same order both times.
                                ISession session = sessionFactory.GetRepositories(parameter)[irepo].CreateSession();

                                xw = new XmlTextWriter(xout, null);
                                xw.WriteStartDocument();
                                xw.WriteStartElement("belsavo_cmis");
                                xw.WriteAttributeString("outcode", "ok");
                                xw.WriteAttributeString("errorinfo", "");
                                xw.WriteAttributeString("version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
                                // The repository attributes come from the session's
                                // RepositoryInfo, not from the IRepository found in the loop.
                                xw.WriteStartElement("repository");

                                Console.WriteLine("Repository id {0}", session.RepositoryInfo.Id);
                                xw.WriteAttributeString("Id", session.RepositoryInfo.Id);

                                Console.WriteLine("Repository Name {0}", session.RepositoryInfo.Name);
                                xw.WriteAttributeString("Name", session.RepositoryInfo.Name);

                                Console.WriteLine("Repository VendorName {0}", session.RepositoryInfo.VendorName);
                                xw.WriteAttributeString("Vendor", session.RepositoryInfo.VendorName);

                                Console.WriteLine("Repository ProductName {0}", session.RepositoryInfo.ProductName);
                                xw.WriteAttributeString("ProductName", session.RepositoryInfo.ProductName);

                                Console.WriteLine("Repository ProductVersion {0}", session.RepositoryInfo.ProductVersion);
                                xw.WriteAttributeString("ProductVersion", session.RepositoryInfo.ProductVersion);

                                // The resulting nesting is belsavo_cmis > repository > folders >
                                // rootfolder > folder > folder. The folder elements come from
                                // WriteFoldersAndChilds.
                                xw.WriteStartElement("folders");

                                Console.WriteLine("Populating root folders");
                                oLog.WriteLog("Populating root folders");
                                IFolder rootFolder = session.GetRootFolder();
                                if (rootFolder != null)
                                {
                                    xw.WriteStartElement("rootfolder");
                                    Console.WriteLine("Repository rootFolder.Id {0}", rootFolder.Id);
                                    xw.WriteAttributeString("Id", rootFolder.Id);

                                    Console.WriteLine("Repository rootFolder.Name {0}", rootFolder.Name);
                                    xw.WriteAttributeString("Name", rootFolder.Name.ToString());

                                    Console.WriteLine("Repository rootFolder.BaseType {0}", rootFolder.BaseType.ToString());
                                    xw.WriteAttributeString("BaseType", rootFolder.BaseType.ToString());

                                    // CreatedBy and CreationDate are written only when present.
                                    // When either is absent, that attribute is left out instead of
                                    // written empty.
                                    if (rootFolder.CreatedBy != null)
                                    {
                                        xw.WriteAttributeString("CreatedBy", rootFolder.CreatedBy);
                                    }
                                    if (rootFolder.CreationDate != null)
                                    {
                                        xw.WriteAttributeString("CreationDate", rootFolder.CreationDate.ToString());
                                    }

                                    xw.WriteAttributeString("Path", rootFolder.Path);

                                    // Both AllowableActions and its Actions set are checked for
                                    // null before use. The actions are written in enum order, as
                                    // in WriteFoldersAndChilds.
                                    if (rootFolder.AllowableActions != null && rootFolder.AllowableActions.Actions != null)
                                    {
                                        xw.WriteStartElement("AllowableActions");

                                        ISet<Action> oActions = rootFolder.AllowableActions.Actions;
                                        var values = Enum.GetValues(typeof(Action));
                                        foreach (var value in values)
                                        {
                                            Action caction = (Action)Enum.ToObject(typeof(Action), value);

                                            if (oActions.Contains(caction))
                                            {
                                                Console.WriteLine("Allow action {0}", caction);
                                                oLog.WriteLog("Allow action: " + caction.ToString());
                                                xw.WriteStartElement(caction.ToString());
                                                xw.WriteEndElement();
                                            }
                                        }
                                        xw.WriteEndElement();
                                    }

                                    if (rootFolder.AllowableActions != null && rootFolder.AllowableActions.Extensions != null)
                                    {
                                        xw.WriteStartElement("Extensions");

                                        foreach (var cmisExtonsionElement in rootFolder.AllowableActions.Extensions)
                                        {
                                            xw.WriteStartElement("Extension");
                                            xw.WriteAttributeString("name", cmisExtonsionElement.Name);
                                            oLog.WriteLog("Extension: " + cmisExtonsionElement.Name);

                                            xw.WriteEndElement();
                                        }

                                        xw.WriteEndElement();
                                    }



                                    Console.WriteLine("Populating folders");
                                    oLog.WriteLog("Populating folders");
                                    // Starting at 0 makes the root's children level 1 and its
                                    // grandchildren level 2, which limits the recursion as
                                    // described at WriteFoldersAndChilds.
                                    int level = 0;
                                    WriteFoldersAndChilds(session, xw, rootFolder, ref level);

                                    oLog.WriteLog("End populating folders");
                                    Console.WriteLine("End populating folders");
                                    // This closes rootfolder.
                                    xw.WriteEndElement();
                                }

                                // These close "folders", "repository" and "belsavo_cmis" in that
                                // order. "rootfolder" was already closed inside the branch, so the
                                // nesting also balances when the root folder is null.
                                xw.WriteEndElement();
                                xw.WriteEndElement();
                                xw.WriteEndElement();
                                xw.WriteEndDocument();
                                xw.Close();
                                resul = 1;
                            }
                            else
                            {
                                descerror = "Repository Id not Found";
                                oLog.WriteLog("Repository Id not Found");
                            }
                        }
                    }
                }
            }
        // Unlike cmis_connect_info, this error document has no version attribute.
        finreg:
            if (resul == 0)
            {
                xw = new XmlTextWriter(xout, null);
                xw.WriteStartDocument();
                xw.WriteStartElement("belsavo_cmis");
                xw.WriteAttributeString("outcode", "error");
                xw.WriteAttributeString("errorinfo", descerror);
                xw.WriteEndElement();
                xw.WriteEndDocument();
                xw.Close();
            }

            // Written on every path except an unreadable input file.
            oLog.WriteLog("End");
        }
        /// <summary>
        /// Uploads every uploadfile node of the request to one repository and writes an uploads
        /// report. Each file gets one upload element built by UploadDocument. Per-file failures are
        /// recorded in those elements and do not stop the batch.
        /// </summary>
        public static void upload_batch(string xin, string xout)
        {
            XmlTextWriter xw = null;
            XmlTextReader xr = null;
            XmlDocument xd = null;

            xr = new XmlTextReader(xin);
            xd = new XmlDocument();
            xr.WhitespaceHandling = System.Xml.WhitespaceHandling.None;
            xr.XmlResolver = null;
            try
            {
                xd.Load(xr);
            }
            catch (Exception e)
            {
                Console.WriteLine("Invalid input file");
                return;
            }

            int resul = 0;
            String descerror = "";

            XmlNode xhost = xd.SelectSingleNode("//chronocmis/connect/host");
            if (xhost == null)
            {
                descerror = "//chronocmis/connect/host node";
            }
            else
            {
                XmlNode xUser = xd.SelectSingleNode("//chronocmis/connect/User");
                if (xUser == null)
                {
                    descerror = "//chronocmis/connect/user node";
                }
                else
                {
                    XmlNode xpassword = xd.SelectSingleNode("//chronocmis/connect/Password");
                    if (xpassword == null)
                    {
                        descerror = "//chronocmis/connect/Password node";
                    }
                    else
                    {
                        // For uploads, the repository id is taken from the connect section.
                        XmlNode xrepositoryid = xd.SelectSingleNode("//chronocmis/connect/repositoryid");
                        if (xrepositoryid == null)
                        {
                            descerror = "//chronocmis/connect/repositoryid node";
                        }
                        else
                        {

                            // The four upload settings are all required. Their inner text is
                            // passed unchanged to UploadDocument for every file, so one request
                            // applies a single policy to the whole batch.
                            XmlNode xExistAction = xd.SelectSingleNode("//chronocmis/upload/ExistAction");
                            if (xExistAction == null)
                            {
                                descerror = "//chronocmis/upload/ExistAction node";
                            }
                            else
                            {
                                XmlNode xFolderType = xd.SelectSingleNode("//chronocmis/upload/DirType");
                                if (xFolderType == null)
                                {
                                    descerror = "//chronocmis/upload/FoderType node";
                                }
                                else
                                {
                                    XmlNode xDocumentType = xd.SelectSingleNode("//chronocmis/upload/DocumentType");
                                    if (xDocumentType == null)
                                    {
                                        descerror = "//chronocmis/upload/DocumentType node";
                                    }
                                    else
                                    {
                                        XmlNode xVersioningState = xd.SelectSingleNode("//chronocmis/upload/VersioningState");
                                        if (xVersioningState == null)
                                        {
                                            descerror = "//chronocmis/upload/VersioningState node";
                                        }
                                        else
                                        {
                                            Dictionary<string, string> parameter = new Dictionary<string, string>();
                                            String atompuburl = xhost.InnerText;

                                            parameter["org.apache.chemistry.portcmis.user"] = xUser.InnerText;
                                            parameter["org.apache.chemistry.portcmis.password"] = xpassword.InnerText;
                                            parameter["org.apache.chemistry.portcmis.binding.spi.type"] = "atompub";
                                            parameter["org.apache.chemistry.portcmis.binding.atompub.url"] = atompuburl;
                                            parameter["org.apache.chemistry.portcmis.binding.auth.http.preemptive"] = "true";



                                            Console.WriteLine("Connecting to repositories at CMIS {0}", atompuburl);


                                            SessionFactory sessionFactory = null;
                                            IList<IRepository> repos = null;
                                            // This run has no log calls. A connection failure is
                                            // reported only through descerror and finreg.
                                            try
                                            {
                                                sessionFactory = SessionFactory.NewInstance();
                                                repos = sessionFactory.GetRepositories(parameter);
                                            }
                                            catch (Exception e)
                                            {
                                                descerror = "Connection Error: " + e.Message;
                                                goto finreg;
                                            }

                                            // The repository is chosen in the same way as in
                                            // cmis_repository_info, including the second
                                            // GetRepositories call indexed by position.
                                            int irepo = -1;
                                            int npos = 0;
                                            foreach (IRepository repo in repos)
                                            {
                                                if (repo.Id == xrepositoryid.InnerText)
                                                {
                                                    irepo = npos;
                                                    break;
                                                }
                                                npos++;
                                            }

                                            if (irepo >= 0)
                                            {

                                                ISession session = sessionFactory.GetRepositories(parameter)[irepo].CreateSession();

                                                XmlNodeList uploads = xd.SelectNodes("//chronocmis/upload/uploadfile");
                                                if (uploads == null)
                                                {
                                                    descerror = "//chronocmis/upload/uploads node";
                                                }
                                                else
                                                {
                                                    int count = 0;

                                                    // The success document is opened before the loop, so
                                                    // each UploadDocument call can append its upload
                                                    // element directly inside uploads.
                                                    xw = new XmlTextWriter(xout, null);
                                                    xw.WriteStartDocument();
                                                    xw.WriteStartElement("belsavo_cmis");
                                                    // The outcode here is "exported". errorinfo is the
                                                    // value of descerror at this point, which is empty.
                                                    // Errors set later by UploadDocument appear only in
                                                    // the per-file elements.
                                                    xw.WriteAttributeString("outcode", "exported");
                                                    xw.WriteAttributeString("errorinfo", descerror);
                                                    xw.WriteStartElement("uploads");
                                                    foreach (XmlNode upload in uploads)
                                                    {

                                                        Console.ForegroundColor = ConsoleColor.Yellow;

                                                        string localfile = "";
                                                        // src is read here only to show the file size.
                                                        // UploadDocument reads the attributes again on its
                                                        // own.
                                                        XmlAttribute attrcol = (XmlAttribute)upload.Attributes.GetNamedItem("src");
                                                        if (attrcol != null)
                                                        {
                                                            localfile = attrcol.Value;
                                                        }

                                                        string upfolder = "";
                                                        attrcol = (XmlAttribute)upload.Attributes.GetNamedItem("dest");
                                                        if (attrcol != null)
                                                        {
                                                            upfolder = attrcol.Value;
                                                        }

                                                        // A missing src or file counts as 0 bytes; UploadDocument
                                                        // reports it as not found.
                                                        long p = File.Exists(localfile) ? new FileInfo(localfile).Length : 0;
                                                        // For example, the second of five files, with 1024
                                                        // bytes, prints "-->Uploading 2/5 1024 Bytes".
                                                        Console.WriteLine("-->Uploading {0}/{1} {2} Bytes", ++count, uploads.Count, p);


                                                        // UploadDocument returns 1 whenever the batch should
                                                        // go on, including after per-file errors. Any other
                                                        // value closes the partial report and jumps to
                                                        // finreg. There a new error document overwrites
                                                        // xout, so the per-file results written so far are
                                                        // lost.
                                                        if (1 != UploadDocument(xw, session, upload, xExistAction.InnerText, xFolderType.InnerText, xDocumentType.InnerText, xVersioningState.InnerText, ref descerror))
                                                        {
                                                            xw.Close();
                                                            goto finreg;
                                                        }
                                                        // The console turns yellow while a file is processed
                                                        // and green after it.
                                                        Console.ForegroundColor = ConsoleColor.Green;
                                                    }
                                                    Console.WriteLine("    Upload finished");
                                                    // These close uploads and belsavo_cmis. resul = 1
                                                    // then keeps finreg from writing over the report.
                                                    xw.WriteEndElement();
                                                    
                                                    xw.WriteEndElement();
                                                    xw.WriteEndDocument();
                                                    xw.Close();
                                                    resul = 1;
                                                }
                                            }
                                            else
                                            {
                                                descerror = "Repository Id not Found";
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        // Reached by falling through or by either goto. Like cmis_repository_info, the error
        // document has no version attribute.
        finreg:
            if (resul == 0)
            {
                xw = new XmlTextWriter(xout, null);
                xw.WriteStartDocument();
                xw.WriteStartElement("belsavo_cmis");
                xw.WriteAttributeString("outcode", "error");
                xw.WriteAttributeString("errorinfo", descerror);
                xw.WriteEndElement();
                xw.WriteEndDocument();
                xw.Close();
            }
        }

        /// <summary>
        /// Looks up the content type for the file's lower-cased extension under the Windows
        /// registry's classes root and reads its "Content Type" value. When the key or the value is
        /// absent, "application/unknown" is returned. For example, ".PDF" is looked up as ".pdf".
        /// </summary>
        static private string GetMimeType(string fileName)
        {
            string mimeType = "application/unknown";
            string ext = System.IO.Path.GetExtension(fileName).ToLower();
            Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(ext);
            if (regKey != null && regKey.GetValue("Content Type") != null)
                mimeType = regKey.GetValue("Content Type").ToString();
            return mimeType;
        }

        /// <summary>
        /// Creates each missing folder along folderPath, one segment at a time from the root, and
        /// leaves existing folders as they are. It returns false at the first folder it cannot
        /// create, with descerror set. Folders created before that point stay in place.
        /// </summary>
        public static bool CreateFolder(ISession session, string folderPath, string folderType, ref string descerror)
        {
            // For example, "/a/b" splits into ["", "a", "b"]. After the empty first segment is
            // skipped, "/a" is checked and, if missing, created under "/". Then "/a/b" is checked
            // and, if missing, created under "/a/".
            string[] directories = folderPath.Split('/');
            if (directories == null)
            {
                descerror = "Invalide destination path";
                return false;
            }
            string path = "/";

            int i = 0;
            int total = directories.Count();
            for (i = 0; i < total; i++)
            {
                // Get folder name
                IFolder parent = null;
                string folderName = directories[i];
                // Empty segments from leading, trailing or doubled slashes are skipped without
                // changing path.
                if (folderName == "") continue;

                // ExistPath returns false on any error as well as on a missing path, so a failed
                // lookup also leads to an attempt to create the folder.
                if (!ExistPath(session, path + folderName))
                {
                    // path always ends with a slash here, so the parent is fetched as, for
                    // example, "/a/".
                    parent = (IFolder)session.GetObjectByPath(path);

                    // Create folder properties
                    var props = new Dictionary<string, object>();
                    props["cmis:name"] = folderName;
                    // With an empty folderType, no object type id is sent and the type is left to
                    // the server.
                    if (folderType != "")
                    {
                        props["cmis:objectTypeId"] = folderType;
                    }

                    try
                    {
                        // Create the folder
                        IFolder newFolder = parent.CreateFolder(props);

                        // Done: Folder created
                        Console.WriteLine("        Folder Created: " + newFolder.Id);
                    }
                    catch (CmisBaseException e)
                    {
                        // The CMIS failure is only returned in descerror. The general catch also
                        // prints it in red before returning.
                        descerror = "CmisBaseException: error creating folder \"" + folderName + "\",  type: \"" + folderType + "\" - " + e.Message;
                        return false;
                    }
                    catch (Exception e)
                    {
                        descerror = "Exception creating folder: \"" + folderName + "\",  type: \"" + folderType + "\" - " + e.Message;
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine(descerror);
                        Console.ForegroundColor = ConsoleColor.Green;
                        return false;
                    }
                }

                // path grows for each segment, whether the folder was just created or already
                // existed, so the next segment is looked up under it.
                path = path + folderName + '/';

            }

            return true;
        }

        /// <summary>
        /// Returns true only when the server reports that the path exists. Any exception, including
        /// a connection failure, gives false.
        /// </summary>
        public static bool ExistPath(ISession session, String path)
        {
            bool exist = false;

            try
            {
                if (session.ExistsPath(path))
                {
                    exist = true;
                }
            }
            catch (ArgumentOutOfRangeException e)
            {
            }
            catch (Exception e)
            {
            }

            return exist;
        }

        /// <summary>
        /// Returns the object at path, or null when the lookup throws for any reason, whether the
        /// object is missing or the server could not be reached.
        /// </summary>
        public static ICmisObject GetObject(ISession session, String path)
        {

            ICmisObject obj = null;

            try
            {
                obj = session.GetObjectByPath(path);
            }
            catch (ArgumentOutOfRangeException e)
            {
            }
            catch (Exception e)
            {
            }

            return obj;
        }

        /// <summary>
        /// Finds the id of a secondary type that defines secondaryProperty by searching a type tree
        /// depth-first. It returns the first match, or "" when none is found or any exception is
        /// raised during the search.
        /// </summary>
        public static string SearchSecondaryType(ISession session, IList<ITree<IObjectType>> listTypes, string secondaryProperty)
        {
            // The property id must contain a colon. This line runs before the try, so an id
            // without one makes Substring throw to the caller. For example, "ns:title" gives the
            // search prefix "P:ns:".
            string sec_typesearch = "P:" + secondaryProperty.Substring(0, secondaryProperty.IndexOf(":")) + ":";
            try
            {
                foreach (ITree<IObjectType> typeD in listTypes)
                {

                    // Candidates are chosen by an ordinal match of the prefix against the type's
                    // description, not its id.
                    if (typeD.Item.Description != null && typeD.Item.Description.StartsWith(sec_typesearch, StringComparison.Ordinal))
                    {
                        // The tree entries are fetched without property definitions, so the full
                        // definition is loaded here before its properties are compared.
                        IObjectType v = session.GetTypeDefinition(typeD.Item.Id);
                        if (v.PropertyDefinitions != null)
                        {
                            foreach (IPropertyDefinition prop in v.PropertyDefinitions)
                            {
                                if (prop.Id == secondaryProperty)
                                {
                                    return typeD.Item.Id;
                                }
                            }
                        }

                    }
                    // Children are searched right after their parent, before the next sibling. A
                    // match deeper in the tree therefore wins over a later sibling.
                    if (typeD.Children != null)
                    {
                        string res1 = SearchSecondaryType(session, typeD.Children, secondaryProperty);
                        if (res1 != "")
                        {
                            return res1;
                        }
                    }
                }
            }
            catch (ArgumentOutOfRangeException e)
            {
            }
            catch (Exception e)
            {
            }

            return "";
        }

        /// <summary>
        /// Uploads one file and appends one upload element to xmlw with the result. Per-file
        /// problems set descerror, write result "error" and return 1 so the batch continues. Only a
        /// CMIS failure outside the inner handlers, such as fetching the parent folder, returns -1.
        /// A CMIS failure during the upload itself is retried up to three times, five seconds
        /// apart.
        /// </summary>
        public static int UploadDocument(XmlTextWriter xmlw, ISession session, XmlNode upload,
            string ExistAction, string FolderType, string DocumentType, string sVersioningState, ref string descerror)
        {

            string localfile_full = "";
            string upfile_full = "";
            string doc_properties = "";
            string file_properties = "";

            // A missing attribute leaves its value as "". An empty src later fails to open and is
            // reported as "File not found".
            XmlAttribute attrcol = (XmlAttribute)upload.Attributes.GetNamedItem("src");
            if (attrcol != null)
            {
                localfile_full = attrcol.Value;
            }
            attrcol = (XmlAttribute)upload.Attributes.GetNamedItem("dest");
            if (attrcol != null)
            {
                upfile_full = attrcol.Value;
            }
            attrcol = (XmlAttribute)upload.Attributes.GetNamedItem("doc_p");
            if (attrcol != null)
            {
                doc_properties = attrcol.Value;
            }
            attrcol = (XmlAttribute)upload.Attributes.GetNamedItem("file_p");
            if (attrcol != null)
            {
                file_properties = attrcol.Value;
            }

            // ExistAction is compared in lower case, so "Overwrite" and "overwrite" act the same.
            // sVersioningState below is compared case-sensitively.
            ExistAction = ExistAction.ToLower();

            // The request attributes are echoed first. The result attributes are added further
            // down by whichever branch ends the upload.
            xmlw.WriteStartElement("upload");
            xmlw.WriteAttributeString("src", localfile_full);
            xmlw.WriteAttributeString("dest", upfile_full);
            xmlw.WriteAttributeString("doc_p", doc_properties);
            xmlw.WriteAttributeString("file_p", file_properties);

            String folderPath = "";
            String fileName = "";
            // Splits at the last slash. For example, "/a/b/c.pdf" gives folder "/a/b" and file
            // "c.pdf"; a dest with no slash, or only a leading one, goes to "/".
            if (upfile_full.LastIndexOf('/') >= 0)
            {
                folderPath = upfile_full.Substring(0, upfile_full.LastIndexOf('/'));
                fileName = upfile_full.Substring(upfile_full.LastIndexOf('/') + 1, upfile_full.Length - upfile_full.LastIndexOf('/') - 1);
                if (folderPath == "") folderPath = "/";
            }
            else
            {
                folderPath = "/";
                fileName = upfile_full;
            }

            Console.WriteLine("    Folder: {0}", folderPath);
            Console.WriteLine("    Document: {0}", fileName);



            // The destination folder is checked before any upload attempt. Missing folders are
            // created with FolderType.
            if (!ExistPath(session, folderPath))
            {
                // The root cannot be created, so a root that ExistPath cannot confirm is reported
                // as an error instead.
                if (folderPath == "/")
                {
                    descerror = "Folder doesn't exist";
                    xmlw.WriteAttributeString("result", "error");
                    xmlw.WriteAttributeString("desc", descerror);
                    Console.WriteLine(descerror);
                    xmlw.WriteEndElement();
                    return 1;
                }

                if (!CreateFolder(session, folderPath, FolderType, ref descerror))
                {
                    xmlw.WriteAttributeString("result", "error");
                    xmlw.WriteAttributeString("desc", descerror);
                    xmlw.WriteEndElement();
                    return 1;
                }
            }

            // attempts counts retries. goto loop comes back here, so each retry fetches the parent
            // again and reopens the local file.
            int attempts = 0;
            loop:
            try
            {
                // A CMIS failure here is not handled by the inner catches. It reaches the outer
                // catch, which returns -1 and ends the batch.
                IFolder parent = (IFolder)session.GetObjectByPath(folderPath);

                // stpos records the last step reached, and the error messages include it. For
                // example, a failure inside CreateDocument or CheckIn reports "pos: 7".
                string stpos = "1";
                try
                {
                    // A missing or unreadable file is reported by the catch of this try.
                    Stream docStream = File.OpenRead(localfile_full);

                    // Create content
                    ContentStream contentStream = new ContentStream();
                    contentStream.FileName = fileName;
                    // The MIME type is taken from the local file name, while the stored name comes
                    // from dest. The two can have different extensions.
                    contentStream.MimeType = GetMimeType(localfile_full);
                    contentStream.Length = docStream.Length;
                    contentStream.Stream = docStream;

                    String rename = "";
                    stpos = "2";
                    IDocument docAlready = null;

                    try
                    {
                        IDocument doc = null;

                        ICmisObject objectPath = null;

                        int nadd = 1;
                        String pathFile = "";
                        try
                        {
                            // Each pass builds the candidate path and looks it up. A free name
                            // breaks out at uploadn. A taken name is handled according to
                            // ExistAction: reuse, delete, rename and retry, or stop.
                            while (true)
                            {
                                pathFile = folderPath + "/";

                                if (rename == "")
                                {
                                    pathFile = pathFile + fileName;
                                }
                                else
                                {
                                    // For example, "report.pdf" with rename "_2" gives
                                    // "report_2.pdf".
                                    pathFile = pathFile + Path.GetFileNameWithoutExtension(fileName) + rename + Path.GetExtension(fileName);
                                }

                                stpos = "3";
                                // GetObject returns null for a name not in use, and the upload
                                // then goes ahead under that name.
                                objectPath = GetObject(session, pathFile);
                                stpos = "4";
                                if (objectPath != null)
                                {
                                    if (ExistAction == "create new version")
                                    {
                                        // If the existing object is not a document, this cast
                                        // throws InvalidCastException. The general catch below
                                        // then reports the upload as failed.
                                        docAlready = (IDocument)objectPath;
                                        Console.ForegroundColor = ConsoleColor.Cyan;
                                        // A retry finds the document again; the attribute is written once.
                                        if (attempts == 0) xmlw.WriteAttributeString("updated", "true");
                                        Console.WriteLine("        Already Exist uploading a new version: " + pathFile + "...");
                                        Console.ForegroundColor = ConsoleColor.Green;
                                        goto uploadn;
                                    }
                                    else if (ExistAction == "overwrite")
                                    {
                                        // Deleting with true removes every version of the existing
                                        // document, after which the file is uploaded as a new
                                        // document under the same name.
                                        objectPath.Delete(true);

                                        Console.ForegroundColor = ConsoleColor.Cyan;
                                        xmlw.WriteAttributeString("updated", "true");
                                        Console.WriteLine("        Deleting previous version: " + pathFile + "...");
                                        Console.ForegroundColor = ConsoleColor.Green;
                                        goto uploadn;
                                    }
                                    else if (ExistAction == "add _n")
                                    {
                                        Console.WriteLine("        Already Exist, adding _n " + pathFile + "...");
                                        // For example, if "a.txt" exists, rename becomes "_1" and
                                        // the next pass checks "a_1.txt". If that exists too, it
                                        // checks "a_2.txt", and so on.
                                        rename = string.Format("_{0}", nadd);
                                        nadd++;
                                        continue;
                                    }
                                    else if (ExistAction == "add _nnn")
                                    {
                                        Console.WriteLine("        Already Exist, adding _nnn " + pathFile + "...");
                                        // The number is padded to three digits, so the candidates
                                        // are "a_001.txt", "a_002.txt" and so on.
                                        rename = string.Format("_{0:000}", nadd);
                                        nadd++;
                                        continue;
                                    }
                                    {
                                        // Any other ExistAction value leaves the existing document
                                        // untouched. The upload is recorded as ignored with result
                                        // "ok", and the file stream is closed.
                                        xmlw.WriteAttributeString("ignored", "true");
                                        xmlw.WriteAttributeString("result", "ok");
                                        Console.WriteLine("        Already Exist, ignoring: " + pathFile + "...");
                                        xmlw.WriteEndElement();
                                        if (contentStream != null)
                                        {
                                            contentStream.Stream.Close();
                                            contentStream.Stream.Dispose();
                                        }
                                        docStream.Close();
                                        return 1;
                                    }
                                }

                            // Both a free name and a version or overwrite choice arrive here,
                            // leaving the loop with rename and docAlready set for the steps below.
                            uploadn:
                                break;
                            }
                        }
                        catch (PortCMIS.Exceptions.CmisBaseException ex)
                        {
                        }

                        // The suffix found in the loop is applied to fileName and to the content
                        // stream name, so the new document gets the free name.
                        stpos = "5";
                        if (rename != "")
                        {
                            fileName = Path.GetFileNameWithoutExtension(fileName) + rename + Path.GetExtension(fileName);
                            contentStream.FileName = fileName;
                        }

                        stpos = "6";
                        Console.WriteLine("        Uploading: " + fileName + "...");

                        // An empty DocumentType falls back to cmis:document. The same dictionary
                        // is used for both the check-in and the create call.
                        var props = new Dictionary<string, object>();
                        props["cmis:objectTypeId"] = "cmis:document";
                        if (DocumentType != "")
                        {
                            props["cmis:objectTypeId"] = DocumentType;
                        }
                        else
                        {
                            props["cmis:objectTypeId"] = "cmis:document";
                        }

                        stpos = "7";
                        // A version upload checks out the existing document, checks the file in on
                        // the working copy, and then reloads the new version to read its label.
                        if (docAlready != null)
                        {
                            // Create new version
                            Console.ForegroundColor = ConsoleColor.Cyan;
                            Console.WriteLine("        checking out version : " + docAlready.VersionLabel + "...");
                            IObjectId wcoid = docAlready.CheckOut();
                            IDocument wcdoc = (IDocument)session.GetObject(wcoid);
                            // Only the exact text "Major" makes the check-in a major version.
                            // Every other value gives a minor one.
                            Boolean majorVersion = (sVersioningState == "Major");
                            IObjectId checkedInId;
                            try
                            {
                                checkedInId = wcdoc.CheckIn(majorVersion, props, contentStream, "");
                            }
                            catch (Exception)
                            {
                                // A failed check-in gives the working copy up, so the document is
                                // not left checked out for the retries.
                                wcdoc.CancelCheckOut();
                                throw;
                            }
                            wcdoc = (IDocument)session.GetObject(checkedInId);
                            Console.WriteLine("        checking in version : " + wcdoc.VersionLabel + "...");
                            Console.ForegroundColor = ConsoleColor.Green;
                            doc = wcdoc;
                        }
                        else
                        {
                            // "Major", "Minor" and "CheckedOut" map to their VersioningState
                            // values. Anything else, including "", creates the document with
                            // VersioningState None.
                            VersioningState versioningState = PortCMIS.Enums.VersioningState.None;
                            if (sVersioningState == "Major")
                            {
                                versioningState = PortCMIS.Enums.VersioningState.Major;
                            }
                            else if (sVersioningState == "Minor")
                            {
                                versioningState = PortCMIS.Enums.VersioningState.Minor;
                            }
                            else if (sVersioningState == "CheckedOut")
                            {
                                versioningState = PortCMIS.Enums.VersioningState.CheckedOut;
                            }

                            // cmis:name is set only when a new document is created. A checked-in
                            // version keeps the existing name.
                            props["cmis:name"] = fileName;
                            doc = parent.CreateDocument(props, contentStream, versioningState);
                        }

                        stpos = "8";

                        stpos = "9";
                        // A null doc skips the property steps and falls through to the
                        // "CreateDocument fail" result below.
                        if (doc != null)
                        {
                            string newnodeid = doc.Id;

                            // Each linked_prop gives a name and a value. Both attributes are
                            // required, and a node missing either one is passed over.
                            XmlNodeList linkedprops = upload.SelectNodes("linked_props/linked_prop");
                            if (linkedprops != null)
                            {
                                Dictionary<string, object> propr = new Dictionary<string, object>();
                                foreach (XmlNode attr2 in linkedprops)
                                {
                                    XmlAttribute attrcol1 = (XmlAttribute)attr2.Attributes.GetNamedItem("name");

                                    if (attrcol1 != null)
                                    {
                                        XmlAttribute attrcol2 = (XmlAttribute)attr2.Attributes.GetNamedItem("value");

                                        if (attrcol2 != null)
                                        {
                                            string strvalue = attrcol2.Value;
                                            // A value that fails to convert throws inside this try
                                            // and is dropped silently. The remaining properties
                                            // are still applied.
                                            try
                                            {
                                                stpos = "9.0";
                                                // The prefix picks the type. "date:2020-01-31"
                                                // becomes a DateTime parsed with the current
                                                // culture. "int:42" and "long:42" both become the
                                                // Int64 42. "decimal:3.5" is parsed with en-US
                                                // rules, so the separator is a dot. Text with no
                                                // prefix is stored as the full string.
                                                if (strvalue.Length >= 5 && strvalue.Substring(0, 5).Equals("date:"))
                                                {
                                                    stpos = "9.1";
                                                    string strvalue1 = strvalue.Substring(5, strvalue.Length - 5);
                                                    propr[attrcol1.Value] = Convert.ToDateTime(strvalue1);
                                                }
                                                else if (strvalue.Length >= 4 && strvalue.Substring(0, 4).Equals("int:"))
                                                {
                                                    stpos = "9.2";
                                                    string strvalue1 = strvalue.Substring(4, strvalue.Length - 4);
                                                    propr[attrcol1.Value] = Convert.ToInt64(strvalue1);
                                                }
                                                else if (strvalue.Length >= 5 && strvalue.Substring(0, 5).Equals("long:"))
                                                {
                                                    stpos = "9.3";
                                                    string strvalue1 = strvalue.Substring(5, strvalue.Length - 5);
                                                    propr[attrcol1.Value] = Convert.ToInt64(strvalue1);
                                                }
                                                else if (strvalue.Length >= 8 && strvalue.Substring(0, 8).Equals("decimal:"))
                                                {
                                                    stpos = "9.4";
                                                    string strvalue1 = strvalue.Substring(8, strvalue.Length - 8);
                                                    propr[attrcol1.Value] = Convert.ToDecimal(strvalue1, new System.Globalization.CultureInfo("en-US"));
                                                }
                                                else
                                                {
                                                    stpos = "9.5";
                                                    propr[attrcol1.Value] = attrcol2.Value;
                                                }
                                                stpos = "9.6";
                                            }
                                            catch (Exception exx)
                                            {
                                            }
                                        }
                                    }
                                }
                                // All linked properties are sent in one update, and only when at
                                // least one of them converted.
                                if (propr.Count >= 1)
                                {
                                    IDocument doc1 = doc.UpdateProperties(propr) as IDocument;
                                    if (doc1 != null)
                                    {
                                        newnodeid = doc1.Id;
                                    }
                                }
                            }

                            stpos = "10";
                            {
                                // Each linked_aspect names a property of a secondary type together
                                // with its value. The type is attached to the document first, and
                                // then the value is set.
                                XmlNodeList linkedaspect = upload.SelectNodes("linked_aspects/linked_aspect");
                                if (linkedaspect != null)
                                {
                                    // This asks for the type tree with depth 1 and without
                                    // property definitions. SearchSecondaryType loads full
                                    // definitions itself.
                                    IList<ITree<IObjectType>> typesD = session.GetTypeDescendants(null, 1, false);
                                    // The current secondary type ids are extended in place, so
                                    // types the document already has are kept.
                                    IList<object> aspects = (IList<object>)doc.GetPropertyValue("cmis:secondaryObjectTypeIds");
                                    if (aspects == null)
                                    {
                                        aspects = new List<object>();
                                    }

                                    stpos = "10.1";
                                    Dictionary<string, object> propaspects = new Dictionary<string, object>();
                                    foreach (XmlNode attr2 in linkedaspect)
                                    {
                                        XmlAttribute attrcol1 = (XmlAttribute)attr2.Attributes.GetNamedItem("name");

                                        if (attrcol1 != null)
                                        {
                                            XmlAttribute attrcol2 = (XmlAttribute)attr2.Attributes.GetNamedItem("value");
                                            if (attrcol2 != null)
                                            {

                                                // If no secondary type defines the property,
                                                // ArgumentException is thrown. The general catch
                                                // reports it as a failed upload with no retry.
                                                string sec_type = SearchSecondaryType(session, typesD, attrcol1.Value);
                                                if (sec_type == "")
                                                {
                                                    throw new ArgumentException("CMIS secodary type '" + attrcol1.Value + "' doesn't exist");
                                                }
                                                // The type is attached right away in its own update,
                                                // so the server knows its properties before their
                                                // values are sent in the final update.
                                                if (!aspects.Contains(sec_type))
                                                {
                                                    aspects.Add(sec_type);
                                                    propaspects["cmis:secondaryObjectTypeIds"] = aspects;
                                                    doc.UpdateProperties(propaspects);
                                                }

                                                stpos = "10.2";
                                                string strvalue = attrcol2.Value;
                                                if (strvalue.Length >= 5 && strvalue.Substring(0, 5).Equals("date:"))
                                                {
                                                    string strvalue1 = strvalue.Substring(5, strvalue.Length - 5);
                                                    // Here an empty value after a prefix is skipped,
                                                    // whereas among the linked properties it fails to
                                                    // convert and is dropped by the catch. A conversion
                                                    // error here is not caught locally and ends the
                                                    // upload through the general catch.
                                                    if (strvalue1 != "")
                                                        propaspects[attrcol1.Value] = Convert.ToDateTime(strvalue1);
                                                }
                                                else if (strvalue.Length >= 4 && strvalue.Substring(0, 4).Equals("int:"))
                                                {
                                                    string strvalue1 = strvalue.Substring(4, strvalue.Length - 4);
                                                    if (strvalue1 != "")
                                                        propaspects[attrcol1.Value] = Convert.ToInt64(strvalue1);
                                                }
                                                else if (strvalue.Length >= 5 && strvalue.Substring(0, 5).Equals("long:"))
                                                {
                                                    string strvalue1 = strvalue.Substring(5, strvalue.Length - 5);
                                                    if (strvalue1 != "")
                                                        propaspects[attrcol1.Value] = Convert.ToInt64(strvalue1);
                                                }
                                                else if (strvalue.Length >= 8 && strvalue.Substring(0, 8).Equals("decimal:"))
                                                {
                                                    string strvalue1 = strvalue.Substring(8, strvalue.Length - 8);
                                                    if (strvalue1 != "")
                                                        propaspects[attrcol1.Value] = Convert.ToDecimal(strvalue1, new System.Globalization.CultureInfo("en-US"));
                                                }
                                                else
                                                {
                                                    propaspects[attrcol1.Value] = attrcol2.Value;
                                                }
                                            }
                                        }
                                    }
                                    // propaspects still holds the secondary type list next to the
                                    // property values, so the final update sends both.
                                    if (propaspects.Count >= 1)
                                    {
                                        doc.UpdateProperties(propaspects);
                                    }
                                }

                                stpos = "11";
                                // The attempts attribute appears only after at least one retry.
                                // For example, success on the third try writes attempts="2".
                                if (attempts > 0) xmlw.WriteAttributeString("attempts", attempts.ToString());
                                xmlw.WriteAttributeString("result", "ok");
                                xmlw.WriteAttributeString("id", doc.Id);

                                xmlw.WriteEndElement();
                                // The stream is closed only after the server calls, because
                                // CreateDocument and CheckIn read from it.
                                if (contentStream != null)
                                {
                                    contentStream.Stream.Close();
                                    contentStream.Stream.Dispose();
                                }
                                docStream.Close();
                                return 1;
                            }
                        }

                        // Cannot create the document?
                        if (contentStream != null)
                        {
                            contentStream.Stream.Close();
                            contentStream.Stream.Dispose();
                        }
                        docStream.Close();
                        // Reached only when neither the create call nor the check-in produced a
                        // document.
                        xmlw.WriteAttributeString("result", "error");
                        xmlw.WriteAttributeString("desc", "CreateDocument fail");
                        xmlw.WriteEndElement();

                        return 1;
                    }
                    catch (CmisBaseException e)
                    {
                        // A CMIS failure during lookup, creation, versioning or property updates
                        // closes the file stream, then retries or reports.
                        if (contentStream != null)
                        {
                            contentStream.Stream.Close();
                            contentStream.Stream.Dispose();
                        }
                        docStream.Close();
                        descerror = "CmisBaseException: " + e.Message + " - pos: " + stpos;
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine(descerror);
                        Console.ForegroundColor = ConsoleColor.Green;

                        // With retries, the file is tried at most four times. After the first
                        // failure attempts becomes 1, and after the fourth failure it is 3, so the
                        // error is reported with attempts="3".
                        if ((attempts < 3))
                        {
                            attempts++;
                            System.Threading.Thread.Sleep((5 * 1000)); // 5 seconds
                            goto loop;
                        }
                        // The count of retries is written once, with the result.
                        if (attempts > 0) xmlw.WriteAttributeString("attempts", attempts.ToString());
                        xmlw.WriteAttributeString("result", "error");
                        xmlw.WriteAttributeString("desc", descerror);
                        // The server's error content is kept as CDATA inside the upload element,
                        // after its attributes.
                        xmlw.WriteCData(e.ErrorContent);
                        xmlw.WriteEndElement();

                        return 1;
                    }
                    catch (Exception ee)
                    {
                        // Other exceptions, such as a bad cast or a missing secondary type, are
                        // reported with the full exception text and are not retried.
                        if (contentStream != null)
                        {
                            contentStream.Stream.Close();
                            contentStream.Stream.Dispose();
                        }
                        docStream.Close();
                        descerror = "SynchronizedFolder | Upload failed: " + upfile_full + " " + ee.ToString() + " --- Pos: " + stpos;
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine(descerror);
                        Console.ForegroundColor = ConsoleColor.Green;

                        if (contentStream != null)
                        {
                            contentStream.Stream.Close();
                        }
                        xmlw.WriteAttributeString("result", "error");
                        xmlw.WriteAttributeString("desc", descerror);
                        xmlw.WriteEndElement();

                        return 1;
                    }

                }
                catch (Exception ee)
                {
                    // Only IO failures, such as a missing or locked local file or an empty src, are
                    // reported as "File not found".
                    if (ee is FileNotFoundException || ee is IOException || ee is ArgumentException)
                    {
                        // Failures from opening the local file, such as an empty path or a missing
                        // or locked file, all end up here as "File not found".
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
            catch (CmisBaseException e)
            {
                // Connection error?
                Console.ForegroundColor = ConsoleColor.Red;
                // Only CMIS failures outside the inner handlers reach this catch. Its -1 makes
                // upload_batch stop and write an error document.
                descerror = "Connection Error: " + e.Message;
                Console.WriteLine(descerror);
                xmlw.WriteAttributeString("result", "error");
                xmlw.WriteAttributeString("desc", descerror);
                xmlw.WriteEndElement();
                Console.ForegroundColor = ConsoleColor.Green;
                return -1;
            }
            // Reached only when the file-opening catch meets an exception of none of the listed
            // kinds. It writes no result attributes.
            return 1;
        }

        /// <summary>
        /// Builds extension data holding one alf:setAspects element, whose single alf:properties
        /// child gets one typed property element per dictionary entry. Each entry's key becomes the
        /// propertyDefinitionId, and its value is converted according to its prefix.
        /// </summary>
        static PortCMIS.Data.Extensions.ExtensionsData CreateData(Dictionary<string, string> aspects)
        {
            PortCMIS.Data.Extensions.ExtensionsData data = new PortCMIS.Data.Extensions.ExtensionsData { Extensions = new List<ICmisExtensionElement>() };
            // Properties are always added to the first child, element.Children[0], which is the
            // alf:properties element created here.
            var element = new CmisExtensionElement { Name = "alf:setAspects", Namespace = "http://www.alfresco.org", Children = new List<ICmisExtensionElement> { 
                    new CmisExtensionElement { 
                        Name = "alf:properties", 
                        Namespace = "http://www.alfresco.org", 
                        Children = new List<ICmisExtensionElement>() 
                    }
                }
            };

            foreach (var aspect in aspects)
            {
                string ocmisvalue = aspect.Value;
                string ocmistype = "cmis:propertyString";
                // A date value is rewritten in the form yyyy-MM-ddTHH:mm:ss. For example,
                // "date:2020-01-31" gives "2020-01-31T00:00:00". An empty value after any prefix
                // skips that entry.
                if (ocmisvalue.Length >= 5 && ocmisvalue.Substring(0, 5).Equals("date:"))
                {
                    string ssql = ocmisvalue.Substring(5, ocmisvalue.Length - 5);
                    if (ssql == "")
                        continue;
                    ocmisvalue = Convert.ToDateTime(ssql).ToString("yyyy-MM-ddTHH:mm:ss");
                    ocmistype = "cmis:propertyDateTime";
                }
                else if (ocmisvalue.Length >= 4 && ocmisvalue.Substring(0, 4).Equals("int:"))
                {
                    string ssql = ocmisvalue.Substring(4, ocmisvalue.Length - 4);
                    if (ssql == "")
                        continue;
                    ocmisvalue = ssql;
                    ocmistype = "cmis:propertyInteger";
                }
                else if (ocmisvalue.Length >= 5 && ocmisvalue.Substring(0, 5).Equals("long:"))
                {
                    string ssql = ocmisvalue.Substring(5, ocmisvalue.Length - 5);
                    if (ssql == "")
                        continue;
                    ocmisvalue = ssql;
                    ocmistype = "cmis:propertyInteger";

                }
                else if (ocmisvalue.Length >= 8 && ocmisvalue.Substring(0, 8).Equals("decimal:"))
                {
                    // Decimal text is passed on as written, without being parsed. Only its type
                    // changes to propertyDecimal.
                    string ssql = ocmisvalue.Substring(8, ocmisvalue.Length - 8);
                    if (ssql == "")
                        continue;
                    ocmisvalue = ssql;
                    ocmistype = "cmis:propertyDecimal";
                }
                // An entry with no known prefix keeps its full text as a propertyString. Each
                // entry becomes a property element holding one cmis:value child in the CMIS core
                // namespace.
                element.Children[0].Children.Add(new CmisExtensionElement
                {
                    Name = ocmistype,
                    Namespace = "http://docs.oasis-open.org/ns/cmis/core/200908/",
                    Attributes = new Dictionary<string, string> {{ "propertyDefinitionId", aspect.Key }},
                    Children = new List<ICmisExtensionElement> { 
                        new CmisExtensionElement { 
                            Name = "cmis:value", 
                            Namespace = "http://docs.oasis-open.org/ns/cmis/core/200908/", 
                            Value = ocmisvalue
                        }
                    }
                });
            }

            // The element is added only after every entry has been processed, so the returned data
            // carries all the properties at once.
            data.Extensions.Add(element);
            return data;
        }

    }
}
