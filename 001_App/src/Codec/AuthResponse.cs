namespace Codec
{
	using System.Collections.Generic;
	
	/// <summary>
	/// The issueStrong reply: lines of name=value with accountGUID and authToken.
	/// </summary>
	internal class AuthResponse
	{
		public string AccountGuid;
		public string AuthToken;
		
		public AuthResponse(string text)
		{
			Dictionary<string, string> values = DeviceConfig.ParseLines(text);
			values.TryGetValue("accountGUID", out this.AccountGuid);
			values.TryGetValue("authToken", out this.AuthToken);
		}
	}
}
