/*
 * Each method sends one SOAP operation through SoapHttpClientProtocol.Invoke. The operation is
 * named by the string given to Invoke, and its SOAPAction is Ns plus that name. The arguments are
 * serialized in the order of the object array, as children of a wrapper element in Ns. Invoke
 * returns the result at index 0, followed by any out values. The XML parameters and results are
 * passed through as XmlNode, for the caller to build and read. No constructor sets Url, so it has
 * to be set on an instance before any call.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;

namespace Teldevex.ListsWebService
{
    /// <summary>
    /// Client proxy of SharePoint's Lists web service (_vti_bin/lists.asmx), SOAP 1.1 document
    /// literal.
    /// </summary>
    [WebServiceBinding(Name = "ListsSoap", Namespace = Lists.Ns)]
    public class Lists : SoapHttpClientProtocol
    {
        /// <summary>
        /// Shared by the binding and every method attribute below: changing it changes both the
        /// SOAPAction header values and the namespace of the request and response elements.
        /// </summary>
        internal const string Ns = "http://schemas.microsoft.com/sharepoint/soap/";

        [SoapDocumentMethod(Ns + "GetListCollection", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode GetListCollection()
        {
            return (XmlNode)Invoke("GetListCollection", new object[0])[0];
        }

        [SoapDocumentMethod(Ns + "GetList", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode GetList(string listName)
        {
            return (XmlNode)Invoke("GetList", new object[] { listName })[0];
        }

        [SoapDocumentMethod(Ns + "GetListContentTypes", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode GetListContentTypes(string listName, string contentTypeId)
        {
            return (XmlNode)Invoke("GetListContentTypes", new object[] { listName, contentTypeId })[0];
        }

        [SoapDocumentMethod(Ns + "GetListItems", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode GetListItems(string listName, string viewName, XmlNode query, XmlNode viewFields, string rowLimit, XmlNode queryOptions, string webID)
        {
            return (XmlNode)Invoke("GetListItems", new object[] { listName, viewName, query, viewFields, rowLimit, queryOptions, webID })[0];
        }

        [SoapDocumentMethod(Ns + "UpdateListItems", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode UpdateListItems(string listName, XmlNode updates)
        {
            return (XmlNode)Invoke("UpdateListItems", new object[] { listName, updates })[0];
        }

        [SoapDocumentMethod(Ns + "AddAttachment", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string AddAttachment(string listName, string listItemID, string fileName, [System.Xml.Serialization.XmlElement(DataType = "base64Binary")] byte[] attachment)
        {
            // The byte array is written as base64 text inside the attachment element, and the
            // reply is read back as a plain string rather than as XML.
            return (string)Invoke("AddAttachment", new object[] { listName, listItemID, fileName, attachment })[0];
        }
    }
}
