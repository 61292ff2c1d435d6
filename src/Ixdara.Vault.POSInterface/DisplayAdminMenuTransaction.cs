/*
 * Merchant transaction with no fields of its own. It sends only its ID, which is a new GUID string
 * when none is given.
 */
namespace Ixdara.Vault.POSInterface
{
    using System;

    public class DisplayAdminMenuTransaction : MerchantTransaction
    {
        public DisplayAdminMenuTransaction()
            : base(Guid.NewGuid().ToString())
        {
        }

        public DisplayAdminMenuTransaction(string txID)
            : base(txID)
        {
        }

        internal override void SetOutputFields(Common.FieldCollection outputFields)
        {
            base.SetOutputFields(outputFields);
        }
    }
}
