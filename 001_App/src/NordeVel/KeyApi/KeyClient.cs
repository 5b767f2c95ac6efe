using System;
using App.Credentials;

namespace NordeVel.KeyApi
{
    /// <summary>
    /// Talks to a key in SmartPackets: a request is Packet type 85 with the SmartPacket type in ms,
    /// a sequence number in b and a payload that starts with the 2-byte type; the reply is type 32
    /// with the reply type in ms and a payload that starts with it. The transport is the
    /// communicator the key sits on.
    /// </summary>
    public partial class KeyClient
    {
        private const string Provisioning = "Key provisioning at a station: the key loop on the IR encoder, plan steps, PINs and the HTTP pass-through";
        private const string Maintenance = "Key maintenance during provisioning: firmware, key script, Wi-Fi bundle, radio firmware, syslog, unlock";
        private const string LockProgramming = "Lock programming: the lock programmer and the USB-C key, first- and second-generation locks";

        private IDeviceCallbacks transport;
        private DeviceId key;
        private ushort sequence;

        public KeyClient(IDeviceCallbacks transport, DeviceId key)
        {
            this.transport = transport;
            this.key = key;
        }

        /// <summary>
        /// Sends one SmartPacket of the given type with args after the type, and returns the
        /// reply payload (reply type first).
        /// </summary>
        private byte[] Send(ushort type, byte[] args)
        {
            byte[] payload = new byte[2 + args.Length];
            ByteConverter.A(type, payload, 0);
            Array.Copy(args, 0, payload, 2, args.Length);
            Packet request = new Packet(0, 0);
            request.mp = 85;
            request.ms = type;
            request.b = ++sequence;
            request.mt = payload;
            return transport.SendCommand(request, -1).mt;
        }

        public BasicInfo GetBasicInfo()
        {
            throw new NotImplementedException(Provisioning);
        }

        public void RefreshInfo()
        {
            throw new NotImplementedException(Provisioning);
        }

        public void SetEnabled(bool sendExitMessage)
        {
            throw new NotImplementedException(Provisioning);
        }

        public VersionInfo GetVersion()
        {
            throw new NotImplementedException(Provisioning);
        }

        public int ReadRegister(int authSlot)
        {
            throw new NotImplementedException(Provisioning);
        }

        public void Reset()
        {
            throw new NotImplementedException(Provisioning);
        }

        public int GetStatusCode()
        {
            throw new NotImplementedException(Provisioning);
        }

        public void SetZoneConfig(string dstInfo)
        {
            throw new NotImplementedException(Provisioning);
        }

        public void WaitIdle()
        {
            throw new NotImplementedException(Provisioning);
        }

        public byte[] GetStatus()
        {
            throw new NotImplementedException(Provisioning);
        }

        public byte[] ReadMemory(int offset)
        {
            throw new NotImplementedException(Provisioning);
        }

        public void SetHeader(string responseHead)
        {
            throw new NotImplementedException(Provisioning);
        }

        public byte[] WriteBlock(byte[] block, int offset)
        {
            throw new NotImplementedException(Provisioning);
        }

        public void SetName(string text)
        {
            throw new NotImplementedException(Provisioning);
        }

        public byte[] GetInfo()
        {
            throw new NotImplementedException(Maintenance);
        }

        public void SetKey(byte[] unlockResponse)
        {
            throw new NotImplementedException(Maintenance);
        }

        public void SetPower(int authSlot)
        {
            throw new NotImplementedException(Maintenance);
        }

        public string ReadText()
        {
            throw new NotImplementedException(Maintenance);
        }

        public string ReadLastLines(int count)
        {
            throw new NotImplementedException(Maintenance);
        }

        public int WriteSegment(byte[] image, int offset)
        {
            throw new NotImplementedException(Maintenance);
        }

        public int WriteRawChunk(byte[] image, int offset)
        {
            throw new NotImplementedException(Maintenance);
        }

        public void UploadKcg(byte[] image, ProgressCallback progress)
        {
            throw new NotImplementedException(Maintenance);
        }

        public void SetOption(int slot, bool erase, int authSlot)
        {
            throw new NotImplementedException(Maintenance);
        }

        public int WriteChunk(byte[] script, int offset)
        {
            throw new NotImplementedException(Maintenance);
        }

        public void Restart()
        {
            throw new NotImplementedException(Maintenance);
        }

        public void SetParameter(int slot, int authSlot)
        {
            throw new NotImplementedException(Maintenance);
        }

        public byte[] ReadPending()
        {
            throw new NotImplementedException(Maintenance);
        }

        public void Flush()
        {
            throw new NotImplementedException(Maintenance);
        }

        public int WriteUpdateChunk(byte[] bundle, int offset)
        {
            throw new NotImplementedException(Maintenance);
        }

        public void Abort()
        {
            throw new NotImplementedException(Maintenance);
        }

        public void StopUpdate()
        {
            throw new NotImplementedException(Maintenance);
        }

        public void CommitUpdate()
        {
            throw new NotImplementedException(Maintenance);
        }

        public void VerifyUpdate()
        {
            throw new NotImplementedException(Maintenance);
        }

        public void UploadFirmware(byte[] image, ProgressCallback progress)
        {
            throw new NotImplementedException(Maintenance);
        }

        public void ResetUpdate()
        {
            throw new NotImplementedException(Maintenance);
        }

        public void StartUpdate()
        {
            throw new NotImplementedException(Maintenance);
        }

        public ushort NextSequence()
        {
            throw new NotImplementedException(LockProgramming);
        }

        public LockSummary GetLockInfo()
        {
            throw new NotImplementedException(LockProgramming);
        }

        public void Unlock()
        {
            throw new NotImplementedException(LockProgramming);
        }

        public void Disconnect()
        {
            throw new NotImplementedException(LockProgramming);
        }

        public void WriteData(byte[] json)
        {
            throw new NotImplementedException(LockProgramming);
        }

        public void SetClock(DateTime time)
        {
            throw new NotImplementedException(LockProgramming);
        }

        public void SetLockKeys(LockSummary summary, byte[] pass, byte[] gen1Info)
        {
            throw new NotImplementedException(LockProgramming);
        }

        public void SetUnlockKey(LockSummary summary, byte[] pass)
        {
            throw new NotImplementedException(LockProgramming);
        }

        public byte[] ReadEvent(LockSummary summary, ushort seqNum)
        {
            throw new NotImplementedException(LockProgramming);
        }

        public void SetAdminKey(LockSummary summary, byte[] pass)
        {
            throw new NotImplementedException(LockProgramming);
        }

        public void SetSecret(LockSummary summary, byte[] secret)
        {
            throw new NotImplementedException(LockProgramming);
        }

        public void ClearLock(LockSummary summary)
        {
            throw new NotImplementedException(LockProgramming);
        }

        public byte[] GetLockEvents(LockSummary summary, int offset)
        {
            throw new NotImplementedException(LockProgramming);
        }

        public byte[] GetLockState(LockSummary summary)
        {
            throw new NotImplementedException(LockProgramming);
        }

        public byte[] GetLockStatus(LockSummary summary)
        {
            throw new NotImplementedException(LockProgramming);
        }

        public void ActivateLock(LockSummary summary)
        {
            throw new NotImplementedException(LockProgramming);
        }
    }
}
