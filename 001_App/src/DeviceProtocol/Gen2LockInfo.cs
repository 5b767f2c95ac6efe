namespace DeviceProtocol {
	/// <summary>
	/// A second-generation lock as the server knows it: PublicInfo is read from the lock and sent
	/// as lockPublicInfo.
	/// </summary>
	public class Gen2LockInfo {
		public byte[] PublicInfo;
	}
}
