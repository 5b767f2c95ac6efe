namespace App.Server
{
    using System.Net;
    using App.Credentials;
    using App.Server.Faults;

    /// <summary>
    /// ServerClient's reply to a cellnode call. 200 is success. A refusal comes as status 555
    /// with a text/plain body of the server's status code and its name, e.g.
    /// "46 CELLNODE_AUTHENTICATION_FAIL".
    /// </summary>
    public class HttpResponse
    {
        public const int ServerStatusHttpCode = 555;

        public string RequestUrl { get; set; }

        public int StatusCode { get; set; }

        public WebHeaderCollection ResponseHeaders { get; set; }

        /// <summary>
        /// The body of a text/plain or application/json reply; null for others.
        /// </summary>
        public string ResponseText { get; set; }

        public byte[] ResponseBytes { get; set; }

        /// <summary>
        /// The server's status code of a 555 reply; Unknown when there is none.
        /// </summary>
        public ServerStatus GetServerStatus()
        {
            int code;
            if (this.StatusCode == ServerStatusHttpCode && this.ResponseText != null && int.TryParse(this.ResponseText.Trim().Split()[0], out code))
            {
                return ServerStatusHelper.FromCode(code);
            }
            return ServerStatusHelper.FromCode(-1);
        }

        public void ThrowIfFailed()
        {
            if (this.StatusCode == 200)
            {
                return;
            }
            if (this.StatusCode == ServerStatusHttpCode)
            {
                ServerStatus status = this.GetServerStatus();
                string message = ServerStatusHelper.ToMessage(status);
                if (message == null)
                {
                    message = this.ResponseText == null ? "HTTP " + this.StatusCode : this.ResponseText.Trim();
                }
                throw new ServerStatusException(this.RequestUrl, status, message);
            }
            throw new HttpStatusException(this.RequestUrl, "HTTP " + this.StatusCode, this.StatusCode);
        }
    }
}
