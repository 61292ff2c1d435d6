/*
 * Exception used when a VXLink message cannot be parsed or its fields mapped.
 */
using System;

namespace Ixdara.Common.VXLink
{
	public class InvalidVXLinkMessageException : Exception
	{
		public InvalidVXLinkMessageException(string message)
			: base(message)
		{
		}
	}
}
