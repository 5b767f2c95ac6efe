/*
 * Packs a 10-byte record made of a code byte, a 3-byte Primary array, a status byte, a 3-byte
 * Secondary array and two trailing bytes. Parse and WriteTo share the same offsets.
 */
namespace DeviceProtocol {
	public class LockTenRecord {
		public const int Size = 10;

		public byte Code;
		public byte[] Primary;
		public byte Status;
		public byte[] Secondary;
		public byte Tail;
		public byte Tag;

		public LockTenRecord() {
			Primary = new byte[3];
			Secondary = new byte[3];
		}

		public static global::DeviceProtocol.LockTenRecord Parse(byte[] data, int offset) {
			// One check on all ten bytes guards every read below.
			if (data.Length - offset < Size) {
				throw new global::Codec.StateException("data too short for FCLockConTen");
			}
			global::DeviceProtocol.LockTenRecord record = new global::DeviceProtocol.LockTenRecord();
			record.Code = global::Codec.ByteCodec.ReadByte(data, offset);
			System.Array.Copy(data, offset + 1, record.Primary, 0, record.Primary.Length);
			record.Status = global::Codec.ByteCodec.ReadByte(data, offset + 4);
			System.Array.Copy(data, offset + 5, record.Secondary, 0, record.Secondary.Length);
			// Tail and Tag take the last two bytes, 8 and 9.
			record.Tail = global::Codec.ByteCodec.ReadByte(data, offset + 8);
			record.Tag = global::Codec.ByteCodec.ReadByte(data, offset + 9);
			return record;
		}

		public void WriteTo(byte[] data, int offset) {
			global::Codec.ByteCodec.WriteByte(Code, data, offset);
			// Exactly three bytes are copied from each array, so replacing Primary or Secondary
			// with a shorter array makes WriteTo throw.
			System.Array.Copy(Primary, 0, data, offset + 1, 3);
			global::Codec.ByteCodec.WriteByte(Status, data, offset + 4);
			System.Array.Copy(Secondary, 0, data, offset + 5, 3);
			global::Codec.ByteCodec.WriteByte(Tail, data, offset + 8);
			global::Codec.ByteCodec.WriteByte(Tag, data, offset + 9);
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
