// Stand-in for the SharePoint client (CSOM; SharePoint is a host program): the site, its users and content types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    public class ClientObjectCollection<T> : IEnumerable<T>
    {
        readonly Func<IEnumerable<T>> items;

        internal ClientObjectCollection(Func<IEnumerable<T>> items)
        {
            this.items = items;
        }

        /// <summary>
        /// Each enumeration reads the site's XML afresh and needs no Load, whereas SharePoint
        /// throws until the collection is loaded and the query has run.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return items().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ListCollection : ClientObjectCollection<List>
    {
        internal ListCollection(Web web) : base(() => web.Context.SiteXml.Elements("list").Select(l => new List(web, l)))
        {
        }
    }

    public class ContentTypeCollection : ClientObjectCollection<ContentType>
    {
        internal ContentTypeCollection(XElement owner) : base(() => owner.Elements("contenttype").Select(c => new ContentType(c)))
        {
        }
    }

    public class ContentType
    {
        internal ContentType(XElement contentType)
        {
            Id = (string)contentType.Attribute("id");
            Name = (string)contentType.Attribute("name");
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
    }

    public class Site
    {
        internal Site(Web rootWeb)
        {
            RootWeb = rootWeb;
        }

        public Web RootWeb { get; private set; }
    }

    public class Web
    {
        internal Web(ClientContext context)
        {
            Context = context;
        }

        public ClientContext Context { get; private set; }
        public string Title { get { return (string)Context.SiteXml.Attribute("title"); } }
        public ListCollection Lists { get { return new ListCollection(this); } }
        public ContentTypeCollection ContentTypes { get { return new ContentTypeCollection(Context.SiteXml); } }
        public UserCollection SiteUsers { get { return new UserCollection(this); } }

        // Adds the login to the site's users unless it is there already.
        public User EnsureUser(string logonName)
        {
            // Any login is accepted and saved at once with an empty e-mail, where SharePoint first
            // resolves the name and fails for an unknown user.
            XElement user = Context.SiteXml.Elements("user").FirstOrDefault(u => (string)u.Attribute("login") == logonName);
            if (user == null)
            {
                int id = Context.SiteXml.Elements("user").Select(u => (int)u.Attribute("id")).DefaultIfEmpty(0).Max() + 1;
                user = new XElement("user", new XAttribute("id", id), new XAttribute("login", logonName), new XAttribute("email", ""));
                Context.SiteXml.Add(user);
                Context.Save();
            }
            return new User(user);
        }

        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            return new File(this, serverRelativeUrl);
        }
    }

    public class UserCollection
    {
        readonly Web web;

        internal UserCollection(Web web)
        {
            this.web = web;
        }

        public User GetByEmail(string emailAddress)
        {
            XElement user = web.Context.SiteXml.Elements("user").FirstOrDefault(u => string.Equals((string)u.Attribute("email"), emailAddress, StringComparison.OrdinalIgnoreCase));
            if (user == null)
                throw new InvalidOperationException("The user with e-mail " + emailAddress + " cannot be found.");
            return new User(user);
        }
    }

    public class User
    {
        internal User(XElement user)
        {
            Id = (int)user.Attribute("id");
            Email = (string)user.Attribute("email");
        }

        public int Id { get; private set; }
        public string Email { get; private set; }
    }

    public class FieldUserValue
    {
        public int LookupId { get; set; }
    }
}
