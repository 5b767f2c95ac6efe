namespace App.Credentials
{
	/// <summary>
	/// An event the USB-C key reports while it programs locks: Alarm carries a command reply,
	/// Session a lock put in, Heartbeat a lock taken out, Tamper the progress of a transfer.
	/// </summary>
	public class RealtimeLockEvent
	{
		public enum LockEventKind
		{
			Alarm,
			Heartbeat,
			Session,
			Tamper
		}

		public LockEventKind EventKind;

		public LockCommandResult Payload;

		public LockSummary Details;

		public int Value;
	}
}
