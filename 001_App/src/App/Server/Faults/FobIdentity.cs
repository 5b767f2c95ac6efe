using App.Credentials;

namespace App.Server.Faults {
/// <summary>
/// The identity block of a fob.
/// </summary>
internal class FobIdentity {

	public FobIdentity(DeviceId serial) {
		Serial = serial;
	}

	public DeviceId Serial { get; private set; }
}

}
