namespace Codec
{
	using System;
	using System.Collections.Generic;
	using App.Credentials;
	using App.Server;
	using Nordevel;

	public class ServerInfo
	{
		public string DefaultAccountName;
		public int KeyScriptVersion;
		public byte[] KeyScriptCrc;
		public byte[] WifiKeyVbunHeaderCrc;
		public int[] ProductIds;
		public string ServerLabel;
		public Dictionary<int, FirmwareVersion> FirmwareByProductId;

		public ServerInfo(String json)
		{
			SupportLog.log("Server Info JSON: " + json);

			FirmwareByProductId = new Dictionary<int, FirmwareVersion>(8);
			try
			{
				SimpleJson.JsonObject payload = (SimpleJson.JsonObject)SimpleJson.SimpleJson.DeserializeObject(json);

				KeyScriptVersion = payload.GetInt("keyScriptVer", false, -1);
				String hex = (String)payload["keyScriptCRC"];
				// Any missing or malformed field here lands in the catch and becomes one
				// user-facing configuration error; the raw JSON is logged first for support.
				KeyScriptCrc = ByteConverter.FromHex(hex);
				hex = (String)payload["wifikeyVbunHeaderCrc"];
				WifiKeyVbunHeaderCrc = ByteConverter.FromHex(hex);

				SimpleJson.JsonObject fwDict = (SimpleJson.JsonObject)payload["keyFirmwareByProductID"];
				foreach (String fwk in fwDict.Keys)
				{
					// Firmware keys carry a one-character prefix before the product id. Example:
					// "p12" maps to product 12 with a [major, minor] array.
					int productID = Convert.ToInt32(fwk.Substring(1));
					SimpleJson.JsonArray fwJson = (SimpleJson.JsonArray)fwDict[fwk];
					FirmwareByProductId[productID] = new FirmwareVersion(fwJson.GetInt(0), fwJson.GetInt(1));
				}

				DefaultAccountName = (string)payload["defaultAccountName"];
			}
			catch (Exception e)
			{
				SupportLog.log(e);
				throw new UserFacingException(Nordevel.I18N._T("failed.to.parse.server.info.server.might.be.incorrectly.configured"));
			}
		}
	}

	public class FirmwareVersion
	{
		public int Major;
		public int Minor;

		public FirmwareVersion(int maj, int min)
		{
			Major = maj;
			Minor = min;
		}

		public bool IsNewerThan(int maj, int min)
		{
			// Compares major first, then minor only when the majors match. Example: 2.0 is newer
			// than 1.9, and 1.10 is newer than 1.9.
			return (Major > maj || (Major == maj && Minor > min));
		}

		public override string ToString()
		{
			return Major + "." + Minor;
		}
	}

	public class CommunicatorInfo
	{
		public int AccountId;
		public string AccountGuid;
		public string TimeZone;
		public bool CanProgramLocks;

		public CommunicatorInfo(String json)
		{
			SupportLog.log("Communicator Info JSON: " + json);

			try
			{
				SimpleJson.JsonObject payload = (SimpleJson.JsonObject)SimpleJson.SimpleJson.DeserializeObject(json);
				AccountId = payload.GetInt("accountId", false, -1);
				AccountGuid = (String)payload["accountGUID"];
				TimeZone = (String)payload["timezone"];
				// canProgramLocks is optional and stays false when absent.
				if (payload.ContainsKey("canProgramLocks"))
				{
					CanProgramLocks = (bool)payload["canProgramLocks"];
				}
			}
			catch (Exception e)
			{
				SupportLog.log(e);
				throw new UserFacingException(Nordevel.I18N._T("failed.to.parse.server.info.server.might.be.incorrectly.configured"));
			}
		}
	}

	public class KeyPlan
	{
		public int PlanAccountId;
		public String VaultName;
		public String[] PlanCodes;

		public void ThrowIfDenied()
		{
			// Only the first plan code decides a denial; a codes string that is empty still yields
			// one empty element, which passes.
			String firstCode = PlanCodes[0];
			if (firstCode == "DENY_ACCOUNT_DISABLED")
			{
				throw new UserFacingException(Nordevel.I18N._T("account.is.disabled"));
			}
			else if (firstCode == "DENY_ACCOUNT_NOT_FOUND")
			{
				throw new UserFacingException(Nordevel.I18N._T("account.not.found"));
			}
			else if (firstCode.StartsWith("DENY_"))
			{
				// For other DENY_ codes, the text after the five-character prefix is shown to the
				// user.
				throw new UserFacingException(Nordevel.I18N._T("server.denied.key", firstCode.Substring(5)));
			}
		}
	}

	class KeyInfo
	{
		public string KeyId;
		public string KeyName;
		public int PersonId;
		public string PersonName;
		public bool MustVerifyPin;
		public bool MustCreateNewPin;

		public KeyInfo(string serial, String json)
		{
			KeyId = serial;

			SupportLog.log("KeyInfo JSON: " + json);

			try
			{
				SimpleJson.JsonObject payload = (SimpleJson.JsonObject)SimpleJson.SimpleJson.DeserializeObject(json);
				KeyName = (String)payload["keyName"];
				PersonId = payload.GetInt("personId", false, -1);
				PersonName = (String)payload["personName"];
				MustVerifyPin = (bool)payload["mustVerifyPIN"];
				MustCreateNewPin = (bool)payload["mustCreateNewPIN"];
			}
			catch (Exception e)
			{
				SupportLog.log(e);
				throw new UserFacingException(Nordevel.I18N._T("failed.to.parse.key.info"));
			}
		}
	}

	class KeyScriptResult
	{
		public bool IsScriptAvailable;
		public bool IsServerTooOld;
		public int ScriptVersion;
		public byte[] ScriptBytecode;
	}

	class FirmwareInfo
	{
		public string FirmwareVersionName;
		public byte[] FirmwareImage;
	}

	internal class CellNodeSessionFactory
	{
		private CellNodeSessionFactory()
		{
		}

		public static ServerHeaders CreateSession(SettingsFromUI ui, int servicePointId)
		{
			// Only https server URLs are accepted, and an account must be set before any request
			// is made.
			if (ByteConverter.IsNullOrEmpty(ui.ServerURL) || ui.ServerURL.StartsWith("https://") == false || ByteConverter.IsNullOrEmpty(ui.ServerAccount))
				throw new ClientSetupException("server URL or account is unknown");

			CellNodeSessionFactory factory = new CellNodeSessionFactory();
			// so now, do comm-serial+auth-token -> catalog
			ServerHeaders headers = new ServerHeaders(servicePointId);
			headers.BaseUrl = ByteConverter.NormalizeUrl(ui.ServerURL);
			headers.Account = ui.ServerAccount;
			headers.CommSerial = ui.NordeVel2CommID;
			// The first request goes out without a token, because the token is looked up by the
			// account GUID that this request returns.
			headers.AuthToken = null;

			ServerSessionBase session = new ServerSessionBase(headers);
			String accountGuid = factory.FetchAccountGuid(session);
			headers.AuthToken = CredentialStore.GetAuthToken(accountGuid);
			if (ByteConverter.IsNullOrEmpty(headers.AuthToken))
				throw new ClientSetupException("client is not issued");

			factory.CheckAuthToken(session);
			return headers;
		}

		private String FetchAccountGuid(ServerSessionBase session)
		{
			ServerHeaders headers = session.GetConfig();
			ApiRequest req = new ApiRequest(headers.BaseUrl + "/CyberAuditWeb/services/cellnode/getServerProperties.do");
			req.AddParameter("catalog", headers.Account);
			ServerResponse res = session.Send(req);
			if (res.StatusCode != 200)
			{
				// Status 555 is reported through HttpResponse.ThrowIfFailed rather than the usual
				// API error path.
				if (res.StatusCode == HttpResponse.ServerStatusHttpCode)
				{
					HttpResponse httpResponse = new HttpResponse();
					httpResponse.StatusCode = res.StatusCode;
					httpResponse.RequestUrl = req.Url;
					httpResponse.ThrowIfFailed();
				}
				else
					res.ThrowIfError();  // generates error message.
			}
			DeviceConfig serverProps = new DeviceConfig(res.Text);
			if (ByteConverter.IsNullOrEmpty(serverProps.AccountGuid))
			{
				throw new ClientSetupException("account GUID unknown");
			}
			return serverProps.AccountGuid;
		}

		private void CheckAuthToken(ServerSessionBase session)
		{
			ServerHeaders headers = session.GetConfig();
			ApiRequest req = new ApiRequest(headers.BaseUrl + "/CyberAuditWeb/services/cellnode/checkAuthToken.do");
			req.Method = "POST";
			req.ContentType = "application/x-www-form-urlencoded";
			req.AddFormField("catalog", headers.Account);
			req.AddFormField("cellNodeID", headers.CommSerial);
			ServerResponse res = session.Send(req);
			if (res.StatusCode != 200)
			{
				// A 555 carrying CELLNODE_AUTHENTICATION_FAIL means the comm serial or token was
				// rejected, which is a setup problem rather than a transport error.
				if (res.StatusCode == HttpResponse.ServerStatusHttpCode && res.Text.Contains("CELLNODE_AUTHENTICATION_FAIL"))
				{
					throw new ClientSetupException("comm-serial or auth-token was denied");
				}
				res.ThrowIfError();
			}
		}
	}

	internal class ClientSetupException : Exception
	{
		public ClientSetupException(string message) : base(message)
		{
		}
	}

} // namespace
