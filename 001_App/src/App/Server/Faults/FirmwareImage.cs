namespace App.Server.Faults {
/// <summary>
/// A firmware image offered in a fob server reply; Kind names the device it is for.
/// </summary>
internal class FirmwareImage {

	public const string Fob = "fob";

	public readonly string Kind;
	private byte[] data;

	public FirmwareImage(string kind, byte[] data) {
		Kind = kind;
		this.data = data;
	}

	public byte[] GetData() {
		return data;
	}
}

}
