/*
 * Checks the checksum helpers, the Sek1980 time conversions, DeviceProtcol buffering, the ModBus
 * CRC check and the frames UPD_DataSend builds, all against fixed inputs and expected values.
 */
using System;
using System.Text;
using Xunit;

namespace VallaTix.Tests
{
	public class ProtocolTests
	{
		/// <summary>
		/// The last two bytes are the CRC of the first six, low byte first, so a CRC over all eight
		/// yields 0.
		/// </summary>
		static readonly byte[] Request = { 0x01, 0x03, 0x00, 0x00, 0x00, 0x02, 0xC4, 0x0B };

		static ushort ModbusCrc(byte[] data)
		{
			ushort chk = 0xFFFF;
			foreach (byte b in data)
				chk = CheckSum.SumCRC16(b, chk);
			return chk;
		}

		[Fact]
		public void SumCRC16GivesModbusCrcAndZeroAfterItsFrame()
		{
			// 0x4B37 is the well-known CRC-16/MODBUS check value for the ASCII digits 1 to 9.
			Assert.Equal(0x4B37, ModbusCrc(Encoding.ASCII.GetBytes("123456789")));
			Assert.Equal(0, ModbusCrc(Request));
		}

		[Fact]
		public void CRC_ITTCoversOnlyTheFirstLenBytes()
		{
			// len 9 leaves out XY, so the result must be the CRC-16/CCITT-FALSE check value of
			// 123456789.
			Assert.Equal(0x29B1, CheckSum.CRC_ITT(Encoding.ASCII.GetBytes("123456789XY"), 9));
		}

		[Fact]
		public void Sek1980ConvertsBothWaysAndRoundsHalfSeconds()
		{
			DateTime t = new DateTime(1980, 1, 3, 0, 0, 1);
			// Two days plus one second: 2 * 86400 + 1 = 172801.
			Assert.Equal(172801u, Sek1980.ToSek(t));
			Assert.Equal(t, Sek1980.ToDateTime(172801));
			Assert.Equal(2u, Sek1980.ToSek(new DateTime(1980, 1, 1, 0, 0, 1, 500)));
			Assert.Equal(1u, Sek1980.ToSek(new DateTime(1980, 1, 1, 0, 0, 1, 499)));
			// Jan 3 00:00:01 plus 86398 s is 23:59:59 the same day, still day 2, while 172799 is
			// the last second of day 1.
			Assert.Equal(2, Sek1980.DateOnly(t.AddSeconds(86398)));
			Assert.Equal(1, Sek1980.DateOnly(172799u));
			Assert.Equal(new DateTime(1980, 1, 3), Sek1980.DateToDateTime(2));
		}

		[Fact]
		public void DeviceProtcolKeepsWhatCameAfterTheClear()
		{
			DeviceProtcol p = new DeviceProtcol();
			foreach (byte b in new byte[] { 1, 2, 3, 4, 5 })
				p.ByteToBuffer(b);
			p.BufferClear();
			p.ByteToBuffer(7);
			p.ByteToBuffer(8);
			Assert.Equal(new byte[] { 7, 8 }, p.ReadDataStream.ToArray());
		}

		[Fact]
		public void DeviceProtcolKeepsAtMost0x200Bytes()
		{
			DeviceProtcol p = new DeviceProtcol();
			// (byte)0x1FF is 0xFF, so kept[0x1FF] being 0xFF shows that the first 0x200 bytes stay
			// and the 0x201st is dropped.
			for (int i = 0; i < 0x201; i++)
				p.ByteToBuffer((byte)i);
			byte[] kept = p.ReadDataStream.ToArray();
			Assert.Equal(0x200, kept.Length);
			Assert.Equal(0xFF, kept[0x1FF]);
		}

		[Fact]
		public void ModBusChecksTheFramesCrc()
		{
			ModBus m = new ModBus();
			foreach (byte b in Request)
				m.ByteToBuffer(b);
			Assert.True(m.CheckSumOK);
			byte[] changed = (byte[])Request.Clone();
			changed[3] = 0x01;
			m.BufferClear();
			foreach (byte b in changed)
				m.ByteToBuffer(b);
			Assert.False(m.CheckSumOK);
			m.BufferClear();
			foreach (byte b in Request)
				m.ByteToBuffer(b);
			Assert.True(m.CheckSumOK);
		}

		[Fact]
		public void UPD_DataSendPutsItsFrameIntoWriteDataStream()
		{
			PR_TalneZo4Update u = new PR_TalneZo4Update();
			u.UPD_DataSend(0x12345678, new byte[] { 0xAA, 0x00, 0xBB, 0x00, 0x00 }, 5);
			byte[] frame = u.WriteDataStream.ToArray();
			// The frame holds the header, a count of 1 + 4 address bytes + data bytes kept (8
			// here, 5 below), the address low byte first, and the data without its trailing zeros.
			// It ends with CRC_ITT of the bytes before it, high byte first.
			Assert.Equal(new byte[] { 0x47, 0x46, 0x47, 0x34, 0x7F, 0x60, 0x08, 0x04, 0x78, 0x56, 0x34, 0x12, 0xAA, 0x00, 0xBB, 0x50, 0x2E }, frame);
			Assert.Equal(0x502E, CheckSum.CRC_ITT(frame, 15));

			u.UPD_DataSend(0, new byte[3], 3);
			Assert.Equal(new byte[] { 0x47, 0x46, 0x47, 0x34, 0x7F, 0x60, 0x05, 0x04, 0, 0, 0, 0, 0xF2, 0x0D }, u.WriteDataStream.ToArray());
		}
	}
}
