/*
 * Holds the 76-byte request block sent to a lock and rebuilds it from bytes. The block contains
 * three 32-bit values, an 8-byte clock, a 32-bit flag word, an 8-byte key, four single bytes, a
 * 32-bit challenge, eight 32-bit slots and a trailing 32-bit Crc. The byte constructor and ToBytes
 * share these offsets, and Crc is copied as a field rather than computed.
 */
namespace DeviceProtocol {
	internal class LockSession {
		public uint Id;
		public uint Counter;
		public uint Timestamp;
		public global::DeviceProtocol.LockTime Clock;
		public global::DeviceProtocol.LockFlags State;
		public byte[] Key;
		public byte Mode;
		public byte Level;
		public byte Stage;
		public byte Reserved;
		public uint Challenge;
		public uint[] Slots;
		public uint Crc;

		public LockSession() {
			Clock = new global::DeviceProtocol.LockTime();
			State = new global::DeviceProtocol.LockFlags(0);
			Key = new byte[8];
			Slots = new uint[8];
		}

		/// <summary>
		/// No length check is made here, so data must hold at least 76 bytes or the reads past its
		/// end throw.
		/// </summary>
		public LockSession(byte[] data) {
			Id = global::App.Credentials.ByteConverter.ToUInt32(data, 0);
			Counter = global::App.Credentials.ByteConverter.ToUInt32(data, 4);
			Timestamp = global::App.Credentials.ByteConverter.ToUInt32(data, 8);
			byte[] clockBytes = new byte[8];
			System.Array.Copy(data, 12, clockBytes, 0, 8);
			Clock = new global::DeviceProtocol.LockTime(clockBytes);
			State = new global::DeviceProtocol.LockFlags((int) global::App.Credentials.ByteConverter.ToUInt32(data, 20));
			Key = new byte[8];
			System.Array.Copy(data, 24, Key, 0, 8);
			Mode = data[32];
			Level = data[33];
			Stage = data[34];
			Reserved = data[35];
			Challenge = global::App.Credentials.ByteConverter.ToUInt32(data, 36);
			Slots = new uint[8];
			for (int index = 0; index < Slots.Length; index++) {
				Slots[index] = global::App.Credentials.ByteConverter.ToUInt32(data, 40 + index * 4);
			}
			Crc = global::App.Credentials.ByteConverter.ToUInt32(data, 72);
		}

		public byte[] ToBytes() {
			byte[] data = new byte[76];
			global::App.Credentials.ByteConverter.WriteUInt32(Id, data, 0);
			global::App.Credentials.ByteConverter.WriteUInt32(Counter, data, 4);
			global::App.Credentials.ByteConverter.WriteUInt32(Timestamp, data, 8);
			// ToBytes copies exactly eight clock bytes and eight key bytes, so Clock must yield at
			// least eight bytes and Key must hold at least eight.
			System.Array.Copy(Clock.ToBytes(), 0, data, 12, 8);
			global::App.Credentials.ByteConverter.WriteUInt32(State.ToUInt32(), data, 20);
			System.Array.Copy(Key, 0, data, 24, 8);
			data[32] = Mode;
			data[33] = Level;
			data[34] = Stage;
			data[35] = Reserved;
			global::App.Credentials.ByteConverter.WriteUInt32(Challenge, data, 36);
			// Slot i lands at 40 + 4i, filling bytes 40 to 71 before the Crc at 72.
			for (int index = 0; index < Slots.Length; index++) {
				global::App.Credentials.ByteConverter.WriteUInt32(Slots[index], data, 40 + index * 4);
			}
			global::App.Credentials.ByteConverter.WriteUInt32(Crc, data, 72);
			return data;
		}
	}
}
