namespace DeviceProtocol {
	/// <summary>
	/// The 49-byte status a first-generation lock returns, kept as read for the server.
	/// </summary>
	public class ResponseData {
		public byte[] Data;

		public ResponseData(byte[] data) {
			Data = data;
		}
	}
}
