namespace Codec
{
	using System;
	using App.Credentials;
	using App.Server.Faults;
	using FobResponse = App.Server.Faults.ServerResponse;
	
	/// <summary>
	/// Client for the fob server used by the enroller's fob sync. Scalar values go in the query
	/// string; every call but the version check returns the server's JSON reply, and a reply that
	/// carries a reason is a refusal (ServerRequestException).
	/// </summary>
	internal class FobServerClient
	{
		public const int ApiVersion = 1;
		
		ServerSessionBase session;
		
		public FobServerClient(ServerHeaders headers)
		{
			this.session = new ServerSessionBase(headers);
		}
		
		private string makeServerURL(string path)
		{
			return session.GetUrlPrefix() + "/CyberAuditWeb/services/comm-direct/fob/" + path;
		}
		
		private ApiRequest makePost(string path)
		{
			ApiRequest httpRequest = new ApiRequest(makeServerURL(path));
			httpRequest.Method = "POST";
			httpRequest.ContentType = "application/octet-stream";
			return httpRequest;
		}
		
		private static string serialOf(FobInfo fobInfo)
		{
			return ByteConverter.ToHex(fobInfo.GetIdentity().Serial.GetBytes(), false, -1, -1);
		}
		
		private FobResponse send(ApiRequest httpRequest)
		{
			ServerResponse httpResponse = session.Send(httpRequest);
			if (!httpResponse.IsJson())
			{
				httpResponse.ThrowIfError();
				throw new UserFacingException(Nordevel.I18N._T("cannotParseServerResponse"));
			}
			FobResponse reply = new FobResponse(httpResponse.Text);
			if (reply.GetReason() != null)
			{
				throw new ServerRequestException(reply.GetReason(), reply.GetDetail());
			}
			httpResponse.ThrowIfError();
			return reply;
		}
		
		/// <summary>
		/// The server names the fob API version it speaks; a server without the fob service
		/// answers with a failure status and is not supported.
		/// </summary>
		internal bool IsServerVersionSupported()
		{
			ServerResponse httpResponse = session.Send(new ApiRequest(makeServerURL("version")));
			if (!httpResponse.IsSuccess() || !httpResponse.IsJson())
			{
				return false;
			}
			SimpleJson.JsonObject jo = (SimpleJson.JsonObject) SimpleJson.SimpleJson.DeserializeObject(httpResponse.Text);
			return jo.GetInt("version", false, -1) >= ApiVersion;
		}
		
		/// <summary>
		/// Tells the server a fob sync starts; a refusal (for example no permission) throws.
		/// </summary>
		internal void Initialize()
		{
			send(makePost("initialize"));
		}
		
		internal FobResponse LookupFob(string serial)
		{
			ApiRequest httpRequest = new ApiRequest(makeServerURL("lookup"));
			httpRequest.SetParameter("serial", serial);
			return send(httpRequest);
		}
		
		/// <summary>
		/// The fob's events travel as the raw body.
		/// </summary>
		internal FobResponse ReportFobStatus(byte[] events, FobInfo fobInfo, FobStatus status)
		{
			ApiRequest httpRequest = makePost("reportStatus");
			httpRequest.SetParameter("serial", serialOf(fobInfo));
			httpRequest.SetParameter("batteryMillivolts", status.GetBatteryMillivolts().ToString());
			httpRequest.SetParameter("configId", status.GetConfigId().ToString());
			httpRequest.Body = events;
			return send(httpRequest);
		}
		
		internal FobResponse AddFob(string loginNumber, string serial)
		{
			ApiRequest httpRequest = makePost("add");
			httpRequest.SetParameter("loginNumber", loginNumber);
			httpRequest.SetParameter("serial", serial);
			return send(httpRequest);
		}
		
		/// <summary>
		/// Sent after a successful write, with the config id the fob holds when read back.
		/// </summary>
		internal FobResponse ReportConfigResult(FobConfigResult result)
		{
			ApiRequest httpRequest = makePost("reportConfig");
			httpRequest.SetParameter("serial", result.GetSerial());
			httpRequest.SetParameter("configId", result.GetConfigId().ToString());
			httpRequest.SetParameter("fobConfigId", result.GetFobInfo().GetConfigId().ToString());
			httpRequest.SetParameter("accountEnabled", result.IsAccountEnabled() ? "true" : "false");
			httpRequest.SetParameter("keyEnabled", result.IsKeyEnabled() ? "true" : "false");
			return send(httpRequest);
		}
		
		internal FobResponse ReportFirmware(FobInfo fobInfo)
		{
			ApiRequest httpRequest = makePost("reportFirmware");
			httpRequest.SetParameter("serial", serialOf(fobInfo));
			httpRequest.SetParameter("firmware", fobInfo.GetDeviceId().GetVersionString());
			return send(httpRequest);
		}
	}
}
