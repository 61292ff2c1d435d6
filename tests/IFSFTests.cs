/*
 * Round-trips IFSF device, service and file-upload messages through their XML text. Each message
 * is built, written with ToXml, loaded into an XmlDocument and parsed back through
 * IFSFDeviceRequest.Parse or IFSFDeviceResponse.Parse, which must return the matching subclass.
 * The tests then check the parsed fields, the responses a request generates, and
 * IsValidResponseTo. The last test also edits the Block element's CRC and Size attributes to show
 * that a block whose checks fail is refused.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using GardaZo.POD;
using Ixdara.Common;
using Ixdara.Common.IFSF;
using Xunit;

namespace Ixdara.Vault.POSInterface.Tests
{
    public class IFSFTests
    {
        /// <summary>
        /// Each parse starts from the serialised text, not the object, so the tests cover ToXml and
        /// parsing together.
        /// </summary>
        private static XmlDocument Xml(IFSFMessage message)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(message.ToXml());
            return document;
        }

        [Fact]
        public void AnInputRequestIsAnsweredWithTheValueEntered()
        {
            IFSFDeviceInputRequest request = new IFSFDeviceInputRequest("POS1", "7", "1");
            request.CashierDisplayPrompt = new OutputCommand("CashierDisplay", "Enter amount");
            // The fourth argument, 2, comes back as DecimalPlaces.
            request.CashierInputCommand = new InputCommand("GetAmount", 1, 8, 2);

            IFSFDeviceInputRequest received = (IFSFDeviceInputRequest)IFSFDeviceRequest.Parse(Xml(request));
            IFSFDeviceInputResponse response = new IFSFDeviceInputResponse(received, IFSFResult.Success, "12.50");
            IFSFDeviceInputResponse answer = (IFSFDeviceInputResponse)IFSFDeviceResponse.Parse(Xml(response));

            Assert.Equal("Enter amount", received.CashierDisplayPrompt.ToString());
            Assert.Equal(2, received.CashierInputCommand.DecimalPlaces);
            Assert.Equal("12.50", answer.GetTextValue());
            // The entered text "12.50" is available both as text and as the decimal 12.50.
            Assert.Equal(12.50m, answer.GetDecimalValue());
            Assert.Equal("DeviceResponse", answer.MessageType);
            Assert.True(answer.IsValidResponseTo(request));
            // Changing either the second or the third constructor argument of the request makes
            // the response invalid for it, so both take part in matching.
            Assert.False(answer.IsValidResponseTo(new IFSFDeviceInputRequest("POS1", "7", "2")));
            Assert.False(answer.IsValidResponseTo(new IFSFDeviceInputRequest("POS1", "8", "1")));
        }

        [Fact]
        public void AnOutputRequestCarriesEachOutput()
        {
            IFSFDeviceOutputRequest request = new IFSFDeviceOutputRequest("POS1", "8", "1", new List<OutputCommand>
            {
                new OutputCommand("CashierDisplay", "Approved"),
                new OutputCommand("Printer", "Line 1\nLine 2"),
            });

            IFSFDeviceOutputRequest received = (IFSFDeviceOutputRequest)IFSFDeviceRequest.Parse(Xml(request));
            // GenerateResponse and the IFSFDeviceOutputResponse constructor are two ways to
            // answer. The XML of the constructed response holds one Output element per command of
            // the request, two here.
            IFSFResponse response = received.GenerateResponse(IFSFResult.Success);
            IFSFDeviceOutputResponse outputResponse = new IFSFDeviceOutputResponse(received, IFSFResult.Success);

            Assert.Equal(2, received.OutputCommands.Count);
            Assert.Equal("Printer", received.OutputCommands[1].Target);
            Assert.Equal("Line 1\nLine 2", received.OutputCommands[1].ToString());
            Assert.Equal(IFSFResult.Success, response.OverallResult);
            Assert.Equal(2, Xml(outputResponse).DocumentElement.SelectNodes("Output").Count);
            Assert.IsType<IFSFDeviceOutputResponse>(IFSFDeviceResponse.Parse(Xml(outputResponse)));
        }

        [Fact]
        public void EventAndAbortRequestsParseToTheirClasses()
        {
            IFSFDeviceEventRequest eventRequest = new IFSFDeviceEventRequest("POS1", "9", "1");
            // SetEventData sets both the event type and the card number, which survive the round
            // trip as EventType and CardPAN.
            eventRequest.SetEventData("CardInserted", "4564456445644564");
            IFSFDeviceInputAbortRequest abort = new IFSFDeviceInputAbortRequest("POS1", "7", "2");

            IFSFDeviceEventRequest received = (IFSFDeviceEventRequest)IFSFDeviceRequest.Parse(Xml(eventRequest));

            Assert.Equal("CardInserted", received.EventType);
            Assert.Equal("4564456445644564", received.CardPAN);
            Assert.IsType<IFSFDeviceEventResponse>(IFSFDeviceResponse.Parse(Xml(new IFSFDeviceEventResponse(received, IFSFResult.Success))));
            Assert.IsType<IFSFDeviceInputAbortRequest>(IFSFDeviceRequest.Parse(Xml(abort)));
            Assert.Equal("AbortInput", abort.RequestType);
        }

        [Fact]
        public void AServiceResponseCarriesTheSubRequestType()
        {
            // The request is parsed straight from an XML string. The SubRequestType attribute in
            // PrivateData shows up in ToString as "Diagnosis.Ping".
            IFSFServiceRequest request = new IFSFServiceRequest(
                "<ServiceRequest RequestType='Diagnosis' WorkstationID='POS1' RequestID='12'>" +
                "<PrivateData><Param SubRequestType='Ping' /></PrivateData></ServiceRequest>");

            IFSFResponse response = new IFSFServiceResponse(request.GenerateResponse(IFSFResult.Failure).ToXml());

            // PrivateData keys join the element name and the attribute name with a space.
            Assert.Equal("Ping", response.PrivateData["Param SubRequestType"]);
            Assert.Equal("ServiceResponse(Diagnosis.Ping,POS='POS1',ID='12',OverallResult='Failure')", response.ToString());
            Assert.Equal("ServiceRequest(Diagnosis.Ping,POS='POS1',ID='12')", request.ToString());
            // SequenceID is null when the XML carries none.
            Assert.Null(response.SequenceID);
            Assert.True(response.IsValidResponseTo(request));
            // A request whose second argument is POS2 rather than POS1 makes the response invalid
            // for it, though the third argument, "12", matches.
            Assert.False(response.IsValidResponseTo(new IFSFServiceRequest("Diagnosis", "POS2", "12")));
        }

        [Fact]
        public void AFileBlockReadsBackAndABadBlockIsRefused()
        {
            // 0xCBF43926 is the standard CRC-32 check value for the ASCII digits 123456789, so the
            // test also pins CRC32.Compute to that algorithm.
            byte[] file = Encoding.ASCII.GetBytes("123456789");
            IFSFFileUploadRequest request = new IFSFFileUploadRequest("Output", "POS1", "20", "1");
            request.BlockInfo = new BlockInfo("journal.dat", new DateTime(2026, 12, 10, 15, 30, 5), file.Length,
                CRC32.Compute(file), 0, 1, new ByteArray(file));

            IFSFFileUploadRequest received = (IFSFFileUploadRequest)IFSFDeviceRequest.Parse(Xml(request));
            BlockInfo info = received.BlockInfo;

            Assert.Equal("journal.dat", info.Filename);
            Assert.Equal(new DateTime(2026, 12, 10, 15, 30, 5), info.Timestamp);
            Assert.Equal(0xCBF43926u, info.FileCRC);
            Assert.Equal(1, info.TotalBlocks);
            Assert.Equal(new ByteArray(file), info.Block);
            Assert.IsType<IFSFFileUploadResponse>(IFSFDeviceResponse.Parse(Xml(received.GenerateResponse(IFSFResult.Success))));
            IFSFFileUploadRequest noCRC = new IFSFFileUploadRequest("Output", "POS1", "21", "1");
            // With no FileCRC given, the parsed block's FileCRC is null rather than zero.
            noCRC.BlockInfo = new BlockInfo { Filename = "journal.dat", FileSize = file.Length, TotalBlocks = 1, Block = new ByteArray(file) };
            Assert.Null(((IFSFFileUploadRequest)IFSFDeviceRequest.Parse(Xml(noCRC))).BlockInfo.FileCRC);

            XmlDocument document = Xml(request);
            XmlElement block = (XmlElement)document.SelectSingleNode("//Block");
            // The CRC attribute is edited directly in the XML: uppercase hex without a prefix is
            // accepted when it matches, and a value one off is refused with ApplicationException.
            block.SetAttribute("CRC", "CBF43926");
            Assert.Equal(0, new IFSFFileUploadRequest(document).BlockInfo.BlockIndex);
            block.SetAttribute("CRC", "CBF43927");
            Assert.Throws<ApplicationException>(() => new IFSFFileUploadRequest(document).BlockInfo);
            block.RemoveAttribute("CRC");
            // A Size of 8 against the 9 bytes of the block is refused in the same way, with no CRC
            // attribute present.
            block.SetAttribute("Size", "8");
            Assert.Throws<ApplicationException>(() => new IFSFFileUploadRequest(document).BlockInfo);
        }
    }
}
