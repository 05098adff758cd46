/*
 * Wraps one static SerialPort shared by all instances. OpenComPort replaces any previous port and
 * creates a timer. SendReceive writes a request, then pumps the UI message loop while collecting
 * reply bytes until a running CRC reaches zero, the timer fires, or IsWork is set false. Open,
 * close and send errors are shown in message boxes.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Timers;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VallaTix
{
	public class SerialCom : IDisposable
	{
		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (aTimer != null)
				{
					aTimer.Dispose();
					aTimer = null;
				}
			}
		}

		private System.Timers.Timer aTimer;
		private bool fTimeout;

		public bool IsWork
		{
			get
			{
				return continius;
			}
			set
			{
				continius = value;
			}
		}

		private static SerialPort MyPort;

		public int Timeout
		{
			// Stops the timer and, for a positive value, restarts it as a one-shot with that
			// interval in milliseconds; zero or negative only stops it. Before any port has been
			// opened nothing happens.
			set
			{
				if (aTimer != null)
				{
					aTimer.Stop();
					if (value > 0)
					{
						aTimer.Interval = value;
						aTimer.AutoReset = false;
						aTimer.Start();
					}
				}
			}
		}

		public string[] FillPortList(byte No, string LastPort)
		{
			List<string> portnames = new List<string>();
			string fnd = "";
			portnames.AddRange(SerialPort.GetPortNames());
			portnames.Sort();

			// Takes PortName from each subkey under FTDIPortKey whose name starts with
			// USBName[No]; if several match, the last one found wins.
			RegistryKey ftdiKey = Registry.LocalMachine.OpenSubKey(FTDIPortKey);
			if (ftdiKey != null)
			{
				if (ftdiKey.SubKeyCount > 0)
				{
					string usbPrefix = USBName[No].ToLower();
					foreach (string str in ftdiKey.GetSubKeyNames())
					{
						string keyPrefix = str.Substring(0, usbPrefix.Length).ToLower();
						if (usbPrefix == keyPrefix)
						{
							RegistryKey devKey = ftdiKey.OpenSubKey(str);
							RegistryKey paramKey = devKey.OpenSubKey("0000\\Device Parameters");
							fnd = (string)paramKey.GetValue("PortName");
							paramKey.Close();
							devKey.Close();
						}
					}
				}
				ftdiKey.Close();
			}
			if (fnd.Length > 0)
			{
				int i = portnames.BinarySearch(fnd);
				if (i >= 0)
				{
					portnames.RemoveAt(i);
					portnames.Insert(0, fnd);
				}
			}
			// LastPort is moved last, so it ends up ahead of the registry match: COM1, COM3, COM5
			// with match COM5 and LastPort COM3 becomes COM3, COM5, COM1.
			if (LastPort.Length > 0)
			{
				int i = portnames.IndexOf(LastPort);
				if (i >= 0)
				{
					portnames.RemoveAt(i);
					portnames.Insert(0, LastPort);
				}
			}

			return portnames.ToArray();
		}

		public bool OpenComPort(string aPortName, int aBaudrate, byte aDataBits, byte aStopBits, byte aParity)
		{
			bool sts = true;

			if (MyPort != null)
			{
				if (MyPort.IsOpen)
				{
					aTimer.Enabled = false;
					aTimer.Dispose();

					try
					{
						MyPort.Close();
					}
					catch (Exception e)
					{
						MessageBox.Show(e.Message, "Close Port", MessageBoxButtons.OK, MessageBoxIcon.Information);
					}

				}
				MyPort.Dispose();
			}

			MyPort = new SerialPort();
			MyPort.BaudRate = aBaudrate;
			MyPort.DataBits = aDataBits;
			// Stop bits other than 1 or 2 fall back to one; parity codes 0, 1, 2 map to None,
			// Even, Odd, anything else to None.
			if (aStopBits == 1)
				MyPort.StopBits = StopBits.One;
			else
				if (aStopBits == 2)
					MyPort.StopBits = StopBits.Two;
				else
					MyPort.StopBits = StopBits.One;

			if (aParity == 0)
				MyPort.Parity = Parity.None;
			else
				if (aParity == 1)
					MyPort.Parity = Parity.Even;
				else
					if (aParity == 2)
						MyPort.Parity = Parity.Odd;
					else
						MyPort.Parity = Parity.None;

			MyPort.Handshake = Handshake.None;
			MyPort.RtsEnable = true;
			MyPort.DtrEnable = true;
			MyPort.Encoding = Encoding.Default;

			MyPort.PortName = aPortName;
			try
			{
				MyPort.Open();
			}
			catch (System.Exception e)
			{
				sts = false;
				MessageBox.Show(e.Message, "Open Port", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			if (sts)
			{
				// The timer is created here but not started; SendReceive and Timeout set its
				// interval and start it.
				aTimer = new System.Timers.Timer(10000);
				aTimer.Elapsed += new ElapsedEventHandler(OnTimeOutEvent);
			}
			return sts;
		}

		private void OnTimeOutEvent(object source, ElapsedEventArgs e)
		{
			// Clearing IsWork ends the SendReceive loop, and fTimeout makes it return -1.
			IsWork = false;
			fTimeout = true;
			aTimer.Stop();
		}

		public bool PortClose()
		{
			if (MyPort != null)
				if (MyPort.IsOpen)
				{
					aTimer.Enabled = false;
					aTimer.Dispose();

					try
					{
						MyPort.Close();
					}
					catch (Exception e)
					{
						MessageBox.Show(e.Message, "Close Port", MessageBoxButtons.OK, MessageBoxIcon.Information);
					}

				}
			return true;
		}

		public bool SendBuffer(byte[] tx, int Len)
		{
			bool sts = false;

			try
			{
				if (MyPort.IsOpen)
				{
					try
					{
						MyPort.Write(tx, 0, Len);
						// Busy-waits until the output buffer is empty before reporting success.
						while (MyPort.BytesToWrite > 0)
						{
						}
						sts = true;
					}
					catch (Exception e)
					{
						sts = false;
						MessageBox.Show(e.Message, "Send Data to DS400", MessageBoxButtons.OK, MessageBoxIcon.Information);
					}
				}
			}
			catch (Exception e)
			{
				// Also reached when the IsOpen check itself throws, such as when no port has been
				// opened.
				MessageBox.Show(e.Message, "Send Data to DS400", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			return sts;
		}

		public int ReceiveData(byte[] rx, int pos, int maxlen)
		{
			int readlen = MyPort.BytesToRead;
			// Reads only what is already waiting, capped at the space left between pos and maxlen.
			int len = maxlen - pos;
			if (len < readlen)
				readlen = len;
			return MyPort.Read(rx, pos, readlen);
		}

		public int RXReady()
		{
			return MyPort.BytesToRead;
		}

		public byte RXRead()
		{
			byte b;
			// Returns 0 when nothing is pending, the same value as a received zero byte.
			if (MyPort.BytesToRead > 0)
				b = (byte)MyPort.ReadByte();
			else
				b = 0;
			return b;
		}

		private bool continius = true;

		public int SendReceive(byte[] tx, int Len, byte[] rx, int maxlen)
		{
			byte b;
			int i = 0;
			if (SendBuffer(tx, Len))
			{
				continius = true;
				// Stale input is discarded so the CRC starts from the first byte of the reply.
				MyPort.DiscardInBuffer();
				i = 0;
				ushort chk = 0xFFFF;
				aTimer.Interval = 500;
				aTimer.AutoReset = false;
				aTimer.Start();
				fTimeout = false;
				while (continius && MyPort.IsOpen)
				{
					// DoEvents keeps the UI responsive and lets other handlers set IsWork false
					// while waiting.
					Application.DoEvents();
					while (MyPort.BytesToRead > 0)
					{
						b = (byte)MyPort.ReadByte();
						// Bytes beyond maxlen are not stored but still counted and checked, so the
						// result can exceed maxlen.
						if (i < maxlen)
							rx[i] = b;
						chk = CheckSum.SumCRC16(b, chk);
						i++;
						// A running value of zero ends the reply and stops the timer.
						if (chk == 0)
						{
							continius = false;
							aTimer.Stop();
						}
					}
				}
			}
			// Returns -1 when fTimeout is set, otherwise the number of bytes received.
			if (fTimeout)
				i = -1;
			return i;
		}

		public enum USBIDNo : byte
		{
			GfGRS485 = 0,
			TalneZo1wCom = 1,
			TalneZo2wCom = 2,
			GfGIRCom = 3,
		}

		/// <summary>
		/// Entries line up with the USBIDNo values, which FillPortList's No indexes.
		/// </summary>
		private string[] USBName = new[] { @"VID_0403+PID_D18B+", @"VID_0403+PID_D18A+", @"VID_0403+PID_D189+", @"VID_0403+PID_D188+" };
		private const string FTDIPortKey = @"SYSTEM\CurrentControlSet\ENUM\FTDIBUS";
	}

}
