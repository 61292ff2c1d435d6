/*
 * Holds a card's PAN, expiry date and card type as read-only values, set either directly or from a
 * transaction's response fields.
 */
using Ixdara.Vault.Common;

namespace Ixdara.Vault.POSInterface
{
	#region CardInfo

	public class CardInfo
	{ public CardInfo(string pan, string expiry, string cardType)
		{ PAN      = pan;
		  ExpiryDate = expiry;
		  CardType = cardType;
		}

    /// <summary>
    /// UnknownVaultTransaction.SetOutputFields uses this to read the card details out of a
    /// response.
    /// </summary>
    public CardInfo(FieldCollection outputFields)
		{ PAN      = outputFields.GetField<string>(VaultField.CardPAN, null);
		  ExpiryDate = outputFields.GetField<string>(VaultField.CardExpiry, null);
		  CardType = outputFields.GetField<string>(VaultField.CardType, null); }

		#region Properties

		public string PAN
		{ get; private set; }

		public string ExpiryDate
		{ get; private set; }

		public string CardType
		{ get; private set; }

		#endregion
	}

	#endregion
}
