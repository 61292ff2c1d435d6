/*
 * Base for money transactions. It adds a currency code and the card restrictions to the merchant
 * input fields, and builds transaction and card info from the vault's output fields. Each
 * restriction is sent under its list position. The vault reports the applied restriction by that
 * index, which is mapped back into the same list. The list must therefore keep its order between
 * sending and reading the result.
 */
namespace Ixdara.Vault.POSInterface
{
    using System;
    using System.Collections.Generic;
    using Common;

    public abstract class FinancialTransaction : MerchantTransaction
    {
        /// <summary>
        /// Default code sent when no currency is set.
        /// </summary>
        private string txCurrency_ = "XXX";

        public FinancialTransaction(string txID)
            : base(txID)
        {
            CardRestrictions = new List<Common.CardRestriction>();
        }

        public List<CardRestriction> CardRestrictions { get; private set; }

        public string TransactionCurrency
        {
            get
            {
                return txCurrency_;
            }

            set
            {
                // Only the length is checked, so lowercase such as "usd" is accepted as given.
                if (value.Length != 3)
                    throw new ArgumentException("Must be a 3 letter currency code as per ISO4217");

                txCurrency_ = value;
            }
        }

        public TransactionInfo TxInfo { get; private set; }

        public CardInfo CardInfo { get; private set; }

        public CardRestriction CardRestrictionApplied { get; private set; }

        internal override FieldCollection GetInputFields()
        {
            FieldCollection fieldValues = base.GetInputFields();

            fieldValues.SetField(VaultField.TxCurrency, txCurrency_);

            int index = 0;
            foreach (CardRestriction item in CardRestrictions)
            {
                string serialized = string.Format("{0}:{1}", item.CardPrefix, item.TransactionType);

                // Keys are the restriction field name suffixed with .0, .1 and so on in list
                // order. Values are "prefix:type", so a prefix of 4 with type Sale gives "4:Sale".
                fieldValues.SetField(string.Format("{0}.{1}", VaultField.CardRestriction, index), serialized);
                index++;
            }

            return fieldValues;
        }

        internal override void SetOutputFields(FieldCollection outputFields)
        {
            base.SetOutputFields(outputFields);

            TxInfo = new TransactionInfo(outputFields);
            CardInfo = new CardInfo(outputFields);

            // With no index field, CardRestrictionApplied keeps its previous value, which is null
            // on a fresh transaction.
            if (outputFields.HasField(VaultField.CardRestrictionIndex))
            {
                int index = outputFields.GetField<int>(VaultField.CardRestrictionIndex);
                CardRestrictionApplied = CardRestrictions[index];
            }
        }
    }
}
