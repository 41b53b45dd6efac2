// Stand-in for DotCMIS (not served): the client and the CMIS server it talks to, in one, working on a local folder.
// The AtomPub URL names that folder. Its server.xml holds the server's users, passwords and repositories:
//   <cmisserver vendor="..." product="..." version="...">
//     <user name="admin" password="secret"/>
//     <repository id="docs" name="Documents">
//       <type id="D:inv:invoice" base="cmis:document"/>
//       <property id="inv:number" type="integer"/>           (string, integer, decimal, datetime or boolean)
//       <property id="cm:title" type="string" aspect="P:cm:titled"/>
//     </repository>
//   </cmisserver>
// Each repository is the subfolder named by its id: folders are directories, documents are files, and each object's
// properties, aspects and versions live in a hidden sidecar (".cmis.xml" in a folder, ".NAME.cmis.xml" beside a
// document); the content of an older version is kept as ".NAME.LABEL".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DotCMIS.Binding;
using DotCMIS.Data;
using DotCMIS.Data.Extensions;
using DotCMIS.Exceptions;

namespace DotCMIS.Client.Impl
{
    public class SessionFactory
    {
        public static SessionFactory NewInstance()
        {
            return new SessionFactory();
        }

        public IList<IRepository> GetRepositories(IDictionary<string, string> parameters)
        {
            string url, user, password;
            parameters.TryGetValue(SessionParameter.AtomPubUrl, out url);
            parameters.TryGetValue(SessionParameter.User, out user);
            parameters.TryGetValue(SessionParameter.Password, out password);
            if (string.IsNullOrEmpty(url))
                throw new CmisInvalidArgumentException("AtomPub URL missing");

            Uri uri;
            string folder = Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.IsFile ? uri.LocalPath : url;
            string config = Path.Combine(folder, "server.xml");
            if (!File.Exists(config))
                throw new CmisConnectionException("No CMIS server at " + url);

            XElement server = XElement.Load(config);
            if (!server.Elements("user").Any(u => (string)u.Attribute("name") == user && (string)u.Attribute("password") == password))
                throw new CmisPermissionDeniedException("Unauthorized");

            return server.Elements("repository").Select(r => (IRepository)new Repository(folder, server, r, user)).ToList();
        }
    }

    internal class Repository : IRepository
    {
        internal readonly string Folder;
        internal readonly XElement Server, Config;
        internal readonly string User;

        internal Repository(string folder, XElement server, XElement config, string user)
        {
            Folder = Path.Combine(folder, (string)config.Attribute("id"));
            Server = server;
            Config = config;
            User = user;
        }

        public string Id { get { return (string)Config.Attribute("id"); } }
        public string Name { get { return (string)Config.Attribute("name"); } }
        public string VendorName { get { return (string)Server.Attribute("vendor"); } }
        public string ProductName { get { return (string)Server.Attribute("product"); } }
        public string ProductVersion { get { return (string)Server.Attribute("version"); } }

        /// <summary>
        /// In this stub, opening a session creates the repository's folder on disk if it is
        /// missing, so any repository listed in server.xml can be used without further setup.
        /// </summary>
        public ISession CreateSession()
        {
            Directory.CreateDirectory(Folder);
            return new Session(this);
        }
    }

    internal class Session : ISession, ICmisBinding, IObjectService
    {
        internal readonly Repository Repository;

        internal Session(Repository repository)
        {
            Repository = repository;
        }

        public IRepositoryInfo RepositoryInfo { get { return Repository; } }
        public ICmisBinding Binding { get { return this; } }

        public IObjectService GetObjectService()
        {
            return this;
        }

        public IFolder GetRootFolder()
        {
            return (IFolder)GetObjectByPath("/");
        }

        public ICmisObject GetObjectByPath(string path)
        {
            if (path == null || !path.StartsWith("/"))
                throw new CmisInvalidArgumentException("Invalid path: " + path);
            string[] names = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string objectPath = "/" + string.Join("/", names);
            string local = LocalPath(objectPath);
            if (names.Any(n => n.StartsWith(".")))
                throw new CmisObjectNotFoundException("Object not found: " + path);
            if (Directory.Exists(local))
                return new Folder(this, objectPath);
            if (File.Exists(local))
                return new Document(this, objectPath, false);
            throw new CmisObjectNotFoundException("Object not found: " + path);
        }

        public ICmisObject GetObject(IObjectId objectId)
        {
            string[] id = objectId.Id.Split(';');
            ICmisObject found = GetObjectByPath(id[0]);
            if (id.Length == 1)
                return found;
            var document = found as Document;
            if (id[1] != "pwc" || document == null || document.CheckedOutBy == null)
                throw new CmisObjectNotFoundException("Object not found: " + objectId.Id);
            return new Document(this, id[0], true);
        }

        // Aspect properties come as the alf:setAspects extension: alf:properties holding one cmis:propertyTYPE element
        // (propertyDefinitionId attribute, cmis:value child) per property.
        public void UpdateProperties(string repositoryId, ref string objectId, ref string changeToken, IProperties properties, IExtensionsData extension)
        {
            if (repositoryId != Repository.Id)
                throw new CmisObjectNotFoundException("Repository not found: " + repositoryId);
            var target = (CmisObject)GetObject(new ObjectId(objectId));
            var values = from setAspects in properties.Extensions ?? new List<ICmisExtensionElement>()
                         where setAspects.Name == "alf:setAspects"
                         from list in setAspects.Children where list.Name == "alf:properties"
                         from property in list.Children
                         select property;
            foreach (ICmisExtensionElement property in values)
            {
                string id;
                property.Attributes.TryGetValue("propertyDefinitionId", out id);
                SetProperty(target.Sidecar, id, property.Children.Select(v => v.Value).FirstOrDefault(), property.Name);
            }
            target.Save();
        }

        internal string LocalPath(string objectPath)
        {
            return Path.Combine(new[] { Repository.Folder }.Concat(objectPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)).ToArray());
        }

        internal void CheckType(string typeId, string baseTypeId)
        {
            if (typeId != baseTypeId && !Repository.Config.Elements("type").Any(t => (string)t.Attribute("id") == typeId && (string)t.Attribute("base") == baseTypeId))
                throw new CmisConstraintException("Unknown " + baseTypeId + " type: " + typeId);
        }

        // Stores a declared property in a sidecar, with its aspect; sent is the cmis:propertyTYPE name of an
        // extension value, which must match the declared type.
        internal void SetProperty(XElement sidecar, string id, object value, string sent = null)
        {
            XElement declared = Repository.Config.Elements("property").FirstOrDefault(p => (string)p.Attribute("id") == id);
            if (declared == null)
                throw new CmisConstraintException("Unknown property: " + id);
            string type = (string)declared.Attribute("type");
            string text = Format(type, value);
            if (text == null || (sent != null && !string.Equals(sent, "cmis:property" + type, StringComparison.OrdinalIgnoreCase)))
                throw new CmisConstraintException("Property " + id + " takes a " + type + " value");

            sidecar.Elements("property").Where(p => (string)p.Attribute("id") == id).Remove();
            sidecar.Add(new XElement("property", new XAttribute("id", id), text));
            string aspect = (string)declared.Attribute("aspect");
            if (aspect != null && !sidecar.Elements("aspect").Any(a => (string)a.Attribute("id") == aspect))
                sidecar.Add(new XElement("aspect", new XAttribute("id", aspect)));
        }

        static string Format(string type, object value)
        {
            CultureInfo invariant = CultureInfo.InvariantCulture;
            string text = value as string;
            long l;
            decimal d;
            DateTime t;
            bool b;
            switch (type)
            {
                case "string":
                    return text;
                case "integer":
                    if (value is long || value is int)
                        return Convert.ToInt64(value).ToString(invariant);
                    return long.TryParse(text, NumberStyles.Integer, invariant, out l) ? l.ToString(invariant) : null;
                case "decimal":
                    if (value is decimal || value is long || value is int || value is double)
                        return Convert.ToDecimal(value).ToString(invariant);
                    return decimal.TryParse(text, NumberStyles.Number, invariant, out d) ? d.ToString(invariant) : null;
                case "datetime":
                    if (value is DateTime)
                        return ((DateTime)value).ToString("o");
                    return DateTime.TryParse(text, invariant, DateTimeStyles.RoundtripKind, out t) ? t.ToString("o") : null;
                case "boolean":
                    if (value is bool)
                        return value.ToString().ToLowerInvariant();
                    return bool.TryParse(text, out b) ? b.ToString().ToLowerInvariant() : null;
            }
            return null;
        }
    }
}
