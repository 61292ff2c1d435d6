using System;
using System.Xml;
using System.Xml.Schema;

namespace Ixdara.Common.IFSF
{
    #region Class IFSFServiceRequest
    /// <summary>
    /// Class encapsulating IFSF ServiceRequest.
    /// </summary>
    public class IFSFServiceRequest : IFSFRequest
    {
        /// <summary>
        /// Constructs a new IFSF ServiceRequest.
        /// </summary>
        /// <param name="requestType">The IFSF request type code.</param>
        /// <param name="workstationID">The workstation ID of the POS completing this request.</param>
        /// <param name="requestID">The unique ID for this request on the POS, as specified in the IFSF spec.</param>
        public IFSFServiceRequest(string requestType, string workstationID, string requestID)
        {
            // Arguments are placed inside single-quoted attributes without escaping. None may
            // contain a single quote, '<' or '&', or LoadXml throws XmlException or reads
            // different attributes.
            string text = String.Format("<ServiceRequest RequestType='{0}' WorkstationID='{1}' RequestID='{2}' />", requestType, workstationID, requestID);
            doc_.LoadXml(text);
        }

        public IFSFServiceRequest(String xmlText) : base(xmlText) { }

        /// <summary>
        /// Constructs a new IFSF ServiceRequest from an XmlDocument. The XmlDocument 
        /// was built e.g. by the XmlMessageListener class or by the RequestFactory 
        /// classes when sending messages.
        /// </summary>
        public IFSFServiceRequest(XmlDocument document) : base(document) { }

        /// <summary>
        /// Generates a response to this request.
        /// </summary>
        /// <param name="overallResult"></param>
        /// <returns></returns>
        public override IFSFResponse GenerateResponse(string overallResult)
        {
            // The response takes its IDs from this request and also copies "Param SubRequestType"
            // when present. That way both log lines name the same sub-type.
            return new IFSFServiceResponse(this, overallResult);
        }

        /// <summary>
        /// Returns a string representation suitable for debugging log messages, etc.
        /// </summary>
        /// <returns>A string representation of this object</returns>
        public override String ToString()
        {
            // When the private data carries a sub-type, it is shown after the request type with a
            // dot, e.g. ServiceRequest(Login.X,POS='1',ID='7').
            if (PrivateData.ContainsKey("Param SubRequestType"))
            {
                return String.Format("ServiceRequest({0}.{1},POS='{2}',ID='{3}')", RequestType, PrivateData["Param SubRequestType"], WorkstationID, RequestID);
            }
            else
            {
                return String.Format("ServiceRequest({0},POS='{1}',ID='{2}')", RequestType, WorkstationID, RequestID);
            }
        }
    }
    #endregion

    #region Class IFSFServiceResponse
    /// <summary>
    /// Class encapsulating the IFSF ServiceResponse message.
    /// </summary>
    public class IFSFServiceResponse : IFSFResponse
    {
        /// <summary>
        /// Sets up an IFSFServiceResponse from the text of an IFSF ServiceResponse message.
        /// </summary>
        public IFSFServiceResponse(String xmlText) : base(xmlText) { }

        public IFSFServiceResponse(XmlDocument document) : base(document) { }

        /// <summary>
        /// The sub-type is copied only if the request has it, so an absent key stays absent rather
        /// than becoming an empty entry.
        /// </summary>
        public IFSFServiceResponse(IFSFServiceRequest request, string overallResult) : base("ServiceResponse", request, overallResult)
        {
            if (request.PrivateData.ContainsKey("Param SubRequestType"))
            {
                AddPrivateData("Param SubRequestType", request.PrivateData["Param SubRequestType"]);
            }
        }

        /// <summary>
        /// Returns a string representation suitable for debugging log messages, etc.
        /// </summary>
        /// <returns>A string representation of this object</returns>
        public override string ToString()
        {
            if (PrivateData.ContainsKey("Param SubRequestType"))
            {
                return String.Format("ServiceResponse({0}.{1},POS='{2}',ID='{3}',OverallResult='{4}')", RequestType, PrivateData["Param SubRequestType"], WorkstationID, RequestID, OverallResult);
            }
            else
            {
                // Without the key, the sub-type prints as Unknown. The dotted shape then matches
                // the line above, unlike the request's ToString, which drops the dot.
                return String.Format("ServiceResponse({0}.{1},POS='{2}',ID='{3}',OverallResult='{4}')", RequestType, "Unknown", WorkstationID, RequestID, OverallResult);
            }           
        }
        public override bool IsValidResponseTo(IFSFRequest request)
        {
            // The base checks run first, and this adds that the message type must be
            // ServiceResponse. A different response type with matching IDs is rejected.
            bool result = base.IsValidResponseTo(request);
            result = result && MessageType == "ServiceResponse";
            return result;
        }
    }
    #endregion

}
