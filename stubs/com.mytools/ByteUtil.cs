// Stand-in for the com.mytools framework's byte helpers, with only the members SerialTool calls.
// Numbers are big-endian; the CRC is CRC-16/MODBUS.
namespace com.mytools.framework.tools.collection {

	public static class ByteUtil{

		public static bool Equal(byte[] a, byte[] b){
			if(a.Length != b.Length){
				return false;
			}
			for(int i = 0; i < a.Length; i++){
				if(a[i] != b[i]){
					return false;
				}
			}
			return true;
		}

		public static byte[] Int2Byte(int value){
			return new byte[]{(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value};
		}

		public static byte[] Short2Byte(short value){
			return new byte[]{(byte)(value >> 8), (byte)value};
		}

		/// <summary>The unsigned big-endian value of the bytes given.</summary>
		public static int Byte2Int(byte[] data){
			return (int)Byte2Long(data);
		}

		public static long Byte2Long(byte[] data){
			long value = 0;
			foreach(byte b in data){
				value = (value << 8) | b;
			}
			return value;
		}

		public static int CRC16(byte[] data, int offset, int length){
			int crc = 0xFFFF;
			for(int i = offset; i < offset + length; i++){
				crc ^= data[i];
				for(int bit = 0; bit < 8; bit++){
					crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
				}
			}
			return crc;
		}
	}
}
