using System;

namespace App.Server
{
	/// <summary>
	/// Names a battery lock to the lock service: the lock's info bytes, sent Base64 in the
	/// X-LockInfo header of every lock call.
	/// </summary>
	public class LockReference
	{
		private byte[] info;

		public LockReference(byte[] info)
		{
			this.info = info;
		}

		public string ToHeaderValue()
		{
			return Convert.ToBase64String(info);
		}
	}
}
