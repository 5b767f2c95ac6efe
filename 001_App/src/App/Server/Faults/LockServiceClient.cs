/*
 * Calls lock-service actions over HTTP through ServerSessionBase.Send. Each method builds an
 * ApiRequest for baseUrl plus an action name, and most attach the lock's identity in an X-LockInfo
 * header. Each method then sends the request and calls ThrowIfError before it reads Text or Data.
 * The challenge actions share SendChallenge, which puts the challenge bytes in a header and
 * returns the reply bytes unchanged to the caller. AddLock differs from the rest because it
 * returns the server's text on a non-200 reply instead of throwing.
 */
using App.Credentials;
using Codec;
using Nordevel;
using System;

namespace App.Server.Faults
{
	internal class LockServiceClient : ServerSessionBase
	{
		private string baseUrl;

		public LockServiceClient(ServerHeaders headers)
			: base(headers)
		{
			// BaseUrl is used as the URL prefix, so it must end with a slash for the path to
			// join correctly.
			baseUrl = headers.BaseUrl + "services/battlock/";
		}

		/// <summary>
		/// Once the error check passes, the reply body is returned as text.
		/// </summary>
		public string GetDefaultAccount()
		{
			Codec.ServerResponse response = Send(new ApiRequest(baseUrl + "getDefaultAccount"));
			response.ThrowIfError();
			return response.Text;
		}

		internal void CheckAuth()
		{
			// The reply body is ignored; the call succeeds only if ThrowIfError does not throw.
			Send(new ApiRequest(baseUrl + "checkAuth")).ThrowIfError();
		}

		public ConfigPlan GetConfigPlan(LockReference lockRef)
		{
			ApiRequest request = new ApiRequest(baseUrl + "getConfigPlan");
			request.SetHeader("X-LockInfo", lockRef.ToHeaderValue());
			Codec.ServerResponse response = Send(request);
			response.ThrowIfError();
			return ConfigPlan.Parse(response.Text);
		}

		public BatteryStats GetBatteryStats(LockReference lockRef)
		{
			ApiRequest request = new ApiRequest(baseUrl + "batteryStats");
			request.SetHeader("X-LockInfo", lockRef.ToHeaderValue());
			Codec.ServerResponse response = Send(request);
			response.ThrowIfError();
			// The reply text is JSON, and BatteryStats.Parse turns any parse failure into a
			// UserFacingException.
			return BatteryStats.Parse(response.Text);
		}

		public void UpdateBatteryDate(LockReference lockRef, DateTime date)
		{
			ApiRequest request = new ApiRequest(baseUrl + "updateBatteryDate");
			request.Method = "POST";
			request.SetHeader("X-LockInfo", lockRef.ToHeaderValue());
			// The date is sent as year, month and day joined by commas with no zero padding, so a
			// single-digit month is sent as one digit; the time of day and DateTimeKind are
			// dropped.
			request.SetHeader("X-NewBatteryDate", date.Year.ToString() + "," + date.Month.ToString() + "," + date.Day.ToString());
			Send(request).ThrowIfError();
		}

		/// <summary>
		/// Common path for every action that forwards a challenge; only the action name differs
		/// between callers.
		/// </summary>
		private byte[] SendChallenge(string action, LockReference lockRef, byte[] challenge)
		{
			ApiRequest request = new ApiRequest(baseUrl + action);
			request.SetHeader("X-LockInfo", lockRef.ToHeaderValue());
			// Base64 lets arbitrary challenge bytes travel as an HTTP header value.
			request.SetHeader("X-Challenge", Convert.ToBase64String(challenge));
			Codec.ServerResponse response = Send(request);
			response.ThrowIfError();
			// Returns the raw reply bytes (Data), not text, for the caller to pass on.
			return response.Data;
		}

		public byte[] ChangeSecrets(LockReference lockRef, byte[] challenge)
		{
			return SendChallenge("changeSecrets", lockRef, challenge);
		}

		public byte[] ClearSecrets(LockReference lockRef, byte[] challenge)
		{
			return SendChallenge("clearSecrets", lockRef, challenge);
		}

		public byte[] SetKnobClock(LockReference lockRef, byte[] challenge)
		{
			return SendChallenge("setKnobClock", lockRef, challenge);
		}

		public byte[] SyncKnobSecret(LockReference lockRef, byte[] challenge)
		{
			return SendChallenge("syncKnobSecret", lockRef, challenge);
		}

		public byte[] AuthReadEvents(LockReference lockRef, byte[] challenge)
		{
			return SendChallenge("authReadEvents", lockRef, challenge);
		}

		public byte[] SetKnobConfig(LockReference lockRef, byte[] challenge)
		{
			return SendChallenge("setKnobConfig", lockRef, challenge);
		}

		public byte[] SetOtherConfig(LockReference lockRef, byte[] challenge)
		{
			return SendChallenge("setOtherConfig", lockRef, challenge);
		}

		/// <summary>
		/// Unlike the challenge actions, this request carries only X-LockInfo and no X-Challenge
		/// header.
		/// </summary>
		public byte[] AdjustKnobClock(LockReference lockRef)
		{
			ApiRequest request = new ApiRequest(baseUrl + "adjustKnobClock");
			request.SetHeader("X-LockInfo", lockRef.ToHeaderValue());
			Codec.ServerResponse response = Send(request);
			response.ThrowIfError();
			return response.Data;
		}

		public void UploadEvents(LockReference lockRef, byte[] events)
		{
			ApiRequest request = new ApiRequest(baseUrl + "uploadEvents");
			request.SetHeader("X-LockInfo", lockRef.ToHeaderValue());
			// The events go as a raw binary POST body rather than in a header.
			request.ContentType = "application/octet-stream";
			request.Method = "POST";
			request.Body = events;
			Send(request).ThrowIfError();
		}

		public void VerifyConfig(LockReference lockRef)
		{
			ApiRequest request = new ApiRequest(baseUrl + "verifyConfig");
			request.SetHeader("X-LockInfo", lockRef.ToHeaderValue());
			Send(request).ThrowIfError();
		}

		public string AddLock(LockReference lockRef, string digits)
		{
			ApiRequest request = new ApiRequest(baseUrl + "addLock");
			request.SetHeader("X-LockInfo", lockRef.ToHeaderValue());
			request.SetHeader("X-digits", digits);
			Codec.ServerResponse response = Send(request);
			// A non-200 reply that has text is returned as a message for the caller; a non-200
			// reply without text reaches ThrowIfError and throws.
			if (response.StatusCode != 200 && response.HasText())
			{
				return response.Text;
			}
			response.ThrowIfError();
			// A null return means the server reported success.
			return null;
		}
	}
}
