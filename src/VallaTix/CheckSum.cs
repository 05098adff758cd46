namespace VallaTix
{
	public static class CheckSum
	{
		// Modbus RTU CRC-16, one byte: start at 0xFFFF; a frame followed by its CRC (low byte first) gives 0
		public static ushort SumCRC16(byte b, ushort chk)
		{
			chk ^= b;
			// 0xA001 is the polynomial 0x8005 bit-reversed, so bits are taken low bit first.
			for (int i = 0; i < 8; i++)
			{
				if ((chk & 1) != 0)
					chk = (ushort)((chk >> 1) ^ 0xA001);
				else
					chk >>= 1;
			}
			return chk;
		}

		// CCITT CRC-16 of the first len bytes of buf, initial value 0xFFFF
		public static ushort CRC_ITT(byte[] buf, ushort len)
		{
			ushort chk = 0xFFFF;
			// len must not exceed buf.Length, or buf[i] throws.
			for (ushort i = 0; i < len; i++)
			{
				chk ^= (ushort)(buf[i] << 8);
				for (int j = 0; j < 8; j++)
				{
					if ((chk & 0x8000) != 0)
						chk = (ushort)((chk << 1) ^ 0x1021);
					else
						chk <<= 1;
				}
			}
			return chk;
		}
	}
}
