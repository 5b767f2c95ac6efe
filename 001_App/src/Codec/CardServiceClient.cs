/*
 * Wraps the card endpoints of one server session; each call is a request to a path built by
 * makeServerURL, and every call runs ThrowIfError before reading the reply. A card session id
 * given to the second constructor is sent as the x-card-sess header. SignalReady, ScanCard,
 * ReportError and ReportWriteSuccess need that id and throw ArgumentException without it.
 * PollCardSession and GetCardInfo send no id, and PollCardSession returns the id the server sends
 * back in that header.
 */
namespace Codec
{
	using System;
	using App.Credentials;
	using App.Server.Faults;
	using NordeVel.KeyApi;
	
	internal class CardServiceClient
	{
		ServerSessionBase session;
		/// <summary>
		/// Stays null with the first constructor, and the session-bound calls then throw.
		/// </summary>
		String sessid;
		
		public CardServiceClient(ServerHeaders headers)
		{
			this.session = new ServerSessionBase(headers);
		}
		
		public CardServiceClient(ServerHeaders headers, String sessid)
		{
			this.session = new ServerSessionBase(headers);
			this.sessid = sessid;
		}
		
		/// <summary>
		/// Each endpoint URL is the session's prefix, then a fixed services path, then the endpoint
		/// name.
		/// </summary>
		private string makeServerURL(string path)
		{
			return session.GetUrlPrefix() + "/CyberAuditWeb/services/comm-direct/card/" + path;
		}
		
		internal string PollCardSession(int timeout)
		{
			ApiRequest httpRequest = new ApiRequest(makeServerURL("nordevelLongpoll"));
			httpRequest.SetParameter("sec", timeout.ToString());
			
			ServerResponse httpResponse = session.Send(httpRequest);
			httpResponse.ThrowIfError();
			
			// The session id comes from the response header, not from the body.
			return httpResponse.Headers.Get("x-card-sess");
		}
		
		private void addSessToHTTPRequest(ApiRequest httpRequest)
		{
			if (sessid == null)
			{
				throw new System.ArgumentException("this function cannot be used without a session");
			}
			
			httpRequest.SetHeader("x-card-sess", sessid);
		}
		
		internal void SignalReady()
		{
			ApiRequest httpRequest = new ApiRequest(makeServerURL("ready"));
			httpRequest.Method = "POST";
			httpRequest.ContentType = "application/octet-stream";
			
			addSessToHTTPRequest(httpRequest);
			
			ServerResponse httpResponse = session.Send(httpRequest);
			httpResponse.ThrowIfError();
			
			bool isOk = false;
			// Success needs a successful reply of at least 8 bytes whose first byte is 0x52. Any
			// other reply is treated as the issue being called off.
			if (httpResponse.IsSuccess() && httpResponse.Data.Length >= 8)
			{
				isOk = (httpResponse.Data[0] == 0x52);
			}
			
			if (!isOk)
			{
				throw new CardIssueCanceledException();
			}
		}
		
		/// <summary>
		/// Treats a successful reply with a null or empty body as a cancellation.
		/// </summary>
		private static bool canceledByUser(ServerResponse httpResponse)
		{
			return httpResponse.IsSuccess() == true && (httpResponse.Data == null || httpResponse.Data.Length == 0);
		}
		
		internal CardScanResult ScanCard(byte[] issueUser)
		{
			ApiRequest httpRequest = new ApiRequest(makeServerURL("onScan"));
			httpRequest.Method = "POST";
			httpRequest.ContentType = "application/octet-stream";
			httpRequest.Body = issueUser;
			addSessToHTTPRequest(httpRequest);
			
			ServerResponse httpResponse = session.Send(httpRequest);
			httpResponse.ThrowIfError();
			
			if (canceledByUser(httpResponse))
			{
				throw new CardIssueCanceledException();
			}
			
			// A reply that is not JSON becomes an HttpStatusException with status -1.
			if (httpResponse.IsJson())
			{
				// CardString comes from a response header, not from the JSON body.
				return new CardScanResult(httpResponse.Text) { CardString = httpResponse.Headers.Get("x-card-str") };
			}
			
			throw new HttpStatusException(httpRequest.Url, "wrong content-type", -1);
		}
		
		internal void ReportError(DesfireException df_ex)
		{
			// Sends the message as UTF-8 text and the numeric error code in a separate request
			// header.
			string errorMessage = df_ex.Message;
			ApiRequest httpRequest = new ApiRequest(makeServerURL("onError"));
			httpRequest.Method = "POST";
			httpRequest.ContentType = "text/plain; charset=UTF8";
			httpRequest.Body = System.Text.Encoding.UTF8.GetBytes(errorMessage);
			httpRequest.SetHeader("x-desfire-error", df_ex.ErrorCode.ToString());
			
			addSessToHTTPRequest(httpRequest);
			
			ServerResponse httpResponse = session.Send(httpRequest);
			httpResponse.ThrowIfError();
		}
		
		internal void ReportWriteSuccess(byte[] issueUser, byte[] userSecretSig)
		{
			// The body is issueUser followed by exactly 4 signature bytes; for example, 16 bytes
			// of issueUser give a 20-byte body.
			if (userSecretSig.Length != 4)
			{
				throw new ArgumentException("userSecretSig wrong size");
			}
			
			ApiRequest httpRequest = new ApiRequest(makeServerURL("onWriteSuccess"));
			httpRequest.Method = "POST";
			httpRequest.ContentType = "application/octet-stream";
			httpRequest.Body = ByteConverter.Concat(issueUser, userSecretSig);
			addSessToHTTPRequest(httpRequest);
			
			ServerResponse httpResponse = session.Send(httpRequest);
			httpResponse.ThrowIfError();
		}
		
		/// <summary>
		/// Sends no session header, so this also works on a client made with the first constructor.
		/// </summary>
		internal CardInfo GetCardInfo(byte[] uid)
		{
			ApiRequest httpRequest = new ApiRequest(makeServerURL("getCardInfo"));
			httpRequest.Method = "POST";
			httpRequest.ContentType = "application/octet-stream";
			httpRequest.Body = uid;
			
			ServerResponse httpResponse = session.Send(httpRequest);
			httpResponse.ThrowIfError();
			
			if (httpResponse.IsJson())
			{
				return new CardInfo(httpResponse.Text);
			}
			
			throw new UserFacingException(Nordevel.I18N._T("cannotParseServerResponse"));
		}
	}
}
