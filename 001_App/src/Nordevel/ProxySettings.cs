namespace Nordevel
{
    using System.Net;

    /// <summary>
    /// A login for the HTTP proxy.
    /// </summary>
    public class ProxySettings
    {
        public string user;
        public string pass;

        /// <summary>
        /// Makes every later request of the process log in to the proxy with these credentials.
        /// </summary>
        public void applyGlobally()
        {
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            if (proxy != null)
            {
                proxy.Credentials = new NetworkCredential(user, pass);
            }
        }
    }
}
