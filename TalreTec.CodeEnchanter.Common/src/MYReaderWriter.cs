/*
 * Passes one line at a time through a shared unmanaged block. Byte 0 is a full/empty flag, bytes
 * 1–2 hold an Int16 byte count, and the UTF-16 payload starts at Offset. The writer waits for the
 * flag to clear, writes the payload and length, then sets the flag. The reader waits for the flag
 * to be set, copies the payload, then clears the flag. Both waits poll every millisecond and stop
 * when IsInterrupted is set.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace TalreTec.CodeEnchanter.Common
{
    public class MYWriter : TextWriter
    {
        public const int Offset = 3;
        public bool IsInterrupted;

		IntPtr ptr;

		public MYWriter(IntPtr ptr)
		{
			this.ptr = ptr;
		}

		public override Encoding Encoding { get { return Encoding.Unicode; } }

		public override void WriteLine(string str)
		{
			// Wait until data is read
			while ( Marshal.ReadByte(ptr, 0) != 0 && !IsInterrupted)
			{
				Thread.Sleep(1);
			}

			if (IsInterrupted)
				return;

			// Write data!
			var bytes = Encoding.Unicode.GetBytes(str);
			int length = bytes.Length;
			if (bytes.Length > IOI.PtrSize - Offset || bytes.Length > Int16.MaxValue)
			{
				ELogger.Log(ELogger.Level.Error, CommonStrings.ErrorIOIBufferOverflow);
				// Example: a 3000-character line is 6000 bytes and is cut to 4096. The limit is
				// rounded down to an even number so no UTF-16 unit is split.
				length = Math.Min(Math.Min(bytes.Length, IOI.PtrSize - Offset), Int16.MaxValue);
				length -= length % 2;
			}

            var numBytes = BitConverter.GetBytes((Int16)length);
		    for (int i = 0; i < length; i++) {
			    Marshal.WriteByte(ptr, i + MYWriter.Offset, bytes[i]);
            }
            Marshal.WriteByte(ptr, 1, numBytes[0]);
            Marshal.WriteByte(ptr, 2, numBytes[1]);

			// The flag is set after the payload and length are written; this is what tells the
			// reader the line is ready.
			Marshal.WriteByte(ptr, 0, 1);
		}
	}

	public class MYReader : TextReader
	{
        public bool IsInterrupted = false;

		IntPtr ptr;
		
		public MYReader(IntPtr ptr)
		{
			this.ptr = ptr;
		}

	    public override String ReadLine()
	    {
	        // Wait until data is written
			while ( Marshal.ReadByte(ptr, 0) == 0 && !IsInterrupted)
			{
				Thread.Sleep(1);
			}

			if ( IsInterrupted )
				return CommonStrings.IOI_End;

	        var len = BitConverter.ToInt16(
	            new[]
	            {
	                Marshal.ReadByte(ptr, 1),
	                Marshal.ReadByte(ptr, 2)
	            }, 0);
			// Clamps a bad count to the range 0 to 4096 before copying.
			if (len < 0)
				len = 0;
			if (len > IOI.PtrSize - MYWriter.Offset)
				len = (Int16)(IOI.PtrSize - MYWriter.Offset);
	
			// Read data!
			var bytes = new byte[len];
			for (int i = 0; i < len; i++)
			{
				bytes[i] = Marshal.ReadByte(ptr, i + MYWriter.Offset);
			}
			Marshal.WriteByte(ptr, 0, 0);

			return Encoding.Unicode.GetString(bytes);
		}
	}
}
