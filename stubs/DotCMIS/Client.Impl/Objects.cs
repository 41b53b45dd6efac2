// Stand-in for DotCMIS (not served): folders and documents of the local-folder repository (see Session.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DotCMIS.Data;
using DotCMIS.Data.Impl;
using DotCMIS.Enums;
using DotCMIS.Exceptions;

namespace DotCMIS.Client.Impl
{
    public class FolderType : IObjectType
    {
        public string Id { get { return "cmis:folder"; } }
    }

    public class DocumentType : IObjectType
    {
        public string Id { get { return "cmis:document"; } }
    }

    public class ObjectId : IObjectId
    {
        public ObjectId(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }
    }

    internal class Tree<T> : ITree<T>
    {
        public T Item { get; set; }
    }

    public abstract class CmisObject : IFileableCmisObject
    {
        internal readonly Session Session;
        internal readonly string ObjectPath, Local, SidecarPath;
        internal readonly XElement Sidecar;

        internal CmisObject(Session session, string objectPath, string sidecarName)
        {
            Session = session;
            ObjectPath = objectPath;
            Local = session.LocalPath(objectPath);
            SidecarPath = Path.Combine(sidecarName == ".cmis.xml" ? Local : Path.GetDirectoryName(Local), sidecarName);
            Sidecar = File.Exists(SidecarPath) ? XElement.Load(SidecarPath) : new XElement("object");
        }

        /// <summary>
        /// In this stub the id is the object's repository path, with ";pwc" appended for a working
        /// copy, while DotCMIS returns the cmis:objectId value that the server assigned.
        /// </summary>
        public virtual string Id { get { return ObjectPath; } }
        public string Name { get { return ObjectPath == "/" ? "" : Path.GetFileName(Local); } }
        public abstract IObjectType BaseType { get; }
        public string CreatedBy { get { return (string)Sidecar.Attribute("createdBy"); } }
        public DateTime? CreationDate { get { return (DateTime?)Sidecar.Attribute("created") ?? Directory.GetCreationTime(Local); } }

        public ICmisObject UpdateProperties(IDictionary<string, object> properties)
        {
            foreach (var property in properties)
                Session.SetProperty(Sidecar, property.Key, property.Value);
            Save();
            return Session.GetObject(this);
        }

        public abstract void Delete(bool allVersions);

        internal void Save()
        {
            Sidecar.Save(SidecarPath);
        }

        // A new object's sidecar: its type, creator and the other properties given, checked before anything is written.
        internal XElement NewSidecar(IDictionary<string, object> properties, string baseTypeId, out string name)
        {
            object value;
            properties.TryGetValue("cmis:name", out value);
            name = value as string;
            if (string.IsNullOrEmpty(name) || name.StartsWith(".") || name.IndexOfAny(new[] { '/', '\\' }) >= 0)
                throw new CmisInvalidArgumentException("Invalid name: " + name);
            properties.TryGetValue("cmis:objectTypeId", out value);
            Session.CheckType(value as string, baseTypeId);
            var sidecar = new XElement("object", new XAttribute("type", value), new XAttribute("createdBy", Session.Repository.User), new XAttribute("created", DateTime.Now));
            foreach (var property in properties.Where(p => p.Key != "cmis:name" && p.Key != "cmis:objectTypeId"))
                Session.SetProperty(sidecar, property.Key, property.Value);
            if (Directory.Exists(Path.Combine(Local, name)) || File.Exists(Path.Combine(Local, name)))
                throw new CmisContentAlreadyExistsException("Object already exists: " + name);
            return sidecar;
        }
    }

    internal class Folder : CmisObject, IFolder
    {
        internal Folder(Session session, string objectPath) : base(session, objectPath, ".cmis.xml")
        {
        }

        public override IObjectType BaseType { get { return new FolderType(); } }
        public string Path { get { return ObjectPath; } }
        bool IsEmpty { get { return !Directory.EnumerateFileSystemEntries(Local).Any(e => System.IO.Path.GetFileName(e) != ".cmis.xml"); } }

        public IAllowableActions AllowableActions
        {
            get
            {
                var actions = new HashSet<string> { "canGetProperties", "canUpdateProperties", "canGetChildren", "canGetFolderTree", "canCreateDocument", "canCreateFolder" };
                if (ObjectPath != "/")
                {
                    actions.Add("canGetFolderParent");
                    actions.Add("canDeleteTree");
                    if (IsEmpty)
                        actions.Add("canDeleteObject");
                }
                return new AllowableActions { Actions = actions };
            }
        }

        public IList<ITree<IFileableCmisObject>> GetFolderTree(int depth)
        {
            // This stub throws for any depth other than 1, unlike DotCMIS, which passes the depth
            // to the server, where larger depths and -1 for the whole tree are also valid.
            if (depth != 1)
                throw new CmisInvalidArgumentException("Only a folder tree of depth 1 is served");
            return Directory.GetDirectories(Local).Select(d => System.IO.Path.GetFileName(d)).Where(n => !n.StartsWith(".")).OrderBy(n => n, StringComparer.Ordinal)
                .Select(n => (ITree<IFileableCmisObject>)new Tree<IFileableCmisObject> { Item = new Folder(Session, ObjectPath.TrimEnd('/') + "/" + n) }).ToList();
        }

        public IFolder CreateFolder(IDictionary<string, object> properties)
        {
            string name;
            XElement sidecar = NewSidecar(properties, "cmis:folder", out name);
            sidecar.Save(System.IO.Path.Combine(Directory.CreateDirectory(System.IO.Path.Combine(Local, name)).FullName, ".cmis.xml"));
            return new Folder(Session, ObjectPath.TrimEnd('/') + "/" + name);
        }

        public IDocument CreateDocument(IDictionary<string, object> properties, IContentStream contentStream, VersioningState? versioningState)
        {
            string name;
            XElement sidecar = NewSidecar(properties, "cmis:document", out name);
            VersioningState state = versioningState ?? VersioningState.Major;
            sidecar.Add(new XAttribute("versionable", state != VersioningState.None));
            if (state == VersioningState.CheckedOut)
                sidecar.Add(new XAttribute("checkedOutBy", Session.Repository.User));
            else if (state != VersioningState.None)
                Document.AddVersion(sidecar, state == VersioningState.Major ? "1.0" : "0.1", Session.Repository.User, "");
            if (contentStream != null)
            {
                sidecar.Add(new XAttribute("mimeType", contentStream.MimeType ?? "application/octet-stream"));
                using (FileStream file = File.Create(System.IO.Path.Combine(Local, name)))
                    contentStream.Stream.CopyTo(file);
            }
            else
                File.Create(System.IO.Path.Combine(Local, name)).Dispose();
            sidecar.Save(System.IO.Path.Combine(Local, "." + name + ".cmis.xml"));
            return new Document(Session, ObjectPath.TrimEnd('/') + "/" + name, false);
        }

        public override void Delete(bool allVersions)
        {
            if (ObjectPath == "/" || !IsEmpty)
                throw new CmisConstraintException("Folder is the root or not empty: " + ObjectPath);
            Directory.Delete(Local, true);
        }
    }

    internal class Document : CmisObject, IDocument
    {
        readonly bool workingCopy;

        internal Document(Session session, string objectPath, bool workingCopy) : base(session, objectPath, "." + System.IO.Path.GetFileName(objectPath) + ".cmis.xml")
        {
            this.workingCopy = workingCopy;
        }

        public override string Id { get { return workingCopy ? ObjectPath + ";pwc" : ObjectPath; } }
        public override IObjectType BaseType { get { return new DocumentType(); } }
        public string VersionLabel { get { return (string)Sidecar.Attribute("label"); } }
        internal string CheckedOutBy { get { return (string)Sidecar.Attribute("checkedOutBy"); } }
        string VersionFile(string label) { return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Local), "." + Name + "." + label); }

        internal static void AddVersion(XElement sidecar, string label, string user, string comment)
        {
            sidecar.SetAttributeValue("label", label);
            sidecar.Add(new XElement("version", new XAttribute("label", label), new XAttribute("by", user), new XAttribute("date", DateTime.Now), new XAttribute("comment", comment ?? "")));
        }

        public IObjectId CheckOut()
        {
            if ((bool?)Sidecar.Attribute("versionable") == false)
                throw new CmisConstraintException("Document is not versionable: " + ObjectPath);
            if (CheckedOutBy != null)
                throw new CmisConstraintException("Document is checked out already: " + ObjectPath);
            Sidecar.SetAttributeValue("checkedOutBy", Session.Repository.User);
            Save();
            return new ObjectId(ObjectPath + ";pwc");
        }

        public IObjectId CheckIn(bool major, IDictionary<string, object> properties, IContentStream contentStream, string checkinComment)
        {
            if (!workingCopy || CheckedOutBy == null)
                throw new CmisConstraintException("Not a working copy: " + Id);
            object type;
            if (properties.TryGetValue("cmis:objectTypeId", out type) && (string)type != (string)Sidecar.Attribute("type"))
                throw new CmisConstraintException("The type of a document cannot change: " + type);
            foreach (var property in properties.Where(p => p.Key != "cmis:objectTypeId"))
                Session.SetProperty(Sidecar, property.Key, property.Value);

            string label = VersionLabel;
            if (label != null)
                File.Copy(Local, VersionFile(label), true);
            if (contentStream != null)
            {
                using (FileStream file = File.Create(Local))
                    contentStream.Stream.CopyTo(file);
                Sidecar.SetAttributeValue("mimeType", contentStream.MimeType);
            }
            string[] parts = (label ?? "0.0").Split('.');
            int majorNumber = int.Parse(parts[0]), minorNumber = int.Parse(parts[1]);
            AddVersion(Sidecar, major ? (majorNumber + 1) + ".0" : majorNumber + "." + (minorNumber + 1), Session.Repository.User, checkinComment);
            Sidecar.SetAttributeValue("checkedOutBy", null);
            Save();
            return new ObjectId(ObjectPath);
        }

        public void CancelCheckOut()
        {
            if (!workingCopy || CheckedOutBy == null)
                throw new CmisConstraintException("Not a working copy: " + Id);
            Sidecar.SetAttributeValue("checkedOutBy", null);
            Save();
        }

        public override void Delete(bool allVersions)
        {
            XElement[] versions = Sidecar.Elements("version").ToArray();
            if (!allVersions && versions.Length > 1)
            {
                string previous = (string)versions[versions.Length - 2].Attribute("label");
                File.Copy(VersionFile(previous), Local, true);
                File.Delete(VersionFile(previous));
                versions.Last().Remove();
                Sidecar.SetAttributeValue("label", previous);
                Save();
                return;
            }
            foreach (XElement version in versions)
                File.Delete(VersionFile((string)version.Attribute("label")));
            File.Delete(SidecarPath);
            File.Delete(Local);
        }
    }
}
