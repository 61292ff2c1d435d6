/*
 * Transaction base that holds a merchant index from 0 to 7 and adds it to the input fields built
 * by the base class.
 */
namespace Ixdara.Vault.POSInterface
{
    using System;

    public class MerchantTransaction : TransactionHelper
    {
        private int merchantIndex_ = 0;

        public MerchantTransaction(string txID)
            : base(txID)
        {
        }

        public int MerchantIndex
        {
            get
            {
                return merchantIndex_;
            }

            set
            {
                // Out-of-range values throw and leave the current index unchanged.
                if (value < 0 || value > 7)
                    throw new ArgumentException("merchant index must be between 0 and 7");

                merchantIndex_ = value;
            }
        }

        internal override Common.FieldCollection GetInputFields()
        {
            Common.FieldCollection fieldValues = base.GetInputFields();

            // Index 0 is sent as no field at all, so only indexes 1 to 7 appear in the inputs.
            if (merchantIndex_ != 0)
            {
                fieldValues.SetField(Common.VaultField.MerchantIndex, merchantIndex_);
            }

            return fieldValues;
        }
    }
}
