/*
 * Pairs the ServerClient from OpenSession with a KeyServiceClient built from its headers.
 */
namespace Codec
{
	using App.Server;
	using NordeVel.KeyApi;
	
	public class SessionResult
	{
		internal ServerClient Session;
		internal KeyServiceClient Client;
		
		public SessionResult()
		{
		}
	}
}
