/*
 * Encodes a fixed 56-byte lock record: an 8-byte id, an EncKeyConfig at 8 to 39, status and
 * revision at 40 and 42, and a 5-byte code at 44 to 48. Mode, Level and Battery bytes follow at 49
 * to 51, and a 32-bit timestamp sits at 52 to 55. Parse hands the key part to EncKeyConfig.Parse
 * and copies the byte arrays. WriteTo mirrors Parse offset for offset.
 */
using Codec;
using System;

namespace App.Server
{
	public class LockInfo
	{
		public byte[] LockId;

		public EncKeyConfig KeyConfig;

		public ushort Status;

		public ushort Revision;

		public byte[] Code;

		public byte Mode;

		public byte Level;

		public byte Battery;

		public uint Timestamp;

		public const int Size = 56;

		public LockInfo()
		{
			LockId = new byte[8];
			KeyConfig = new EncKeyConfig();
			Code = new byte[5];
		}

		public static LockInfo Parse(byte[] data, int offset)
		{
			if (data.Length - offset < 56)
			{
				throw new StateException("data too small for LockInfo");
			}
			LockInfo result = new LockInfo();
			Array.Copy(data, offset, result.LockId, 0, result.LockId.Length);
			// The key record is 32 bytes, so 8 + 32 = 40 is where Status begins.
			result.KeyConfig = EncKeyConfig.Parse(data, offset + 8);
			result.Status = ByteCodec.ReadUInt16(data, offset + 40);
			result.Revision = ByteCodec.ReadUInt16(data, offset + 42);
			// The 5-byte code ends at 48, so Mode sits at the odd offset 49 with no padding.
			Array.Copy(data, offset + 44, result.Code, 0, result.Code.Length);
			result.Mode = ByteCodec.ReadByte(data, offset + 49);
			result.Level = ByteCodec.ReadByte(data, offset + 50);
			result.Battery = ByteCodec.ReadByte(data, offset + 51);
			result.Timestamp = ByteCodec.ReadUInt32(data, offset + 52);
			return result;
		}

		public void WriteTo(byte[] data, int offset)
		{
			// LockId must hold at least 8 bytes, Code at least 5, and KeyConfig must not be null.
			Array.Copy(LockId, 0, data, offset, 8);
			KeyConfig.WriteTo(data, offset + 8);
			ByteCodec.WriteUInt16(Status, data, offset + 40);
			ByteCodec.WriteUInt16(Revision, data, offset + 42);
			Array.Copy(Code, 0, data, offset + 44, 5);
			ByteCodec.WriteByte(Mode, data, offset + 49);
			ByteCodec.WriteByte(Level, data, offset + 50);
			ByteCodec.WriteByte(Battery, data, offset + 51);
			ByteCodec.WriteUInt32(Timestamp, data, offset + 52);
		}

		public byte[] ToBytes()
		{
			byte[] data = new byte[56];
			WriteTo(data, 0);
			return data;
		}
	}
}
