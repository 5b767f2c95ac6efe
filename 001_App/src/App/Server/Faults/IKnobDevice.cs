using System;
using App.Credentials;

namespace App.Server.Faults
{
	/// <summary>
	/// A device that programs locks: the lock programmer or a USB-C key.
	/// </summary>
	public interface IKnobDevice
	{
		DeviceId GetDeviceId();

		string GetName();

		void Disconnect();

		void Pause(int timeout = -1);

		void Flush();

		void Release();

		void SetClock(DateTime time);
	}
}
