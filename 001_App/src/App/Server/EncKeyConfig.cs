/*
 * Encodes a fixed 32-byte binary record holding an id, five 32-bit key words, four single-byte
 * fields and two 16-bit fields. Parse reads the record from a buffer at an offset, WriteTo writes
 * the same layout back, and ToBytes runs WriteTo on a fresh 32-byte array. The id is at 0, the
 * keys at 4 to 23, the bytes at 24 to 27, and the 16-bit fields at 28 and 30. Byte order is
 * whatever ByteCodec uses.
 */
using Codec;
using System;

namespace App.Server
{
	public class EncKeyConfig
	{
		public uint Id;

		public uint[] Keys;

		public byte KeyType;

		public byte KeyFlags;

		public byte Role;

		public byte Index;

		public ushort Lifetime;

		public ushort Limit;

		public const int Size = 32;

		public EncKeyConfig()
		{
			// WriteTo always writes five entries, so Keys must keep at least five elements if it
			// is replaced.
			Keys = new uint[5];
		}

		public static EncKeyConfig Parse(byte[] data, int offset)
		{
			// Requires 32 bytes from offset onward; a 40-byte buffer, for example, accepts offsets
			// 0 through 8.
			if (data.Length - offset < 32)
			{
				throw new StateException("data too small for EncKeyConfig");
			}
			EncKeyConfig result = new EncKeyConfig();
			result.Id = ByteCodec.ReadUInt32(data, offset);
			for (int i = 0; i < result.Keys.Length; i++)
			{
				// Key i starts at 4 + 4*i, so key 0 is at 4 and key 4 is at 20, ending at byte 23
				// just before KeyType.
				result.Keys[i] = ByteCodec.ReadUInt32(data, offset + 4 + i * 4);
			}
			result.KeyType = ByteCodec.ReadByte(data, offset + 24);
			result.KeyFlags = ByteCodec.ReadByte(data, offset + 25);
			result.Role = ByteCodec.ReadByte(data, offset + 26);
			result.Index = ByteCodec.ReadByte(data, offset + 27);
			result.Lifetime = ByteCodec.ReadUInt16(data, offset + 28);
			result.Limit = ByteCodec.ReadUInt16(data, offset + 30);
			return result;
		}

		/// <summary>
		/// Writes without a length check; the caller must supply 32 bytes from offset.
		/// </summary>
		public void WriteTo(byte[] data, int offset)
		{
			ByteCodec.WriteUInt32(Id, data, offset);
			for (int i = 0; i < 5; i++)
			{
				ByteCodec.WriteUInt32(Keys[i], data, offset + 4 + i * 4);
			}
			ByteCodec.WriteByte(KeyType, data, offset + 24);
			ByteCodec.WriteByte(KeyFlags, data, offset + 25);
			ByteCodec.WriteByte(Role, data, offset + 26);
			ByteCodec.WriteByte(Index, data, offset + 27);
			ByteCodec.WriteUInt16(Lifetime, data, offset + 28);
			ByteCodec.WriteUInt16(Limit, data, offset + 30);
		}

		public byte[] ToBytes()
		{
			byte[] data = new byte[32];
			WriteTo(data, 0);
			return data;
		}
	}
}
