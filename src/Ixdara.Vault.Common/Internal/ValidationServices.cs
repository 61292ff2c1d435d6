/*
 * Cleans and checks point-of-sale and lane identifiers: whitespace is stripped, POS IDs are
 * limited to 8 characters and lane IDs to 40, and null or blank input falls back to
 * AdapterArguments.DefaultPOSID or the machine name.
 */
using System;
using GardaZo.POD;
using GardaZo.POD.Encoders;

using Ixdara.Vault.Common;

namespace Ixdara.Vault.Common.Internal
{

   
	public static class ValidationServices
	{
		public static string NormalisePOSID(string posIdentifier)
		{
			string result = AdapterArguments.DefaultPOSID;
			if (posIdentifier != null)
			{
				// For example " AB 12 " becomes "AB12"; input made only of whitespace becomes
				// empty here and takes the default on the next line.
				result = RemoveWhitespaceAndTruncate(posIdentifier, 8);
				if (result.Length == 0) result = AdapterArguments.DefaultPOSID;
			}
			return result;
		}

		public static bool IsPOSIDValid(string posIdentifier)
		{
			bool result = true;
			if (posIdentifier != null)
			{
				// Truncating to 9 rather than 8 keeps one extra character, so any stripped ID
				// longer than 8 shows up as length 9; null counts as valid because normalising
				// replaces it with the default.
				if (RemoveWhitespaceAndTruncate(posIdentifier, 8+1).Length > 8)
				{
					result = false;
				}
			}
			return result;
		}

		public static string NormaliseLaneID(string laneIdentifier)
		{
			string result = System.Environment.MachineName;
			if (laneIdentifier != null)
			{
				result = RemoveWhitespaceAndTruncate(laneIdentifier, 40);
				if (result.Length == 0) result = System.Environment.MachineName;
			}
			return result;
		}

		public static bool IsLaneIDValid(string laneIdentifier)
		{
			bool result = true;
			if (laneIdentifier != null)
			{
				if (RemoveWhitespaceAndTruncate(laneIdentifier, 40+1).Length > 40)
				{
					result = false;
				}
			}
			return result;
		}

		private static string RemoveWhitespaceAndTruncate(string str, int maxLen)
		{
			System.Text.RegularExpressions.Regex rxWs = new System.Text.RegularExpressions.Regex(@"\s");
			string result = rxWs.Replace(str, "");
			if (result.Length <= maxLen) return result;

			return result.Substring(0, maxLen);
		}
	}


}
