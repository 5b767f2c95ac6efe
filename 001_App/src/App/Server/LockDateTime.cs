/*
 * Encodes an 8-byte date-time with one byte each for year, month, day, hour, minute, second, a
 * validity flag and weekday, in that order. Several request records embed it at offset 0, and
 * KnobBasicInfo embeds it at 12. Parse stores each byte as read, with no range or consistency
 * checks, and WriteTo writes the fields back in the same order.
 */
using Codec;

namespace App.Server
{
	public class LockDateTime
	{
		/// <summary>
		/// A single byte, so only values 0 to 255 fit; no conversion to a full calendar year
		/// happens here.
		/// </summary>
		public byte Year;

		public byte Month;

		public byte Day;

		public byte Hour;

		public byte Minute;

		public byte Second;

		public bool IsValid;

		public byte Weekday;

		public const int Size = 8;

		public static LockDateTime Parse(byte[] data, int offset)
		{
			if (data.Length - offset < 8)
			{
				throw new StateException("data too small for LCDateTime");
			}
			LockDateTime result = new LockDateTime();
			result.Year = ByteCodec.ReadByte(data, offset);
			result.Month = ByteCodec.ReadByte(data, offset + 1);
			result.Day = ByteCodec.ReadByte(data, offset + 2);
			result.Hour = ByteCodec.ReadByte(data, offset + 3);
			result.Minute = ByteCodec.ReadByte(data, offset + 4);
			result.Second = ByteCodec.ReadByte(data, offset + 5);
			// IsValid is just another field; Parse neither checks it nor clears the other fields
			// when it is false.
			result.IsValid = ByteCodec.ReadBool(data, offset + 6);
			result.Weekday = ByteCodec.ReadByte(data, offset + 7);
			return result;
		}

		/// <summary>
		/// Writes without a length check; the caller must supply 8 bytes from offset.
		/// </summary>
		public void WriteTo(byte[] data, int offset)
		{
			ByteCodec.WriteByte(Year, data, offset);
			ByteCodec.WriteByte(Month, data, offset + 1);
			ByteCodec.WriteByte(Day, data, offset + 2);
			ByteCodec.WriteByte(Hour, data, offset + 3);
			ByteCodec.WriteByte(Minute, data, offset + 4);
			ByteCodec.WriteByte(Second, data, offset + 5);
			ByteCodec.WriteBool(IsValid, data, offset + 6);
			ByteCodec.WriteByte(Weekday, data, offset + 7);
		}

		public byte[] ToBytes()
		{
			byte[] data = new byte[8];
			WriteTo(data, 0);
			return data;
		}
	}
}
