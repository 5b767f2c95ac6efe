using System;

namespace App.Server.Faults {
/// <summary>
/// The fob server refused a request. Reason is its short code (for example missing_fob); Detail,
/// when present, is its text; refusing AddFob, it starts with a 3-digit code (555 unknown login
/// number, 434 no permission).
/// </summary>
internal class ServerRequestException : Exception {

	public readonly string Reason;
	public readonly string Detail;

	public ServerRequestException(string reason, string detail) : base(reason) {
		Reason = reason;
		Detail = detail;
	}
}

}
