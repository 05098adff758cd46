/*
 * Base for device protocols: incoming bytes are fed one at a time into a capped read stream, and a
 * separate write stream holds outgoing data. Both streams are created in the constructor and
 * disposed here.
 */
using System;
using System.IO;

namespace VallaTix
{
	public class DeviceProtcol : IDisposable
	{
		public DeviceProtcol()
		{
			RXByteCount = 0;
			RXIndex = 0;
			fReadDataStream  = new MemoryStream(1024);
			fReadDataStream.Seek(0L, SeekOrigin.Begin);

			fWriteDataStream = new MemoryStream(1024);
			fWriteDataStream.Seek(0L, SeekOrigin.Begin);
		}


		~DeviceProtcol()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (fReadDataStream != null)
				{
					fReadDataStream.Dispose();
					fReadDataStream = null;
				}
				if (fWriteDataStream != null)
				{
					fWriteDataStream.Dispose();
					fWriteDataStream = null;
				}
			}
		}

		private uint RXByteCount;
		private ushort RXIndex;
		private MemoryStream fReadDataStream;
		private MemoryStream fWriteDataStream;

		public virtual void ByteToBuffer(byte b)
		{
			// Only the first 0x200 (512) bytes are stored. Later bytes are dropped but still
			// counted in RXByteCount, which stops at uint.MaxValue instead of wrapping.
			if (RXIndex < 0x200)
			{
				fReadDataStream.WriteByte(b);
				RXIndex++;
			}
			if (RXByteCount < uint.MaxValue)
				RXByteCount++;
		}

		public virtual void BufferClear()
		{
			// RXByteCount is left untouched, so it keeps counting across clears.
			RXIndex = 0;
			fReadDataStream.SetLength(0);
			fReadDataStream.Seek(0L, SeekOrigin.Begin);
		}

		public MemoryStream ReadDataStream
		{
			get
			{
				// Every access rewinds to the start, so a caller reads or writes from position 0.
				fReadDataStream.Seek(0L, SeekOrigin.Begin);
				return fReadDataStream;
			}
		}

		public MemoryStream WriteDataStream
		{
			get
			{
				fWriteDataStream.Seek(0L, SeekOrigin.Begin);
				return fWriteDataStream;
			}
		}


	}
}
