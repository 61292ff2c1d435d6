/*
 * Merchant transaction whose result includes a receipt. The receipt is taken from the receipt
 * image output field after the base fields are read, and stays null when that field is missing.
 */
namespace Ixdara.Vault.POSInterface
{
    using System;

    public class UploadOfflineTransaction : MerchantTransaction
    {
        public UploadOfflineTransaction()
            : base(Guid.NewGuid().ToString())
        {
        }

        public UploadOfflineTransaction(string txID)
            : base(txID)
        {
        }

        internal override void SetOutputFields(Common.FieldCollection outputFields)
        {
            base.SetOutputFields(outputFields);

            Receipt = outputFields.GetField<string>(Common.VaultField.ReceiptImage, null);
        }

        public string Receipt { get; private set; }
    }
}
