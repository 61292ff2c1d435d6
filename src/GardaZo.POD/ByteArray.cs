using System;
using System.Collections;

using GardaZo.POD.Encoders;

namespace GardaZo.POD
{
	/// <summary>
	/// This is a collection class specialized for byte[] arrays.
	/// It allows simple appending, comparison and string conversion
	/// operations to make it simpler to form and compare complex byte[] 
	/// structures.
	/// </summary>
	[Serializable()]
	public class ByteArray : ICollection
	{
		/// <summary>
		/// Start with an empty buffer so that Count, Equals, Append and the enumerator never meet a
		/// null array.
		/// </summary>
		public ByteArray()
		{
			this.buffer_ = new byte[0];
		}

		public ByteArray(int size)
		{
			this.buffer_ = new byte[size];
		}

		public ByteArray(int size, byte filler)
		{
			this.buffer_ = new byte[size];
			// Every byte is set to filler; for example, (3, 0xFF) gives FF FF FF.
			for (int i=0; i<size; ++i) buffer_[i] = filler;
		}

		/// <summary>
		/// This constructor will clone the buffer you pass it.
		/// </summary>
		/// <param name="bytes">a bytes array</param>
		public ByteArray(byte[] bytes)
		{
			// Clone copies the array, so later writes to the caller's array are not seen here. A
			// null array throws NullReferenceException.
			buffer_ = (byte[])bytes.Clone();
		}

		/// <summary>
		/// Initialize this byte array from another.
		/// </summary>
		/// <param name="bytes">byte array to use</param>
		/// <param name="clone">true to make a copy</param>
		public ByteArray(byte[] bytes, bool clone)
		{
			if (clone)
			{
				buffer_ = (byte[])bytes.Clone();
			}
			else
			{
				// Without clone the caller's array is shared, so a write through either reference
				// is seen by both.
				buffer_ = bytes;
			}
		}

		/// <summary>
		/// This copy constructor will clone the internal buffer of the
		/// object you pass it.
		/// </summary>
		/// <param name="bytes"></param>
		public ByteArray(ByteArray bytes)
		{
			buffer_ = (byte[])bytes.buffer_.Clone();
		}

		/// <summary>
		/// Returns the buffer for the object.  This returns the 
		/// actual internal buffer, not a copy.
		/// </summary>
		/// <returns></returns>
		public byte[] ToBytes()
		{
			// Callers that modify the returned array modify this object. After an Append, a
			// reference obtained earlier no longer tracks it, because Append replaces the buffer.
			return buffer_;
		}

		public byte[] Bytes
		{
			get { return buffer_; }
		}

		public override bool Equals(object obj)
		{
			bool isEqual = false;

			byte[] otherBuffer = null;

			// Equals accepts a ByteArray or a raw byte[]. Null or any other type compares unequal.
			if (obj is ByteArray)
			{
				otherBuffer = ((ByteArray)obj).buffer_;
			}
			else
			{
				otherBuffer = obj as byte[];
			}
		
			if (otherBuffer != null)
			{
				// Arrays of different lengths are never equal. Two empty arrays are equal. The
				// loop stops at the first differing byte.
				if (this.buffer_.Length == otherBuffer.Length)
				{
					int i = 0;
					isEqual = true;
					while (i < buffer_.Length && isEqual)
					{
						isEqual = (buffer_[i] == otherBuffer[i]);
						++i;
					}
				}
			}

			return isEqual;
		}


		public override int GetHashCode()
		{
			// The hash is seeded with the length and then folded as hash*31+b. For example, {1,2}
			// gives 2*31+1=63, then 63*31+2=1955. Equal contents always give equal hashes, as
			// Equals requires.
			int hash = buffer_.Length;
			foreach (byte b in buffer_) hash = hash * 31 + b;
			return hash;
		}



		public override string ToString()
		{
			return StringEncoder.Decode(this, PODEncoding.Hex);
		}

		public void Append(byte b)
		{
			// Each Append allocates a new array and copies the old one, so n single-byte appends
			// copy on the order of n*n bytes in total.
			byte[] newBuf = new byte[buffer_.Length+1];
			buffer_.CopyTo(newBuf, 0);
			newBuf[buffer_.Length] = b;
			buffer_ = newBuf;
		}

		public void Append(byte b, int count)
		{
			byte[] newBuf = new byte[buffer_.Length+count];
			buffer_.CopyTo(newBuf, 0);
			for (int i=0; i<count; ++i)
				newBuf[buffer_.Length+i] = b;
			buffer_ = newBuf;
		}

		public void Append(byte[] bytes)
		{
			byte[] newBuf = new byte[buffer_.Length+bytes.Length];
			buffer_.CopyTo(newBuf, 0);
			for (int i=0; i<bytes.Length; ++i)
				newBuf[buffer_.Length+i] = bytes[i];
			buffer_ = newBuf;
		}

		public void Append(ByteArray bytes)
		{
			// The other array's contents are copied in, so later changes to it do not affect this
			// one.
			Append(bytes.ToBytes());
		}

		/// <summary>
		/// Gets a subset of bytes from this byte array in
		/// a new byte array container.
		/// </summary>
		/// <param name="index">index where to start from</param>
		/// <param name="length">number of bytes to grab</param>
		/// <returns></returns>
		public ByteArray SubArray(int index, int length)
		{
			// The result is an independent copy. If index+length runs past the end, the loop
			// throws IndexOutOfRangeException.
			ByteArray subset = new ByteArray(length);
			for (int i=0; i<length; ++i)
			{
				subset.buffer_[i] = buffer_[index+i];
			}
			return subset;
		}






		public bool IsSynchronized
		{
			get
			{
				return false;
			}
		}

		public int Count
		{
			get
			{
				return buffer_.Length;
			}
		}



		public void CopyTo(System.Array array, int index)
		{
			buffer_.CopyTo(array, index);
		}

		public void CopyInto(ByteArray bytes, int count, int fromPos, int toPos)
		{
			// This writes through the target's indexer, so the target must already hold
			// toPos+count bytes; it is not grown.
			for (int i=0; i<count; ++i)
				bytes[toPos+i] = buffer_[fromPos+i];
		}

		public byte this[int index]
		{
			get { return buffer_[index]; }
			set { buffer_[index] = value; }                
		}


		public object SyncRoot
		{
			// SyncRoot is the instance itself. Nothing in this class locks on it.
			get { return this; }
		}

		public IEnumerator GetEnumerator()
		{
			return new Enumerator(buffer_);
		}



		/// <summary>
		/// The enumerator captures the array present when GetEnumerator was called. An Append
		/// during enumeration replaces the buffer, so enumeration continues over the old contents.
		/// </summary>
		private class Enumerator : IEnumerator
		{
			private byte[] buffer_;
			private int pos_ = -1;
			

			public Enumerator(byte[] buffer)
			{
				if (buffer != null)
				{
					buffer_ = buffer;
				}
				else
				{
					buffer_ = new byte[0];
				}
			}

			public void Reset()
			{
				pos_ = -1;
			}

			public object Current
			{
				// Reading Current before the first MoveNext, or after MoveNext has returned false,
				// throws IndexOutOfRangeException.
				get { return buffer_[pos_]; }
			}

			public bool MoveNext()
			{
				return (++pos_ < buffer_.Length);
			}
		}


		// member variables

		private byte[] buffer_ = null;
		
	}
}
