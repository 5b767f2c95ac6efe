using System;
using App.Credentials;

namespace NordeVel.KeyApi
{
    /// <summary>
    /// The lock side of a key that programs locks, SmartPacket types 0xFF50 to 0xFF5E. A lock is
    /// named by its 4-byte serial (zeros: the lock the key holds). The commands 0xFF51, 0xFF52,
    /// 0xFF53, 0xFF5A and 0xFF5B are answered at once and carried out afterwards; their result
    /// comes as a lock event (UsbSmartKey.WaitForLockEvent), a LockCommandResult with the
    /// request's type and SmartPacket sequence number.
    /// 0xFF50 lock info -> [lock id 8][configured u8], empty when no lock is there
    /// 0xFF51 program a first-generation lock [serial][password 8][configuration 128]
    /// 0xFF52 download its events, 0xFF53 read its status [serial][password 8]
    /// 0xFF54 result data [serial][sequence u16] -> the events or the 49-byte status
    /// 0xFF55 reload the lock; 0xFF56 release it; 0xFF57 clock [seconds since 1970 u32]
    /// 0xFF58 secret [serial][secret]; 0xFF59 events [serial][index i32] -> the event, or the
    ///        count u32 for index -1
    /// 0xFF5A second-generation configuration [JSON]; 0xFF5B send the lock firmware [serial]
    /// 0xFF5C public info, 0xFF5D status, 0xFF5E activate [serial]
    /// </summary>
    public partial class KeyClient
    {
        /// <summary>
        /// The sequence number of the request sent last, which its lock result carries.
        /// </summary>
        public ushort LastSequence()
        {
            return sequence;
        }

        public LockSummary GetLockInfo()
        {
            return ToLockSummary(Call(0xFF50, new byte[0]));
        }

        /// <summary>
        /// [lock id 8][configured u8] as a LockSummary; null for fewer bytes (no lock).
        /// </summary>
        internal static LockSummary ToLockSummary(byte[] d)
        {
            if (d.Length < 9)
            {
                return null;
            }
            DeviceId id = new DeviceId(d, 0);
            return new LockSummary { Serial = id.GetSerialBytes(), IsUnconfigured = d[8] == 0, LockType = id.GetLockType() };
        }

        public void ReloadLock()
        {
            Call(0xFF55, new byte[0]);
        }

        public void ReleaseLock()
        {
            Call(0xFF56, new byte[0]);
        }

        public void SendUnifiedConfig(byte[] json)
        {
            Call(0xFF5A, json);
        }

        public void SetClock(DateTime time)
        {
            Call(0xFF57, U32((int)ByteConverter.ToUnixTime(time)));
        }

        public void ProgramGen1Lock(LockSummary summary, byte[] pass, byte[] gen1Info)
        {
            Call(0xFF51, LockArgs(summary, ByteConverter.Concat(pass, gen1Info)));
        }

        public void DownloadGen1Events(LockSummary summary, byte[] pass)
        {
            Call(0xFF52, LockArgs(summary, pass));
        }

        public byte[] ReadResultData(LockSummary summary, ushort seqNum)
        {
            byte[] seq = new byte[2];
            ByteConverter.WriteUInt16(seqNum, seq, 0);
            return Call(0xFF54, LockArgs(summary, seq));
        }

        public void ReadGen1LockStatus(LockSummary summary, byte[] pass)
        {
            Call(0xFF53, LockArgs(summary, pass));
        }

        public void SetSecret(LockSummary summary, byte[] secret)
        {
            Call(0xFF58, LockArgs(summary, secret));
        }

        public void SendLockFirmware(LockSummary summary)
        {
            Call(0xFF5B, LockArgs(summary, null));
        }

        public byte[] GetLockEvents(LockSummary summary, int offset)
        {
            return Call(0xFF59, LockArgs(summary, U32(offset)));
        }

        public byte[] GetLockPublicInfo(LockSummary summary)
        {
            return Call(0xFF5C, LockArgs(summary, null));
        }

        public byte[] GetLockStatus(LockSummary summary)
        {
            return Call(0xFF5D, LockArgs(summary, null));
        }

        public void ActivateLock(LockSummary summary)
        {
            Call(0xFF5E, LockArgs(summary, null));
        }

        private static byte[] LockArgs(LockSummary summary, byte[] tail)
        {
            byte[] serial = summary == null ? new byte[4] : summary.Serial;
            return tail == null ? serial : ByteConverter.Concat(serial, tail);
        }
    }
}
