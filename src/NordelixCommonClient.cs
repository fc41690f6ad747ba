/*
 * Base for clients that work through a NordelixSession, plus helpers that turn failures into an
 * XML error block. The constructor stores the session and logs the version of the assembly holding
 * IOM's Item type, which subclasses read through Version. The AddSoapFaultResponse overloads build
 * <error><soapFault>…</soapFault></error>, one from a .NET exception and one from an IOM error
 * Item. Both usually append that block to a response string.
 */
using Aras.IOM;
using NordelixArasCommon;
using System;
using System.Reflection;
using System.Xml;

namespace ValriTor
{
  public abstract class NordelixCommonClient
  {      
    private readonly NordelixSession _Session;
    internal NordelixSession Session { get { return _Session; } }

    /// <summary>
    /// Read per instance, when the object is built, from the assembly that defines Item.
    /// </summary>
    private readonly Version _Version = Assembly.GetAssembly(typeof(Item)).GetName().Version;
    protected Version Version { get { return _Version; } }

    protected NordelixCommonClient(NordelixSession Session)
    {
      _Session = Session;

      // Session must not be null, or this Log call throws NullReferenceException.
      Session.Log("NordelixCommonClient.NordelixCommonClient -> _Version:" + _Version?.ToString());       
    }

    public static string AddSoapFaultResponse(Exception Response, string ResponseString)
    {
      // Defaults to including the inner exception as soapFaultDetail.
      return AddSoapFaultResponse(Response, ResponseString, /*AddInnerExceptionAsDetail=*/true);
    }

    public static string AddSoapFaultResponse(Exception Response, string ResponseString, bool AddInnerExceptionAsDetail, string MessageToOverride = null)
    {
      #region generate XML with SOAP exception

      XmlDocument newDoc = new XmlDocument();

      XmlElement nodeError = newDoc.CreateElement("error");
      newDoc.AppendChild(nodeError);

      XmlElement nodeSoapFault = newDoc.CreateElement("soapFault");
      nodeError.AppendChild(nodeSoapFault);

      XmlElement nodeSoapFaultCode = newDoc.CreateElement("soapFaultCode");
      // With an override the code element stays empty and the string element carries the override
      // instead of the exception message.
      if (string.IsNullOrEmpty(MessageToOverride))
        nodeSoapFaultCode.InnerText = Response.ToString();
      nodeSoapFault.AppendChild(nodeSoapFaultCode);

      XmlElement nodeSoapFaultString = newDoc.CreateElement("soapFaultString");
      if (string.IsNullOrEmpty(MessageToOverride))
        nodeSoapFaultString.InnerText = Response.Message;
      else
        nodeSoapFaultString.InnerText = MessageToOverride;
      nodeSoapFault.AppendChild(nodeSoapFaultString);

      // Response must be non-null in this method; only an existing inner exception adds
      // soapFaultDetail, holding its full ToString text.
      if (AddInnerExceptionAsDetail && Response.InnerException != null)
      {
        XmlElement nodeSoapFaultDetail = newDoc.CreateElement("soapFaultDetail");
        nodeSoapFaultDetail.InnerText = Response.InnerException.ToString();
        nodeSoapFault.AppendChild(nodeSoapFaultDetail);
      }
      #endregion
      // With an override only the error XML is returned and ResponseString is dropped. Otherwise
      // the XML follows ResponseString, so "<a/>" becomes "<a/><error>…</error>".
      if (string.IsNullOrEmpty(MessageToOverride))
        return ResponseString + newDoc.InnerXml;
      else
        return newDoc.InnerXml;
      
    }

    public static string AddSoapFaultResponse(Item Response, string ResponseString)
    {
      #region generate XML with SOAP exception

      XmlDocument newDoc = new XmlDocument();

      XmlElement nodeError = newDoc.CreateElement("error");
      newDoc.AppendChild(nodeError);

      XmlElement nodeSoapFault = newDoc.CreateElement("soapFault");
      nodeError.AppendChild(nodeSoapFault);

      // A null Item yields only a soapFaultString with a fixed message and no responseFromServer
      // element.
      if (Response == null)
      {
        XmlElement nodeSoapFaultString = newDoc.CreateElement("soapFaultString");
        nodeSoapFaultString.InnerText = "Response is NULL !";
        nodeSoapFault.AppendChild(nodeSoapFaultString);
      }
      else
      {
        XmlElement nodeSoapFaultCode = newDoc.CreateElement("soapFaultCode");
        nodeSoapFaultCode.InnerText = Response.getErrorCode();
        nodeSoapFault.AppendChild(nodeSoapFaultCode);

        XmlElement nodeSoapFaultString = newDoc.CreateElement("soapFaultString");
        nodeSoapFaultString.InnerText = Response.getErrorString();
        nodeSoapFault.AppendChild(nodeSoapFaultString);

        XmlElement nodeSoapFaultDetail = newDoc.CreateElement("soapFaultDetail");
        nodeSoapFaultDetail.InnerText = Response.getErrorDetail();
        nodeSoapFault.AppendChild(nodeSoapFaultDetail);

        XmlElement nodeSoapFaultResponse = newDoc.CreateElement("responseFromServer");

        XmlUtil xmlUtil = new XmlUtil();
        // Takes the element XmlUtil returns for the listed SOAP fault path in the server reply.
        // Its message attribute fills responseFromServer, which stays empty when no element is
        // found.
        XmlElement foundNode = xmlUtil.GetFirstChildXmlElementRecursive(Response.dom.DocumentElement, new System.Collections.Generic.List<string>() { "SOAP-ENV:Body", "detail", "af:exception", "af:innerException" }, "", "");
        if (foundNode != null)
        {
          nodeSoapFaultResponse.InnerText = foundNode.GetAttribute("message");
        }
        // responseFromServer sits directly under error, as a sibling of soapFault.
        nodeError.AppendChild(nodeSoapFaultResponse);
      }
      #endregion
      return ResponseString + newDoc.InnerXml;
    }
  }
}
