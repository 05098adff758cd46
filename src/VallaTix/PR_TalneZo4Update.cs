/*
 * Builds one update frame into the write stream: header bytes, object, mode, length, subfunction,
 * a little-endian flash address, the payload without trailing zero bytes, then a big-endian CRC.
 */
using System;

namespace VallaTix
{
	public class PR_TalneZo4Update : DeviceProtcol
	{
		private byte obj;
		private byte mode;
		private byte dlc;
		private byte subfunc;
		private uint Flashaddr;
		private ushort chk;
		private byte[] Buffer;

		public void UPD_DataSend(uint addr, byte[] thedata, ushort len)
		{
			Flashaddr = addr;
			obj = 0x7F;
			mode = 0x60;
			dlc = 0;
			subfunc = 4;
			Buffer = new byte[len + 8 +4 +2  ];

			ushort l = 0;
			for (ushort i = 0; i < len; i++)
			{
				if (thedata[i] != 0)
					l = (ushort)(i + 1);
			}
			Array.Copy(thedata, 0, Buffer, 12, l);

			// The length covers the payload, the subfunction and the 4 address bytes; its high
			// bits add to mode and its low byte becomes dlc.
			l += 5;
			mode += (byte)(l >> 8);
			dlc = (byte)(l & 0xff );

			// Adding the 7 leading bytes gives the count before the CRC. For a 16-byte input whose
			// last non-zero byte is index 9, l goes 10, 15 (dlc 15), 22, and 24 bytes are written.
			l += 7;

			Buffer[0] = (byte)'G';
			Buffer[1] = (byte)'F';
			Buffer[2] = (byte)'G';
			Buffer[3] = (byte)'4';

			Buffer[4] = obj;
			Buffer[5] = mode;
			Buffer[6] = dlc;
			Buffer[7] = subfunc;
			Buffer[8] = (byte)((Flashaddr >> 0) & 0xff);
			Buffer[9] = (byte)((Flashaddr >> 8) & 0xff);
			Buffer[10]= (byte)((Flashaddr >> 16) & 0xff);
			Buffer[11]= (byte)((Flashaddr >> 24) & 0xff);
			chk = CheckSum.CRC_ITT(Buffer, l);
			Buffer[l ] = (byte)(chk >> 8 );
			Buffer[l + 1] = (byte)(chk & 0xff);
			WriteDataStream.SetLength(0);
			WriteDataStream.Write(Buffer, 0, l + 2);
		}


	}
}
