/*
 * Adds a running CRC over each received byte, seeded with 0xFFFF and reset on clear; CheckSumOK is
 * true once it reaches zero.
 */
namespace VallaTix
{
	public class ModBus : DeviceProtcol
	{
		public ModBus()
		{
			chk = 0xFFFF;
		}

		private ushort chk;

		public bool CheckSumOK
		{
			get
			{
				return chk == 0;
			}
		}

		public override void ByteToBuffer(byte b)
		{
			base.ByteToBuffer(b);
			chk = CheckSum.SumCRC16(b, chk);
		}

		public override void BufferClear()
		{
			base.BufferClear();
			chk = 0xFFFF;
		}
	}
}
