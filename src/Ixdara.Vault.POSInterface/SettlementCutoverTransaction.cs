/*
 * Merchant transaction whose result includes a settlement receipt. The receipt is read from the
 * receipt image output field after the base fields, and is null when the vault returns none.
 */
namespace Ixdara.Vault.POSInterface
{
    using System;

    public class SettlementCutoverTransaction : MerchantTransaction
    {
        public SettlementCutoverTransaction() : base(Guid.NewGuid().ToString())
        {
        }

        public SettlementCutoverTransaction(string txID)
            : base(txID)
        {
        }

        internal override void SetOutputFields(Common.FieldCollection outputFields)
        {
            base.SetOutputFields(outputFields);

            SettlementReceipt = outputFields.GetField<string>(Common.VaultField.ReceiptImage, null);
        }

        public string SettlementReceipt { get; private set; }
    }
}
