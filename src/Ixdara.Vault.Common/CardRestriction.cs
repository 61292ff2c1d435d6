/*
 * Pairs a card-number prefix with a permitted transaction type and an optional caller-supplied
 * tag, and tests whether a card number starts with that prefix.
 */
using System;

namespace Ixdara.Vault.Common
{
    public class CardRestriction
    {
        /// <summary>
        /// With this constructor Tag stays null.
        /// </summary>
        public CardRestriction(string prefix, PermittedTransactionType transactionType)
        {
            CardPrefix = prefix;
            
            TransactionType = transactionType;
        }

        public CardRestriction(string prefix, PermittedTransactionType transactionType, object tag)
        {
            CardPrefix = prefix;
            TransactionType = transactionType;
            Tag = tag;
        }

        public string CardPrefix
        {
            get
            {
                return prefix_;
            }

            private set
            {
                // The prefix is trimmed before both checks and stored trimmed, so " 4567 " is kept
                // as "4567". Only the length is checked, not whether the characters are digits. A
                // null prefix fails in Trim with NullReferenceException.
                if(value.Trim().Length > 6)
                {
                    throw new ArgumentException("prefix must have between 1 to 6 digits");
                }
                if(value.Trim().Length < 1)
                {
                    throw new ArgumentException("prefix must have between 1 to 6 digits");
                }
                prefix_ = value.Trim();
            }
        }

        public bool Matches(string pan)
        {
            bool result = false;
            // A card number shorter than the prefix never matches. The comparison is ordinal and
            // the card number is not trimmed, so prefix "4567" matches "4567001122" but not "
            // 4567001122".
            if(pan.Length >= prefix_.Length)
            {
                string panPrefix = pan.Substring(0, prefix_.Length);
                result = (panPrefix == prefix_);
            }
            return result;
        }

        public PermittedTransactionType TransactionType { get; private set; }
        public object Tag { get; private set; }
        private string prefix_;
    }
}
