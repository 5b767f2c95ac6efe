namespace App.Credentials
{
	/// <summary>
	/// What a programmer reports about the lock in it: the 4-byte lock serial, whether the lock is
	/// still unconfigured, and the lock type taken from its id.
	/// </summary>
	public class LockSummary
	{
		public byte[] Serial;

		public bool IsUnconfigured;

		public int LockType;
	}
}
