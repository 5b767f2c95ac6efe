using Nordevel;

namespace App.Credentials
{
	/// <summary>
	/// Built from a raw reply or from a code and text. Status drives success and error handling,
	/// and Command and SeqNum tie the reply to its request.
	/// </summary>
	public class LockCommandResult
	{
		// Summary:
		//     command result indicating the results of the lock operation
		public enum ResultCode
		{
			/// <summary>
			/// Set locally when a reply is under 32 bytes, not read from a lock.
			/// </summary>
			Invalid = -1,
			Success = 0,
			Code85 = 85,
			Code94 = 94,
			Code95 = 95,
			Code100 = 100,
			Code121 = 121,
			Code180 = 180,
			Code181 = 181,
			Code184 = 184,
			Code185 = 185,
			Code186 = 186,
			Code187 = 187,
			Code188 = 188,
			/// <summary>
			/// LockSession treats this code as a wrong password.
			/// </summary>
			Code189 = 189,
			Code201 = 201,
			Code202 = 202,
			Code204 = 204,
			Code209 = 209,
			Code211 = 211,
			Code213 = 213,
			Code214 = 214,
			Code217 = 217,
			Code218 = 218,
			Code219 = 219
		}

		// Summary:
		//     the result of the lock command
		public ResultCode Status;

		// Summary:
		//     text associated with the command result
		public string Message;

		// Summary:
		//     the original command that generated the result
		public int Command;

		// Summary:
		//     sequence number of the matching lock command
		public ushort SeqNum;

		public LockCommandResult(ResultCode resultCode, string desc = "")
		{
			Status = resultCode;
			Message = desc;
		}

		/// <summary>
		/// Layout, little-endian: command at 0, sequence at 2, status at
		/// 4, alternate code at 6, ASCII text from 8. Under 32 bytes the result is Invalid. A
		/// status not listed in ResultCode is kept as its number.
		/// </summary>
		public LockCommandResult(byte[] rawResp)
		{
			if (rawResp.Length >= 32)
			{
				Command = ByteConverter.ToUInt16(rawResp, 0);
				SeqNum = ByteConverter.ToUInt16(rawResp, 2);
				Status = (ResultCode)ByteConverter.ToUInt16(rawResp, 4);
				int altCode = ByteConverter.ToUInt16(rawResp, 6);
				Message = ByteConverter.ToAsciiString(rawResp, 8);
				// A nonzero alternate code is added to the text, e.g. "busy altCode=7".
				if (altCode != 0)
				{
					Message = Message + " altCode=" + altCode;
				}
			}
			else
			{
				Status = ResultCode.Invalid;
				Message = "InvalidLockCommandResult";
			}
		}

		public override string ToString()
		{
			return Message + " (code " + (int)Status + ")";
		}
	}
}
