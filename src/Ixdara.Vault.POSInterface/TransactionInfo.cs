/*
 * Turns the output fields of an adapter response into read-only properties, all set once in the
 * constructor. A field that is absent gives a default: null for the text fields, DateTime.MinValue
 * for the time stamp, 0 for the three amounts, and the zero value of the enum for the two enum
 * properties.
 */
using System;
using Ixdara.Vault.Common;

namespace Ixdara.Vault.POSInterface
{
	#region TransactionInfo

	public class TransactionInfo
	{
		public TransactionInfo(FieldCollection outputFields)
		{ ResultText        = outputFields.GetField<string>(VaultField.ResultText, null);
		  TimeStamp         = outputFields.GetField<DateTime>(VaultField.TimeStamp, default(DateTime));
		  AccountSelected   = GetEnum<AccountType>(outputFields, VaultField.AccountSelected);
		  ProcessingMode    = GetEnum<ProcessingMode>(outputFields, VaultField.ProcessingMode);
		  AcquirerRef       = outputFields.GetField<string>(VaultField.AcquirerRef, null);
		  AuthCode          = outputFields.GetField<string>(VaultField.AuthCode, null);
		  ReceiptImage      = outputFields.GetField<string>(VaultField.ReceiptImage, null);
		  TxCurrency        = outputFields.GetField<string>(VaultField.TxCurrency, null);
		  FinalAmount       = outputFields.GetField<decimal>(VaultField.FinalAmount, 0m);
		  TerminalTipAmount = outputFields.GetField<decimal>(VaultField.TerminalTipAmount, 0m);
		  ExtrasAmount      = outputFields.GetField<decimal>(VaultField.ExtrasAmount, 0m); }

		/// <summary>
		/// Enum fields travel as text. A missing field gives default(T). Otherwise Enum.Parse reads
		/// the text case-sensitively as a member name or a number, and throws ArgumentException on
		/// text that is neither, so one bad field stops the whole constructor.
		/// </summary>
		private static T GetEnum<T>(FieldCollection outputFields, string name)
		{ string value = outputFields.GetField<string>(name, null);
		  return value == null ? default(T) : (T)Enum.Parse(typeof(T), value); }

		#region Properties

		public string ResultText
		{ get; private set; }

		public DateTime TimeStamp
		{ get; private set; }

		public AccountType AccountSelected
		{ get; private set; }

		public ProcessingMode ProcessingMode
		{ get; private set; }

		public string AcquirerRef
		{ get; private set; }

		public string AuthCode
		{ get; private set; }

		public string ReceiptImage
		{ get; private set; }

		public string TxCurrency
		{ get; private set; }

		public decimal FinalAmount
		{ get; private set; }

		public decimal TerminalTipAmount
		{ get; private set; }

		public decimal ExtrasAmount
		{ get; private set; }

		#endregion
	}

	#endregion
}
