using App.Credentials;

namespace App.Server.Faults {
/// <summary>
/// What a fob reports about itself: its id (with product and firmware), label, battery voltage in
/// volts, the config id it holds (0 when reset) and whether another system's access code guards
/// it.
/// </summary>
internal class FobInfo {

	private FobIdentity identity;
	private string label;
	private double batteryVoltage;
	private uint configId;
	private bool otherSystem;

	public FobInfo(DeviceId serial, string label, double batteryVoltage, uint configId, bool otherSystem) {
		identity = new FobIdentity(serial);
		this.label = label;
		this.batteryVoltage = batteryVoltage;
		this.configId = configId;
		this.otherSystem = otherSystem;
	}

	public FobIdentity GetIdentity() {
		return identity;
	}

	public DeviceId GetDeviceId() {
		return identity.Serial;
	}

	public string GetLabel() {
		return label;
	}

	public double GetBatteryVoltage() {
		return batteryVoltage;
	}

	public uint GetConfigId() {
		return configId;
	}

	public bool BelongsToOtherSystem() {
		return otherSystem;
	}
}

}
