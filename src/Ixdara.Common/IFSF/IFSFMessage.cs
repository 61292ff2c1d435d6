using System;
using System.Collections.Generic;
using System.Xml;

namespace Ixdara.Common.IFSF
{
    #region Class IFSFMessage
    /// <summary>
    /// Base of the IFSF XML messages: the document and the attributes of its root element.
    /// </summary>
    public abstract class IFSFMessage
    {
        /// <summary>The XML document of the message.</summary>
        protected XmlDocument doc_ = new XmlDocument();

        /// <summary>
        /// doc_ stays empty until a subclass loads it or appends a root. Every accessor needs
        /// DocumentElement.
        /// </summary>
        protected IFSFMessage() { }

        /// <summary>
        /// Reads the message from its XML text.
        /// </summary>
        protected IFSFMessage(string xmlText)
        {
            doc_.LoadXml(xmlText);
        }

        protected IFSFMessage(XmlDocument document)
        {
            // The document passed in is adopted, not copied, so later changes here show in the
            // caller's document too.
            doc_ = document;
        }

        public string RequestType
        {
            get { return GetAttribute("RequestType"); }
        }

        public string WorkstationID
        {
            get { return GetAttribute("WorkstationID"); }
        }

        public string RequestID
        {
            get { return GetAttribute("RequestID"); }
        }

        public string SequenceID
        {
            get { return GetAttribute("SequenceID"); }
        }

        /// <summary>
        /// Gets the private data of the message: each attribute of an element under PrivateData,
        /// keyed "element attribute", or the text of an element without attributes, keyed by its name.
        /// </summary>
        public Dictionary<string, string> PrivateData
        {
            get
            {
                Dictionary<string, string> data = new Dictionary<string, string>();
                XmlElement privateData = doc_.DocumentElement["PrivateData"];
                if (privateData != null)
                {
                    // Every child of PrivateData must be an element, because the foreach casts
                    // each node to XmlElement.
                    foreach (XmlElement item in privateData.ChildNodes)
                    {
                        if (item.Attributes.Count == 0)
                        {
                            // Element text is used only when there are no attributes. With <A
                            // B="1"/><C>2</C> the keys are "A B"=1 and "C"=2. A repeated key keeps
                            // the last value.
                            data[item.Name] = item.InnerText;
                        }
                        foreach (XmlAttribute attribute in item.Attributes)
                        {
                            data[item.Name + " " + attribute.Name] = attribute.Value;
                        }
                    }
                }
                return data;
            }
        }

        /// <summary>
        /// Adds an item to the private data, the inverse of PrivateData.
        /// </summary>
        protected void AddPrivateData(string name, string value)
        {
            XmlElement privateData = doc_.DocumentElement["PrivateData"];
            if (privateData == null)
            {
                privateData = doc_.CreateElement("PrivateData");
                doc_.DocumentElement.AppendChild(privateData);
            }
            // The name splits at the first space. "A B" becomes element A with attribute B, and
            // "A" becomes element A with text.
            string[] parts = name.Split(new char[] { ' ' }, 2);
            XmlElement item = doc_.CreateElement(parts[0]);
            if (parts.Length == 2)
            {
                item.SetAttribute(parts[1], value);
            }
            else
            {
                item.InnerText = value;
            }
            // Each call appends a new element, even when one with that name already exists.
            privateData.AppendChild(item);
        }

        /// <summary>
        /// Gets the XML text of the message.
        /// </summary>
        public string ToXml()
        {
            return doc_.OuterXml;
        }

        /// <summary>
        /// Gets an attribute of the root element, or null when it is absent.
        /// </summary>
        protected string GetAttribute(string name)
        {
            XmlAttribute attribute = doc_.DocumentElement.Attributes[name];
            return attribute == null ? null : attribute.Value;
        }
    }
    #endregion

    #region Class IFSFRequest
    /// <summary>
    /// Base of the IFSF requests.
    /// </summary>
    public abstract class IFSFRequest : IFSFMessage
    {
        protected IFSFRequest() { }

        protected IFSFRequest(string xmlText) : base(xmlText) { }

        protected IFSFRequest(XmlDocument document) : base(document) { }

        /// <summary>
        /// Generates the response to this request.
        /// </summary>
        public abstract IFSFResponse GenerateResponse(string overallResult);
    }
    #endregion

    #region Class IFSFResponse
    /// <summary>
    /// Base of the IFSF responses.
    /// </summary>
    public abstract class IFSFResponse : IFSFMessage
    {
        protected IFSFResponse(string xmlText) : base(xmlText) { }

        protected IFSFResponse(XmlDocument document) : base(document) { }

        /// <summary>
        /// Builds a messageType response to the request, copying its identifying attributes.
        /// </summary>
        protected IFSFResponse(string messageType, IFSFRequest request, string overallResult)
        {
            XmlElement root = doc_.CreateElement(messageType);
            root.SetAttribute("RequestType", request.RequestType);
            root.SetAttribute("WorkstationID", request.WorkstationID);
            root.SetAttribute("RequestID", request.RequestID);
            if (request.SequenceID != null)
            {
                root.SetAttribute("SequenceID", request.SequenceID);
            }
            root.SetAttribute("OverallResult", overallResult);
            // The root is appended last, after all its attributes are set. This constructor starts
            // from the empty document of the field initializer.
            doc_.AppendChild(root);
        }

        public string OverallResult
        {
            get { return GetAttribute("OverallResult"); }
        }

        /// <summary>
        /// Gets the name of the message, its root element.
        /// </summary>
        public string MessageType
        {
            get { return doc_.DocumentElement.Name; }
        }

        /// <summary>
        /// Checks that this response answers the request: the same RequestType, WorkstationID
        /// and RequestID, and SequenceID where the request has one.
        /// </summary>
        public virtual bool IsValidResponseTo(IFSFRequest request)
        {
            // Attributes compare by value, and a missing attribute (null) matches only another
            // missing one.
            return RequestType == request.RequestType &&
                WorkstationID == request.WorkstationID &&
                RequestID == request.RequestID &&
                (request.SequenceID == null || SequenceID == request.SequenceID);
        }
    }
    #endregion
}
