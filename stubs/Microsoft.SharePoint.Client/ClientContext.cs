// Stand-in for the SharePoint client (CSOM; SharePoint is a host program): a site is a local folder.
// The context's URL (a file:// URL or a path) names the site folder; its site.xml describes the site:
//   <site title="Team site">
//     <user id="1" login="i:0#.f|membership|anna@example.com" email="anna@example.com" password="secret" token="..."/>
//     <contenttype id="0x0101" name="Document"/>                                  (the root web's content types)
//     <list title="Documents" id="GUID" basetype="DocumentLibrary" url="Shared Documents" hidden="false"
//           description="" enablefoldercreation="true" imageurl="">
//       <field name="Title" title="Title" type="Text" id="GUID" readonly="false" required="false" unique="false"/>
//       <contenttype id="0x0101" name="Document"/>
//     </list>
//   </site>
// A server-relative URL is the local path. Each list is the subfolder named by its url and keeps its items in
// ".items": ID.xml holds an item's field values, content type and editor, and the folder ID its attachments.
// Every call works at once; ExecuteQuery checks the credentials against the site's users.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    public enum ClientAuthenticationMode
    {
        Default,
        FormsAuthentication,
        Anonymous
    }

    public class WebRequestExecutor
    {
        public WebRequestExecutor()
        {
            RequestHeaders = new WebHeaderCollection();
        }

        public WebHeaderCollection RequestHeaders { get; private set; }
    }

    public class WebRequestEventArgs : EventArgs
    {
        public WebRequestEventArgs()
        {
            WebRequestExecutor = new WebRequestExecutor();
        }

        public WebRequestExecutor WebRequestExecutor { get; private set; }
    }

    public class ClientResult<T>
    {
        public T Value { get; internal set; }
    }

    public class SharePointOnlineCredentials : ICredentials
    {
        internal readonly string UserName, Password;

        public SharePointOnlineCredentials(string username, SecureString password)
        {
            UserName = username;
            Password = new NetworkCredential("", password).Password;
        }

        public NetworkCredential GetCredential(Uri uri, string authType)
        {
            return new NetworkCredential(UserName, Password);
        }

        // Signs in at the site's own sign-in service (idcrl.svc beside the given web service URL) and returns the
        // cookie that it sets.
        public string GetAuthenticationCookie(Uri url)
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(url, "idcrl.svc"));
            request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(UserName + ":" + Password));
            using (var response = (HttpWebResponse)request.GetResponse())
                return response.Headers["Set-Cookie"];
        }
    }

    public class ClientContext
    {
        internal readonly string Folder;
        XElement site;

        public ClientContext(string webFullUrl)
        {
            Url = webFullUrl;
            Uri uri;
            Folder = Uri.TryCreate(webFullUrl, UriKind.Absolute, out uri) && uri.IsFile ? uri.LocalPath : webFullUrl;
            Web = new Web(this);
            Site = new Site(Web);
        }

        public string Url { get; private set; }
        public Web Web { get; private set; }
        public Site Site { get; private set; }
        public ICredentials Credentials { get; set; }
        public int RequestTimeout { get; set; }
        public ClientAuthenticationMode AuthenticationMode { get; set; }
        public bool FormDigestHandlingEnabled { get; set; }
        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        internal string SiteFile { get { return Path.Combine(Folder, "site.xml"); } }

        internal XElement SiteXml
        {
            get
            {
                if (site == null)
                {
                    if (!System.IO.File.Exists(SiteFile))
                        throw new WebException("No SharePoint site at " + Url);
                    site = XElement.Load(SiteFile);
                }
                return site;
            }
        }

        // The signed-in site user: the bearer token, SharePoint Online or network credentials, or the Windows logon.
        internal XElement CurrentUser()
        {
            var request = new WebRequestEventArgs();
            if (ExecutingWebRequest != null)
                ExecutingWebRequest(this, request);
            string bearer = request.WebRequestExecutor.RequestHeaders["Authorization"];
            var online = Credentials as SharePointOnlineCredentials;
            var network = Credentials as NetworkCredential;
            string logon = Environment.UserDomainName + "\\" + Environment.UserName;
            XElement user = SiteXml.Elements("user").FirstOrDefault(u =>
                bearer != null ? bearer == "Bearer " + (string)u.Attribute("token")
                : Credentials == CredentialCache.DefaultCredentials ? (string)u.Attribute("login") == logon
                : online != null ? IsUser(u, online.UserName) && online.Password == (string)u.Attribute("password")
                : network != null && (IsUser(u, network.UserName) || (string)u.Attribute("login") == network.Domain + "\\" + network.UserName)
                    && network.Password == (string)u.Attribute("password"));
            if (user == null)
                throw new UnauthorizedAccessException("The sign-in name or password does not match one in the site.");
            return user;
        }

        static bool IsUser(XElement user, string name)
        {
            return name != "" && (name == (string)user.Attribute("login") || name == (string)user.Attribute("email"));
        }

        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals)
        {
        }

        public void ExecuteQuery()
        {
            CurrentUser();
        }

        internal void Save()
        {
            SiteXml.Save(SiteFile);
        }
    }
}
