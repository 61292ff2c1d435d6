/*
 * Base class for printing messages that converts VXLinkPrintResult values to and from two-letter
 * wire codes. It uses two static dictionaries that are filled once, in the static constructor,
 * before any subclass calls ConvertResult or ConvertString.
 */
using System.Collections.Generic;

namespace Ixdara.Common.VXLink
{
	public abstract class VXLinkPrintingMessage : VXLinkMessage
	{
		/// <summary>
		/// The two maps must stay exact mirrors. A new result value has to be added to both, or
		/// encoding and decoding stop round-tripping.
		/// </summary>
		static VXLinkPrintingMessage()
		{
			stringToPrinterResultMap_ = 
				new Dictionary<string, VXLinkPrintResult>();
			
			printerResultToStringMap_ = 
				new Dictionary<VXLinkPrintResult, string>();
			
			stringToPrinterResultMap_.Add("NR", VXLinkPrintResult.NotReady);
			stringToPrinterResultMap_.Add("OK", VXLinkPrintResult.OK);
			stringToPrinterResultMap_.Add("PE", VXLinkPrintResult.PrinterError);

			printerResultToStringMap_.Add(VXLinkPrintResult.NotReady, "NR");
			printerResultToStringMap_.Add(VXLinkPrintResult.OK, "OK");
			printerResultToStringMap_.Add(VXLinkPrintResult.PrinterError, "PE");
		}

		/// <summary>
		/// Encodes a result, so PrinterError gives "PE". Any enum value outside the three mapped
		/// ones, such as a cast integer, throws InvalidVXLinkMessageException.
		/// </summary>
		protected static string ConvertResult(VXLinkPrintResult result)
		{
			if (printerResultToStringMap_.ContainsKey(result))
			{
				return printerResultToStringMap_[result];
			}
			else
			{
				throw new InvalidVXLinkMessageException("unable to map printer result");
			}
		}

		/// <summary>
		/// Decoding uses the dictionary's default case-sensitive comparer, so "ok" or " OK" is
		/// rejected. A null code throws ArgumentNullException from ContainsKey.
		/// </summary>
		protected static VXLinkPrintResult ConvertString(string result)
		{
			if (stringToPrinterResultMap_.ContainsKey(result))
			{
				return stringToPrinterResultMap_[result];
			}
			else
			{
				throw new InvalidVXLinkMessageException("unable to parse printer result");
			}
		}

		private static Dictionary<string, VXLinkPrintResult> stringToPrinterResultMap_;
		
		private static Dictionary<VXLinkPrintResult, string> printerResultToStringMap_;
	}
}
