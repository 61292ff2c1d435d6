/*
 * Holds a transaction's input and output field collections: callers fill the input collection
 * through InputFields, the base transaction reads it via GetInputFields, and results arrive
 * through SetOutputFields, which readers then see through OutputFields.
 */
namespace Ixdara.Vault.POSInterface
{
    #region Base Vault transaction classes

    /// <summary>
    /// Generic Vault transaction with freely settable input fields
    /// </summary>
    public class GenericVaultTransaction : Ixdara.Vault.POSInterface.VaultTransaction
    {
        private Common.FieldCollection _inputFields;
        private Common.FieldCollection _outputFields;

        /// <summary>
        /// Creates new Vault transaction with specified reference ID
        /// </summary>
        /// <param name="txID">Transaction reference ID</param>
        public GenericVaultTransaction(string txID)
            : base(txID)
        {
            this._inputFields = new Ixdara.Vault.Common.FieldCollection();
            this._outputFields = new Ixdara.Vault.Common.FieldCollection();
        }

        /// <summary>
        /// Returns the same instance that InputFields exposes, so any fields a caller has added
        /// before this call are the ones handed over.
        /// </summary>
        internal override Ixdara.Vault.Common.FieldCollection GetInputFields()
        {
            return _inputFields;
        }

        internal override void SetOutputFields(Ixdara.Vault.Common.FieldCollection outputFields)
        {
            // Stores a new FieldCollection built from the argument rather than keeping the
            // caller's reference.
            _outputFields = new Ixdara.Vault.Common.FieldCollection(outputFields);
        }

        public Ixdara.Vault.Common.FieldCollection InputFields
        {
            get { return _inputFields; }
            private set { this._inputFields = value; }
        }

        public Ixdara.Vault.Common.FieldCollection OutputFields
        {
            get { return _outputFields; }
            private set { this._outputFields = value; }
        }
    }
    #endregion
}
