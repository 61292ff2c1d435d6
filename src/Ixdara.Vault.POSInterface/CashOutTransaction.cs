/*
 * Financial transaction that carries a cash-out amount in major units. The amount is added to the
 * inputs after the base fields, so it is sent with the currency, restrictions and merchant index.
 */
namespace Ixdara.Vault.POSInterface
{
    public class CashOutTransaction : FinancialTransaction
    {
        /// <summary>
        /// Without an amount, CashOutAmount stays 0 and is still sent.
        /// </summary>
        public CashOutTransaction(string txID)
            : base(txID)
        {
        }

        public CashOutTransaction(string txID, decimal amountInMajorUnits)
            : base(txID)
        {
            CashOutAmount = amountInMajorUnits;
        }

        internal override Common.FieldCollection GetInputFields()
        {
            Common.FieldCollection fieldValues = base.GetInputFields();

            fieldValues.SetField(Common.VaultField.CashAmount, CashOutAmount);

            return fieldValues;
        }

        internal override void SetOutputFields(Common.FieldCollection outputFields)
        {
            base.SetOutputFields(outputFields);
        }

        public decimal CashOutAmount { get; set; }
    }
}
