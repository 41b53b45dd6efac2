/*
 * Runs one SharePoint operation per invocation. It reads a connection and procedure description
 * from an XML input file and writes an XML result file whose root element carries outcode 0 on
 * success or 1 on failure. Main parses the input into static fields and then dispatches by
 * procedure name to getapplist, getappdescription, _createfolder, UploadDocument or
 * UploadListItem. Those methods, and the lookup helpers they call, build a Lists or Copy web
 * service proxy from the shared server, credential and timeout fields. Helpers report through
 * sentinel return values ("" or "Error") and leave a message in the shared lasterror field, which
 * callers turn into exceptions. Most network helpers retry by jumping back to a reexecute label,
 * so Main must fill every static field before any of them runs.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Net;
using System.Security;
using System.Threading;
using System.Reflection;
using System.Web;
using Microsoft.SharePoint.Client;


using System.ComponentModel;
using CreateLogFiles;

namespace Teldevex
{
    /// <summary>
    /// All state is held in static fields, so the program handles exactly one request per process,
    /// and each helper reads the connection settings that Main stored.
    /// </summary>
    class Program
    {

        /// <summary>
        /// Path of the request XML taken from the first command-line argument; it is read once by
        /// Main.
        /// </summary>
        static string infile;
        /// <summary>
        /// Path of the result XML. Every procedure, and Main's error handler, overwrites this file,
        /// so the last writer decides what the caller sees.
        /// </summary>
        static string outfile;
        /// <summary>
        /// Shared error message. Helpers clear or set it, and callers such as _createfolder and
        /// UploadDocument throw it as the exception text after a helper returns a failure sentinel.
        /// </summary>
        private static string lasterror = "";
        /// <summary>
        /// Error code that CreateFolder accepts as well as SUCCESS, so asking for a folder that is
        /// already there still counts as a success.
        /// </summary>
        private static string FOLDER_EXISTS = "0x8107090d";
        /// <summary>
        /// Code compared against the first result code of an UpdateListItems reply; the same
        /// literal is repeated in UploadListItem.
        /// </summary>
        private static string SUCCESS = "0x00000000";

        /// <summary>
        /// Site URL from connect/server. Main guarantees a trailing "/", because every proxy URL is
        /// built as server + "_vti_bin/...".
        /// </summary>
        static string server;
        /// <summary>
        /// Selects the authentication path: "Office 365" uses cookies from GetAuthCookies, and any
        /// other value goes through CreateCredentials.
        /// </summary>
        static string credentialstype;
        static string user;
        static string password;

        /// <summary>
        /// Required by Main but only read by CreateCredentials when credentialstype is
        /// "RegularAccount".
        /// </summary>
        static string domain;

        /// <summary>
        /// Web service timeout in seconds. Each proxy multiplies it by 1000, so the default of 60
        /// becomes a 60000 ms timeout.
        /// </summary>
        static int timeout;
        /// <summary>
        /// Upper bound on attempts for the retrying helpers. Because they compare nretries &lt;
        /// retries after incrementing, a value of 2 means at most two attempts, and 0 or 1 means
        /// one.
        /// </summary>
        static int retries;
        /// <summary>
        /// Seconds to sleep between retry attempts; Thread.Sleep receives retrysec * 1000.
        /// </summary>
        static int retrysec;

        /// <summary>
        /// Procedure name from procedure/name; Main compares it case-sensitively against the five
        /// supported names.
        /// </summary>
        static string procedure_name;
        /// <summary>
        /// Optional positional parameters whose meaning depends on the procedure. For example,
        /// UploadDocument reads param1 as the list, param2 as the folder, param3 as the file name
        /// and param4 as the source path. Missing attributes leave the field null.
        /// </summary>
        static string procedure_param1;
        static string procedure_param2;
        static string procedure_param3;
        static string procedure_param4;
        static string procedure_param5;
        static string procedure_param6;
        static string procedure_param7;
        static string procedure_param8;
        static string procedure_param9;

        /// <summary>
        /// Only the exact lowercase value "false" turns on the existing-file check in
        /// UploadDocument; any other value, or none, uploads without looking.
        /// </summary>
        static string FileExistOverWrite;
        /// <summary>
        /// Chooses how UploadDocument reacts to an existing file: "0" to "5" pick an action, and
        /// anything else falls through to overwriting under the original name.
        /// </summary>
        static string FileExistOverWriteAction;

        /// <summary>
        /// Creates one folder in list listName under RootFolder by sending a single-method
        /// UpdateListItems batch. It returns true on success or on the folder-exists code and false
        /// on a service error. Exceptions are retried, and nTotalRetries is increased so callers
        /// can report the total number of retries.
        /// </summary>
        private static bool CreateFolder(string listName, string RootFolder, string newFolderName, ref int nTotalRetries)
        {
            // Declared above the label so the attempt count survives the goto; the proxy and the
            // batch below are rebuilt on every pass.
            int nretries = 0;
            lasterror = "";

        // Retry target for the catch block below.
        reexecute:

            Console.Write("Executing CreateFolder\n");



            try
            {
                Teldevex.ListsWebService.Lists oLists = new Teldevex.ListsWebService.Lists();
                // server already ends with "/", so this yields the site's lists.asmx endpoint.
                oLists.Url = server + "_vti_bin/lists.asmx";

                // For "Office 365" each attempt fetches a fresh authentication cookie; every other
                // credential type uses CreateCredentials.
                if (credentialstype == "Office 365")
                {
                    Uri uri = new System.Uri(oLists.Url);
                    oLists.UserAgent = "NONISV|IxsaLix Capture|IxsaLix/1.0";
                    oLists.CookieContainer = GetAuthCookies(uri, user, password);
                }
                else
                {
                    oLists.Credentials = CreateCredentials();
                }
                // The timeout is in seconds, and the proxy expects milliseconds.
                oLists.Timeout = timeout * 1000;




                // Colons are turned into underscores. Names that come from _createfolder have
                // already had colons stripped, so this only affects other callers.
                newFolderName = newFolderName.Replace(":", "_");


                // FSObjType 1 with ID New asks for a folder rather than a file. The name is
                // escaped with SecurityElement.Escape, so characters such as & and < become
                // entities inside BaseName.
                string methodCmd = string.Format("<Method ID='1' Cmd='New'>" +
                  "<Field Name='ID'>New</Field>" +
                  "<Field Name='FSObjType'>1</Field>" +
                  "<Field Name='BaseName'>{0}</Field>" + "</Method>", SecurityElement.Escape(newFolderName));

                XmlDocument myDoc = new XmlDocument();
                XmlElement batch = myDoc.CreateElement("Batch");

                // With OnError Continue the service reports failures per method inside the reply
                // instead of aborting, which is why the reply's error code is inspected below.
                batch.SetAttribute("OnError", "Continue");
                // The batch RootFolder names the parent under which BaseName is created;
                // _createfolder passes the list root and the accumulated relative path as the
                // name.
                batch.SetAttribute("RootFolder", RootFolder);
                batch.InnerXml = methodCmd;

                XmlNode ndReturn = oLists.UpdateListItems(listName, batch);

                // The reply's first child's first child holds the error code of the single Method;
                // either SUCCESS or FOLDER_EXISTS counts as created.
                if (ndReturn != null && ndReturn.FirstChild.FirstChild.InnerText == FOLDER_EXISTS || ndReturn.FirstChild.FirstChild.InnerText == SUCCESS)
                {
                    System.Console.Write("Created folder: " + RootFolder + "/" + newFolderName + "\n");
                    return true;
                }
                else
                {
                    // The whole reply XML is kept in lasterror, so _createfolder can include the
                    // service's error text in its exception.
                    lasterror = ndReturn.OuterXml;
                    System.Console.Write("V1.noroot.Error: " + newFolderName + "Error Details: " + ndReturn.OuterXml + "\n");
                    return false;
                }

            }
            catch (Exception e)
            {


                System.Console.Write("Exception: {0}\n", e.ToString());
                // The shared counter and the local counter both grow, so the caller's total
                // reflects retries across every helper it invokes.
                nTotalRetries++;
                nretries++;

                // With retries = 2, the first exception makes nretries 1, so the method sleeps
                // retrysec and tries again; a second exception makes nretries 2 and it gives up
                // with lasterror set and false returned.
                if (nretries < retries)
                {
                    System.Console.Write("Retry: {0},  Waiting {1} seconds\n", nretries, retrysec);
                    Thread.Sleep(retrysec * 1000);
                    goto reexecute;
                }
                else
                {
                    lasterror = " (server: " + server + " - RootFolder: " + RootFolder + " - Exception:" + e.ToString() + ")";
                    return false;
                }


            }
        }


        /// <summary>
        /// Looks for a file (FSObjType 0) whose FileRef equals Folder + Filename. It returns the
        /// item's ows_GUID when found, "" when no row matches, and "Error" once retries are
        /// exhausted. UploadDocument calls it repeatedly while trying suffixed names.
        /// </summary>
        private static string Findfile(string listName, string Folder, string Filename, ref int nTotalRetries)
        {

            // Log entries are tagged with this method's name through reflection.
            CreateLogFiles.LogFile logfile = new CreateLogFiles.LogFile("teldevex.exe", "teldevex", System.Reflection.MethodBase.GetCurrentMethod().Name);

            lasterror = "";
            int nretries = 0;

        reexecute:

            Console.Write("Executing Findfile\n");

            logfile.WriteLog("\t\t " + Folder + Filename);

            try
            {

                //*** Construct the Lists web service object with which to retrieve list data.
                //**** Point the object at the desired Web Site and retrieve view info.
                Teldevex.ListsWebService.Lists oLists = new Teldevex.ListsWebService.Lists();
                oLists.Url = server + "_vti_bin/lists.asmx";

                if (credentialstype == "Office 365")
                {
                    Uri uri = new System.Uri(oLists.Url);
                    oLists.UserAgent = "NONISV|IxsaLix Capture|IxsaLix/1.0";
                    oLists.CookieContainer = GetAuthCookies(uri, user, password);
                }
                else
                {
                    oLists.Credentials = CreateCredentials();
                }
                oLists.Timeout = timeout * 1000;




                XmlNode ndQuery;
                XmlNode ndViewFields;
                XmlNode ndQueryOptions;
                XmlDocument xmldoc = new XmlDocument();


                //***** create query for a check if a file exists
                ndQuery = xmldoc.CreateNode(XmlNodeType.Element, "Query", "");
                ndViewFields = xmldoc.CreateNode(XmlNodeType.Element, "ViewFields", "");
                ndQueryOptions = xmldoc.CreateNode(XmlNodeType.Element, "QueryOptions", "");

                ndQueryOptions.InnerXml = "<IncludeAttachmentUrls>TRUE</IncludeAttachmentUrls>";
                // The Folder query option limits the search to that folder, and the Where clause
                // below matches the full server-relative path.
                ndQueryOptions.InnerXml = ndQueryOptions.InnerXml + "<Folder>" + SecurityElement.Escape(Folder) + "</Folder>";


                ndViewFields.InnerXml = "";
                // Both conditions must hold. For example, Folder "/sites/a/Docs/A/" and Filename
                // "x.pdf" match only an item whose FileRef is "/sites/a/Docs/A/x.pdf" and that is
                // a file, not a folder.
                ndQuery.InnerXml = "<Where>" +
                "<And>" +
                "<Eq>" +
                "<FieldRef Name='FileRef' />" +
                "<Value Type='Text'>" + SecurityElement.Escape(Folder + Filename) + "</Value>" +
                "</Eq>" +
                "<Eq>" + "<FieldRef Name='FSObjType'/>" + "<Value Type='Lookup'>0</Value>" + "</Eq>" +
                "</And>" +
                "</Where>";


                // Only the first matching row is used, so the row limit only caps the reply size.
                String rowLimit = "100";
                XmlNode ndListItems =
                oLists.GetListItems(listName, null, ndQuery, ndViewFields, rowLimit, ndQueryOptions, null);

                // The reply wraps its rows in a data element; reading each child node with an
                // XmlNodeReader lets the ows_ attributes of a row element be looked up by name.
                foreach (XmlNode node in ndListItems.ChildNodes)
                {

                    XmlNodeReader reader = new XmlNodeReader(node);


                    while (reader.Read())
                    {
                        // The first element carrying both URL and name attributes is taken as the
                        // match, and its GUID is returned at once.
                        if (reader["ows_EncodedAbsUrl"] != null && reader["ows_LinkFilename"] != null)
                        {
                            String url = reader["ows_EncodedAbsUrl"].ToString();
                            String name = reader["ows_LinkFilename"].ToString();
                            String sguid = reader["ows_GUID"].ToString();
                            String fileref = reader["ows_UniqueId"].ToString();

                            return sguid;
                        }
                    }
                }

            }
            catch (Exception e)
            {


                System.Console.Write("Exception: {0}\n", e.ToString());
                nTotalRetries++;
                nretries++;

                if (nretries < retries)
                {
                    System.Console.Write("Retry: {0},  Waiting {1} seconds\n", nretries, retrysec);
                    Thread.Sleep(retrysec * 1000);
                    goto reexecute;
                }
                else
                {
                    lasterror = " (server: " + server + " - RootFolder: " + Folder + " - Exception:" + e.ToString() + ")";
                    // "Error" is a sentinel distinct from "", so callers can tell a lookup failure
                    // from a file that is not there.
                    return "Error";
                }


            }

            // Reached when the query succeeded but no row had the expected attributes, meaning the
            // file does not exist.
            return "";

        }
        /// <summary>
        /// Same lookup as Findfile but for folders (FSObjType 1): it checks whether Path + Folder
        /// exists inside Path. It returns the folder's ows_GUID, "" when absent, or "Error" after
        /// retries, and _createfolder uses that to decide whether to create the level.
        /// </summary>
        private static string FindFolder(string listName, string Path, string Folder, ref int nTotalRetries)
        {
            lasterror = "";
            int nretries = 0;

        reexecute:

            Console.Write("Executing FindFolder\n");



            try
            {

                //*** Construct the Lists web service object with which to retrieve list data.
                //**** Point the object at the desired Web Site and retrieve view info.
                Teldevex.ListsWebService.Lists oLists = new Teldevex.ListsWebService.Lists();
                oLists.Url = server + "_vti_bin/lists.asmx";

                if (credentialstype == "Office 365")
                {
                    Uri uri = new System.Uri(oLists.Url);
                    oLists.UserAgent = "NONISV|IxsaLix Capture|IxsaLix/1.0";
                    oLists.CookieContainer = GetAuthCookies(uri, user, password);
                }
                else
                {
                    oLists.Credentials = CreateCredentials();
                }
                oLists.Timeout = timeout * 1000;

                XmlNode ndQuery;
                XmlNode ndViewFields;
                XmlNode ndQueryOptions;
                XmlDocument xmldoc = new XmlDocument();


                //***** create query for a check if a folder exists
                ndQuery = xmldoc.CreateNode(XmlNodeType.Element, "Query", "");
                ndViewFields = xmldoc.CreateNode(XmlNodeType.Element, "ViewFields", "");
                ndQueryOptions = xmldoc.CreateNode(XmlNodeType.Element, "QueryOptions", "");

                ndViewFields.InnerXml = "";
                // Path is the parent folder's server-relative URL, for example "<RootFolder>/A/",
                // so only direct children of that folder are searched.
                ndQueryOptions.InnerXml = ndQueryOptions.InnerXml + "<Folder>" + SecurityElement.Escape(Path) + "</Folder>";


                // FileRef must equal the full folder path, for example "<RootFolder>/A/B", and
                // FSObjType 1 restricts matches to folders.
                ndQuery.InnerXml = "<Where>" +
                "<And>" +
                "<Eq>" +
                "<FieldRef Name='FileRef' />" +
                "<Value Type='Text'>" + SecurityElement.Escape(Path + Folder) + "</Value>" +
                "</Eq>" +
                "<Eq>" + "<FieldRef Name='FSObjType'/>" + "<Value Type='Lookup'>1</Value>" + "</Eq>" +
                "</And>" +
                "</Where>";
                String rowLimit = "100";
                XmlNode ndListItems =
                oLists.GetListItems(listName, null, ndQuery, ndViewFields, rowLimit, ndQueryOptions, null);

                foreach (XmlNode node in ndListItems.ChildNodes)
                {

                    XmlNodeReader reader = new XmlNodeReader(node);


                    while (reader.Read())
                    {
                        if (reader["ows_EncodedAbsUrl"] != null && reader["ows_LinkFilename"] != null)
                        {
                            String url = reader["ows_EncodedAbsUrl"].ToString();
                            String name = reader["ows_LinkFilename"].ToString();
                            String sguid = reader["ows_GUID"].ToString();
                            String fileref = reader["ows_UniqueId"].ToString();

                            return sguid;
                        }
                    }
                }

            }
            catch (Exception e)
            {


                System.Console.Write("Exception: {0}\n", e.ToString());
                nTotalRetries++;
                nretries++;

                if (nretries < retries)
                {
                    System.Console.Write("Retry: {0},  Waiting {1} seconds\n", nretries, retrysec);
                    Thread.Sleep(retrysec * 1000);
                    goto reexecute;
                }
                else
                {
                    lasterror = " (server: " + server + " - RootFolder: " + Path + " - Exception:" + e.ToString() + ")";
                    return "Error";
                }


            }

            return "";

        }

        private static void WriteHelp()
        {

            // Get the Attributes property as an array of objects
            var attrs = Assembly.Load(Assembly.GetExecutingAssembly().FullName).GetCustomAttributes(true);

            foreach (var attr in attrs)
            {
                if (attr is AssemblyTitleAttribute)
                    Console.WriteLine("Assembly Title: \t" + (attr as AssemblyTitleAttribute).Title);
                if (attr is AssemblyDescriptionAttribute)
                    Console.WriteLine("Assembly Description: \t" + (attr as AssemblyDescriptionAttribute).Description);
                if (attr is AssemblyCopyrightAttribute)
                    Console.WriteLine("Assembly Copyright: \t" + (attr as AssemblyCopyrightAttribute).Copyright);
            }

            Console.WriteLine("Assembly Version: \t" + Assembly.GetExecutingAssembly().GetName().Version);


            Console.WriteLine("");

            Console.WriteLine("usage:");
            Console.WriteLine("Teldevex [query.xml] [response.xml]");
        }


        /// <summary>
        /// Parses the request file into static fields, then runs the named procedure. Anything
        /// thrown before a procedure handles it, such as a missing node, a non-numeric timeout or
        /// an unknown name, is caught at the end and written to the result file with outcode 1.
        /// </summary>
        static void Main(string[] args)
        {
            // With fewer than two arguments no result file is written; only help is printed.
            if (args == null || args.GetLength(0) < 2)
            {
                WriteHelp();
            }
            else
            {

                infile = args[0];
                outfile = args[1];

                Console.WriteLine("input  file: \t" + infile);
                Console.WriteLine("output file: \t" + outfile);

                XmlTextWriter outfw = null;
                XmlTextReader inreader = null;
                XmlDocument xmld = null;

                try
                {

                    //------------------------------------------------
                    // check if query.xml file is valid xml format
                    //------------------------------------------------


                    try
                    {
                        // The old result is removed first so a stale file is never mistaken for
                        // this run's output. If deletion fails, the program returns without
                        // writing anything.
                        System.IO.File.Delete(outfile);
                    }
                    catch (Exception deleteexception)
                    {
                        Console.WriteLine("");
                        Console.WriteLine("File delete error: {0}", deleteexception.ToString());
                        return;
                    }

                    outfw = null;
                    inreader = null;
                    xmld = null;



                    // Whitespace-only nodes are dropped so the loaded document holds only elements
                    // and attributes.
                    inreader = new XmlTextReader(infile);
                    inreader.WhitespaceHandling = WhitespaceHandling.None;

                    xmld = new XmlDocument();
                    xmld.Load(inreader);
                    Console.WriteLine("Teldevex loaded with XML data successfully ...");


                    // "//" finds the first connect and procedure element anywhere in the document,
                    // whatever its nesting.
                    XmlNode connectnode = xmld.SelectSingleNode("//connect");
                    XmlNode procnode = xmld.SelectSingleNode("//procedure");

                    if (connectnode == null)
                        throw new System.ArgumentException("Node connect cannot be null", "original");

                    if (procnode == null)
                        throw new System.ArgumentException("Node procedure cannot be null", "original");


                    XmlAttribute nodetmp;

                    nodetmp = (XmlAttribute)connectnode.Attributes.GetNamedItem("server");
                    if (nodetmp == null)
                        throw new System.ArgumentException("Parameter connect/server cannot be null", "original");
                    server = nodetmp.Value;
                    if (server.EndsWith("/") == false) server = server + "/";


                    nodetmp = (XmlAttribute)connectnode.Attributes.GetNamedItem("credentialstype");
                    if (nodetmp == null)
                        throw new System.ArgumentException("Parameter connect/credentialstype cannot be null", "original");
                    credentialstype = nodetmp.Value;


                    nodetmp = (XmlAttribute)connectnode.Attributes.GetNamedItem("user");
                    if (nodetmp == null)
                        throw new System.ArgumentException("Parameter connect/user cannot be null", "original");
                    user = nodetmp.Value;


                    nodetmp = (XmlAttribute)connectnode.Attributes.GetNamedItem("password");
                    if (nodetmp == null)
                        throw new System.ArgumentException("Parameter connect/password cannot be null", "original");
                    password = nodetmp.Value;


                    nodetmp = (XmlAttribute)connectnode.Attributes.GetNamedItem("domain");
                    if (nodetmp == null)
                        throw new System.ArgumentException("Parameter connect/domain cannot be null", "original");
                    domain = nodetmp.Value;


                    // Optional connection values fall back to 60-second timeouts. A value that is
                    // not an integer makes Convert.ToInt32 throw FormatException, which the catch
                    // below reports.
                    nodetmp = (XmlAttribute)connectnode.Attributes.GetNamedItem("timeout");
                    if (nodetmp == null)
                        timeout = 60;
                    else
                        timeout = Convert.ToInt32(nodetmp.Value);


                    // The default of 2 allows at most two attempts per retrying helper; 20 seconds
                    // is the default pause between attempts.
                    nodetmp = (XmlAttribute)connectnode.Attributes.GetNamedItem("retries");
                    if (nodetmp == null)
                        retries = 2;
                    else
                        retries = Convert.ToInt32(nodetmp.Value);

                    nodetmp = (XmlAttribute)connectnode.Attributes.GetNamedItem("retrysec");
                    if (nodetmp == null)
                        retrysec = 20;
                    else
                        retrysec = Convert.ToInt32(nodetmp.Value);


                    // The procedure name is required, while param1 to param9 are optional and stay
                    // null when absent.
                    nodetmp = (XmlAttribute)procnode.Attributes.GetNamedItem("name");
                    if (nodetmp == null)
                        throw new System.ArgumentException("Parameter procedure/name cannot be null", "original");
                    procedure_name = nodetmp.Value;

                    nodetmp = (XmlAttribute)(procnode.Attributes.GetNamedItem("param1"));
                    if (nodetmp != null)
                        procedure_param1 = nodetmp.Value;

                    nodetmp = (XmlAttribute)(procnode.Attributes.GetNamedItem("param2"));
                    if (nodetmp != null)
                        procedure_param2 = nodetmp.Value;

                    nodetmp = (XmlAttribute)(procnode.Attributes.GetNamedItem("param3"));
                    if (nodetmp != null)
                        procedure_param3 = nodetmp.Value;

                    nodetmp = (XmlAttribute)(procnode.Attributes.GetNamedItem("param4"));
                    if (nodetmp != null)
                        procedure_param4 = nodetmp.Value;


                    nodetmp = (XmlAttribute)(procnode.Attributes.GetNamedItem("param5"));
                    if (nodetmp != null)
                        procedure_param5 = nodetmp.Value;

                    nodetmp = (XmlAttribute)(procnode.Attributes.GetNamedItem("param6"));
                    if (nodetmp != null)
                        procedure_param6 = nodetmp.Value;


                    nodetmp = (XmlAttribute)(procnode.Attributes.GetNamedItem("param7"));
                    if (nodetmp != null)
                        procedure_param7 = nodetmp.Value;

                    nodetmp = (XmlAttribute)(procnode.Attributes.GetNamedItem("param8"));
                    if (nodetmp != null)
                        procedure_param8 = nodetmp.Value;

                    nodetmp = (XmlAttribute)(procnode.Attributes.GetNamedItem("param9"));
                    if (nodetmp != null)
                        procedure_param9 = nodetmp.Value;



                    // These attributes only matter to UploadDocument.
                    nodetmp = (XmlAttribute)(procnode.Attributes.GetNamedItem("FileExistOverWrite"));
                    if (nodetmp != null)
                        FileExistOverWrite = nodetmp.Value;

                    nodetmp = (XmlAttribute)(procnode.Attributes.GetNamedItem("FileExistOverWriteAction"));
                    if (nodetmp != null)
                        FileExistOverWriteAction = nodetmp.Value;


                    Console.WriteLine("Executing procedure: " + procedure_name);


                    // Each branch writes its own result file. Main's catch only writes one when an
                    // exception escapes the branch.
                    if (procedure_name == "getapplist")
                    {
                        getapplist();
                    }
                    else if (procedure_name == "getappdescription")
                    {
                        getappdescription();
                    }
                    else if (procedure_name == "createfolder")
                    {
                        int nretries = 0;
                        // An empty RootFolder makes _createfolder look up the list's root folder
                        // itself; the returned relative path is discarded here.
                        String newfolder = _createfolder(procedure_param1, server, "", procedure_param2, ref nretries);

                    }
                    else if (procedure_name == "uploaddocument")
                    {
                        UploadDocument(xmld);
                    }
                    else if (procedure_name == "uploadlistItem")
                    {
                        UploadListItem(xmld);
                    }
                    else
                    {
                        // An unrecognised name becomes an exception so the caller receives an
                        // outcode 1 result naming the value.
                        throw new System.ArgumentException("Parameter procedure/name is not valid (" + procedure_name + ")", "original");
                    }



                }
                catch (Exception exception)
                {
                    if (outfw != null)
                    {
                        outfw.Close();
                    }

                    // Writes a minimal failure document: root Teldevex with outcode 1 and the
                    // exception text in errorinfo.
                    outfw = new XmlTextWriter(outfile, null);
                    outfw.WriteStartDocument();
                    outfw.WriteStartElement("Teldevex");
                    outfw.WriteAttributeString("outcode", "1");
                    outfw.WriteElementString("errorinfo", exception.ToString());
                    outfw.WriteEndElement();
                    outfw.WriteEndDocument();
                    outfw.Close();
                    Console.WriteLine("");
                    Console.WriteLine("error: \r\n{0}", exception.ToString());
                }
            }

        }

        /// <summary>
        /// Maps credentialstype to credentials for the non-cookie path. "RegularAccount" builds a
        /// NetworkCredential from user, password and domain, while "WindowsLogonUser" and any other
        /// value use the process's default credentials.
        /// </summary>
        private static ICredentials CreateCredentials()
        {
            if (credentialstype == "WindowsLogonUser")
                return System.Net.CredentialCache.DefaultCredentials;

            else if (credentialstype == "RegularAccount")
                return new NetworkCredential(user, password, domain);
            else
                return System.Net.CredentialCache.DefaultCredentials;
        }

        /// <summary>
        /// Strips suffix once if s ends with it; for example ("Report_files", "_files") gives
        /// "Report", and a string without the suffix is returned unchanged.
        /// </summary>
        public static string RemoveFromEnd(string s, string suffix)
        {
            if (s.EndsWith(suffix))
            {
                return s.Substring(0, s.Length - suffix.Length);
            }
            else
                return s;
        }


        /// <summary>
        /// Makes sure every level of a slash-separated folder path exists under the list's root
        /// folder. Each segment is cleaned, looked up with FindFolder and created with CreateFolder
        /// when missing. It writes its own result file and returns the cleaned relative path, such
        /// as "A/B", or "" on failure.
        /// </summary>
        private static String _createfolder(string app, string server_t, String RootFolder, String folder, ref int nTotalRetries)
        {
            XmlTextWriter outfw = null;



            // An empty RootFolder is resolved through the list's RootFolder attribute;
            // getapp_RootFolder sets lasterror when that lookup throws.
            if (RootFolder == "")
            {
                RootFolder = getapp_RootFolder(app);
            }


            try
            {

                // Still empty after the lookup means the list or its root is unknown, so the
                // message from getapp_RootFolder is thrown.
                if (RootFolder == "")
                {
                    throw new System.ArgumentException(lasterror);
                }



                // The path is read from procedure_param2 and split on "/". Empty segments from
                // leading, trailing or doubled slashes are skipped below, so "/A//B/" yields the
                // levels A and B.
                string[] folders = procedure_param2.Split('/');
                String relpath = "";

                foreach (string strfolder in folders)
                {

                    // Each non-empty segment becomes one folder level.
                    if (strfolder != "")
                    {

                        // remove all invalid characters in folder or file

                        //http://support.microsoft.com/kb/905231 - Must not contain characters ~ # % & * { } : < > ? \ / +
                        //http://support.microsoft.com/kb/2899621 - " |

                        string ofolder = "";
                        String nfolder = strfolder;

                        // Each listed character is deleted, not replaced; for example "Q1: Sales &
                        // Ops" becomes "Q1 Sales  Ops".
                        nfolder = nfolder.Replace("~", "");
                        nfolder = nfolder.Replace("#", "");
                        nfolder = nfolder.Replace("%", "");
                        nfolder = nfolder.Replace("&", "");
                        nfolder = nfolder.Replace("*", "");
                        nfolder = nfolder.Replace("{", "");
                        nfolder = nfolder.Replace("}", "");
                        nfolder = nfolder.Replace(":", "");
                        nfolder = nfolder.Replace("<", "");
                        nfolder = nfolder.Replace(">", "");
                        nfolder = nfolder.Replace("?", "");
                        nfolder = nfolder.Replace("/", "");
                        nfolder = nfolder.Replace("+", "");
                        nfolder = nfolder.Replace("|", "");
                        nfolder = nfolder.Replace("\"", "");


                        // remove double dot
                        while (nfolder.IndexOf("..") > -1)
                        {
                            // Repeats until no ".." remains; "a....b" becomes "a..b" and then
                            // "a.b".
                            nfolder = nfolder.Replace("..", ".");
                        }



                        // Repeats the suffix stripping until a whole pass changes nothing, so
                        // stacked suffixes are all removed. For example "x_files_files" loses
                        // "_files" on the first pass and again on the second, leaving "x".
                        while (true)
                        {

                            ofolder = nfolder;

                            nfolder = RemoveFromEnd(nfolder, ".files");
                            nfolder = RemoveFromEnd(nfolder, "_files");
                            nfolder = RemoveFromEnd(nfolder, "-Dateien");
                            nfolder = RemoveFromEnd(nfolder, "_fichiers");
                            nfolder = RemoveFromEnd(nfolder, "_bestanden");
                            nfolder = RemoveFromEnd(nfolder, "_file");
                            nfolder = RemoveFromEnd(nfolder, "_archivos");
                            nfolder = RemoveFromEnd(nfolder, "- filer");
                            nfolder = RemoveFromEnd(nfolder, "_tiedostot");
                            nfolder = RemoveFromEnd(nfolder, "_pliki");
                            nfolder = RemoveFromEnd(nfolder, "_soubory");
                            nfolder = RemoveFromEnd(nfolder, "_elemei");
                            nfolder = RemoveFromEnd(nfolder, "_ficheiros");
                            nfolder = RemoveFromEnd(nfolder, "_arquivos");
                            nfolder = RemoveFromEnd(nfolder, "_dosyalar");
                            nfolder = RemoveFromEnd(nfolder, "_datoteke");
                            nfolder = RemoveFromEnd(nfolder, "_fitxers");
                            nfolder = RemoveFromEnd(nfolder, "_failid");
                            nfolder = RemoveFromEnd(nfolder, "_fails");
                            nfolder = RemoveFromEnd(nfolder, "_bylos");
                            nfolder = RemoveFromEnd(nfolder, "_fajlovi");
                            nfolder = RemoveFromEnd(nfolder, "_fitxategiak");

                            // Once stable, leading and trailing dots are trimmed. A name longer
                            // than 128 characters is cut to 128 and the loop runs again, because
                            // the cut name might now end in one of the suffixes.
                            if (ofolder == nfolder)
                            {
                                nfolder = nfolder.Trim('.');

                                // For example, a 200-character segment is cut to its first 128
                                // characters and re-checked; a 40-character one breaks out
                                // immediately.
                                if (nfolder.Length <= 128)
                                {
                                    break;
                                }
                                else
                                {
                                    nfolder = nfolder.Substring(0, 128);
                                }
                            }

                        }



                        // relpath builds up the path relative to the root, for example "A", then
                        // "A/B". Each level is looked up under the path so far before the segment
                        // is added.
                        if (relpath != "")
                            relpath = relpath + "/";

                        // The lookup happens before nfolder is appended, so the parent path is
                        // searched for the new segment. For "A/B", B is looked up in
                        // "<RootFolder>/A/" after A has been ensured.
                        var folderurl = FindFolder(app, RootFolder + "/" + relpath, nfolder, ref nTotalRetries);

                        relpath = relpath + nfolder;



                        // A failed lookup aborts the whole path, since creating a level under an
                        // unknown parent cannot be checked.
                        if (folderurl == "Error")
                        {
                            throw new System.ArgumentException("Error looking for existing directory: " + server_t + RootFolder + relpath);

                        }
                        else if (folderurl == "") // --> not exists the folder
                        {
                            // The full relative path, such as "A/B", is passed as the new name
                            // under RootFolder; a false result becomes an exception carrying
                            // CreateFolder's error details and the requested path.
                            if (CreateFolder(app, RootFolder, relpath, ref nTotalRetries) == false)
                            {
                                lasterror = "CreateFolder error (" + relpath + "): " + lasterror + " original: " + procedure_param2;
                                throw new System.ArgumentException(lasterror);
                            }
                        }
                    }

                }

                // Success output records the retries used across all lookups and creations.
                // UploadDocument later overwrites this file with its own result.
                outfw = new XmlTextWriter(outfile, null);
                outfw.WriteStartDocument();
                outfw.WriteStartElement("Teldevex");
                outfw.WriteAttributeString("outcode", "0");
                outfw.WriteAttributeString("retries", nTotalRetries.ToString());
                outfw.WriteAttributeString("procedure", "createfolder");
                outfw.WriteAttributeString("version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                outfw.WriteEndElement();
                outfw.WriteEndDocument();
                outfw.Close();

                // The cleaned path can differ from the input, so UploadDocument builds the
                // destination URL from this value, not from the request.
                return relpath;


            }
            catch (Exception exception)
            {
                if (outfw != null)
                {
                    outfw.Close();
                }

                // The failure file is written without an XML declaration, unlike the success file.
                outfw = new XmlTextWriter(outfile, null);
                outfw.WriteStartElement("Teldevex");
                outfw.WriteAttributeString("outcode", "1");
                outfw.WriteElementString("errorinfo", exception.ToString());
                outfw.WriteEndElement();
                outfw.Close();
                Console.WriteLine("");
                Console.WriteLine("error: \r\n{0}", exception.ToString());
            }

            // "" tells UploadDocument that folder creation failed; lasterror is not set here, so
            // it keeps whatever the last helper left.
            return "";
        }


        /// <summary>
        /// Turns a user name and password into a cookie container carrying a SharePoint Online
        /// authentication cookie for webUri; proxies use it in place of Credentials when
        /// credentialstype is "Office 365".
        /// </summary>
        public static CookieContainer GetAuthCookies(Uri webUri, string userName,
             string password)
        {
            // This sets a process-wide ServicePointManager value, so all later connections in the
            // process may also use TLS 1.0, 1.1 or 1.2.
            ServicePointManager.SecurityProtocol =
                 SecurityProtocolType.Tls |
                 SecurityProtocolType.Tls11 |
                 SecurityProtocolType.Tls12;

            // SharePointOnlineCredentials takes the password as a SecureString, so the plain
            // string is copied in character by character.
            SecureString securePassword = new SecureString();
            foreach (char c in password)
            {
                securePassword.AppendChar(c);
            }

            var credentials = new SharePointOnlineCredentials(userName, securePassword);
            // The cookie returned for webUri is placed in a new container for the same URI, so it
            // is only sent to that host.
            string authCookie = credentials.GetAuthenticationCookie(webUri);



            CookieContainer cookieContainer = new CookieContainer();
            cookieContainer.SetCookies(webUri, authCookie);
            return cookieContainer;
        }


        /// <summary>
        /// Lists the site's visible lists. It prints them to the console, writes every attribute to
        /// the log, and writes one sharepoint_list element per list to the result file. It returns
        /// true on success and false when the collection is null or an exception occurs, writing an
        /// outcode 1 file in both failure cases.
        /// </summary>
        private static bool getapplist()
        {

            CreateLogFiles.LogFile logfile = new CreateLogFiles.LogFile("teldevex.exe", "teldevex", System.Reflection.MethodBase.GetCurrentMethod().Name);



            XmlTextWriter outfw = null;



            Teldevex.ListsWebService.Lists oLists = new Teldevex.ListsWebService.Lists();

            try
            {

                oLists.Url = server + "_vti_bin/lists.asmx";

                if (credentialstype == "Office 365")
                {
                    Uri uri = new System.Uri(oLists.Url);
                    oLists.UserAgent = "NONISV|IxsaLix Capture|IxsaLix/1.0";
                    oLists.CookieContainer = GetAuthCookies(uri, user, password);
                }
                else
                {
                    oLists.Credentials = CreateCredentials();
                }
                oLists.Timeout = timeout * 1000;


                XmlNode ndListItems;
                // GetListCollection returns one child node per list, each describing the list
                // through attributes.
                ndListItems = oLists.GetListCollection();
                if (ndListItems != null)
                {

                    // The result file is opened only after the collection arrives, so a failed
                    // request never leaves a half-written success header.
                    outfw = new XmlTextWriter(outfile, null);
                    outfw.WriteStartDocument();
                    outfw.WriteStartElement("Teldevex");
                    outfw.WriteAttributeString("outcode", "0");
                    outfw.WriteAttributeString("procedure", "getapplist");
                    outfw.WriteAttributeString("version", Assembly.GetExecutingAssembly().GetName().Version.ToString());


                    for (int i = 0; i < ndListItems.ChildNodes.Count; i++)
                    {

                        XmlNode node = ndListItems.ChildNodes[i];

                        // Only lists whose Hidden attribute is exactly "False" are reported; a
                        // missing attribute or any other value skips the list.
                        if (node.Attributes["Hidden"] != null && node.Attributes["Hidden"].Value == "False")
                        {


                            string value = node.Attributes["Description"].Value;
                            // The console view shortens long descriptions; for example a
                            // 40-character description prints as its first 25 characters plus
                            // "...". The XML output keeps the full text.
                            if (value.Length > 25) value = value.Substring(0, 25) + "...";
                            Console.WriteLine(node.Attributes["Title"].Value + ":\t" + value);
                            Console.WriteLine("\tEnableFolderCreation:\t" + node.Attributes["EnableFolderCreation"].Value);
                            Console.WriteLine("\tItemCount:\t" + node.Attributes["ItemCount"].Value);
                            Console.WriteLine("\tAllowDeletion:\t" + node.Attributes["AllowDeletion"].Value);
                            Console.WriteLine("\tImageUrl:\t" + node.Attributes["ImageUrl"].Value);
                            Console.WriteLine("\tID:\t\t" + node.Attributes["ID"].Value);
                            Console.WriteLine("\tRootFolder:\t\t" + node.Attributes["RootFolder"].Value);
                            Console.WriteLine("\tWebFullUrl:\t\t" + node.Attributes["WebFullUrl"].Value);

                            logfile.WriteLog("App: " + node.Attributes["Title"].Value + "*********************************************************");
                            // Every attribute the service returned is echoed, not just the fixed
                            // set written to the XML.
                            for (int j = 0; j < node.Attributes.Count; j++)
                            {

                                string value2 = node.Attributes[j].Value;
                                string name2 = node.Attributes[j].Name;

                                Console.WriteLine("\t" + name2 + ":\t\t" + value2);
                                logfile.WriteLog("\t" + name2 + ":" + value2);

                            }




                            outfw.WriteStartElement("sharepoint_list");
                            outfw.WriteAttributeString("Title", node.Attributes["Title"].Value);
                            outfw.WriteAttributeString("Description", node.Attributes["Description"].Value);
                            outfw.WriteAttributeString("EnableFolderCreation", node.Attributes["EnableFolderCreation"].Value);
                            outfw.WriteAttributeString("ItemCount", node.Attributes["ItemCount"].Value);
                            outfw.WriteAttributeString("AllowDeletion", node.Attributes["AllowDeletion"].Value);
                            outfw.WriteAttributeString("ImageUrl", node.Attributes["ImageUrl"].Value);
                            outfw.WriteAttributeString("ID", node.Attributes["ID"].Value);
                            outfw.WriteAttributeString("BaseType", node.Attributes["BaseType"].Value);
                            // RootFolder is fetched through a separate GetList call for each
                            // visible list, adding one request per list.
                            outfw.WriteAttributeString("RootFolder", getapp_RootFolder(node.Attributes["Title"].Value));
                            outfw.WriteAttributeString("WebFullUrl", node.Attributes["WebFullUrl"].Value);

                            outfw.WriteEndElement();

                        }

                    }




                    outfw.WriteEndElement();
                    outfw.WriteEndDocument();
                    outfw.Close();
                    return true;
                }
                else
                {
                    // outfw is still null in this branch, so the check has no effect, and the
                    // failure file replaces the output.
                    if (outfw != null)
                    {
                        outfw.Close();
                    }
                    outfw = new XmlTextWriter(outfile, null);
                    outfw.WriteStartDocument();
                    outfw.WriteStartElement("Teldevex");
                    outfw.WriteAttributeString("outcode", "1");
                    outfw.WriteElementString("errorinfo", "Error retrieving application lists");
                    outfw.WriteEndElement();
                    outfw.WriteEndDocument();
                    outfw.Close();
                    Console.WriteLine("");
                    Console.WriteLine("error: \r\n{0}", "Error retrieving application lists");


                    return false;
                }

            }
            catch (Exception exception)
            {

                // The writer opened for the success output is closed first, because the file must
                // be released before a new writer can truncate it for the error document.
                if (outfw != null)
                {
                    outfw.Close();
                }
                outfw = new XmlTextWriter(outfile, null);
                outfw.WriteStartElement("Teldevex");
                outfw.WriteAttributeString("outcode", "1");
                outfw.WriteElementString("errorinfo", exception.ToString());
                outfw.WriteEndElement();
                outfw.Close();
                Console.WriteLine("");
                Console.WriteLine("error: \r\n{0}", exception.ToString());

            }

            return false;
        }

        /// <summary>
        /// Resolves a content type name to its ID within a list through GetListContentTypes. It
        /// returns "" with lasterror set when no name matches or the reply is null, and retries on
        /// exceptions like the other helpers.
        /// </summary>
        private static string GetContentTypeId(string list, string contenttypename, ref int nTotalRetries)
        {
            int nretries = 0;

        reexecute:

            Console.Write("Executing GetContentTypeId\n");

            try
            {

                Teldevex.ListsWebService.Lists oLists = new Teldevex.ListsWebService.Lists();
                oLists.Url = server + "_vti_bin/lists.asmx";

                if (credentialstype == "Office 365")
                {
                    Uri uri = new System.Uri(oLists.Url);
                    oLists.UserAgent = "NONISV|IxsaLix Capture|IxsaLix/1.0";
                    oLists.CookieContainer = GetAuthCookies(uri, user, password);
                }
                else
                {
                    oLists.Credentials = CreateCredentials();
                }
                oLists.Timeout = timeout * 1000;



                XmlNode ndListItems;
                // The empty second argument is passed as the content type ID parameter; each child
                // of the reply is one content type with Name and ID attributes.
                ndListItems = oLists.GetListContentTypes(list, "");
                if (ndListItems != null)
                {
                    for (int i = 0; i < ndListItems.ChildNodes.Count; i++)
                    {
                        XmlNode node = ndListItems.ChildNodes[i];
                        string name = node.Attributes["Name"].Value;
                        string id = node.Attributes["ID"].Value;
                        string contypename = node.Attributes["Name"].Value;

                        // The comparison is exact and case-sensitive; "Invoice" does not match
                        // "invoice".
                        if (contenttypename == name)
                        {
                            return id;
                        }
                    }

                    // Both "not found" paths return "" and differ only in lasterror, which
                    // UploadDocument throws without retrying.
                    lasterror = "Error getting GetContentTypeId - Content type: " + contenttypename + " doesn't exist";
                    return "";
                }
                else
                {
                    Console.WriteLine("");
                    Console.WriteLine("error: \r\n{0}", "Error retrieving application lists");
                    lasterror = "Error retrieving application lists";
                    return "";
                }

            }
            catch (Exception exception)
            {

                Console.Write("Exception: {0}\n", exception.ToString());
                nTotalRetries++;
                nretries++;

                // After the last attempt the method returns "", the same value as "not found",
                // with lasterror holding the exception.
                if (nretries < retries)
                {
                    System.Console.Write("Retry: {0},  Waiting {1} seconds\n", nretries, retrysec);
                    Thread.Sleep(retrysec * 1000);
                    goto reexecute;
                }
                else
                {
                    Console.WriteLine("");
                    Console.WriteLine("error: \r\n{0}", exception.ToString());

                    lasterror = "Error getting GetContentTypeId - server: " + server + " - Error: " + exception.ToString();


                    return "";
                }
            }

        }


        /// <summary>
        /// Fetches a list's RootFolder and WebFullUrl attributes in one GetList call, retrying on
        /// exceptions. It returns true even when the attributes are absent, leaving the refs empty,
        /// so callers must check the strings instead of the result.
        /// </summary>
        private static bool getapp_RootFolder_WebFullUrl(String appname, ref String RootFolder, ref String WebFullUrl, ref int nRetries)
        {
            CreateLogFiles.LogFile logfile = new CreateLogFiles.LogFile("teldevex.exe", "teldevex", System.Reflection.MethodBase.GetCurrentMethod().Name);



            int nretries = 0;
            // Clearing the refs up front means a failure after retries leaves both empty, which
            // UploadDocument treats as an error.
            RootFolder = string.Empty;
            WebFullUrl = string.Empty;

        reexecute:

            Console.Write("Executing getapp_RootFolder_WebFullUrl\n");

            try
            {


                Teldevex.ListsWebService.Lists oLists = new Teldevex.ListsWebService.Lists();
                oLists.Url = server + "_vti_bin/lists.asmx";

                if (credentialstype == "Office 365")
                {
                    Uri uri = new System.Uri(oLists.Url);
                    oLists.UserAgent = "NONISV|IxsaLix Capture|IxsaLix/1.0";
                    oLists.CookieContainer = GetAuthCookies(uri, user, password);
                }
                else
                {
                    oLists.Credentials = CreateCredentials();
                }
                oLists.Timeout = timeout * 1000;



                XmlNode ndListItems;
                // GetList returns the list's definition node, whose attributes include the root
                // folder's server-relative URL and the site's URL.
                ndListItems = oLists.GetList(appname);

                if (ndListItems.Attributes["RootFolder"] != null)
                {
                    RootFolder = ndListItems.Attributes["RootFolder"].Value;
                }

                if (ndListItems.Attributes["WebFullUrl"] != null)
                {
                    WebFullUrl = ndListItems.Attributes["WebFullUrl"].Value;
                }

                // nRetries is only increased on exceptions, so a first-try success leaves the
                // caller's count unchanged.
                return true;

            }
            catch (Exception exception)
            {

                Console.Write("Exception: {0}\n", exception.ToString());
                nRetries++;
                nretries++;

                if (nretries < retries)
                {
                    System.Console.Write("Retry: {0},  Waiting {1} seconds\n", nretries, retrysec);
                    Thread.Sleep(retrysec * 1000);
                    goto reexecute;
                }
                else
                {
                    Console.WriteLine("");
                    Console.WriteLine("error: \r\n{0}", exception.ToString());

                    lasterror = "Error getting RootFolder and  WebFullUrl for: " + appname + " - server: " + server + " - Error: " + exception.ToString();

                    logfile.WriteLog("\t\t " + lasterror);

                    return false;
                }
            }

        }

        /// <summary>
        /// Single-attempt lookup of a list's RootFolder attribute with no retry. It returns "" both
        /// when the attribute is missing and when the call throws; only the exception case sets
        /// lasterror.
        /// </summary>
        private static String getapp_RootFolder(string appname)
        {
            CreateLogFiles.LogFile logfile = new CreateLogFiles.LogFile("teldevex.exe", "teldevex", System.Reflection.MethodBase.GetCurrentMethod().Name);



            string RootFolder = string.Empty;
            try
            {


                Teldevex.ListsWebService.Lists oLists = new Teldevex.ListsWebService.Lists();
                oLists.Url = server + "_vti_bin/lists.asmx";

                if (credentialstype == "Office 365")
                {
                    Uri uri = new System.Uri(oLists.Url);
                    oLists.UserAgent = "NONISV|IxsaLix Capture|IxsaLix/1.0";
                    oLists.CookieContainer = GetAuthCookies(uri, user, password);
                }
                else
                {
                    oLists.Credentials = CreateCredentials();
                }
                oLists.Timeout = timeout * 1000;


                XmlNode ndListItems;
                ndListItems = oLists.GetList(appname);
                if (ndListItems.Attributes["RootFolder"] != null)
                {
                    RootFolder = ndListItems.Attributes["RootFolder"].Value;
                }

                // A missing attribute returns the empty initial value.
                return RootFolder;

            }
            catch (Exception exception)
            {
                Console.WriteLine("");
                Console.WriteLine("error: \r\n{0}", exception.ToString());

                lasterror = "Error getting RootFolder for: " + appname + " - server: " + server + " - Error: " + exception.ToString();

                logfile.WriteLog("\t\t " + lasterror);


            }

            return "";
        }

        /// <summary>
        /// Same single-attempt pattern as getapp_RootFolder, returning the list's WebFullUrl
        /// attribute or "".
        /// </summary>
        private static String getapp_WebFullUrl(string appname)
        {
            CreateLogFiles.LogFile logfile = new CreateLogFiles.LogFile("teldevex.exe", "teldevex", System.Reflection.MethodBase.GetCurrentMethod().Name);



            string WebFullUrl = string.Empty;
            try
            {

                Teldevex.ListsWebService.Lists oLists = new Teldevex.ListsWebService.Lists();
                oLists.Url = server + "_vti_bin/lists.asmx";

                if (credentialstype == "Office 365")
                {
                    Uri uri = new System.Uri(oLists.Url);
                    oLists.UserAgent = "NONISV|IxsaLix Capture|IxsaLix/1.0";
                    oLists.CookieContainer = GetAuthCookies(uri, user, password);
                }
                else
                {
                    oLists.Credentials = CreateCredentials();
                }
                oLists.Timeout = timeout * 1000;


                XmlNode ndListItems;
                ndListItems = oLists.GetList(appname);
                if (ndListItems.Attributes["WebFullUrl"] != null)
                {
                    WebFullUrl = ndListItems.Attributes["WebFullUrl"].Value;
                }

                return WebFullUrl;

            }
            catch (Exception exception)
            {
                Console.WriteLine("");
                Console.WriteLine("error: \r\n{0}", exception.ToString());

                lasterror = "Error getting WebFullUrl for: " + appname + " - server: " + server + " - Error: " + exception.ToString();

                logfile.WriteLog("\t\t " + lasterror);

            }

            return "";
        }




        /// <summary>
        /// Describes the fields of the list named in procedure_param1. Each writable field, plus
        /// the ContentTypeId field, becomes an appfield element with its name, display name, type
        /// and limits. The ContentType field also gets a nested list of the list's content types.
        /// </summary>
        private static bool getappdescription()
        {
            CreateLogFiles.LogFile logfile = new CreateLogFiles.LogFile("teldevex.exe", "teldevex", System.Reflection.MethodBase.GetCurrentMethod().Name);



            XmlTextWriter outfw = null;


            Teldevex.ListsWebService.Lists oLists = new Teldevex.ListsWebService.Lists();

            try
            {

                oLists.Url = server + "_vti_bin/lists.asmx";

                if (credentialstype == "Office 365")
                {
                    Uri uri = new System.Uri(oLists.Url);
                    oLists.UserAgent = "NONISV|IxsaLix Capture|IxsaLix/1.0";
                    oLists.CookieContainer = GetAuthCookies(uri, user, password);
                }
                else
                {
                    oLists.Credentials = CreateCredentials();
                }
                oLists.Timeout = timeout * 1000;


                // The success header is written before the request, so an exception leaves a
                // partly written file that the catch below closes and replaces.
                outfw = new XmlTextWriter(outfile, null);
                outfw.WriteStartDocument();
                outfw.WriteStartElement("Teldevex");
                outfw.WriteAttributeString("outcode", "0");
                outfw.WriteAttributeString("procedure", "getappdescription");
                outfw.WriteAttributeString("version", Assembly.GetExecutingAssembly().GetName().Version.ToString());

                XmlNode ndListItems;

                logfile.WriteLog("List: " + procedure_param1);
                ndListItems = oLists.GetList(procedure_param1);
                // The first child of the GetList reply holds one node per field definition.
                foreach (XmlNode fieldNode in ndListItems.FirstChild.ChildNodes)
                {




                    String ReadOnly = string.Empty;
                    String DisplayName = string.Empty;
                    String Name = string.Empty;
                    String type = string.Empty;
                    String Required = string.Empty;
                    String EnforceUniqueValues = string.Empty;
                    String MaxLength = string.Empty;
                    String ID = string.Empty;
                    String RowOrdinal = string.Empty;




                    if (fieldNode.Attributes["ReadOnly"] != null)
                        ReadOnly = fieldNode.Attributes["ReadOnly"].Value;

                    if (fieldNode.Attributes["Type"] != null)
                        type = fieldNode.Attributes["Type"].Value;

                    // ReadOnly is lowercased so "TRUE" and "True" both match. Read-only fields are
                    // skipped unless their type is ContentTypeId, which is kept so callers can
                    // supply a content type.
                    ReadOnly = ReadOnly.ToLower();
                    if (ReadOnly == "true" && type != "ContentTypeId")
                    {

                    }
                    else
                    {
                        if (fieldNode.Attributes["Name"] != null)
                            Name = fieldNode.Attributes["Name"].Value;

                        if (fieldNode.Attributes["DisplayName"] != null)
                            DisplayName = fieldNode.Attributes["DisplayName"].Value;

                        if (fieldNode.Attributes["Type"] != null)
                        {
                            type = fieldNode.Attributes["Type"].Value;
                        }

                        if (fieldNode.Attributes["Required"] != null)
                            Required = fieldNode.Attributes["Required"].Value;

                        if (fieldNode.Attributes["EnforceUniqueValues"] != null)
                            EnforceUniqueValues = fieldNode.Attributes["EnforceUniqueValues"].Value;

                        if (fieldNode.Attributes["MaxLength"] != null)
                            MaxLength = fieldNode.Attributes["MaxLength"].Value;

                        if (fieldNode.Attributes["ID"] != null)
                            ID = fieldNode.Attributes["ID"].Value;

                        if (fieldNode.Attributes["RowOrdinal"] != null)
                            RowOrdinal = fieldNode.Attributes["RowOrdinal"].Value;


                        outfw.WriteStartElement("appfield");
                        outfw.WriteAttributeString("DisplayName", DisplayName);
                        outfw.WriteAttributeString("Name", Name);
                        outfw.WriteAttributeString("type", type);
                        outfw.WriteAttributeString("EnforceUniqueValues", EnforceUniqueValues);
                        outfw.WriteAttributeString("MaxLength", MaxLength);
                        outfw.WriteAttributeString("ID", ID);
                        outfw.WriteAttributeString("RowOrdinal", RowOrdinal);


                        // The ContentType field gets a nested ContentTypes element, so callers
                        // learn which names UploadDocument can later resolve through
                        // GetContentTypeId.
                        if (Name == "ContentType")
                        {

                            outfw.WriteStartElement("ContentTypes");

                            XmlNode ctypesNode = oLists.GetListContentTypes(procedure_param1, "");
                            if (ctypesNode != null)
                            {
                                for (int i = 0; i < ctypesNode.ChildNodes.Count; i++)
                                {
                                    outfw.WriteStartElement("ContentType");

                                    XmlNode node = ctypesNode.ChildNodes[i];
                                    outfw.WriteAttributeString("Name", node.Attributes["Name"].Value);
                                    outfw.WriteAttributeString("ID", node.Attributes["ID"].Value);

                                    outfw.WriteEndElement();

                                    logfile.WriteLog("\t\t Content type: " + node.Attributes["Name"].Value + ", ID: " + node.Attributes["ID"].Value);
                                }
                            }
                            outfw.WriteEndElement();
                        }

                        outfw.WriteEndElement();

                        Console.WriteLine("Name: " + Name);
                        Console.WriteLine("\tDisplayName: " + DisplayName);
                        Console.WriteLine("\tIsReadOnly: " + ReadOnly);
                        Console.WriteLine("\ttype: " + type);
                        Console.WriteLine("\tEnforceUniqueValues: " + EnforceUniqueValues);
                        Console.WriteLine("\tMaxLength: " + MaxLength);
                        Console.WriteLine("\tID: " + ID);
                        Console.WriteLine("\tRowOrdinal: " + RowOrdinal);
                        logfile.WriteLog("\tName: " + Name + "\tDisplayName: " + DisplayName + "\tIsReadOnly: " + ReadOnly + "\ttype: " + type + "\tEnforceUniqueValues: " + EnforceUniqueValues + "\tMaxLength: " + MaxLength + "\tID: " + ID + "\tRowOrdinal: " + RowOrdinal);


                    }
                }

                outfw.WriteEndElement();

                outfw.WriteEndDocument();
                outfw.Close();

                return true;


            }
            catch (Exception exception)
            {

                // Closing the open writer releases the file so the failure document can overwrite
                // it.
                if (outfw != null)
                {
                    outfw.Close();
                }
                outfw = new XmlTextWriter(outfile, null);
                outfw.WriteStartElement("Teldevex");
                outfw.WriteAttributeString("outcode", "1");
                // For a SoapException the server's detail text is appended, since the exception
                // message alone often lacks the service's reason; other exceptions append "".
                outfw.WriteElementString("errorinfo", exception.ToString() + "  -   " + ((exception as System.Web.Services.Protocols.SoapException)?.Detail?.InnerText ?? ""));
                outfw.WriteEndElement();
                outfw.Close();
                Console.WriteLine("");
                Console.WriteLine("error: \r\n{0}", exception.ToString());

                lasterror = "Exception getappdescription - server: " + server + " - Error: " + exception.ToString();

                logfile.WriteLog("\t\t " + lasterror);

            }
            return false;

        }
        /// <summary>
        /// Creates a new list item from the request's fieldset and attaches files to it. The source
        /// file is attached under a given name, and each additionalfiles/adddoc entry is added as a
        /// further attachment. On success it writes outcode 0 with the new item ID; any failure
        /// writes outcode 1, with no retry.
        /// </summary>
        private static void UploadListItem(XmlDocument xmld)
        {
            CreateLogFiles.LogFile logfile = new CreateLogFiles.LogFile("teldevex.exe", "teldevex", System.Reflection.MethodBase.GetCurrentMethod().Name);



            XmlTextWriter outfw = null;

            // param1 names the list, param4 is the local file to attach and param3 the
            // attachment's file name.
            string listName = procedure_param1;
            string srcfile = procedure_param4;
            string srcfilename = procedure_param3;

            try
            {
                Teldevex.ListsWebService.Lists oLists = new Teldevex.ListsWebService.Lists();
                oLists.Url = server + "_vti_bin/Lists.asmx";

                if (credentialstype == "Office 365")
                {
                    Uri uri = new System.Uri(oLists.Url);
                    oLists.UserAgent = "NONISV|IxsaLix Capture|IxsaLix/1.0";
                    oLists.CookieContainer = GetAuthCookies(uri, user, password);
                }
                else
                {
                    oLists.Credentials = CreateCredentials();
                }

                oLists.Timeout = timeout * 1000;

                XmlDocument xmldoc = new XmlDocument();

                XmlElement batch = xmldoc.CreateElement("Batch");
                batch.SetAttribute("OnError", "Continue");


                XmlElement method = xmldoc.CreateElement("Method");
                method.SetAttribute("ID", "1");
                method.SetAttribute("Cmd", "New");

                // Backwards formatted dates are not supported, Date must be provided in the following format, shown for July 16 1999 12:46am: 1999-07-16T00:46:00Z

                XmlNodeList list_fieldset = xmld.SelectNodes("//Teldevex/fieldset/field");
                int iNumFields = 0;
                // Each field element supplies internalname, which becomes the batch field name,
                // and value, with an optional FieldType; the name attribute is read but not sent.
                foreach (XmlNode field in list_fieldset)
                {
                    string displayname = "";
                    string internalname = "";
                    string value = "";
                    string fieldtype = "Text";
                    XmlAttribute parameter = (XmlAttribute)field.Attributes.GetNamedItem("name");
                    if (parameter != null)
                        displayname = parameter.Value;


                    parameter = (XmlAttribute)field.Attributes.GetNamedItem("internalname");
                    if (parameter != null)
                        internalname = parameter.Value;

                    // ContentTypeId entries are left out of the batch.
                    if (internalname == "ContentTypeId")
                    {

                    }
                    else
                    {
                        parameter = (XmlAttribute)(field.Attributes.GetNamedItem("value"));
                        if (parameter != null)
                            value = parameter.Value;

                        parameter = (XmlAttribute)field.Attributes.GetNamedItem("FieldType");
                        if (parameter != null)
                            fieldtype = parameter.Value;

                        // The custom format contains no zone specifier, so T and Z are copied
                        // literally and the time is not converted. For example "7/16/1999 12:46
                        // AM", parsed in the current culture, becomes "1999-07-16T00:46:00Z".
                        if (fieldtype == "DateTime")
                        {
                            DateTime dateValue = DateTime.Parse(value);
                            value = dateValue.ToString("yyyy-MM-ddTHH:mm:ssZ");
                        }

                        // Values are set as InnerText, so XML special characters in them are
                        // escaped automatically.
                        XmlElement field_value = xmldoc.CreateElement("Field");
                        field_value.SetAttribute("Name", internalname);
                        field_value.InnerText = value;
                        method.AppendChild(field_value);
                        iNumFields++;
                    }


                }

                batch.AppendChild(method);


                // The batch holds one New method, so the reply carries a single result with its
                // own error code.
                XmlNode resultNode = oLists.UpdateListItems(listName, batch);



                // The reply elements are in the service's namespace, so XPath needs a prefix bound
                // to that URI to find ErrorCode.
                XmlNamespaceManager ns = new XmlNamespaceManager(resultNode.OwnerDocument.NameTable);
                ns.AddNamespace("sp", resultNode.NamespaceURI);

                string error = resultNode.SelectSingleNode("//sp:ErrorCode", ns).InnerText;
                // On success the new row's ows_ID attribute provides the item ID used for every
                // attachment.
                if (error == "0x00000000")
                {
                    string itemId;
                    itemId = resultNode.SelectSingleNode("//@ows_ID").Value;


                    // The whole file is read into memory in one buffer sized by its length before
                    // it is sent.
                    FileStream fs1 = new FileStream(srcfile, FileMode.Open, FileAccess.Read);
                    byte[] bytData = new byte[fs1.Length];

                    fs1.Read(bytData, 0, Convert.ToInt32(fs1.Length));
                    fs1.Close();

                    // The source file is attached first under srcfilename, then the additional
                    // files follow in document order.
                    oLists.AddAttachment(listName, itemId, srcfilename, bytData);




                    //if additional files has been specified, upload them too

                    XmlNodeList list_additionalfilesset = xmld.SelectNodes("//Teldevex/additionalfiles/adddoc");

                    // Each adddoc gives an attachment name and a local path. A missing file
                    // attribute leaves the path empty, and FileStream then throws, which reports
                    // the whole procedure as failed even though the item already exists.
                    foreach (XmlNode filetoupload in list_additionalfilesset)
                    {
                        string attachmentname = "";
                        string attachmentpath = "";

                        XmlAttribute atnode = (XmlAttribute)filetoupload.Attributes.GetNamedItem("name");
                        if (atnode != null)
                            attachmentname = atnode.Value;

                        atnode = (XmlAttribute)filetoupload.Attributes.GetNamedItem("file");
                        if (atnode != null)
                            attachmentpath = atnode.Value;

                        fs1 = new FileStream(attachmentpath, FileMode.Open, FileAccess.Read);
                        bytData = new byte[fs1.Length];

                        fs1.Read(bytData, 0, Convert.ToInt32(fs1.Length));
                        fs1.Close();


                        oLists.AddAttachment(listName, itemId, attachmentname, bytData);



                    }







                    // The success file includes the new item ID so callers can refer to the
                    // created row.
                    outfw = new XmlTextWriter(outfile, null);
                    outfw.WriteStartDocument();
                    outfw.WriteStartElement("Teldevex");
                    outfw.WriteAttributeString("outcode", "0");
                    outfw.WriteAttributeString("procedure", "UploadListItem");
                    outfw.WriteAttributeString("version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                    outfw.WriteAttributeString("ID", itemId);

                    outfw.WriteEndElement();
                    outfw.WriteEndDocument();
                    outfw.Close();
                }
                else
                {
                    // The service's ErrorText is combined with the code into the exception
                    // message.
                    string errorText = resultNode.SelectSingleNode("//sp:ErrorText", ns).InnerText;

                    var t = new KeyValuePair<int, string>(0, string.Format("Error {0}, {1}", error ?? "n/a", errorText ?? "n/a"));
                    // KeyValuePair.ToString renders as "[0, Error <code>, <text>]", and the second
                    // argument is the exception's parameter name, so the server URL appears in the
                    // message too.
                    throw new System.ArgumentException("UpdateListItems error 1:" + t, ":server=" + server);
                }
            }
            catch (Exception exception)
            {
                if (outfw != null)
                {
                    outfw.Close();
                }
                // Failure output is prefixed with "UploadListItem - Error 3:"; lasterror is set
                // afterwards but nothing later in the process reads it.
                outfw = new XmlTextWriter(outfile, null);
                outfw.WriteStartElement("Teldevex");
                outfw.WriteAttributeString("outcode", "1");
                outfw.WriteElementString("errorinfo", "UploadListItem - Error 3:" + exception.ToString());
                outfw.WriteEndElement();
                outfw.Close();
                Console.WriteLine("");
                Console.WriteLine("error: {1}\r\n{0}", listName, exception.ToString());

                lasterror = "Exception getappdescription - server: " + server + " - Error: " + exception.ToString();

                logfile.WriteLog("\t\t " + lasterror);
            }
        }

        /// <summary>
        /// Uploads a local file into a document library through the Copy service. It builds field
        /// metadata from the request, resolves the list's root folder, creates the destination
        /// folders, and optionally checks for and renames around existing files before calling
        /// CopyIntoItems. Unexpected exceptions restart the whole sequence, while errors marked as
        /// final are reported at once.
        /// </summary>
        private static void UploadDocument(XmlDocument xmld)
        {


            string listname = procedure_param1;

            // Totals retries from this method and every helper it calls; it is written to the
            // result file in both outcomes.
            int lasterrorretries = 0;
            // Cleared only when the file exists and action "1" applies, which adds stopOnError="0"
            // to the failure output.
            bool stopOnError = true;
            int nretries = 0;
            string info = "";

            CreateLogFiles.LogFile logfile = new CreateLogFiles.LogFile("teldevex.exe", "teldevex", System.Reflection.MethodBase.GetCurrentMethod().Name);


        // The whole upload, including field parsing and folder creation, restarts here on a
        // retryable exception.
        reexecute:

            Console.Write("Executing UploadDocument\n");

            // Reset to true on every attempt; each deliberate failure sets it false before
            // throwing, so only unexpected exceptions such as network or file errors are retried.
            bool nostoponerror = true;
            string destURL = "";
            try
            {

                //------------------------------------------------
                // Parse procedure input parameters
                // some of them will be overwritten with application properties
                //------------------------------------------------


                String destfolder = procedure_param2; // destination folder
                string destfilename = procedure_param3; // destination filename
                string srcfile = procedure_param4; // source file
                String server_root_folder = procedure_param5; // path to search in
                // Missing param6 and param7 become "", which the root-folder lookup below relies
                // on to decide whether to query the list.
                String RootFolder = procedure_param6 ?? ""; // serverrelative url to search in
                String WebFullUrl = procedure_param7 ?? ""; // site url to search in




                // Same authentication choice as the Lists helpers, applied to the Copy service
                // endpoint.
                Teldevex.SharepointCopyService.Copy copyService = new Teldevex.SharepointCopyService.Copy();

                copyService.Url = server + "_vti_bin/copy.asmx";

                if (credentialstype == "Office 365")
                {
                    Uri uri = new System.Uri(copyService.Url);
                    copyService.UserAgent = "NONISV|IxsaLix Capture|IxsaLix/1.0";
                    copyService.CookieContainer = GetAuthCookies(uri, user, password);
                }
                else
                {
                    copyService.Credentials = CreateCredentials();
                }
                copyService.Timeout = timeout * 1000;


                Teldevex.SharepointCopyService.CopyResult copyresult1 = new Teldevex.SharepointCopyService.CopyResult();
                Teldevex.SharepointCopyService.CopyResult copyresult2 = new Teldevex.SharepointCopyService.CopyResult();
                // This array is replaced by the out parameter of CopyIntoItems, so its initial
                // contents are never read.
                Teldevex.SharepointCopyService.CopyResult[] copyresults = new Teldevex.SharepointCopyService.CopyResult[] { copyresult1, copyresult2 };


                //Prepare fields for updating



                //get list of fields
                XmlNodeList list_fieldset = xmld.SelectNodes("//Teldevex/fieldset/field");
                // The field array is sized from this count, minus one when a ContentTypeId field
                // is present, because that entry is skipped when the array is filled.
                int nfields = list_fieldset.Count;

                //see if there is a content type between the fields
                string ctypename = "";
                foreach (XmlNode field in list_fieldset)
                {
                    string displayname = "";
                    string internalname = "";
                    XmlAttribute parameter = (XmlAttribute)field.Attributes.GetNamedItem("name");
                    if (parameter != null)
                        displayname = parameter.Value;


                    parameter = (XmlAttribute)field.Attributes.GetNamedItem("internalname");
                    if (parameter != null)
                        internalname = parameter.Value;



                    // A ContentTypeId field only supplies the display name used for the content
                    // type field, and the search stops at the first one.
                    if (internalname == "ContentTypeId")
                    {
                        ctypename = displayname;

                        nfields--;
                        break;
                    }
                }





                // For example, five fields including one ContentTypeId give a four-slot array; the
                // second loop fills slots 0 to 3.
                Teldevex.SharepointCopyService.FieldInformation[] Information = new Teldevex.SharepointCopyService.FieldInformation[nfields];







                int index = 0;



                // The same fields are walked again in the same order, so index advances only for
                // fields that were counted.
                foreach (XmlNode field in list_fieldset)
                {
                    string displayname = "";
                    string internalname = "";
                    string value = "";
                    string fieldtype = "Text";
                    XmlAttribute parameter = (XmlAttribute)field.Attributes.GetNamedItem("name");
                    if (parameter != null)
                        displayname = parameter.Value;


                    parameter = (XmlAttribute)field.Attributes.GetNamedItem("internalname");
                    if (parameter != null)
                        internalname = parameter.Value;

                    if (internalname == "ContentTypeId")
                    {

                    }
                    else
                    {
                        parameter = (XmlAttribute)(field.Attributes.GetNamedItem("value"));
                        if (parameter != null)
                            value = parameter.Value;

                        parameter = (XmlAttribute)field.Attributes.GetNamedItem("FieldType");
                        if (parameter != null)
                            fieldtype = parameter.Value;



                        Information[index] = new Teldevex.SharepointCopyService.FieldInformation();
                        Information[index].DisplayName = displayname;
                        Information[index].Value = value;
                        logfile.WriteLog("\t\t Field: " + displayname + " =  " + value);

                        // A field with internalname ContentType carries a content type name as its
                        // value, which is replaced by the resolved ID. Its display name becomes
                        // the ContentTypeId field's name, or "Content Type ID" when there was
                        // none.
                        if (internalname == "ContentType")
                        {
                            string ctypeid = GetContentTypeId(listname, value, ref lasterrorretries);
                            if (ctypeid != "")
                            {
                                if (ctypename == "")
                                    Information[index].DisplayName = "Content Type ID";
                                else
                                    Information[index].DisplayName = ctypename;



                                Information[index].InternalName = "ContentType";
                                Information[index].Type = Teldevex.SharepointCopyService.FieldType.Text;
                                Information[index].Value = ctypeid;

                                logfile.WriteLog("\t\t Content type: " + Information[index].DisplayName + ", ID: " + ctypeid);

                            }
                            else // the content type doesn't exist
                            {
                                // An unknown content type is final, so it is reported without
                                // retry and with GetContentTypeId's message.
                                nostoponerror = false;
                                throw new System.ArgumentException(lasterror);
                            }

                        }
                        else if (fieldtype == "Text")
                        {
                            Information[index].Type = Teldevex.SharepointCopyService.FieldType.Text;
                        }
                        else if (fieldtype == "Number")
                        {
                            Information[index].Type = Teldevex.SharepointCopyService.FieldType.Number;
                        }
                        else if (fieldtype == "Integer")
                        {
                            Information[index].Type = Teldevex.SharepointCopyService.FieldType.Integer;
                        }
                        else if (fieldtype == "Note")
                        {
                            Information[index].Type = Teldevex.SharepointCopyService.FieldType.Note;
                        }
                        else if (fieldtype == "DateTime")
                        {
                            // The date is reformatted in the en-US general pattern; for example
                            // "1999-07-16 00:46" becomes "7/16/1999 12:46:00 AM". A FieldType
                            // outside the listed names leaves Type unset and the value as given.
                            DateTime dateValue = DateTime.Parse(value);
                            Information[index].Value = dateValue.ToString(new System.Globalization.CultureInfo("en-us"));
                            Information[index].Type = Teldevex.SharepointCopyService.FieldType.DateTime;
                        }
                        else if (fieldtype == "Choice")
                        {
                            Information[index].Type = Teldevex.SharepointCopyService.FieldType.Choice;
                        }
                        else if (fieldtype == "Boolean")
                        {
                            Information[index].Type = Teldevex.SharepointCopyService.FieldType.Boolean;
                        }
                        else if (fieldtype == "Currency")
                        {
                            Information[index].Type = Teldevex.SharepointCopyService.FieldType.Currency;
                        }
                        else if (fieldtype == "MultiChoice")
                        {
                            Information[index].Type = Teldevex.SharepointCopyService.FieldType.MultiChoice;
                        }
                        else if (fieldtype == "File")
                        {
                            Information[index].Type = Teldevex.SharepointCopyService.FieldType.File;
                        }
                        else if (fieldtype == "User")
                        {
                            Information[index].Type = Teldevex.SharepointCopyService.FieldType.User;
                        }
                        else if (fieldtype == "Lookup")
                        {
                            Information[index].Type = Teldevex.SharepointCopyService.FieldType.Lookup;
                        }
                        else if (fieldtype == "Computed")
                        {
                            Information[index].Type = Teldevex.SharepointCopyService.FieldType.Computed;
                        }




                        // index only advances for non-ContentTypeId fields, which keeps it within
                        // the array.
                        index++;

                    }

                }




                //construye absolute Url


                string rootFolderServerUrl = server;

                // The trailing slash is removed so that appending RootFolder, which starts with
                // "/", does not produce "//".
                if (rootFolderServerUrl.EndsWith("/"))
                {
                    rootFolderServerUrl = rootFolderServerUrl.Substring(0, rootFolderServerUrl.Length - 1);
                }


                // Only when neither value was supplied are both looked up from the list; if one
                // was supplied, the other stays as given.
                if (RootFolder == "" && WebFullUrl == "") getapp_RootFolder_WebFullUrl(listname, ref RootFolder, ref WebFullUrl, ref lasterrorretries);

                // Both still empty means the lookup failed or returned nothing usable, which is
                // treated as final.
                if (RootFolder == "" && WebFullUrl == "")
                {
                    nostoponerror = false;
                    throw new System.ArgumentException(lasterror);
                }


                string destsubfolder = destfolder;


                // Folders are created only for a real subpath; "" and "/" mean the library root.
                // The returned cleaned path replaces destfolder, because cleaning can rename
                // segments.
                if (destfolder != "" && destfolder != "/")
                {
                    destsubfolder = _createfolder(listname, rootFolderServerUrl, RootFolder, destfolder, ref lasterrorretries);

                    if (destsubfolder == "")
                    {
                        nostoponerror = false;
                        throw new System.ArgumentException(lasterror);
                    }

                }





                //store final path relative to RootFolder



                if (destsubfolder != "" && destsubfolder.StartsWith("/") == false)
                {
                    // The subpath is normalised to "/A/B/"; for example "A/B" gains a leading and
                    // then a trailing slash, while a lone "/" is left as is by the length check.
                    destsubfolder = "/" + destsubfolder;
                }

                // The length check keeps "/" from becoming "//".
                if (destsubfolder != "" && destsubfolder.EndsWith("/") == false && destsubfolder.Length != 1)
                {
                    destsubfolder = destsubfolder + "/";
                }


                //reduce RootFolder if there is some overlap with WebFullUrl

                if (WebFullUrl.Length > 0 && WebFullUrl != "/" && RootFolder.StartsWith(WebFullUrl, StringComparison.Ordinal))
                    RootFolder = RootFolder.Substring(WebFullUrl.Length, RootFolder.Length - WebFullUrl.Length);


                // Any overlap of RootFolder with the WebFullUrl prefix has just been stripped. For
                // example, with server ending in "/sites/a/", WebFullUrl "/sites/a" and RootFolder
                // "/sites/a/Docs", RootFolder becomes "/Docs" and the URL is
                // "<server>/sites/a/Docs/A/B/x.pdf". An empty subpath becomes "/" here.
                if (destsubfolder == "")
                {
                    destsubfolder = destsubfolder + "/";
                }

                //construct final document URL
                destURL = rootFolderServerUrl + RootFolder + destsubfolder + destfilename;


                // The check follows the URL construction, so the failure output still includes the
                // partial destURL.
                if (destfilename == "")
                {
                    nostoponerror = false;
                    throw new System.ArgumentException("Empty file name", "original");
                }


                //Move files if already exists

                if (FileExistOverWrite == "false")
                {
                    string suffix = "";
                    // The name is split at its last dot to keep the extension after any counter
                    // suffix. Because lpos must be above 0, "invoice.pdf" splits into "invoice"
                    // and ".pdf", while ".profile" is kept whole as the base.
                    int lpos = destfilename.LastIndexOf('.');
                    string basefilename = destfilename;
                    string extension = "";



                    // A name with no dot, or only a leading dot, gets suffixes appended at its
                    // end.
                    if (lpos > 0)
                    {
                        basefilename = destfilename.Substring(0, lpos);
                        extension = destfilename.Substring(lpos);

                    }

                    // tryno counts collisions; the first existing file produces counter 0.
                    int tryno = 0;
                    while (true)
                    {


                        // FileRef holds server-relative URLs, so the folder is given without the server.
                        string existingId = Findfile(listname, Uri.UnescapeDataString(new Uri(rootFolderServerUrl).AbsolutePath).TrimEnd('/') + RootFolder + destsubfolder, basefilename + suffix + extension, ref lasterrorretries);
                        // The folder passed to Findfile is the server URL's unescaped path without
                        // the trailing slash, plus RootFolder and the subpath, such as "/sites/a"
                        // + "/Docs" + "/A/B/".
                        if (existingId == "Error")
                        {
                            nostoponerror = false;
                            throw new System.ArgumentException("Error looking for existing file: " + lasterror + " -- destURL:" + destURL + ":server=" + server + ":RootFolder=" + RootFolder + ":destfolder=" + destsubfolder + ":destfilename=" + destfilename);

                        }
                        else if (existingId == "")
                        {
                            //Continue with the upload process
                            break;
                        }
                        else
                        {
                            // Action "0" skips the upload and jumps to the success output with
                            // info set, so the result still has outcode 0 and the original
                            // destURL.
                            if (FileExistOverWriteAction == "0") // Ignore this Ingest request
                            {
                                info = "File exists, do nothing";
                                goto writeresults;
                            }
                            else if (FileExistOverWriteAction == "1") // Raise an error
                            {
                                // Action "1" is final and marks the result with stopOnError="0",
                                // so a batch caller can carry on with other files.
                                stopOnError = false;
                                nostoponerror = false;
                                throw new System.ArgumentException("Document exists ID: " + existingId + " -- destURL:" + destURL + ":server=" + server + ":RootFolder=" + RootFolder + ":destfolder=" + destsubfolder + ":destfilename=" + destfilename);

                            }
                            else if (FileExistOverWriteAction == "2") // Add a counter to the end of the file name.
                            {
                                // Action "2" tries "invoice_0.pdf", then "invoice_1.pdf" and so
                                // on, until Findfile finds no file with that name.
                                suffix = "_" + tryno.ToString();
                            }
                            else if (FileExistOverWriteAction == "3") // Add a 3-digit counter to the end of the file name. Example: invoice_001.pdf
                            {
                                // Action "3" pads the counter to three digits, giving
                                // "invoice_000.pdf" and then "invoice_001.pdf"; numbers of 1000
                                // and above simply grow wider.
                                suffix = tryno.ToString();
                                suffix = "_" + suffix.PadLeft(3, '0');



                            }
                            else if (FileExistOverWriteAction == "4") // Add a dash  counter to the end of the file name.
                            {
                                suffix = "-" + tryno.ToString();
                            }
                            else if (FileExistOverWriteAction == "5") // Add a dash 3-digit counter to the end of the file name. Example: invoice-001.pdf
                            {
                                suffix = tryno.ToString();
                                suffix = "-" + suffix.PadLeft(3, '0');

                            }
                            else // by default overwrite the existing file
                            {
                                // Any other action keeps the current name; on the first collision
                                // the suffix is still "", so the upload goes to the existing
                                // file's URL.
                                goto generalexit;
                            }


                            // The counter increases only after a suffixed name was chosen; the
                            // loop then checks that new name.
                            tryno++;
                        }




                    }


                // Both the normal break and the overwrite jump arrive here, so the final name and
                // destURL are rebuilt from the chosen suffix.
                generalexit:

                    destfilename = basefilename + suffix + extension;
                    destURL = rootFolderServerUrl + RootFolder + destsubfolder + destfilename;

                }





                logfile.WriteLog("\t\t destURL: " + destURL);

                string[] destinationUrls = new string[] { destURL };

                // The local file is read completely into memory before the copy call; a missing
                // file throws and is retried like any unexpected error.
                FileStream fs1 = new FileStream(srcfile, FileMode.Open, FileAccess.Read);
                byte[] bytData = new byte[fs1.Length];

                fs1.Read(bytData, 0, Convert.ToInt32(fs1.Length));
                fs1.Close();


                copyService.Timeout = timeout * 1000;


                logfile.WriteLog("\t\t CopyIntoItems ");





                //--------------------------------------------
                // two things might happen under this call:
                // the file already exists --> returns errors copyresults[0].ErrorMessage and copyresults[0].ErrorCode != 0 
                //                                               then we can see the Id of the existing file in the error message
                // the file is uploaded ok --> returns no error in copyresults[0].ErrorMessage and copyresults[0].ErrorCode
                //                                               then we can see the Id of the document in the copyresults[0].DestinationUrl
                //--------------------------------------------
                uint ret = copyService.CopyIntoItems(srcfile, destinationUrls, Information, bytData, out copyresults);


                // The return value only shows whether the call as a whole succeeded;
                // per-destination failures are in copyresults.
                Console.Write("Resultado: {0:D}\n", ret);
                logfile.WriteLog("\t\t " + ret.ToString());






                // Success needs both a zero return and a zero ErrorCode for the single
                // destination; either failure is treated as final.
                if (ret == 0)
                {


                    // The per-destination error message is put into the exception, and the URL
                    // details go into the parameter name.
                    if (((int)copyresults[0].ErrorCode) != 0)
                    {
                        string errorDetails = copyService.Url + " -- destURL:" + destURL + ":server=" + server + ":RootFolder=" + RootFolder + ":destfolder=" + destsubfolder + ":destfilename=" + destfilename;
                        nostoponerror = false;
                        throw new System.ArgumentException("CopyIntoItems error 1:" + copyresults[0].ErrorMessage.ToString(), errorDetails);
                    }

                }
                else
                {
                    // A nonzero overall return carries no detail here, so only a generic message
                    // is produced.
                    nostoponerror = false;
                    throw new System.ArgumentException("CopyIntoItems error 2", "original");
                }





            // Shared by a normal upload and by action "0"; info is empty for a normal upload.
            writeresults: //write results

                XmlTextWriter outfw = new XmlTextWriter(outfile, null);
                outfw.WriteStartDocument();
                outfw.WriteStartElement("Teldevex");
                outfw.WriteAttributeString("outcode", "0");
                outfw.WriteAttributeString("retries", lasterrorretries.ToString());
                outfw.WriteAttributeString("procedure", "uploaddocument");
                outfw.WriteAttributeString("info", info);
                outfw.WriteAttributeString("version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                outfw.WriteAttributeString("desturl", destURL);

                outfw.WriteEndElement();
                outfw.WriteEndDocument();
                outfw.Close();


            }
            catch (Exception exception)
            {



                logfile.WriteLog("\t\t Exception: " + exception.ToString());

                // Only unexpected exceptions are retried. With retries = 2, one retry follows a
                // sleep of retrysec, and a second failure falls through to the failure output.
                if (nostoponerror)
                {

                    Console.Write("Exception: {0}\n", exception.ToString());
                    lasterrorretries++;
                    nretries++;

                    // Each retry also adds to lasterrorretries, which is reported in the final
                    // output together with the helpers' own retries.
                    if (nretries < retries)
                    {
                        System.Console.Write("Retry: {0},  Waiting {1} seconds\n", nretries, retrysec);
                        Thread.Sleep(retrysec * 1000);

                        lasterror = "Exception Uploading document, Error: " + exception.ToString();

                        logfile.WriteLog("\t\t " + lasterror + " retrying");

                        goto reexecute;
                    }

                }





                // Final failure output; it includes destURL, which may be empty if the failure
                // happened before the URL was built.
                XmlTextWriter outfw = null;
                outfw = new XmlTextWriter(outfile, null);
                outfw.WriteStartElement("Teldevex");
                outfw.WriteAttributeString("outcode", "1");
                outfw.WriteAttributeString("desturl", destURL);
                outfw.WriteAttributeString("retries", lasterrorretries.ToString());

                // stopOnError="0" appears only for the "document exists" error, which lets a
                // caller keep processing further files.
                if (stopOnError == false) // do not stop if file already exists to continue with next files
                    outfw.WriteAttributeString("stopOnError", "0");


                outfw.WriteElementString("errorinfo", "UploadDocument - " + exception.ToString());
                outfw.WriteEndElement();
                outfw.Close();
                Console.WriteLine("");
                Console.WriteLine("error: {1}\r\n{0}", listname, exception.ToString());



                lasterror = "Exception Uploading document, Error: " + exception.ToString();


                logfile.WriteLog("\t\t " + lasterror);
            }

        }

    }


}
