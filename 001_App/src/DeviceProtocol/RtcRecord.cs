/*
 * Stores an 8-byte real-time clock value as one byte per field, in the order second, minute, hour,
 * day, month, day of week, year and a last byte. Parse and WriteTo copy the bytes straight across
 * with no range checks, so out-of-range values pass through unchanged.
 */
namespace DeviceProtocol {
	public class RtcRecord {
		public const int Size = 8;

		public byte Second;
		public byte Minute;
		public byte Hour;
		public byte Day;
		public byte Month;
		public byte DayOfWeek;
		public byte Year;
		public byte LastByte;

		public RtcRecord() {
		}

		public static global::DeviceProtocol.RtcRecord Parse(byte[] data, int offset) {
			// One check on all eight bytes covers every read in the initializer below.
			if (data.Length - offset < Size) {
				throw new global::Codec.StateException("data too short for VdxRTCType");
			}
			return new global::DeviceProtocol.RtcRecord() {
				Second = global::Codec.ByteCodec.ReadByte(data, offset),
				Minute = global::Codec.ByteCodec.ReadByte(data, offset + 1),
				Hour = global::Codec.ByteCodec.ReadByte(data, offset + 2),
				Day = global::Codec.ByteCodec.ReadByte(data, offset + 3),
				Month = global::Codec.ByteCodec.ReadByte(data, offset + 4),
				DayOfWeek = global::Codec.ByteCodec.ReadByte(data, offset + 5),
				Year = global::Codec.ByteCodec.ReadByte(data, offset + 6),
				LastByte = global::Codec.ByteCodec.ReadByte(data, offset + 7),
			};
		}

		/// <summary>
		/// The field order here must match Parse, because each byte is written to the same offset
		/// it is read from.
		/// </summary>
		public void WriteTo(byte[] data, int offset) {
			global::Codec.ByteCodec.WriteByte(Second, data, offset);
			global::Codec.ByteCodec.WriteByte(Minute, data, offset + 1);
			global::Codec.ByteCodec.WriteByte(Hour, data, offset + 2);
			global::Codec.ByteCodec.WriteByte(Day, data, offset + 3);
			global::Codec.ByteCodec.WriteByte(Month, data, offset + 4);
			global::Codec.ByteCodec.WriteByte(DayOfWeek, data, offset + 5);
			global::Codec.ByteCodec.WriteByte(Year, data, offset + 6);
			global::Codec.ByteCodec.WriteByte(LastByte, data, offset + 7);
		}

		public byte[] ToBytes() {
			byte[] data = new byte[Size];
			WriteTo(data, 0);
			return data;
		}

		public void Accept(global::Codec.DumpWriter writer) {
		}
	}
}
