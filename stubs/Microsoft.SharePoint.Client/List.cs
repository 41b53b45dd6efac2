// Stand-in for the SharePoint client (CSOM; SharePoint is a host program): lists, folders, files and items (see
// ClientContext.cs for the site folder's layout).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    public enum BaseType
    {
        GenericList,
        DocumentLibrary,
        Unused,
        DiscussionBoard,
        Survey,
        Issue
    }

    public class List
    {
        internal readonly Web Web;
        readonly XElement xml;

        internal List(Web web, XElement list)
        {
            Web = web;
            xml = list;
        }

        public string Title { get { return (string)xml.Attribute("title"); } }
        public Guid Id { get { return (Guid)xml.Attribute("id"); } }
        public string Description { get { return (string)xml.Attribute("description") ?? ""; } }
        public bool Hidden { get { return (bool?)xml.Attribute("hidden") ?? false; } }
        public bool EnableFolderCreation { get { return (bool?)xml.Attribute("enablefoldercreation") ?? false; } }
        public string ImageUrl { get { return (string)xml.Attribute("imageurl") ?? ""; } }
        public BaseType BaseType { get { return (BaseType)Enum.Parse(typeof(BaseType), (string)xml.Attribute("basetype")); } }
        public int ItemCount { get { return Directory.Exists(ItemsFolder) ? Directory.GetFiles(ItemsFolder, "*.xml").Length : 0; } }
        public FieldCollection Fields { get { return new FieldCollection(xml); } }
        public ContentTypeCollection ContentTypes { get { return new ContentTypeCollection(xml); } }

        /// <summary>
        /// Reading the root folder creates the list's folder if it is missing, where SharePoint
        /// only reads the existing one.
        /// </summary>
        public Folder RootFolder
        {
            get { return new Folder(this, Directory.CreateDirectory(Path.Combine(Web.Context.Folder, (string)xml.Attribute("url"))).FullName); }
        }

        internal string ItemsFolder { get { return Path.Combine(RootFolder.ServerRelativeUrl, ".items"); } }

        public ListItem GetItemById(int id)
        {
            string item = Path.Combine(ItemsFolder, id + ".xml");
            // A missing item throws InvalidOperationException here at once; SharePoint reports it
            // as a ServerException when the query runs.
            if (!System.IO.File.Exists(item))
                throw new InvalidOperationException("Item does not exist: " + id);
            return new ListItem(this, XElement.Load(item));
        }

        /// <summary>
        /// The creation information is ignored, so the item always goes straight into the list,
        /// unlike SharePoint, which can place it in a folder; its ID stays 0 until Update saves it.
        /// </summary>
        public ListItem AddItem(ListItemCreationInformation parameters)
        {
            return new ListItem(this, null);
        }

        // The item of a file in this list; a new file gets a new item.
        internal ListItem ItemOf(string file)
        {
            XElement item = Directory.Exists(ItemsFolder)
                ? Directory.GetFiles(ItemsFolder, "*.xml").Select(XElement.Load).FirstOrDefault(i => (string)i.Attribute("file") == file)
                : null;
            if (item != null)
                return new ListItem(this, item);
            var created = new ListItem(this, new XElement("item", new XAttribute("file", file)));
            created.Update();
            return created;
        }
    }

    public class FieldCollection : ClientObjectCollection<Field>
    {
        internal FieldCollection(XElement list) : base(() => list.Elements("field").Select(f => new Field(f)))
        {
        }
    }

    public class Field
    {
        readonly XElement xml;

        internal Field(XElement field)
        {
            xml = field;
        }

        public Guid Id { get { return (Guid)xml.Attribute("id"); } }
        public string InternalName { get { return (string)xml.Attribute("name"); } }
        public string StaticName { get { return (string)xml.Attribute("staticname") ?? InternalName; } }
        public string Title { get { return (string)xml.Attribute("title") ?? InternalName; } }
        public string TypeAsString { get { return (string)xml.Attribute("type"); } }
        public bool ReadOnlyField { get { return (bool?)xml.Attribute("readonly") ?? false; } }
        public bool Required { get { return (bool?)xml.Attribute("required") ?? false; } }
        public bool EnforceUniqueValues { get { return (bool?)xml.Attribute("unique") ?? false; } }
    }

    public class Folder
    {
        internal readonly List List;

        internal Folder(List list, string serverRelativeUrl)
        {
            List = list;
            ServerRelativeUrl = serverRelativeUrl;
        }

        public string ServerRelativeUrl { get; private set; }
        public FolderCollection Folders { get { return new FolderCollection(this); } }
        public FileCollection Files { get { return new FileCollection(this); } }
    }

    public class FolderCollection
    {
        readonly Folder parent;

        internal FolderCollection(Folder parent)
        {
            this.parent = parent;
        }

        // An existing folder is returned as it is.
        public Folder Add(string url)
        {
            // No list item is made for the new folder, unlike SharePoint, where every folder in a
            // list has one.
            return new Folder(parent.List, Directory.CreateDirectory(Path.Combine(parent.ServerRelativeUrl, url)).FullName);
        }
    }

    public class FileCreationInformation
    {
        public Stream ContentStream { get; set; }
        public bool Overwrite { get; set; }
        public string Url { get; set; }
    }

    public class FileCollection
    {
        readonly Folder folder;

        internal FileCollection(Folder folder)
        {
            this.folder = folder;
        }

        public File Add(FileCreationInformation parameters)
        {
            string path = Path.Combine(folder.ServerRelativeUrl, parameters.Url);
            if (System.IO.File.Exists(path) && !parameters.Overwrite)
                throw new InvalidOperationException("A file with the name " + parameters.Url + " already exists.");
            using (FileStream file = System.IO.File.Create(path))
                parameters.ContentStream.CopyTo(file);
            folder.List.ItemOf(path);
            return new File(folder.List.Web, path);
        }
    }

    public class File
    {
        static readonly Dictionary<Guid, MemoryStream> uploads = new Dictionary<Guid, MemoryStream>();
        readonly Web web;
        readonly string path;

        internal File(Web web, string serverRelativeUrl)
        {
            this.web = web;
            path = serverRelativeUrl;
        }

        public bool Exists { get { return System.IO.File.Exists(path); } }

        public ListItem ListItemAllFields
        {
            get
            {
                List list = web.Lists.FirstOrDefault(l => path.StartsWith(l.RootFolder.ServerRelativeUrl + "/"));
                if (list == null || !Exists)
                    throw new InvalidOperationException("File not found in a list: " + path);
                return list.ItemOf(path);
            }
        }

        // The file was stored when it was added.
        public void Update()
        {
        }

        public ClientResult<long> StartUpload(Guid uploadId, Stream stream)
        {
            uploads.Add(uploadId, new MemoryStream());
            return ContinueUpload(uploadId, 0, stream);
        }

        public ClientResult<long> ContinueUpload(Guid uploadId, long fileOffset, Stream stream)
        {
            MemoryStream upload;
            if (!uploads.TryGetValue(uploadId, out upload) || upload.Length != fileOffset)
                throw new InvalidOperationException("No upload " + uploadId + " at offset " + fileOffset);
            stream.CopyTo(upload);
            return new ClientResult<long> { Value = upload.Length };
        }

        public File FinishUpload(Guid uploadId, long fileOffset, Stream stream)
        {
            ContinueUpload(uploadId, fileOffset, stream);
            System.IO.File.WriteAllBytes(path, uploads[uploadId].ToArray());
            uploads.Remove(uploadId);
            return this;
        }
    }

    public class ListItemCreationInformation
    {
    }

    public class ListItem
    {
        readonly List list;
        readonly XElement xml;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal ListItem(List list, XElement item)
        {
            this.list = list;
            xml = item ?? new XElement("item");
        }

        public int Id { get { return (int?)xml.Attribute("id") ?? 0; } }
        public AttachmentCollection AttachmentFiles { get { return new AttachmentCollection(this); } }
        internal string AttachmentsFolder { get { return Path.Combine(list.ItemsFolder, Id.ToString()); } }

        /// <summary>
        /// Values can only be set here and are held until Update; SharePoint's indexer also reads a
        /// field back.
        /// </summary>
        public object this[string fieldName]
        {
            set { values[fieldName] = value; }
        }

        // Saves the values set since the last update; a new item gets the next ID, the list's first content type and
        // the signed-in user as its editor.
        public void Update()
        {
            XElement site = list.Web.Context.SiteXml;
            var stored = new Dictionary<string, string>();
            foreach (var value in values)
            {
                if (!list.Fields.Any(f => f.InternalName == value.Key))
                    throw new InvalidOperationException("Column '" + value.Key + "' does not exist. It may have been deleted by another user.");
                var user = value.Value as FieldUserValue;
                if (user != null && !site.Elements("user").Any(u => (int)u.Attribute("id") == user.LookupId))
                    throw new InvalidOperationException("The user " + user.LookupId + " does not exist.");
                if (value.Key == "ContentTypeId" && !list.ContentTypes.Concat(list.Web.ContentTypes).Any(c => c.Id == (string)value.Value))
                    throw new InvalidOperationException("Invalid content type id: " + value.Value);
                stored[value.Key] = user != null ? user.LookupId.ToString()
                    : value.Value is DateTime ? ((DateTime)value.Value).ToString("o") : Convert.ToString(value.Value, CultureInfo.InvariantCulture);
            }

            if (Id == 0)
            {
                Directory.CreateDirectory(list.ItemsFolder);
                // The ID is one past the highest item file: with 1.xml and 3.xml the new item gets
                // 4, and deleting 3.xml would hand out 3 again, which SharePoint never does.
                int id = Directory.GetFiles(list.ItemsFolder, "*.xml").Select(f => int.Parse(Path.GetFileNameWithoutExtension(f))).DefaultIfEmpty(0).Max() + 1;
                xml.SetAttributeValue("id", id);
                // The editor is set automatically only on a new item; SharePoint also sets it,
                // with the modified time, on every later update.
                xml.Add(new XElement("field", new XAttribute("name", "ContentTypeId"), list.ContentTypes.Select(c => c.Id).FirstOrDefault()),
                    new XElement("field", new XAttribute("name", "Editor"), (int)list.Web.Context.CurrentUser().Attribute("id")));
            }
            foreach (var value in stored)
            {
                xml.Elements("field").Where(f => (string)f.Attribute("name") == value.Key).Remove();
                xml.Add(new XElement("field", new XAttribute("name", value.Key), value.Value));
            }
            xml.Save(Path.Combine(list.ItemsFolder, Id + ".xml"));
            values.Clear();
        }
    }

    public class AttachmentCreationInformation
    {
        public Stream ContentStream { get; set; }
        public string FileName { get; set; }
    }

    /// <summary>
    /// Carries nothing, where SharePoint's Attachment gives its file name and server-relative URL.
    /// </summary>
    public class Attachment
    {
    }

    public class AttachmentCollection
    {
        readonly ListItem item;

        internal AttachmentCollection(ListItem item)
        {
            this.item = item;
        }

        public Attachment Add(AttachmentCreationInformation attachmentCreationInfo)
        {
            if (item.Id == 0)
                throw new InvalidOperationException("The item must be saved before an attachment is added.");
            string path = Path.Combine(Directory.CreateDirectory(item.AttachmentsFolder).FullName, attachmentCreationInfo.FileName);
            if (System.IO.File.Exists(path))
                throw new InvalidOperationException("An attachment named " + attachmentCreationInfo.FileName + " exists already.");
            using (FileStream file = System.IO.File.Create(path))
                attachmentCreationInfo.ContentStream.CopyTo(file);
            return new Attachment();
        }
    }
}
