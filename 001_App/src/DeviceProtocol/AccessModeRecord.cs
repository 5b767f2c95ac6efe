/*
 * Holds a 32-bit mask of five single-bit mode flags and converts it to and from its 4-byte wire
 * form through the shared byte codec. Each Is/Set pair tests or changes one bit of Modes and
 * leaves the other bits untouched. Parse, WriteTo and ToBytes move the whole mask at once.
 */
namespace DeviceProtocol {
	public class AccessModeRecord {
		public const uint BitOne = 1;

		public const uint BitTwo = 2;

		public const uint BitFour = 4;

		public const uint BitEight = 8;

		public const uint BitSixteen = 16;

		public const int Size = 4;

		public uint Modes;

		/// <summary>
		/// Setting ORs the mask in, and clearing ANDs with its complement. With Modes at 5,
		/// clearing bit 4 gives 5 &amp; ~4 = 1.
		/// </summary>
		private void SetMode(uint mask, bool value) {
			if (value) {
				Modes |= mask;
			} else {
				Modes &= ~mask;
			}
		}

		public bool IsBitOne() {
			return (Modes & BitOne) != 0;
		}

		public void SetBitOne(bool value) {
			SetMode(BitOne, value);
		}

		public bool IsBitTwo() {
			return (Modes & BitTwo) != 0;
		}

		public void SetBitTwo(bool value) {
			SetMode(BitTwo, value);
		}

		public bool IsBitFour() {
			return (Modes & BitFour) != 0;
		}

		public void SetBitFour(bool value) {
			SetMode(BitFour, value);
		}

		public bool IsBitEight() {
			return (Modes & BitEight) != 0;
		}

		public void SetBitEight(bool value) {
			SetMode(BitEight, value);
		}

		public bool IsBitSixteen() {
			return (Modes & BitSixteen) != 0;
		}

		public void SetBitSixteen(bool value) {
			SetMode(BitSixteen, value);
		}

		public AccessModeRecord() {
		}

		public static global::DeviceProtocol.AccessModeRecord Parse(byte[] data, int offset) {
			// An offset past the end of the array makes the remainder negative, so that case also
			// fails here.
			if (data.Length - offset < Size) {
				throw new global::Codec.StateException("data too short for KFCLAccModeType");
			}
			return new global::DeviceProtocol.AccessModeRecord() {
				Modes = global::Codec.ByteCodec.ReadUInt32(data, offset),
			};
		}

		public void WriteTo(byte[] data, int offset) {
			global::Codec.ByteCodec.WriteUInt32(Modes, data, offset);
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
