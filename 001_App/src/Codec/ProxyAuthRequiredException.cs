namespace Codec
{
	using System;
	
	/// <summary>
	/// The proxy answered 407: it wants a login for Realm before it lets requests to Host pass.
	/// </summary>
	internal class ProxyAuthRequiredException : Exception
	{
		public readonly string Host;
		public readonly string Realm;
		
		public ProxyAuthRequiredException(string url, string realm)
			: base("proxy authentication required (" + realm + ")")
		{
			this.Host = new Uri(url).Host;
			this.Realm = realm;
		}
	}
}
