using System;
using App.Credentials;
using App.Server.Faults;
using Codec;
using NordeVel.KeyApi;

namespace App.Server
{
    /// <summary>
    /// Registers a battery lock held at the enroller's front reader with the server and brings
    /// its battery statistics, events, clock, secrets and configuration up to date, in the steps
    /// the server's plan names. The lock is reached over the IR relay with command LockCommand
    /// (sub = the operation); every reply starts with a u16 result, 0 when the lock did it.
    /// ReadInfo gives its LockInfo and KnobBasicInfo, Challenge an EncMessageHeader for a channel,
    /// and Apply takes what the server answered to that challenge (the header, the channel's
    /// record and the server's MAC over both); for the events channel it gives the events.
    /// </summary>
    class BatteryLockSetup
    {
        public const int LockCommand = 0x31;
        public const int ReadInfo = 3;
        public const int Challenge = 4;  // [channel]
        public const int Apply = 5;
        public const int EventSize = 25; // [kind: 1 fob, 2 phone][FobOpenRequest or PhoneOpenRequest]
        public const int NewBatteryMillivolts = 300;

        /// <summary>
        /// The channels of the lock's challenge, by the server call that answers it;
        /// adjustKnobClock needs no challenge.
        /// </summary>
        public const int SetKnobClockChannel = 1, AdjustKnobClockChannel = 2, ChangeSecretsChannel = 3, SyncKnobSecretChannel = 4,
            ReadEventsChannel = 5, SetKnobConfigChannel = 6, SetOtherConfigChannel = 7;

        private DeviceId lockId;
        private EnrollerDevice io;
        private Nordevel.WorkerContext context;
        private Nordevel.WorkerUpdateUI ui;
        private LockServiceClient client;
        private KnobBasicInfo basic;
        private LockReference lockRef;
        private string battery = "";

        public BatteryLockSetup(DeviceId lockId, EnrollerDevice io, Nordevel.WorkerContext context)
        {
            this.lockId = lockId;
            this.io = io;
            this.context = context;
        }

        public void Run()
        {
            ui = context.getWUI();
            ui.wrkProgress(Nordevel.I18N._T("battlock.connecting"), "");
            client = new ServerSession(context, new AppEventWaiter(context, io)).CreateRegistrationClient(io.GetVersion());
            ReadLock();
            ConfigPlan plan = client.GetConfigPlan(lockRef);
            for (int i = 0; i < plan.Steps.Count; i++)
            {
                ui.wrkProgress(Nordevel.I18N._T("battlock.step." + plan.Steps[i]), "");
                ui.wrkProgressIncrement(i, plan.Steps.Count);
                RunStep(plan.Steps[i]);
                // The next call names the lock as it is after this step.
                ReadLock();
            }
            ui.wrkProgressIncrement(plan.Steps.Count, plan.Steps.Count);
            ui.wrkShowInfo(Nordevel.I18N._T("battlock.done", lockId.ToSerialString('L'), battery));
            while (io.Ping())
            {
                context.CheckCancel(500);
            }
        }

        private void RunStep(string step)
        {
            switch (step)
            {
                case "addLock":
                    AddLock();
                    return;
                case "batteryStats":
                    CheckBattery();
                    return;
                case "uploadEvents":
                    byte[] events = Authorized(ReadEventsChannel, client.AuthReadEvents);
                    ui.wrkProgress(Nordevel.I18N._T("battlock.step.uploadEvents"), Nordevel.I18N._T("battlock.events", events.Length / EventSize));
                    client.UploadEvents(lockRef, events);
                    return;
                case "setKnobClock":
                    Authorized(SetKnobClockChannel, client.SetKnobClock);
                    return;
                case "adjustKnobClock":
                    Command(Apply, client.AdjustKnobClock(lockRef));
                    return;
                case "changeSecrets":
                    Authorized(ChangeSecretsChannel, client.ChangeSecrets);
                    return;
                case "syncKnobSecret":
                    Authorized(SyncKnobSecretChannel, client.SyncKnobSecret);
                    return;
                case "setKnobConfig":
                    Authorized(SetKnobConfigChannel, client.SetKnobConfig);
                    return;
                case "setOtherConfig":
                    Authorized(SetOtherConfigChannel, client.SetOtherConfig);
                    return;
                case "verifyConfig":
                    client.VerifyConfig(lockRef);
                    return;
                default:
                    throw new UserFacingException(Nordevel.I18N._T("battlock.unknownStep", step));
            }
        }

        /// <summary>
        /// Asks for the login number the lock is added under until the server takes one; its
        /// refusal is shown with the next prompt.
        /// </summary>
        private void AddLock()
        {
            string digits = null;
            string error = null;
            do
            {
                ui.wrkPromptForDigits(Nordevel.I18N._T("flock.enterLoginNumber"), digits, 0, 8, null, false, error);
                digits = context.WaitForAppEvent(Category.DigitsEntered).Code;
                error = client.AddLock(lockRef, digits);
            }
            while (error != null);
        }

        /// <summary>
        /// The server takes the lock's voltage with the call and answers with what it knew before; a
        /// voltage well above that is a new battery, whose date is then set.
        /// </summary>
        private void CheckBattery()
        {
            BatteryStats stats = client.GetBatteryStats(lockRef);
            DateTime changed = stats.LastChangeDateUtc;
            int openings = stats.OpeningsSinceBatteryChange;
            if (stats.BatteryMillivolts > 0 && basic.Voltage > stats.BatteryMillivolts + NewBatteryMillivolts)
            {
                changed = DateTime.UtcNow;
                openings = 0;
                client.UpdateBatteryDate(lockRef, changed);
            }
            battery = Nordevel.I18N._T("battlock.battery", basic.Voltage, Math.Max(openings, 0), changed.ToString("yyyy-MM-dd"));
            ui.wrkProgress(Nordevel.I18N._T("battlock.step.batteryStats"), battery);
        }

        private void ReadLock()
        {
            byte[] info = Command(ReadInfo, null);
            basic = KnobBasicInfo.Parse(info, LockInfo.Size);
            lockRef = new LockReference(ByteConverter.Slice(info, 0, LockInfo.Size + KnobBasicInfo.Size));
        }

        /// <summary>
        /// Relays the lock's challenge for the channel to the server and the answer back to the
        /// lock; returns what the lock gives back.
        /// </summary>
        private byte[] Authorized(int channel, Func<LockReference, byte[], byte[]> call)
        {
            byte[] challenge = Command(Challenge, new byte[] { (byte)channel });
            if (EncMessageHeader.Parse(challenge, 0).Channel != channel)
            {
                throw new ProtocolException("lock challenge for channel " + challenge[16] + " instead of " + channel);
            }
            return Command(Apply, call(lockRef, challenge));
        }

        private byte[] Command(int operation, byte[] data)
        {
            byte[] reply = io.SendCommandShort(LockCommand, operation, 0, data).Payload;
            int result = ByteConverter.ToUInt16(reply, 0);
            if (result != 0)
            {
                throw new ProtocolException("lock refused operation " + operation + " (" + result + ")");
            }
            return ByteConverter.Slice(reply, 2, reply.Length);
        }
    }
}
