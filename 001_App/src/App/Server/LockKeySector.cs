/*
 * Encodes a 204-byte block: an EncKeyConfig at 0 to 31, a 170-byte payload at 32 to 201 and a
 * 16-bit checksum at 202 and 203. The checksum is read and written as stored; neither Parse nor
 * WriteTo computes or compares it.
 */
using Codec;
using System;

namespace App.Server
{
	public class LockKeySector
	{
		public EncKeyConfig Config;

		public byte[] Payload;

		public ushort Checksum;

		public const int Size = 204;

		public LockKeySector()
		{
			Config = new EncKeyConfig();
			Payload = new byte[170];
		}

		public static LockKeySector Parse(byte[] data, int offset)
		{
			if (data.Length - offset < 204)
			{
				throw new StateException("data too small for LockKeySector");
			}
			LockKeySector result = new LockKeySector();
			result.Config = EncKeyConfig.Parse(data, offset);
			// 32 + 170 = 202, which is where the checksum begins.
			Array.Copy(data, offset + 32, result.Payload, 0, result.Payload.Length);
			result.Checksum = ByteCodec.ReadUInt16(data, offset + 202);
			return result;
		}

		public void WriteTo(byte[] data, int offset)
		{
			Config.WriteTo(data, offset);
			// Payload must hold at least 170 bytes, and Config must not be null.
			Array.Copy(Payload, 0, data, offset + 32, 170);
			ByteCodec.WriteUInt16(Checksum, data, offset + 202);
		}

		public byte[] ToBytes()
		{
			byte[] data = new byte[204];
			WriteTo(data, 0);
			return data;
		}
	}
}
