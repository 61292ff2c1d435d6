/*
 * Holds one sale line made of a product code, unit of measure, quantity and total amount, with the
 * unit price derived from them; FieldCollection writes and reads it field by field.
 */
using System;

namespace Ixdara.Vault.Common
{
	/// <summary>
	/// Provides a single sale line item in a transaction.
	/// </summary>
	[Serializable()]
	public class SaleItem
	{
		public SaleItem(string code, string units, decimal quantity, decimal amount)
		{
			// Only the constructor checks the amount; quantity is not checked here.
			if (amount < 0) throw new ArgumentOutOfRangeException("amount", "amount must not be negative");

			ProductCode = code;
			UnitMeasure = units;
			Quantity = quantity;
			TotalAmount = amount;
		}

		/// <summary>
		/// Builds an item with no code or units and a quantity of 1, so UnitAmount equals the
		/// amount.
		/// </summary>
		public static SaleItem GeneralGoodsAndServices(decimal amount)
		{
			return new SaleItem(null, null, 1m, amount);
		}

		private string productCode_;
		public string ProductCode
		{ 
			get { return productCode_; }
			set { productCode_ = value; }
		}

		private string unitMeasure_;
		public string UnitMeasure
		{ 
			get { return unitMeasure_; }
			set { unitMeasure_ = value; }
		}

		private decimal quantity_;
		public decimal Quantity
		{ 
			get { return quantity_; }
			set { quantity_ = value; }
		}

		private decimal totalAmount_;
		public decimal TotalAmount
		{ 
			get { return totalAmount_; }
			set { totalAmount_ = value; }
		}

		public decimal UnitAmount
		{
			// Divides the total by the quantity, e.g. a total of 10 and a quantity of 4 gives 2.5;
			// a zero quantity throws DivideByZeroException.
			get { return this.TotalAmount/Quantity; }
		}

		public override bool Equals(object obj)
		{
			bool equal = false;
			SaleItem other = obj as SaleItem;
			if (other != null)
			{
				equal = other.ProductCode == ProductCode &&
					other.Quantity == Quantity &&
					other.TotalAmount == TotalAmount &&
					other.UnitMeasure == UnitMeasure;
			}
			return equal;
		}

		public override string ToString()
		{
			return string.Format("[Code={0},Quantity={1},Units={2},Total={3}]",
				this.ProductCode, this.Quantity, this.UnitMeasure,
				this.TotalAmount);
		}

		public override int GetHashCode()
		{
			// Uses only the product code, so items that are equal under Equals always share a
			// hash; a null code hashes to 0.
			return ProductCode == null ? 0 : ProductCode.GetHashCode();
		}
	}
}
