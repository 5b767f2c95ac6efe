/*
 * Exception for a failed server call that carries a ServerStatus; the base HTTP status code is
 * always -1.
 */
namespace App.Server.Faults
{
    using App.Credentials;
    using App.Server;

public class ServerStatusException : HttpStatusException
    {
        public ServerStatusException(string url, ServerStatus status, string message) : base(url, message, -1)
        {
            this.Status = status;
        }

        public ServerStatus Status;
    }
}
