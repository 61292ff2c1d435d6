/*
 * Transaction that, once the base class has read its outputs, keeps the track 2 data returned by
 * the vault. The value is null when that field is absent.
 */
namespace Ixdara.Vault.POSInterface
{
    using System;
    using Common;

    public class CardSwipeTransaction : TransactionHelper
    {
        public CardSwipeTransaction() : base(Guid.NewGuid().ToString())
        {
        }

        public CardSwipeTransaction(string txID)
            : base(txID)
        {
        }
        
        internal override void SetOutputFields(FieldCollection outputFields)
        {
            base.SetOutputFields(outputFields);

            Track2Data = outputFields.GetField<string>(VaultField.Track2Data, null);
        }

        public string Track2Data { get; private set; }
    }
}
