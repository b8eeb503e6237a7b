/*
 * Wraps a native printer communication library: it finds a USB printer handle, reads the device's
 * identification string to get its model name, and writes raw byte blocks to it. The handle is
 * opened once and reused by later searches and writes.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
namespace LFPUpdate
{
	internal class USBDevice
	{
		byte[] init = new byte[]{0x00, 0x00, 0x00, 0x1b, 0x01, 0x40, 0x45, 0x4a, 0x4c, 0x20, 0x31, 0x32, 0x38, 0x34, 0x2e, 0x34, 0x0a, 0x40, 0x45, 0x4a, 0x4c, 0x0a, 0x40, 0x45, 0x4a, 0x4c, 0x0a};

		private IntPtr hPrn = IntPtr.Zero;
		private const int portUSB = 1;
		private string m_StylusName;

		[DllImport("EPComDll.dll")]
		public static extern int EPGetEPLPrnHandle( int iPort, out IntPtr hPrn);
		[DllImport("EPComDll.dll",CharSet=CharSet.Ansi)]
		public static extern int EPGetDeviceID(IntPtr hPrn, StringBuilder devID);
		[DllImport("EPComDll.dll",CharSet=CharSet.Ansi)]
		public static extern int EPWriteComm(IntPtr hPrn, byte[] data, int dwDataLength);
		[DllImport("EPComDll.dll",CharSet=CharSet.Ansi)]
		public static extern int EPReadComm(IntPtr hPrn, byte[] data, ref int dataLength);

		public string NAME{ get { return m_StylusName; } }
		public IntPtr PORTHANDLE{ get { return hPrn; } }

		public USBDevice()
		{
		}
		
		public int USBSearch()
		{
			string manufacturer = null;
			int ret = -1;

			try
			{
				if (hPrn != IntPtr.Zero)
				{
					ret = 0;
				}
				else
				{
					ret = EPGetEPLPrnHandle(portUSB, out hPrn);
				}
			}
			catch
			{
				// Any exception from the native call, such as the library failing to load, becomes
				// -1 and skips the identification step.
				ret = -1;
			}
			
			if (ret == 0)
			{
				StringBuilder id = new StringBuilder(256);
				ret = EPGetDeviceID(hPrn, id);
				if(ret == 0)
				{
					// The ID string is split on ';' and the first four characters of the first and
					// third fields are dropped; the name is set only when the first field's
					// remainder equals EPSON.
					string[] fields = id.ToString().Split(new char[] {';'});
					manufacturer = fields[0].Substring(4);
					if (manufacturer.Equals("EPSON"))
					{
						m_StylusName = fields[2].Substring(4);
					}
				}
			}
			return ret;
		}

		private bool Init1284()
		{
			byte[] readbuffer = new byte[512];
			int dataLength = 128;
			try
			{
				EPWriteComm(hPrn,init,init.Length);
				// Polls for a reply of up to 128 bytes, sleeping 250 ms after each empty read,
				// with no limit on the number of tries.
				do
				{
					dataLength = 128;
					EPReadComm(hPrn, readbuffer, ref dataLength);
					if (dataLength == 0)
						Thread.Sleep(250);
				} while (dataLength == 0);
				return true; //Real printer
			}
			catch
			{
				return false;
			}
		}
		/// <summary>
		/// Only the first iRead bytes of buffer are sent. Throws IOException when the printer does
		/// not take them.
		/// </summary>
		public void Write(byte[] buffer, int iRead)
		{
			if (EPWriteComm(hPrn,buffer,iRead) != 0)
				throw new System.IO.IOException();
		}
	} 
}
