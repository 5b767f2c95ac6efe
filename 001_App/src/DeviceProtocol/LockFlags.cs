namespace DeviceProtocol {
	/// <summary>
	/// Flag word of the lock session block: bit 0 Open, 1 Read, 2 Acknowledge, 3 Reset, 4
	/// Configure.
	/// </summary>
	public class LockFlags {
		public bool Open;
		public bool Read;
		public bool Acknowledge;
		public bool Reset;
		public bool Configure;

		public LockFlags(int bits) {
			Open = (bits & 1) != 0;
			Read = (bits & 2) != 0;
			Acknowledge = (bits & 4) != 0;
			Reset = (bits & 8) != 0;
			Configure = (bits & 16) != 0;
		}

		public uint ToUInt32() {
			return (Open ? 1u : 0u) | (Read ? 2u : 0u) | (Acknowledge ? 4u : 0u) | (Reset ? 8u : 0u) | (Configure ? 16u : 0u);
		}
	}
}
