// Stand-in for a SharePoint server's lists.asmx, copy.asmx and sign-in (idcrl.svc) services, SharePoint being a host
// program: an HttpListener on 127.0.0.1 that answers the SOAP calls Teldevex makes, on site folders laid out as for
// the SharePoint client stand-in (stubs/Microsoft.SharePoint.Client), whose classes do the work.
// Start: SharePointServer.exe ROOT PORT; the URL http://127.0.0.1:PORT/sites/dev/ is the site folder ROOT/sites/dev.
// Sign-in: HTTP Basic with a site user's name and password, or the cookie that idcrl.svc sets for them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Microsoft.SharePoint.Client;

namespace SharePointServer
{
    internal static class Server
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Sp = "http://schemas.microsoft.com/sharepoint/soap/";
        static readonly XNamespace Rs = "urn:schemas-microsoft-com:rowset";
        static readonly XNamespace Z = "#RowsetSchema";
        static readonly Dictionary<string, NetworkCredential> signedIn = new Dictionary<string, NetworkCredential>();
        static string root;

        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: SharePointServer.exe [site root folder] [port]");
                return;
            }
            Serve(args[0], int.Parse(args[1]));
            Console.WriteLine("SharePoint stand-in on http://127.0.0.1:{0}/ for {1}", args[1], root);
            Thread.Sleep(Timeout.Infinite);
        }

        internal static HttpListener Serve(string rootFolder, int port)
        {
            root = Path.GetFullPath(rootFolder).TrimEnd('/');
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        Handle(listener.GetContext());
                    }
                    catch (HttpListenerException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static string LocalOf(string url)
        {
            Uri uri;
            string path = Uri.TryCreate(url, UriKind.Absolute, out uri) && !uri.IsFile ? uri.AbsolutePath : url;
            return Path.Combine(root, Uri.UnescapeDataString(path).Trim('/'));
        }

        static string UrlOf(string local)
        {
            return "/" + local.Substring(root.Length).Trim('/');
        }

        static NetworkCredential SignedInUser(HttpListenerRequest request)
        {
            string authorization = request.Headers["Authorization"];
            if (authorization != null && authorization.StartsWith("Basic "))
            {
                string[] user = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(new[] { ':' }, 2);
                return new NetworkCredential(user[0], user[1]);
            }
            Cookie cookie = request.Cookies["SPOIDCRL"];
            NetworkCredential known;
            return cookie != null && signedIn.TryGetValue(cookie.Value, out known) ? known : null;
        }

        static void Handle(HttpListenerContext http)
        {
            HttpListenerResponse response = http.Response;
            string path = Uri.UnescapeDataString(http.Request.Url.AbsolutePath);
            int services = path.IndexOf("/_vti_bin/", StringComparison.OrdinalIgnoreCase);
            try
            {
                NetworkCredential user = SignedInUser(http.Request);
                if (services < 0 || user == null)
                    throw new UnauthorizedAccessException();
                var context = new ClientContext(LocalOf(path.Substring(0, services))) { Credentials = user };
                context.ExecuteQuery();

                string service = path.Substring(services + 10).ToLowerInvariant();
                XElement answer;
                // SharePoint Online's idcrl.svc takes a token from Microsoft's sign-in service
                // before it sets SPOIDCRL. Here the Basic credential alone is enough. The cookie
                // value is a new random GUID kept only in this process's dictionary, so every
                // cookie stops working when the server restarts.
                if (service == "idcrl.svc")
                {
                    string token = Guid.NewGuid().ToString("N");
                    signedIn[token] = user;
                    response.Headers.Add("Set-Cookie", "SPOIDCRL=" + token + "; path=/");
                    answer = null;
                }
                else
                {
                    XElement call = XElement.Load(http.Request.InputStream).Element(Soap + "Body").Elements().First();
                    answer = Envelope(new XElement(Sp + (call.Name.LocalName + "Response"), Answer(context, new Uri(http.Request.Url, path.Substring(0, services) + "/"), call)));
                }
                Write(response, 200, answer);
            }
            catch (UnauthorizedAccessException)
            {
                response.AddHeader("WWW-Authenticate", "Basic realm=\"SharePoint\"");
                Write(response, 401, null);
            }
            catch (WebException e)
            {
                Write(response, 404, new XElement("error", e.Message));
            }
            catch (Exception e)
            {
                Write(response, 500, Envelope(new XElement(Soap + "Fault", new XElement("faultcode", "soap:Server"),
                    new XElement("faultstring", "Exception of type 'Microsoft.SharePoint.SoapServer.SoapServerException' was thrown."),
                    new XElement("detail", new XElement(Sp + "errorstring", e.Message)))));
            }
        }

        static XElement Envelope(XElement content)
        {
            return new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", content));
        }

        static void Write(HttpListenerResponse response, int status, XElement answer)
        {
            response.StatusCode = status;
            response.ContentType = "text/xml; charset=utf-8";
            byte[] body = Encoding.UTF8.GetBytes(answer == null ? "" : answer.ToString(SaveOptions.DisableFormatting));
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        static string Argument(XElement call, string name)
        {
            return (string)call.Elements().FirstOrDefault(e => e.Name.LocalName == name);
        }

        static IEnumerable<XElement> Descendants(XElement call, string name)
        {
            return call.Descendants().Where(e => e.Name.LocalName == name);
        }

        static List FindList(ClientContext context, string title)
        {
            List list = context.Web.Lists.FirstOrDefault(l => l.Title == title || "{" + l.Id.ToString().ToUpper() + "}" == title);
            if (list == null)
                throw new InvalidOperationException("List does not exist.");
            return list;
        }

        static List ListOf(ClientContext context, string local)
        {
            return context.Web.Lists.FirstOrDefault(l => local.StartsWith(l.RootFolder.ServerRelativeUrl + "/"));
        }

        static XElement ListElement(Uri site, List list)
        {
            return new XElement(Sp + "List", new XAttribute("ID", "{" + list.Id.ToString().ToUpper() + "}"), new XAttribute("Title", list.Title),
                new XAttribute("Description", list.Description), new XAttribute("BaseType", (int)list.BaseType), new XAttribute("Hidden", list.Hidden.ToString()),
                new XAttribute("EnableFolderCreation", list.EnableFolderCreation.ToString()), new XAttribute("ItemCount", list.ItemCount), new XAttribute("AllowDeletion", "True"),
                new XAttribute("ImageUrl", list.ImageUrl), new XAttribute("RootFolder", UrlOf(list.RootFolder.ServerRelativeUrl)), new XAttribute("WebFullUrl", site.AbsolutePath.TrimEnd('/')));
        }

        static object[] Answer(ClientContext context, Uri site, XElement call)
        {
            string method = call.Name.LocalName, name = method + "Result";
            switch (method)
            {
                case "GetListCollection":
                    return new object[] { new XElement(Sp + name, new XElement(Sp + "Lists", context.Web.Lists.Select(l => ListElement(site, l)))) };
                case "GetList":
                    XElement list = ListElement(site, FindList(context, Argument(call, "listName")));
                    list.AddFirst(new XElement(Sp + "Fields", FindList(context, Argument(call, "listName")).Fields.Select(f => new XElement(Sp + "Field",
                        new XAttribute("ID", "{" + f.Id + "}"), new XAttribute("Name", f.InternalName), new XAttribute("StaticName", f.StaticName),
                        new XAttribute("DisplayName", f.Title), new XAttribute("Type", f.TypeAsString), new XAttribute("ReadOnly", f.ReadOnlyField.ToString().ToUpper()),
                        new XAttribute("Required", f.Required.ToString().ToUpper()), new XAttribute("EnforceUniqueValues", f.EnforceUniqueValues.ToString().ToUpper())))));
                    return new object[] { new XElement(Sp + name, list) };
                case "GetListContentTypes":
                    return new object[] { new XElement(Sp + name, new XElement(Sp + "ContentTypes", FindList(context, Argument(call, "listName")).ContentTypes
                        .Select(c => new XElement(Sp + "ContentType", new XAttribute("Name", c.Name), new XAttribute("ID", c.Id))))) };
                case "GetListItems":
                    return new object[] { new XElement(Sp + name, GetListItems(context, site, call)) };
                case "UpdateListItems":
                    return new object[] { new XElement(Sp + name, UpdateListItems(context, call)) };
                case "AddAttachment":
                    ListItem item = FindList(context, Argument(call, "listName")).GetItemById(int.Parse(Argument(call, "listItemID")));
                    item.AttachmentFiles.Add(new AttachmentCreationInformation { FileName = Argument(call, "fileName"), ContentStream = new MemoryStream(Convert.FromBase64String(Argument(call, "attachment"))) });
                    return new object[] { new XElement(Sp + name, Argument(call, "fileName")) };
                case "CopyIntoItems":
                    return CopyIntoItems(context, call);
            }
            // The real lists.asmx has more methods, such as DeleteAttachment or UpdateList. Here
            // only the seven names above are answered; any other ends as the 500 SOAP fault
            // carrying this message.
            throw new InvalidOperationException("Unknown method " + method);
        }

        // Answers the query for one FileRef (a server-relative URL; a full URL matches nothing) of one FSObjType (0 file,
        // 1 folder).
        static XElement GetListItems(ClientContext context, Uri site, XElement call)
        {
            List list = FindList(context, Argument(call, "listName"));
            // SharePoint runs any CAML query, but this reads only the Eq conditions, keyed by
            // their FieldRef Name. Both FileRef and FSObjType must be among them, or the lookups
            // below throw and the caller gets a 500 fault. The same FieldRef Name twice also
            // throws, in ToDictionary, with the same result.
            var conditions = Descendants(call, "Eq").ToDictionary(e => (string)Descendants(e, "FieldRef").First().Attribute("Name"), e => (string)Descendants(e, "Value").First());
            string local = LocalOf(conditions["FileRef"]);
            bool folder = conditions["FSObjType"] == "1";
            bool found = conditions["FileRef"].StartsWith("/") && local.StartsWith(list.RootFolder.ServerRelativeUrl + "/") && (folder ? Directory.Exists(local) : System.IO.File.Exists(local));
            var data = new XElement(Rs + "data", new XAttribute("ItemCount", found ? 1 : 0));
            if (found)
            {
                // SharePoint stores a GUID for each item, but here it is the MD5 hash of the local
                // path. So the same file always reports the same ID, and a moved or renamed file
                // reports a new one. ows_GUID and ows_UniqueId carry the same value.
                string id = new Guid(System.Security.Cryptography.MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(local))).ToString("B").ToUpper();
                data.Add(new XElement(Z + "row", new XAttribute("ows_EncodedAbsUrl", new Uri(site, UrlOf(local)).AbsoluteUri),
                    new XAttribute("ows_LinkFilename", Path.GetFileName(local)), new XAttribute("ows_FileRef", UrlOf(local)), new XAttribute("ows_GUID", id), new XAttribute("ows_UniqueId", id)));
            }
            return new XElement("listitems", new XAttribute(XNamespace.Xmlns + "rs", Rs), new XAttribute(XNamespace.Xmlns + "z", Z), data);
        }

        // New folders (FSObjType 1, BaseName under the batch's RootFolder) and new items, each answered with its code.
        static XElement UpdateListItems(ClientContext context, XElement call)
        {
            List list = FindList(context, Argument(call, "listName"));
            XElement batch = Descendants(call, "Batch").First();
            var results = new XElement(Sp + "Results");
            foreach (XElement method in Descendants(batch, "Method"))
            {
                var fields = Descendants(method, "Field").ToDictionary(f => (string)f.Attribute("Name"), f => f.Value);
                var result = new XElement(Sp + "Result", new XAttribute("ID", (string)method.Attribute("ID") + "," + (string)method.Attribute("Cmd")));
                try
                {
                    // SharePoint batches also take Update and Delete commands. Here each of those
                    // gets error 0x81020014 in its own Result, while the other methods of the
                    // batch still run.
                    if ((string)method.Attribute("Cmd") != "New")
                        throw new InvalidOperationException("Only Cmd='New' is served.");
                    if (fields.ContainsKey("FSObjType") && fields["FSObjType"] == "1")
                    {
                        string folder = Path.Combine(LocalOf((string)batch.Attribute("RootFolder") ?? UrlOf(list.RootFolder.ServerRelativeUrl)), fields["BaseName"]);
                        if (Directory.Exists(folder))
                            result.Add(new XElement(Sp + "ErrorCode", "0x8107090d"), new XElement(Sp + "ErrorText", "The folder exists already."));
                        else
                        {
                            list.RootFolder.Folders.Add(folder);
                            result.Add(new XElement(Sp + "ErrorCode", "0x00000000"));
                        }
                    }
                    else
                    {
                        ListItem item = list.AddItem(new ListItemCreationInformation());
                        foreach (var field in fields.Where(f => f.Key != "ID"))
                            item[field.Key] = field.Value;
                        item.Update();
                        result.Add(new XElement(Sp + "ErrorCode", "0x00000000"), new XElement(Z + "row", new XAttribute("ows_ID", item.Id)));
                    }
                }
                catch (InvalidOperationException e)
                {
                    result.Add(new XElement(Sp + "ErrorCode", "0x81020014"), new XElement(Sp + "ErrorText", e.Message));
                }
                results.Add(result);
            }
            return results;
        }

        // Stores the file at each destination and sets its fields, found by display name.
        static object[] CopyIntoItems(ClientContext context, XElement call)
        {
            byte[] content = Convert.FromBase64String(Argument(call, "Stream"));
            var results = new XElement(Sp + "Results");
            foreach (string url in Descendants(call, "DestinationUrls").Elements().Select(e => e.Value))
            {
                string local = LocalOf(url), error = null;
                List list = ListOf(context, local);
                try
                {
                    if (list == null || !Directory.Exists(Path.GetDirectoryName(local)))
                        throw new InvalidOperationException("The destination is not a folder of a list.");
                    ListItem item = list.RootFolder.Files.Add(new FileCreationInformation { Url = local, Overwrite = true, ContentStream = new MemoryStream(content) }).ListItemAllFields;
                    foreach (XElement field in Descendants(call, "FieldInformation"))
                    {
                        Field target = list.Fields.FirstOrDefault(f => f.Title == (string)field.Attribute("DisplayName"));
                        if (target == null)
                            throw new InvalidOperationException("Column '" + (string)field.Attribute("DisplayName") + "' does not exist.");
                        item[target.InternalName] = (string)field.Attribute("Value");
                    }
                    item.Update();
                }
                catch (InvalidOperationException e)
                {
                    error = e.Message;
                }
                results.Add(new XElement(Sp + "CopyResult", new XAttribute("ErrorCode", error == null ? "Success" : list == null ? "DestinationInvalid" : "Unknown"),
                    new XAttribute("ErrorMessage", error ?? ""), new XAttribute("DestinationUrl", url)));
            }
            return new object[] { new XElement(Sp + "CopyIntoItemsResult", 0), results };
        }
    }
}
