namespace Ixdara.Vault.POSInterface
{
    using Common;

    /// <summary>
    /// Base of the transactions that a VaultSessionEx runs.
    /// </summary>
    public abstract class VaultTransaction
    {
        /// <summary>
        /// Creates a transaction with the POS's reference ID.
        /// </summary>
        /// <param name="txID">Transaction reference ID</param>
        protected VaultTransaction(string txID)
        {
            // The reference ID is sent with every request and resend.
            TxID = txID;
        }

        /// <summary>The POS's reference ID of the transaction</summary>
        public string TxID { get; private set; }

        /// <summary>The result of the last run of the transaction</summary>
        public TransactionResult Result { get; private set; }

        /// <summary>True while the result is not known (the adapter may still have one)</summary>
        public bool IsResultInDoubt
        {
            get { return Result == TransactionResult.Unknown; }
        }

        /// <summary>Begins a new run of the transaction</summary>
        internal void Start()
        {
            // Both Start and Restart clear the previous outcome, so IsResultInDoubt is true until
            // CompleteTransaction records a result other than Unknown.
            Result = TransactionResult.Unknown;
        }

        /// <summary>Begins a resend of the transaction</summary>
        internal void Restart()
        {
            Result = TransactionResult.Unknown;
        }

        internal void CompleteTransaction(TransactionResult result)
        {
            Result = result;
        }

        /// <summary>The fields that the adapter receives to run the transaction</summary>
        internal virtual FieldCollection GetInputFields()
        {
            FieldCollection fields = new FieldCollection();
            // TxType is the runtime class name, so renaming a subclass changes what the adapter
            // receives.
            fields.SetField(VaultField.TxType, GetType().Name);
            fields.SetField(VaultField.TxID, TxID);
            return fields;
        }

        /// <summary>The fields that ask the adapter to send again its response to this transaction</summary>
        internal FieldCollection GetResendResponseFields()
        {
            // Built from the base fields only, not from GetInputFields. Overrides add nothing
            // here, and TxID alone ties the resend to the earlier run.
            FieldCollection fields = new FieldCollection();
            fields.SetField(VaultField.TxType, GetType().Name);
            fields.SetField(VaultField.TxID, TxID);
            fields.SetField(VaultField.Repeat, true);
            return fields;
        }

        /// <summary>Takes the fields of the adapter's response</summary>
        internal virtual void SetOutputFields(FieldCollection outputFields)
        {
        }
    }
}
