/*
 * Client for the server's form-POST endpoints. Each request method fills a parameter dictionary
 * and passes it to Post, which adds the communicator ID and account name. Post then picks
 * multipart or URL-encoded encoding, sends through SendPost with at most one retry on transient
 * failures, and returns the reply as text or bytes. Callers then mostly run ThrowIfFailed and
 * parse the body. The constructor derives the base URL and the firmware-upgrade or factory mode
 * from the configured server URL; AuthToken is a public field that callers set. DownloadFile is
 * the one GET request here and it does not retry.
 */
namespace App.Server
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Cache;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using App.Credentials;
    using Codec;
    using Nordevel;
    using NordeVel.KeyApi;
    using DeviceProtocol;

    public class ServerClient
    {
        /// <summary>
        /// Reads the UI settings once, so later changes to ServerAccount or ServerURL do not reach
        /// this instance except through SetAccountName.
        /// </summary>
        public ServerClient(WorkerContext context)
        {
            this.workerContext = context;
            SettingsFromUI settings = context.getSettingsFromUI();
            this.accountName = settings.ServerAccount;
            // The fixed path segment is appended after normalising, so every relative endpoint
            // path in this class resolves under it.
            this.baseUrl = ByteConverter.NormalizeUrl(settings.ServerURL) + "/CyberAuditWeb/";
            this.CommId = settings.NordeVel2CommID;
            string serverUrl = settings.ServerURL.ToLower();
            if (serverUrl.Contains("/fw_upgrade/"))
            {
                this.IsFirmwareUpgrade = true;
                // Returning here means a URL containing both markers sets only IsFirmwareUpgrade,
                // so the constructor never sets both flags.
                return;
            }
            if (serverUrl.Contains("/gm_factory/"))
            {
                this.IsFactoryMode = true;
            }
        }

        public string GetAccountName()
        {
            return this.accountName;
        }

        public void SetAccountName(string name)
        {
            this.accountName = name;
        }

        /// <summary>
        /// Builds the header set from the current account and token, so call it after AuthToken has
        /// been assigned. It throws a plain Exception when either value is null or empty.
        /// </summary>
        public ServerHeaders BuildHeaders()
        {
            ServerHeaders headers = new ServerHeaders(0);
            // The base URL is normalised again and given a trailing slash, so consumers can append
            // paths without adding a separator.
            headers.BaseUrl = ByteConverter.NormalizeUrl(this.baseUrl);
            if (!headers.BaseUrl.EndsWith("/"))
            {
                headers.BaseUrl += "/";
            }
            headers.CommSerial = this.CommId;
            headers.Account = this.accountName;
            headers.AuthToken = this.AuthToken;
            if (headers.Account == null || headers.Account == "" || headers.AuthToken == null || headers.AuthToken == "")
            {
                throw new Exception("missing account name or auth token");
            }
            return headers;
        }

        /// <summary>
        /// TLS callback for both SendPost and DownloadFile. A chain with no policy errors passes;
        /// otherwise CertificateTrust decides for this base URL.
        /// </summary>
        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (errors == SslPolicyErrors.None)
            {
                return true;
            }
            if (CertificateTrust.IsTrusted(this.baseUrl, certificate))
            {
                return true;
            }
            // The rejection itself surfaces as a WebException with no response; keeping the
            // mismatch here lets Post rethrow it instead of a generic transport error.
            this.certificateError = new CertificateMismatch(this.baseUrl, certificate);
            return false;
        }

        /// <summary>
        /// Any byte[] value switches the whole request to multipart. For example, a statusData
        /// array forces multipart even if every other value is a string.
        /// </summary>
        private bool HasBinaryValue(Dictionary<string, object> parameters)
        {
            foreach (object value in parameters.Values)
            {
                if (value is byte[])
                {
                    return true;
                }
            }
            return false;
        }

        internal string GetBaseUrl()
        {
            return this.baseUrl;
        }

        internal string GetHost()
        {
            // Throws UriFormatException if baseUrl is not an absolute URI.
            return new Uri(this.baseUrl).Host;
        }

        /// <summary>
        /// Performs one POST and returns the response; it does no retrying itself. Non-success HTTP
        /// statuses come back from GetResponse as a WebException, which Post unpacks.
        /// </summary>
        private HttpWebResponse SendPost(string url, byte[] body, string contentType, int timeoutSeconds, Dictionary<string, string> headers = null)
        {
            // This is a process-wide ServicePointManager setting, so it affects every request in
            // the process, not just this one.
            ServicePointManager.Expect100Continue = false;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // A timeout of zero or below becomes 30 seconds. Post's default of -1 therefore yields
            // 30000 ms, and LongTimeoutSeconds yields 180000 ms.
            if (timeoutSeconds <= 0)
            {
                timeoutSeconds = 30;
            }
            request.Timeout = timeoutSeconds * 1000;
            request.ReadWriteTimeout = timeoutSeconds * 1000;
            request.UseDefaultCredentials = true;
            request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            // The communicator type is reported in the user agent as well as in ReportIssue's type
            // field.
            request.UserAgent = "app=CybLnk2 ver=2.44.4 cntype=" + CommunicatorType.ToString();
            // Redirects are not followed, so a 3xx reply reaches Post as the response and is read
            // like any other status.
            request.AllowAutoRedirect = false;
            request.ProtocolVersion = HttpVersion.Version11;
            request.SendChunked = false;
            request.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(this.ValidateServerCertificate);
            request.ContentType = contentType;
            request.Method = "POST";
            // With write buffering off, ContentLength must be set before the request stream is
            // opened and must equal the bytes written.
            request.AllowWriteStreamBuffering = false;
            request.ContentLength = body.Length;
            // The token header is added only when AuthToken is non-empty; the caller's extra
            // headers are applied afterwards and can replace it.
            if (this.AuthToken != null && this.AuthToken.Length > 0)
            {
                request.Headers["x-auth-token"] = this.AuthToken;
            }
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> header in headers)
                {
                    request.Headers[header.Key] = header.Value;
                }
            }
            try
            {
                // Assign and Finish are paired; Finish runs in the finally block even when writing
                // or GetResponse throws.
                NetworkSupport.ServicePointGuard.Assign(request, 0);
                Stream stream = request.GetRequestStream();
                stream.Write(body, 0, body.Length);
                stream.Close();
                return (HttpWebResponse)request.GetResponse();
            }
            finally
            {
                NetworkSupport.ServicePointGuard.Finish(request);
            }
        }

        /// <summary>
        /// Only receive, send, connection-closed and keep-alive failures count as transient.
        /// Timeouts, name resolution and trust failures are not retried.
        /// </summary>
        private bool ShouldRetry(WebException exception)
        {
            WebExceptionStatus status = exception.Status;
            if (status == WebExceptionStatus.ReceiveFailure || status == WebExceptionStatus.SendFailure || status == WebExceptionStatus.ConnectionClosed || status == WebExceptionStatus.KeepAliveFailure)
            {
                SupportLog.log("Retrying due to " + exception.Status.ToString(), true, false);
                return true;
            }
            SupportLog.log("Will not retry " + exception.Status.ToString(), true, false);
            return false;
        }

        /// <summary>
        /// Sends a POST to baseUrl + path and returns the status, headers and body. It mutates the
        /// caller's dictionary, so passing one that already contains "cellNodeID" or "catalog"
        /// makes Dictionary.Add throw ArgumentException.
        /// </summary>
        private HttpResponse Post(string path, Dictionary<string, object> parameters, int timeoutSeconds = -1, Dictionary<string, string> headers = null)
        {
            HttpResponse result = new HttpResponse();
            result.RequestUrl = this.baseUrl + path;
            SupportLog.log(result.RequestUrl, true, false);
            // accountName must be non-null here, because its Length is read. An empty name leaves
            // out the "catalog" field.
            parameters.Add("cellNodeID", this.CommId);
            if (this.accountName.Length > 0)
            {
                parameters.Add("catalog", this.accountName);
            }
            byte[] body;
            string contentType;
            if (this.HasBinaryValue(parameters))
            {
                // The boundary in this header is fixed, so it has to match the boundary that
                // FormEncoder.EncodeMultipart writes into the body.
                contentType = "multipart/form-data; boundary=3vRpsD6Ax8OfXyhXMllt2";
                body = FormEncoder.EncodeMultipart(parameters, "");
            }
            else
            {
                contentType = "application/x-www-form-urlencoded";
                body = FormEncoder.EncodeFormUrlEncoded(parameters);
            }
            HttpWebResponse response;
            // One counter is shared by WebException and IOException failures. Either kind of first
            // failure may retry, and a second failure of any kind throws, so at most two sends
            // happen.
            int attempts = 0;
            while (true)
            {
                // Checking for cancellation before each attempt lets a cancelled worker stop
                // before the retry as well.
                this.workerContext.CheckCancel(0);
                try
                {
                    response = this.SendPost(result.RequestUrl, body, contentType, timeoutSeconds, headers);
                    break;
                }
                catch (WebException ex)
                {
                    // A WebException that carries a response is an HTTP error status, not a
                    // transport failure. It leaves the loop and is read like a success, so callers
                    // see the status via ThrowIfFailed.
                    response = (HttpWebResponse)ex.Response;
                    if (response != null)
                    {
                        // A 407 is raised at once as ProxyAuthRequiredException with the proxy
                        // realm, or "?" if none is found, and it is never retried.
                        if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                        {
                            string realm = FormEncoder.GetProxyRealm(response);
                            if (realm == null)
                            {
                                realm = "?";
                            }
                            SupportLog.log("HTTP 407! Realm: " + realm, true, false);
                            throw new ProxyAuthRequiredException(result.RequestUrl, realm);
                        }
                        break;
                    }
                    // A recorded certificate mismatch takes priority over retrying: it is thrown
                    // as the failure.
                    if (this.certificateError != null)
                    {
                        throw this.certificateError;
                    }
                    SupportLog.log("status" + ex.Status.ToString(), true, false);
                    attempts++;
                    // Example: a first SendFailure retries, and a second failure of any kind
                    // throws HttpStatusException. A first Timeout throws immediately because
                    // ShouldRetry rejects it.
                    if (attempts > 1 || !this.ShouldRetry(ex))
                    {
                        throw new HttpStatusException(result.RequestUrl, ex.Message, -1);
                    }
                }
                catch (IOException ex)
                {
                    // Any IOException is retried once without a status check, unlike WebException.
                    attempts++;
                    if (attempts > 1)
                    {
                        throw new HttpStatusException(result.RequestUrl, ex.Message, -1);
                    }
                    SupportLog.log("Retrying due to " + ex.Message, true, false);
                }
            }
            Stream stream = null;
            try
            {
                stream = response.GetResponseStream();
                result.StatusCode = (int)response.StatusCode;
                result.ResponseHeaders = response.Headers;
                // Only text/plain and JSON bodies are decoded, as UTF-8, into ResponseText. Every
                // other content type fills ResponseBytes, so each caller reads the field matching
                // what the endpoint returns.
                if (response.ContentType != null && (response.ContentType.Contains("text/plain") || response.ContentType.Contains("application/json")))
                {
                    result.ResponseText = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                }
                else
                {
                    // The limit applies only to the declared Content-Length. For example, 2000000
                    // throws, 500 presizes the buffer to 500, and an unknown length of -1 starts
                    // at 16384 and lets the buffer grow.
                    int length = (int)response.ContentLength;
                    if (length < 0)
                    {
                        length = 16384;
                    }
                    if (length > 1048576)
                    {
                        throw new IOException("Server response too large: " + length.ToString());
                    }
                    MemoryStream buffer = new MemoryStream(length);
                    stream.CopyTo(buffer);
                    result.ResponseBytes = ByteConverter.ToBytes(buffer);
                }
                stream.Close();
            }
            finally
            {
                // The finally block closes the stream and response even when reading throws,
                // including the too-large IOException.
                if (stream != null)
                {
                    stream.Close();
                }
                response.Close();
            }
            return result;
        }

        /// <summary>
        /// Skipped in firmware-upgrade and factory modes. Otherwise any failed status throws via
        /// ThrowIfFailed.
        /// </summary>
        internal void CheckLinkExists(byte[] statusData)
        {
            if (this.IsFirmwareUpgrade || this.IsFactoryMode)
            {
                return;
            }
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("statusData", statusData);
            this.Post("services/cellnode/checkLinkExists.do", parameters).ThrowIfFailed();
        }

        /// <summary>
        /// Also skipped in firmware-upgrade and factory modes. IPAddress is always sent empty.
        /// </summary>
        internal void SendStatusReport(byte[] statusData)
        {
            if (this.IsFirmwareUpgrade || this.IsFactoryMode)
            {
                return;
            }
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("statusData", statusData);
            parameters.Add("IPAddress", "");
            HttpResponse result = this.Post("services/cellnode/sendStatusReport.do", parameters);
            // Only ThrowIfFailed is guarded, so HttpStatusException and its subclasses are logged
            // as a warning. Transport errors thrown by Post itself still propagate.
            try
            {
                result.ThrowIfFailed();
            }
            catch (HttpStatusException ex)
            {
                SupportLog.log("Warning: status report failed: " + ex.Message, true, false);
            }
        }

        /// <summary>
        /// Streams a GET response straight into targetFile, with a fixed 60-second timeout. There
        /// is no cancellation check and no retry.
        /// </summary>
        internal void DownloadFile(string path, string targetFile)
        {
            // The file is created, or truncated, before the request, so it exists even when the
            // download throws, possibly empty or partial.
            FileStream file = File.Create(targetFile);
            try
            {
                // A leading slash is dropped because baseUrl already ends with one. For example,
                // "/fw/a.bin" becomes baseUrl + "fw/a.bin".
                if (path.StartsWith("/"))
                {
                    path = path.Substring(1);
                }
                string url = this.baseUrl + path;
                SupportLog.log(url, true, false);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Timeout = 60000;
                request.ReadWriteTimeout = 60000;
                request.UseDefaultCredentials = true;
                request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                request.AllowAutoRedirect = false;
                request.ProtocolVersion = HttpVersion.Version11;
                request.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(this.ValidateServerCertificate);
                request.ContentLength = 0L;
                try
                {
                    NetworkSupport.ServicePointGuard.Assign(request, 0);
                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                    int status = (int)response.StatusCode;
                    // Error statuses already surface as WebException from GetResponse. This check
                    // turns any other non-200 reply, such as an unfollowed 3xx, into
                    // HttpStatusException carrying that status.
                    if (status != 200)
                    {
                        SupportLog.log("HTTP " + status.ToString(), true, false);
                        throw new HttpStatusException(url, "HTTP " + status.ToString(), status);
                    }
                    Stream stream = response.GetResponseStream();
                    stream.CopyTo(file);
                    stream.Close();
                }
                finally
                {
                    NetworkSupport.ServicePointGuard.Finish(request);
                }
            }
            finally
            {
                file.Close();
            }
        }

        /// <summary>
        /// issueNumber and gmInfo are sent only when non-null. A null gmInfo keeps the body
        /// URL-encoded only if no other byte[] value is present, and statusData always makes it
        /// multipart.
        /// </summary>
        internal bool IssueKey(string issueNumber, byte[] statusData, string keySerial, byte[] gmInfo)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("keySerial", keySerial);
            parameters.Add("statusData", statusData);
            if (issueNumber != null)
            {
                parameters.Add("issueNumber", issueNumber);
            }
            if (gmInfo != null)
            {
                parameters.Add("GMInfo", gmInfo);
            }
            HttpResponse result = this.Post("services/cellnode/issueKey.do", parameters);
            result.ThrowIfFailed();
            // Returns true only for a text reply starting with "1". A binary reply leaves
            // ResponseText null and gives false.
            return result.ResponseText != null && result.ResponseText.StartsWith("1");
        }

        internal KeyConfigReply GetKeyConfig(byte[] status, int progCode, string newPin)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("progCode", progCode.ToString());
            parameters.Add("status", status);
            parameters.Add("newPIN", newPin);
            parameters.Add("api2024", "-");
            // Uses the 180-second timeout instead of the 30-second default. The "api2024" field is
            // sent with a fixed "-" value.
            HttpResponse result = this.Post("services/cellnode/getKeyConfig2.do", parameters, LongTimeoutSeconds);
            result.ThrowIfFailed();
            KeyConfigReply config = new KeyConfigReply();
            // Parse and ExtractData both read the same raw response bytes, and ExtractData's
            // result is stored in Data.
            config.Parse(result.ResponseBytes);
            config.Data = config.ExtractData(result.ResponseBytes);
            return config;
        }

        internal void InitializeKey(string keySerial, byte[] statusData, byte[] gmInfo)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("keySerial", keySerial);
            parameters.Add("statusData", statusData);
            if (gmInfo != null)
            {
                parameters.Add("GMInfo", gmInfo);
            }
            this.Post("services/cellnode/initializeKey.do", parameters).ThrowIfFailed();
        }

        internal LockRecord AddProgrammerKey(DeviceId device)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            // The device ID is sent as a hex string of its bytes, not as a binary field.
            parameters.Add("hwSerial", ByteConverter.ToHex(device.GetBytes(), false, -1, -1));
            HttpResponse result = this.Post("services/cellnode/addProgrammerKey.do", parameters);
            result.ThrowIfFailed();
            return new LockRecord(result.ResponseBytes);
        }

        public byte[] GetSynchronizationCommand(string keySerial, byte[] events, byte[] lockList, byte[] status, uint expectedTime, int progCode)
        {
            // requestTime is the client's current UTC clock as Unix time and is sent next to the
            // caller's expectedTime.
            uint requestTime = ByteConverter.ToUnixTime(DateTime.UtcNow);
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("keySerial", keySerial);
            parameters.Add("requestTime", requestTime.ToString());
            parameters.Add("expectedTime", expectedTime.ToString());
            // progCode is sent only when positive, so zero and negative values omit the field.
            if (progCode > 0)
            {
                parameters.Add("progCode", progCode.ToString());
            }
            parameters.Add("status", status);
            parameters.Add("events", events);
            if (lockList != null)
            {
                parameters.Add("locklist", lockList);
            }
            HttpResponse result = this.Post("services/cellnode/getSynchronizationCmd.do", parameters);
            result.ThrowIfFailed();
            return result.ResponseBytes;
        }

        public void SaveKeyEvents(string keySerial, byte[] eventData, byte[] lockListData)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("keySerial", keySerial);
            parameters.Add("eventData", eventData);
            if (lockListData != null)
            {
                parameters.Add("locklistData", lockListData);
            }
            HttpResponse result = this.Post("services/cellnode/saveKeyEvents.do", parameters, LongTimeoutSeconds);
            // Status 299 counts as success and is only logged; every other status goes through
            // ThrowIfFailed.
            if (result.StatusCode == 299)
            {
                SupportLog.log("Ignoring HTTP 299 (key clock warning)", true, false);
                return;
            }
            result.ThrowIfFailed();
        }

        public DeviceConfig GetServerProperties()
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            // The empty dictionary still gets cellNodeID and catalog added by Post.
            HttpResponse result = this.Post("services/cellnode/getServerProperties.do", parameters);
            result.ThrowIfFailed();
            // Builds the result from ResponseText, so the endpoint must reply as text/plain or
            // JSON. The result is returned, not stored in Properties.
            return new DeviceConfig(result.ResponseText);
        }

        public void CheckCanTouchKey(byte[] status)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("status", status);
            this.Post("services/cellnode/checkCanTouchKey.do", parameters).ThrowIfFailed();
        }

        public byte[] GetLockProgrammerFirmware()
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            HttpResponse result = this.Post("services/cellnode/getLockProgrammerFirmware.do", parameters);
            result.ThrowIfFailed();
            return result.ResponseBytes;
        }

        internal void ReportIssue(string hostName, string issueNumber, byte[] statusData)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("statusData", statusData);
            parameters.Add("hostName", hostName);
            // The type field is the same communicator type sent in the user agent.
            parameters.Add("type", CommunicatorType.ToString());
            parameters.Add("issueNumber", issueNumber);
            this.Post("services/cellnode/issue.do", parameters).ThrowIfFailed();
        }

        internal AuthResponse IssueStrongKey(string secret)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("secret", secret);
            HttpResponse result = this.Post("services/cellnode/issueStrong.do", parameters);
            result.ThrowIfFailed();
            // Parsed from ResponseText, so this endpoint must also reply with a text or JSON
            // content type.
            return new AuthResponse(result.ResponseText);
        }

        internal byte[] GetKeyFirmware(int version, byte[] status, byte[] events)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("status", status);
            parameters.Add("events", events);
            parameters.Add("version", version.ToString());
            parameters.Add("manual", "true");
            HttpResponse result = this.Post("services/cellnode/getKeyFirmware.do", parameters);
            result.ThrowIfFailed();
            return result.ResponseBytes;
        }

        internal byte[] GetGmFactoryConfig(string keySerial, byte[] statusData, byte[] gmInfo)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("keySerial", keySerial);
            parameters.Add("statusData", statusData);
            parameters.Add("GMInfo", gmInfo);
            // The path carries its own prefix, giving baseUrl + "GM_Factory/services/...". GMInfo
            // is added even when null.
            HttpResponse result = this.Post("GM_Factory/services/cellnode/getGMFactoryConfig.do", parameters);
            result.ThrowIfFailed();
            return result.ResponseBytes;
        }

        internal LockRecord GetLockConfig(string keySerial, string hwSerial, string lockSerial, string loginNumber, bool wantResetConfig)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("keySerial", keySerial);
            parameters.Add("hwSerial", hwSerial);
            parameters.Add("lockSerial", lockSerial);
            // A null login number is sent as an empty string, not left out.
            parameters.Add("loginNumber", loginNumber == null ? "" : loginNumber);
            if (wantResetConfig)
            {
                // The reset flag is sent as "1" only when requested; false omits the field.
                parameters.Add("wantResetConfig", "1");
            }
            HttpResponse result = this.Post("services/cellnode/getLockConfig.do", parameters);
            result.ThrowIfFailed();
            return new LockRecord(result.ResponseBytes);
        }

        internal void SaveLockStatus(byte[] lockStatus)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("lockStatus", lockStatus);
            this.Post("services/cellnode/saveLockStatus.do", parameters).ThrowIfFailed();
        }

        internal Gen2LockConfigPlan GetGen2LockConfigPlan(Gen2LockInfo lockInfo, string loginNumber)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("lockPublicInfo", lockInfo.PublicInfo);
            // Here a null or empty login number omits the field, unlike GetLockConfig.
            if (loginNumber != null && loginNumber.Length > 0)
            {
                parameters.Add("loginNumber", loginNumber);
            }
            HttpResponse result = this.Post("services/cellnode/getGen2LockConfigPlan.do", parameters);
            result.ThrowIfFailed();
            return Gen2LockConfigPlan.FromBytes(result.ResponseBytes);
        }

        internal void SaveGen2LockEvents(byte[] eventData, string downloaderSerial, Gen2LockInfo lockInfo)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("eventData", eventData);
            parameters.Add("lockPublicInfo", lockInfo.PublicInfo);
            parameters.Add("downloaderSerial", downloaderSerial);
            this.Post("services/cellnode/saveGen2LockEvents.do", parameters).ThrowIfFailed();
        }

        internal void FinishGen2LockConfig(Gen2LockInfo lockInfo, string programmerId)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("programmerID", programmerId);
            parameters.Add("lockPublicInfo", lockInfo.PublicInfo);
            this.Post("services/cellnode/finishGen2LockConfig.do", parameters).ThrowIfFailed();
        }

        internal byte[] GetWebStationConfig(string stationId)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("stationID", stationId);
            HttpResponse result = this.Post("services/cellnode/getWebStationConfig.do", parameters);
            result.ThrowIfFailed();
            return result.ResponseBytes;
        }

        internal void ConfirmWebStationConfig(string stationId, byte[] eventFile)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("stationID", stationId);
            parameters.Add("eventFile", eventFile);
            this.Post("services/cellnode/confirmWebStationConfig.do", parameters).ThrowIfFailed();
        }

        /// <summary>
        /// Returns true on 200 and false when the server reports CellNodeAuthenticationFailed. Any
        /// other failure throws via ThrowIfFailed; if ThrowIfFailed does not throw, the result is
        /// false.
        /// </summary>
        internal bool CheckAuthToken()
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            HttpResponse result = this.Post("services/cellnode/checkAuthToken.do", parameters);
            if (result.StatusCode == 200)
            {
                return true;
            }
            if (result.GetServerStatus() == ServerStatus.CellNodeAuthenticationFailed)
            {
                return false;
            }
            result.ThrowIfFailed();
            return false;
        }

        internal string AutoTransition(string oldCellNodeId, string commPassShadow)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("oldCellnodeID", oldCellNodeId);
            if (commPassShadow != null)
            {
                parameters.Add("commPassShadow", commPassShadow);
            }
            HttpResponse result = this.Post("services/cellnode/autoTransition.do", parameters);
            if (result.StatusCode == 200)
            {
                // Assumes a text or JSON reply so that ResponseText is set. A trimmed reply
                // shorter than 10 characters throws; for example, "abc" fails.
                string text = result.ResponseText.Trim();
                if (text.Length < 10)
                {
                    throw new Exception("response too short");
                }
                return text;
            }
            // A denied transition returns null instead of throwing, so callers must handle null as
            // well as a string.
            if (result.GetServerStatus() == ServerStatus.TransitionDenied)
            {
                return null;
            }
            result.ThrowIfFailed();
            return null;
        }

        internal byte[] GetUsbDeviceFirmware(string deviceType)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("deviceType", deviceType);
            HttpResponse result = this.Post("services/cellnode/getUSBDeviceFirmware.do", parameters);
            result.ThrowIfFailed();
            // The header comparison is exact. For example, "application/octet-stream;
            // charset=binary" is rejected as the wrong content-type.
            if (result.ResponseHeaders.Get("Content-Type") != "application/octet-stream")
            {
                throw new HttpStatusException(result.RequestUrl, "wrong content-type", -1);
            }
            return result.ResponseBytes;
        }

        /// <summary>
        /// Set in the constructor; every POST URL and the certificate trust check are built from
        /// it.
        /// </summary>
        private string baseUrl;

        private string accountName;

        /// <summary>
        /// Read by SendPost for the x-auth-token header and by BuildHeaders, which requires it to
        /// be non-empty.
        /// </summary>
        public string AuthToken;

        /// <summary>
        /// Sent as cellNodeID on every POST and copied into ServerHeaders.CommSerial.
        /// </summary>
        public string CommId;

        private WorkerContext workerContext;

        /// <summary>
        /// Written by ValidateServerCertificate and thrown by Post after a transport failure.
        /// Nothing shown resets it, so it stays set for this instance's later failures.
        /// </summary>
        private CertificateMismatch certificateError;

        /// <summary>
        /// Used by GetKeyConfig and SaveKeyEvents only.
        /// </summary>
        private const int LongTimeoutSeconds = 180;

        /// <summary>
        /// When true, CheckLinkExists and SendStatusReport return without contacting the server;
        /// IsFactoryMode has the same effect.
        /// </summary>
        public bool IsFirmwareUpgrade;

        public bool IsFactoryMode;

        public DeviceConfig Properties;

        /// <summary>
        /// Converted with ToString, so it appears as "8" in the user agent and the issue report.
        /// </summary>
        private const int CommunicatorType = 8;
    }
}
