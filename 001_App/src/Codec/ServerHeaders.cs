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
		
		public ServerHeaders(int servicePointId)
		{
			ProtocolVersion = servicePointId;
		}
		
		/// <summary>
		/// Sets the identity headers on each request. BaseUrl and ServicePointId are not sent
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
