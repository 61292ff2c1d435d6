using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.IO;

using GardaZo.POD;
using GardaZo.POD.Encoders;

namespace Ixdara.Vault.Common
{
	/// <summary>
	/// A collection of named field values that can be written to and read from
	/// a stream so that it can be exchanged between Vault server and client.
	/// 
	/// Supported field types.
	///		integer - 32 bit signed int
	///		string
	///		bool
	///		DateTime (in ticks)
	///		currency amount
	///		saleitem
	///		decimal - 96 bit decimal
	/// </summary>
	[Serializable()]
	public class FieldCollection : ISerializable
	{

		// type constants
		private const byte INT_TYPE      = 1;
		/// <summary>
		/// These bytes are the type tags written to the stream. Both ends must agree on them, and
		/// renumbering one stops earlier streams from reading back.
		/// </summary>
		private const byte STRING_TYPE   = 2;
		private const byte BOOL_TYPE     = 3;
		private const byte DATETIME_TYPE = 4;
		private const byte CURRENCY_TYPE = 5;
		private const byte SALEITEM_TYPE = 6;
		private const byte DECIMAL_TYPE	 = 7;

		// map storing the field names and values.
		private Dictionary<string, object> fields_;

		/// <summary>
		/// Creates an empty field collection object.
		/// </summary>
		public FieldCollection()
		{
			fields_ = new Dictionary<string, object>();
		}

		/// <summary>
		/// Copy constructor creates a copy of collection
		/// </summary>
		/// <param name="collection"></param>
		public FieldCollection(FieldCollection collection)
		{
			// Shallow copy: the dictionary is new, but reference values such as SaleItem are
			// shared with the source.
			fields_ = new Dictionary<string, object>(collection.fields_);
		}

		/// <summary>
		/// Creates a field collecetion from a field stream.  This is special
		/// because each field is in fields is variable lengthed.
		/// </summary>
		/// <param name="stream">the field stream</param>
		public FieldCollection(Stream stream)
		{
			fields_ = new Dictionary<string, object>();
			InitFromStream(stream);
		}

		/// <summary>
		/// Used during deserialization of a FieldCollection
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected FieldCollection(SerializationInfo info, StreamingContext context)
		{
			// Each serialization entry becomes a field, because GetObjectData writes nothing but
			// the fields.
			fields_ = new Dictionary<string, object>();
			SerializationInfoEnumerator iter = info.GetEnumerator();
			while (iter.MoveNext()) 
			{
				SerializationEntry entry = iter.Current;
				fields_.Add(entry.Name, entry.Value);
			}
		}

		public void GetObjectData(SerializationInfo info,
			StreamingContext context)
		{
			foreach (KeyValuePair<string,object> f in fields_)
			{
				info.AddValue(f.Key, f.Value);
			}
		}

		/// <summary>
		/// Inclues a field with an integer value
		/// </summary>
		/// <param name="name">field name</param>
		/// <param name="value">integer value</param>
		public void SetField(string name, int value)
		{
			fields_[name] = value;
		}

		/// <summary>
		/// Includes a field with a string value
		/// </summary>
		/// <param name="name">field name</param>
		/// <param name="value">string value</param>
		public void SetField(string name, string value)
		{
			// A null value is ignored and any existing field of that name is kept, not cleared.
			// ClearField is the way to remove a field.
			if (value != null)
			{
				fields_[name] = value;
			}
		}

		/// <summary>
		/// Includes a field with a DateTime value
		/// </summary>
		/// <param name="name">field name</param>
		/// <param name="value">DateTime value</param>
		public void SetField(string name, DateTime value)
		{
			fields_[name] = value;
		}

		/// <summary>
		/// Includes a field with a boolean value.
		/// </summary>
		/// <param name="name">field name</param>
		/// <param name="value">boolean</param>
		public void SetField(string name, bool value)
		{
			fields_[name] = value;
		}

		/// <summary>
		/// Includes a field with a CurrencyAmount value
		/// </summary>
		/// <param name="name">field name</param>
		/// <param name="value">CurrencyAmount value</param>
		public void SetField(string name, CurrencyAmount value)
		{
			// As with strings, null is ignored and the previous value is kept.
			if (value != null)
			{
				fields_[name] = value;
			}
		}

		/// <summary>
		/// Includes a field with a SaleItem value
		/// </summary>
		/// <param name="name">field name</param>
		/// <param name="value">SaleItem value</param>
		public void SetField(string name, SaleItem value)
		{
			// As with strings, null is ignored and the previous value is kept.
			if (value != null)
			{
				fields_[name] = value;
			}
		}

		/// <summary>
		/// Includes a field with a decimal value
		/// </summary>
		/// <param name="name">field name</param>
		/// <param name="value">decimal value</param>
		public void SetField(string name, decimal value)
		{
			fields_[name] = value;
		}

		/// <summary>
		/// Removes this field from the collection.  If the field does not exist
		/// in the collection, nothing is changed.
		/// </summary>
		/// <param name="name">field name</param>
		public void ClearField(string name)
		{
			if (fields_.ContainsKey(name))
			{
				fields_.Remove(name);
			}
		}

		/// <summary>
		/// Checks to see if this collection has a value state for a field.
		/// </summary>
		/// <param name="name">field name</param>
		/// <returns>true if field has a value</returns>
		public bool HasField(string name)
		{
			return fields_.ContainsKey(name);
		}

		/// <summary>
		/// Gets the value of a field.
		/// </summary>
		/// <typeparam name="T">type of the value</typeparam>
		/// <param name="name">field name</param>
		/// <returns>field value</returns>
		/// <exception cref="KeyNotFoundException">field is not present in this collection.</exception>
		/// <exception cref="InvalidCastException">the field is not of the expected type.</exception>
		public T GetField<T>(string name)
		{
			// The cast unboxes, so T must be exactly the stored type. A field set as int and read
			// as long throws InvalidCastException.
			if (!fields_.ContainsKey(name)) throw new KeyNotFoundException();
			return (T)fields_[name];
		}

		/// <summary>
		/// Gets the value of a field - testing for missing field.
		/// </summary>
		/// <typeparam name="T">type of the value</typeparam>
		/// <param name="name">field name</param>
		/// <param name="defaultValue">default value if not present in this collection</param>
		/// <returns>field value or defaultValue</returns>
		/// <exception cref="InvalidCastException">the field is not of the expected type.</exception>
		public T GetField<T>(string name, T defaultValue)
		{
			if (!fields_.ContainsKey(name)) return defaultValue;
			return (T)fields_[name];
		}

		/// <summary>
		/// Writes this field collection to the specified stream.
		/// </summary>
		/// <param name="stream">the stream object</param>
		/// <exception cref="IOException">underlying stream exception</exception>
		/// <exception cref="ArgumentException">a field's name or value takes more than 65535 bytes</exception>
		public void Write(Stream stream)
		{
			// Stream layout: a two-byte big-endian field count, then each field as built by
			// BuildField. Fields go out in dictionary order, and the reader does not depend on
			// that order.
			stream.Write(IntegerEncoder.Encode(fields_.Count, 2, NumberEncoding.MSB).Bytes, 0, 2);
			foreach (string name in fields_.Keys)
			{
				ByteArray b = FieldToBuffer(name);
				stream.Write(b.Bytes, 0, b.Count);
			}
		}

		public override bool Equals(object obj)
		{
			bool equal = false;
			FieldCollection other = obj as FieldCollection;

			if (other != null)
			{
				if (other.fields_.Count == fields_.Count)
				{
					equal = true; // so far so good.
					// Order-independent: the counts match and every key in other has an equal
					// value here.
					foreach(KeyValuePair<string,object> kvp in other.fields_)
					{
						if (!fields_.ContainsKey(kvp.Key))
						{
							equal = false;
						}
						else
						{
							if (!kvp.Value.Equals(fields_[kvp.Key]))
							{
								equal = false; 
							}
						}
					}
				}
			}

			return equal;
		}

		/// <summary>
		/// Merge another field set into this one.  Any existing fields in this object
		/// of the same name are not changed.
		/// </summary>
		/// <param name="additionalFields">fields to merge in</param>
		public void MergeFields(FieldCollection additionalFields)
		{
			// iterate over additional fields
			foreach (KeyValuePair<string,object> field in additionalFields.fields_)
			{
				// if we don't already have any value - use the value
				// of the additional fields - otherwise we leave everything
				// unchanged.
				if (!fields_.ContainsKey(field.Key))
				{
					// Values are shared with additionalFields, not copied.
					fields_.Add(field.Key, field.Value);
				}
			}
		}

		public override string ToString()
		{
			bool first = true;
			System.Text.StringBuilder b = new System.Text.StringBuilder();
			b.Append("(");
			foreach(KeyValuePair<string,object> kvp in fields_)
			{
				if (!first)
				{
					b.Append(",");
				}
				else
				{
					first = false;
				}

				// Produces text such as (Id='5',Name='x').
				b.AppendFormat("{0}='{1}'", kvp.Key, kvp.Value);
			}
            b.Append(")");

			

			return b.ToString();
		}

		public override int GetHashCode()
		{
			int hash = 0;
			foreach (KeyValuePair<string,object> kvp in fields_)
			{
				// XOR makes the hash independent of enumeration order, in line with the
				// order-independent Equals.
				hash ^= kvp.Key.GetHashCode() ^ kvp.Value.GetHashCode();
			}
			return hash;
		}

		/// <summary>
		/// Reads the next field from a stream.
		/// </summary>
		/// <param name="stream">the stream to read from</param>
		/// <exception cref="ArgumentException">if the stream does not contain valid 
		/// field data.</exception>
		private void ReadField(Stream stream)
		{
			// The field header is a type byte, a two-byte name length and a two-byte value length,
			// all big-endian. A short read at either stage means the stream is truncated.
			ByteArray header = new ByteArray(1 + 2 + 2);
			int count = ReadFully(stream, header.Bytes, 1+2+2);
			if (count == 1+2+2)
			{
				byte type = header[0];
				long nameLen = IntegerEncoder.Decode(header.SubArray(1,2), 2, NumberEncoding.MSB);
				long dataLen = IntegerEncoder.Decode(header.SubArray(3,2), 2, NumberEncoding.MSB);
				ByteArray data = new ByteArray((int)(nameLen + dataLen));
				if (ReadFully(stream, data.Bytes, data.Count) == data.Count)
				{
					AddField(type, data.SubArray(0, (int)nameLen), data.SubArray((int)nameLen, (int)dataLen));
				}
				else
				{
					throw new ArgumentException("stream does not contain a valid Field Collection");
				}
			}
			else
			{
				throw new ArgumentException("stream does not contain a valid Field Collection");
			}
		}

		/// <summary>
		/// Reads from a stream until count bytes are read or the stream ends.
		/// </summary>
		/// <returns>the number of bytes read</returns>
		private static int ReadFully(Stream stream, byte[] buffer, int count)
		{
			int total = 0, read;
			// Stream.Read may return fewer bytes than requested, hence the loop. The total falls
			// short of count only when the stream ends.
			while (total < count && (read = stream.Read(buffer, total, count - total)) > 0)
			{
				total += read;
			}
			return total;
		}

		/// <summary>
		/// Helper method that adds a field to the collection given
		/// a type, name buffer and data buffer.
		/// </summary>
		/// <param name="type">the Vault type of the field being added</param>
		/// <param name="nameBuffer">the bytes representing the field name</param>
		/// <param name="dataBuffer">the bytes representing the field value</param>
		/// <exception cref="ArgumentException">if the type is unknown.</exception>
		private void AddField(byte type, ByteArray nameBuffer, ByteArray dataBuffer)
		{
			// Names are UTF-16 (Encoding.Unicode), as BuildField writes them. A name read twice
			// makes Dictionary.Add throw ArgumentException.
			string name = StringEncoder.Decode(nameBuffer, System.Text.Encoding.Unicode);
			switch(type)
			{
				case INT_TYPE:
				{
					int val = (int)IntegerEncoder.Decode(dataBuffer, 4, NumberEncoding.MSB);
					fields_.Add(name, val);
				} break;

				case STRING_TYPE:
				{
					string val = StringEncoder.Decode(dataBuffer, System.Text.Encoding.Unicode);
					fields_.Add(name, val);
				} break;

				case BOOL_TYPE:
				{
					CheckRange(dataBuffer, 0, 1);
					// Any non-zero byte reads as true.
					bool val = (dataBuffer[0] != 0);
					fields_.Add(name, val);
				} break;

				case DATETIME_TYPE:
				{
					long val = IntegerEncoder.Decode(dataBuffer, 8, NumberEncoding.MSB);
					fields_.Add(name, new DateTime(val));
				} break;

				case CURRENCY_TYPE:
				{
					CheckRange(dataBuffer, 0, 3);
					// Exactly three bytes of UTF-8 code come before the decimal, so the code must
					// be three ASCII characters to round-trip.
					string currencyCode = StringEncoder.Decode(dataBuffer.SubArray(0,3), System.Text.Encoding.UTF8);
					decimal amount = DecimalEncoder.Decode(dataBuffer.SubArray(3, dataBuffer.Count-3));
					fields_.Add(name, new CurrencyAmount(currencyCode, amount));
				} break;

				case SALEITEM_TYPE:
				{
					// The eight-byte prefix holds four two-byte lengths: product code, quantity,
					// amount and unit of measure. Each segment is checked to lie inside the buffer
					// before it is sliced.
					CheckRange(dataBuffer, 0, 8);
					long prodCodeLen = IntegerEncoder.Decode(dataBuffer.SubArray(0,2), 2, NumberEncoding.MSB);
					long qtyLen      = IntegerEncoder.Decode(dataBuffer.SubArray(2,2), 2, NumberEncoding.MSB);
					long amtLen      = IntegerEncoder.Decode(dataBuffer.SubArray(4,2), 2, NumberEncoding.MSB);
					long uomLen      = IntegerEncoder.Decode(dataBuffer.SubArray(6,2), 2, NumberEncoding.MSB);
					CheckRange(dataBuffer, 8, prodCodeLen + qtyLen + amtLen + uomLen);
					CheckRange(dataBuffer, 8, prodCodeLen);
					CheckRange(dataBuffer, 8 + prodCodeLen, qtyLen);
					CheckRange(dataBuffer, 8 + prodCodeLen + qtyLen, amtLen);
					CheckRange(dataBuffer, 8 + prodCodeLen + qtyLen + amtLen, uomLen);
					string pcode     = null;
					// A zero-length product code or unit reads back as null, so a null written by
					// FieldToBuffer round-trips.
					if (prodCodeLen > 0)
					{
						pcode = StringEncoder.Decode(dataBuffer.SubArray(8, (int)prodCodeLen), System.Text.Encoding.Unicode);
					}
					decimal qty = DecimalEncoder.Decode(dataBuffer.SubArray((int)(8+prodCodeLen), (int)qtyLen));
					decimal amount = DecimalEncoder.Decode(dataBuffer.SubArray((int)(8+prodCodeLen+qtyLen), (int)amtLen));
					string uom = null;
					if (uomLen > 0)
					{
						uom = StringEncoder.Decode(dataBuffer.SubArray((int)(8+prodCodeLen+qtyLen+amtLen), (int)uomLen), System.Text.Encoding.Unicode);
					}
					fields_.Add(name, new SaleItem(pcode, uom, qty, amount));
				} break;

				case DECIMAL_TYPE:
				{
					decimal val = DecimalEncoder.Decode(dataBuffer);
					fields_.Add(name, val);
				} break;

				default:
					throw new ArgumentException(string.Format("Unknown field type - {0}", type));

			}
		}

		/// <summary>
		/// Helper method that encodes field name, type, value into
		/// a stream.
		/// </summary>
		/// <param name="name">field name</param>
		/// <returns>encoded field</returns>
		private ByteArray FieldToBuffer(string name)
		{
			ByteArray field = null;

			// encode the type
			if (fields_[name] is int)
			{
				ByteArray val = IntegerEncoder.Encode((int)fields_[name], 4, NumberEncoding.MSB);
				field = BuildField(name, INT_TYPE, val);
			}
			else if (fields_[name] is string)
			{
				ByteArray val = StringEncoder.Encode((string)fields_[name], System.Text.Encoding.Unicode);
				field = BuildField(name, STRING_TYPE, val);
			}
			else if (fields_[name] is bool)
			{
				ByteArray val = new ByteArray(1);
				val[0] = ((bool)fields_[name])? (byte)1 : (byte)0;
				field = BuildField(name, BOOL_TYPE, val);
			}
			else if (fields_[name] is DateTime)
			{
				DateTime dt = (DateTime)fields_[name];
				long ticks = dt.Ticks;
				ByteArray val = IntegerEncoder.Encode(ticks, 8, NumberEncoding.MSB);
				field = BuildField(name, DATETIME_TYPE, val);
			}
			else if (fields_[name] is CurrencyAmount)
			{
				CurrencyAmount amt = (CurrencyAmount)fields_[name];
				// Only the first three characters are written. A shorter code throws
				// ArgumentOutOfRangeException.
				ByteArray val = StringEncoder.Encode(amt.CurrencyCode.Substring(0,3), System.Text.Encoding.UTF8);
				val.Append(DecimalEncoder.Encode(amt.Amount));
				field = BuildField(name, CURRENCY_TYPE, val);
			}
			else if (fields_[name] is SaleItem)
			{
				SaleItem line = GetField<SaleItem>(name);
				ByteArray pcode = new ByteArray();
				if (line.ProductCode != null)
				{
					pcode = StringEncoder.Encode(line.ProductCode, System.Text.Encoding.Unicode);
				}
				ByteArray qty = DecimalEncoder.Encode(line.Quantity);
				ByteArray tot = DecimalEncoder.Encode(line.TotalAmount);
				ByteArray uom = new ByteArray();
				if (line.UnitMeasure != null)
				{
					uom = StringEncoder.Encode(line.UnitMeasure, System.Text.Encoding.Unicode);
				}
				// The layout mirrors AddField: four lengths at offsets 0, 2, 4 and 6, then the
				// segments in that order. A 4-byte product code puts the quantity at offset 12.
				ByteArray val = new ByteArray(pcode.Count + qty.Count + tot.Count + uom.Count + 8);
				IntegerEncoder.Encode(pcode.Count, 2, NumberEncoding.MSB).CopyInto(val,2,0,0);
				IntegerEncoder.Encode(qty.Count, 2, NumberEncoding.MSB).CopyInto(val,2,0,2);
				IntegerEncoder.Encode(tot.Count, 2, NumberEncoding.MSB).CopyInto(val,2,0,4);
				IntegerEncoder.Encode(uom.Count, 2, NumberEncoding.MSB).CopyInto(val,2,0,6);
				pcode.CopyInto(val,pcode.Count, 0, 8);
				qty.CopyInto(val, qty.Count, 0, 8+pcode.Count);
				tot.CopyInto(val, tot.Count, 0, 8+pcode.Count+qty.Count);
				uom.CopyInto(val, uom.Count, 0, 8+pcode.Count+qty.Count+tot.Count);
				field = BuildField(name, SALEITEM_TYPE, val);
			}
			else if (fields_[name] is decimal)
			{
				ByteArray val = DecimalEncoder.Encode((decimal)fields_[name]);
				field = BuildField(name, DECIMAL_TYPE, val);
			}

			return field;
		}

		private static void CheckRange(ByteArray buffer, long offset, long length)
		{
			if (offset < 0 || length < 0 || offset + length > buffer.Count)
			{
				throw new ArgumentException("stream does not contain a valid Field Collection");
			}
		}

		private ByteArray BuildField(string name, byte type, ByteArray valBuffer)
		{
			ByteArray nameBuffer = StringEncoder.Encode(name, System.Text.Encoding.Unicode);
			// Both lengths are written in two bytes, so anything over 65535 bytes is refused
			// before allocating. A 4-byte name with an int value gives a 13-byte field (5 + 4 +
			// 4).
			if (nameBuffer.Count > ushort.MaxValue || valBuffer.Count > ushort.MaxValue)
			{
				throw new ArgumentException("field is too long to write", name);
			}
			ByteArray field = new ByteArray(nameBuffer.Count + 5 + valBuffer.Count);
			field[0] = type;
			IntegerEncoder.Encode(nameBuffer.Count, 2,     NumberEncoding.MSB).CopyInto(field, 2, 0, 1);
			IntegerEncoder.Encode(valBuffer.Count, 2,  NumberEncoding.MSB).CopyInto(field, 2, 0, 3);
			nameBuffer.CopyInto(field, nameBuffer.Count, 0, 5);
			valBuffer.CopyInto(field, valBuffer.Count, 0, 5 + nameBuffer.Count);
			return field;
		}

		/// <summary>
		/// Initializes this field collection from a stream object.
		/// </summary>
		/// <param name="stream">the stream</param>
		/// <exception cref="ArgumentException">if the stream does not contain a valid
		/// Field stream.</exception>
		private void InitFromStream(Stream stream)
		{
			ByteArray b = new ByteArray(2);
			// A stream that ends before the two-byte count is rejected.
			if (ReadFully(stream, b.Bytes, 2) == 2)
			{
				// Reads exactly this many fields. A count of zero yields an empty collection, and
				// bytes after the last field are left unread in the stream.
				long items = IntegerEncoder.Decode(b, 2, NumberEncoding.MSB);
				for (int i=0; i<items; ++i)
				{
					ReadField(stream);
				}
			}
			else
			{
				throw new ArgumentException("stream does not contain a valid Field Collection");
			}
		}

	}
}
