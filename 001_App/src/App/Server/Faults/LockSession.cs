/*
 * Dispatches lock commands through a realtime USB channel and a key client built from the
 * channel's version. A command is sent through the driver, then a reply event is awaited on the
 * channel and checked for a matching command and sequence number; the data-returning reads then
 * fetch their payload by that sequence. Checked results turn Code189 into a wrong-password error
 * in the Gen1 reads and any other non-success status into a communication error. Summary-based
 * calls use the summary last stored by ApplyLockSummary, and every wait takes one event off the
 * shared channel.
 */
using System;
using App.Credentials;
using DeviceProtocol;
using NordeVel.KeyApi;
using Nordevel;

namespace App.Server.Faults
{
	// Summary:
	//     lock command dispatcher that uses realtime lock
	public class LockSession : IKnobDevice, IProgrammer
	{
		public UsbSmartKey Channel;

		public KeyClient Driver;

		private CancelCallback cancelCallback;

		/// <summary>
		/// Null until ApplyLockSummary runs, and passed unchanged to each driver call that takes a
		/// summary.
		/// </summary>
		private LockSummary lockSummary;

		public LockSession(UsbSmartKey rtLock, CancelCallback cancel)
		{
			Channel = rtLock;
			cancelCallback = cancel;
			// The driver is built once from the channel's version and is reused for every command
			// in the session.
			Driver = rtLock.CreateKeyClient(rtLock.GetVersion());
		}

		public void ApplyLockSummary(LockSummary summary)
		{
			lockSummary = summary;
		}

		public DeviceId GetDeviceId()
		{
			return Channel.GetVersion();
		}

		public string GetName()
		{
			return Channel.GetName();
		}

		public void Disconnect()
		{
			Channel.Disconnect();
		}

		public void Pause(int timeout = -1)
		{
			// Values under 20 ms, including the default -1, are raised to 20; e.g. Pause() polls
			// for 20 ms, while Pause(50) polls for 50.
			if (timeout < 20)
			{
				timeout = 20;
			}
			Channel.PollFor(timeout);
		}

		public void Flush()
		{
			Driver.EndSession(sendExitMessage: true);
		}

		/// <summary>
		/// Takes the last request's sequence number before waiting, so it must run right after the
		/// command is sent. An Alarm event carries the reply; a Heartbeat
		/// means the lock was removed; any other kind is logged and treated as a communication failure.
		/// </summary>
		private LockCommandResult AwaitResult(LockCommandCode cmd, int responseTimeout)
		{
			ushort expSeqNum = Driver.LastSequence();
			RealtimeLockEvent lockEvent = Channel.WaitForLockEvent(responseTimeout);
			// A null event means nothing arrived within responseTimeout milliseconds.
			if (lockEvent == null)
			{
				throw new ProtocolException("timeout waiting for async response");
			}
			if (lockEvent.EventKind == RealtimeLockEvent.LockEventKind.Alarm)
			{
				LockCommandResult result = lockEvent.Payload;
				// Both the command code and the sequence captured before waiting must match, so a
				// reply to an earlier request is rejected rather than returned.
				if (result.Command != (int)cmd)
				{
					throw new ProtocolException("cmd mismatch: " + result.Command);
				}
				if (result.SeqNum != expSeqNum)
				{
					throw new ProtocolException("seqNum mismatch: " + result.SeqNum);
				}
				return result;
			}
			if (lockEvent.EventKind == RealtimeLockEvent.LockEventKind.Heartbeat)
			{
				throw new LockException(I18N._T("lock.was.removed"));
			}
			SupportLog.log("Unexpected RealtimeLockEvent: " + (int)lockEvent.EventKind, logToLog: true);
			throw new CommunicationException();
		}

		public LockCommandResult ConfigureLockWithPassword(byte[] pass, byte[] gen1PacketInfo)
		{
			Driver.ProgramGen1Lock(lockSummary, pass, gen1PacketInfo);
			// The result is returned without a status check, so callers must inspect Status
			// themselves.
			return AwaitResult(LockCommandCode.Gen1ProgramLock, 3000);
		}

		public byte[] ReadLockEvents(byte[] password, ProgressCallback progress)
		{
			Driver.DownloadGen1Events(lockSummary, password);
			LockCommandResult result = AwaitResult(LockCommandCode.Gen1DownloadEvents, 8000);
			SupportLog.log("gen1DownloadEvents result: " + result, logToLog: true);
			// Code189 is reported as a wrong password; any other non-success status is reported as
			// a communication failure.
			if (result.Status == LockCommandResult.ResultCode.Code189)
			{
				throw new WrongPasswordException();
			}
			if (result.Status != LockCommandResult.ResultCode.Success)
			{
				throw new CommunicationException();
			}
			// The event data is fetched in a separate call, keyed by the reply's sequence number.
			return Driver.ReadResultData(lockSummary, result.SeqNum);
		}

		public ResponseData ReadLockStatus(byte[] pass)
		{
			Driver.ReadGen1LockStatus(lockSummary, pass);
			LockCommandResult result = AwaitResult(LockCommandCode.Gen1ReadLockStatus, 2000);
			SupportLog.log("gen1ReadLockStatus result: " + result, logToLog: true);
			if (result.Status == LockCommandResult.ResultCode.Code189)
			{
				throw new WrongPasswordException();
			}
			if (result.Status != LockCommandResult.ResultCode.Success)
			{
				throw new CommunicationException();
			}
			byte[] status = Driver.ReadResultData(lockSummary, result.SeqNum);
			// The status payload must be exactly 49 bytes before it is wrapped; any other size is
			// a protocol error.
			if (status.Length != 49)
			{
				throw new ProtocolException("wrong status size");
			}
			return new ResponseData(status);
		}

		public LockSummary ReadLockSummary()
		{
			return Driver.GetLockInfo();
		}

		public void ReloadLock()
		{
			Driver.ReloadLock();
		}

		public void Release()
		{
			Driver.ReleaseLock();
		}

		public void ApplyUnifiedConfig(byte[] jsonBytes)
		{
			Driver.SendUnifiedConfig(jsonBytes);
			// Only Success is accepted here; no status is mapped to a wrong password.
			LockCommandResult result = AwaitResult(LockCommandCode.Gen2LockUnifiedConfig, 2500);
			SupportLog.log("Gen2LockUnifiedConfig result: " + result, logToLog: true);
			if (result.Status != LockCommandResult.ResultCode.Success)
			{
				throw new CommunicationException();
			}
		}

		public void SetSecret(byte[] pass)
		{
			Driver.SetSecret(lockSummary, pass);
		}

		public void SendFirmware(ProgressCallback progress)
		{
			Driver.SendLockFirmware(lockSummary);
			// The sequence is read right after sending, as in AwaitResult, but here several events
			// may be read before the matching reply arrives.
			ushort expSeqNum = Driver.LastSequence();
			while (true)
			{
				// Each wait allows 2 s, so the loop keeps running as long as events arrive within
				// that gap.
				RealtimeLockEvent lockEvent = Channel.WaitForLockEvent(2000);
				if (lockEvent == null)
				{
					throw new ProtocolException("timeout waiting for async response");
				}
				if (lockEvent.EventKind == RealtimeLockEvent.LockEventKind.Alarm)
				{
					LockCommandResult result = lockEvent.Payload;
					// The reply is matched against a fixed command number rather than a
					// LockCommandCode value.
					if (result.Command != 65371)
					{
						throw new ProtocolException("cmd mismatch: " + result.Command);
					}
					if (result.SeqNum != expSeqNum)
					{
						throw new ProtocolException("seqNum mismatch: " + result.SeqNum);
					}
					SupportLog.log("Gen2SendFirmwareAsync result: " + result, logToLog: true);
					if (result.Status != LockCommandResult.ResultCode.Success)
					{
						throw new CommunicationException();
					}
					break;
				}
				if (lockEvent.EventKind != RealtimeLockEvent.LockEventKind.Tamper)
				{
					SupportLog.log("Unexpected RealtimeLockEvent: " + (int)lockEvent.EventKind, logToLog: true);
					throw new CommunicationException();
				}
				// Tamper events carry progress, and their Value is reported against a total of
				// 100; e.g. Value 40 reports 40 of 100.
				progress.Invoke(lockEvent.Value, 100);
			}
		}

		public int ReadCount()
		{
			// Offset -1 yields a count here; the reply must be exactly 4 bytes and is read as an
			// unsigned 32-bit value.
			byte[] count = Driver.GetLockEvents(lockSummary, -1);
			if (count.Length != 4)
			{
				throw new Exception("wrong resp size");
			}
			return (int)ByteConverter.ToUInt32(count, 0);
		}

		public byte[] ReadEvent(int offset)
		{
			if (offset < 0)
			{
				throw new ArgumentException("negative offset");
			}
			// Events are read by offset with the lock summary, as the count is; any reply under
			// 10 bytes is rejected.
			byte[] record = Driver.GetLockEvents(lockSummary, offset);
			if (record.Length < 10)
			{
				throw new Exception("event response too small");
			}
			return record;
		}

		public byte[] ReadPublicInfo()
		{
			return Driver.GetLockPublicInfo(lockSummary);
		}

		public byte[] ReadStatus()
		{
			return Driver.GetLockStatus(lockSummary);
		}

		public void ActivateLock()
		{
			Driver.ActivateLock(lockSummary);
		}

		public PacketFrame SendCommandToGen2Lock(PacketFrame sendCommand, int commandTimeout)
		{
			// This method always throws, because this device does not accept raw Gen2 frames.
			throw new InvalidOperationException("SendCommandToGen2Lock not supported by this device");
		}

		public LockSummary TryReadLock()
		{
			// Waits up to 500 ms, and only a Session event yields a summary. Any other event is
			// consumed and dropped, and the method returns null.
			RealtimeLockEvent lockEvent = Channel.WaitForLockEvent(500);
			if (lockEvent != null && lockEvent.EventKind == RealtimeLockEvent.LockEventKind.Session)
			{
				return lockEvent.Details;
			}
			return null;
		}

		/// <summary>
		/// Only a Heartbeat within 500 ms counts as removed. Each probe consumes one event from
		/// the channel.
		/// </summary>
		public bool IsLockRemoved()
		{
			RealtimeLockEvent lockEvent = Channel.WaitForLockEvent(500);
			if (lockEvent != null && lockEvent.EventKind == RealtimeLockEvent.LockEventKind.Heartbeat)
			{
				return true;
			}
			return false;
		}

		public void SetClock(DateTime setTime)
		{
			Driver.SetClock(setTime);
		}
	}
}
