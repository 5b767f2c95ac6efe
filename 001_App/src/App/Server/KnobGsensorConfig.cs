/*
 * Encodes a fixed 8-byte motion-sensor setting: five single-byte settings at 0 to 4, an Enabled
 * flag at 5 and two reserved bytes at 6 and 7. KnobConfig places it at the start of its 24 bytes.
 * Parse, WriteTo and ToBytes share these offsets.
 */
using Codec;
using System;

namespace App.Server
{
	public class KnobGsensorConfig
	{
		public byte Sensitivity;

		public byte Range;

		public byte Mode;

		public byte Axis;

		public byte Filter;

		public bool Enabled;

		public byte[] Reserved;

		public const int Size = 8;

		public KnobGsensorConfig()
		{
			// Reserved is the only member that needs allocating; the byte and bool fields start at
			// zero and false.
			Reserved = new byte[2];
		}

		public static KnobGsensorConfig Parse(byte[] data, int offset)
		{
			if (data.Length - offset < 8)
			{
				throw new StateException("data too small for KnobGsensorConfig");
			}
			KnobGsensorConfig result = new KnobGsensorConfig();
			result.Sensitivity = ByteCodec.ReadByte(data, offset);
			result.Range = ByteCodec.ReadByte(data, offset + 1);
			result.Mode = ByteCodec.ReadByte(data, offset + 2);
			result.Axis = ByteCodec.ReadByte(data, offset + 3);
			result.Filter = ByteCodec.ReadByte(data, offset + 4);
			// The flag byte is turned into a bool by ByteCodec.ReadBool, so the exact stored byte
			// value is not kept.
			result.Enabled = ByteCodec.ReadBool(data, offset + 5);
			// The reserved bytes are copied as they are, so they survive a round trip.
			Array.Copy(data, offset + 6, result.Reserved, 0, result.Reserved.Length);
			return result;
		}

		public void WriteTo(byte[] data, int offset)
		{
			ByteCodec.WriteByte(Sensitivity, data, offset);
			ByteCodec.WriteByte(Range, data, offset + 1);
			ByteCodec.WriteByte(Mode, data, offset + 2);
			ByteCodec.WriteByte(Axis, data, offset + 3);
			ByteCodec.WriteByte(Filter, data, offset + 4);
			ByteCodec.WriteBool(Enabled, data, offset + 5);
			// Copies exactly 2 bytes, so Reserved must hold at least 2 if it is replaced.
			Array.Copy(Reserved, 0, data, offset + 6, 2);
		}

		public byte[] ToBytes()
		{
			byte[] data = new byte[8];
			WriteTo(data, 0);
			return data;
		}
	}
}
