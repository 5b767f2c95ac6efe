using Nordevel;

namespace App.Credentials
{
	/// <summary>
	/// The lock refused the password the server gave for it.
	/// </summary>
	public class WrongPasswordException : LockException
	{
		public WrongPasswordException()
			: base(I18N._T("lockprog.wrongPassword"))
		{
		}
	}
}
