using App.Credentials;
using DeviceProtocol;

namespace App.Server.Faults
{
	/// <summary>
	/// The lock operations KeyProgrammingSession runs on either programming device. TryReadLock
	/// gives the lock just put in, or null; IsLockRemoved is true once the lock-out event is seen.
	/// </summary>
	public interface IProgrammer : IKnobDevice
	{
		void ApplyLockSummary(LockSummary summary);

		LockSummary ReadLockSummary();

		LockSummary TryReadLock();

		bool IsLockRemoved();

		void ReloadLock();

		byte[] ReadLockEvents(byte[] password, ProgressCallback progress);

		LockCommandResult ConfigureLockWithPassword(byte[] password, byte[] config);

		ResponseData ReadLockStatus(byte[] password);
	}
}
