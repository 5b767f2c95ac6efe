/*
 * A LockException that carries the localized failed-to-communicate-with-lock message.
 */
using App.Credentials;
using Nordevel;

namespace NordeVel.KeyApi
{
	public class CommunicationException : LockException
	{
		public CommunicationException()
			: base(I18N._T("failed.to.communicate.with.lock"))
		{
		}
	}
}
