using Codec;
using System;

namespace App.Server
{
	/// <summary>
	/// 8-byte time stamp of a phone opening; the bytes are kept as the lock stores them.
	/// </summary>
	public class PhoneDateTime
	{
		public byte[] Bytes;

		public const int Size = 8;

		public PhoneDateTime()
		{
			Bytes = new byte[8];
		}

		public static PhoneDateTime Parse(byte[] data, int offset)
		{
			if (data.Length - offset < 8)
			{
				throw new StateException("data too small for PhoneDateTime");
			}
			PhoneDateTime result = new PhoneDateTime();
			Array.Copy(data, offset, result.Bytes, 0, 8);
			return result;
		}

		public void WriteTo(byte[] data, int offset)
		{
			Array.Copy(Bytes, 0, data, offset, 8);
		}
	}
}
