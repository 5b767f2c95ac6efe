/*
 * Encodes a fixed 8-byte Bluetooth setting: a power byte at 0, an interval byte at 1 and a 6-byte
 * address at 2 to 7. KnobConfig embeds it at offset 8. Parse, WriteTo and ToBytes share these
 * offsets.
 */
using Codec;
using System;

namespace App.Server
{
	public class KnobBluetoothConfig
	{
		public byte Power;

		public byte Interval;

		public byte[] Address;

		public const int Size = 8;

		public KnobBluetoothConfig()
		{
			Address = new byte[6];
		}

		public static KnobBluetoothConfig Parse(byte[] data, int offset)
		{
			if (data.Length - offset < 8)
			{
				throw new StateException("data too small for KnobBluetoothConfig");
			}
			KnobBluetoothConfig result = new KnobBluetoothConfig();
			result.Power = ByteCodec.ReadByte(data, offset);
			result.Interval = ByteCodec.ReadByte(data, offset + 1);
			// The address fills bytes 2 to 7 exactly, so the record has no spare bytes.
			Array.Copy(data, offset + 2, result.Address, 0, result.Address.Length);
			return result;
		}

		public void WriteTo(byte[] data, int offset)
		{
			ByteCodec.WriteByte(Power, data, offset);
			ByteCodec.WriteByte(Interval, data, offset + 1);
			// Copies exactly 6 bytes, so Address must hold at least 6 if it is replaced.
			Array.Copy(Address, 0, data, offset + 2, 6);
		}

		public byte[] ToBytes()
		{
			byte[] data = new byte[8];
			WriteTo(data, 0);
			return data;
		}
	}
}
