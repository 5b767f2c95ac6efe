/*
 * Lays out a 16-byte access entry: a 4-byte mode mask, two 16-bit slot numbers, start and end hour
 * and minute bytes, and 4 reserved bytes. Parse and WriteTo use the same offsets, so a record
 * written and parsed back keeps every field, including the reserved bytes.
 */
namespace DeviceProtocol {
	public class AccessRecord {
		public const int Size = 16;

		public global::DeviceProtocol.AccessModeRecord Mode;
		public ushort FirstSlot;
		public ushort LastSlot;
		public byte StartHour;
		public byte StartMinute;
		public byte EndHour;
		public byte EndMinute;
		public byte[] Reserved;

		/// <summary>
		/// WriteTo needs both defaults, because it dereferences Mode and copies exactly four bytes
		/// from Reserved.
		/// </summary>
		public AccessRecord() {
			Mode = new global::DeviceProtocol.AccessModeRecord();
			Reserved = new byte[4];
		}

		public static global::DeviceProtocol.AccessRecord Parse(byte[] data, int offset) {
			// This single check covers all 16 bytes, so neither the nested mode parse nor the byte
			// reads below can run short.
			if (data.Length - offset < Size) {
				throw new global::Codec.StateException("data too short for KFCLAccType");
			}
			global::DeviceProtocol.AccessRecord record = new global::DeviceProtocol.AccessRecord();
			record.Mode = global::DeviceProtocol.AccessModeRecord.Parse(data, offset);
			record.FirstSlot = global::Codec.ByteCodec.ReadUInt16(data, offset + 4);
			record.LastSlot = global::Codec.ByteCodec.ReadUInt16(data, offset + 6);
			record.StartHour = global::Codec.ByteCodec.ReadByte(data, offset + 8);
			record.StartMinute = global::Codec.ByteCodec.ReadByte(data, offset + 9);
			record.EndHour = global::Codec.ByteCodec.ReadByte(data, offset + 10);
			record.EndMinute = global::Codec.ByteCodec.ReadByte(data, offset + 11);
			System.Array.Copy(data, offset + 12, record.Reserved, 0, record.Reserved.Length);
			return record;
		}

		public void WriteTo(byte[] data, int offset) {
			Mode.WriteTo(data, offset);
			global::Codec.ByteCodec.WriteUInt16(FirstSlot, data, offset + 4);
			global::Codec.ByteCodec.WriteUInt16(LastSlot, data, offset + 6);
			global::Codec.ByteCodec.WriteByte(StartHour, data, offset + 8);
			global::Codec.ByteCodec.WriteByte(StartMinute, data, offset + 9);
			global::Codec.ByteCodec.WriteByte(EndHour, data, offset + 10);
			global::Codec.ByteCodec.WriteByte(EndMinute, data, offset + 11);
			// If Reserved is replaced by an array shorter than four bytes, this copy throws.
			System.Array.Copy(Reserved, 0, data, offset + 12, 4);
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
