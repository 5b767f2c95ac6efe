namespace DeviceProtocol {
	/// <summary>
	/// A second-generation lock as the server knows it: ug is the public info read from the lock,
	/// sent as lockPublicInfo.
	/// </summary>
	public class Gen2LockInfo {
		public byte[] ug;
	}
}
