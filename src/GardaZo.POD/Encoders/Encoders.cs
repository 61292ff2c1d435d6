using System;
using System.Text;

namespace GardaZo.POD.Encoders
{
	/// <summary>
	/// The byte order used to encode numbers.
	/// </summary>
	public enum NumberEncoding
	{
		/// <summary>Most significant byte first.</summary>
		MSB,
	}

	/// <summary>
	/// Encodes integers as a fixed number of bytes.
	/// </summary>
	public static class IntegerEncoder
	{
		/// <summary>
		/// Encodes the lowest size bytes of value.
		/// </summary>
		public static ByteArray Encode(long value, int size, NumberEncoding encoding)
		{
			// Bytes are written from the last index backwards, so index 0 is the most significant.
			// Bytes above size are dropped. For example, Encode(0x010203, 2) gives 02 03. A
			// negative value fills with FF through the arithmetic shift: Encode(-1, 2) gives FF
			// FF.
			ByteArray bytes = new ByteArray(size);
			for (int i = size - 1; i >= 0; --i)
			{
				bytes[i] = (byte)value;
				value >>= 8;
			}
			return bytes;
		}

		/// <summary>
		/// Decodes the first size bytes of bytes as an unsigned number.
		/// </summary>
		/// <exception cref="ArgumentException">bytes holds fewer than size bytes.</exception>
		public static long Decode(ByteArray bytes, int size, NumberEncoding encoding)
		{
			// Bytes beyond size are ignored.
			if (bytes.Count < size)
			{
				throw new ArgumentException("too few bytes to decode", "bytes");
			}
			long value = 0;
			for (int i = 0; i < size; ++i)
			{
				// Sizes up to 4 give values from 0 to 4294967295. With size 8 and the top bit set,
				// the result is negative.
				value = (value << 8) | bytes[i];
			}
			return value;
		}
	}

	/// <summary>
	/// Encodes strings with a character encoding.
	/// </summary>
	public static class StringEncoder
	{
		public static ByteArray Encode(string value, Encoding encoding)
		{
			return new ByteArray(encoding.GetBytes(value), false);
		}

		public static string Decode(ByteArray bytes, Encoding encoding)
		{
			return encoding.GetString(bytes.Bytes, 0, bytes.Count);
		}
	}

	/// <summary>
	/// Encodes decimals losslessly as the four integers of decimal.GetBits.
	/// </summary>
	public static class DecimalEncoder
	{
		public static ByteArray Encode(decimal value)
		{
			ByteArray bytes = new ByteArray();
			// GetBits yields four ints (low, mid and high mantissa words, then sign and scale), so
			// the encoding is always 16 bytes.
			foreach (int part in decimal.GetBits(value))
			{
				bytes.Append(IntegerEncoder.Encode(part, 4, NumberEncoding.MSB));
			}
			return bytes;
		}

		/// <exception cref="ArgumentException">bytes is not an encoded decimal.</exception>
		public static decimal Decode(ByteArray bytes)
		{
			if (bytes.Count != 16)
			{
				throw new ArgumentException("a decimal is encoded in 16 bytes", "bytes");
			}
			int[] parts = new int[4];
			for (int i = 0; i < 4; ++i)
			{
				// The long is cast back to int in an unchecked context, which restores the sign:
				// 0xFFFFFFFF becomes -1. The decimal constructor throws ArgumentException if the
				// flags word is invalid.
				parts[i] = (int)IntegerEncoder.Decode(bytes.SubArray(i * 4, 4), 4, NumberEncoding.MSB);
			}
			return new decimal(parts);
		}
	}

	/// <summary>
	/// Encodes bytes as text of two hex digits a byte.
	/// </summary>
	public class HexEncoding : Encoding
	{
		public ByteArray GetByteArray(string hex)
		{
			return new ByteArray(GetBytes(hex), false);
		}

		public string GetString(ByteArray bytes)
		{
			return GetString(bytes.Bytes, 0, bytes.Count);
		}

		public override int GetByteCount(char[] chars, int index, int count)
		{
			// Two characters make one byte, and an odd trailing character is ignored. For example,
			// "ABC" counts as 1 byte.
			return count / 2;
		}

		/// <exception cref="FormatException">the text is not hex digits.</exception>
		public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
		{
			int count = charCount / 2;
			for (int i = 0; i < count; ++i)
			{
				// Each pair is parsed as base 16, in either case. A non-hex pair throws
				// FormatException.
				bytes[byteIndex + i] = System.Convert.ToByte(new string(chars, charIndex + i * 2, 2), 16);
			}
			return count;
		}

		public override int GetCharCount(byte[] bytes, int index, int count)
		{
			return count * 2;
		}

		public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
		{
			for (int i = 0; i < byteCount; ++i)
			{
				// X2 always gives two uppercase digits: 0x0A becomes "0A".
				bytes[byteIndex + i].ToString("X2").CopyTo(0, chars, charIndex + i * 2, 2);
			}
			return byteCount * 2;
		}

		public override int GetMaxByteCount(int charCount)
		{
			return charCount / 2;
		}

		public override int GetMaxCharCount(int byteCount)
		{
			return byteCount * 2;
		}
	}

	/// <summary>
	/// The encodings that the framework adds to System.Text's.
	/// </summary>
	public static class PODEncoding
	{
		/// <summary>
		/// HexEncoding holds no state, so this single instance is shared by all callers.
		/// </summary>
		public static readonly HexEncoding Hex = new HexEncoding();
	}
}
