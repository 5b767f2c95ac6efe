/*
 * Maps a 72-byte communication block onto fields: a 4-byte header, two 32-bit values, eight 32-bit
 * slots, an embedded 8-byte clock record, a 32-bit checksum, two code bytes, a 6-byte key and an
 * 8-byte token. Parse reads and WriteTo writes the same packed offsets. The checksum is carried as
 * a plain field and is never computed here.
 */
namespace DeviceProtocol {
	public class CommRecord {
		public const int Size = 72;

		public byte[] Header;
		public uint Id;
		public uint Serial;
		public uint[] Slots;
		public global::DeviceProtocol.RtcRecord Clock;
		public uint Checksum;
		public byte Code;
		public byte SubCode;
		public byte[] Key;
		public byte[] Token;

		/// <summary>
		/// The array sizes match the fixed counts that WriteTo copies, so a default record
		/// serializes without error.
		/// </summary>
		public CommRecord() {
			Header = new byte[4];
			Slots = new uint[8];
			Clock = new global::DeviceProtocol.RtcRecord();
			Key = new byte[6];
			Token = new byte[8];
		}

		public static global::DeviceProtocol.CommRecord Parse(byte[] data, int offset) {
			if (data.Length - offset < Size) {
				throw new global::Codec.StateException("data too short for KFCLCommType");
			}
			global::DeviceProtocol.CommRecord record = new global::DeviceProtocol.CommRecord();
			System.Array.Copy(data, offset, record.Header, 0, record.Header.Length);
			record.Id = global::Codec.ByteCodec.ReadUInt32(data, offset + 4);
			record.Serial = global::Codec.ByteCodec.ReadUInt32(data, offset + 8);
			for (int index = 0; index < record.Slots.Length; index++) {
				// Slot i sits at 12 + 4i, so the eight slots fill bytes 12 to 43 and the clock
				// starts right after them at 44.
				record.Slots[index] = global::Codec.ByteCodec.ReadUInt32(data, offset + 12 + index * 4);
			}
			record.Clock = global::DeviceProtocol.RtcRecord.Parse(data, offset + 44);
			record.Checksum = global::Codec.ByteCodec.ReadUInt32(data, offset + 52);
			record.Code = global::Codec.ByteCodec.ReadByte(data, offset + 56);
			record.SubCode = global::Codec.ByteCodec.ReadByte(data, offset + 57);
			System.Array.Copy(data, offset + 58, record.Key, 0, record.Key.Length);
			System.Array.Copy(data, offset + 64, record.Token, 0, record.Token.Length);
			return record;
		}

		public void WriteTo(byte[] data, int offset) {
			System.Array.Copy(Header, 0, data, offset, 4);
			global::Codec.ByteCodec.WriteUInt32(Id, data, offset + 4);
			global::Codec.ByteCodec.WriteUInt32(Serial, data, offset + 8);
			for (int index = 0; index < 8; index++) {
				global::Codec.ByteCodec.WriteUInt32(Slots[index], data, offset + 12 + index * 4);
			}
			Clock.WriteTo(data, offset + 44);
			global::Codec.ByteCodec.WriteUInt32(Checksum, data, offset + 52);
			global::Codec.ByteCodec.WriteByte(Code, data, offset + 56);
			global::Codec.ByteCodec.WriteByte(SubCode, data, offset + 57);
			// Key fills bytes 58 to 63 and Token fills 64 to 71, which ends exactly at Size.
			System.Array.Copy(Key, 0, data, offset + 58, 6);
			System.Array.Copy(Token, 0, data, offset + 64, 8);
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
