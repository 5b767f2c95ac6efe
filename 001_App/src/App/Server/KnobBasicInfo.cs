/*
 * Encodes a fixed 32-byte status record: an 8-byte serial, a 2-byte version, lock and enable flags
 * at 10 and 11, and a LockDateTime at 12 to 19. Uptime follows at 20, voltage and temperature at
 * 24 and 26, and flags at 28. Parse copies the byte arrays so the result owns them, WriteTo writes
 * the same layout back, and ToBytes runs WriteTo on a fresh 32-byte array.
 */
using Codec;
using System;

namespace App.Server
{
	public class KnobBasicInfo
	{
		public byte[] Serial;

		public byte[] Version;

		public bool IsLocked;

		public bool IsEnabled;

		public LockDateTime Clock;

		public uint Uptime;

		public ushort Voltage;

		public ushort Temperature;

		public uint Flags;

		public const int Size = 32;

		public KnobBasicInfo()
		{
			Serial = new byte[8];
			Version = new byte[2];
			Clock = new LockDateTime();
		}

		public static KnobBasicInfo Parse(byte[] data, int offset)
		{
			if (data.Length - offset < 32)
			{
				throw new StateException("data too small for KnobBasicInfo");
			}
			KnobBasicInfo result = new KnobBasicInfo();
			Array.Copy(data, offset, result.Serial, 0, result.Serial.Length);
			Array.Copy(data, offset + 8, result.Version, 0, result.Version.Length);
			result.IsLocked = ByteCodec.ReadBool(data, offset + 10);
			result.IsEnabled = ByteCodec.ReadBool(data, offset + 11);
			// The clock fills 12 to 19, which is why Uptime starts at 20.
			result.Clock = LockDateTime.Parse(data, offset + 12);
			result.Uptime = ByteCodec.ReadUInt32(data, offset + 20);
			result.Voltage = ByteCodec.ReadUInt16(data, offset + 24);
			result.Temperature = ByteCodec.ReadUInt16(data, offset + 26);
			// Flags fills bytes 28 to 31, the last four of the 32-byte record.
			result.Flags = ByteCodec.ReadUInt32(data, offset + 28);
			return result;
		}

		public void WriteTo(byte[] data, int offset)
		{
			// Serial must hold at least 8 bytes and Version at least 2; Clock must not be null or
			// the nested write throws.
			Array.Copy(Serial, 0, data, offset, 8);
			Array.Copy(Version, 0, data, offset + 8, 2);
			ByteCodec.WriteBool(IsLocked, data, offset + 10);
			ByteCodec.WriteBool(IsEnabled, data, offset + 11);
			// Delegates to LockDateTime, which writes its 8 bytes starting at offset + 12.
			Clock.WriteTo(data, offset + 12);
			ByteCodec.WriteUInt32(Uptime, data, offset + 20);
			ByteCodec.WriteUInt16(Voltage, data, offset + 24);
			ByteCodec.WriteUInt16(Temperature, data, offset + 26);
			ByteCodec.WriteUInt32(Flags, data, offset + 28);
		}

		public byte[] ToBytes()
		{
			byte[] data = new byte[32];
			WriteTo(data, 0);
			return data;
		}
	}
}
