namespace Codec
{
	using System;
	using System.Net;
	
	/// <summary>
	/// The proxy Host answered 407: it wants a login for Realm before it passes requests on.
	/// </summary>
	internal class ProxyAuthRequiredException : Exception
	{
		public readonly string Host;
		public readonly string Realm;
		
		public ProxyAuthRequiredException(string url, string realm)
			: base("proxy authentication required (" + realm + ")")
		{
			Uri target = new Uri(url);
			IWebProxy proxy = WebRequest.DefaultWebProxy;
			this.Host = (proxy == null || proxy.IsBypassed(target) ? target : proxy.GetProxy(target)).Host;
			this.Realm = realm;
		}
	}
}
