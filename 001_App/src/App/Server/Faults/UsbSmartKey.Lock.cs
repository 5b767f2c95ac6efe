using System;
using System.Diagnostics;
using App.Credentials;
using NordeVel.KeyApi;

namespace App.Server.Faults
{
    /// <summary>
    /// The lock side of the USB-C key. Lock events are event packets whose status is 16 plus the
    /// RealtimeLockEvent.LockEventKind: 16 Alarm (payload: a LockCommandResult), 17 Heartbeat (the
    /// lock was taken out), 18 Session (a lock was put in; payload [lock id 8][configured u8]),
    /// 19 Tamper (progress 0 to 100 in Param1).
    /// </summary>
    public partial class UsbSmartKey
    {
        private const int LockEventBase = 16;

        /// <summary>
        /// The next lock event within timeout ms, or null; other events are dropped.
        /// </summary>
        public RealtimeLockEvent WaitForLockEvent(int timeout)
        {
            Stopwatch waited = Stopwatch.StartNew();
            do
            {
                Packet keyEvent = NextEvent(Math.Max(0, timeout - (int)waited.ElapsedMilliseconds));
                if (keyEvent == null)
                {
                    return null;
                }
                int kind = keyEvent.Status - LockEventBase;
                if (kind >= 0 && kind <= (int)RealtimeLockEvent.LockEventKind.Tamper)
                {
                    RealtimeLockEvent lockEvent = new RealtimeLockEvent();
                    lockEvent.EventKind = (RealtimeLockEvent.LockEventKind)kind;
                    lockEvent.Value = (int)keyEvent.Param1;
                    if (lockEvent.EventKind == RealtimeLockEvent.LockEventKind.Alarm)
                    {
                        lockEvent.Payload = new LockCommandResult(keyEvent.Payload);
                    }
                    else if (lockEvent.EventKind == RealtimeLockEvent.LockEventKind.Session)
                    {
                        lockEvent.Details = KeyClient.ToLockSummary(keyEvent.Payload);
                    }
                    return lockEvent;
                }
            }
            while (waited.ElapsedMilliseconds < timeout);
            return null;
        }

        /// <summary>
        /// Waits up to timeout ms for an event and keeps it for the next wait.
        /// </summary>
        public void PollFor(int timeout)
        {
            Packet keyEvent = session.ReceivePacket(timeout);
            if (keyEvent != null)
            {
                events.Enqueue(keyEvent);
            }
        }
    }
}
