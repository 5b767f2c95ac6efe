namespace App.Credentials
{
	/// <summary>
	/// Lock commands sent through a USB-C key; each reply's LockCommandResult.Command echoes the
	/// code.
	/// </summary>
	public enum LockCommandCode
	{
		Gen1ProgramLock = 0xFF51,
		Gen1DownloadEvents = 0xFF52,
		Gen1ReadLockStatus = 0xFF53,
		Gen2LockUnifiedConfig = 0xFF5A
	}
}
