/*
 * Merchant transaction with no extra fields. Only its ID is sent, a fresh GUID string when none is
 * given.
 */
namespace Ixdara.Vault.POSInterface
{
    using System;

    using Common;

    public class ReprintReceiptTransaction : MerchantTransaction
    {
        public ReprintReceiptTransaction() : base(Guid.NewGuid().ToString())
        {
        }

        public ReprintReceiptTransaction(string txID) : base(txID)
        {
        }
    }
}
