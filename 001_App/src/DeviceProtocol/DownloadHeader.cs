/*
 * Reads and writes a packed 36-byte download header through the shared byte codec. It holds a
 * 32-bit id, a 6-byte Mac array, then sequence, offset, length, block size, channel and retry
 * fields, a 32-bit Crc, a page count, phase and step bytes, and four version bytes. Parse and
 * WriteTo share one offset table with no padding, so changing a field's width shifts every later
 * offset in both methods. The Crc value is stored and copied as given, and nothing here computes
 * or checks it.
 */
namespace DeviceProtocol {
	public class DownloadHeader {
		public const int Size = 36;

		public uint Id;
		public byte[] Mac;
		public ushort Sequence;
		public uint Offset;
		public uint Length;
		public ushort BlockSize;
		public byte Channel;
		public byte Retries;
		public uint Crc;
		public ushort Pages;
		public byte Phase;
		public byte Step;
		public byte Major;
		public byte Minor;
		public byte Build;
		public byte Revision;

		public DownloadHeader() {
			// Mac is the only field that needs allocating. WriteTo copies exactly six bytes from
			// it, so a shorter replacement array throws there.
			Mac = new byte[6];
		}

		public static global::DeviceProtocol.DownloadHeader Parse(byte[] data, int offset) {
			// Checking all 36 bytes once lets the reads below index freely up to offset + 35.
			if (data.Length - offset < Size) {
				throw new global::Codec.StateException("data too short for Gen2DownloadHeaderVer21");
			}
			global::DeviceProtocol.DownloadHeader header = new global::DeviceProtocol.DownloadHeader();
			header.Id = global::Codec.ByteCodec.ReadUInt32(data, offset);
			System.Array.Copy(data, offset + 4, header.Mac, 0, header.Mac.Length);
			// Mac ends at offset 9, so the 16-bit sequence takes bytes 10 and 11 and the next
			// 32-bit field lands on 12.
			header.Sequence = global::Codec.ByteCodec.ReadUInt16(data, offset + 10);
			header.Offset = global::Codec.ByteCodec.ReadUInt32(data, offset + 12);
			header.Length = global::Codec.ByteCodec.ReadUInt32(data, offset + 16);
			header.BlockSize = global::Codec.ByteCodec.ReadUInt16(data, offset + 20);
			header.Channel = global::Codec.ByteCodec.ReadByte(data, offset + 22);
			header.Retries = global::Codec.ByteCodec.ReadByte(data, offset + 23);
			header.Crc = global::Codec.ByteCodec.ReadUInt32(data, offset + 24);
			header.Pages = global::Codec.ByteCodec.ReadUInt16(data, offset + 28);
			header.Phase = global::Codec.ByteCodec.ReadByte(data, offset + 30);
			header.Step = global::Codec.ByteCodec.ReadByte(data, offset + 31);
			header.Major = global::Codec.ByteCodec.ReadByte(data, offset + 32);
			header.Minor = global::Codec.ByteCodec.ReadByte(data, offset + 33);
			header.Build = global::Codec.ByteCodec.ReadByte(data, offset + 34);
			header.Revision = global::Codec.ByteCodec.ReadByte(data, offset + 35);
			return header;
		}

		public void WriteTo(byte[] data, int offset) {
			global::Codec.ByteCodec.WriteUInt32(Id, data, offset);
			System.Array.Copy(Mac, 0, data, offset + 4, 6);
			global::Codec.ByteCodec.WriteUInt16(Sequence, data, offset + 10);
			global::Codec.ByteCodec.WriteUInt32(Offset, data, offset + 12);
			global::Codec.ByteCodec.WriteUInt32(Length, data, offset + 16);
			global::Codec.ByteCodec.WriteUInt16(BlockSize, data, offset + 20);
			global::Codec.ByteCodec.WriteByte(Channel, data, offset + 22);
			global::Codec.ByteCodec.WriteByte(Retries, data, offset + 23);
			global::Codec.ByteCodec.WriteUInt32(Crc, data, offset + 24);
			global::Codec.ByteCodec.WriteUInt16(Pages, data, offset + 28);
			global::Codec.ByteCodec.WriteByte(Phase, data, offset + 30);
			global::Codec.ByteCodec.WriteByte(Step, data, offset + 31);
			// The last four single bytes, at 32 to 35, end the header exactly at Size.
			global::Codec.ByteCodec.WriteByte(Major, data, offset + 32);
			global::Codec.ByteCodec.WriteByte(Minor, data, offset + 33);
			global::Codec.ByteCodec.WriteByte(Build, data, offset + 34);
			global::Codec.ByteCodec.WriteByte(Revision, data, offset + 35);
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
