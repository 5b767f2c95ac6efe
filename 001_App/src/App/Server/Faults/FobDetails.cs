using SimpleJson;

namespace App.Server.Faults {
/// <summary>
/// The server's description of a fob (its "fob" object in the lookup reply).
/// </summary>
internal class FobDetails {

	private string description;

	public FobDetails(JsonObject details) {
		description = ServerResponse.GetString(details, "description") ?? "";
	}

	public string GetDescription() {
		return description;
	}
}

}
