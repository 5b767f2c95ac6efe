namespace App.Server.Faults {
/// <summary>
/// A fob access code: a key and a value. A code whose parts are missing or empty is the blank
/// one no server issued.
/// </summary>
internal class AccessCode {

	private byte[] key;
	private byte[] value;

	public byte[] GetKey() {
		return key;
	}

	public void SetKey(byte[] key) {
		this.key = key;
	}

	public byte[] GetValue() {
		return value;
	}

	public void SetValue(byte[] value) {
		this.value = value;
	}

	public bool IsServerIssued() {
		return key != null && key.Length > 0 && value != null && value.Length > 0;
	}
}

}
