/*
 * Financial transaction that refunds a list of sale items. Its inputs add the sum of all item
 * totals as the sale amount, plus each item under a numbered key. The amount-only constructor
 * wraps the amount in a single general goods-and-services item.
 */
namespace Ixdara.Vault.POSInterface
{
    using System.Collections.Generic;
    using Common;

    public class RefundTransaction : FinancialTransaction
    {
        public RefundTransaction(string txID) : base(txID)
        {
            SaleItems = new List<SaleItem>();
        }

        public RefundTransaction(string txID, decimal amountInMajorUnits) : base(txID)
        {
            SaleItems = new List<SaleItem>();
            SaleItems.Add(SaleItem.GeneralGoodsAndServices(amountInMajorUnits));
        }

        public RefundTransaction(string txID, SaleItem item) : base(txID)
        {
            SaleItems = new List<SaleItem>();
            SaleItems.Add(item);
        }

        internal override FieldCollection GetInputFields()
        {
            FieldCollection fieldValues = base.GetInputFields();

            // An empty item list sends a sale amount of 0.00. Two items of 5.00 and 2.50 send
            // 7.50.
            decimal totalAmount = 0.00m;

            foreach (SaleItem item in SaleItems)
            {
                totalAmount += item.TotalAmount;
            }

            fieldValues.SetField(VaultField.SaleAmount, totalAmount);

            // Item keys are numbered from 1 in list order, unlike card restriction keys, which
            // start at 0.
            int index = 1;
            foreach (SaleItem item in SaleItems)
            {
                fieldValues.SetField(VaultField.SaleItem + index, item);
                index++;
            }

            return fieldValues;
        }

        internal override void SetOutputFields(FieldCollection outputFields)
        {
            base.SetOutputFields(outputFields);
        }

        public List<SaleItem> SaleItems { get; private set; }
    }
}
