/*
 * Builds and parses framed VXLink messages. A frame is the ASCII characters V and 2, a two-byte
 * big-endian payload length, the comma-separated ASCII payload and a one-byte XOR check of the
 * payload. ToRaw produces that frame from a subclass's GetPayload text. On receipt, GetPayloadSize
 * reads the four header bytes to learn how many bytes follow, and FromRaw checks those bytes,
 * splits the payload and picks the concrete class from its leading code. Each concrete message
 * shown has a string[] constructor, invoked by reflection from FromRaw, and a typed constructor
 * for sending.
 */
using System;
using System.Collections.Generic;
using System.Text;

using GardaZo.POD;
using GardaZo.POD.Encoders;

namespace Ixdara.Common.VXLink
{
    /// <summary>
    /// Base class for all VXLink Message objects.
    /// </summary>
    public abstract class VXLinkMessage
    {
        protected VXLinkMessage(){}

        /// <summary>
        /// Maps the leading payload field to the class built for it; a trailing ? selects a
        /// different class from the same two letters without it.
        /// </summary>
        private static Dictionary<string, Type> typeMap_ = new Dictionary<string, Type>();

        static VXLinkMessage()
        {
            typeMap_.Add("PR",	typeof(VXLinkStartPurchaseMessage));
            typeMap_.Add("PC",	typeof(VXLinkStartPurchasePlusCashMessage));
            typeMap_.Add("CO",	typeof(VXLinkStartCashOutMessage));
            typeMap_.Add("RF",	typeof(VXLinkStartRefundMessage));
            typeMap_.Add("LO",	typeof(VXLinkStartLogonMessage));
            typeMap_.Add("SC",	typeof(VXLinkStartSettlementMessage));
            typeMap_.Add("RR",	typeof(VXLinkStartReprintReceiptMessage));
            typeMap_.Add("DA",	typeof(VXLinkStartDisplayAdminMenuMessage));
            typeMap_.Add("GR?", typeof(VXLinkGetReceiptRequest));
            typeMap_.Add("GR",	typeof(VXLinkGetReceiptResponse));
            typeMap_.Add("RS?", typeof(VXLinkResultRequest));
            typeMap_.Add("RS",	typeof(VXLinkResultResponse));
            typeMap_.Add("CP?", typeof(VXLinkConfigurePrintingRequest));
            typeMap_.Add("CP",	typeof(VXLinkConfigurePrintingResponse));
            typeMap_.Add("RP?", typeof(VXLinkPrinterReadyRequest));
            typeMap_.Add("RP",	typeof(VXLinkPrinterReadyResponse));
            typeMap_.Add("PT?", typeof(VXLinkPrintRequest));
            typeMap_.Add("PT", typeof(VXLinkPrintResponse));
        }

        /// <summary>
        /// The header is 'V', '2' and the two length bytes.
        /// </summary>
        public static int HeaderSize {get{ return 4;}}

        /// <summary>
        /// Returns the number of bytes after the header, which is the payload length plus one for
        /// the check byte; a header announcing 10 payload bytes gives 11.
        /// </summary>
        public static int GetPayloadSize(ByteArray header)
        {
            if (IsVXLinkMessage(header) == false)
            {
                throw new InvalidVXLinkMessageException("Incorrect Header Identifier");
            }

            return (int)IntegerEncoder.Decode(header.SubArray(2,2), 2, NumberEncoding.MSB) + 1;
        }

        public abstract string GetPayload();

        public ByteArray ToRaw()
        {
            byte lrc = 0;
            string payload = GetPayload();
            // Frame size is the payload plus 5, four header bytes and one check byte; a
            // 10-character payload gives a 15-byte frame.
            ByteArray buffer = new ByteArray(payload.Length + 5);

            buffer[0] = (byte)'V';
            buffer[1] = (byte)'2';

            // Big-endian length, so 10 becomes 0x00 then 0x0A.
            ByteArray lengthBytes = IntegerEncoder.Encode(payload.Length, 2, NumberEncoding.MSB);
            buffer[2] = lengthBytes[0];
            buffer[3] = lengthBytes[1];

            // Payload bytes go directly after the header; ASCII uses one byte per character, which
            // the length field relies on.
            Encoding.ASCII.GetBytes(payload,0,payload.Length, buffer.Bytes, HeaderSize);

            // The check byte XORs only the payload bytes, not the header, matching FromRaw, which
            // is given the bytes after the header.
            for (int i = 0; i < payload.Length; ++i)
            {
                lrc ^= buffer[HeaderSize + i];
            }

            buffer[buffer.Count - 1] = lrc;
            return buffer;
        }

        /// <summary>
        /// Reads only the first two bytes, so the buffer must hold at least two.
        /// </summary>
        public static bool IsVXLinkMessage(ByteArray buffer)
        {
            return (buffer[0] == (byte)'V' && buffer[1] == (byte)'2');
        }

        /// <summary>
        /// Expects the bytes after the header, payload then check byte, as sized by GetPayloadSize.
        /// For the payload PR,7,1,500 plus its check byte, length is 10, the XOR of those ten bytes
        /// must equal the last byte, and the code PR selects the purchase class.
        /// </summary>
        public static VXLinkMessage FromRaw(ByteArray buffer)
        {
            int length = buffer.Count - 1;
            byte calculatedLRC = 0;
            byte lrc = buffer[length];

            for (int i = 0; i < length; ++i)
            {
                calculatedLRC ^= buffer[i];
            }

            if (lrc != calculatedLRC)
            {
                throw new InvalidVXLinkMessageException("LRC mismatch");
            }

            string payload = Encoding.ASCII.GetString(buffer.Bytes, 0, length);
            string[] parts = null;

            // Print requests keep everything after PT?, as one field, so commas inside the printed
            // text are not split.
            if (payload.StartsWith("PT?,"))
            {
                parts = new string[2];
                parts[0] = "PT?";
                parts[1] = payload.Substring("PT?,".Length,
                    payload.Length - "PT?,".Length);
            }
            else if (payload.StartsWith("GR,"))
            {
                // Receipt responses split into exactly four parts: two comma-delimited fields
                // after GR, then the remainder, which may itself contain commas; GR,a,b,x,y gives
                // GR, a, b and x,y.
                int firstComma = payload.IndexOf(',', 3);
                int secondComma = payload.IndexOf(',', firstComma + 1);
                
                parts = new string[4];
                parts[0] = "GR";
                parts[1] = payload.Substring(3, firstComma - 3);
                parts[2] = payload.Substring(firstComma + 1, secondComma
                    - firstComma - 1);
                parts[3] = payload.Substring(secondComma + 1, payload.Length
                    - secondComma - 1);
            }
            else
            {
                // Other payloads split on every comma, and the first part is the code.
                parts = payload.Split(',');
            }

            if (typeMap_.ContainsKey(parts[0]))
            {
                try
                {
                    // Finds the public constructor taking string[] and passes all the parts,
                    // including the code in parts[0].
                    return (VXLinkMessage)typeMap_[parts[0]].GetConstructor(new Type[]
                        {typeof(string[])}).Invoke(new object[] {parts});
                }
                catch (System.Reflection.TargetInvocationException ex)
                {
                    // the constructor's own refusal, e.g. "unable to parse message"
                    throw ex.InnerException;
                }
            }
            else
            {
                // A code absent from the map is rejected here.
                throw new InvalidVXLinkMessageException("Unknown Function Type");
            }
        }
    }

    public abstract class VXLinkStandardMessage : VXLinkMessage
    {
        protected VXLinkStandardMessage() { 
        }

        /// <summary>
        /// Transaction ID and merchant index are the first two fields after the code in each start
        /// command shown here.
        /// </summary>
        public int TxID { get; protected set; }

        public int MerchantIndex { get; protected set; }

    }

    public abstract class VXLinkStartCommandMessage : VXLinkStandardMessage
    {
        protected VXLinkStartCommandMessage() {}

        /// <summary>
        /// Start commands count as financial unless a subclass overrides this.
        /// </summary>
        public virtual bool IsFinancial{ get{ return true;}}
    }

    public class VXLinkStartPurchaseMessage : VXLinkStartCommandMessage
    {
        /// <summary>
        /// Reads fields 1 to 3 after the code; a missing field or non-integer text becomes
        /// InvalidVXLinkMessageException, and extra fields are ignored.
        /// </summary>
        public VXLinkStartPurchaseMessage(string[] parts)
        {
            try
            {
                TxID = int.Parse(parts[1]);
                MerchantIndex = int.Parse(parts[2]);
                Amount = int.Parse(parts[3]);
            }
            catch
            {
                throw new InvalidVXLinkMessageException("unable to parse message");
            }
        }

        public VXLinkStartPurchaseMessage(int txID, int merchantIndex, int amount)
        {
            TxID = txID;
            MerchantIndex = merchantIndex;
            Amount = amount;
        }
        
        /// <summary>
        /// Writes the fields in the order the string[] constructor reads them, so TxID 7, merchant
        /// 1 and amount 500 give PR,7,1,500.
        /// </summary>
        public override string GetPayload()
        {
            return string.Format("PR,{0},{1},{2}", TxID, MerchantIndex, Amount);
        }

        public int Amount { get; private set;}
    }  

    public class VXLinkStartPurchasePlusCashMessage : VXLinkStartCommandMessage
    {
        public VXLinkStartPurchasePlusCashMessage(int txID, int merchantIndex, int saleAmount,
            int cashAmount)
        {
            TxID = txID;
            MerchantIndex = merchantIndex;
            SaleAmount = saleAmount;
            CashAmount = cashAmount;
        }

        /// <summary>
        /// Parses like the purchase message but with four numeric fields: sale amount in parts[3]
        /// and cash amount in parts[4].
        /// </summary>
        public VXLinkStartPurchasePlusCashMessage(string[] parts) 
        {
            try
            {
                TxID = int.Parse(parts[1]);
                MerchantIndex = int.Parse(parts[2]);
                SaleAmount = int.Parse(parts[3]);
                CashAmount = int.Parse(parts[4]);
            }
            catch
            {
                throw new InvalidVXLinkMessageException("unable to parse message");
            }
        }

        public override string GetPayload()
        {
            // Sale amount comes before cash amount, matching parts[3] and parts[4] in the parser.
            return string.Format("PC,{0},{1},{2},{3}", TxID, MerchantIndex,
                SaleAmount, CashAmount);
        }

        public int SaleAmount { get; private set;}

        public int CashAmount { get; private set;}
    }

    public class VXLinkStartCashOutMessage : VXLinkStartCommandMessage
    {
        public VXLinkStartCashOutMessage(int txID, int merchantIndex, int cashAmount)
        {
            TxID = txID;
            MerchantIndex = merchantIndex;
            CashAmount = cashAmount;
        }

        /// <summary>
        /// The cash amount sits in parts[3], the position that holds the amount in the purchase
        /// message.
        /// </summary>
        public VXLinkStartCashOutMessage(string[] parts)
        {
            try
            {
                TxID = int.Parse(parts[1]);
                MerchantIndex = int.Parse(parts[2]);
                CashAmount = int.Parse(parts[3]);
            }
            catch
            {
                throw new InvalidVXLinkMessageException("unable to parse message");
            }
        }
        
        public override string GetPayload()
        {
            return string.Format("CO,{0},{1},{2}", TxID, MerchantIndex, CashAmount);
        }

        public int CashAmount { get; private set;}
    }

    public class VXLinkStartRefundMessage : VXLinkStartCommandMessage
    {
        public VXLinkStartRefundMessage(int txID, int merchantIndex, int amount)
        {
            TxID = txID;
            MerchantIndex = merchantIndex;
            Amount = amount;
        }

        /// <summary>
        /// Uses the same three-field layout as the purchase message; only the RF code differs.
        /// </summary>
        public VXLinkStartRefundMessage(string[] parts)
        {
            try
            {
                TxID = int.Parse(parts[1]);
                MerchantIndex = int.Parse(parts[2]);
                Amount = int.Parse(parts[3]);
            }
            catch
            {
                throw new InvalidVXLinkMessageException("unable to parse message");
            }
        }

        public override string GetPayload()
        {
            return string.Format("RF,{0},{1},{2}", TxID, MerchantIndex, Amount);
        }

        public int Amount { get; private set;}
    }
}
