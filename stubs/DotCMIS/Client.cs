// Stand-in for DotCMIS (not served): the client interfaces that callers program against.
using System;
using System.Collections.Generic;
using DotCMIS.Binding;
using DotCMIS.Data;
using DotCMIS.Enums;

namespace DotCMIS.Client
{
    public interface IObjectId
    {
        string Id { get; }
    }

    public interface IObjectType
    {
        string Id { get; }
    }

    public interface IRepository : IRepositoryInfo
    {
        ISession CreateSession();
    }

    public interface ISession
    {
        IRepositoryInfo RepositoryInfo { get; }
        ICmisBinding Binding { get; }
        IFolder GetRootFolder();
        ICmisObject GetObjectByPath(string path);
        ICmisObject GetObject(IObjectId objectId);
    }

    public interface ICmisObject : IObjectId
    {
        string Name { get; }
        IObjectType BaseType { get; }
        string CreatedBy { get; }
        DateTime? CreationDate { get; }
        ICmisObject UpdateProperties(IDictionary<string, object> properties);
        void Delete(bool allVersions);
    }

    public interface IFileableCmisObject : ICmisObject
    {
    }

    /// <summary>
    /// Unlike DotCMIS, whose ITree also has Children, this tree holds only its item.
    /// </summary>
    public interface ITree<T>
    {
        T Item { get; }
    }

    public interface IFolder : IFileableCmisObject
    {
        string Path { get; }
        IAllowableActions AllowableActions { get; }
        IList<ITree<IFileableCmisObject>> GetFolderTree(int depth);
        IFolder CreateFolder(IDictionary<string, object> properties);
        IDocument CreateDocument(IDictionary<string, object> properties, IContentStream contentStream, VersioningState? versioningState);
    }

    public interface IDocument : IFileableCmisObject
    {
        string VersionLabel { get; }
        IObjectId CheckOut();
        IObjectId CheckIn(bool major, IDictionary<string, object> properties, IContentStream contentStream, string checkinComment);
        void CancelCheckOut();
    }
}

namespace DotCMIS.Binding
{
    public interface ICmisBinding
    {
        IObjectService GetObjectService();
    }

    public interface IObjectService
    {
        void UpdateProperties(string repositoryId, ref string objectId, ref string changeToken, IProperties properties, IExtensionsData extension);
    }
}
