/*
 * Turns a fault kind from the nested Type enum into a SOAP client fault. Each AmWsException
 * constructor first builds two helpers and then calls the SoapException base. SoapExceptionActor
 * finds the throwing method by walking the stack. SoapExceptionDetail builds the detail XML, which
 * carries the kind's number and, when one is given, the inner exception's HRESULT. The message is
 * the kind's name, followed by a colon and the caller's text when one is given.
 */
using System;
using System.Xml;
using System.Diagnostics;
using System.Web.Services.Protocols;

namespace Mimerex.AssetWebService
{
    #region Subtypes
    internal class SoapExceptionActor
    {
        public SoapExceptionActor()
        {
            System.Diagnostics.StackTrace st = new StackTrace();
            string actor = "";
            // Frames run from the innermost outward, so this constructor and the AmWsException
            // constructor come first and are skipped by their .ctor name. The first other frame is
            // the method that ran the new, e.g. Mimerex.AssetWebService.Computer.FindByName. A
            // caller that is itself a constructor is skipped as well, and if every frame is a
            // constructor the actor stays empty.
            foreach (StackFrame sf in st.GetFrames())
            {
                if (sf.GetMethod().Name != ".ctor")
                {
                    actor = string.Format("{0}.{1}", sf.GetMethod().DeclaringType.ToString(), sf.GetMethod().Name);
                    break;
                }
            }
            Actor = actor;
        }

        public string Actor { get; }
    }

    internal class SoapExceptionDetail
    {
        public SoapExceptionDetail(AmWsException.Type type, Exception inner)
        {
            XmlDocument doc = new XmlDocument();
            DetailXmlNode = doc.CreateNode(XmlNodeType.Element, SoapException.DetailElementName.Name, SoapException.DetailElementName.Namespace);

            XmlElement XmlExceptionEl = doc.CreateElement("exception");
            DetailXmlNode.AppendChild(XmlExceptionEl);

            XmlElement XmlTypeEl = doc.CreateElement("type");
            // The enum's integer goes into the detail, not its name, e.g. ComputerNotFound is
            // written as 10.
            XmlTypeEl.InnerText = string.Format("{0}", (int)type);
            XmlExceptionEl.AppendChild(XmlTypeEl);
            if (inner != null)
            {
                XmlElement XmlHrEl = doc.CreateElement("hresult");
                XmlHrEl.InnerText = string.Format("{0}", inner.HResult);
                XmlExceptionEl.AppendChild(XmlHrEl);
            }
        }

        public XmlNode DetailXmlNode { get; }
    }
    #endregion

    #region AmWsException
    public class AmWsException : SoapException
    {
        /// <summary>
        /// All four constructors report a client fault code and set ExceptionType; a given inner
        /// exception reaches both the base and the detail.
        /// </summary>
        public AmWsException(Type type) : base(type.ToString(), SoapException.ClientFaultCode, new SoapExceptionActor().Actor, new SoapExceptionDetail(type, null).DetailXmlNode)
        {
            ExceptionType = type;
        }

        public AmWsException(Type type, Exception inner) : base(type.ToString(), SoapException.ClientFaultCode, new SoapExceptionActor().Actor, new SoapExceptionDetail(type, inner).DetailXmlNode, inner)
        {
            ExceptionType = type;
        }

        public AmWsException(Type type, string message) : base(string.Format("{0}: {1}", type, message), SoapException.ClientFaultCode, new SoapExceptionActor().Actor, new SoapExceptionDetail(type, null).DetailXmlNode)
        {
            ExceptionType = type;
        }

        public AmWsException(Type type, string message, Exception inner) : base(string.Format("{0}: {1}", type, message), SoapException.ClientFaultCode, new SoapExceptionActor().Actor, new SoapExceptionDetail(type, inner).DetailXmlNode, inner)
        {
            ExceptionType = type;
        }

        public Type ExceptionType { get; }

        /// <summary>
        /// Detail codes are the members' positions counted from Unknown = 0, so inserting or
        /// reordering members changes the numbers clients receive.
        /// </summary>
        public enum Type
        {
            Unknown,
            SqlExecution,
            AuthenticationFailed,
            InsufficentPermissionToLogIn,
            InvalidExpiredRefreshToken,
            InvalidExpiredAccessToken,
            InvalidAADToken,
            InvalidAADConfiguration,
            ConsoleConnectionIsDisabled,
            GetDataAsyncCanceled,
            ComputerNotFound,
            MoreComputersFound,
            ComputerHidden,
            ComputerDiscarded,
            ComputerNotCreated,
            NoPendingDetection,
            InvalidSession,
            ApiOperation
        }
    }
    #endregion
}
