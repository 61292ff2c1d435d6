using System;

namespace Ixdara.Vault.Common
{
    /// <summary>
    /// Represents a quantity of currency in major units together with its currency code.
    /// </summary>
    [Serializable]
    public class CurrencyAmount
    {
        private string currencyCode_ = "XXX";
        private decimal amount_ = 0.0M;

        /// <summary>
        /// Initializes a new instance of the <see cref="CurrencyAmount"/> class with default currency code of 
        /// "XXX" (undefined currency).
        /// </summary>
        public CurrencyAmount()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CurrencyAmount"/> class in the specified currency.
        /// </summary>
        /// <param name="currencyCode">The currency code.</param>
        /// <param name="amountInMajorUnits">The amount in major units.</param>
        public CurrencyAmount(string currencyCode, decimal amountInMajorUnits)
        {
            // The code is stored unchecked. FieldCollection.Write later requires it to be at least
            // three characters.
            this.currencyCode_ = currencyCode;
            this.amount_ = amountInMajorUnits;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CurrencyAmount"/> class with default currency code of 
        /// "XXX" (undefined currency).
        /// </summary>
        /// <param name="amountInMajorUnits">The amount in major units.</param>
        public CurrencyAmount(decimal amountInMajorUnits)
        {
            this.currencyCode_ = "XXX";
            this.amount_ = amountInMajorUnits;
        }

        /// <summary>
        /// Gets the currency code.
        /// </summary>
        public string CurrencyCode
        {
            get { return currencyCode_; }
        }

        /// <summary>
        /// Gets the amount in major units.
        /// </summary>
        public decimal Amount
        {
            get { return amount_; }
        }

        /// <summary>
        /// Equal only when both the code and the amount match. The code comparison is
        /// case-sensitive, and the decimal comparison ignores scale, so 1.0 equals 1.00.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool eq = false;

            CurrencyAmount amt = obj as CurrencyAmount;
            if (amt != null)
            {
                if (amt.currencyCode_ == this.currencyCode_)
                {
                    eq = (amt.amount_ == this.amount_);
                }
            }

            return eq;
        }

        /// <summary>
        /// Converts the object to a string.
        /// </summary>
        /// <returns>String representation of the object.</returns>
        public override string ToString()
        {
            // There is no separator between code and amount, e.g. "XXX12.50". The amount is
            // formatted in the current culture.
            return string.Format("{0}{1}", currencyCode_, amount_);
        }

        /// <summary>
        /// Hashing only the amount stays consistent with Equals, because equal instances always
        /// have equal amounts.
        /// </summary>
        public override int GetHashCode()
        {
            return amount_.GetHashCode();
        }
    }
}
