namespace App.Server.Faults {
/// <summary>
/// Outcome of configuring a fob, reported to the server with the fob as read back after the
/// write.
/// </summary>
internal class FobConfigResult : OperationResult {

	private string serial;
	private long configId;
	private FobInfo fobInfo;
	private bool accountEnabled;
	private bool keyEnabled;

	public FobConfigResult(string serial, long configId) {
		this.serial = serial;
		this.configId = configId;
	}

	public string GetSerial() {
		return serial;
	}

	public long GetConfigId() {
		return configId;
	}

	public FobInfo GetFobInfo() {
		return fobInfo;
	}

	public void SetFobInfo(FobInfo fobInfo) {
		this.fobInfo = fobInfo;
	}

	public bool IsAccountEnabled() {
		return accountEnabled;
	}

	public void SetAccountEnabled(bool accountEnabled) {
		this.accountEnabled = accountEnabled;
	}

	public bool IsKeyEnabled() {
		return keyEnabled;
	}

	public void SetKeyEnabled(bool keyEnabled) {
		this.keyEnabled = keyEnabled;
	}

	/// <summary>
	/// A delete resets the fob, which writes config id 0; the fob read back after the write tells
	/// whether that happened.
	/// </summary>
	public bool IsDeleted() {
		return fobInfo != null && fobInfo.GetConfigId() == 0;
	}
}

}
