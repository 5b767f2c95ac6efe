using System;

namespace App.Credentials
{
	/// <summary>
	/// Configuring a key failed; the worker shows its fixed message for it.
	/// </summary>
	public class KeyProgrammingException : Exception
	{
	}
}
