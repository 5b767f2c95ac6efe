using SimpleJson;

namespace App.Server.Faults {
/// <summary>
/// The server's description of a fob (its "fob" object in the lookup reply).
/// </summary>
internal class FobDetails {

	private string description = "";

	public FobDetails(JsonObject details) {
		if (details != null && details.ContainsKey("description") && details["description"] != null) {
			description = details["description"].ToString();
		}
	}

	public string GetDescription() {
		return description;
	}
}

}
