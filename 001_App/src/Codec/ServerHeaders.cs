namespace Codec
{
	using System.Net;
	
	public class ServerHeaders
	{
		public string BaseUrl;
		public string CommSerial;
		public string AuthToken;
		public string Account;
		public int ServicePointId;
		
		public ServerHeaders(int servicePointId)
		{
			ServicePointId = servicePointId;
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
