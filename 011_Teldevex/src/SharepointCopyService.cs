/*
 * Wraps the single CopyIntoItems operation and declares the types it sends and receives, all in
 * the namespace Ns, so XmlSerializer reads and writes them as elements of that namespace. The
 * properties of FieldInformation and CopyResult travel as XML attributes. The request carries the
 * source URL, the destination URLs, the field values and the file bytes as base64. The uint result
 * comes back as the method's value, and one CopyResult per destination comes back through the out
 * array.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Teldevex.SharepointCopyService
{
    /// <summary>
    /// Client proxy of SharePoint's Copy web service (_vti_bin/copy.asmx), SOAP 1.1 document
    /// literal.
    /// </summary>
    [WebServiceBinding(Name = "CopySoap", Namespace = Copy.Ns)]
    public class Copy : SoapHttpClientProtocol
    {
        internal const string Ns = "http://schemas.microsoft.com/sharepoint/soap/";

        [SoapDocumentMethod(Ns + "CopyIntoItems", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("CopyIntoItemsResult")]
        public uint CopyIntoItems(string SourceUrl, string[] DestinationUrls, FieldInformation[] Fields, [XmlElement(DataType = "base64Binary")] byte[] Stream, out CopyResult[] Results)
        {
            // Invoke returns the CopyIntoItemsResult value at index 0 and the out Results at index
            // 1, following the parameter order of the response.
            object[] results = Invoke("CopyIntoItems", new object[] { SourceUrl, DestinationUrls, Fields, Stream });
            Results = (CopyResult[])results[1];
            return (uint)results[0];
        }
    }

    [XmlType(Namespace = Copy.Ns)]
    public class FieldInformation
    {
        [XmlAttribute]
        public FieldType Type { get; set; }

        [XmlAttribute]
        public string DisplayName { get; set; }

        [XmlAttribute]
        public string InternalName { get; set; }

        [XmlAttribute]
        public string Value { get; set; }
    }

    [XmlType(Namespace = Copy.Ns)]
    public enum FieldType
    {
        Integer,
        Text,
        Note,
        DateTime,
        Choice,
        Lookup,
        Boolean,
        Number,
        Currency,
        Computed,
        MultiChoice,
        File,
        User
    }

    [XmlType(Namespace = Copy.Ns)]
    public class CopyResult
    {
        [XmlAttribute]
        public CopyErrorCode ErrorCode { get; set; }

        [XmlAttribute]
        public string ErrorMessage { get; set; }

        [XmlAttribute]
        public string DestinationUrl { get; set; }
    }

    /// <summary>
    /// Enum members are written and read by their names, so renaming one changes the text on the
    /// wire. An ErrorCode in the response that names no member here makes deserialization throw.
    /// </summary>
    [XmlType(Namespace = Copy.Ns)]
    public enum CopyErrorCode
    {
        Success,
        DestinationInvalid,
        Unknown
    }
}
