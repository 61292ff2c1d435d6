/*
 * Checks that each message type listed in Messages survives a round trip. ToRaw builds a frame,
 * and ReadBack splits it the way a reader does, using the header to learn how many bytes follow
 * and handing those to FromRaw. Further tests check that text fields come back unchanged. They
 * also check that FromRaw and GetPayloadSize throw InvalidVXLinkMessageException on a corrupted
 * checksum, a corrupted header, or correctly checksummed payloads whose contents are refused.
 */
using System.Collections.Generic;
using System.Text;
using GardaZo.POD;
using Ixdara.Common.VXLink;
using Xunit;

namespace Ixdara.Vault.POSInterface.Tests
{
    public class VXLinkTests
    {
        /// <summary>
        /// Supplies eighteen message instances to the theory, each of a different class, requests
        /// and responses alike, built with sample numbers and texts.
        /// </summary>
        public static IEnumerable<object[]> Messages()
        {
            yield return new object[] { new VXLinkStartPurchaseMessage(1, 2, 1250) };
            yield return new object[] { new VXLinkStartPurchasePlusCashMessage(3, 0, 1000, 2000) };
            yield return new object[] { new VXLinkStartCashOutMessage(4, 1, 5000) };
            yield return new object[] { new VXLinkStartRefundMessage(5, 0, 300) };
            yield return new object[] { new VXLinkStartLogonMessage(6, 0) };
            yield return new object[] { new VXLinkStartSettlementMessage(7, 3) };
            yield return new object[] { new VXLinkStartReprintReceiptMessage(8, 0) };
            yield return new object[] { new VXLinkStartDisplayAdminMenuMessage(9, 0) };
            yield return new object[] { new VXLinkGetReceiptRequest(10, 0) };
            yield return new object[] { new VXLinkGetReceiptResponse(10, 0, "TOTAL,$12.50,APPROVED") };
            yield return new object[] { new VXLinkResultRequest(11, 2) };
            yield return new object[] { new VXLinkResultResponse(11, 2, VXLinkResult.ApprovedWithSig) };
            yield return new object[] { new VXLinkConfigurePrintingRequest(true) };
            yield return new object[] { new VXLinkConfigurePrintingResponse(false) };
            yield return new object[] { new VXLinkPrinterReadyRequest() };
            yield return new object[] { new VXLinkPrinterReadyResponse(VXLinkPrintResult.NotReady) };
            yield return new object[] { new VXLinkPrintRequest("ABC") };
            yield return new object[] { new VXLinkPrintResponse(VXLinkPrintResult.PrinterError) };
        }

        /// <summary>
        /// Reads a raw frame back as a reader does: the 4-byte header gives the count to read.
        /// </summary>
        private static VXLinkMessage ReadBack(ByteArray raw)
        {
            // The header alone gives the payload size, which must equal everything after the
            // header. A mismatch means ToRaw wrote a header that disagrees with its payload.
            int size = VXLinkMessage.GetPayloadSize(raw.SubArray(0, VXLinkMessage.HeaderSize));
            Assert.Equal(raw.Count - VXLinkMessage.HeaderSize, size);
            // FromRaw gets the bytes after the header, the payload and its trailing LRC, and
            // builds the message from them.
            return VXLinkMessage.FromRaw(raw.SubArray(VXLinkMessage.HeaderSize, size));
        }

        [Theory]
        [MemberData(nameof(Messages))]
        public void EachMessageTypeReadsBackFromItsRawFrame(VXLinkMessage message)
        {
            VXLinkMessage read = ReadBack(message.ToRaw());

            // Matching both the runtime type and the payload shows that FromRaw chose the same
            // class and rebuilt the same fields.
            Assert.IsType(message.GetType(), read);
            Assert.Equal(message.GetPayload(), read.GetPayload());
        }

        [Fact]
        public void TextFieldsKeepEveryCharacter()
        {
            Assert.Equal("ABC", ((VXLinkPrintRequest)ReadBack(new VXLinkPrintRequest("ABC").ToRaw())).PrintText);
            // The receipt text holds commas, which separate fields in payloads such as those
            // passed to Frame below, so this checks that such text comes back whole.
            Assert.Equal("A,B,C", ((VXLinkGetReceiptResponse)ReadBack(new VXLinkGetReceiptResponse(1, 0, "A,B,C").ToRaw())).ReceiptText);
            Assert.Equal(VXLinkResult.Declined, ((VXLinkResultResponse)ReadBack(new VXLinkResultResponse(1, 0, VXLinkResult.Declined).ToRaw())).Result);
        }

        [Fact]
        public void BadFramesAreRefused()
        {
            ByteArray raw = new VXLinkStartCashOutMessage(4, 1, 5000).ToRaw();
            // Drops the 4-byte header, leaving what FromRaw expects. Flipping every bit of the
            // last byte makes the LRC disagree with the payload.
            ByteArray badLRC = raw.SubArray(4, raw.Count - 4);
            badLRC[badLRC.Count - 1] ^= 0xFF;
            ByteArray badHeader = raw.SubArray(0, 4);
            // Replaces the header's second byte so that GetPayloadSize refuses the header.
            badHeader[1] = (byte)'3';

            Assert.Throws<InvalidVXLinkMessageException>(() => VXLinkMessage.FromRaw(badLRC));
            Assert.Throws<InvalidVXLinkMessageException>(() => VXLinkMessage.GetPayloadSize(badHeader));
            // Frame computes a correct LRC for these payloads, so their refusal comes from the
            // contents, not the checksum.
            Assert.Throws<InvalidVXLinkMessageException>(() => VXLinkMessage.FromRaw(Frame("XX,1,2")));
            Assert.Throws<InvalidVXLinkMessageException>(() => VXLinkMessage.FromRaw(Frame("CO,four,1,5000")));
        }

        /// <summary>
        /// A payload and its LRC, as a reader has it after the header.
        /// </summary>
        private static ByteArray Frame(string payload)
        {
            ByteArray frame = new ByteArray(Encoding.ASCII.GetBytes(payload));
            // The LRC is the XOR of every payload byte; for "AB" it is 0x41 ^ 0x42 = 0x03.
            byte lrc = 0;
            foreach (byte b in frame.Bytes)
            {
                lrc ^= b;
            }
            // The LRC is appended after the payload, so the last byte of the frame is the
            // checksum.
            frame.Append(lrc);
            return frame;
        }
    }
}
