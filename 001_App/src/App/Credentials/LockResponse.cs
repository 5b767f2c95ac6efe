/*
 * Decodes a lock's short reply into four single bytes (kind, sub-kind, detail, flags) followed by
 * a device serial read from offset 4. Instances come only from FromBytes, which rejects null input
 * or input under 12 bytes with a CommunicationException.
 */
using System;
using NordeVel.KeyApi;
using Nordevel;

namespace App.Credentials
{
	public class LockResponse
	{
		private const int KindLocked = 16;

		private const int KindPartial = 18;

		private const int KindError = 19;

		private const int KindAck = 20;

		private const int FlagValue = 2;

		public byte Kind;

		public byte SubKind;

		public byte Detail;

		public byte Flags;

		public DeviceId Serial;

		private LockResponse()
		{
		}

		public bool IsAcknowledged()
		{
			if (Kind != KindAck)
			{
				// Kind 18 with SubKind 9 counts as acknowledged only when the serial is blank;
				// e.g. Kind 18, SubKind 9 and a non-blank serial give false.
				if (Kind == KindPartial && SubKind == 9)
				{
					return Serial.IsBlank();
				}
				return false;
			}
			return true;
		}

		public bool IsError()
		{
			return Kind == KindError;
		}

		public bool IsLockedReply()
		{
			return Kind == KindLocked;
		}

		public bool HasFlag()
		{
			// This is an exact match, not a bit test: Flags 3 returns false.
			return Flags == FlagValue;
		}

		public static LockResponse FromBytes(byte[] rawResp)
		{
			if (rawResp == null || rawResp.Length < 12)
			{
				SupportLog.log("LockCmdResponse.FromBytes: data too short!", logToLog: true);
				throw new CommunicationException();
			}
			LockResponse p = new LockResponse();
			p.Kind = rawResp[0];
			p.SubKind = rawResp[1];
			p.Detail = rawResp[2];
			p.Flags = rawResp[3];
			p.Serial = new DeviceId(rawResp, 4);
			// Locked replies skip the serial check; any other kind with an invalid serial raises a
			// LockException.
			if (!p.IsLockedReply() && !p.Serial.IsValid())
			{
				SupportLog.log("LockCmdResponse.FromBytes: corrupt lock serial: " + ByteConverter.ToHex(p.Serial.GetBytes(), false), logToLog: true);
				throw new LockException(I18N._T("corrupt.lock.id"));
			}
			return p;
		}
	}
}
