/*
 * Wraps IFSF DeviceRequest and DeviceResponse XML messages in typed classes that read and edit an
 * inherited XmlDocument, doc_, in place. Incoming messages go through the static Parse methods,
 * which pick a subclass from the root RequestType attribute and, for Output, from the first Output
 * child's OutDeviceTarget. Outgoing messages are built by a constructor that creates the root
 * element; later constructors and setters then append child elements such as Output, Input, Event
 * or File. Responses are built from their request and copy its content: one Output per output
 * command, or an Input carrying the entered value. OutputCommand, InputCommand and BlockInfo
 * convert between plain values and the child elements.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Collections.Specialized;
using GardaZo.POD;
using GardaZo.POD.Encoders;
using System.Collections.Generic;
using System.Text;

namespace Ixdara.Common.IFSF
{
    #region Class IFSFDeviceRequest
    /// <summary>
    /// Class encapsulating IFSF DeviceRequest.
    /// </summary>
    public class IFSFDeviceRequest : IFSFRequest
    {

        /// <summary>
        /// Loads no DeviceRequest root here, unlike the four-argument constructor below.
        /// </summary>
        public IFSFDeviceRequest()
        { }

        /// <summary>
        /// Constructs a new IFSF DeviceRequest.
        /// </summary>
        /// <param name="requestType">The IFSF request type code (e.g. "Input")</param>
        /// <param name="workstationID">The workstation ID of the POS completing this request.</param>
        /// <param name="requestID">The unique ID for this request on the POS, as specified in the IFSF spec.</param>
        /// <param name="sequenceID">the unique sequence number for this request, as specified in the IFSF spec.</param>
        public IFSFDeviceRequest(string requestType, string workstationID, string requestID, string sequenceID)
        {
            // The arguments go into the markup unescaped inside single-quoted attributes, so a
            // value holding a single quote or '<' makes LoadXml throw an XmlException.
            string text = String.Format("<DeviceRequest RequestType='{0}' WorkstationID='{1}' RequestID='{2}' SequenceID='{3}' />", requestType, workstationID, requestID, sequenceID);
            doc_.LoadXml(text);
        }

        public IFSFDeviceRequest(String xmlText) : base(xmlText) { }

        public IFSFDeviceRequest(XmlDocument document) : base(document) { }

        /// <summary>
        /// Sets up an IFSFDeviceRequest from an XmlDocument.  The document contains
        /// the parsed representation of an IFSF DeviceRequest message.
        /// </summary>
        /// <param name="message"></param>
        public static IFSFDeviceRequest Parse(XmlDocument message)
        {
            IFSFDeviceRequest result = null;
            // Throws NullReferenceException when the root has no RequestType attribute, because
            // the indexer then returns null.
            string requestType = message.DocumentElement.Attributes["RequestType"].Value;
            if (requestType == "Input")
            {
                result = new IFSFDeviceInputRequest(message);
            }
            else if (requestType == "Output")
            {
                // Output requests split on the first Output child's target: a POSFile target is a
                // file transfer, and every other target is ordinary device output.
                XmlNode outputNode = message.DocumentElement["Output"];
                string target = outputNode.Attributes["OutDeviceTarget"].Value;
                if (target == "POSFile")
                {
                    result = new IFSFFileUploadRequest(message);
                }
                else
                {
                    result = new IFSFDeviceOutputRequest(message);
                }
            }
            else if (requestType == "AbortInput")
            {
                result = new IFSFDeviceInputAbortRequest(message);
            }
            else if (requestType == "Event")
            {
                result = new IFSFDeviceEventRequest(message);
            }

            // Stays null for any RequestType other than Input, Output, AbortInput or Event, so
            // callers must check before using it.
            return result;
        }

        /// <summary>
        /// Subclasses that need a specialised response override this. IFSFFileUploadRequest does so
        /// to return an IFSFFileUploadResponse.
        /// </summary>
        public override IFSFResponse GenerateResponse(string overallResult)
        {
            return new IFSFDeviceResponse(this, overallResult);
        }

        public override string ToString()
        {
            // Reports SequenceID rather than RequestID under the ID label.
            return String.Format("DeviceRequest({0},POS='{1}',ID='{2}')", RequestType, WorkstationID, SequenceID);
        }

    }
    #endregion

    #region Class IFSFDeviceResponse
    /// <summary>
    /// Class encapsulating the IFSF DeviceResponse message.
    /// </summary>
    public class IFSFDeviceResponse : IFSFResponse
    {
        #region Constructor methods and delegates
        #region Parse from XmlDocument
        /// <summary>
        /// Sets up an IFSFDeviceResponse from the text of an IFSF DeviceResponse message.
        /// </summary>
        public IFSFDeviceResponse(String xmlText) : base(xmlText) { }

        public IFSFDeviceResponse(XmlDocument document) : base(document) { }

        /// <summary>
        /// Builds the DeviceResponse message from a DeviceRequest.
        /// </summary>
        /// <param name="request">The DeviceRequest that the POS Object received.</param>
        /// <param name="overallResult">The overall result code for the request.</param>
        public IFSFDeviceResponse(IFSFDeviceRequest request, string overallResult)
            : base("DeviceResponse", request, overallResult)
        {
        }
        #endregion

        /// <summary>
        /// Parses an XmlDocument describing an IFSF DeviceReponse message and returns
        /// an IFSFDeviceResponse object of the type matching its RequestType.
        /// </summary>
        /// <param name="message">An XmlDocument describing an IFSF DeviceResponse message.</param>
        /// <returns>An IFSFDeviceResponse object, or null for an unknown request type.</returns>
        public static IFSFDeviceResponse Parse(XmlDocument message)
        {
            IFSFDeviceResponse response = null;
            // Uses the same dispatch as IFSFDeviceRequest.Parse, but it has no AbortInput branch,
            // so an AbortInput response also yields null.
            string requestType = message.DocumentElement.Attributes["RequestType"].Value;
            if (requestType == "Input")
            {
                response = new IFSFDeviceInputResponse(message);
            }
            else if (requestType == "Output")
            {
                // For an Output response, the first Output child's OutDeviceTarget tells a
                // file-upload acknowledgement apart from ordinary output.
                XmlNode outputNode = message.DocumentElement["Output"];
                string target = outputNode.Attributes["OutDeviceTarget"].Value;
                if (target == "POSFile")
                {
                    response = new IFSFFileUploadResponse(message);
                }
                else
                {
                    response = new IFSFDeviceOutputResponse(message);
                }
            }
            else if (requestType == "Event")
            {
                response = new IFSFDeviceEventResponse(message);
            }

            return response;
        }
        #endregion
        /// <summary>
        /// Returns a string representation suitable for debugging log messages, etc.
        /// </summary>
        /// <returns>A string representation of this object</returns>
        public override string ToString()
        {
            return String.Format("DeviceResponse({0},POS='{1}',ID='{2}',OverallResult='{3}')", RequestType, WorkstationID, SequenceID, OverallResult);
        }
    }
    #endregion

    #region class IFSFDeviceInputAbortRequest
    /// <summary>
    /// Class encapsulating an IFSF DeviceRequest describing an Input Abort (cancel),
    /// with all the actual IFSF strings etc. hardcoded.
    /// </summary>
    public class IFSFDeviceInputAbortRequest : IFSFDeviceRequest
    {
        public IFSFDeviceInputAbortRequest(String xmlText) : base(xmlText) { }

        public IFSFDeviceInputAbortRequest(XmlDocument document) : base(document) { }
        /// <summary>
        /// Carries no child elements; only the root with RequestType "AbortInput" is produced.
        /// </summary>
        public IFSFDeviceInputAbortRequest(string workstationID, string requestID, string sequenceID)
            : base("AbortInput", workstationID, requestID, sequenceID)
        {
        }
    }
    #endregion

    #region class IFSFDeviceInputRequest
    /// <summary>
    /// Class encapsulating an IFSF DeviceRequest describing an Input, with
    /// all the actual IFSF strings etc. hardcoded.
    /// </summary>
    public class IFSFDeviceInputRequest : IFSFDeviceRequest
    {
        public IFSFDeviceInputRequest(string xmlText) : base(xmlText) { }

        public IFSFDeviceInputRequest(XmlDocument document) : base(document) { }

        public IFSFDeviceInputRequest(string workstationID, string requestID, string sequenceID)
            : base("Input", workstationID, requestID, sequenceID)
        {
        }

        /// <summary>
        /// Gets or sets a prompt for the Cashier Display (if any) that is
        /// displayed during the request for input.
        /// </summary>
        public OutputCommand CashierDisplayPrompt
        {
            get
            {
                OutputCommand result = null;
                // Scans every child element. If several Output elements target CashierDisplay, the
                // last one wins; it returns null when there is none.
                foreach (XmlElement node in doc_.DocumentElement)
                {
                    if (node.Name == "Output")
                    {
                        if (node.Attributes["OutDeviceTarget"] != null && node.Attributes["OutDeviceTarget"].Value == "CashierDisplay")
                        {
                            result = new OutputCommand(node);
                        }
                    }
                }
                return result;
            }
            set
            {
                XmlElement existingNode = null;
                // Records the match during the loop and removes it afterwards, because removing a
                // child while enumerating DocumentElement would change the collection being
                // iterated.
                foreach (XmlElement node in doc_.DocumentElement)
                {
                    if (node.Name == "Output")
                    {
                        if (node.Attributes["OutDeviceTarget"] != null && node.Attributes["OutDeviceTarget"].Value == "CashierDisplay")
                        {
                            existingNode = node;
                        }
                    }
                }
                if (existingNode != null)
                {
                    doc_.DocumentElement.RemoveChild(existingNode);
                }
                // The new prompt is appended after any existing children, so it ends up after an
                // Input element that was set earlier. A null value throws here, once any old
                // prompt has already been removed.
                doc_.DocumentElement.AppendChild(value.CreateElement(doc_));
            }
        }
        public InputCommand CashierInputCommand
        {
            get
            {
                // Reads the first Input child whatever its InDeviceTarget. If that target is not
                // CashierKeyboard, the returned InputCommand keeps all its defaults and a null
                // Command.
                return new InputCommand(doc_.DocumentElement["Input"]);
            }
            set
            {
                XmlElement targetElement = null;
                foreach (XmlElement node in doc_.DocumentElement)
                {
                    if (node.Name == "Input")
                    {
                        if (node.HasAttribute("InDeviceTarget"))
                        {
                            if (node.Attributes["InDeviceTarget"].Value == "CashierKeyboard")
                                targetElement = node;
                        }
                    }
                }

                if (targetElement == null)
                {
                    targetElement = doc_.CreateElement("Input");
                    doc_.DocumentElement.AppendChild(targetElement);
                }
                else
                {
                    // RemoveAll clears attributes as well as child nodes, which is why
                    // InDeviceTarget is set again on the next line.
                    targetElement.RemoveAll();
                }
                targetElement.SetAttribute("InDeviceTarget", "CashierKeyboard");
                // AddToElement writes a single Command child holding only the limits that differ
                // from InputCommand's defaults.
                value.AddToElement(targetElement, doc_);
            }
        }

        public override string ToString()
        {
            // The prompt's ToString joins its text lines with newlines, so a multi-line prompt
            // spans several lines in the log text.
            OutputCommand prompt = this.CashierDisplayPrompt;
            if (prompt == null)
            {
                return String.Format("DeviceRequest({0},POS='{1}',ID='{2}')", RequestType, WorkstationID, SequenceID);
            }
            else
            {
                return String.Format("DeviceRequest({0},POS='{1}',ID='{2}',Prompt='{3}')", RequestType, WorkstationID, SequenceID, prompt);
            }
        }
    }
    #endregion

    #region class IFSFDeviceInputResponse
    /// <summary>
    /// Class encapsulating the IFSF DeviceResponse message to an IFSF DeviceInputRequest.
    /// </summary>
    public class IFSFDeviceInputResponse : IFSFDeviceResponse
    {
        #region Constructor methods and delegates
        #region Parse from XmlDocument
        /// <summary>
        /// Sets up an IFSFDeviceInputResponse from the text of an IFSF DeviceResponse message.
        /// </summary>
        public IFSFDeviceInputResponse(String xmlText) : base(xmlText) { }

        public IFSFDeviceInputResponse(XmlDocument document) : base(document) { }
        #endregion

        /// <summary>
        /// Passes null data, so no InputValue is written. This suits GetAnyKey or a failed input.
        /// </summary>
        public IFSFDeviceInputResponse(IFSFDeviceInputRequest request, string overallResult)
            : this(request, overallResult, null)
        {
        }

        public IFSFDeviceInputResponse(IFSFDeviceInputRequest request, string overallResult, string data)
            : base(request, overallResult)
        {
            // for now the response only contains a text string
            XmlElement inputElement = doc_.CreateElement("Input");
            inputElement.SetAttribute("InDeviceTarget", "CashierKeyboard");
            inputElement.SetAttribute("InResult", overallResult);
            // The request's Command decides how the value is typed: numeric commands (GetDecimals,
            // GetMenu, GetAmount) use InNumber, and GetChar and GetConfirmation use InString.
            // GetAnyKey and unknown commands carry no value even when data is given.
            switch (request.CashierInputCommand.Command)
            {
                case "GetDecimals":
                    AddInputValue(data, "InNumber", inputElement);
                    break;
                case "GetChar":
                    AddInputValue(data, "InString", inputElement);
                    break;
                case "GetMenu":
                    AddInputValue(data, "InNumber", inputElement);
                    break;
                case "GetAnyKey":
                    break;
                case "GetAmount":
                    AddInputValue(data, "InNumber", inputElement);
                    break;
                case "GetConfirmation":
                    AddInputValue(data, "InString", inputElement);
                    break;
                default:
                    break;
            }

            // The Input element is appended after the base constructor has built the
            // DeviceResponse root, so it comes after whatever that root already holds.
            doc_.DocumentElement.AppendChild(inputElement);
        }
        #endregion

        #region Accessors
        /// <summary>
        /// Gets the DeviceInput value as a String (use this for strings or 
        /// for a menu choice.
        /// </summary>
        /// <returns>A String of the value the user entered, or null if the
        /// input failed for any reason.</returns>
        public string
            GetTextValue()
        {
            // Null means either level reported anything other than "Success". This is distinct
            // from the exception thrown when the expected elements are missing.
            string result = null;
            try
            {
                if (OverallResult == "Success")
                {
                    if (doc_.DocumentElement["Input"].Attributes["InResult"].Value == "Success")
                    {
                        // FirstChild is the InputValue element written by AddInputValue. Its
                        // InnerText is the text of the nested InNumber or InString element, so the
                        // type tag itself does not matter here.
                        result = doc_.DocumentElement["Input"].FirstChild.InnerText;
                    }
                }
            }
            catch (Exception e)
            {
                // Assume the text is missing.
                throw new ApplicationException("XML message format incorrect", e);
            }
            return result;
        }

        /// <summary>
        /// Gets the DeviceInput value as a decimal.
        /// </summary> 
        /// <returns>A decimal of the value the user entered.</returns>
        public decimal GetDecimalValue()
        {
            // Parses the text that GetTextValue returns, using the current culture's number
            // format. No rounding to the request's DecimalPlaces is applied.
            return decimal.Parse(GetTextValue());
        }
        #endregion
        /// <summary>
        /// Writes Input/InputValue/{type} with the raw data string. A null data string adds
        /// nothing, which leaves the response without a value.
        /// </summary>
        private void AddInputValue(string data, string type, XmlElement inputElement)
        {
            if (data != null)
            {
                XmlElement inputValue = doc_.CreateElement("InputValue");
                XmlElement nameElement = doc_.CreateElement(type);
                nameElement.InnerText = data;
                inputValue.AppendChild(nameElement);
                inputElement.AppendChild(inputValue);
            }
        }
    }
    #endregion

    #region Class IFSFDeviceOutputRequest
    /// <summary>
    /// Class encapsulating an IFSF DeviceOutputRequest message.
    /// </summary>
    public class IFSFDeviceOutputRequest : IFSFDeviceRequest
    {
        #region Constructor methods and delegates
        #region Parse from XmlDocument
        public IFSFDeviceOutputRequest(string workstationID, string requestID, string sequenceID, OutputCommand output)
            : base("Output", workstationID, requestID, sequenceID)
        {

            // Each OutputCommand builds its own Output element in this document, so the element
            // can be appended without importing it.
            doc_.DocumentElement.AppendChild(output.CreateElement(doc_));

        }

        public IFSFDeviceOutputRequest(string workstationID, string requestID, string sequenceID, List<OutputCommand> outputs)
            : base("Output", workstationID, requestID, sequenceID)
        {
            // Commands are appended in list order, and OutputCommands returns them in that same
            // order. An empty list gives a request with no Output children.
            foreach (OutputCommand output in outputs)
            {
                doc_.DocumentElement.AppendChild(output.CreateElement(doc_));
            }
        }

        public IFSFDeviceOutputRequest(String xmlText) : base(xmlText) { }

        public IFSFDeviceOutputRequest(XmlDocument document) : base(document) { }
        #endregion
        #endregion
        public List<OutputCommand> OutputCommands
        {
            get
            {
                List<OutputCommand> outputs = new List<OutputCommand>();

                // SelectNodes("Output") matches only direct Output children of the root. Each call
                // builds new OutputCommand objects, so changing a returned command does not alter
                // the document.
                XmlNodeList children = doc_.DocumentElement.SelectNodes("Output");
                foreach (XmlNode child in children)
                {
                    outputs.Add(new OutputCommand((XmlElement)child));
                }

                return outputs;
            }
        }

        public override string ToString()
        {
            List<OutputCommand> outputs = OutputCommands;

            System.Text.StringBuilder output = new System.Text.StringBuilder("");
            foreach (OutputCommand oc in outputs)
            {
                if (output.Length > 0)
                    output.Append(",");
                // Two commands give, for example, "[CashierDisplay:
                // line1\nline2],[CustomerDisplay: hi]", with the comma placed only between
                // entries.
                output.AppendFormat("[{0}: {1}]", oc.Target, oc.ToString());
            }

            return String.Format("DeviceRequest({0},POS='{1}',ID='{2}',({3}))", RequestType, WorkstationID, SequenceID, output);
        }
    }
    #endregion

    #region Class IFSFDeviceOutputResponse
    /// <summary>
    /// Class encapsulating an IFSF DeviceOutputResponse message.
    /// </summary>
    public class IFSFDeviceOutputResponse : IFSFDeviceResponse
    {
        #region Constructor methods and delegates
        #region Parse from XmlDocument
        public IFSFDeviceOutputResponse(String xmlText) : base(xmlText) { }

        public IFSFDeviceOutputResponse(XmlDocument document) : base(document) { }
        #endregion

        /// <summary>
        /// Builds a DeviceOutput response for an IFSF DeviceOutput request.
        /// This constructor adds an "Output" element for each of the commands
        /// in the original request.
        /// </summary>
        /// <param name="request">The InputRequest this response is for.</param>
        /// <param name="overallResult">The overall result of the DeviceOutput request,
        /// for example "Acknowledge" or "Cancel"</param>
        public IFSFDeviceOutputResponse(IFSFDeviceOutputRequest request, string overallResult)
            : base(request, overallResult)
        {
            // Echoes one Output element per requested command, each with that command's target.
            // Every OutResult carries the same overallResult, so per-device results cannot differ.
            List<OutputCommand> commands = request.OutputCommands;
            foreach (OutputCommand oc in commands)
            {
                XmlElement element = doc_.CreateElement("Output");
                element.SetAttribute("OutDeviceTarget", oc.Target);
                element.SetAttribute("OutResult", overallResult);
                doc_.DocumentElement.AppendChild(element);
            }
        }
        #endregion
    }
    #endregion

    #region class IFSFDeviceEventRequest
    /// <summary>
    /// Class encapsulating an IFSF DeviceRequest describing an Event, with
    /// all the actual IFSF strings etc. hardcoded.
    /// </summary>
    public class IFSFDeviceEventRequest : IFSFDeviceRequest
    {
        public IFSFDeviceEventRequest(String xmlText) : base(xmlText) { }

        public IFSFDeviceEventRequest(XmlDocument document) : base(document) { }

        public IFSFDeviceEventRequest(string workstationID, string requestID, string sequenceID)
            : base("Event", workstationID, requestID, sequenceID)
        {
        }

        /// <summary>
        /// Replaces any existing Event element, so repeated calls leave exactly one. The structure
        /// built is Event[EventType]/EventData/CardIdent/CardPAN.
        /// </summary>
        public void SetEventData(string type, string cardPAN)
        {
            XmlNode existingNode = doc_.DocumentElement.SelectSingleNode("Event");
            if (existingNode != null)
            {
                doc_.DocumentElement.RemoveChild(existingNode);
            }
            XmlElement eventNode = doc_.CreateElement("Event");
            XmlElement eventDataNode = doc_.CreateElement("EventData");
            XmlElement cardIdentNode = doc_.CreateElement("CardIdent");
            XmlElement cardPANNode = doc_.CreateElement("CardPAN");
            eventNode.SetAttribute("EventType", type);
            cardPANNode.InnerText = cardPAN;
            cardIdentNode.AppendChild(cardPANNode);
            eventDataNode.AppendChild(cardIdentNode);
            eventNode.AppendChild(eventDataNode);
            doc_.DocumentElement.AppendChild(eventNode);
        }

        public string EventType
        {
            get
            {
                // Requires an Event element with an EventType attribute; without one, this throws
                // NullReferenceException.
                return this.doc_.DocumentElement.SelectSingleNode("Event").Attributes["EventType"].Value;
            }
        }

        public string CardPAN
        {
            get
            {
                string result = null;
                // Returns null instead of throwing when any step of the
                // Event/EventData/CardIdent/CardPAN path is missing.
                XmlNode cardPANNode = this.doc_.DocumentElement.SelectSingleNode("Event/EventData/CardIdent/CardPAN");
                if (cardPANNode != null)
                {
                    result = cardPANNode.InnerText;
                }
                return result;
            }
        }
    }
    #endregion

    /// <summary>
    /// Adds no elements to the base DeviceResponse; the request's identifying attributes and the
    /// overall result are the whole message.
    /// </summary>
    public class IFSFDeviceEventResponse : IFSFDeviceResponse
    {
        #region Constructor methods and delegates
        #region Parse from XmlDocument
        public IFSFDeviceEventResponse(IFSFDeviceEventRequest request, string result) :
            base(request, result)
        {
        }

        public IFSFDeviceEventResponse(String xmlText) : base(xmlText) { }

        public IFSFDeviceEventResponse(XmlDocument document) : base(document) { }
        #endregion
        #endregion
    }

    #region Class IFSFFileUploadRequest
    /// <summary>
    /// Class encapsulating an IFSF DeviceOutputRequest message.
    /// </summary>
    public class IFSFFileUploadRequest : IFSFDeviceRequest
    {
        #region Constructor methods and delegates
        #region Parse from XmlDocument

        public IFSFFileUploadRequest(String xmlText) : base(xmlText) { }

        public IFSFFileUploadRequest(XmlDocument document) : base(document) { }
        #endregion
        #endregion
        #region Construct from scratch
        /// <summary>
        /// The caller supplies requestType, but Parse treats a message as a file upload only when
        /// it is "Output" with a POSFile target. The empty Output element added here is the one the
        /// BlockInfo setter fills.
        /// </summary>
        public IFSFFileUploadRequest(string requestType, string workstationID, string requestID, string sequenceID)
            : base(requestType, workstationID, requestID, sequenceID)
        {
            XmlElement outputElement = doc_.CreateElement("Output");
            outputElement.SetAttribute("OutDeviceTarget", "POSFile");
            doc_.DocumentElement.AppendChild(outputElement);
        }

        #endregion
        /// <summary>
        /// Generates a response to this request.
        /// </summary>
        /// <param name="overallResult"></param>
        /// <returns></returns>
        public override IFSFResponse GenerateResponse(string overallResult)
        {
            return new IFSFFileUploadResponse(this, overallResult);
        }

        public BlockInfo BlockInfo
        {
            get
            {
                BlockInfo info = new BlockInfo();
                // Reads the first Output/File element. If it is missing, the attribute checks
                // below throw NullReferenceException.
                XmlNode fileNode = doc_.DocumentElement.SelectSingleNode("Output/File");
                if (fileNode.Attributes["Filename"] != null)
                    info.Filename = fileNode.Attributes["Filename"].Value;
                if (fileNode.Attributes["Timestamp"] != null)
                {
                    // Fields are cut by fixed position to match the sortable "s" format the setter
                    // writes, yyyy-MM-ddTHH:mm:ss: year at 0–3, month at 5–6, day at 8–9, hour at
                    // 11–12, minute at 14–15 and second at 17–18. Any time-zone suffix is ignored.
                    string timestamp = fileNode.Attributes["Timestamp"].Value;
                    int year = int.Parse(timestamp.Substring(0, 4));
                    int month = int.Parse(timestamp.Substring(5, 2));
                    int day = int.Parse(timestamp.Substring(8, 2));
                    int hour = int.Parse(timestamp.Substring(11, 2));
                    int minute = int.Parse(timestamp.Substring(14, 2));
                    int second = int.Parse(timestamp.Substring(17, 2));
                    info.Timestamp = new DateTime(year, month, day, hour, minute, second);
                }
                // The hex text is turned into bytes and read as a 4-byte integer in
                // NumberEncoding.MSB order, which mirrors the setter's encoding.
                if (fileNode.Attributes["CRC"] != null)
                    info.FileCRC = (uint)IntegerEncoder.Decode(PODEncoding.Hex.GetByteArray(fileNode.Attributes["CRC"].Value), 4, NumberEncoding.MSB);
                if (fileNode.Attributes["Size"] != null)
                    info.FileSize = int.Parse(fileNode.Attributes["Size"].Value);
                
                XmlNode blockNode = fileNode.SelectSingleNode("Block");
                // The XML Index counts from 1, while BlockInfo counts from 0. An Index of "1"
                // becomes BlockIndex 0, the block that carries the file attributes.
                info.BlockIndex = int.Parse(blockNode.Attributes["Index"].Value) - 1;
                info.TotalBlocks = int.Parse(blockNode.Attributes["Total"].Value);
                uint? crc = null;
                if (blockNode.Attributes["CRC"] != null)
                    crc = (uint)IntegerEncoder.Decode(PODEncoding.Hex.GetByteArray(blockNode.Attributes["CRC"].Value), 4, NumberEncoding.MSB);
                // Index, Total and Size are required on Block; a missing one throws
                // NullReferenceException before the data is decoded.
                int size = int.Parse(blockNode.Attributes["Size"].Value);
                info.Block = new ByteArray(Convert.FromBase64String(blockNode.InnerText));
                uint actualCRC = CRC32.Compute(info.Block.Bytes);
                // The length check uses the decoded byte count, not the Base64 text length. A
                // block declared as Size 1024 must decode to exactly 1024 bytes.
                if (info.Block.Count != size)
                    throw new ApplicationException("invalid block data - size mismatch");
                // The block CRC is optional: when it is absent, only the size is checked. When
                // present, it must equal CRC32.Compute over the decoded bytes.
                if (crc != null && crc != actualCRC)
                    throw new ApplicationException("invalid block data - CRC mismatch");

                return info;
            }
            set
            {
                // Relies on the Output element that the building constructor created; on a
                // document without one, outputElement is null and AppendChild throws.
                XmlElement outputElement = doc_.DocumentElement["Output"];
                XmlElement fileElement = doc_.CreateElement("File");
                XmlElement blockElement = doc_.CreateElement("Block");
                // Only the first block carries Filename, Timestamp, CRC and Size. Getters on later
                // blocks therefore leave those BlockInfo fields at their defaults.
                if (value.BlockIndex == 0)
                {
                    fileElement.SetAttribute("Filename", value.Filename);
                    fileElement.SetAttribute("Timestamp", value.Timestamp.ToString("s"));
                    // FileCRC is nullable, so the file CRC attribute is optional, while the file
                    // Size is always written for block 0.
                    if (value.FileCRC != null)
                        fileElement.SetAttribute("CRC", PODEncoding.Hex.GetString(IntegerEncoder.Encode((UInt32)value.FileCRC, 4, NumberEncoding.MSB)));
                    fileElement.SetAttribute("Size", value.FileSize.ToString());
                }
                // Converts back to the 1-based Index used in the XML, the inverse of the getter's
                // subtraction.
                blockElement.SetAttribute("Index", (value.BlockIndex + 1).ToString());
                blockElement.SetAttribute("Total", value.TotalBlocks.ToString());
                blockElement.SetAttribute("Size", value.Block.Count.ToString());
                blockElement.InnerText = Convert.ToBase64String(value.Block.Bytes);
                fileElement.AppendChild(blockElement);
                // Each assignment appends a further File element, while the getter reads only the
                // first, so the property is meant to be set once per request.
                outputElement.AppendChild(fileElement);
            }
        }
    }
    #endregion

    #region Class IFSFFileUploadResponse
    /// <summary>
    /// Class encapsulating an IFSF DeviceOutputResponse message.
    /// </summary>
    public class IFSFFileUploadResponse : IFSFDeviceResponse
    {
        #region Constructor methods and delegates
        #region Parse from XmlDocument
        public IFSFFileUploadResponse(String xmlText) : base(xmlText) { }

        public IFSFFileUploadResponse(XmlDocument document) : base(document) { }
        #endregion

        /// <summary>
        /// Builds a DeviceOutput response for an IFSF file upload request.
        /// This constructor adds a single "Output" element for the POSFile target.
        /// </summary>
        /// <param name="request">The file upload request this response is for.</param>
        /// <param name="overallResult">The overall result of the DeviceOutput request,
        /// for example "Acknowledge" or "Cancel"</param>
        public IFSFFileUploadResponse(IFSFFileUploadRequest request, string overallResult)
            : base(request, overallResult)
        {
            // Unlike IFSFDeviceOutputResponse, which echoes the request's commands, this writes
            // exactly one POSFile Output carrying the result.
            XmlElement element = doc_.CreateElement("Output");
            element.SetAttribute("OutDeviceTarget", "POSFile");
            element.SetAttribute("OutResult", overallResult);
            doc_.DocumentElement.AppendChild(element);
        }
        #endregion
    }
    #endregion

    #region Class OutputCommand (Helper class)
    /// <summary>
    /// Class encapsulating data and methods related to IFSF <Output> requests.
    /// </summary>
    public class OutputCommand
    {
        /// <summary>
        /// Holds the OutDeviceTarget value, such as CashierDisplay or POSFile, which the request
        /// and response classes compare against.
        /// </summary>
        private string target_;
        private List<IFSFTextLine> lines_ = new List<IFSFTextLine>();
        /// <summary>
        /// Only TransactionResult is read from XML into this collection or written back from it;
        /// other entries added by callers are not serialised.
        /// </summary>
        private NameValueCollection properties_ = new NameValueCollection();

        public OutputCommand(string target, string prompt)
        {
            target_ = target;
            int i = 0;
            // Each newline-separated part becomes a line tagged "#0", "#1" and so on. The prompt
            // "Enter PIN\nPress OK" gives "Enter PIN" with "#0" and "Press OK" with "#1". An empty
            // prompt still gives one empty line, and a null prompt throws.
            foreach (string line in prompt.Split('\n'))
            {
                lines_.Add(new IFSFTextLine(line, String.Format("#{0}", i++)));
            }
        }

        public OutputCommand(string target, string menuQuestion, string prompt)
        {
            target_ = target;
            // The menu question is added without a tag, and the options are tagged from "#1". The
            // prompt "Yes\nNo" gives "Yes" with "#1" and "No" with "#2", after the question.
            lines_.Add(new IFSFTextLine(menuQuestion));
            int i = 1;
            foreach (string line in prompt.Split('\n'))
            {
                lines_.Add(new IFSFTextLine(line, String.Format("#{0}", i++)));
            }
        }
        
        public OutputCommand(XmlElement element)
        {
            // Get mandatory elements
            target_ = element.Attributes["OutDeviceTarget"].Value;

            // Get OPTIONAL atributes
            if (element.Attributes["TransactionResult"] != null)
            {
                // TransactionResult is the only optional attribute copied; CreateElement writes it
                // back, so it survives a parse-then-build round trip.
                properties_.Add("TransactionResult", element.Attributes["TransactionResult"].Value);
            }

            // Read lines
            foreach (XmlElement node in element)
            {
                // Children other than TextLine elements are skipped. Iterating with an XmlElement
                // loop variable assumes every child node is an element.
                if (node.Name == "TextLine")
                {
                    lines_.Add(new IFSFTextLine(node));
                }
            }
        }

        public string Target
        {
            get
            {
                return target_;
            }
        }

        public List<IFSFTextLine> Lines
        {
            get
            {
                // Returns the live list, so adding to or editing it changes what CreateElement
                // later writes.
                return lines_;
            }
        }

        public NameValueCollection Properties
        {
            get
            {
                return properties_;
            }
        }

        public XmlElement CreateElement(XmlDocument doc)
        {
            // Uses the given document as owner, so the result can be appended to that document
            // directly.
            XmlElement output = doc.CreateElement("Output");
            output.SetAttribute("OutDeviceTarget", target_);
            if (properties_["TransactionResult"] != null)
            {
                output.SetAttribute("TransactionResult", properties_["TransactionResult"]);
            }
            foreach (IFSFTextLine line in lines_)
            {
                line.AddToElement(output, doc);
            }
            return output;
        }

        public override string ToString()
        {
            StringBuilder contents = new StringBuilder(300);
            foreach (IFSFTextLine line in lines_)
            {
                contents.Append(line);
                contents.Append('\n');
            }
            if (contents.Length > 0)
                contents.Remove(contents.Length - 1, 1);
            return contents.ToString();
        }
    }
    #endregion

    /// <summary>
    /// Class encapsulating data and methods related to IFSF <Input> requests.
    /// </summary>
    public class InputCommand
    {
        public string Command;
        /// <summary>
        /// MaxLength int.MaxValue, MinLength 0, DecimalPlaces 0 and Timeout TimeSpan.MaxValue act
        /// as "not set": AddToElement omits any attribute still equal to these values.
        /// </summary>
        public TimeSpan Timeout = TimeSpan.MaxValue;
        public int MinLength = 0;
        public int MaxLength = int.MaxValue;
        public int DecimalPlaces = 0;

        /// <summary>
        /// The shorter constructors all chain to the five-argument one and fill the unset limits
        /// with the sentinel defaults.
        /// </summary>
        public InputCommand(string command) : this(command, 0, int.MaxValue, 0, TimeSpan.MaxValue)
        {
        }

        public InputCommand(string command, TimeSpan timeout) : this(command, 0, int.MaxValue, 0, timeout)
        {
        }
        public InputCommand(string command, int minLength, int maxLength, int decimalPlaces)
            : this(command, minLength, maxLength, decimalPlaces, TimeSpan.MaxValue)
        {
        }

        public InputCommand(string command, int minLength, int maxLength) : this(command, minLength, maxLength, 0, TimeSpan.MaxValue)
        {
        }

        public InputCommand(string command, int minLength, int maxLength, TimeSpan timeout) : this(command, minLength, maxLength, 0, timeout)
        {
        }

        public InputCommand(string command, int minLength, int maxLength, int decimalPlaces, TimeSpan timeout)
        {
            this.Command = command;
            this.MinLength = minLength;
            this.MaxLength = maxLength;
            this.DecimalPlaces = decimalPlaces;
            this.Timeout = timeout;
        }

        public InputCommand(XmlElement element)
        {
            // Get mandatory elements
            if (element.HasAttribute("InDeviceTarget"))
            {
                // Only a CashierKeyboard Input is read. For any other target, Command stays null
                // and every limit keeps its default.
                if (element.Attributes["InDeviceTarget"].Value == "CashierKeyboard")
                {
                    // Expects a Command child; without one, inputElement is null and reading
                    // InnerText throws.
                    XmlElement inputElement = element["Command"];
                    Command = inputElement.InnerText;
                    if (inputElement.HasAttribute("Decimals"))
                    {
                        DecimalPlaces = int.Parse(inputElement.Attributes["Decimals"].Value);
                    }
                    if (inputElement.HasAttribute("MinLength"))
                    {
                        MinLength = int.Parse(inputElement.Attributes["MinLength"].Value);
                    }
                    if (inputElement.HasAttribute("MaxLength"))
                    {
                        MaxLength = int.Parse(inputElement.Attributes["MaxLength"].Value);
                    }
                    if (inputElement.HasAttribute("TimeOut"))
                    {
                        // TimeOut is stored in seconds, so "30" becomes a 30-second TimeSpan. It
                        // is parsed with the current culture.
                        Timeout = TimeSpan.FromSeconds(double.Parse(inputElement.Attributes["TimeOut"].Value));
                    }
                }
            }
        }

        public void AddToElement(XmlElement element, XmlDocument doc)
        {
            XmlElement commandElement = doc.CreateElement("Command");
            commandElement.InnerText = Command;
            // DecimalPlaces is written only when positive, so a negative value is dropped, as 0
            // would be.
            if (DecimalPlaces > 0)
                commandElement.SetAttribute("Decimals", DecimalPlaces.ToString());
            if (MinLength != 0)
                commandElement.SetAttribute("MinLength", MinLength.ToString());
            if (MaxLength != int.MaxValue)
                commandElement.SetAttribute("MaxLength", MaxLength.ToString());
            if (Timeout != TimeSpan.MaxValue)
                commandElement.SetAttribute("TimeOut", Timeout.TotalSeconds.ToString());
            element.AppendChild(commandElement);
        }
    }

    /// <summary>
    /// One transfer block plus its file's metadata. BlockIndex is 0-based here and 1-based in the
    /// XML, and the file fields are meaningful on block 0 only.
    /// </summary>
    public struct BlockInfo
    {
        public string Filename;
        public DateTime Timestamp;
        public int FileSize;
        /// <summary>
        /// Nullable, so a file CRC can be left out. The constructor below always supplies a value,
        /// making the CRC attribute appear on block 0.
        /// </summary>
        public uint? FileCRC;
        public int BlockIndex;
        public int TotalBlocks;
        /// <summary>
        /// The block's bytes; its Count becomes the Size attribute and must match the decoded
        /// length when parsed.
        /// </summary>
        public ByteArray Block;

        public BlockInfo(string filename, DateTime timestamp, int fileSize, uint fileCRC, int blockIndex, int totalBlocks,
            ByteArray block)
        {
            Filename = filename;
            Timestamp = timestamp;
            FileSize = fileSize;
            FileCRC = fileCRC;
            BlockIndex = blockIndex;
            TotalBlocks = totalBlocks;
            Block = block;
        }
    }
}
