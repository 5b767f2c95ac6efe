namespace DeviceProtocol {
	/// <summary>
	/// The clock inside the lock session block, in the RtcRecord byte layout.
	/// </summary>
	public class LockTime : global::DeviceProtocol.RtcRecord {
		public LockTime() {
		}

		public LockTime(byte[] data) {
			Second = data[0];
			Minute = data[1];
			Hour = data[2];
			Day = data[3];
			Month = data[4];
			DayOfWeek = data[5];
			Year = data[6];
			LastByte = data[7];
		}
	}
}
