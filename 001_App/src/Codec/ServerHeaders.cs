namespace Codec
{
	using System.Net;
	
	public class ServerHeaders
	{
		public string DisplayName;
		public string CommSerial;
		public string AuthToken;
		public string Account;
		public int ProtocolVersion;
		
		public ServerHeaders(int protocolVersion)
		{
			ProtocolVersion = protocolVersion;
		}
		
		/// <summary>
		/// Sets the identity headers on each request. DisplayName and ProtocolVersion are not sent
		/// as headers.
		/// </summary>
		public void ApplyHeaders(HttpWebRequest request)
		{
			request.Headers["x-account"] = this.Account;
			request.Headers["x-comm-serial"] = this.CommSerial;
			request.Headers["x-auth-token"] = this.AuthToken;
		}
	}
}
