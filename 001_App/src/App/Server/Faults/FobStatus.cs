using SimpleJson;

namespace App.Server.Faults {
/// <summary>
/// A fob's state as reported to the server (battery and config id), then completed with the
/// server's view of the fob, whose summary text is shown with the fob details.
/// </summary>
internal class FobStatus {

	private int batteryMillivolts;
	private uint configId;
	private string summary = "";

	public FobStatus(FobInfo fobInfo) {
		batteryMillivolts = (int) System.Math.Round(fobInfo.GetBatteryVoltage() * 1000);
		configId = fobInfo.GetConfigId();
	}

	public int GetBatteryMillivolts() {
		return batteryMillivolts;
	}

	public uint GetConfigId() {
		return configId;
	}

	/// <summary>
	/// Takes the "summary" text of the server's status object; a missing object or text keeps the
	/// current one.
	/// </summary>
	public void Update(JsonObject statusInfo) {
		summary = ServerResponse.GetString(statusInfo, "summary") ?? summary;
	}

	public string GetSummary() {
		return summary;
	}
}

}
