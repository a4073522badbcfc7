// Stand-in for the com.mytools framework's byte collection: a growing first-in-first-out run of
// bytes, with only the members SerialTool calls.
using System;

namespace com.mytools.framework.collection {

	public class ByteArrayCollection{
		private byte[] data;
		private int start = 0;
		private int count = 0;

		private ByteArrayCollection(int capacity){
			data = new byte[Math.Max(capacity, 16)];
		}

		public static ByteArrayCollection Allocate(int capacity){
			return Allocate(capacity, true);
		}

		/// <summary>locked: whether calls lock; this stand-in always locks, which serves both.</summary>
		public static ByteArrayCollection Allocate(int capacity, bool locked){
			return new ByteArrayCollection(capacity);
		}

		public void Put(byte[] content){
			Put(content, 0, content.Length);
		}

		public void Put(byte[] content, int offset, int length){
			lock(this){
				if(start + count + length > data.Length){
					byte[] grown = new byte[Math.Max(data.Length * 2, count + length)];
					Array.Copy(data, start, grown, 0, count);
					data = grown;
					start = 0;
				}
				Array.Copy(content, offset, data, start + count, length);
				count += length;
			}
		}

		/// <summary>Puts one byte, the value's low 8 bits.</summary>
		public void Put(int content){
			Put(new byte[]{(byte)content});
		}

		public int Length(){
			lock(this){
				return count;
			}
		}

		/// <summary>A copy of length bytes from offset; nothing is removed.</summary>
		public byte[] Peep(int offset, int length){
			lock(this){
				if(offset + length > count){
					throw new ArgumentOutOfRangeException("length");
				}
				byte[] result = new byte[length];
				Array.Copy(data, start + offset, result, 0, length);
				return result;
			}
		}

		public byte GetByte(){
			return GetBytes(1)[0];
		}

		public byte[] GetBytes(int length){
			lock(this){
				byte[] result = Peep(0, length);
				start += length;
				count -= length;
				return result;
			}
		}

		public byte[] GetBytes(){
			lock(this){
				return GetBytes(count);
			}
		}

		public void Clear(){
			lock(this){
				start = 0;
				count = 0;
			}
		}
	}
}
