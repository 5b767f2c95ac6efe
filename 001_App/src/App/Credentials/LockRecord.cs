/*
 * Splits a raw byte record into fixed-size parts: bytes 0–7 as the header, 8–15 as the trailer and
 * 16–143 as the extension block. The accessors return these internal arrays themselves.
 */
using System;

namespace App.Credentials
{
	public class LockRecord
	{
		private byte[] rawData;

		private byte[] header;

		private byte[] trailer;

		private byte[] extension;

		private bool hasExtended;

		public bool Enabled;

		public LockRecord()
		{
		}

		public LockRecord(byte[] data)
		{
			rawData = data;
			header = new byte[8];
			trailer = new byte[8];
			extension = new byte[128];
			if (data.Length >= 8)
			{
				Array.Copy(data, 0, header, 0, 8);
			}
			if (data.Length >= 16)
			{
				Array.Copy(data, 8, trailer, 0, 8);
			}
			// Under 144 bytes the extension stays 128 zero bytes; e.g. a 20-byte input fills the
			// header and trailer, but HasExtendedData returns false.
			if (data.Length >= 144)
			{
				hasExtended = true;
				Array.Copy(data, 16, extension, 0, 128);
			}
		}

		public bool HasExtendedData()
		{
			return hasExtended;
		}

		public byte[] ExtensionBlock()
		{
			return extension;
		}

		public byte[] HeaderBytes()
		{
			return header;
		}

		public byte[] TrailerBytes()
		{
			return trailer;
		}
	}
}
