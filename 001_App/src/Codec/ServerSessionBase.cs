namespace Codec
{
	using System;
	using System.IO;
	using System.Net;
	using System.Net.Cache;
	using System.Net.Security;
	using System.Security.Cryptography.X509Certificates;
	using System.Text;
	using App.Credentials;
	
	/// <summary>
	/// Sends ApiRequests with the session headers of its ServerHeaders. A reply with any status is
	/// returned; only a request that gets no reply throws. ServicePointId is the service-point id
	/// the request goes through (0 = the shared one).
	/// </summary>
	public class ServerSessionBase
	{
		/// <summary>
		/// Applies to both the wait for the reply and each read or write; 30 seconds becomes 30000
		/// ms.
		/// </summary>
		private const int TimeoutSeconds = 30;
		
		protected ServerHeaders _cfg;
		/// <summary>
		/// The certificate callback sets this when it rejects a certificate. Send then throws it in
		/// place of the WebException, so the caller learns of the mismatch rather than getting a
		/// bare connection failure.
		/// </summary>
		protected Exception firstFailure;
		
		public ServerSessionBase(ServerHeaders cfg)
		{
			this._cfg = cfg;
		}
		
		public ServerHeaders GetConfig()
		{
			return this._cfg;
		}
		
		public string GetBaseUrl()
		{
			return this._cfg.BaseUrl;
		}
		
		/// <summary>
		/// The server root: BaseUrl without its trailing "/" and "/CyberAuditWeb".
		/// </summary>
		public string GetUrlPrefix()
		{
			string url = this._cfg.BaseUrl.TrimEnd('/');
			if (url.EndsWith("/CyberAuditWeb"))
			{
				url = url.Substring(0, url.Length - "/CyberAuditWeb".Length);
			}
			return url;
		}
		
		protected bool _ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
		{
			if (errors == SslPolicyErrors.None || CertificateTrust.IsTrusted(this._cfg.BaseUrl, certificate))
			{
				return true;
			}
			this.firstFailure = new CertificateMismatch(this._cfg.BaseUrl, certificate);
			return false;
		}
		
		public ServerResponse Send(ApiRequest req)
		{
			string url = req.GetFullUrl();
			// This is a process-wide setting. Bodies go out at once, without first waiting for a
			// 100 Continue reply.
			ServicePointManager.Expect100Continue = false;
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			request.Method = req.Method;
			request.Timeout = TimeoutSeconds * 1000;
			request.ReadWriteTimeout = TimeoutSeconds * 1000;
			request.UseDefaultCredentials = true;
			request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
			// A 3xx reply is returned with its own status and headers rather than being followed.
			request.AllowAutoRedirect = false;
			request.ProtocolVersion = HttpVersion.Version11;
			request.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(this._ValidateServerCertificate);
			this._cfg.ApplyHeaders(request);
			foreach (var header in req.Headers)
			{
				request.Headers[header.Key] = header.Value;
			}
			// A null Body is sent as an empty one.
			byte[] body = req.Body ?? new byte[0];
			request.ContentType = req.ContentType;
			// Form fields replace any Body. A ContentType set on the request still wins over the
			// form default.
			if (req.FormFields.Count > 0)
			{
				body = FormEncoder.EncodeFormUrlEncoded(req.FormFields);
				request.ContentType = req.ContentType ?? "application/x-www-form-urlencoded";
			}
			
			// Finish in the finally runs for every request assigned here, whether a reply came or
			// the send threw.
			NetworkSupport.ServicePointGuard.Assign(request, this._cfg.ServicePointId);
			try
			{
				HttpWebResponse response;
				try
				{
					// A GET writes no body and sets no Content-Length.
					if (req.Method != "GET")
					{
						request.ContentLength = body.Length;
						using (Stream s = request.GetRequestStream())
						{
							s.Write(body, 0, body.Length);
						}
					}
					response = (HttpWebResponse)request.GetResponse();
				}
				catch (WebException e)
				{
					// A reply with an error status is still a reply; only a missing one throws.
					response = (HttpWebResponse)e.Response;
					if (response == null)
					{
						throw this.firstFailure ?? new HttpStatusException(url, e.Message);
					}
				}
				catch (IOException e)
				{
					throw new HttpStatusException(url, e.Message);
				}
				
				using (response)
				{
					ServerResponse res = new ServerResponse();
					res.Url = url;
					res.StatusCode = (int)response.StatusCode;
					res.ContentType = response.ContentType;
					res.Headers = response.Headers;
					MemoryStream data = new MemoryStream();
					using (Stream s = response.GetResponseStream())
					{
						s.CopyTo(data);
					}
					res.Data = data.ToArray();
					// Text is always Data decoded as UTF-8, whatever ContentType names.
					res.Text = Encoding.UTF8.GetString(res.Data);
					return res;
				}
			}
			finally
			{
				NetworkSupport.ServicePointGuard.Finish(request);
			}
		}
	}
}
