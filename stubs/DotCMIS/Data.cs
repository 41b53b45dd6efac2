// Stand-in for DotCMIS (not served): the data types that the client and its callers exchange.
using System.Collections.Generic;
using System.IO;
using DotCMIS.Data.Extensions;

namespace DotCMIS.Data
{
    public interface IExtensionsData
    {
        IList<ICmisExtensionElement> Extensions { get; set; }
    }

    public interface IProperties : IExtensionsData
    {
    }

    public interface IAllowableActions : IExtensionsData
    {
        HashSet<string> Actions { get; }
    }

    public interface IContentStream
    {
        string FileName { get; set; }
        string MimeType { get; set; }
        long? Length { get; set; }
        Stream Stream { get; set; }
    }

    public interface IRepositoryInfo
    {
        string Id { get; }
        string Name { get; }
        string VendorName { get; }
        string ProductName { get; }
        string ProductVersion { get; }
    }
}

namespace DotCMIS.Data.Impl
{
    public class ExtensionsData : IExtensionsData
    {
        public IList<ICmisExtensionElement> Extensions { get; set; }
    }

    public class Properties : ExtensionsData, IProperties
    {
    }

    public class AllowableActions : ExtensionsData, IAllowableActions
    {
        public HashSet<string> Actions { get; set; }
    }

    public class ContentStream : IContentStream
    {
        public string FileName { get; set; }
        public string MimeType { get; set; }
        public long? Length { get; set; }
        public Stream Stream { get; set; }
    }

    public class RepositoryInfo : IRepositoryInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string VendorName { get; set; }
        public string ProductName { get; set; }
        public string ProductVersion { get; set; }
    }
}

namespace DotCMIS.Data.Extensions
{
    public interface ICmisExtensionElement
    {
        string Name { get; }
        string Namespace { get; }
        string Value { get; }
        IDictionary<string, string> Attributes { get; }
        IList<ICmisExtensionElement> Children { get; }
    }

    public class CmisExtensionElement : ICmisExtensionElement
    {
        public string Name { get; set; }
        public string Namespace { get; set; }
        public string Value { get; set; }
        public IDictionary<string, string> Attributes { get; set; }
        public IList<ICmisExtensionElement> Children { get; set; }
    }
}
