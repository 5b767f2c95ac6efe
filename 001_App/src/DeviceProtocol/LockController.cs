/*
 * Drives a lock through the injected programmer. Each public operation builds a fresh session
 * block from the password, the device id bytes and the current UTC clock, sets the flags for that
 * request, serializes it and sends it through ExecuteNamed. Event reads return the raw reply
 * payload, status replies are checked for size and then wrapped, and reset and config replies are
 * decoded as lock responses.
 */
namespace DeviceProtocol {
	public class LockController {
		private global::App.Server.Faults.LandeRenProgrammer programmer;
		private global::App.Credentials.DeviceId deviceId;

		public LockController(global::App.Server.Faults.LandeRenProgrammer programmer, global::App.Credentials.DeviceId deviceId) {
			this.programmer = programmer;
			this.deviceId = deviceId;
		}

		private global::DeviceProtocol.LockTime CreateClock() {
			global::DeviceProtocol.LockTime clock = new global::DeviceProtocol.LockTime();
			System.DateTime now = System.DateTime.UtcNow;
			clock.Second = (byte) now.Second;
			clock.Minute = (byte) now.Minute;
			clock.Hour = (byte) now.Hour;
			clock.Month = (byte) now.Month;
			// System.DayOfWeek counts from Sunday as 0, so that is the value this byte takes.
			clock.DayOfWeek = (byte) now.DayOfWeek;
			// The year is stored as an offset from 1996, so it fits in a byte only up to 1996 +
			// 255.
			clock.Year = (byte) (now.Year - 1996);
			clock.Day = (byte) now.Day;
			clock.LastByte = 0;
			// Hour, minute and second are folded into a count of two-second steps since midnight.
			// The count is split into a high byte in Minute and a low byte in Second, while Hour
			// keeps the plain hour. For 13:45:31 the count is 23400 + 1350 + 15 = 24765, giving
			// Minute 96 and Second 189. The largest count, 43199, still fits in 16 bits.
			int twoSecondSteps = 1800 * clock.Hour;
			twoSecondSteps += 30 * clock.Minute + clock.Second / 2;
			clock.Minute = (byte) (twoSecondSteps >> 8);
			clock.Second = (byte) (twoSecondSteps & 255);
			return clock;
		}

		private global::DeviceProtocol.LockSession CreateSession(byte[] password) {
			// The device is asked for its lock id before the password is checked, and a locked
			// reply aborts with a communication error.
			if (programmer.ReadLockId().IsLockedReply()) {
				throw new global::NordeVel.KeyApi.CommunicationException();
			}
			if (password == null) {
				throw new System.NullReferenceException("null pw");
			}
			if (password.Length != 8) {
				throw new System.ArgumentException("wrong pw size");
			}
			global::DeviceProtocol.LockSession session = new global::DeviceProtocol.LockSession();
			// The session id is the first four bytes of the device id, read as a 32-bit value.
			session.Id = global::App.Credentials.ByteConverter.ToUInt32(deviceId.GetBytes(), 0);
			session.Key = password;
			session.Clock = CreateClock();
			session.Timestamp = 1;
			session.State = new global::DeviceProtocol.LockFlags(0);
			session.State.Open = true;
			session.Mode = 1;
			session.Level = 1;
			session.Slots = new uint[8];
			return session;
		}

		public byte[] ReadEvents(byte[] password, global::App.Credentials.ProgressCallback progress) {
			global::DeviceProtocol.LockSession session = CreateSession(password);
			session.State.Read = true;
			session.State.Acknowledge = true;
			return programmer.ExecuteNamed("readEvents", 2, 22, 0, session.ToBytes(), progress).Payload;
		}

		public global::DeviceProtocol.ResponseData ReadStatus(byte[] password) {
			global::DeviceProtocol.LockSession session = CreateSession(password);
			session.State.Read = true;
			session.State.Acknowledge = true;
			byte[] response = programmer.ExecuteNamed("readStatus", 2, 23, 0, session.ToBytes(), null).Payload;
			// A status reply must be exactly 49 bytes, and a missing or differently sized payload
			// is rejected before it is wrapped.
			if (response == null || response.Length != 49) {
				throw new global::App.Credentials.ProtocolException("wrong response size");
			}
			return new global::DeviceProtocol.ResponseData(response);
		}

		public void ResetLock(byte[] password) {
			global::DeviceProtocol.LockSession session = CreateSession(password);
			session.State.Reset = true;
			if (global::App.Credentials.LockResponse.FromBytes(programmer.ExecuteNamed("resetLock", 2, 21, 0, session.ToBytes(), null).Payload).IsError()) {
				throw new global::App.Credentials.LockException(global::Nordevel.I18N._T("lockprog.resetFailed"));
			}
			programmer.ThrowNotSupported();
			if (programmer.ReadLockId().HasFlag()) {
				throw new global::App.Credentials.LockException(global::Nordevel.I18N._T("lockprog.resetFailed"));
			}
		}

		public global::App.Credentials.LockResponse WriteConfig(byte[] password, byte[] config) {
			global::DeviceProtocol.LockSession session = CreateSession(password);
			session.State.Configure = true;
			session.State.Acknowledge = true;
			if (config.Length != 128) {
				throw new System.ArgumentException("wrong config size");
			}
			byte[] header = session.ToBytes();
			// The request is the 76-byte session block followed by the 128 config bytes, 204 bytes
			// in total.
			byte[] request = new byte[header.Length + 128];
			System.Array.Copy(header, request, header.Length);
			System.Array.Copy(config, 0, request, header.Length, 128);
			return global::App.Credentials.LockResponse.FromBytes(programmer.ExecuteNamed("configLock", 2, 20, 0, request, null).Payload);
		}
	}
}
