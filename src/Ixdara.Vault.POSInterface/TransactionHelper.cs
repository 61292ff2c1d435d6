/*
 * Extends a vault transaction with caller-supplied extra request fields and keeps the response
 * fields for callers to read. GetInputFields merges AdditionalInputFields into the base request
 * fields. SetOutputFields passes the response to the base class and then keeps a new
 * FieldCollection built from it. UnknownVaultTransaction also builds transaction and card details
 * from that same response.
 */
using Ixdara.Vault.Common;

namespace Ixdara.Vault.POSInterface
{
	#region TransactionHelper

	public abstract class TransactionHelper : VaultTransaction
	{
		public TransactionHelper(string txID) : base(txID)
		{ AdditionalInputFields = new FieldCollection();
		  OutputFields = new FieldCollection(); }

		#region Properties

		public FieldCollection AdditionalInputFields
		{ get;
		  private set; }

		public FieldCollection OutputFields
		{ get;
		  private set; }

		#endregion

		#region Protected/internal methods

		/// <summary>
		/// Fields added to AdditionalInputFields before the request is sent are merged into the
		/// base fields here.
		/// </summary>
		internal override FieldCollection GetInputFields()
		{ FieldCollection fields = base.GetInputFields();
		  fields.MergeFields(AdditionalInputFields);
		  return fields; }

		internal override void SetOutputFields(FieldCollection outputFields)
		{ base.SetOutputFields(outputFields);
		  OutputFields = new FieldCollection(outputFields); }

		#endregion
    }

	#endregion

	#region UnknownVaultTransaction

	public class UnknownVaultTransaction : TransactionHelper
	{ public UnknownVaultTransaction(string txID) : base(txID) {}

	  #region Properties
		
	  public TransactionInfo TxInfo
	  { get; private set; }

	  public CardInfo CardInfo
	  { get; private set; }
	
	  #endregion

	  #region Internal methods

		/// <summary>
		/// The base handling runs first, so OutputFields is updated before TxInfo and CardInfo are
		/// rebuilt from the same response.
		/// </summary>
		internal override void SetOutputFields(FieldCollection outputFields)
		{ base.SetOutputFields(outputFields);
		  TxInfo = new TransactionInfo(outputFields);
		  CardInfo = new CardInfo(outputFields); }

	  #endregion
	}

	#endregion
}
