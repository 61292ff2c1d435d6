// STAND-IN: the card terminal behind the Vault adapter, a device. It answers each request of the POS
// from the request itself, one test card and one spending limit; it keeps its answers and the totals
// to settle in memory only.
using System;
using System.Collections.Generic;
using System.Text;
using Ixdara.Vault.Common;

namespace Zalledex.Vault.Adapter
{
    /// <summary>
    /// Sends a receipt to the POS; true if it was printed.
    /// </summary>
    public delegate bool ReceiptPrinter(string receipt, PrintType printType, TransactionResult result, string pan);

    /// <summary>
    /// The stand-in terminal: answers a request's fields with the response's fields.
    /// </summary>
    public class Terminal
    {
        /// <summary>The card that every transaction is made with</summary>
        public const string TestCardPAN = "4564456445644564";
        public const string TestCardExpiry = "12/30";
        public const string TestCardType = "VISA";

        /// <summary>The largest amount approved; above it the card is declined</summary>
        public const decimal SpendingLimit = 500.00m;

        private ReceiptPrinter printer_;
        private Dictionary<string, FieldCollection> responses_ = new Dictionary<string, FieldCollection>();
        private string lastReceipt_ = null;
        private int cashOutCount_ = 0;
        private decimal cashOutTotal_ = 0m;
        private int refundCount_ = 0;
        private decimal refundTotal_ = 0m;

        public Terminal(ReceiptPrinter printer)
        {
            printer_ = printer;
        }

        public FieldCollection Process(FieldCollection request)
        {
            string txID = request.GetField<string>(VaultField.TxID, null);
            if (request.GetField<bool>(VaultField.Repeat, false))
            {
                if (txID != null && responses_.ContainsKey(txID))
                {
                    return responses_[txID];
                }
                return Answer(request, TransactionResult.InvalidTxID, "UNKNOWN TRANSACTION", null);
            }

            FieldCollection response;
            switch (request.GetField<string>(VaultField.TxType, null))
            {
                case "CashOutTransaction":
                    response = Financial(request, "CASH OUT", request.GetField<decimal>(VaultField.CashAmount, 0m), ref cashOutCount_, ref cashOutTotal_);
                    break;
                case "RefundTransaction":
                    response = Financial(request, "REFUND", request.GetField<decimal>(VaultField.SaleAmount, 0m), ref refundCount_, ref refundTotal_);
                    break;
                case "CardSwipeTransaction":
                    response = Answer(request, TransactionResult.Success, "CARD READ", "CARD SWIPE");
                    response.SetField(VaultField.Track2Data, string.Format(";{0}={1}{2}101?", TestCardPAN, TestCardExpiry.Substring(3, 2), TestCardExpiry.Substring(0, 2)));
                    break;
                case "SettlementCutoverTransaction":
                    response = Answer(request, TransactionResult.Success, "SETTLED", string.Format(
                        "SETTLEMENT CUTOVER\nCASH OUT {0,4} {1,12:0.00}\nREFUND   {2,4} {3,12:0.00}\nTOTAL    {4,4} {5,12:0.00}",
                        cashOutCount_, cashOutTotal_, refundCount_, refundTotal_, cashOutCount_ + refundCount_, cashOutTotal_ - refundTotal_));
                    cashOutCount_ = refundCount_ = 0;
                    cashOutTotal_ = refundTotal_ = 0m;
                    break;
                case "UploadOfflineTransaction":
                    response = Answer(request, TransactionResult.Success, "OFFLINE UPLOAD COMPLETE", "OFFLINE UPLOAD\n0 TRANSACTIONS PENDING");
                    break;
                case "DisplayAdminMenuTransaction":
                    response = Answer(request, TransactionResult.Success, "ADMIN MENU CLOSED", null);
                    break;
                case "ReprintReceiptTransaction":
                    if (lastReceipt_ == null)
                    {
                        response = Answer(request, TransactionResult.Failure, "NO RECEIPT TO REPRINT", null);
                    }
                    else
                    {
                        response = Answer(request, TransactionResult.Success, "RECEIPT REPRINTED", lastReceipt_);
                        printer_(lastReceipt_, PrintType.CustomerReceipt, TransactionResult.Success, TestCardPAN);
                    }
                    break;
                default:
                    response = Answer(request, TransactionResult.Failure, "UNKNOWN TRANSACTION TYPE", null);
                    break;
            }

            if (txID != null)
            {
                responses_[txID] = response;
            }
            return response;
        }

        /// <summary>
        /// Approves the amount up to the spending limit unless a card restriction refuses the card,
        /// prints the customer receipt and counts an approval for the settlement.
        /// </summary>
        private FieldCollection Financial(FieldCollection request, string title, decimal amount, ref int count, ref decimal total)
        {
            int restrictionIndex = -1;
            CardRestriction restriction = null;
            for (int i = 0; request.HasField(VaultField.CardRestriction + "." + i) && restriction == null; ++i)
            {
                string[] parts = request.GetField<string>(VaultField.CardRestriction + "." + i).Split(':');
                CardRestriction candidate = new CardRestriction(parts[0], (PermittedTransactionType)Enum.Parse(typeof(PermittedTransactionType), parts[1]));
                if (candidate.Matches(TestCardPAN))
                {
                    restriction = candidate;
                    restrictionIndex = i;
                }
            }

            TransactionResult result = TransactionResult.Success;
            string resultText = "APPROVED";
            if (restriction != null && restriction.TransactionType == PermittedTransactionType.None)
            {
                result = TransactionResult.Failure;
                resultText = "CARD NOT ACCEPTED";
            }
            else if (amount > SpendingLimit)
            {
                result = TransactionResult.Failure;
                resultText = "DECLINED";
            }

            string currency = request.GetField<string>(VaultField.TxCurrency, "XXX");
            StringBuilder lines = new StringBuilder(title);
            for (int i = 1; request.HasField(VaultField.SaleItem + i); ++i)
            {
                SaleItem item = request.GetField<SaleItem>(VaultField.SaleItem + i);
                lines.AppendFormat("\n{0} {1} x {2:0.00} {3:0.00}", item.ProductCode ?? "GOODS", item.Quantity, item.UnitAmount, item.TotalAmount);
            }
            lines.AppendFormat("\nAMOUNT {0} {1:0.00}", currency, amount);

            FieldCollection response = Answer(request, result, resultText, lines.ToString());
            response.SetField(VaultField.TxCurrency, currency);
            if (restriction != null)
            {
                response.SetField(VaultField.CardRestrictionIndex, restrictionIndex);
            }

            string receipt = response.GetField<string>(VaultField.ReceiptImage);
            lastReceipt_ = receipt;
            printer_(receipt, PrintType.CustomerReceipt, result, TestCardPAN);

            if (result == TransactionResult.Success)
            {
                count++;
                total += amount;
            }
            return response;
        }

        /// <summary>
        /// Builds a response: the fields every answer has, and a receipt of the given lines with the card and the result.
        /// </summary>
        private FieldCollection Answer(FieldCollection request, TransactionResult result, string resultText, string lines)
        {
            string txID = request.GetField<string>(VaultField.TxID, "");
            string authCode = result == TransactionResult.Success ? ((txID.GetHashCode() & 0x7FFFFFFF) % 1000000).ToString("D6") : "";

            StringBuilder receipt = new StringBuilder("VAULT STAND-IN TERMINAL\n");
            receipt.AppendFormat("TXID {0}\n", txID);
            if (lines != null)
            {
                receipt.AppendLine(lines);
            }
            receipt.AppendFormat("CARD ************{0} {1}\n", TestCardPAN.Substring(TestCardPAN.Length - 4), TestCardType);
            receipt.AppendFormat("{0} {1}\n", result.ToString().ToUpper(), resultText);
            if (authCode.Length > 0)
            {
                receipt.AppendFormat("AUTH {0}\n", authCode);
            }

            FieldCollection response = new FieldCollection();
            response.SetField(VaultField.TxID, txID);
            response.SetField(VaultField.Result, result.ToString());
            response.SetField(VaultField.ResultText, resultText);
            response.SetField(VaultField.TimeStamp, DateTime.Now);
            response.SetField(VaultField.CardPAN, TestCardPAN);
            response.SetField(VaultField.CardExpiry, TestCardExpiry);
            response.SetField(VaultField.CardType, TestCardType);
            response.SetField(VaultField.AuthCode, authCode);
            response.SetField(VaultField.ReceiptImage, receipt.ToString());
            return response;
        }
    }
}
