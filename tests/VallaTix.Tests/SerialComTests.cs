/*
 * Runs SerialCom against a real device on the port named by VALLATIX_PORT, which echoes what it
 * receives. The tests cover port listing through a registry entry, opening and closing, the error
 * window for a missing port, CRC-checked send and receive with its timeout, raw sending and
 * reading, and the Timeout property. xUnit builds a new instance for each test, so Dispose closes
 * the static port after every one.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace VallaTix.Tests
{
	// SerialCom's port is static: all its tests stay in this class, against the device of stubs/run.
	public class SerialComTests : IDisposable
	{
		static readonly string Port = Environment.GetEnvironmentVariable("VALLATIX_PORT");
		readonly SerialCom com = new SerialCom();

		public void Dispose()
		{
			com.PortClose();
		}

		[Fact]
		public void FillPortListPutsLastPortThenTheFtdiPortFirst()
		{
			// Registers Port as the port name under an FTDI device key, so FillPortList treats it
			// as that device's port.
			Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\ENUM\FTDIBUS\VID_0403+PID_D18B+FT4711A\0000\Device Parameters").SetValue("PortName", Port);
			string[] sorted = SerialPort.GetPortNames().OrderBy(p => p, StringComparer.Ordinal).ToArray();
			string other = sorted.First(p => p != Port);
			string[] rest = sorted.Where(p => p != Port && p != other).ToArray();

			string[] ftdiFirst = new[] { Port, other }.Concat(rest).ToArray();
			Assert.Equal(ftdiFirst, com.FillPortList((byte)SerialCom.USBIDNo.GfGRS485, ""));
			Assert.Equal(ftdiFirst, com.FillPortList((byte)SerialCom.USBIDNo.GfGRS485, "/dev/none"));
			// A last port that exists goes first, ahead of the FTDI port. An empty or unknown one
			// leaves the FTDI port first.
			Assert.Equal(new[] { other, Port }.Concat(rest), com.FillPortList((byte)SerialCom.USBIDNo.GfGRS485, other));
		}

		[Fact]
		public void OpenComPortOpensAndPortCloseCloses()
		{
			Assert.True(com.OpenComPort(Port, 9600, 8, 1, 0));
			Assert.Equal(0, com.RXReady());
			Assert.True(com.PortClose());
			Assert.Throws<InvalidOperationException>(() => com.RXReady());
		}

		[Fact]
		public void OpenComPortOnAMissingPortShowsOpenPortAndFails()
		{
			string caption = null;
			// A WinForms timer only ticks while a message loop runs, here the one of the window
			// OpenComPort shows on failure. The tick records the window's caption and closes it so
			// that the call can return.
			System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 300 };
			t.Tick += (s, e) =>
			{
				t.Stop();
				caption = Application.OpenForms[0].Text;
				Application.OpenForms[0].Close();
			};
			t.Start();
			Assert.False(com.OpenComPort("/dev/ttyUSB_none", 9600, 8, 1, 0));
			Assert.Equal("Open Port", caption);
		}

		[Fact]
		public void SendReceiveReadsUntilTheReplysCrcOrTimesOut()
		{
			byte[] tx = { 0x01, 0x03, 0x00, 0x00, 0x00, 0x02, 0xC4, 0x0B };
			byte[] rx = new byte[16];
			Assert.True(com.OpenComPort(Port, 9600, 8, 2, 1));
			Assert.Equal(8, com.SendReceive(tx, 8, rx, 16));
			Assert.Equal(tx, rx.Take(8));
			// A broken CRC in the echo makes SendReceive wait for a valid reply until it times out
			// and returns -1.
			tx[7] = 0x0C;
			Assert.Equal(-1, com.SendReceive(tx, 8, rx, 16));
		}

		[Fact]
		public void SendBufferAndTheReadsGetTheEcho()
		{
			byte[] rx = new byte[4];
			Assert.True(com.OpenComPort(Port, 9600, 8, 1, 2));
			Assert.True(com.SendBuffer(new byte[] { 9, 8, 7, 6 }, 4));
			Thread.Sleep(300);
			Assert.Equal(4, com.RXReady());
			rx[0] = com.RXRead();
			// RXRead has taken the first byte, so 3 are left, stored from index 1.
			Assert.Equal(3, com.ReceiveData(rx, 1, 4));
			Assert.Equal(new byte[] { 9, 8, 7, 6 }, rx);
			// With nothing left, RXRead returns 0.
			Assert.Equal(0, com.RXRead());
		}

		[Fact]
		public void TimeoutEndsIsWork()
		{
			Assert.True(com.OpenComPort(Port, 9600, 8, 1, 0));
			com.Timeout = 100;
			Thread.Sleep(400);
			Assert.False(com.IsWork);
		}
	}
}
