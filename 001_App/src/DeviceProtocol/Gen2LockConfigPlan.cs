namespace DeviceProtocol {
	/// <summary>
	/// The server's configuration plan for a second-generation lock, kept as it was received.
	/// </summary>
	public class Gen2LockConfigPlan {
		public byte[] Data;

		public static global::DeviceProtocol.Gen2LockConfigPlan FromBytes(byte[] data) {
			return new global::DeviceProtocol.Gen2LockConfigPlan() {
				Data = data
			};
		}
	}
}
