using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Security;
using System.Net.Cache;
using System.Collections.Generic;
using SimpleJson;
using Nordevel;

namespace NordeVel.KeyApi
{
	using App.Credentials;
	using Codec;

	/// <summary>
	/// Client for the key-management service; each call builds a URL from the configured base
	/// address, sends through the inherited session and turns HTTP or API errors into exceptions
	/// via ThrowIfError.
	/// </summary>
	internal class KeyServiceClient : ServerSessionBase
	{
		private const int DEFAULT_TIMEOUT = 180;

		public ServerInfo CachedServerInfo;

		internal KeyServiceClient(ServerHeaders cfg) : base(cfg)
		{
		}

		public ServerInfo GetServerInfo()
		{
			ApiRequest req = new ApiRequest(_cfg.BaseUrl + "endpoint/services/nordevel/getServerInfo");

			req.AddParameter("NordeVelAPIVer", 90);

			ServerResponse res = Send(req);
			res.ThrowIfError();

			return new ServerInfo(res.Text);
		}

		public DateTime GetFenmenexTime()
		{
			ApiRequest req = new ApiRequest(_cfg.BaseUrl + "endpoint/services/wifi/fenmenex_time");

			ServerResponse res = Send(req);
			res.ThrowIfError();
			// The time endpoint must return exactly four raw bytes, one 32-bit value, so any other
			// length or content type is treated as a server error rather than misread.
			if (res.ContentType != "application/octet-stream" || res.Data.Length != 4)
				throw new HttpStatusException(res.Url, "wrong content type or size");

			return ByteConverter.ToDateTime(ByteConverter.ToUInt32(res.Data, 0));
		}

		internal byte[] GetKeyScript()
		{
			ApiRequest req = new ApiRequest(_cfg.BaseUrl + "endpoint/services/nordevel/getKeyScript");

			ServerResponse res = Send(req);
			res.ThrowIfError();

			return res.Data;
		}

		internal KeyScriptResult CheckKeyScript(DeviceId keyInfo, int botScriptVer, byte[] botScriptCRC)
		{
			ApiRequest req = new ApiRequest(_cfg.BaseUrl + "endpoint/services/wifi/checkKeyScript");

			req.AddParameter("keyPID", keyInfo.ProductId);
			req.AddParameter("keyFWMaj", keyInfo.FirmwareMajor);
			req.AddParameter("keyFWMin", keyInfo.FirmwareMinor);
			// Version and CRC are optional; zero or negative versions and a null CRC are left out
			// of the query so the server sees no current script.
			if (botScriptVer > 0)
				req.AddParameter("keyScriptVer", botScriptVer);
			if (botScriptCRC != null)
				req.AddParameter("keyBytecodeCRC", ByteConverter.ToHex(botScriptCRC, false));

			ServerResponse res = Send(req);
			KeyScriptResult candidate = new KeyScriptResult();
			// A 404 is not an error here: it is reported as IsServerTooOld so the caller can fall
			// back, and it must be checked before ThrowIfError, which would otherwise throw.
			if (res.StatusCode == 404) {
				Nordevel.SupportLog.log("checkKeyScript: got 404.  Server must be older than 9.x.");
				candidate.IsServerTooOld = true;
				return candidate;
			}

			res.ThrowIfError();

			// Body layout is a 4-byte script version followed by bytecode; a body of 4 bytes or
			// fewer means no newer script, leaving IsScriptAvailable false. Example: 104 bytes
			// gives a version plus 100 bytes of bytecode.
			if (res.Data != null && res.Data.Length > 4)
			{
				candidate.IsScriptAvailable = true;
				candidate.ScriptVersion = (int)ByteConverter.ToUInt32(res.Data, 0);
				candidate.ScriptBytecode = new byte[res.Data.Length - 4];
				System.Array.Copy(res.Data, 4, candidate.ScriptBytecode, 0, candidate.ScriptBytecode.Length);
			}

			return candidate;
		}

		internal byte[] GetKeyFirmware(int productId)
		{
			ApiRequest req = new ApiRequest(_cfg.BaseUrl + "endpoint/services/nordevel/getKeyFirmware");

			req.AddParameter("productId", productId.ToString() + "");

			ServerResponse res = Send(req);
			res.ThrowIfError();

			return res.Data;
		}


		internal byte[] GetWifiKeyVbun()
		{
			ApiRequest req = new ApiRequest(_cfg.BaseUrl + "endpoint/services/nordevel/getWifiKeyVbun");

			ServerResponse res = Send(req);
			res.ThrowIfError();

			return res.Data;
		}

		// *** getWifiKeyVbun


		public string FindKeyNumber(string digits)
		{
			ApiRequest req = new ApiRequest(_cfg.BaseUrl + "endpoint/services/nordevel/findKeyNumber");

			req.AddParameter("digits", digits);

			ServerResponse res = Send(req);
			res.ThrowIfError();

			SimpleJson.JsonObject json = (SimpleJson.JsonObject)SimpleJson.SimpleJson.DeserializeObject(res.Text);
			return (string)json["Result"];
		}

		// *** findKeyNumber

		public byte[] UnlockCyberKey(byte[] challenge)
		{
			ApiRequest req = new ApiRequest(_cfg.BaseUrl + "endpoint/services/nordevel/unlockCyberkey");

			req.Method = "POST";
			req.AddFormField("challenge", ByteConverter.ToHex(challenge, false));

			ServerResponse res = Send(req);
			res.ThrowIfError();

			// The unlock answer must be binary; a text body at this point is taken as an error
			// page and rejected.
			if (res.IsBinary() == false)
				throw new HttpStatusException(res.Url, "wrong response type");

			return res.Data;
		}

		private HttpWebResponse SendPassThroughRequest(string fullUrl, RequestDescriptor dRequest, int timeo = -1)
		{
			// Turning off Expect: 100-continue avoids the extra round trip and the wait for an
			// interim reply before the body is sent.
			System.Net.ServicePointManager.Expect100Continue = false;
			HttpWebRequest zwreq = (HttpWebRequest)WebRequest.Create(fullUrl);
			// Zero or negative timeouts fall back to 30 seconds; the value is in seconds and is
			// converted to milliseconds for both connect and read-write timeouts.
			if (timeo <= 0) timeo = 30;
			zwreq.Timeout = timeo * 1000;
			zwreq.ReadWriteTimeout = timeo * 1000;
			zwreq.UseDefaultCredentials = true;
			zwreq.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
			// Redirects are not followed, so a 3xx comes back to the caller as a response rather
			// than silently moving to another host.
			zwreq.AllowAutoRedirect = false;
			zwreq.ProtocolVersion = HttpVersion.Version11;
			zwreq.SendChunked = false;
			zwreq.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(_ValidateServerCertificate);

			zwreq.Method = dRequest.method;
			// With write buffering off, ContentLength must be set before GetRequestStream, which
			// is why the length is assigned first below.
			zwreq.AllowWriteStreamBuffering = false;
			foreach (string k in dRequest.headers.Keys)
			{
				string v = dRequest.headers[k];
				// User-Agent and Content-Type are restricted headers on HttpWebRequest and must go
				// through their properties; putting them in Headers throws.
				if (k == "user-agent")
				{
					zwreq.UserAgent = v;
				}
				else if (k == "content-type")
				{
					zwreq.ContentType = v;
				}
				else
				{
					zwreq.Headers[k] = v;
				}
			}

			// Session headers are applied after the descriptor's own headers, so for the same name
			// the session value wins.
			_cfg.ApplyHeaders(zwreq);

			if (dRequest.data.Length > 0)
			{
				zwreq.ContentLength = dRequest.data.Length;
				Stream s = zwreq.GetRequestStream();
				s.Write(dRequest.data, 0, dRequest.data.Length);
				s.Close();
			}
			else
			{
				zwreq.ContentLength = 0;
			}

			return (HttpWebResponse)zwreq.GetResponse();
		}

		public RawHttpResponse ExecuteRequest(RequestDescriptor requestObject)
		{
			// The base address ends with a slash, so the leading '/' of the path is dropped to
			// avoid a doubled slash.
			string url = _cfg.BaseUrl + requestObject.Path.Substring(1); // strip over '/' of '/rest/...'
			HttpWebResponse response;

			try
			{
				response = SendPassThroughRequest(url, requestObject, DEFAULT_TIMEOUT);
			}
			catch (WebException e)
			{
				// A WebException that carries a response (4xx/5xx) is still a usable reply and
				// falls through to normal reading; only a missing response, such as a connection
				// failure, is rethrown.
				response = (HttpWebResponse)e.Response;
				if (response == null)
				{
					if (firstFailure != null)
					{
						// we already told the user about some other issue
						throw firstFailure;
					}
					else
					{
						throw new HttpStatusException(url, e.Message);
					}
				}
			}
			catch (IOException f)
			{
				throw new HttpStatusException(url, f.Message);
			}

			// normal results
			RawHttpResponse ret = new RawHttpResponse();
			ret.URL = url;

			Stream s = null;
			try
			{
				s = response.GetResponseStream();
				ret.httpStatus = (int)response.StatusCode;
				ret.httpStatusText = response.StatusDescription;

				foreach (string k in response.Headers.AllKeys)
				{
					// Header names are lower-cased so lookups do not depend on the server's
					// capitalization.
					ret.headers[k.ToLower()] = response.Headers[k];
				}

				// ContentLength is -1 when unknown, so 16 KB is only the initial buffer size;
				// declared sizes over 1 MB are refused before reading.
				int rsize = (int)response.ContentLength;
				if (rsize < 0) rsize = 16 * 1024;
				if (rsize > 1024 * 1024) throw new IOException("Server response too large: " + rsize);
				MemoryStream memstream = new MemoryStream(rsize);
				s.CopyTo(memstream);
				ret.data = ByteConverter.ToBytes(memstream);

				s.Close();
			}
			finally
			{
				// Closing the stream twice is harmless; the finally block also releases the stream
				// and response when reading throws.
				if (s != null) s.Close();
				response.Close();
			}

			return ret;
		}


		// ------------------------------------------------------------------

		public CommunicatorInfo GetCommunicatorInfo()
		{
			ApiRequest req = new ApiRequest(_cfg.BaseUrl + "endpoint/services/nordevel/getCommunicatorInfo");

			ServerResponse res = Send(req);
			res.ThrowIfError();

			return new CommunicatorInfo(res.Text);
		}

		public string GetDstInfo(string zone)
		{
			ApiRequest req = new ApiRequest(_cfg.BaseUrl + "endpoint/services/wifi/dstInfo");

			req.AddParameter("zone", zone);

			ServerResponse res = Send(req);
			res.ThrowIfError();

			return res.Text;
		}

		public KeyInfo GetKeyInfo(string serial)
		{
			ApiRequest req = new ApiRequest(_cfg.BaseUrl + "endpoint/services/nordevel/getKeyInfo");

			req.AddParameter("keyID", serial);

			ServerResponse res = Send(req);
			res.ThrowIfError();

			return new KeyInfo(serial, res.Text);
		}


		// ------------------------------------------------------------------

		public KeyPlan GetKeyPlan(string serial, int accountId)
		{
			ApiRequest req = new ApiRequest(_cfg.BaseUrl + "endpoint/services/nordevel/getKeyPlan");

			req.AddParameter("key_serial", serial);
			req.AddParameter("key_account_id", accountId);

			ServerResponse res = Send(req);
			res.ThrowIfError();

			KeyPlan info = new KeyPlan();
			SimpleJson.JsonObject obj = (SimpleJson.JsonObject)SimpleJson.SimpleJson.DeserializeObject(res.Text);
			info.PlanAccountId = obj.GetInt("AccountId", false, -1);

			string planString = (string)obj["Plan"];
			if (obj.ContainsKey("vault_name"))
			{
				info.VaultName = (string)obj["vault_name"];
			}
			info.PlanCodes = planString.Split(',');

			return info;
		}

		public string GetPinDelay(int personId)
		{
			ApiRequest req = new ApiRequest(_cfg.BaseUrl + "endpoint/services/nordevel/getPINDelay");
			req.AddParameter("personID", personId);
			ServerResponse res = Send(req);
			// A 404 means the server has no PIN-delay endpoint and yields an empty message instead
			// of an error.
			if (res.StatusCode == 404)
			{
				return "";
			}
			res.ThrowIfError();
			try
			{
				SimpleJson.JsonObject obj = (SimpleJson.JsonObject)SimpleJson.SimpleJson.DeserializeObject(res.Text);
				if (obj.ContainsKey("Message"))
				{
					return (string)obj["Message"];
				}

				return "";
			}
			catch (Exception ex)
			{
				SupportLog.log(ex);
				throw new HttpStatusException(req.Url, "cannot parse json");
			}
		}

		public bool VerifyPin(String keyId, String pinDigits)
		{
			// Only the CRC32 of the PIN's UTF-8 bytes is sent, as exactly 8 uppercase hex digits.
			// Example: CRC 0x1A2B gives "00001A2B"; padding then keeping the last 8 characters
			// restores leading zeros that ToString("X") drops.
			uint crc = ByteConverter.Crc32(System.Text.Encoding.UTF8.GetBytes(pinDigits), 0);
			// make hex number string
			String pinCRCHex = "00000000" + crc.ToString("X");
			pinCRCHex = pinCRCHex.Substring(pinCRCHex.Length - 8); // last 8 chars

			ApiRequest req = new ApiRequest(_cfg.BaseUrl + "endpoint/services/nordevel/verifyPIN") { Method = "POST" };
			req.AddFormField("keyID", keyId);
			req.AddFormField("pinCRCHex", pinCRCHex);

			ServerResponse res = Send(req);
			res.ThrowIfError();
			SimpleJson.JsonObject json = (SimpleJson.JsonObject)SimpleJson.SimpleJson.DeserializeObject(res.Text);
			return (bool)json["Correct"];
		}

		public void CreatePin(String keyId, String pinDigits)
		{
			ApiRequest req = new ApiRequest(_cfg.BaseUrl + "endpoint/services/nordevel/createPIN") { Method = "POST" };
			req.AddFormField("keyID", keyId);
			req.AddFormField("pinDigits", pinDigits);
			ServerResponse res = Send(req);
			res.ThrowIfError();
			return; // no return values
		}

		// ------------------------------------------------------------------

		private void AddStaInfoToWXStation(ApiRequest req, DeviceId sta)
		{
			req.AddParameter("StationID", sta.ToSerialString(' '));
			req.AddParameter("StationFullID", ByteConverter.ToHex(sta.GetBytes(), false));
		}

		public FirmwareInfo GetFirmware(DeviceId sta)
		{
			ApiRequest req = new ApiRequest(_cfg.BaseUrl + "endpoint/services/nordevel/websta2/getFirmware");
			AddStaInfoToWXStation(req, sta);
			ServerResponse res = Send(req);
			res.ThrowIfError();
			if (res.IsBinary() == false)
				throw new HttpStatusException(res.Url, "wrong content-type");

			// An empty binary body means no firmware is offered for this station, reported as
			// null.
			if (res.Data.Length != 0)
			{
				FirmwareInfo fi = new FirmwareInfo();
				fi.FirmwareImage = res.Data;
				fi.FirmwareVersionName = res.Headers["fw-version"];

				return fi;
			}

			return null;
		}

		public bool CheckStationExists(DeviceId sta)
		{
			ApiRequest req = new ApiRequest(_cfg.BaseUrl + "endpoint/services/nordevel/websta2/checkExists");
			AddStaInfoToWXStation(req, sta);
			ServerResponse res = Send(req);
			// Only the STATION_DOES_NOT_EXIST API error maps to false; any other failure is
			// rethrown.
			try
			{
				res.ThrowIfError();
				return true; // HTTP fine.
			}
			catch (ApiErrorException e)
			{
				if (e.ErrorCode == "STATION_DOES_NOT_EXIST")
					return false;
				else
					throw e;
			}
		}

		public void AddStation(DeviceId sta, string name)
		{
			JsonObject ws = new JsonObject();
			ws["name"] = name;

			String json = SimpleJson.SimpleJson.SerializeObject(ws);
			ApiRequest req = new ApiRequest(_cfg.BaseUrl + "endpoint/services/nordevel/websta2/add");
			req.Method = "PUT";
			req.ContentType = "application/json";
			AddStaInfoToWXStation(req, sta);
			req.Body = Encoding.UTF8.GetBytes(json);
			ServerResponse res = Send(req);
			res.ThrowIfError();
		}

		public byte[] GetConfigPlan(DeviceId sta)
		{
			ApiRequest req = new ApiRequest(_cfg.BaseUrl + "endpoint/services/nordevel/websta2/getConfigPlan");
			AddStaInfoToWXStation(req, sta);
			ServerResponse res = Send(req);
			res.ThrowIfError();
			if (res.IsBinary() == false)
				throw new HttpStatusException(res.Url, "wrong content-type");
			return res.Data;
		}

		public void CompleteStation(DeviceId sta)
		{
			ApiRequest req = new ApiRequest(_cfg.BaseUrl + "endpoint/services/nordevel/websta2/complete");
			AddStaInfoToWXStation(req, sta);
			ServerResponse res = Send(req);
			res.ThrowIfError();
			return;
		}

		public void ReportStatus(DeviceId key, int keyMillivolts)
		{
			// The JSON is built by hand; without a key only the status flag is sent, otherwise a
			// nested key object with serial, millivolts, product id and firmware version.
			String jsonData = "{\"is_nordevel_status\":1" + ((object)key == null ? "" :
				(", \"key\": { \"serial\": \"" + key.ToSerialString('K') + "\"" +
				",\"millivolts\": " + keyMillivolts + "" +
				",\"pid\": " + key.ProductId + "" +
				",\"fw_major\": " + key.FirmwareMajor + "" +
				",\"fw_minor\": " + key.FirmwareMinor + "}")) + "}";
			ApiRequest req = new ApiRequest(_cfg.BaseUrl + "endpoint/services/nordevel/reportStatus");
			req.Method = "POST";
			req.AddFormField("json_data", jsonData);
			ServerResponse res = Send(req);
			res.ThrowIfError();
			return;
		}

		// *** reportStatus

	}

	// ----------------------------------------------------------------------

	internal class ApiErrorException : HttpStatusException
	{
		public string ErrorCode;
		public JsonObject ErrorBody;

		public ApiErrorException(string url, int httpStatus, string errorCode, JsonObject payload)
			: base(url, errorCode, httpStatus)
		{
			this.ErrorBody = payload;
			this.ErrorCode = errorCode;

			// This assigns only the parameter, so ErrorCode keeps the value passed in and a
			// payload with no "Error" entry makes the constructor throw.
			errorCode = (String)payload["Error"];
		}

		internal string GetLocalizedMessage()
		{
			return I18N._T(ErrorCode, new string[] { });
		}
	}
}
