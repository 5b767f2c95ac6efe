namespace App.Server.Faults
{
    using App.Credentials;
    using App.Server;

public class ServerStatusException : HttpStatusException
    {
        public ServerStatusException(string url, Symbol status, string message) : base(url, message, -1)
        {
            this.Status = status;
        }

        public Symbol Status;
    }
}
