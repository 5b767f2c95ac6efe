using App.Credentials;
using Nordevel;

namespace App.Server.Faults {
/// <summary>
/// Carries a numeric card or transport error. Codes up to 255 look like single-byte card status
/// values; 256 and above are defined by the transport.
/// </summary>
internal class DesfireException : ProtocolException
{
	public const int NoneCode = 0;

	public const int NoChangesCode = 12;

	public const int OutOfMemoryCode = 14;

	public const int IllegalCommandCode = 28;

	public const int IntegrityErrorCode = 30;

	public const int KeyDoesNotExistCode = 64;

	public const int WrongCommandLenCode = 126;

	public const int ProxOKCode = 144;

	public const int PermissionDeniedCode = 157;

	public const int IncorrectParamCode = 158;

	public const int AppNotFoundCode = 160;

	public const int AppIntegrityErrorCode = 161;

	public const int AuthFailCode = 174;

	public const int AdditionalFrameCode = 175;

	public const int LimitExceededCode = 190;

	public const int CardIntegrityErrorCode = 193;

	public const int CommandAbortedCode = 202;

	public const int CardDisabledCode = 205;

	public const int InvalidAppCode = 206;

	public const int FileAlreadyExistsCode = 222;

	public const int EepromErrorCode = 238;

	public const int FileNotFoundCode = 240;

	public const int FileIntegrityErrorCode = 241;

	public const int SendFailCode = 256;

	public const int RespTimeoutCode = 257;

	public const int RespCommFailCode = 258;

	public const int RespMalformedCode = 259;

	public const int CmdBadRespCode = 260;

	public const int AuthAssertFailCode = 261;

	public const int AssertOtherCode = 262;

	public const int UnitTestCode = 263;

	public const int RespMACFailCode = 264;

	public const int NoSessionCode = 265;

	public const int ProxMacFailCode = 266;

	public const int ProxMacRejectedCode = 267;

	public const int WrongLegacyKeyTypeCode = 268;

	public const int NotImplementedCode = 269;

	public const int FileTooLargeCode = 270;

	public const int CardGoneCode = 271;

	public const int WrongUIDCode = 272;

	public const int BadWebheadCmdCode = 273;

	public const int AuthFailWrongKeyCode = 274;

	public const int CawAppAlreadyExistsCode = 275;

	public const int ProximityDeniedCode = 276;

	public const int CawAppIncompleteWrongKeyCode = 277;

	public const int FailedToDecryptKeyCode = 278;

	public int ErrorCode;

	public string Info;

	/// <summary>
	/// The message includes the code name so logs can be read without the numeric table.
	/// </summary>
	public DesfireException(int code, string info) : base(BuildMessage(code, info)) {
		ErrorCode = code;
		Info = info;
	}

	private static string BuildMessage(int code, string info) {
		var message = "DesfireErr " + CodeName(code);
		if (info != null && info.Length > 0) {
			message = message + "(" + info + ")";
		}
		return message;
	}

	/// <summary>
	/// Only an aborted command, a response timeout or a communication failure count as retryable;
	/// all other codes are treated as final.
	/// </summary>
	public bool IsTransient() {
		int x = ErrorCode;
		if (x == CommandAbortedCode || x == RespTimeoutCode || x == RespCommFailCode) {
			return true;
		}
		return false;
	}

	/// <summary>
	/// Must be kept in step with the constants above. Unknown values are shown as "Code" plus the
	/// number, for example Code999.
	/// </summary>
	public static string CodeName(int x) {
		if (x == 0) {
			return "None";
		}
		if (x == 12) {
			return "NoChanges";
		}
		if (x == 14) {
			return "OutOfMemory";
		}
		if (x == 28) {
			return "IllegalCommand";
		}
		if (x == 30) {
			return "IntegrityError";
		}
		if (x == 64) {
			return "KeyDoesNotExist";
		}
		if (x == 126) {
			return "WrongCommandLen";
		}
		if (x == 144) {
			return "ProxOK";
		}
		if (x == 157) {
			return "PermissionDenied";
		}
		if (x == 158) {
			return "IncorrectParam";
		}
		if (x == 160) {
			return "AppNotFound";
		}
		if (x == 161) {
			return "AppIntegrityError";
		}
		if (x == 174) {
			return "AuthFail";
		}
		if (x == 175) {
			return "AdditionalFrame";
		}
		if (x == 190) {
			return "LimitExceeded";
		}
		if (x == 193) {
			return "CardIntegrityError";
		}
		if (x == 202) {
			return "CommandAborted";
		}
		if (x == 205) {
			return "CardDisabled";
		}
		if (x == 206) {
			return "InvalidApp";
		}
		if (x == 222) {
			return "FileAlreadyExists";
		}
		if (x == 238) {
			return "EepromError";
		}
		if (x == 240) {
			return "FileNotFound";
		}
		if (x == 241) {
			return "FileIntegrityError";
		}
		if (x == 256) {
			return "SendFail";
		}
		if (x == 257) {
			return "RespTimeout";
		}
		if (x == 258) {
			return "RespCommFail";
		}
		if (x == 259) {
			return "RespMalformed";
		}
		if (x == 260) {
			return "CmdBadResp";
		}
		if (x == 261) {
			return "AuthAssertFail";
		}
		if (x == 262) {
			return "AssertOther";
		}
		if (x == 263) {
			return "UnitTest";
		}
		if (x == 264) {
			return "RespMACFail";
		}
		if (x == 265) {
			return "NoSession";
		}
		if (x == 266) {
			return "ProxMacFail";
		}
		if (x == 267) {
			return "ProxMacRejected";
		}
		if (x == 268) {
			return "WrongLegacyKeyType";
		}
		if (x == 269) {
			return "NotImplemented";
		}
		if (x == 270) {
			return "FileTooLarge";
		}
		if (x == 271) {
			return "CardGone";
		}
		if (x == 272) {
			return "WrongUID";
		}
		if (x == 273) {
			return "BadWebheadCmd";
		}
		if (x == 274) {
			return "AuthFailWrongKey";
		}
		if (x == 275) {
			return "CawAppAlreadyExists";
		}
		if (x == 276) {
			return "ProximityDenied";
		}
		if (x == 277) {
			return "CawAppIncompleteWrongKey";
		}
		if (x == 278) {
			return "FailedToDecryptKey";
		}
		return "Code" + x;
	}
}

}
