/*
 * Converts a packed 60-byte password file header to and from fields through the shared byte codec.
 * The header holds a 16-bit version, type bytes, two 32-bit stamps, count and length fields, a
 * checksum byte, a 16-bit seed, mode, level and slot bytes, a 3-byte salt, index and total words,
 * and eight 32-bit entries. Parse and WriteTo use one offset table, and the Checksum byte is
 * carried as given rather than computed. Any width change must move every later offset in both
 * methods and in Size.
 */
namespace DeviceProtocol {
	public class PasswordFileHeader {
		public const int Size = 60;

		public ushort Version;
		public byte Type;
		public byte Subtype;
		public uint Created;
		public uint Modified;
		public ushort Count;
		public byte Length;
		public byte Checksum;
		public ushort Seed;
		public byte Mode;
		public byte Level;
		/// <summary>
		/// Slots is a single byte stored at offset 20 and is separate from the Entries array.
		/// Nothing here ties the two together.
		/// </summary>
		public byte Slots;
		public byte[] Salt;
		public ushort Index;
		public ushort Total;
		public uint[] Entries;

		/// <summary>
		/// The array sizes match the fixed copy and loop counts in WriteTo, so a default header
		/// serializes.
		/// </summary>
		public PasswordFileHeader() {
			Salt = new byte[3];
			Entries = new uint[8];
		}

		public static global::DeviceProtocol.PasswordFileHeader Parse(byte[] data, int offset) {
			if (data.Length - offset < Size) {
				throw new global::Codec.StateException("data too short for PWFileHeadType");
			}
			global::DeviceProtocol.PasswordFileHeader header = new global::DeviceProtocol.PasswordFileHeader();
			header.Version = global::Codec.ByteCodec.ReadUInt16(data, offset);
			header.Type = global::Codec.ByteCodec.ReadByte(data, offset + 2);
			header.Subtype = global::Codec.ByteCodec.ReadByte(data, offset + 3);
			header.Created = global::Codec.ByteCodec.ReadUInt32(data, offset + 4);
			header.Modified = global::Codec.ByteCodec.ReadUInt32(data, offset + 8);
			header.Count = global::Codec.ByteCodec.ReadUInt16(data, offset + 12);
			header.Length = global::Codec.ByteCodec.ReadByte(data, offset + 14);
			header.Checksum = global::Codec.ByteCodec.ReadByte(data, offset + 15);
			header.Seed = global::Codec.ByteCodec.ReadUInt16(data, offset + 16);
			header.Mode = global::Codec.ByteCodec.ReadByte(data, offset + 18);
			header.Level = global::Codec.ByteCodec.ReadByte(data, offset + 19);
			header.Slots = global::Codec.ByteCodec.ReadByte(data, offset + 20);
			// The 3-byte salt at 21 to 23 brings the next 16-bit field back to offset 24.
			System.Array.Copy(data, offset + 21, header.Salt, 0, header.Salt.Length);
			header.Index = global::Codec.ByteCodec.ReadUInt16(data, offset + 24);
			header.Total = global::Codec.ByteCodec.ReadUInt16(data, offset + 26);
			for (int index = 0; index < header.Entries.Length; index++) {
				// Entry i is at 28 + 4i, so eight entries fill bytes 28 to 59 and end exactly at
				// Size 60.
				header.Entries[index] = global::Codec.ByteCodec.ReadUInt32(data, offset + 28 + index * 4);
			}
			return header;
		}

		public void WriteTo(byte[] data, int offset) {
			global::Codec.ByteCodec.WriteUInt16(Version, data, offset);
			global::Codec.ByteCodec.WriteByte(Type, data, offset + 2);
			global::Codec.ByteCodec.WriteByte(Subtype, data, offset + 3);
			global::Codec.ByteCodec.WriteUInt32(Created, data, offset + 4);
			global::Codec.ByteCodec.WriteUInt32(Modified, data, offset + 8);
			global::Codec.ByteCodec.WriteUInt16(Count, data, offset + 12);
			global::Codec.ByteCodec.WriteByte(Length, data, offset + 14);
			global::Codec.ByteCodec.WriteByte(Checksum, data, offset + 15);
			global::Codec.ByteCodec.WriteUInt16(Seed, data, offset + 16);
			global::Codec.ByteCodec.WriteByte(Mode, data, offset + 18);
			global::Codec.ByteCodec.WriteByte(Level, data, offset + 19);
			global::Codec.ByteCodec.WriteByte(Slots, data, offset + 20);
			System.Array.Copy(Salt, 0, data, offset + 21, 3);
			global::Codec.ByteCodec.WriteUInt16(Index, data, offset + 24);
			global::Codec.ByteCodec.WriteUInt16(Total, data, offset + 26);
			// The loop always writes eight entries, so a shorter Entries array throws here.
			for (int index = 0; index < 8; index++) {
				global::Codec.ByteCodec.WriteUInt32(Entries[index], data, offset + 28 + index * 4);
			}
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
