/*
 * Composes a 24-byte configuration from a KnobGsensorConfig at 0 to 7, a KnobBluetoothConfig at 8
 * to 15 and 8 reserved bytes at 16 to 23. Parse and WriteTo hand each part to its own type at a
 * fixed offset. If either child's Size changes, these offsets and the 24-byte total must change
 * with it.
 */
using Codec;
using System;

namespace App.Server
{
	public class KnobConfig
	{
		public KnobGsensorConfig Gsensor;

		public KnobBluetoothConfig Bluetooth;

		public byte[] Reserved;

		public const int Size = 24;

		public KnobConfig()
		{
			Gsensor = new KnobGsensorConfig();
			Bluetooth = new KnobBluetoothConfig();
			Reserved = new byte[8];
		}

		public static KnobConfig Parse(byte[] data, int offset)
		{
			if (data.Length - offset < 24)
			{
				throw new StateException("data too small for KnobConfig");
			}
			KnobConfig result = new KnobConfig();
			// The 24-byte check above already guarantees the room each nested Parse checks for.
			result.Gsensor = KnobGsensorConfig.Parse(data, offset);
			result.Bluetooth = KnobBluetoothConfig.Parse(data, offset + 8);
			// Reserved bytes are kept and written back unchanged, so a parse and write round trip
			// reproduces them.
			Array.Copy(data, offset + 16, result.Reserved, 0, result.Reserved.Length);
			return result;
		}

		public void WriteTo(byte[] data, int offset)
		{
			Gsensor.WriteTo(data, offset);
			Bluetooth.WriteTo(data, offset + 8);
			Array.Copy(Reserved, 0, data, offset + 16, 8);
		}

		public byte[] ToBytes()
		{
			byte[] data = new byte[24];
			WriteTo(data, 0);
			return data;
		}
	}
}
