/*
 * Encodes a fixed 12-byte reading: open and latched flags at bytes 0 and 1, then five unsigned
 * 16-bit sensor values at 2, 4, 6, 8 and 10. It has no constructor because no arrays or nested
 * objects need allocating. Parse, WriteTo and ToBytes share these offsets.
 */
using Codec;

namespace App.Server
{
	public class LockPhysicalState
	{
		public bool IsOpen;

		public bool IsLatched;

		public ushort Sensor1;

		public ushort Sensor2;

		public ushort Sensor3;

		public ushort Sensor4;

		public ushort Sensor5;

		public const int Size = 12;

		public static LockPhysicalState Parse(byte[] data, int offset)
		{
			if (data.Length - offset < 12)
			{
				throw new StateException("data too small for LockPhysicalState");
			}
			LockPhysicalState result = new LockPhysicalState();
			result.IsOpen = ByteCodec.ReadBool(data, offset);
			result.IsLatched = ByteCodec.ReadBool(data, offset + 1);
			// Sensor n starts at byte 2*n, so Sensor5 fills bytes 10 and 11 and ends the record.
			result.Sensor1 = ByteCodec.ReadUInt16(data, offset + 2);
			result.Sensor2 = ByteCodec.ReadUInt16(data, offset + 4);
			result.Sensor3 = ByteCodec.ReadUInt16(data, offset + 6);
			result.Sensor4 = ByteCodec.ReadUInt16(data, offset + 8);
			result.Sensor5 = ByteCodec.ReadUInt16(data, offset + 10);
			return result;
		}

		public void WriteTo(byte[] data, int offset)
		{
			// The flags are converted through ByteCodec's bool helpers, so any nonzero encoding is
			// not kept byte for byte.
			ByteCodec.WriteBool(IsOpen, data, offset);
			ByteCodec.WriteBool(IsLatched, data, offset + 1);
			ByteCodec.WriteUInt16(Sensor1, data, offset + 2);
			ByteCodec.WriteUInt16(Sensor2, data, offset + 4);
			ByteCodec.WriteUInt16(Sensor3, data, offset + 6);
			ByteCodec.WriteUInt16(Sensor4, data, offset + 8);
			ByteCodec.WriteUInt16(Sensor5, data, offset + 10);
		}

		public byte[] ToBytes()
		{
			byte[] data = new byte[12];
			WriteTo(data, 0);
			return data;
		}
	}
}
