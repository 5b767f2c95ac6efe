/*
 * Defines a protocol exception that carries a numeric status code and optional detail text, with a
 * message built from the code's name. BuildMessage runs before the base constructor, and CodeName
 * turns each constant into its name, falling back to "Code" plus the number for values that match
 * none. IsTransient lets callers decide whether a failure is worth retrying.
 */
using App.Credentials;
using Nordevel;

namespace App.Server.Faults {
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

	/// <summary>
	/// Public and writable; IsTransient reads it each time, so changing it after construction
	/// changes that answer but not the already built message.
	/// </summary>
	public int ErrorCode;

	/// <summary>
	/// Kept as given, which may be null; the message omits it when null or empty.
	/// </summary>
	public string Info;

	/// <summary>
	/// The message has to be produced by a static helper because the base constructor runs before
	/// ErrorCode and Info are assigned.
	/// </summary>
	public DesfireException(int code, string info) : base(BuildMessage(code, info)) {
		ErrorCode = code;
		Info = info;
	}

	/// <summary>
	/// Example: code 30 with info "x" gives "DesfireErr IntegrityError(x)"; the same code with null
	/// or "" gives "DesfireErr IntegrityError".
	/// </summary>
	private static string BuildMessage(int code, string info) {
		var message = "DesfireErr " + CodeName(code);
		if (info != null && info.Length > 0) {
			message = message + "(" + info + ")";
		}
		return message;
	}

	/// <summary>
	/// Only CommandAborted, RespTimeout and RespCommFail count as transient; every other code,
	/// including unnamed ones, returns false.
	/// </summary>
	public bool IsTransient() {
		int code = ErrorCode;
		if (code == CommandAbortedCode || code == RespTimeoutCode || code == RespCommFailCode) {
			return true;
		}
		return false;
	}

	/// <summary>
	/// Compares the code against each constant in turn; all constants are distinct, so order does
	/// not change the result, and a new constant without a branch here shows up in messages as
	/// "Code" plus its number.
	/// </summary>
	public static string CodeName(int code) {
		if (code == NoneCode) {
			return "None";
		}
		if (code == NoChangesCode) {
			return "NoChanges";
		}
		if (code == OutOfMemoryCode) {
			return "OutOfMemory";
		}
		if (code == IllegalCommandCode) {
			return "IllegalCommand";
		}
		if (code == IntegrityErrorCode) {
			return "IntegrityError";
		}
		if (code == KeyDoesNotExistCode) {
			return "KeyDoesNotExist";
		}
		if (code == WrongCommandLenCode) {
			return "WrongCommandLen";
		}
		if (code == ProxOKCode) {
			return "ProxOK";
		}
		if (code == PermissionDeniedCode) {
			return "PermissionDenied";
		}
		if (code == IncorrectParamCode) {
			return "IncorrectParam";
		}
		if (code == AppNotFoundCode) {
			return "AppNotFound";
		}
		if (code == AppIntegrityErrorCode) {
			return "AppIntegrityError";
		}
		if (code == AuthFailCode) {
			return "AuthFail";
		}
		if (code == AdditionalFrameCode) {
			return "AdditionalFrame";
		}
		if (code == LimitExceededCode) {
			return "LimitExceeded";
		}
		if (code == CardIntegrityErrorCode) {
			return "CardIntegrityError";
		}
		if (code == CommandAbortedCode) {
			return "CommandAborted";
		}
		if (code == CardDisabledCode) {
			return "CardDisabled";
		}
		if (code == InvalidAppCode) {
			return "InvalidApp";
		}
		if (code == FileAlreadyExistsCode) {
			return "FileAlreadyExists";
		}
		if (code == EepromErrorCode) {
			return "EepromError";
		}
		if (code == FileNotFoundCode) {
			return "FileNotFound";
		}
		if (code == FileIntegrityErrorCode) {
			return "FileIntegrityError";
		}
		if (code == SendFailCode) {
			return "SendFail";
		}
		if (code == RespTimeoutCode) {
			return "RespTimeout";
		}
		if (code == RespCommFailCode) {
			return "RespCommFail";
		}
		if (code == RespMalformedCode) {
			return "RespMalformed";
		}
		if (code == CmdBadRespCode) {
			return "CmdBadResp";
		}
		if (code == AuthAssertFailCode) {
			return "AuthAssertFail";
		}
		if (code == AssertOtherCode) {
			return "AssertOther";
		}
		if (code == UnitTestCode) {
			return "UnitTest";
		}
		if (code == RespMACFailCode) {
			return "RespMACFail";
		}
		if (code == NoSessionCode) {
			return "NoSession";
		}
		if (code == ProxMacFailCode) {
			return "ProxMacFail";
		}
		if (code == ProxMacRejectedCode) {
			return "ProxMacRejected";
		}
		if (code == WrongLegacyKeyTypeCode) {
			return "WrongLegacyKeyType";
		}
		if (code == NotImplementedCode) {
			return "NotImplemented";
		}
		if (code == FileTooLargeCode) {
			return "FileTooLarge";
		}
		if (code == CardGoneCode) {
			return "CardGone";
		}
		if (code == WrongUIDCode) {
			return "WrongUID";
		}
		if (code == BadWebheadCmdCode) {
			return "BadWebheadCmd";
		}
		if (code == AuthFailWrongKeyCode) {
			return "AuthFailWrongKey";
		}
		if (code == CawAppAlreadyExistsCode) {
			return "CawAppAlreadyExists";
		}
		if (code == ProximityDeniedCode) {
			return "ProximityDenied";
		}
		if (code == CawAppIncompleteWrongKeyCode) {
			return "CawAppIncompleteWrongKey";
		}
		if (code == FailedToDecryptKeyCode) {
			return "FailedToDecryptKey";
		}
		// Unmatched codes keep their value visible, e.g. 999 gives "Code999".
		return "Code" + code;
	}
}

}
