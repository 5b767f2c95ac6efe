using System;
using System.Text;
using App.Credentials;

namespace NordeVel.KeyApi
{
    /// <summary>
    /// Talks to a key in SmartPackets: a request is Packet type 85 with the SmartPacket type in
    /// Sequence, a sequence number in SmartSequence and a payload that starts with the 2-byte type;
    /// the reply is type 32 with the reply type in Sequence and a payload that starts with it. The
    /// transport is the communicator the key sits on. Integers are little-endian.
    ///
    /// Replies: 0xFF00 done [data]; 0xFF01 refused [code u16][UTF-8 text] (KeyScriptException);
    /// 0xFF02 basic info; 0xFF03 unknown type (BadPacketException).
    /// Requests (payload after the type -> reply data after the type):
    /// 0xFF20 basic info -> 0xFF02 [id 8][battery mV u16][radio major][radio minor][flags u8], flags
    ///        1 lithium, 2 charging, 4 paired, 8 in a session, 16 comm password set, 32 unlocked,
    ///        64 battery low
    /// 0xFF21 end of inspection; 0xFF22 end session [exit message u8]; 0xFF27 zone config [UTF-8]
    /// 0xFF23 script info -> [slot u8][has pass u8][version u32][CRC 4]
    /// 0xFF24 read register [auth slot u32] -> [value u32]
    /// 0xFF25 restart script; 0xFF26 script account -> [account u32] (both refused with no script)
    /// 0xFF28 next HTTP request -> [request line and headers, ASCII; empty when none]
    /// 0xFF29 request body [offset u32] -> [up to 2048 bytes; empty at the end]
    /// 0xFF2A response head [ASCII]; 0xFF2C HTTP failure [UTF-8]
    /// 0xFF2B response body [offset u32][up to 2048 bytes; none ends the body] -> [next request
    ///        head, or empty]
    /// 0xFF39 storage clean-up (sent as the type alone)
    /// Key maintenance; a part is at most 2048 bytes and its reply is the next offset u32:
    /// 0xFF30 key firmware part [offset u32][total u32][bytes] (a key that takes only raw writes
    ///        answers 0xFF03; a raw write is Packet type 80 with Param1 the offset, Param2 the total
    ///        and the bytes as payload); the key restarts on a whole image
    /// 0xFF31 unlock challenge -> [serial 4][random]; 0xFF32 unlock [answer] (refused 119 when
    ///        wrong); 0xFF33 erase the comm passwords [auth slot u32]
    /// 0xFF34 syslog [offset u32] -> [up to 2048 bytes of LF-separated text; empty at the end]
    /// 0xFF35 radio firmware part [offset u32][total u32][bytes]; applied once whole
    /// 0xFF36 prepare a script slot [slot u8][erase u8][auth slot u32]; 0xFF37 script part
    ///        [offset u32][bytes]; 0xFF38 end the script write; 0xFF3A run slot [slot u8][auth u32]
    /// 0xFF3B Wi-Fi bundle header CRC -> [CRC 4], empty when none; 0xFF3C erase the bundle;
    ///        0xFF3D bundle part [offset u32][bytes]; 0xFF3E end the bundle write
    /// 0xFF3F-0xFF44 bundled radio image: stop the radio, enter its update mode, check that mode,
    ///        image part [offset u32][total u32][bytes], restart the radio on it, start it
    /// 0xFF50-0xFF5F are for locks.
    /// </summary>
    public partial class KeyClient
    {
        public const ushort Done = 0xFF00;
        public const ushort Refused = 0xFF01;
        public const ushort BasicInfoReply = 0xFF02;
        public const ushort UnknownType = 0xFF03;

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
            ByteConverter.WriteUInt16(type, payload, 0);
            Array.Copy(args, 0, payload, 2, args.Length);
            Packet request = new Packet(0, 0);
            request.Type = 85;
            request.Sequence = type;
            request.SmartSequence = ++sequence;
            request.Payload = payload;
            return transport.SendCommand(request, -1).Payload;
        }

        /// <summary>
        /// Sends the request and returns the reply data after the reply type, which must be
        /// expected; a refusal or an unknown type throws.
        /// </summary>
        private byte[] Call(ushort type, byte[] args, ushort expected = Done)
        {
            byte[] reply = Send(type, args);
            ushort replyType = ByteConverter.ToUInt16(reply, 0);
            if (replyType == Refused && reply.Length >= 4)
            {
                throw new KeyScriptException(ByteConverter.ToUInt16(reply, 2), Encoding.UTF8.GetString(reply, 4, reply.Length - 4));
            }
            if (replyType == UnknownType)
            {
                throw new BadPacketException();
            }
            if (replyType != expected)
            {
                throw new ProtocolException("SmartPacket 0x" + type.ToString("X4") + " got reply 0x" + replyType.ToString("X4"));
            }
            return ByteConverter.Slice(reply, 2, reply.Length);
        }

        private static byte[] U32(int value, byte[] tail = null)
        {
            byte[] args = new byte[4 + (tail == null ? 0 : tail.Length)];
            ByteConverter.WriteUInt32((uint)value, args, 0);
            if (tail != null)
            {
                tail.CopyTo(args, 4);
            }
            return args;
        }

        public BasicInfo GetBasicInfo()
        {
            byte[] d = Call(0xFF20, new byte[0], BasicInfoReply);
            if (d.Length < 13)
            {
                throw new ProtocolException("sptBasicInfo bad response");
            }
            BasicInfo info = new BasicInfo();
            info.Key = new DeviceId(d, 0);
            info.BatteryVoltage = ByteConverter.ToUInt16(d, 8);
            info.RadioMajor = d[10];
            info.RadioMinor = d[11];
            info.IsLithium = (d[12] & 1) != 0;
            info.IsCharging = (d[12] & 2) != 0;
            info.IsPaired = (d[12] & 4) != 0;
            info.InSession = (d[12] & 8) != 0;
            info.HasCommPassword = (d[12] & 16) != 0;
            info.IsUnlocked = (d[12] & 32) != 0;
            info.IsBatteryLow = (d[12] & 64) != 0;
            return info;
        }

        public void EndInspection()
        {
            Call(0xFF21, new byte[0]);
        }

        public void EndSession(bool sendExitMessage)
        {
            Call(0xFF22, new byte[] { (byte)(sendExitMessage ? 1 : 0) });
        }

        public VersionInfo GetScriptInfo()
        {
            byte[] d = Call(0xFF23, new byte[0]);
            VersionInfo info = new VersionInfo();
            info.Slot = d[0];
            info.HasPass = d[1] != 0;
            info.ScriptVersion = (int)ByteConverter.ToUInt32(d, 2);
            info.Crc = ByteConverter.Slice(d, 6, d.Length);
            return info;
        }

        public int ReadRegister(int authSlot)
        {
            return (int)ByteConverter.ToUInt32(Call(0xFF24, U32(authSlot)), 0);
        }

        public void RestartScript()
        {
            Call(0xFF25, new byte[0]);
        }

        public int GetAccountNumber()
        {
            return (int)ByteConverter.ToUInt32(Call(0xFF26, new byte[0]), 0);
        }

        public void SetZoneConfig(string dstInfo)
        {
            Call(0xFF27, Encoding.UTF8.GetBytes(dstInfo));
        }

        public void CleanUpStorage()
        {
            Call(0xFF39, new byte[0]);
        }

        public byte[] GetNextRequest()
        {
            return Call(0xFF28, new byte[0]);
        }

        public byte[] ReadRequestBody(int offset)
        {
            return Call(0xFF29, U32(offset));
        }

        public void SendResponseHead(string responseHead)
        {
            Call(0xFF2A, Encoding.ASCII.GetBytes(responseHead));
        }

        public byte[] WriteResponseBody(byte[] block, int offset)
        {
            return Call(0xFF2B, U32(offset, block));
        }

        public void SendHttpFailure(string text)
        {
            Call(0xFF2C, Encoding.UTF8.GetBytes(text));
        }

        private const int Part = 2048;

        /// <summary>
        /// Sends the part of data at offset, after the total length when withTotal is set, and
        /// returns the next offset the key reports.
        /// </summary>
        private int WritePart(ushort type, byte[] data, int offset, bool withTotal)
        {
            byte[] part = ByteConverter.Slice(data, offset, Math.Min(data.Length, offset + Part));
            return (int)ByteConverter.ToUInt32(Call(type, U32(offset, withTotal ? U32(data.Length, part) : part)), 0);
        }

        private void Upload(ushort type, byte[] image, ProgressCallback progress)
        {
            for (int pos = 0; pos < image.Length;)
            {
                pos = WritePart(type, image, pos, true);
                progress(pos, image.Length);
            }
        }

        public byte[] GetUnlockChallenge()
        {
            return Call(0xFF31, new byte[0]);
        }

        public void UnlockKey(byte[] unlockResponse)
        {
            Call(0xFF32, unlockResponse);
        }

        public void ErasePasswords(int authSlot)
        {
            Call(0xFF33, U32(authSlot));
        }

        public string ReadSyslog()
        {
            byte[] text = new byte[0];
            for (byte[] part = Call(0xFF34, U32(0)); part.Length > 0; part = Call(0xFF34, U32(text.Length)))
            {
                text = ByteConverter.Concat(text, part);
            }
            return Encoding.UTF8.GetString(text);
        }

        public string ReadLastLines(int count)
        {
            string[] lines = ReadSyslog().Split('\n');
            return string.Join("\n", lines, Math.Max(0, lines.Length - count), Math.Min(count, lines.Length));
        }

        public int WriteFirmwarePart(byte[] image, int offset)
        {
            return WritePart(0xFF30, image, offset, true);
        }

        public int WriteRawChunk(byte[] image, int offset)
        {
            Packet request = new Packet(80, 0);
            request.Param1 = (uint)offset;
            request.Param2 = (uint)image.Length;
            request.SmartSequence = ++sequence;
            request.Payload = ByteConverter.Slice(image, offset, Math.Min(image.Length, offset + Part));
            transport.SendCommand(request, -1);
            return offset + request.Payload.Length;
        }

        public void UploadRadioFirmware(byte[] image, ProgressCallback progress)
        {
            Upload(0xFF35, image, progress);
        }

        public void PrepareScriptSlot(int slot, bool erase, int authSlot)
        {
            Call(0xFF36, ByteConverter.Concat(new byte[] { (byte)slot, (byte)(erase ? 1 : 0) }, U32(authSlot)));
        }

        public int WriteScriptPart(byte[] script, int offset)
        {
            return WritePart(0xFF37, script, offset, false);
        }

        public void EndScriptWrite()
        {
            Call(0xFF38, new byte[0]);
        }

        public void RunScriptSlot(int slot, int authSlot)
        {
            Call(0xFF3A, ByteConverter.Concat(new byte[] { (byte)slot }, U32(authSlot)));
        }

        public byte[] GetWifiBundleCrc()
        {
            byte[] crc = Call(0xFF3B, new byte[0]);
            return crc.Length == 0 ? null : crc;
        }

        public void EraseWifiBundle()
        {
            Call(0xFF3C, new byte[0]);
        }

        public int WriteWifiBundlePart(byte[] bundle, int offset)
        {
            return WritePart(0xFF3D, bundle, offset, false);
        }

        public void EndWifiBundleWrite()
        {
            Call(0xFF3E, new byte[0]);
        }

        public void StopRadio()
        {
            Call(0xFF3F, new byte[0]);
        }

        public void EnterRadioUpdateMode()
        {
            Call(0xFF40, new byte[0]);
        }

        public void CheckRadioUpdateMode()
        {
            Call(0xFF41, new byte[0]);
        }

        public void UploadRadioImage(byte[] image, ProgressCallback progress)
        {
            Upload(0xFF42, image, progress);
        }

        public void RestartRadio()
        {
            Call(0xFF43, new byte[0]);
        }

        public void StartRadio()
        {
            Call(0xFF44, new byte[0]);
        }
    }
}
