/*
 * Exception for lock failures that carries only a message string.
 */
using System;

namespace App.Credentials
{
	public class LockException : Exception
	{
		public LockException(string msg)
			: base(msg)
		{
		}
	}
}
