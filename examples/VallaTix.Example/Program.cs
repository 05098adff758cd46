/*
 * Sends a Modbus RTU request given on the command line to a serial port and prints the reply. The
 * hex bytes get a CRC-16 appended and go out through SendReceive. The reply is then fed byte by
 * byte into a ModBus buffer to report its CRC check. The request is also wrapped by UPD_DataSend
 * and written raw, and whatever has arrived 200 ms later is read back before closing.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace VallaTix.Example
{
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("usage: VallaTix.Example PORT HEX...  (the request without its CRC, e.g. /dev/ttyUSB7 01 03 00 00 00 02)");
				return 1;
			}
			SerialCom com = new SerialCom();
			Console.WriteLine("ports: " + string.Join(" ", com.FillPortList((byte)SerialCom.USBIDNo.GfGRS485, args[0])));
			if (!com.OpenComPort(args[0], 9600, 8, 1, 0))
				return 1;

			byte[] request = args.Skip(1).Select(h => byte.Parse(h, NumberStyles.HexNumber)).ToArray();
			ushort chk = 0xFFFF;
			foreach (byte b in request)
				chk = CheckSum.SumCRC16(b, chk);
			// The CRC goes low byte first: for 01 03 00 00 00 02 it is 0x0BC4, so C4 0B is
			// appended.
			byte[] tx = request.Concat(new[] { (byte)(chk & 0xff), (byte)(chk >> 8) }).ToArray();
			byte[] rx = new byte[256];
			int n = com.SendReceive(tx, tx.Length, rx, rx.Length);
			Console.WriteLine(n < 0 ? "no reply" : "reply: " + Hex(rx, n));

			ModBus modbus = new ModBus();
			for (int i = 0; i < n; i++)
				modbus.ByteToBuffer(rx[i]);
			Console.WriteLine("reply CRC OK: " + modbus.CheckSumOK);

			PR_TalneZo4Update update = new PR_TalneZo4Update();
			update.UPD_DataSend(0, request, (ushort)request.Length);
			byte[] frame = update.WriteDataStream.ToArray();
			Console.WriteLine("update frame: " + Hex(frame, frame.Length));
			com.SendBuffer(frame, frame.Length);
			Thread.Sleep(200);
			// Reads only if bytes are waiting; otherwise back is 0 and an empty hex string is
			// printed.
			int back = com.RXReady() > 0 ? com.ReceiveData(rx, 0, rx.Length) : 0;
			Console.WriteLine("back: " + Hex(rx, back));

			com.PortClose();
			return 0;
		}

		static string Hex(byte[] b, int n)
		{
			return BitConverter.ToString(b, 0, n).Replace('-', ' ');
		}
	}
}
